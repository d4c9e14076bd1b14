/*
 * Stores one Bridge identity's admission signing key state as JSON records in one directory: a
 * primary record, plus a successor record while a rotation is staged. Every read checks that the
 * record names the requesting identity and has a key name, a key id and a positive generation, and
 * turns any I/O, size or parse problem into an unavailable-key exception. Writes go to a
 * ".pending" file that is then moved over the target. Promotion writes the primary before it
 * deletes the successor, and reconciliation finishes that step after an interruption. Quarantine
 * renames both records aside, so a later archive read can find the old primary.
 */
using System.IO;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Keeps the dedicated admission signing key state of one Bridge identity as small JSON files: the
/// primary record and, while a rotation is staged, a successor record. Each file names the
/// identity it belongs to, so a record is never served to another identity. Writes go to a
/// pending file first and replace the old one in a single move.
/// </summary>
internal sealed class HybridEdgeOperationAdmissionKeyStateFileStoreV3
{
    private const string PrimaryFileName = "operation-admission-key-state.v3.json";
    private const string SuccessorFileName = "operation-admission-key-state.v3.successor.json";
    /// <summary>
    /// Caps a record file at 64 KiB; ReadAsync rejects a file that is empty or above this size
    /// before it parses anything.
    /// </summary>
    private const int MaximumFileBytes = 64 * 1024;
    private readonly string _directory;

    internal HybridEdgeOperationAdmissionKeyStateFileStoreV3(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // Resolved to an absolute path once, so a relative directory is fixed against the current
        // directory at construction.
        _directory = Path.GetFullPath(directory);
    }

    /// <summary>
    /// A missing primary file gives null, but a primary file that exists and is unreadable or
    /// belongs to another identity throws instead of reading as absent.
    /// </summary>
    internal Task<HybridEdgeOperationAdmissionKeyStateV3?> ReadOptionalAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        CancellationToken cancellationToken) =>
        ReadAsync(identity, PrimaryFileName, cancellationToken);

    /// <summary>
    /// Turns the null of a missing primary into the missing-state exception, so callers get either
    /// a record or a throw.
    /// </summary>
    internal async Task<HybridEdgeOperationAdmissionKeyStateV3> ReadRequiredAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        CancellationToken cancellationToken) =>
        await ReadOptionalAsync(identity, cancellationToken).ConfigureAwait(false)
            ?? throw new HybridEdgeOperationAdmissionSigningKeyUnavailableException(
                "operation_admission_key_state_missing");

    internal Task<HybridEdgeOperationAdmissionKeyStateV3?> ReadOptionalSuccessorAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        CancellationToken cancellationToken) =>
        ReadAsync(identity, SuccessorFileName, cancellationToken);

    internal Task ReplaceAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        HybridEdgeOperationAdmissionKeyStateV3 state,
        CancellationToken cancellationToken) =>
        WriteAsync(identity, PrimaryFileName, state, cancellationToken);

    internal Task ReplaceSuccessorAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        HybridEdgeOperationAdmissionKeyStateV3 state,
        CancellationToken cancellationToken) =>
        WriteAsync(identity, SuccessorFileName, state, cancellationToken);

    /// <summary>
    /// Makes the activated successor the primary record and drops the staged copy.
    /// </summary>
    internal async Task PromoteSuccessorAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        HybridEdgeOperationAdmissionKeyStateV3 activated,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(activated);
        var staged = await ReadOptionalSuccessorAsync(identity, cancellationToken).ConfigureAwait(false);
        // Promotion needs a staged successor with the same key name, id and generation, and the
        // activated state must carry its activation receipt; a state without a receipt cannot
        // become primary.
        if (staged is null || !IsSameKey(staged, activated) || activated.ActivationReceiptCanonicalJsonUtf8 is null)
        {
            throw new HybridEdgeOperationAdmissionSigningKeyUnavailableException(
                "operation_admission_successor_not_staged");
        }
        // The primary is written before the successor is deleted, so if the process stops between
        // the two, both files hold the same key and ReconcilePromotedSuccessorAsync completes the
        // deletion.
        await WriteAsync(identity, PrimaryFileName, activated, cancellationToken).ConfigureAwait(false);
        File.Delete(PathOf(SuccessorFileName));
    }

    /// <summary>
    /// Finishes a promotion that was interrupted after the primary was written: when the primary
    /// already holds the staged key, the staged copy is dropped and the primary returned. Returns
    /// null when the primary holds another key.
    /// </summary>
    internal async Task<HybridEdgeOperationAdmissionKeyStateV3?> ReconcilePromotedSuccessorAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        HybridEdgeOperationAdmissionKeyStateV3 staged,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(staged);
        var primary = await ReadOptionalAsync(identity, cancellationToken).ConfigureAwait(false);
        // A finished promotion is recognised only when the primary already holds the staged key
        // together with its receipt; in any other case the successor file stays and null is
        // returned.
        if (primary is null || !IsSameKey(primary, staged) || primary.ActivationReceiptCanonicalJsonUtf8 is null)
        {
            return null;
        }
        File.Delete(PathOf(SuccessorFileName));
        return primary;
    }

    /// <summary>
    /// Moves every record aside under a quarantine name, so a replacement key never overwrites an
    /// unusable record. Returns false when a record could not be moved.
    /// </summary>
    internal Task<bool> QuarantineUnrecoverableForReprovisionAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // One random suffix per call, so the primary and successor moved together share a name and
        // repeated quarantines do not collide.
        var suffix = ".quarantined." + Guid.NewGuid().ToString("N");
        try
        {
            foreach (var name in new[] { PrimaryFileName, SuccessorFileName })
            {
                var path = PathOf(name);
                if (File.Exists(path))
                {
                    File.Move(path, path + suffix);
                }
            }
            return Task.FromResult(true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// The one primary record set aside by an earlier quarantine. None, or more than one, is
    /// ambiguous and unavailable.
    /// </summary>
    internal async Task<HybridEdgeOperationAdmissionKeyStateV3> ReadExactlyOneHistoricalArchiveAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        CancellationToken cancellationToken)
    {
        // Only quarantined primaries match this pattern, because quarantined successors and
        // ".pending" files have other prefixes or suffixes; a missing directory gives no archives.
        var archives = Directory.Exists(_directory)
            ? Directory.GetFiles(_directory, PrimaryFileName + ".quarantined.*")
            : [];
        // Example: two quarantines before this read leave two archives, and the call throws the
        // ambiguous code rather than pick one.
        if (archives.Length != 1)
        {
            throw new HybridEdgeOperationAdmissionSigningKeyUnavailableException(
                "operation_admission_key_archive_ambiguous");
        }
        return await ReadAsync(identity, Path.GetFileName(archives[0]), cancellationToken).ConfigureAwait(false)
            ?? throw new HybridEdgeOperationAdmissionSigningKeyUnavailableException(
                "operation_admission_key_archive_missing");
    }

    /// <summary>
    /// Compares key name and key id ordinally, plus the generation; the activation receipt is not
    /// compared, so a staged record and its activated form count as the same key.
    /// </summary>
    private static bool IsSameKey(HybridEdgeOperationAdmissionKeyStateV3 left, HybridEdgeOperationAdmissionKeyStateV3 right) =>
        string.Equals(left.KeyName, right.KeyName, StringComparison.Ordinal)
        && string.Equals(left.KeyId, right.KeyId, StringComparison.Ordinal)
        && left.KeyGeneration == right.KeyGeneration;

    private string PathOf(string name) => Path.Combine(_directory, name);

    private async Task<HybridEdgeOperationAdmissionKeyStateV3?> ReadAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        string name,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var path = PathOf(name);
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            if (bytes.Length is 0 or > MaximumFileBytes)
            {
                throw new InvalidDataException("The key state record is out of bounds.");
            }
            var record = JsonSerializer.Deserialize<StoredRecord>(bytes)
                ?? throw new InvalidDataException("The key state record is empty.");
            // The stored identity must compare equal to the requested one, so a file left by
            // another identity is refused rather than served. A missing state, a blank key name or
            // id, or a generation of zero or less is refused as well.
            if (record.Identity != identity || record.State is null
                || string.IsNullOrWhiteSpace(record.State.KeyName)
                || string.IsNullOrWhiteSpace(record.State.KeyId)
                || record.State.KeyGeneration <= 0)
            {
                throw new InvalidDataException("The key state record does not belong to this identity.");
            }
            return record.State;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException
            or UnauthorizedAccessException)
        {
            // Every read failure, including a foreign record, surfaces under the same unreadable
            // code with the original exception attached; cancellation is outside this filter and
            // propagates as is.
            throw new HybridEdgeOperationAdmissionSigningKeyUnavailableException(
                "operation_admission_key_state_unreadable",
                exception);
        }
    }

    private async Task WriteAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        string name,
        HybridEdgeOperationAdmissionKeyStateV3 state,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(state);
        // Creates the directory on first write; reads only check whether each file exists.
        Directory.CreateDirectory(_directory);
        var path = PathOf(name);
        var pending = path + ".pending";
        await File.WriteAllBytesAsync(
            pending,
            JsonSerializer.SerializeToUtf8Bytes(new StoredRecord(identity, state)),
            cancellationToken).ConfigureAwait(false);
        // The complete pending file replaces the target in one move, so the target holds either
        // the old record or the new one, not a partial write. A pending file left by a failed
        // write is overwritten by the next write.
        File.Move(pending, path, overwrite: true);
    }

    private sealed record StoredRecord(
        HybridEdgeOperationAdmissionSigningIdentityV3 Identity,
        HybridEdgeOperationAdmissionKeyStateV3 State);
}
