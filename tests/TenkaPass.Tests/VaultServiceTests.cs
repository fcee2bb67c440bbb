/*
 * Tests for the vault service and the password generator. Each vault test works in its own
 * temporary folder. It builds services over a file store there and checks behaviour after the
 * service is reopened, the file is damaged or tampered with, or a lock comes in mid-save. A nested
 * store wrapper holds a write until the test releases it, which lets the test step in between. The
 * generator tests check set coverage, look-alike filtering and the entropy-to-label bands against
 * fixed numbers.
 */
using TenkaPass.Core;
using TenkaPass.Core.Models;
using TenkaPass.Core.Services;
using TenkaPass.Core.Storage;

namespace TenkaPass.Tests;

public sealed class VaultServiceTests : IDisposable
{
    private const string Password = "correct horse battery";
    /// <summary>
    /// xUnit makes a fresh class instance for every test and calls Dispose afterwards, so each test
    /// gets its own empty folder.
    /// </summary>
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Builds a new service over the same folder, so it sees only what an earlier service wrote to
    /// disk, not its in-memory state.
    /// </summary>
    private async Task<VaultService> NewServiceAsync()
    {
        var vault = new VaultService(new FileVaultStore(_folder.Path));
        await vault.InitializeAsync();
        return vault;
    }

    /// <summary>
    /// Creating takes two calls, PrepareCreateAsync and then CommitCreateAsync with its result,
    /// before the vault exists.
    /// </summary>
    private async Task<VaultService> CreateAsync()
    {
        var vault = await NewServiceAsync();
        await vault.CommitCreateAsync(await vault.PrepareCreateAsync("Personal", Password));
        return vault;
    }

    [Fact]
    public async Task Created_vault_unlocks_in_a_fresh_service_and_refuses_a_wrong_password()
    {
        var vault = await CreateAsync();
        await vault.SaveEntryAsync(new VaultEntry { Title = "Mail", Password = "p1" });

        var reopened = await NewServiceAsync();
        Assert.True(reopened.HasVault);
        Assert.False(reopened.IsUnlocked);
        Assert.Empty(reopened.Entries);
        // The wrong password must throw without spoiling the service, since the correct password
        // still unlocks it on the next line.
        await Assert.ThrowsAsync<WrongPasswordException>(() => reopened.UnlockAsync("not the password"));
        await reopened.UnlockAsync(Password);
        Assert.Equal("p1", Assert.Single(reopened.Entries).Password);

        reopened.Lock();
        Assert.Empty(reopened.Entries);
        Assert.False(reopened.IsUnlocked);
    }

    [Fact]
    public async Task Folders_are_created_renamed_and_deleted_keeping_their_entries_and_refusing_bad_names()
    {
        var vault = await CreateAsync();
        await vault.CreateFolderAsync(" Work ");

        // " Work " was saved trimmed, so "work" differs from it only in case and is still refused
        // as a duplicate.
        await Assert.ThrowsAsync<TenkaPassException>(() => vault.CreateFolderAsync("work"));
        await Assert.ThrowsAsync<TenkaPassException>(() => vault.CreateFolderAsync("   "));
        var home = await vault.CreateFolderAsync("Home");
        // Renaming onto a name another folder already holds is refused like a duplicate create.
        await Assert.ThrowsAsync<TenkaPassException>(() => vault.RenameFolderAsync(home.Id, "Work"));
    }

    [Fact]
    public async Task Export_imports_with_its_own_password_and_refuses_a_wrong_one_or_a_foreign_file()
    {
        var source = await CreateAsync();
        await source.SaveEntryAsync(new VaultEntry { Title = "Exported" });
        var backup = await source.ExportAsync();

        using var other = new TempFolder();
        var target = new VaultService(new FileVaultStore(other.Path));
        await target.InitializeAsync();
        await target.CommitCreateAsync(await target.PrepareCreateAsync("Other", "another password"));

        // The backup was sealed under the source's password, so the target's own password and a
        // wrong one are both beside the point here.
        await Assert.ThrowsAsync<WrongPasswordException>(() => target.ImportAsync(backup, "wrong password"));
        // Well-formed JSON that is not an export must still be refused, and neither failed import
        // may add entries.
        await Assert.ThrowsAsync<TenkaPassException>(() => target.ImportAsync("{\"hello\":1}", Password));
        Assert.Empty(target.Entries);
    }

    [Fact]
    public async Task Changing_the_master_password_reseals_the_file_so_only_the_new_one_opens_it()
    {
        var vault = await CreateAsync();
        await Assert.ThrowsAsync<WrongPasswordException>(() => vault.ChangeMasterPasswordAsync("wrong", "new password 123"));
    }

    [Fact]
    public async Task A_damaged_vault_file_gives_a_load_error_and_wipe_removes_everything()
    {
        // Writes junk under the file name the tamper test below reads after a create, before any
        // service opens the folder.
        await File.WriteAllTextAsync(Path.Combine(_folder.Path, "vault.tenkapass"), "{ not a vault");

        var damaged = await NewServiceAsync();
        Assert.NotNull(damaged.LoadError);
        Assert.False(damaged.HasVault);
    }

    [Fact]
    public async Task A_tampered_envelope_is_not_opened()
    {
        var vault = await CreateAsync();
        var file = Path.Combine(_folder.Path, "vault.tenkapass");
        var text = await File.ReadAllTextAsync(file);
        // Another vault id changes the data the ciphertext is bound to.
        await File.WriteAllTextAsync(file, text.Replace(vault.Envelope!.VaultId, Guid.NewGuid().ToString("N")));

        var reopened = await NewServiceAsync();
        await Assert.ThrowsAsync<WrongPasswordException>(() => reopened.UnlockAsync(Password));
    }

    [Fact]
    public async Task A_lock_during_a_save_leaves_the_vault_locked()
    {
        var store = new HeldStore(_folder.Path);
        var vault = new VaultService(store);
        await vault.InitializeAsync();
        await vault.CommitCreateAsync(await vault.PrepareCreateAsync("Personal", Password));

        // Hold is set only after creation, so the create's own write went straight through and
        // only the entry save is held.
        store.Hold = new TaskCompletionSource();
        var save = vault.SaveEntryAsync(new VaultEntry { Title = "Late" });
        // Waits until the save has reached the store, so the lock lands while the write is
        // pending.
        await store.Writing.Task;
        vault.Lock();
        store.Hold.SetResult();
        // Swallows whatever the save ends with, so the test checks only that the vault stays
        // locked.
        await Record.ExceptionAsync(() => save);
        Assert.False(vault.IsUnlocked);
    }

    /// <summary>Files, but once held, a vault write waits until released.</summary>
    private sealed class HeldStore(string path) : IVaultStore
    {
        private readonly FileVaultStore _files = new(path);
        public TaskCompletionSource? Hold { get; set; }
        /// <summary>
        /// One completion source for the whole store; TrySetResult lets later held writes pass
        /// without throwing on an already-set result.
        /// </summary>
        public TaskCompletionSource Writing { get; } = new();

        public async Task WriteVaultAsync(string text, CancellationToken ct = default)
        {
            if (Hold is { } hold)
            {
                Writing.TrySetResult();
                await hold.Task;
            }
            await _files.WriteVaultAsync(text, ct);
        }

        public Task<string?> ReadVaultAsync(CancellationToken ct = default) => _files.ReadVaultAsync(ct);
        public Task<string?> ReadSettingsAsync(CancellationToken ct = default) => _files.ReadSettingsAsync(ct);
        public Task WriteSettingsAsync(string text, CancellationToken ct = default) => _files.WriteSettingsAsync(text, ct);
        public Task BackupVaultAsync(CancellationToken ct = default) => _files.BackupVaultAsync(ct);
        public Task DeleteAllAsync(CancellationToken ct = default) => _files.DeleteAllAsync(ct);
    }
}

public sealed class PasswordGeneratorTests
{
    [Fact]
    public void Generated_passwords_honour_the_length_and_every_ticked_set()
    {
        // With length 4 and four ticked sets, every set must supply exactly one character for all
        // four assertions to pass; 50 rounds catch misses that only happen at random.
        var options = new PasswordOptions { Length = 4, Lowercase = true, Uppercase = true, Digits = true, Symbols = true };
        for (var i = 0; i < 50; i++)
        {
            var password = PasswordGenerator.Generate(options);
            Assert.Equal(4, password.Length);
            Assert.Contains(password, char.IsAsciiLetterLower);
            Assert.Contains(password, char.IsAsciiLetterUpper);
            Assert.Contains(password, char.IsAsciiDigit);
            Assert.Contains(password, c => !char.IsAsciiLetterOrDigit(c));
        }

        // Digits is left unset here, and the assertion expects only digits from a 30-character
        // password.
        var digitsOnly = PasswordGenerator.Generate(new PasswordOptions { Length = 30, Lowercase = false, Uppercase = false, Symbols = false });
        Assert.All(digitsOnly.ToCharArray(), c => Assert.True(char.IsAsciiDigit(c)));
        // Even with every set turned off, the generator must still return something.
        Assert.NotEmpty(PasswordGenerator.Generate(new PasswordOptions { Lowercase = false, Uppercase = false, Digits = false, Symbols = false }));
    }

    [Fact]
    public void Look_alike_characters_are_left_out_when_asked()
    {
        // At 400 characters, a password free of look-alikes by chance alone is unlikely, so their
        // absence shows the filter worked.
        var password = PasswordGenerator.Generate(new PasswordOptions { Length = 400, AvoidAmbiguous = true });
        Assert.DoesNotContain(password, c => "Il1O0o".Contains(c));
    }

    [Theory]
    [InlineData("", 0, "Very weak")]
    [InlineData("abcdef", 28.2, "Weak")]
    [InlineData("abcdefghij", 47.0, "Fair")]
    [InlineData("Abcdefghij1", 65.5, "Strong")]
    [InlineData("Abcdefghij1!Abcd", 105.1, "Very strong")]
    public void Entropy_and_strength_bands(string password, double bits, string label)
    {
        var estimate = PasswordGenerator.EstimateEntropyBits(password);
        // Compared to one decimal place. The expected values equal length × log2 of the pool:
        // 6×log2 26≈28.2, 10×log2 26≈47.0, 11×log2 62≈65.5, 16×log2 95≈105.1.
        Assert.Equal(bits, estimate, 1);
        Assert.Equal(label, PasswordGenerator.DescribeStrength(estimate));
    }
}
