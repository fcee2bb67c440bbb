/*
 * Stores the vault text and the settings text as two files in one folder, with time-stamped copies
 * of the vault in a backups subfolder beside them. Reads give null when a file is missing. Writes
 * create the folder, write a .tmp file next to the target and then move it over the target, so the
 * target is replaced by one move rather than written in place. A backup copies the current vault
 * file and then trims the folder to the newest copies. DeleteAllAsync removes both files and the
 * whole backups folder.
 */
namespace TenkaPass.Core.Storage;

/// <summary>Where the vault text, the settings text and backup copies live.</summary>
public interface IVaultStore
{
    Task<string?> ReadVaultAsync(CancellationToken ct = default);
    Task WriteVaultAsync(string text, CancellationToken ct = default);
    Task<string?> ReadSettingsAsync(CancellationToken ct = default);
    Task WriteSettingsAsync(string text, CancellationToken ct = default);
    /// <summary>Copies the current vault file aside, keeping the latest few copies.</summary>
    Task BackupVaultAsync(CancellationToken ct = default);
    /// <summary>Removes the vault, the settings and every backup.</summary>
    Task DeleteAllAsync(CancellationToken ct = default);
}

/// <summary>Keeps the vault in files under one folder; every write goes through a temporary file and a move.</summary>
public class FileVaultStore(string directory) : IVaultStore
{
    /// <summary>
    /// The number of backup files left after each BackupVaultAsync call.
    /// </summary>
    private const int BackupsKept = 5;

    private string VaultPath => Path.Combine(directory, "vault.tenkapass");
    private string SettingsPath => Path.Combine(directory, "settings.json");
    private string BackupDirectory => Path.Combine(directory, "backups");

    public Task<string?> ReadVaultAsync(CancellationToken ct = default) => ReadAsync(VaultPath, ct);
    public Task WriteVaultAsync(string text, CancellationToken ct = default) => WriteAsync(VaultPath, text, ct);
    public Task<string?> ReadSettingsAsync(CancellationToken ct = default) => ReadAsync(SettingsPath, ct);
    public Task WriteSettingsAsync(string text, CancellationToken ct = default) => WriteAsync(SettingsPath, text, ct);

    public Task BackupVaultAsync(CancellationToken ct = default)
    {
        if (!File.Exists(VaultPath)) return Task.CompletedTask;
        Directory.CreateDirectory(BackupDirectory);
        // The name carries a UTC stamp down to milliseconds. overwrite: true means two backups in
        // the same millisecond replace one another instead of throwing.
        File.Copy(VaultPath, Path.Combine(BackupDirectory, $"vault-{DateTime.UtcNow:yyyyMMdd-HHmmssfff}.tenkapass"), overwrite: true);
        // The stamps have a fixed width, so descending name order puts the newest first. With
        // seven backups, Skip(5) leaves the two oldest, and those are deleted.
        foreach (var old in Directory.GetFiles(BackupDirectory, "vault-*.tenkapass").OrderDescending().Skip(BackupsKept))
            File.Delete(old);
        return Task.CompletedTask;
    }

    public Task DeleteAllAsync(CancellationToken ct = default)
    {
        File.Delete(VaultPath);
        File.Delete(SettingsPath);
        if (Directory.Exists(BackupDirectory)) Directory.Delete(BackupDirectory, recursive: true);
        return Task.CompletedTask;
    }

    private static async Task<string?> ReadAsync(string path, CancellationToken ct)
        => File.Exists(path) ? await File.ReadAllTextAsync(path, ct) : null;

    private static async Task WriteAsync(string path, string text, CancellationToken ct)
    {
        // The path was combined from the store's folder, so this creates that folder and the first
        // write works on a fresh install.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, text, ct);
        // A .tmp left by an interrupted write is truncated by the next WriteAllTextAsync and then
        // moved like any other.
        File.Move(temp, path, overwrite: true);
    }
}
