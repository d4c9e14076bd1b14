using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Pairing sessions through which a POS terminal obtains its device lease. The host is handed one
/// when pairing is served on this node. A session is short-lived, single-use and bound to this
/// business and node; only the SHA-256 digest of its display code is stored. Completing it takes
/// the display code and an identity proof the cloud vouches for, and issues the device lease of
/// the proven user.
/// </summary>
internal sealed class LocalNodePairingSessionService
{
    internal const string TableName = "local_pairing_sessions";
    internal static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(5);
    private const string DisplayCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int DisplayCodeLength = 8;

    private readonly ConfigurationService _configurationService;
    private readonly LocalNodeIdentityDatabaseService _identityDatabase;
    private readonly LocalNodeDeviceLeaseService _deviceLeases;
    private readonly ILocalNodePairingIdentityVerifier _identityVerifier;
    private readonly HybridEdgeOfflineUserAuthenticationService _offlineAuthentication;
    private readonly ILogger<LocalNodePairingSessionService> _logger;
    private readonly TimeProvider _timeProvider;

    public LocalNodePairingSessionService(
        ConfigurationService configurationService,
        LocalNodeIdentityDatabaseService identityDatabase,
        LocalNodeDeviceLeaseService deviceLeases,
        ILocalNodePairingIdentityVerifier identityVerifier,
        HybridEdgeOfflineUserAuthenticationService offlineAuthentication,
        ILogger<LocalNodePairingSessionService> logger,
        TimeProvider? timeProvider = null)
    {
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _identityDatabase = identityDatabase ?? throw new ArgumentNullException(nameof(identityDatabase));
        _deviceLeases = deviceLeases ?? throw new ArgumentNullException(nameof(deviceLeases));
        _identityVerifier = identityVerifier ?? throw new ArgumentNullException(nameof(identityVerifier));
        _offlineAuthentication = offlineAuthentication ?? throw new ArgumentNullException(nameof(offlineAuthentication));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Opens a session of this node; finished and expired sessions are cleared first. Null when the
    /// node has no business or node binding.
    /// </summary>
    internal async Task<LocalNodePairingSessionCreateResult?> CreateSessionAsync(CancellationToken cancellationToken)
    {
        if (!TryReadBinding(out var businessId, out var nodeId))
            return null;
        var now = _timeProvider.GetUtcNow().ToUniversalTime();
        var pairingId = Guid.NewGuid().ToString("D");
        var displayCode = new string(Enumerable.Range(0, DisplayCodeLength)
            .Select(_ => DisplayCodeAlphabet[RandomNumberGenerator.GetInt32(DisplayCodeAlphabet.Length)])
            .ToArray());
        var expiresAtUtc = now + SessionLifetime;
        await using var connection = await _identityDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            DELETE FROM local_pairing_sessions WHERE consumed_at_utc IS NOT NULL OR expires_at_utc <= $nowUtc;
            INSERT INTO local_pairing_sessions (
                pairing_id, business_id, node_id, code_sha256, created_at_utc, expires_at_utc, consumed_at_utc)
            VALUES ($pairingId, $businessId, $nodeId, $codeSha256, $nowUtc, $expiresAtUtc, NULL);
            """;
        command.Parameters.AddWithValue("$pairingId", pairingId);
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue("$nodeId", nodeId);
        command.Parameters.AddWithValue("$codeSha256", HashDisplayCode(displayCode));
        command.Parameters.AddWithValue("$nowUtc", Format(now));
        command.Parameters.AddWithValue("$expiresAtUtc", Format(expiresAtUtc));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return new LocalNodePairingSessionCreateResult(pairingId, displayCode, expiresAtUtc);
    }

    /// <summary>
    /// Consumes the open session the code names, has the cloud verify the identity proof for that
    /// session and device, and issues the device lease of the proven user. A suspension of the
    /// user's offline use on this device is lifted, as a cloud-verified pairing does.
    /// </summary>
    internal async Task<LocalNodePairingCompleteResult> CompleteAsync(
        LocalNodePairingCompleteRequest request,
        string? identityProofToken,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(request.DeviceId, out var deviceId))
            return LocalNodePairingCompleteResult.Denied("device_id_invalid");
        if (!TryReadBinding(out var businessId, out var nodeId))
            return LocalNodePairingCompleteResult.Denied("pairing_unavailable");
        var pairingId = await ConsumeAsync(businessId, nodeId, request.PairingCode, cancellationToken).ConfigureAwait(false);
        if (pairingId is null)
            return LocalNodePairingCompleteResult.Denied("pairing_code_invalid");

        var identity = await _identityVerifier
            .VerifyAsync(identityProofToken, pairingId, deviceId, cancellationToken)
            .ConfigureAwait(false);
        if (!identity.IsVerified)
            return LocalNodePairingCompleteResult.Denied(identity.DenyReason ?? "identity_proof_rejected");

        var issued = await _deviceLeases.IssueAsync(
                new LocalNodeDeviceLeaseIssueRequest(
                    deviceId,
                    request.DisplayName ?? string.Empty,
                    identity.UserId!,
                    identity.RoleSnapshotJson!,
                    null,
                    identity.RoleVersion,
                    identity.PrincipalLeaseToken,
                    identity.PrincipalLeaseExpiresAtUtc),
                cancellationToken)
            .ConfigureAwait(false);
        try
        {
            var lease = await _deviceLeases.ValidateAccessTokenAsync(issued.AccessToken, cancellationToken).ConfigureAwait(false);
            await _offlineAuthentication.ResumeAfterCloudVerifiedPairingAsync(lease, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is HybridEdgeOfflineUserStoreUnavailableException or HybridEdgeBundleClockUnavailableException)
        {
            // The lease stands; a suspension that could not be lifted stays in force.
            _logger.LogWarning(exception, "Local Node pairing could not lift an offline suspension of device {DeviceId}.", deviceId);
        }

        return LocalNodePairingCompleteResult.Success(issued);
    }

    /// <summary>Marks the open, unexpired session of this node with that code used; its id, or null.</summary>
    private async Task<string?> ConsumeAsync(
        int businessId,
        string nodeId,
        string? pairingCode,
        CancellationToken cancellationToken)
    {
        var code = pairingCode?.Trim().ToUpperInvariant();
        if (code is not { Length: DisplayCodeLength })
            return null;
        var now = Format(_timeProvider.GetUtcNow());
        await using var connection = await _identityDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE local_pairing_sessions SET consumed_at_utc = $nowUtc
            WHERE pairing_id = (
                SELECT pairing_id FROM local_pairing_sessions
                WHERE business_id = $businessId AND node_id = $nodeId AND code_sha256 = $codeSha256
                  AND consumed_at_utc IS NULL AND expires_at_utc > $nowUtc
                LIMIT 1)
            RETURNING pairing_id;
            """;
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue("$nodeId", nodeId);
        command.Parameters.AddWithValue("$codeSha256", HashDisplayCode(code));
        command.Parameters.AddWithValue("$nowUtc", now);
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
    }

    private bool TryReadBinding(out int businessId, out string nodeId)
    {
        var configuration = _configurationService.GetConfiguration();
        businessId = configuration.BusinessId ?? 0;
        nodeId = configuration.LocalNode?.NodeId ?? string.Empty;
        return businessId > 0 && !string.IsNullOrWhiteSpace(nodeId);
    }

    private static string HashDisplayCode(string code)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(code)));

    private static string Format(DateTimeOffset value)
        => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}
