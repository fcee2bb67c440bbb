using TenkaPass.Core.Models;
using TenkaPass.Core.Sync;

namespace TenkaPass.UI.Services;

/// <summary>User-initiated export and import through native file dialogs.</summary>
public interface IFileTransfer
{
    /// <summary>
    /// Returns whether the file was actually saved.
    /// </summary>
    Task<bool> SaveTextAsync(string suggestedFileName, string content);
    /// <summary>
    /// Returns null when no file is picked; content is the whole file as text.
    /// </summary>
    Task<(string FileName, string Content)?> PickTextAsync();
}

/// <summary>
/// Platform seam for creating sync remotes.
/// </summary>
public interface IRemoteFactory
{
    string PlatformName { get; }
    /// <summary>
    /// Builds the sync remote from the current settings for this platform.
    /// </summary>
    Task<IVaultRemote> CreateAsync(AppSettings settings, CancellationToken ct = default);
}

public enum EntrySort
{
    Title,
    Updated,
    Created,
}

public enum SyncState
{
    NotConfigured,
    Idle,
    Syncing,
    Success,
    Error,
}

public enum ToastKind
{
    Info,
    Success,
    Error,
}
