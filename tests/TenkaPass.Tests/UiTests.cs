using AngleSharp.Dom;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using TenkaPass.Core.Models;
using TenkaPass.Core.Services;
using TenkaPass.UI;
using TenkaPass.UI.Services;

namespace TenkaPass.Tests;

/// <summary>The real Home with the real AppState, core services and the account-server stand-in.</summary>
public sealed class UiTests(AccountServerFixture server) : IClassFixture<AccountServerFixture>, IAsyncDisposable
{
    private const string Password = "master password 1";
    /// <summary>
    /// Upper bound for every wait on a render or an assertion in these tests.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Each test gets its own bUnit context and folder, because xUnit creates the class anew for
    /// every test. DisposeAsync releases the context and its services before deleting the folder.
    /// </summary>
    private readonly BunitContext _ctx = new();
    private readonly TempFolder _folder = new();

    private VaultService Vault => _ctx.Services.GetRequiredService<VaultService>();
    private AppState App => _ctx.Services.GetRequiredService<AppState>();

    public async ValueTask DisposeAsync()
    {
        await _ctx.DisposeAsync();
        _folder.Dispose();
    }

    /// <summary>
    /// Configure must come first, since Vault and App resolve from _ctx.Services. The arrange step
    /// runs before Home renders, so the first render already sees the prepared vault.
    /// </summary>
    private async Task<IRenderedComponent<Home>> StartAsync(Func<VaultService, Task>? arrange = null)
    {
        Device.Configure(_ctx.Services, _folder.Path, server);
        // In loose mode, JavaScript calls that no test set up return default results instead of
        // failing the render.
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        await Device.PointAtAsync(Vault, server);
        if (arrange is not null) await arrange(Vault);
        var home = _ctx.Render<Home>();
        // Ready is set before the render that shows it; wait for that render, not the flag alone.
        home.WaitForAssertion(() => Assert.True(App.Ready && home.FindAll(".boot").Count == 0), Wait);
        return home;
    }

    private static async Task CreateLocalAsync(VaultService vault, params string[] titles)
    {
        await vault.CommitCreateAsync(await vault.PrepareCreateAsync("Personal", Password));
        foreach (var title in titles) await vault.SaveEntryAsync(new VaultEntry { Title = title, Login = title.ToLowerInvariant() + "@example.com" });
    }

    /// <summary>
    /// Waits for the button, then finds and clicks it in one turn of the renderer's dispatcher, so that no render
    /// from AppState, a sync or a toast lands between the two. Every event in these tests is fired that way.
    /// </summary>
    private static async Task ClickAsync(IRenderedComponent<Home> home, string text)
    {
        // A button matches on its trimmed text, its title or its aria-label, and the first one in
        // document order wins.
        IElement? Find() => home.FindAll("button").FirstOrDefault(
            b => b.TextContent.Trim() == text || b.GetAttribute("title") == text || b.GetAttribute("aria-label") == text);
        home.WaitForAssertion(() => Assert.NotNull(Find()), Wait);
        await home.InvokeAsync(() => Find()!.Click());
    }

    private static async Task ConfirmAsync(IRenderedComponent<Home> home, string label)
    {
        home.WaitForElement(".modal-backdrop.confirm", Wait);
        // Only buttons inside the confirm modal are searched, and the label must equal their text
        // exactly, untrimmed.
        await home.InvokeAsync(() => home.Find(".modal-backdrop.confirm").QuerySelectorAll("button").First(b => b.TextContent == label).Click());
    }

    /// <summary>
    /// Titles in the order the list shows them.
    /// </summary>
    private static string[] ListedTitles(IRenderedComponent<Home> home)
        => home.FindAll(".entry-row .entry-title").Select(e => e.TextContent.Trim()).ToArray();

    [Fact]
    public async Task Onboarding_refuses_bad_passwords_inline_then_creates_the_account()
    {
        var home = await StartAsync();
        var email = $"ui-{Guid.NewGuid():N}@example.com";
        await home.InvokeAsync(() => home.Find("#vault-email").Input(email));
        // First "short" is rejected inline for the ten-character minimum, then a mismatched
        // confirmation is rejected. Neither creates a vault. The third submit opens the workspace,
        // and the account then exists on the server.
        await home.InvokeAsync(() => home.Find("#master-password").Input("short"));
        await home.InvokeAsync(() => home.Find("#confirm-password").Input("short"));
        await home.InvokeAsync(() => home.Find("form").Submit());
        home.WaitForAssertion(() => Assert.Contains("at least 10 characters", home.Find(".error").TextContent), Wait);

        await home.InvokeAsync(() => home.Find("#master-password").Input(Password));
        await home.InvokeAsync(() => home.Find("#confirm-password").Input(Password + "x"));
        await home.InvokeAsync(() => home.Find("form").Submit());
        home.WaitForAssertion(() => Assert.Contains("do not match", home.Find(".error").TextContent), Wait);
        Assert.False(Vault.HasVault);

        await home.InvokeAsync(() => home.Find("#confirm-password").Input(Password));
        await home.InvokeAsync(() => home.Find("form").Submit());
        home.WaitForElement(".workspace", Wait);
        Assert.NotNull(server.Store.Find(email));
        Assert.True(App.IsSignedIn);
    }

    [Fact]
    public async Task Onboarding_signs_in_and_restores_the_vault()
    {
        var email = $"ui-{Guid.NewGuid():N}@example.com";
        // The first device registers, saves an entry and syncs. It is then disposed with its
        // folder, so the entry exists only on the server when Home signs in.
        await using (var first = await Device.StartAsync(server))
        {
            await first.Account.RegisterAsync(email, "Personal", Password);
            await first.Vault.SaveEntryAsync(new VaultEntry { Title = "Restored" });
            await first.Sync.SyncNowAsync();
        }

        var home = await StartAsync();
        await ClickAsync(home, "Sign in");
        await home.InvokeAsync(() => home.Find("#signin-email").Input(email));
        await home.InvokeAsync(() => home.Find("#signin-password").Input(Password));
        await home.InvokeAsync(() => home.Find("form").Submit());
        home.WaitForAssertion(() => Assert.Equal(["Restored"], ListedTitles(home)), Wait);
    }

    [Fact]
    public async Task Unlock_shows_a_wrong_password_then_opens_and_lock_closes_again()
    {
        // The vault is created and locked before rendering, so Home opens on the unlock form.
        var home = await StartAsync(async vault =>
        {
            await CreateLocalAsync(vault, "Mail");
            vault.Lock();
        });
        await home.InvokeAsync(() => home.Find("#unlock-password").Input("wrong password"));
        await home.InvokeAsync(() => home.Find("form").Submit());
        home.WaitForAssertion(() => Assert.Contains("not correct", home.Find(".error").TextContent), Wait);

        await home.InvokeAsync(() => home.Find("#unlock-password").Input(Password));
        await home.InvokeAsync(() => home.Find("form").Submit());
        home.WaitForAssertion(() => Assert.Equal(["Mail"], ListedTitles(home)), Wait);

        await ClickAsync(home, "Lock vault");
        home.WaitForElement("#unlock-password", Wait);
        Assert.False(Vault.IsUnlocked);
    }

    [Fact]
    public async Task An_entry_is_created_edited_and_deleted_after_confirming()
    {
        var home = await StartAsync(vault => CreateLocalAsync(vault));
        await ClickAsync(home, "New entry");
        await home.InvokeAsync(() => home.Find("#entry-title").Input("GitHub"));
        await home.InvokeAsync(() => home.Find("#entry-password").Input("hunter2hunter2"));
        await ClickAsync(home, "Save entry");
        home.WaitForAssertion(() => Assert.Equal(["GitHub"], ListedTitles(home)), Wait);

        await ClickAsync(home, "Edit entry");
        await home.InvokeAsync(() => home.Find("#entry-login").Input("octocat"));
        await ClickAsync(home, "Save entry");
        home.WaitForAssertion(() => Assert.Equal("octocat", Assert.Single(Vault.Entries).Login), Wait);

        // The first Delete only asks for confirmation. The entry stays until the dialog's Delete
        // is clicked.
        await ClickAsync(home, "Delete");
        Assert.Single(Vault.Entries);
        await ConfirmAsync(home, "Delete");
        home.WaitForAssertion(() => Assert.Empty(Vault.Entries), Wait);
        home.WaitForAssertion(() => Assert.Empty(ListedTitles(home)), Wait);
    }

    [Fact]
    public async Task Search_sort_and_the_favourites_filter_narrow_the_list()
    {
        var home = await StartAsync(vault => CreateLocalAsync(vault, "Bank", "Alpha", "Zoo"));
        Assert.Equal(["Alpha", "Bank", "Zoo"], ListedTitles(home));

        await home.InvokeAsync(() => home.Find(".search input").Input("BANK@"));
        Assert.Equal(["Bank"], ListedTitles(home));
        await home.InvokeAsync(() => home.Find(".search input").Input(""));

        await home.InvokeAsync(() => home.Find("select.select").Change("Created"));
        // Sorting by Created lists Zoo, Alpha, Bank, the reverse of the order CreateLocalAsync
        // saved them (Bank, Alpha, Zoo).
        Assert.Equal(["Zoo", "Alpha", "Bank"], ListedTitles(home));

        // Under that sort, row 1 is Alpha. It is starred, and the Favourites filter then leaves it
        // as the only row.
        await home.InvokeAsync(() => home.FindAll(".entry-row")[1].QuerySelectorAll("button").First(b => b.GetAttribute("title") == "Add favourite").Click());
        home.WaitForAssertion(() => Assert.True(Vault.Entries.Single(e => e.Title == "Alpha").Favorite), Wait);
        await home.InvokeAsync(() => home.FindAll(".side-row").First(b => b.TextContent.Contains("Favourites")).Click());
        Assert.Equal(["Alpha"], ListedTitles(home));
        await home.InvokeAsync(() => home.FindAll(".side-row").First(b => b.TextContent.Contains("All items")).Click());
        Assert.Equal(3, ListedTitles(home).Length);
    }

    [Fact]
    public async Task Folders_are_added_renamed_and_deleted_keeping_their_entries()
    {
        var home = await StartAsync(vault => CreateLocalAsync(vault, "Router"));
        await ClickAsync(home, "New folder");
        await home.InvokeAsync(() => home.Find(".folder-input input").Input("Home"));
        // Folder names are committed with Enter. Deleting the folder after confirming keeps Router
        // in the vault.
        await home.InvokeAsync(() => home.Find(".folder-input input").KeyDown("Enter"));
        home.WaitForAssertion(() => Assert.Contains("Home", home.Find(".folder-row .name").TextContent), Wait);

        await ClickAsync(home, "Rename folder");
        await home.InvokeAsync(() => home.Find(".folder-row input").Input("House"));
        await home.InvokeAsync(() => home.Find(".folder-row input").KeyDown("Enter"));
        home.WaitForAssertion(() => Assert.Equal("House", Assert.Single(Vault.Folders).Name), Wait);

        await ClickAsync(home, "Delete folder");
        await ConfirmAsync(home, "Delete");
        home.WaitForAssertion(() => Assert.Empty(Vault.Folders), Wait);
        Assert.Single(Vault.Entries);
    }

    [Fact]
    public async Task The_generator_fills_the_draft_password()
    {
        var home = await StartAsync(vault => CreateLocalAsync(vault));
        await ClickAsync(home, "New entry");
        // The generator is opened through AppState rather than a button. With the settings as
        // created, it yields a 20-character password.
        App.OpenGenerator();
        var generated = home.WaitForElement(".generated code", Wait).TextContent;
        Assert.Equal(20, generated.Length);
        await ClickAsync(home, "Use password");
        // Use password puts the generator's result into the draft and marks the draft dirty.
        Assert.Equal(App.GeneratorResult, App.Draft!.Password);
        Assert.True(App.DraftDirty);
    }

    [Fact]
    public async Task A_copied_password_is_cleared_from_the_clipboard_after_the_set_delay()
    {
        var home = await StartAsync(async vault =>
        {
            await CreateLocalAsync(vault);
            await vault.SaveEntryAsync(new VaultEntry { Title = "Copy me", Password = "s3cret-value" });
            // A one-second ClipboardClearSeconds is saved so the clear happens well within the
            // wait.
            vault.Settings.ClipboardClearSeconds = 1;
            await vault.SaveSettingsAsync();
        });
        var clipboard = Path.Combine(_folder.Path, "clipboard.txt");
        // The copy lands in clipboard.txt through FileClipboard. The second wait expects the file
        // emptied, which FileClipboard does only while the file still holds that same text.
        await home.InvokeAsync(() => home.Find(".entry-row").QuerySelectorAll("button").First(b => b.GetAttribute("title") == "Copy password").Click());
        home.WaitForAssertion(() => Assert.Equal("s3cret-value", File.ReadAllText(clipboard)), Wait);
        home.WaitForAssertion(() => Assert.Equal("", File.ReadAllText(clipboard)), Wait);
    }

    [Fact]
    public async Task Settings_are_saved_from_the_panel()
    {
        var home = await StartAsync(vault => CreateLocalAsync(vault));
        await ClickAsync(home, "Settings");
        await home.InvokeAsync(() => home.Find("#auto-lock").Change("12"));
        await home.InvokeAsync(() => home.Find("#device-name").Change("Test laptop"));
        await ClickAsync(home, "Save settings");
        home.WaitForAssertion(() => Assert.Empty(home.FindAll(".modal")), Wait);

        // A separate VaultService over the same folder reads the settings back from disk. This
        // shows they were written out, not only held in memory.
        var stored = new VaultService(new Core.Storage.FileVaultStore(_folder.Path));
        await stored.InitializeAsync();
        Assert.Equal(12, stored.Settings.AutoLockMinutes);
        Assert.Equal("Test laptop", stored.Settings.DeviceName);
    }

    [Fact]
    public async Task The_master_password_is_changed_from_its_panel()
    {
        var home = await StartAsync(vault => CreateLocalAsync(vault, "Kept"));
        await ClickAsync(home, "Settings");
        await ClickAsync(home, "Change master password");
        await home.InvokeAsync(() => home.Find("#current-password").Change(Password));
        await home.InvokeAsync(() => home.Find("#next-password").Input("the new password"));
        await home.InvokeAsync(() => home.Find("#confirm-password").Change("the new password"));
        await home.InvokeAsync(() => home.Find(".modal form").Submit());
        home.WaitForAssertion(() => Assert.Empty(home.FindAll(".modal")), Wait);

        Vault.Lock();
        // After the change, AppState.UnlockAsync returns an error for the old password and null
        // for the new one.
        Assert.NotNull(await App.UnlockAsync(Password));
        Assert.Null(await App.UnlockAsync("the new password"));
    }

    [Fact]
    public async Task A_backup_is_exported_and_imported_through_the_panel()
    {
        var home = await StartAsync(vault => CreateLocalAsync(vault, "Backed up"));
        // The export is the single file in exports. Copying it into import makes it the file the
        // picker returns, and deleting the entry makes the restore visible.
        await App.ExportVaultAsync();
        var export = Assert.Single(Directory.GetFiles(Path.Combine(_folder.Path, "exports")));
        Directory.CreateDirectory(Path.Combine(_folder.Path, "import"));
        File.Copy(export, Path.Combine(_folder.Path, "import", Path.GetFileName(export)));
        await Vault.DeleteEntryAsync(Vault.Entries[0].Id);

        await home.InvokeAsync(App.PickImportFileAsync);
        await home.InvokeAsync(() => home.Find("#import-password").Change("wrong password"));
        await home.InvokeAsync(() => home.Find(".modal form").Submit());
        // A wrong password keeps the import modal open with an error. The right one restores the
        // entry and closes the modal.
        home.WaitForAssertion(() => Assert.Contains("Wrong password", home.Find(".modal .error").TextContent), Wait);

        await home.InvokeAsync(() => home.Find("#import-password").Change(Password));
        await home.InvokeAsync(() => home.Find(".modal form").Submit());
        home.WaitForAssertion(() => Assert.Equal(["Backed up"], ListedTitles(home)), Wait);
        home.WaitForAssertion(() => Assert.False(App.ShowImport), Wait);
    }

    [Fact]
    public async Task The_fatal_screen_deletes_the_damaged_vault_after_confirming()
    {
        // An unreadable vault file sends Home to the fatal screen.
        await File.WriteAllTextAsync(Path.Combine(_folder.Path, "vault.tenkapass"), "damaged");
        var home = await StartAsync();
        home.WaitForElement(".fatal", Wait);
        await ClickAsync(home, "Delete local vault");
        // The first click only asks. The file is removed after confirming, and Home returns to
        // onboarding.
        Assert.True(File.Exists(Path.Combine(_folder.Path, "vault.tenkapass")));
        await ConfirmAsync(home, "Delete local vault");
        home.WaitForElement("#vault-email", Wait);
        Assert.False(File.Exists(Path.Combine(_folder.Path, "vault.tenkapass")));
    }

    [Fact]
    public async Task A_backup_imported_from_the_fatal_screen_opens_the_workspace()
    {
        string backup;
        // The backup comes from a separate vault in another temporary folder, which is deleted
        // once the export text is in hand.
        using (var other = new TempFolder())
        {
            var source = new VaultService(new Core.Storage.FileVaultStore(other.Path));
            await CreateLocalAsync(source, "Saved");
            backup = await source.ExportAsync();
        }
        Directory.CreateDirectory(Path.Combine(_folder.Path, "import"));
        await File.WriteAllTextAsync(Path.Combine(_folder.Path, "import", "backup.tenkapass"), backup);
        // With a damaged vault and a backup in import, Import backup on the fatal screen picks
        // that file and, given the password, opens the workspace.
        await File.WriteAllTextAsync(Path.Combine(_folder.Path, "vault.tenkapass"), "damaged");

        var home = await StartAsync();
        await ClickAsync(home, "Import backup");
        home.WaitForElement("#import-password", Wait);
        await home.InvokeAsync(() => home.Find("#import-password").Change(Password));
        await home.InvokeAsync(() => home.Find(".modal form").Submit());
        home.WaitForAssertion(() => Assert.Equal(["Saved"], ListedTitles(home)), Wait);
    }
}
