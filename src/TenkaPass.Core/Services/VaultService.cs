using System.Security.Cryptography;
using System.Text.Json;
using TenkaPass.Core.Models;
using TenkaPass.Core.Security;
using TenkaPass.Core.Serialization;
using TenkaPass.Core.Storage;

namespace TenkaPass.Core.Services;

/// <summary>A vault sealed and decrypted in memory; nothing is written until it is committed.</summary>
public sealed record PreparedVault(SealedVault Sealed, VaultPayload Contents);

/// <summary>
/// Owns the local vault: loads and seals the envelope, holds the keys while unlocked and applies
/// every change. Each change bumps the revision, re-seals and writes the file. The contents are
/// replaced, never edited in place, so readers on other threads always see a whole list.
/// </summary>
public sealed class VaultService(IVaultStore store)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private byte[]? _dataKey;
    private byte[]? _kek;
    private VaultPayload? _contents;

    /// <summary>Raised after every change, lock, unlock, load and wipe.</summary>
    public event Action? StateChanged;

    public AppSettings Settings { get; private set; } = new();
    public VaultEnvelope? Envelope { get; private set; }
    /// <summary>Set when a vault file exists but cannot be read.</summary>
    public string? LoadError { get; private set; }
    public bool HasVault => Envelope is not null;
    public bool IsUnlocked => _contents is not null;
    public long LocalRevision => Envelope?.Revision ?? 0;
    public bool HasUnsyncedChanges => LocalRevision != Settings.LastSyncedRevision;
    public IReadOnlyList<VaultEntry> Entries => _contents?.Entries ?? [];
    public IReadOnlyList<VaultFolder> Folders => _contents?.Folders ?? [];

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        Settings = TenkaPassJson.Deserialize<AppSettings>(await store.ReadSettingsAsync(ct)) ?? new AppSettings();
        var text = await store.ReadVaultAsync(ct);
        Envelope = TenkaPassJson.DeserializeEnvelope(text);
        LoadError = text is not null && Envelope is null ? "The vault file on this device is damaged or is not a TenkaPass vault." : null;
        Raise();
    }

    public async Task UnlockAsync(string password, CancellationToken ct = default)
    {
        var envelope = Envelope ?? throw new TenkaPassException("There is no vault on this device.");
        var kek = await VaultKdf.DeriveAsync(password, envelope.Kdf, ct);
        var opened = TryOpen(envelope, kek);
        if (opened is null)
        {
            CryptographicOperations.ZeroMemory(kek);
            throw new WrongPasswordException();
        }
        SetKeys(opened.Value.DataKey, kek, opened.Value.Contents);
        Raise();
    }

    public void Lock()
    {
        SetKeys(null, null, null);
        Raise();
    }

    public async Task WipeAsync(CancellationToken ct = default)
    {
        SetKeys(null, null, null);
        await store.DeleteAllAsync(ct);
        Envelope = null;
        LoadError = null;
        // The server this device talks to is not part of the vault, so it is kept.
        Settings = new AppSettings { AccountServerUrl = Settings.AccountServerUrl };
        Raise();
    }

    public VaultEntry? FindEntry(Guid id) => Entries.FirstOrDefault(e => e.Id == id);

    /// <summary>Adds or replaces the entry and returns a copy of what was stored.</summary>
    public Task<VaultEntry> SaveEntryAsync(VaultEntry entry, CancellationToken ct = default) => ChangeAsync(contents =>
    {
        var now = DateTimeOffset.UtcNow;
        var stored = entry.Clone();
        var index = contents.Entries.FindIndex(e => e.Id == stored.Id);
        if (index < 0)
        {
            stored.CreatedAt = now;
            contents.Entries.Add(stored);
        }
        else
        {
            stored.CreatedAt = contents.Entries[index].CreatedAt;
            contents.Entries[index] = stored;
        }
        stored.UpdatedAt = now;
        return stored.Clone();
    }, ct);

    public Task DeleteEntryAsync(Guid id, CancellationToken ct = default) => ChangeAsync(contents =>
    {
        contents.Entries.RemoveAll(e => e.Id == id);
        contents.Tombstones.Add(new Tombstone(id, DateTimeOffset.UtcNow));
        return true;
    }, ct);

    public Task SetFavoriteAsync(Guid id, bool favorite, CancellationToken ct = default) => ChangeAsync(contents =>
    {
        var entry = contents.Entries.FirstOrDefault(e => e.Id == id) ?? throw new TenkaPassException("That entry no longer exists.");
        entry.Favorite = favorite;
        entry.UpdatedAt = DateTimeOffset.UtcNow;
        return true;
    }, ct);

    public Task<VaultFolder> CreateFolderAsync(string name, CancellationToken ct = default) => ChangeAsync(contents =>
    {
        var folder = new VaultFolder { Name = CheckFolderName(contents, name, null), UpdatedAt = DateTimeOffset.UtcNow };
        contents.Folders.Add(folder);
        return folder;
    }, ct);

    public Task RenameFolderAsync(Guid id, string name, CancellationToken ct = default) => ChangeAsync(contents =>
    {
        var folder = contents.Folders.FirstOrDefault(f => f.Id == id) ?? throw new TenkaPassException("That folder no longer exists.");
        folder.Name = CheckFolderName(contents, name, id);
        folder.UpdatedAt = DateTimeOffset.UtcNow;
        return true;
    }, ct);

    /// <summary>Removes the folder; its entries stay, in no folder.</summary>
    public Task DeleteFolderAsync(Guid id, CancellationToken ct = default) => ChangeAsync(contents =>
    {
        var now = DateTimeOffset.UtcNow;
        contents.Folders.RemoveAll(f => f.Id == id);
        contents.Tombstones.Add(new Tombstone(id, now));
        foreach (var entry in contents.Entries.Where(e => e.FolderId == id))
        {
            entry.FolderId = null;
            entry.UpdatedAt = now;
        }
        return true;
    }, ct);

    public Task SaveSettingsAsync(CancellationToken ct = default)
        => store.WriteSettingsAsync(TenkaPassJson.Serialize(Settings), ct);

    public Task RecordSyncErrorAsync(string message, CancellationToken ct = default)
    {
        Settings.LastSyncError = message;
        return SaveSettingsAsync(ct);
    }

    /// <summary>The encrypted envelope as text: the backup file.</summary>
    public Task<string> ExportAsync()
        => Task.FromResult(TenkaPassJson.Serialize(Envelope ?? throw new TenkaPassException("There is no vault to export.")));

    /// <summary>
    /// Replaces the local vault with an exported one opened by its own password. The vault stays
    /// unlocked, the settings are kept, and the import counts as a local change.
    /// </summary>
    public async Task ImportAsync(string text, string password, CancellationToken ct = default)
    {
        var imported = TenkaPassJson.DeserializeEnvelope(text) ?? throw new TenkaPassException("That file is not a TenkaPass export.");
        var kek = await VaultKdf.DeriveAsync(password, imported.Kdf, ct);
        var opened = TryOpen(imported, kek);
        if (opened is null)
        {
            CryptographicOperations.ZeroMemory(kek);
            throw new WrongPasswordException();
        }
        imported.Revision = Math.Max(LocalRevision, imported.Revision) + 1;
        imported.UpdatedAt = DateTimeOffset.UtcNow;
        await LockedAsync(async () =>
        {
            await store.BackupVaultAsync(ct);
            await store.WriteVaultAsync(TenkaPassJson.Serialize(imported), ct);
            Envelope = imported;
            LoadError = null;
            SetKeys(opened.Value.DataKey, kek, opened.Value.Contents);
        });
        Raise();
    }

    public async Task ChangeMasterPasswordAsync(string current, string next, CancellationToken ct = default)
        => await CommitPasswordChangeAsync(await PreparePasswordChangeAsync(current, next, ct), ct);

    /// <summary>Seals a new, empty vault under a fresh salt, data key and key-encryption key.</summary>
    public async Task<PreparedVault> PrepareCreateAsync(string name, string password, CancellationToken ct = default)
    {
        var kdf = VaultKdf.NewConfig();
        var kek = await VaultKdf.DeriveAsync(password, kdf, ct);
        var contents = new VaultPayload { Name = string.IsNullOrWhiteSpace(name) ? "Personal" : name.Trim() };
        return Seal(Guid.NewGuid().ToString("N"), 1, kdf, kek, contents);
    }

    public async Task CommitCreateAsync(PreparedVault prepared, CancellationToken ct = default)
    {
        await LockedAsync(() => WriteAndAdoptAsync(prepared, backup: false, ct));
        Raise();
    }

    /// <summary>Checks the current password, then re-seals the vault under a new salt, data key and key-encryption key.</summary>
    public async Task<PreparedVault> PreparePasswordChangeAsync(string current, string next, CancellationToken ct = default)
    {
        var contents = RequireUnlocked();
        var envelope = Envelope!;
        var check = await VaultKdf.DeriveAsync(current, envelope.Kdf, ct);
        var matches = _kek is not null && CryptographicOperations.FixedTimeEquals(check, _kek);
        CryptographicOperations.ZeroMemory(check);
        if (!matches) throw new WrongPasswordException();
        var kdf = VaultKdf.NewConfig();
        var kek = await VaultKdf.DeriveAsync(next, kdf, ct);
        return Seal(envelope.VaultId, envelope.Revision + 1, kdf, kek, Copy(contents));
    }

    public async Task CommitPasswordChangeAsync(PreparedVault prepared, CancellationToken ct = default)
    {
        await LockedAsync(() => WriteAndAdoptAsync(prepared, backup: true, ct));
        Raise();
    }

    /// <summary>Takes the vault downloaded from the account as this device's vault and opens it with the given key.</summary>
    public async Task AdoptCloudVaultAndUnlockAsync(string text, byte[] kek, string? etag, CancellationToken ct = default)
    {
        var envelope = TenkaPassJson.DeserializeEnvelope(text) ?? throw new TenkaPassException("The vault stored in your account cannot be read.");
        var key = kek.ToArray();
        var opened = TryOpen(envelope, key) ?? throw new WrongPasswordException();
        await LockedAsync(async () =>
        {
            await store.WriteVaultAsync(text, ct);
            Envelope = envelope;
            LoadError = null;
            Settings.LastRemoteETag = etag;
            SetKeys(opened.DataKey, key, opened.Contents);
        });
        Raise();
    }

    /// <summary>The account verifier of the unlocked vault's key-encryption key.</summary>
    public string DeriveAccountVerifier()
    {
        var authKey = AccountKeys.DeriveAuthKey(_kek ?? throw new TenkaPassException("Unlock the vault first."));
        try
        {
            return AccountKeys.ComputeVerifier(authKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(authKey);
        }
    }

    // ---- sync ------------------------------------------------------------

    /// <summary>
    /// Replaces the local file with the remote copy. If this device's key opens it the vault stays
    /// unlocked; a copy sealed under another master password locks the vault, so that password opens it.
    /// </summary>
    internal async Task AdoptRemoteAsync(VaultEnvelope remote, string text, CancellationToken ct)
    {
        await LockedAsync(async () =>
        {
            var opened = _kek is null ? null : TryOpen(remote, _kek);
            await store.BackupVaultAsync(ct);
            await store.WriteVaultAsync(text, ct);
            Envelope = remote;
            // A lock that landed during the backup or the write wins: _kek is gone then.
            if (opened is { } o && _kek is not null) SetKeys(o.DataKey, _kek, o.Contents);
            else SetKeys(null, null, null);
        });
        Raise();
    }

    /// <summary>
    /// Merges the remote copy into the local vault by id (the later edit wins, a newer deletion
    /// removes), writes the result after a backup and returns its text and revision for upload.
    /// </summary>
    internal async Task<(string Text, long Revision)> MergeAsync(VaultEnvelope remote, CancellationToken ct)
    {
        var result = await LockedAsync(async () =>
        {
            var mine = RequireUnlocked();
            var theirs = TryOpen(remote, _kek!) ?? throw new TenkaPassException(
                "The vault in your account was re-encrypted with another master password while this device has unsynced changes. Export a backup of this vault, then unlock with the new password.");
            CryptographicOperations.ZeroMemory(theirs.DataKey);
            await store.BackupVaultAsync(ct);
            var envelope = await WriteAsync(Merge(mine, theirs.Contents), Math.Max(LocalRevision, remote.Revision) + 1, ct);
            return (TenkaPassJson.Serialize(envelope), envelope.Revision);
        });
        Raise();
        return result;
    }

    /// <summary>Records a finished sync: what the server now holds and which local revision it matches.</summary>
    internal Task RecordSyncAsync(string? etag, long revision, CancellationToken ct)
    {
        Settings.LastRemoteETag = etag;
        Settings.LastSyncedRevision = revision;
        Settings.LastSyncAt = DateTimeOffset.UtcNow;
        Settings.LastSyncError = null;
        return SaveSettingsAsync(ct);
    }

    private static VaultPayload Merge(VaultPayload mine, VaultPayload theirs)
    {
        var tombstones = mine.Tombstones.Concat(theirs.Tombstones)
            .GroupBy(t => t.Id).Select(g => g.MaxBy(t => t.DeletedAt)!).ToList();
        var deletedAt = tombstones.ToDictionary(t => t.Id, t => t.DeletedAt);
        bool Alive(Guid id, DateTimeOffset updated) => !deletedAt.TryGetValue(id, out var at) || updated > at;

        var folders = mine.Folders.Concat(theirs.Folders)
            .GroupBy(f => f.Id).Select(g => g.MaxBy(f => f.UpdatedAt)!)
            .Where(f => Alive(f.Id, f.UpdatedAt)).Select(f => new VaultFolder { Id = f.Id, Name = f.Name, UpdatedAt = f.UpdatedAt }).ToList();
        var entries = mine.Entries.Concat(theirs.Entries)
            .GroupBy(e => e.Id).Select(g => g.MaxBy(e => e.UpdatedAt)!.Clone())
            .Where(e => Alive(e.Id, e.UpdatedAt)).ToList();
        foreach (var entry in entries.Where(e => e.FolderId is { } id && folders.All(f => f.Id != id)))
            entry.FolderId = null;
        return new VaultPayload { Name = mine.Name, Folders = folders, Entries = entries, Tombstones = tombstones };
    }

    // ---- internals -------------------------------------------------------

    private async Task<T> ChangeAsync<T>(Func<VaultPayload, T> change, CancellationToken ct)
    {
        var result = await LockedAsync(async () =>
        {
            var next = Copy(RequireUnlocked());
            var value = change(next);
            await WriteAsync(next, LocalRevision + 1, ct);
            return value;
        });
        Raise();
        return result;
    }

    /// <summary>Seals the contents under the current keys at the given revision and writes the file.</summary>
    private async Task<VaultEnvelope> WriteAsync(VaultPayload contents, long revision, CancellationToken ct)
    {
        var current = Envelope!;
        var envelope = new VaultEnvelope
        {
            VaultId = current.VaultId,
            Revision = revision,
            UpdatedAt = DateTimeOffset.UtcNow,
            Kdf = current.Kdf,
            WrappedKey = current.WrappedKey,
            Payload = SealPayload(_dataKey!, contents, current.VaultId),
        };
        await store.WriteVaultAsync(TenkaPassJson.Serialize(envelope), ct);
        Envelope = envelope;
        // A lock that landed during the write wins: the contents stay cleared.
        if (_contents is not null) _contents = contents;
        return envelope;
    }

    private async Task WriteAndAdoptAsync(PreparedVault prepared, bool backup, CancellationToken ct)
    {
        if (backup) await store.BackupVaultAsync(ct);
        await store.WriteVaultAsync(TenkaPassJson.Serialize(prepared.Sealed.Envelope), ct);
        Envelope = prepared.Sealed.Envelope;
        LoadError = null;
        SetKeys(prepared.Sealed.DataKey, prepared.Sealed.KeyEncryptionKey, prepared.Contents);
    }

    private async Task<T> LockedAsync<T>(Func<Task<T>> action)
    {
        await _gate.WaitAsync();
        try
        {
            return await action();
        }
        finally
        {
            _gate.Release();
        }
    }

    private Task LockedAsync(Func<Task> action) => LockedAsync(async () =>
    {
        await action();
        return true;
    });

    private VaultPayload RequireUnlocked() => _contents ?? throw new TenkaPassException("Unlock the vault first.");

    /// <summary>Replaces the keys, zeroing the ones no longer held.</summary>
    private void SetKeys(byte[]? dataKey, byte[]? kek, VaultPayload? contents)
    {
        if (_dataKey is not null && _dataKey != dataKey) CryptographicOperations.ZeroMemory(_dataKey);
        if (_kek is not null && _kek != kek) CryptographicOperations.ZeroMemory(_kek);
        _dataKey = dataKey;
        _kek = kek;
        _contents = contents;
    }

    private static string CheckFolderName(VaultPayload contents, string name, Guid? self)
    {
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0) throw new TenkaPassException("Enter a folder name.");
        if (contents.Folders.Any(f => f.Id != self && string.Equals(f.Name, trimmed, StringComparison.CurrentCultureIgnoreCase)))
            throw new TenkaPassException($"A folder named \"{trimmed}\" already exists.");
        return trimmed;
    }

    private static VaultPayload Copy(VaultPayload contents) => new()
    {
        Name = contents.Name,
        Folders = contents.Folders.Select(f => new VaultFolder { Id = f.Id, Name = f.Name, UpdatedAt = f.UpdatedAt }).ToList(),
        Entries = contents.Entries.Select(e => e.Clone()).ToList(),
        Tombstones = [.. contents.Tombstones],
    };

    private static PreparedVault Seal(string vaultId, long revision, KdfConfig kdf, byte[] kek, VaultPayload contents)
    {
        var dataKey = RandomNumberGenerator.GetBytes(VaultKdf.KeySize);
        var envelope = new VaultEnvelope
        {
            VaultId = vaultId,
            Revision = revision,
            UpdatedAt = DateTimeOffset.UtcNow,
            Kdf = kdf,
            WrappedKey = VaultCipher.Seal(kek, dataKey, vaultId),
            Payload = SealPayload(dataKey, contents, vaultId),
        };
        return new PreparedVault(new SealedVault(envelope, dataKey, kek), contents);
    }

    private static string SealPayload(byte[] dataKey, VaultPayload contents, string vaultId)
        => VaultCipher.Seal(dataKey, JsonSerializer.SerializeToUtf8Bytes(contents, TenkaPassJson.Options), vaultId);

    /// <summary>Null when the key-encryption key does not open the envelope.</summary>
    private static (byte[] DataKey, VaultPayload Contents)? TryOpen(VaultEnvelope envelope, byte[] kek)
    {
        var dataKey = VaultCipher.Open(kek, envelope.WrappedKey, envelope.VaultId);
        if (dataKey is null) return null;
        var plain = VaultCipher.Open(dataKey, envelope.Payload, envelope.VaultId)
            ?? throw new TenkaPassException("The vault is damaged: its contents do not match its key.");
        var contents = JsonSerializer.Deserialize<VaultPayload>(plain, TenkaPassJson.Options)
            ?? throw new TenkaPassException("The vault is damaged: its contents cannot be read.");
        return (dataKey, contents);
    }

    private void Raise() => StateChanged?.Invoke();
}
