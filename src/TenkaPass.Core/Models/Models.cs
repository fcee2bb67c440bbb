namespace TenkaPass.Core.Models;

/// <summary>One login or note stored in the vault.</summary>
public sealed class VaultEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? FolderId { get; set; }
    public string Title { get; set; } = "";
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
    public string Website { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Favorite { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public VaultEntry Clone() => (VaultEntry)MemberwiseClone();
}

public sealed class VaultFolder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>Lets a merge tell which side renamed the folder last.</summary>
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>Records that an entry or folder was deleted, so a merge does not bring it back.</summary>
public sealed record Tombstone(Guid Id, DateTimeOffset DeletedAt);

/// <summary>Device settings, stored beside the vault in plain text; never secret.</summary>
public sealed class AppSettings
{
    public string SyncProvider { get; set; } = "";
    public string AccountEmail { get; set; } = "";
    public string AccountServerUrl { get; set; } = "https://tenkapass.example/";
    public string? LastRemoteETag { get; set; }
    public long LastSyncedRevision { get; set; }
    public DateTimeOffset? LastSyncAt { get; set; }
    public string? LastSyncError { get; set; }
    public bool AutoSync { get; set; } = true;
    public int SyncIntervalSeconds { get; set; } = 60;
    public bool SyncOnStartup { get; set; } = true;
    public int AutoLockMinutes { get; set; } = 5;
    public int ClipboardClearSeconds { get; set; } = 30;
    public string DeviceName { get; set; } = Environment.MachineName;
}

/// <summary>How the key-encryption key is derived from the master password.</summary>
public sealed class KdfConfig
{
    public string Algorithm { get; set; } = "argon2id";
    /// <summary>Base64.</summary>
    public string Salt { get; set; } = "";
    public int Iterations { get; set; }
    public int MemoryKiB { get; set; }
    public int Parallelism { get; set; }
}

/// <summary>The encrypted vault file; also what the account server stores.</summary>
public sealed class VaultEnvelope
{
    public int Version { get; set; } = 1;
    public string VaultId { get; set; } = "";
    public long Revision { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public KdfConfig Kdf { get; set; } = new();
    /// <summary>The data key sealed under the key-encryption key (base64 nonce, ciphertext, tag).</summary>
    public string WrappedKey { get; set; } = "";
    /// <summary>The <see cref="VaultPayload"/> sealed under the data key.</summary>
    public string Payload { get; set; } = "";
}

/// <summary>The decrypted contents of an envelope.</summary>
public sealed class VaultPayload
{
    public string Name { get; set; } = "";
    public List<VaultFolder> Folders { get; set; } = [];
    public List<VaultEntry> Entries { get; set; } = [];
    public List<Tombstone> Tombstones { get; set; } = [];
}
