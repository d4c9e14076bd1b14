using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// A desktop Bridge's identity and data handed to the machine service: a folder under
/// <see cref="BridgeMachineInstallLayout.StagedHandoverDirectory"/> holding manifest.json and the
/// files it lists with their SHA-256. Prepare checks it; Commit copies the files into the service's
/// data folder and moves the package to the committed folder.
/// </summary>
internal static class BridgeServiceHandoverPackage
{
    internal const string ManifestFileName = "manifest.json";
    internal const int FormatVersion = 1;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The one staged package's manifest; null when none, several or an unreadable one is staged.</summary>
    internal static BridgeHandoverManifest? ReadStagedManifest(BridgeMachineInstallLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (!Directory.Exists(layout.StagedHandoverDirectory))
        {
            return null;
        }

        var folders = Directory.GetDirectories(layout.StagedHandoverDirectory);
        return folders.Length == 1 ? TryReadManifest(folders[0]) : null;
    }

    /// <summary>The newest committed handover; null when the service never took one over.</summary>
    internal static BridgeCommittedHandover? ReadLastCommitted(BridgeMachineInstallLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (!Directory.Exists(layout.CommittedHandoverDirectory))
        {
            return null;
        }

        return Directory.GetDirectories(layout.CommittedHandoverDirectory)
            .Select(folder => (Folder: folder, Manifest: TryReadManifest(folder)))
            .Where(candidate => candidate.Manifest is not null)
            .OrderByDescending(candidate => candidate.Manifest!.CreatedAtUtc)
            .Select(candidate => new BridgeCommittedHandover(candidate.Folder, candidate.Manifest!))
            .FirstOrDefault();
    }

    /// <summary>Whether the staged package <paramref name="handoverId"/> is whole and can be committed.</summary>
    internal static BridgeControlHandoverResult Prepare(BridgeMachineInstallLayout layout, string handoverId)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var manifest = ReadStaged(layout, handoverId, out var blockingReason);
        return manifest is null
            ? new BridgeControlHandoverResult(false, blockingReason!, null, string.Empty, string.Empty)
            : new BridgeControlHandoverResult(true, null!, manifest.BusinessId, manifest.DeviceId, manifest.NodeId);
    }

    /// <summary>
    /// Copies the package's files into the service's data folder and moves the package to the
    /// committed folder; throws InvalidOperationException when the package is not whole.
    /// </summary>
    internal static BridgeHandoverManifest Commit(BridgeMachineInstallLayout layout, string handoverId)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var manifest = ReadStaged(layout, handoverId, out var blockingReason)
            ?? throw new InvalidOperationException(blockingReason);
        var package = Path.Combine(layout.StagedHandoverDirectory, manifest.HandoverId);
        Directory.CreateDirectory(layout.DataRoot);
        foreach (var relative in manifest.FileSha256.Keys)
        {
            var target = Path.Combine(layout.DataRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(Path.Combine(package, relative), target, overwrite: true);
        }

        Directory.CreateDirectory(layout.CommittedHandoverDirectory);
        Directory.Move(package, Path.Combine(layout.CommittedHandoverDirectory, manifest.HandoverId));
        return manifest;
    }

    /// <summary>Records that <paramref name="user"/> saw what the handover left for review.</summary>
    internal static void MarkReviewSeen(BridgeCommittedHandover handover, SecurityIdentifier user)
    {
        ArgumentNullException.ThrowIfNull(handover);
        ArgumentNullException.ThrowIfNull(user);
        File.WriteAllText(
            Path.Combine(handover.Folder, BridgeCommittedHandover.ReviewSeenFileName),
            JsonSerializer.Serialize(new { UserSid = user.Value, SeenAtUtc = DateTimeOffset.UtcNow }, Json));
    }

    private static BridgeHandoverManifest? ReadStaged(BridgeMachineInstallLayout layout, string handoverId, out string? blockingReason)
    {
        blockingReason = null;
        if (string.IsNullOrWhiteSpace(handoverId) || handoverId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || handoverId.Contains("..", StringComparison.Ordinal))
        {
            blockingReason = "Devir kimliği geçersiz.";
            return null;
        }

        var package = Path.Combine(layout.StagedHandoverDirectory, handoverId);
        var manifest = TryReadManifest(package);
        if (manifest is null || !string.Equals(manifest.HandoverId, handoverId, StringComparison.Ordinal))
        {
            blockingReason = "Devir paketi bulunamadı.";
            return null;
        }

        if (manifest.FormatVersion != FormatVersion)
        {
            blockingReason = "Devir paketinin biçimi bu sürümle uyumlu değil.";
            return null;
        }

        foreach (var (relative, expected) in manifest.FileSha256)
        {
            var path = Path.GetFullPath(Path.Combine(package, relative));
            if (!path.StartsWith(Path.GetFullPath(package) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            {
                blockingReason = $"Devir paketinde {relative} eksik.";
                return null;
            }

            using var stream = File.OpenRead(path);
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expected, StringComparison.OrdinalIgnoreCase))
            {
                blockingReason = $"Devir paketindeki {relative} bozulmuş.";
                return null;
            }
        }

        return manifest;
    }

    private static BridgeHandoverManifest? TryReadManifest(string folder)
    {
        try
        {
            return JsonSerializer.Deserialize<BridgeHandoverManifest>(File.ReadAllText(Path.Combine(folder, ManifestFileName)), Json);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
