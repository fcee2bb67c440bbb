using TenkaPass.Core.Serialization;
using TenkaPass.Core.Services;

namespace TenkaPass.Core.Sync;

/// <summary>A copy of the vault stored remotely, with the tag that names that version.</summary>
public sealed record RemoteVault(string Content, string ETag);

/// <summary>Where the encrypted vault is synced to.</summary>
public interface IVaultRemote
{
    /// <summary>Null when nothing is stored remotely.</summary>
    Task<RemoteVault?> DownloadAsync(CancellationToken ct = default);

    /// <summary>Stores the text only if the remote still holds <paramref name="expectedETag"/> (or nothing, when null); returns the new tag.</summary>
    Task<string> UploadAsync(string content, string? expectedETag, CancellationToken ct = default);
}

public enum SyncAction { UpToDate, Uploaded, Downloaded, Merged }

public sealed record SyncOutcome(SyncAction Action);

/// <summary>One sync pass between the local vault and a remote.</summary>
public sealed class SyncEngine(VaultService vault)
{
    public async Task<SyncOutcome> SyncAsync(IVaultRemote remote, CancellationToken ct = default)
    {
        var settings = vault.Settings;
        var local = vault.Envelope ?? throw new TenkaPassException("There is no vault on this device.");
        var stored = await remote.DownloadAsync(ct);
        if (stored is null) return await UploadAsync(remote, null, ct);

        var theirs = TenkaPassJson.DeserializeEnvelope(stored.Content)
            ?? throw new TenkaPassException("The vault stored remotely cannot be read.");
        if (!string.Equals(theirs.VaultId, local.VaultId, StringComparison.Ordinal))
            throw new TenkaPassException("The remote holds a different vault. Nothing was changed on this device.");

        // A device that never synced with this copy reconciles with it even when the tag matches.
        if (stored.ETag == settings.LastRemoteETag && settings.LastSyncAt is not null)
        {
            if (vault.HasUnsyncedChanges) return await UploadAsync(remote, stored.ETag, ct);
            await vault.RecordSyncAsync(stored.ETag, vault.LocalRevision, ct);
            return new SyncOutcome(SyncAction.UpToDate);
        }

        if (!vault.HasUnsyncedChanges)
        {
            await vault.AdoptRemoteAsync(theirs, stored.Content, ct);
            await vault.RecordSyncAsync(stored.ETag, theirs.Revision, ct);
            return new SyncOutcome(SyncAction.Downloaded);
        }

        var (text, revision) = await vault.MergeAsync(theirs, ct);
        var etag = await remote.UploadAsync(text, stored.ETag, ct);
        await vault.RecordSyncAsync(etag, revision, ct);
        return new SyncOutcome(SyncAction.Merged);
    }

    private async Task<SyncOutcome> UploadAsync(IVaultRemote remote, string? expectedETag, CancellationToken ct)
    {
        var envelope = vault.Envelope!;
        var etag = await remote.UploadAsync(TenkaPassJson.Serialize(envelope), expectedETag, ct);
        await vault.RecordSyncAsync(etag, envelope.Revision, ct);
        return new SyncOutcome(SyncAction.Uploaded);
    }
}
