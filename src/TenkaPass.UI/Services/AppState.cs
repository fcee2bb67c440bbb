/*
 * Holds the client-side state that every screen reads: the folder and entry selection, the entry
 * being edited, which panels are open, a pending confirmation, toasts and a busy indicator. Each
 * action calls into the vault, sync or account service, updates that state and raises the single
 * Changed event that screens re-render on. Change events from the three services are forwarded
 * into Changed, and a vault that is no longer unlocked closes every panel. InitializeAsync must
 * run first: it loads the vault, starts sync and starts an idle-lock loop that compares the time
 * of the last Poke with the auto-lock setting. Navigation that would drop unsaved edits is routed
 * through the confirm dialog, and DisposeAsync cancels one shared token that stops the idle loop
 * and every pending clipboard and toast timer.
 */
using TenkaPass.Core;
using TenkaPass.Core.Models;
using TenkaPass.Core.Services;

namespace TenkaPass.UI.Services;

/// <summary>Client-side state shared by every screen.</summary>
public sealed class AppState : IAsyncDisposable
{
    private readonly IClipboardService _clipboard;
    private readonly IFileTransfer _files;
    private readonly IRemoteFactory _remoteFactory;
    private readonly AccountService _account;

    /// <summary>
    /// The idle check runs on each 10-second tick, so an auto-lock fires up to about 10 seconds
    /// after the configured limit has passed.
    /// </summary>
    private readonly PeriodicTimer _idleTimer = new(TimeSpan.FromSeconds(10));
    /// <summary>
    /// Cancelled in DisposeAsync, which ends the idle loop and the delayed clipboard clears and
    /// toast removals that wait on this token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Every access locks the list, because delayed removals run as continuations that can overlap
    /// with new notifications.
    /// </summary>
    private readonly List<Toast> _toasts = [];
    private Task? _idleLoop;
    private DateTimeOffset _lastActivity = DateTimeOffset.UtcNow;
    private bool _initialized;
    /// <summary>
    /// The action behind the open confirm dialog. AskConfirm sets it, and AcceptConfirmAsync,
    /// CancelConfirm and ClosePanels clear it.
    /// </summary>
    private Func<Task>? _pendingConfirm;
    /// <summary>
    /// Backup text kept between PickImportFileAsync and a later ImportAsync or CloseImport.
    /// </summary>
    private string? _pendingImportContent;

    public AppState(VaultService vault, SyncService sync, IClipboardService clipboard,
        IFileTransfer files, IRemoteFactory remoteFactory, AccountService account)
    {
        Vault = vault;
        Sync = sync;
        _clipboard = clipboard;
        _files = files;
        _remoteFactory = remoteFactory;
        _account = account;
        // The same instance is stored in the field, and PlatformName reads it through that field.
        RemoteFactory = remoteFactory;

        // Service changes are forwarded so screens re-render through the one Changed event.
        Sync.Changed += RaiseChanged;
        _account.Changed += RaiseChanged;
        Vault.StateChanged += () =>
        {
            // Whenever the vault ends up locked, panels and any pending confirmation are dropped
            // so none of them stay open over a locked vault.
            if (!Vault.IsUnlocked) ClosePanels();
            RaiseChanged();
        };
    }

    public VaultService Vault { get; }
    public SyncService Sync { get; }
    public AccountService Account => _account;
    public IRemoteFactory RemoteFactory { get; }
    public IFileTransfer Files => _files;
    public string PlatformName => _remoteFactory.PlatformName;
    /// <summary>
    /// Needs both flags, so an account that exists but is not in use counts as not configured.
    /// </summary>
    public bool IsAccountConfigured => _account.UsesAccount && _account.HasAccount;
    public bool IsSignedIn => _account.IsSignedIn;
    /// <summary>The web client always talks to the TenkaPass server; only desktop builds let users point elsewhere.</summary>
    public bool CanEditServerUrl => !PlatformName.StartsWith("Web", StringComparison.OrdinalIgnoreCase);

    /// <summary>True once the vault file has been loaded (or created).</summary>
    public bool Ready { get; private set; }

    /// <summary>Set when the on-disk vault could not be read.</summary>
    public string? FatalError { get; private set; }

    /// <summary>
    /// Set only inside RunBusyAsync, which always clears it again even when the wrapped action
    /// throws.
    /// </summary>
    public bool Busy { get; private set; }
    public string? BusyText { get; private set; }

    // ---- selection -------------------------------------------------------

    public Guid? SelectedFolderId { get; private set; }
    public Guid? SelectedEntryId { get; private set; }
    public bool FavoritesOnly { get; private set; }
    /// <summary>
    /// Assigning this setter directly raises no Changed event; SetSearch does, and it also turns
    /// null into an empty string.
    /// </summary>
    public string Search { get; set; } = "";
    public EntrySort Sort { get; private set; }

    // ---- entry draft -----------------------------------------------------

    public VaultEntry? Draft { get; private set; }
    public bool IsNewEntry { get; private set; }
    public bool DraftDirty { get; private set; }
    public bool IsEditingDraft { get; private set; }

    // ---- panels ----------------------------------------------------------

    public bool ShowSettings { get; private set; }
    public bool ShowGenerator { get; private set; }
    public bool ShowChangePassword { get; private set; }
    public bool ShowImport { get; private set; }
    public string? ImportFileName { get; private set; }
    public string? ImportError { get; private set; }
    public string ImportPassword { get; set; } = "";

    public string GeneratorResult { get; private set; } = "";
    public PasswordOptions GeneratorOptions { get; set; } = new();

    public bool RevealPassword { get; private set; }
    public bool RevealDraftPassword { get; private set; }

    public string? ConfirmText { get; private set; }
    public string ConfirmLabel { get; private set; } = "Discard";

    public IReadOnlyList<Toast> Toasts
    {
        // Returns a copy taken under the lock, so callers can enumerate it while toasts are being
        // added or removed.
        get { lock (_toasts) return _toasts.ToArray(); }
    }

    /// <summary>
    /// Raised synchronously on whichever thread made the change.
    /// </summary>
    public event Action? Changed;

    // ---- derived ---------------------------------------------------------

    public IReadOnlyList<VaultEntry> VisibleEntries
    {
        get
        {
            // Recomputed on every read. Filters apply in order (folder, then favorites, then
            // search) before sorting, and the result is a fresh list.
            IEnumerable<VaultEntry> entries = Vault.Entries;
            if (SelectedFolderId is { } folderId)
                entries = entries.Where(e => e.FolderId == folderId);
            if (FavoritesOnly)
                entries = entries.Where(e => e.Favorite);
            // Whitespace-only search is ignored. Otherwise the trimmed term is matched as a
            // case-insensitive substring, so " mail " matches an entry titled "Gmail".
            if (!string.IsNullOrWhiteSpace(Search))
            {
                string term = Search.Trim();
                entries = entries.Where(e => Contains(e.Title, term)
                    || Contains(e.Login, term)
                    || Contains(e.Website, term)
                    || Contains(e.Notes, term));
            }

            // Updated and Created sort newest first. Any other value falls back to title order, A
            // to Z, using culture-aware comparison that ignores case.
            entries = Sort switch
            {
                EntrySort.Updated => entries.OrderByDescending(e => e.UpdatedAt),
                EntrySort.Created => entries.OrderByDescending(e => e.CreatedAt),
                _ => entries.OrderBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase),
            };
            return entries.ToList();
        }
    }

    // ---- lifecycle -------------------------------------------------------

    public async Task InitializeAsync()
    {
        // The flag is set before the first await, so a second call, even one that overlaps,
        // returns at once without loading twice.
        if (_initialized) return;
        _initialized = true;

        // Load failures are kept in FatalError instead of being thrown, and Ready, sync and the
        // idle loop still start afterwards.
        try
        {
            await Vault.InitializeAsync();
            if (Vault.LoadError != null) FatalError = Vault.LoadError;
        }
        catch (Exception ex)
        {
            FatalError = ex.Message;
        }

        Ready = true;
        Sync.Start();
        // The task is kept so DisposeAsync can wait for the loop to end.
        _idleLoop = RunIdleLockAsync(_lifetime.Token);
        RaiseChanged();
    }

    /// <summary>
    /// Records user activity for the idle lock. UnlockAsync is the only other place that moves this
    /// timestamp.
    /// </summary>
    public void Poke() => _lastActivity = DateTimeOffset.UtcNow;

    public void SetSearch(string value)
    {
        Search = value ?? "";
        RaiseChanged();
    }

    /// <summary>Wipes the local vault.</summary>
    public async Task WipeVaultAsync()
    {
        // The session is cleared before the wipe. Draft and selection are reset, but open panels,
        // the favorites filter and the search text are left as they were.
        _account.ClearSession();
        await Vault.WipeAsync();
        FatalError = null;
        Draft = null;
        DraftDirty = false;
        IsNewEntry = false;
        IsEditingDraft = false;
        SelectedEntryId = null;
        SelectedFolderId = null;
        RaiseChanged();
    }

    // ---- account & session ----------------------------------------------

    /// <summary>Registers a new TenkaPass account and creates its vault here.</summary>
    public async Task<string?> RegisterAsync(string email, string name, string password, string confirm)
    {
        // Input is checked before any service call. Length counts UTF-16 characters, so 10 is the
        // smallest accepted length. The method returns null on success and a message on failure.
        if (password.Length < 10)
            return "Use at least 10 characters for the master password.";
        if (!string.Equals(password, confirm, StringComparison.Ordinal))
            return "The two passwords do not match.";

        try
        {
            // RunBusyAsync rethrows, and the catch below turns any failure into the returned
            // message.
            await RunBusyAsync("Creating your TenkaPass account…", async () =>
            {
                await _account.RegisterAsync(email, name, password);
                // The toast wording depends on whether registration left the email verified.
                Notify(_account.EmailVerified
                    ? "Account created. Your vault is encrypted and syncing."
                    : "Account created. Check your inbox to verify your email and unlock the full free plan.",
                    ToastKind.Success);
            });
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Signs in on this device and pulls down the encrypted vault.</summary>
    public async Task<string?> SignInAsync(string email, string password)
    {
        if (string.IsNullOrWhiteSpace(email))
            return "Enter the email address for your account.";
        if (string.IsNullOrEmpty(password))
            return "Enter your master password.";

        try
        {
            // Returns null when sign-in succeeded and the error message otherwise, so the screen
            // can show it inline.
            await RunBusyAsync("Signing in and restoring your vault…", async () =>
            {
                await _account.SignInAndRestoreAsync(email, password);
                Notify("Signed in. Your vault is unlocked on this device.", ToastKind.Success);
            });
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    // ---- locking ---------------------------------------------------------

    public async Task<string?> UnlockAsync(string password)
    {
        if (string.IsNullOrEmpty(password))
            return "Enter your master password.";

        try
        {
            // A bad password surfaces as WrongPasswordException and other TenkaPassException types
            // as their message. Exceptions of any other type are not caught here and reach the
            // caller.
            await Vault.UnlockAsync(password);
            // Resetting activity here keeps the idle loop from locking again right after a long
            // locked spell.
            _lastActivity = DateTimeOffset.UtcNow;
            Notify("Vault unlocked.", ToastKind.Success);

            if (_account.HasAccount)
            {
                // An account authentication problem is only shown as a toast, and the vault stays
                // unlocked.
                string? warning = await _account.AuthenticateAsync();
                if (warning != null) Notify(warning, ToastKind.Error);
            }

            // Sync is started without awaiting it, so unlocking returns without waiting for the
            // network.
            if (Vault.Settings.SyncOnStartup && Sync.IsConfigured)
                _ = Sync.SyncNowAsync(auto: false);

            return null;
        }
        catch (WrongPasswordException)
        {
            return "That master password is not correct.";
        }
        catch (TenkaPassException ex)
        {
            return ex.Message;
        }
    }

    public void Lock()
    {
        // The account session is cleared before the vault locks. ClosePanels also drops any
        // pending confirmation, and Notify raises Changed, so no separate RaiseChanged call is
        // needed.
        _account.ClearSession();
        Vault.Lock();
        Draft = null;
        IsEditingDraft = false;
        DraftDirty = false;
        SelectedEntryId = null;
        ClosePanels();
        Notify("Vault locked.", ToastKind.Info);
    }

    // ---- navigation ------------------------------------------------------

    public Task SelectFolderAsync(Guid? folderId) => WithDraftGuardAsync(() =>
    {
        // Choosing a folder leaves the favorites view and drops the current entry and its draft.
        SelectedFolderId = folderId;
        FavoritesOnly = false;
        SelectedEntryId = null;
        Draft = null;
        DraftDirty = false;
        IsNewEntry = false;
        IsEditingDraft = false;
        RaiseChanged();
        return Task.CompletedTask;
    });

    public Task SelectEntryAsync(Guid? entryId) => WithDraftGuardAsync(() =>
    {
        SelectedEntryId = entryId;
        IsNewEntry = false;
        // The draft is a clone, so edits leave the stored entry untouched until SaveDraftAsync. An
        // id that is not found gives a null draft.
        Draft = entryId is { } id ? Vault.FindEntry(id)?.Clone() : null;
        DraftDirty = false;
        IsEditingDraft = false;
        RevealDraftPassword = false;
        RaiseChanged();
        return Task.CompletedTask;
    });

    /// <summary>Starts a brand-new entry draft. Not persisted until saved.</summary>
    public Task BeginNewEntryAsync(Guid? folderId = null) => WithDraftGuardAsync(() =>
    {
        // A new draft goes into the given folder, or else into the currently selected folder,
        // which may be none.
        Draft = new VaultEntry { FolderId = folderId ?? SelectedFolderId };
        IsNewEntry = true;
        SelectedEntryId = null;
        DraftDirty = false;
        IsEditingDraft = true;
        RevealDraftPassword = false;
        RaiseChanged();
        return Task.CompletedTask;
    });

    /// <summary>
    /// Does not raise Changed. It only arms the draft guard for the next navigation.
    /// </summary>
    public void MarkDraftDirty() => DraftDirty = true;

    public async Task SaveDraftAsync()
    {
        if (Draft == null) return;

        // The plan limit applies only to new entries, so existing entries can still be edited once
        // the limit is reached.
        if (IsNewEntry && _account.EntryLimitReached)
        {
            int limit = _account.Limits.MaxEntries;
            Notify($"The free plan holds up to {limit} passwords. Delete a few or upgrade to TenkaPass Plus to add more.", ToastKind.Error);
            RaiseChanged();
            return;
        }

        try
        {
            await RunBusyAsync("Encrypting…", async () =>
            {
                // The stored result is cloned again, so further edits stay detached, and the saved
                // entry becomes the selection.
                VaultEntry saved = await Vault.SaveEntryAsync(Draft);
                Draft = saved.Clone();
                SelectedEntryId = saved.Id;
                IsNewEntry = false;
                DraftDirty = false;
                IsEditingDraft = false;
                Notify("Entry saved.", ToastKind.Success);
            });
        }
        catch (Exception ex)
        {
            // Failures become an error toast. Busy has already been cleared by RunBusyAsync's
            // finally block.
            Notify(ex.Message, ToastKind.Error);
        }
    }

    public void BeginEditDraft()
    {
        if (Draft == null) return;
        IsEditingDraft = true;
        RaiseChanged();
    }

    public Task CancelEditDraftAsync() => WithDraftGuardAsync(() =>
    {
        // Restores the stored version. When no entry is selected, as with a new draft, the draft
        // keeps its current contents.
        if (SelectedEntryId is { } id)
            Draft = Vault.FindEntry(id)?.Clone();
        DraftDirty = false;
        IsEditingDraft = false;
        RevealDraftPassword = false;
        RaiseChanged();
        return Task.CompletedTask;
    });

    public Task CancelDraftAsync() => WithDraftGuardAsync(() =>
    {
        Draft = null;
        DraftDirty = false;
        IsNewEntry = false;
        IsEditingDraft = false;
        SelectedEntryId = null;
        RaiseChanged();
        return Task.CompletedTask;
    });

    public Task DeleteSelectedEntryAsync()
    {
        // The id is captured now, so the confirmed action deletes the entry that was shown when
        // the question was asked, even if the selection changes in between.
        if (SelectedEntryId == null) return Task.CompletedTask;
        Guid id = SelectedEntryId.Value;

        // Deletion runs only when AcceptConfirmAsync is called. This method returns before that
        // happens.
        AskConfirm("Delete this entry? The deletion syncs to your other devices.", async () =>
        {
            await Vault.DeleteEntryAsync(id);
            Draft = null;
            SelectedEntryId = null;
            DraftDirty = false;
            IsEditingDraft = false;
            Notify("Entry deleted.", ToastKind.Info);
        }, label: "Delete");
        return Task.CompletedTask;
    }

    // ---- folders ---------------------------------------------------------

    public async Task<string?> CreateFolderAsync(string name)
    {
        try
        {
            // The new folder becomes the selection. Only TenkaPassException is turned into a
            // returned message; other exceptions reach the caller.
            VaultFolder folder = await Vault.CreateFolderAsync(name);
            SelectedFolderId = folder.Id;
            FavoritesOnly = false;
            RaiseChanged();
            return null;
        }
        catch (TenkaPassException ex)
        {
            return ex.Message;
        }
    }

    public async Task RenameFolderAsync(Guid id, string name)
    {
        try
        {
            await Vault.RenameFolderAsync(id, name);
            Notify("Folder renamed.", ToastKind.Success);
        }
        catch (TenkaPassException ex)
        {
            Notify(ex.Message, ToastKind.Error);
        }
    }

    public Task DeleteFolderAsync(Guid id)
    {
        // Runs only after confirmation. The draft and entry selection are dropped whether or not
        // the deleted folder was selected.
        AskConfirm("Delete this folder? Its entries move to All items.", async () =>
        {
            await Vault.DeleteFolderAsync(id);
            // The folder filter is cleared only when it pointed at the deleted folder.
            if (SelectedFolderId == id) SelectedFolderId = null;
            Draft = null;
            DraftDirty = false;
            SelectedEntryId = null;
            IsEditingDraft = false;
            Notify("Folder deleted. Entries were kept.", ToastKind.Info);
        }, label: "Delete");
        return Task.CompletedTask;
    }

    // ---- favorites -------------------------------------------------------

    public async Task ToggleFavoriteAsync(Guid id)
    {
        VaultEntry? entry = Vault.FindEntry(id);
        if (entry == null) return;
        // The new value comes from the stored entry, not the draft. It is then mirrored onto an
        // open draft of the same entry so the star matches without marking the draft dirty.
        bool wanted = !entry.Favorite;
        await Vault.SetFavoriteAsync(id, wanted);
        if (Draft?.Id == id) Draft.Favorite = wanted;
    }

    public void ShowFavorites(bool show)
    {
        FavoritesOnly = show;
        // Turning favorites on clears the folder filter. Turning it off leaves the folder filter
        // empty.
        if (show) SelectedFolderId = null;
        RaiseChanged();
    }

    public void SetSort(EntrySort sort)
    {
        Sort = sort;
        RaiseChanged();
    }

    // ---- clipboard -------------------------------------------------------

    /// <param name="sensitive">Passwords and other secrets are scheduled to be cleared; plain usernames and links are not.</param>
    public async Task CopyAsync(string? text, string label, bool sensitive = true)
    {
        // Null or empty text returns without touching the clipboard and without a toast.
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            await _clipboard.SetTextAsync(text);
            int seconds = Vault.Settings.ClipboardClearSeconds;
            // A clear is scheduled only for sensitive values when the setting is positive. For
            // example, 30 means the clipboard is cleared after 30 seconds if it still holds the
            // same text.
            if (sensitive && seconds > 0)
            {
                Notify($"{label} copied. Clipboard clears in {seconds}s.", ToastKind.Success);
                _ = ClearClipboardLaterAsync(text, seconds);
            }
            else
            {
                Notify($"{label} copied.", ToastKind.Success);
            }
        }
        catch
        {
            // Any clipboard failure becomes a single error toast.
            Notify("Could not access the clipboard.", ToastKind.Error);
        }
    }

    private async Task ClearClipboardLaterAsync(string copied, int seconds)
    {
        try
        {
            // The wait is tied to the lifetime token, so disposing the app cancels it and the
            // clear never runs.
            await Task.Delay(TimeSpan.FromSeconds(seconds), _lifetime.Token);
            await _clipboard.ClearIfMatchesAsync(copied);
        }
        catch
        {
            // The app closed before the timer fired; nothing to clean up.
        }
    }

    // ---- generator -------------------------------------------------------

    public void OpenGenerator(VaultEntry? draft = null)
    {
        // A fresh password is generated from the current options every time the panel opens.
        GeneratorResult = PasswordGenerator.Generate(GeneratorOptions);
        ShowGenerator = true;
        RaiseChanged();
    }

    public void RegeneratePassword()
    {
        GeneratorResult = PasswordGenerator.Generate(GeneratorOptions);
        RaiseChanged();
    }

    public void UseGeneratedPassword()
    {
        ShowGenerator = false;
        // With a draft open, the password goes into the draft and marks it dirty. Otherwise it is
        // copied as a sensitive value, so it gets the scheduled clipboard clear.
        if (Draft != null)
        {
            Draft.Password = GeneratorResult;
            DraftDirty = true;
            Notify("Password inserted.", ToastKind.Success);
        }
        else
        {
            _ = CopyAsync(GeneratorResult, "Password");
        }
        RaiseChanged();
    }

    public void ToggleRevealDraft()
    {
        RevealDraftPassword = !RevealDraftPassword;
        RaiseChanged();
    }

    // ---- backup ----------------------------------------------------------

    public async Task ExportVaultAsync()
    {
        string json = await Vault.ExportAsync();
        // The file name is stamped with local time to the minute, so two exports in the same
        // minute get the same name.
        string name = $"tenkapass-backup-{DateTime.Now:yyyyMMdd-HHmm}.tenkapass";

        // A false result gets no toast.
        if (await _files.SaveTextAsync(name, json))
            Notify("Encrypted backup exported.", ToastKind.Success);
    }

    public async Task PickImportFileAsync()
    {
        (string FileName, string Content)? file = await _files.PickTextAsync();
        // Null means nothing was picked, and the import panel stays closed.
        if (file == null) return;

        ImportFileName = file.Value.FileName;
        ImportPassword = "";
        ImportError = null;
        ShowImport = true;
        RaiseChanged();

        // Content is read once the user confirms with the right password.
        _pendingImportContent = file.Value.Content;
    }

    public async Task<bool> ImportAsync()
    {
        // Guards against a call without a picked file, or after CloseImport or a successful import
        // has cleared it.
        if (string.IsNullOrEmpty(_pendingImportContent))
        {
            ImportError = "Choose a vault file first.";
            RaiseChanged();
            return false;
        }

        try
        {
            // The password comes from ImportPassword, which the panel binds directly. Import state
            // is cleared only after decryption succeeds.
            await RunBusyAsync("Decrypting backup…", () => Vault.ImportAsync(_pendingImportContent, ImportPassword));
            ShowImport = false;
            FatalError = null;
            _pendingImportContent = null;
            ImportPassword = "";
            ImportFileName = null;
            Notify("Vault imported and unlocked.", ToastKind.Success);
            if (Sync.IsConfigured) _ = Sync.SyncNowAsync(auto: false);
            return true;
        }
        catch (WrongPasswordException)
        {
            // A wrong password keeps the panel open and keeps the file, so the user can try again.
            ImportError = "Wrong password for this vault file.";
            RaiseChanged();
            return false;
        }
        catch (Exception ex)
        {
            ImportError = ex.Message;
            RaiseChanged();
            return false;
        }
    }

    public void CloseImport()
    {
        ShowImport = false;
        ImportError = null;
        ImportPassword = "";
        ImportFileName = null;
        _pendingImportContent = null;
        RaiseChanged();
    }

    // ---- settings --------------------------------------------------------

    public async Task<string?> SaveSettingsAsync()
    {
        try
        {
            await Vault.SaveSettingsAsync();
            Notify("Settings saved.", ToastKind.Success);

            // Marks a local change so the saved settings go out with the next sync.
            if (Sync.IsConfigured) Sync.NotifyLocalChange();

            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Ties a local-only vault to a TenkaPass account.</summary>
    public async Task<string?> LinkAccountAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return "Enter the email address for your account.";

        try
        {
            // Linking runs under the busy indicator. A sync is started afterwards without awaiting
            // it, when sync is configured.
            await RunBusyAsync("Linking this vault to your account…", () => _account.LinkAccountAsync(email));
            Notify("Account linked. This vault will now sync.", ToastKind.Success);
            if (Sync.IsConfigured) _ = Sync.SyncNowAsync(auto: false);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public async Task<string?> ConnectAccountAsync()
    {
        try
        {
            await RunBusyAsync("Reconnecting to your account…", async () =>
            {
                await _account.ConnectAsync();
                // Settings are saved only after the connection succeeds. A failed connect skips
                // the save and returns the message.
                await Vault.SaveSettingsAsync();
            });
            Notify("Account connected.", ToastKind.Success);
            if (Sync.IsConfigured) _ = Sync.SyncNowAsync(auto: false);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public async Task SignOutAccountAsync()
    {
        try
        {
            // Failures are shown as a toast rather than returned.
            await _account.SignOutAsync();
            Notify("Signed out. The encrypted vault stays on this device.", ToastKind.Info);
        }
        catch (Exception ex)
        {
            Notify(ex.Message, ToastKind.Error);
        }
    }

    public async Task<string?> DeleteAccountAsync()
    {
        try
        {
            // After deletion, the draft and selection are reset in the same way WipeVaultAsync
            // resets them.
            await RunBusyAsync("Deleting your account and local vault…", () => _account.DeleteAccountAsync());
            FatalError = null;
            Draft = null;
            DraftDirty = false;
            IsNewEntry = false;
            IsEditingDraft = false;
            SelectedEntryId = null;
            SelectedFolderId = null;
            Notify("Account deleted. This device no longer holds a vault.", ToastKind.Info);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public async Task<string?> ChangeMasterPasswordAsync(string current, string next, string confirm)
    {
        // Same rules as registration: at least 10 characters, and an exact, case-sensitive match
        // with the confirmation.
        if (next.Length < 10)
            return "Use at least 10 characters for the new master password.";
        if (!string.Equals(next, confirm, StringComparison.Ordinal))
            return "The new passwords do not match.";

        try
        {
            await RunBusyAsync("Re-encrypting the vault…", async () =>
            {
                // With an account, the change goes through the account service. Otherwise only the
                // local vault is re-encrypted.
                if (_account.HasAccount)
                    await _account.ChangePasswordAsync(current, next);
                else
                    await Vault.ChangeMasterPasswordAsync(current, next);
            });
            ShowChangePassword = false;
            // The wording is chosen by reading HasAccount after the change has completed.
            Notify(_account.HasAccount
                    ? "Master password changed on this device and on the server."
                    : "Master password changed.",
                ToastKind.Success);
            return null;
        }
        catch (WrongPasswordException)
        {
            return "The current master password is not correct.";
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    // ---- panels ----------------------------------------------------------

    public void OpenSettings()
    {
        ShowSettings = true;
        RaiseChanged();
    }

    public void CloseSettings()
    {
        ShowSettings = false;
        RaiseChanged();
    }

    public void OpenChangePassword()
    {
        ShowChangePassword = true;
        // Opening the change-password panel replaces the settings panel.
        ShowSettings = false;
        RaiseChanged();
    }

    public void CloseChangePassword()
    {
        ShowChangePassword = false;
        RaiseChanged();
    }

    public void CloseGenerator()
    {
        ShowGenerator = false;
        RaiseChanged();
    }

    public void AskConfirm(string text, Func<Task> action, string label = "Continue")
    {
        // Only one confirmation can be pending. A new call replaces the previous action without
        // running it.
        ConfirmText = text;
        ConfirmLabel = label;
        _pendingConfirm = action;
        RaiseChanged();
    }

    public async Task AcceptConfirmAsync()
    {
        // The action is captured and the dialog cleared before it runs, so the action can open a
        // new confirmation. Exceptions from the action reach the caller.
        Func<Task>? action = _pendingConfirm;
        ConfirmText = null;
        _pendingConfirm = null;
        RaiseChanged();
        if (action != null) await action();
    }

    public void CancelConfirm()
    {
        ConfirmText = null;
        _pendingConfirm = null;
        RaiseChanged();
    }

    // ---- toasts ----------------------------------------------------------

    public void Notify(string message, ToastKind kind = ToastKind.Info)
    {
        // Only the newest four toasts are kept. Adding a fifth removes the oldest.
        Toast toast = new(Guid.NewGuid(), message, kind);
        lock (_toasts)
        {
            _toasts.Add(toast);
            while (_toasts.Count > 4) _toasts.RemoveAt(0);
        }
        RaiseChanged();
        // Each toast removes itself after its timer unless it was already dismissed or pushed out,
        // in which case RemoveAll finds nothing.
        _ = RemoveToastLaterAsync(toast.Id);
    }

    private async Task RemoveToastLaterAsync(Guid id)
    {
        try
        {
            // 4500 milliseconds, so each toast stays up for 4.5 seconds.
            await Task.Delay(4500, _lifetime.Token);
            lock (_toasts) _toasts.RemoveAll(t => t.Id == id);
            RaiseChanged();
        }
        catch
        {
            // ignored
        }
    }

    public void DismissToast(Guid id)
    {
        lock (_toasts) _toasts.RemoveAll(t => t.Id == id);
        RaiseChanged();
    }

    // ---- helpers ---------------------------------------------------------

    public int EntryCount(Guid? folderId)
        => folderId is { } id
            ? Vault.Entries.Count(e => e.FolderId == id)
            : Vault.Entries.Count;

    /// <summary>
    /// A null id gives "No folder". An id that matches no folder gives a dash.
    /// </summary>
    public string FolderName(Guid? folderId)
        => folderId is { } id
            ? Vault.Folders.FirstOrDefault(f => f.Id == id)?.Name ?? "—"
            : "No folder";

    private async Task RunIdleLockAsync(CancellationToken ct)
    {
        try
        {
            // Ends when the token is cancelled. A setting of zero or less disables auto-lock. For
            // example, with 5 minutes the vault locks at the first tick at least 5 minutes after
            // the last activity.
            while (await _idleTimer.WaitForNextTickAsync(ct))
            {
                if (!Vault.IsUnlocked) continue;
                int minutes = Vault.Settings.AutoLockMinutes;
                if (minutes <= 0) continue;
                if (DateTimeOffset.UtcNow - _lastActivity >= TimeSpan.FromMinutes(minutes))
                {
                    // Lock shows its own toast, so an idle lock shows two toasts.
                    Lock();
                    Notify("Vault locked after inactivity.", ToastKind.Info);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // App closed.
        }
    }

    private async Task RunBusyAsync(string text, Func<Task> action)
    {
        // Busy is cleared in finally even when the action throws, and the exception still reaches
        // the caller.
        Busy = true;
        BusyText = text;
        RaiseChanged();
        try
        {
            await action();
        }
        finally
        {
            Busy = false;
            BusyText = null;
            RaiseChanged();
        }
    }

    private async Task WithDraftGuardAsync(Func<Task> action)
    {
        // When the draft is dirty, the action is handed to the confirm dialog and this call
        // returns without running it. Otherwise it runs at once.
        if (DraftDirty)
        {
            AskConfirm("Discard the unsaved changes in this entry?", action, "Discard");
            return;
        }
        await action();
    }

    private void ClosePanels()
    {
        // Does not raise Changed; every caller raises it afterwards.
        ShowSettings = false;
        ShowGenerator = false;
        ShowChangePassword = false;
        ShowImport = false;
        ConfirmText = null;
        _pendingConfirm = null;
    }

    private void RaiseChanged() => Changed?.Invoke();

    private static bool Contains(string? value, string term)
        => !string.IsNullOrEmpty(value) && value.Contains(term, StringComparison.CurrentCultureIgnoreCase);

    public async ValueTask DisposeAsync()
    {
        // The token is cancelled first so the idle loop and timers stop. The loop is then awaited,
        // sync is disposed, and the token source is disposed last.
        _lifetime.Cancel();
        _idleTimer.Dispose();
        if (_idleLoop != null)
        {
            try { await _idleLoop; }
            catch { /* loop was cancelled above */ }
        }
        await Sync.DisposeAsync();
        _lifetime.Dispose();
    }
}
