/*
 * Renders the unlocked vault screen. It has a top bar, a three-part body (a sidebar of filters and
 * folders, a filtered entry list and a detail pane) and optional overlay panels, all built by hand
 * in BuildRenderTree. Nearly every value it draws and every action it takes goes through the App
 * member, which is not declared here. Rendering reads App's vault, selection, search, sort and
 * sync state, and clicks and keystrokes go to App methods that change that state. Local fields
 * hold only passing UI state: whether the narrow-screen navigation drawer is open, the inline
 * new-folder input and its error, and which folder is being renamed.
 */
namespace TenkaPass.UI.Pages
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.Rendering;
    using TenkaPass.Core.Models;
    using TenkaPass.UI.Components;
    using TenkaPass.UI.Services;
    /// <summary>
    /// The main workspace: folder navigation, entry list and detail editor.
    /// </summary>
    public class Workspace : AppComponentBase
    {
        /// <summary>
        /// Adds the "show-nav" class to the body when true. ToggleNav flips it, the scrim and
        /// CloseNav clear it, and each handler that selects a list, folder or entry or starts a new
        /// entry also clears it, so the drawer closes and the chosen content is not hidden behind
        /// it.
        /// </summary>
        private bool showNav;
        /// <summary>
        /// While true, the sidebar shows the inline folder-name input with its confirm and cancel
        /// buttons. It also hides the "No folders yet" hint, so the hint and the input never appear
        /// together.
        /// </summary>
        private bool addingFolder;
        /// <summary>
        /// Two-way bound to the new-folder input through the oninput binder, so it holds the raw
        /// text as typed. StartAddFolder, CancelAddFolder and a successful create reset it to
        /// empty.
        /// </summary>
        private string newFolderName = "";
        /// <summary>
        /// Holds the message returned by App.CreateFolderAsync; null means no attempt yet or
        /// success. It is drawn under the input only while addingFolder is true, and starting or
        /// cancelling an add clears it.
        /// </summary>
        private string? folderError;
        /// <summary>
        /// Id of the folder whose row currently shows a text input in place of its name, or null
        /// when no rename is in progress. Only one folder can be in rename mode at a time because
        /// this is a single value.
        /// </summary>
        private Guid? renamingId;
        /// <summary>
        /// Seeded with the folder's current name by StartRename and then updated on each keystroke
        /// by the rename input's binder. CommitRenameAsync trims it before use.
        /// </summary>
        private string renameValue = "";
        /// <summary>
        /// With no folder selected the heading is "Favourites" or "All items" depending on
        /// App.FavoritesOnly. Once a folder is selected, its name is shown whatever FavoritesOnly
        /// holds.
        /// </summary>
        private string ListTitle => App.SelectedFolderId == null
            ? (App.FavoritesOnly ? "Favourites" : "All items")
            : App.FolderName(App.SelectedFolderId);
        /// <summary>
        /// Text on the sync chip. For Success the relative time of the last sync is appended, for
        /// example "Synced " followed by the output of StrengthUi.FormatRelative. Any state not
        /// listed falls to the default arm, which shows the provider label when sync is configured
        /// and "Not linked" otherwise.
        /// </summary>
        private string SyncLabel => App.Sync.State switch
        {
            SyncState.NotConfigured => "Not linked",
            SyncState.Syncing => "Syncing…",
            SyncState.Error => "Sync error",
            SyncState.Success => "Synced " + StrengthUi.FormatRelative(App.Sync.LastSyncedAt),
            _ => App.Sync.IsConfigured ? App.Sync.ProviderLabel : "Not linked"
        };
        /// <summary>
        /// Extra CSS class added after "sync-chip". NotConfigured and any other unlisted state add
        /// an empty string, leaving the chip with only its base class plus a trailing space.
        /// </summary>
        private string SyncCss => App.Sync.State switch
        {
            SyncState.Syncing => "syncing",
            SyncState.Error => "error",
            SyncState.Success => "success",
            _ => ""
        };
        /// <summary>
        /// Tooltip for the sync chip. On Success it joins Detail and LastSyncedAt in local time
        /// with the "g" (general short date and time) format. If LastSyncedAt is null, the
        /// null-conditional makes that part empty. On Error a null Detail falls back to "Sync
        /// failed".
        /// </summary>
        private string SyncTitle => App.Sync.State switch
        {
            SyncState.Success => $"{App.Sync.Detail} · {App.Sync.LastSyncedAt?.ToLocalTime():g}",
            SyncState.Error => App.Sync.Detail ?? "Sync failed",
            _ => App.Sync.IsConfigured ? "Sync with " + App.Sync.ProviderLabel : "This vault is not linked to an account"
        };
        private void ToggleNav() { showNav = !showNav; }
        private void CloseNav() { showNav = false; }
        /// <summary>
        /// Runs on every input event, not only on change, so App.Search and the visible list follow
        /// each keystroke. A null event value is passed on as null.
        /// </summary>
        private void OnSearch(ChangeEventArgs args) => App.SetSearch(args.Value?.ToString());
        private void OnSortChanged(ChangeEventArgs args)
        {
            // The option values "Title", "Updated" and "Created" are parsed by name into
            // EntrySort. Enum.TryParse is case-sensitive in this overload, and a value that does
            // not parse leaves the current sort untouched.
            if (Enum.TryParse(args.Value?.ToString(), out EntrySort sort))
            {
                App.SetSort(sort);
            }
        }
        /// <summary>
        /// Passing null to App.SelectFolderAsync clears the folder filter. The "All items" row
        /// counts as active only when the selected folder is null and FavoritesOnly is false.
        /// </summary>
        private async Task SelectAllAsync() { showNav = false; await App.SelectFolderAsync(null); }
        private void SelectFavorites() { showNav = false; App.ShowFavorites(true); }
        private async Task SelectFolderAsync(Guid id) { showNav = false; await App.SelectFolderAsync(id); }
        private async Task OpenEntryAsync(Guid id) { showNav = false; await App.SelectEntryAsync(id); }
        private async Task NewEntryAsync() { showNav = false; await App.BeginNewEntryAsync(); }
        /// <summary>
        /// Shared by the sync chip in the top bar and by the "Sync now" button in the sidebar
        /// footer.
        /// </summary>
        private async Task SyncNowAsync() { await App.Sync.SyncNowAsync(); }
        private void Lock()
        {
            // An unsaved draft would be lost on lock, so the user is asked first and the lock is
            // passed in as the confirm action. The early return stops the vault from locking
            // before the user has answered.
            if (App.DraftDirty)
            {
                App.AskConfirm("Lock the vault and discard the unsaved entry?",
                    () => { App.Lock(); return Task.CompletedTask; }, "Lock");
                return;
            }
            // With no unsaved draft, the vault locks at once without a prompt.
            App.Lock();
        }
        private void StartAddFolder()
        {
            // Clearing the name and the error when the input opens keeps text or a message from an
            // earlier attempt from showing again.
            addingFolder = true;
            newFolderName = "";
            folderError = null;
        }
        private void CancelAddFolder()
        {
            addingFolder = false;
            newFolderName = "";
            folderError = null;
        }
        private async Task AddFolderAsync()
        {
            // Surrounding spaces are removed before both the empty check and the create call, so "
            // Work  " is sent as "Work" and "   " counts as empty.
            var name = newFolderName.Trim();
            if (name.Length == 0)
            {
                // Confirming an empty name acts like Cancel: the input closes and nothing is
                // created.
                CancelAddFolder();
                return;
            }
            // CreateFolderAsync returns an error message or null. On failure the input stays open
            // with the typed name kept, so the user can correct it and try again.
            folderError = await App.CreateFolderAsync(name);
            if (folderError == null)
            {
                addingFolder = false;
                newFolderName = "";
            }
            // This runs after the await so the sidebar redraws with either the closed input or the
            // new error message.
            StateHasChanged();
        }
        private async Task OnNewFolderKey(KeyboardEventArgs args)
        {
            // Enter submits and Escape cancels. Any other key is ignored here, and its text still
            // reaches newFolderName through the binder.
            if (args.Key == "Enter")
            {
                await AddFolderAsync();
            }
            else if (args.Key == "Escape")
            {
                CancelAddFolder();
            }
        }
        private void StartRename(VaultFolder folder)
        {
            renamingId = folder.Id;
            renameValue = folder.Name;
        }
        private async Task CommitRenameAsync()
        {
            // Returns early when no rename is in progress. Both Enter and the input's blur call
            // this method, and the guard stops a second call from renaming again.
            if (renamingId is not Guid id)
            {
                return;
            }
            var name = renameValue.Trim();
            // renamingId is cleared before the await, so the row goes back to showing the name at
            // once. A blur that arrives while the rename is still running then finds null and does
            // nothing.
            renamingId = null;
            // A name that is empty after trimming leaves the folder unchanged: rename mode ends
            // and nothing is saved.
            if (name.Length > 0)
            {
                await App.RenameFolderAsync(id, name);
            }
            StateHasChanged();
        }
        private async Task OnRenameKey(KeyboardEventArgs args)
        {
            if (args.Key == "Enter")
            {
                await CommitRenameAsync();
            }
            else if (args.Key == "Escape")
            {
                // Escape leaves rename mode without saving. With renamingId already null, a blur
                // fired as the input goes away reaches CommitRenameAsync and returns without
                // renaming.
                renamingId = null;
                StateHasChanged();
            }
        }
        /// <summary>
        /// Produces the avatar letter from the trimmed title, upper-cased with invariant culture: "
        /// alpha" gives "A", and null, empty or all-whitespace titles give "?".
        /// </summary>
        private static string Initial(string title) =>
            string.IsNullOrWhiteSpace(title) ? "?" : title.Trim().Substring(0, 1).ToUpperInvariant();

        /// <summary>
        /// Builds the whole page by hand. Each sequence number is a fixed literal tied to its place
        /// in the code, so Blazor's diff can match old and new frames, and inside loops the same
        /// numbers repeat for each item. Every OpenElement or OpenComponent must be matched by its
        /// Close call in the same order, or the tree is malformed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "workspace");

            // Top bar
            builder.OpenElement(2, "header");
            // The header holds the drawer toggle, the brand, the search box and the action
            // buttons, in that order.
            builder.AddAttribute(3, "class", "topbar");

            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "btn icon nav-toggle");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNav));
            builder.AddAttribute(8, "aria-label", "Toggle folders");
            builder.OpenComponent<Icon>(9);
            builder.AddComponentParameter(10, "Name", "menu");
            builder.CloseComponent();
            builder.CloseElement();
            // These whitespace markup nodes keep the spacing between inline elements as the page
            // author laid it out.
            builder.AddMarkupContent(11, "\n\n        ");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "brand");
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "logo");
            builder.OpenComponent<Icon>(16);
            builder.AddComponentParameter(17, "Name", "lock");
            builder.AddComponentParameter(18, "Size", 17);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n            ");
            builder.AddMarkupContent(20, "<span class=\"name\">TenkaPass</span>");
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n\n        ");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "search");
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "icon-left");
            builder.OpenComponent<Icon>(26);
            builder.AddComponentParameter(27, "Name", "search");
            builder.AddComponentParameter(28, "Size", 17);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n            ");
            builder.OpenElement(30, "input");
            builder.AddAttribute(31, "class", "input");
            builder.AddAttribute(32, "type", "search");
            builder.AddAttribute(33, "placeholder", "Search entries, logins, notes…");
            // The value is App.Search and is re-applied on each render. There is no binder here:
            // OnSearch pushes changes to App and App stays the only source of the text.
            builder.AddAttribute(34, "value", App.Search);
            builder.AddAttribute(35, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearch));
            builder.AddAttribute(36, "aria-label", "Search entries");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(37, "\n\n        ");

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "topbar-actions");
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            // Joins the base class and SyncCss, giving for example "sync-chip syncing" while a
            // sync runs, which the stylesheet can use to animate the "spin" icon.
            builder.AddAttribute(42, "class", "sync-chip " + SyncCss);
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncNowAsync));
            builder.AddAttribute(44, "title", SyncTitle);
            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "class", "spin");
            builder.AddAttribute(47, "style", "display:flex;");
            builder.OpenComponent<Icon>(48);
            builder.AddComponentParameter(49, "Name", "refresh");
            builder.AddComponentParameter(50, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n                ");
            builder.OpenElement(52, "span");
            builder.AddAttribute(53, "class", "label");
            builder.AddContent(54, SyncLabel);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n            ");
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "type", "button");
            builder.AddAttribute(58, "class", "btn icon");
            // App.OpenSettings is passed as a method group. EventCallback.Factory.Create accepts
            // an Action or a Func returning Task, so it fits as long as it matches one of those.
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, App.OpenSettings));
            builder.AddAttribute(60, "title", "Settings");
            builder.AddAttribute(61, "aria-label", "Settings");
            builder.OpenComponent<Icon>(62);
            builder.AddComponentParameter(63, "Name", "settings");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n            ");
            builder.OpenElement(65, "button");
            builder.AddAttribute(66, "type", "button");
            builder.AddAttribute(67, "class", "btn icon");
            builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Lock));
            builder.AddAttribute(69, "title", "Lock vault");
            builder.AddAttribute(70, "aria-label", "Lock vault");
            builder.OpenComponent<Icon>(71);
            builder.AddComponentParameter(72, "Name", "lock");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n\n    ");

            // Body: sidebar, entry list and detail pane
            builder.OpenElement(74, "div");
            // Builds classes from two flags, for example "workspace-body show-nav editing" with
            // the drawer open and a draft loaded, or "workspace-body  " with extra spaces when
            // both are off. The "editing" class follows App.Draft being non-null.
            builder.AddAttribute(75, "class", "workspace-body " + (showNav ? "show-nav" : "") + " " + (App.Draft != null ? "editing" : ""));
            // The scrim has no content and only closes the navigation drawer when clicked.
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "scrim");
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseNav));
            builder.CloseElement();
            builder.AddMarkupContent(79, "\n\n        ");

            builder.OpenElement(80, "aside");
            builder.AddAttribute(81, "class", "sidebar");
            builder.OpenElement(82, "button");
            builder.AddAttribute(83, "type", "button");
            builder.AddAttribute(84, "class", "btn primary wide new-entry");
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewEntryAsync));
            builder.OpenComponent<Icon>(86);
            builder.AddComponentParameter(87, "Name", "plus");
            builder.CloseComponent();
            builder.AddMarkupContent(88, " New entry\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n\n            ");

            builder.OpenElement(90, "nav");
            builder.AddAttribute(91, "class", "side-nav");
            builder.OpenElement(92, "button");
            builder.AddAttribute(93, "type", "button");
            // "All items" is highlighted only when no folder is selected and the favourites filter
            // is off, so at most one of the two top rows is active at once.
            builder.AddAttribute(94, "class", "side-row " + (App.SelectedFolderId == null && !App.FavoritesOnly ? "active" : ""));
            builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectAllAsync));
            builder.OpenComponent<Icon>(96);
            builder.AddComponentParameter(97, "Name", "shield");
            builder.AddComponentParameter(98, "Size", 17);
            builder.CloseComponent();
            builder.AddMarkupContent(99, "\n                    ");
            builder.AddMarkupContent(100, "<span>All items</span>\n                    ");
            builder.OpenElement(101, "span");
            builder.AddAttribute(102, "class", "count");
            // Counts every entry in the vault, whatever the search text or the selected folder.
            builder.AddContent(103, App.Vault.Entries.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(104, "\n                ");
            builder.OpenElement(105, "button");
            builder.AddAttribute(106, "type", "button");
            builder.AddAttribute(107, "class", "side-row " + (App.FavoritesOnly ? "active" : ""));
            builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFavorites));
            builder.OpenComponent<Icon>(109);
            builder.AddComponentParameter(110, "Name", "star");
            builder.AddComponentParameter(111, "Size", 17);
            builder.CloseComponent();
            builder.AddMarkupContent(112, "\n                    ");
            builder.AddMarkupContent(113, "<span>Favourites</span>\n                    ");
            builder.OpenElement(114, "span");
            builder.AddAttribute(115, "class", "count");
            // Counts favourites with a LINQ pass over all entries on each render.
            builder.AddContent(116, App.Vault.Entries.Count(e => e.Favorite));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(117, "\n\n            ");

            builder.OpenElement(118, "div");
            builder.AddAttribute(119, "class", "side-head");
            builder.AddMarkupContent(120, "<span>Folders</span>\n                ");
            builder.OpenElement(121, "button");
            builder.AddAttribute(122, "type", "button");
            builder.AddAttribute(123, "class", "btn icon");
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAddFolder));
            builder.AddAttribute(125, "title", "New folder");
            builder.AddAttribute(126, "aria-label", "New folder");
            builder.OpenComponent<Icon>(127);
            builder.AddComponentParameter(128, "Name", "plus");
            builder.AddComponentParameter(129, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            if (addingFolder)
            {
                builder.OpenElement(130, "div");
                builder.AddAttribute(131, "class", "folder-input");
                builder.OpenElement(132, "input");
                builder.AddAttribute(133, "class", "input");
                builder.AddAttribute(134, "placeholder", "Folder name");
                builder.AddAttribute(135, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnNewFolderKey));
                // Adds autofocus as an attribute with no value, so the browser can focus the field
                // when it is inserted.
                builder.AddAttribute(136, "autofocus");
                builder.AddAttribute(137, "maxlength", "40");
                // Together with the binder and SetUpdatesAttributeName, this makes a two-way
                // binding. The field's value is written to the element, each input event writes
                // back to newFolderName, and the renderer treats "value" as changed by the browser
                // so it does not overwrite what the user is typing.
                builder.AddAttribute(138, "value", BindConverter.FormatValue(newFolderName));
                builder.AddAttribute(139, "oninput", EventCallback.Factory.CreateBinder(this, value => newFolderName = value, newFolderName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(140, "\n                    ");
                builder.OpenElement(141, "button");
                builder.AddAttribute(142, "type", "button");
                builder.AddAttribute(143, "class", "btn icon");
                builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddFolderAsync));
                builder.AddAttribute(145, "aria-label", "Create folder");
                builder.OpenComponent<Icon>(146);
                builder.AddComponentParameter(147, "Name", "check");
                builder.AddComponentParameter(148, "Size", 16);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(149, "\n                    ");
                builder.OpenElement(150, "button");
                builder.AddAttribute(151, "type", "button");
                builder.AddAttribute(152, "class", "btn icon");
                builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAddFolder));
                builder.AddAttribute(154, "aria-label", "Cancel");
                builder.OpenComponent<Icon>(155);
                builder.AddComponentParameter(156, "Name", "close");
                builder.AddComponentParameter(157, "Size", 15);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                // The error shows only inside the adding block, so closing the input also hides
                // any message left from the last attempt.
                if (folderError != null)
                {
                    builder.OpenElement(158, "div");
                    builder.AddAttribute(159, "class", "hint");
                    builder.AddAttribute(160, "style", "color:var(--danger);padding:0 8px;");
                    builder.AddContent(161, folderError);
                    builder.CloseElement();
                }
            }

            // Each foreach iteration has its own folder variable, so the lambdas below each
            // capture the folder of their own row.
            foreach (var folder in App.Vault.Folders)
            {
                builder.OpenElement(162, "div");
                // A folder row is highlighted only when it is selected and the favourites filter
                // is off. This matches the rule used for the "All items" row.
                builder.AddAttribute(163, "class", "folder-row " + (App.SelectedFolderId == folder.Id && !App.FavoritesOnly ? "active" : ""));
                builder.AddAttribute(164, "role", "button");
                builder.AddAttribute(165, "tabindex", "0");
                // Clicking anywhere on the row selects the folder. The inner controls below stop
                // click propagation so they do not trigger this too.
                builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectFolderAsync(folder.Id)));
                builder.OpenComponent<Icon>(167);
                builder.AddComponentParameter(168, "Name", "folder");
                builder.AddComponentParameter(169, "Size", 16);
                builder.CloseComponent();
                // Only the row whose Id equals renamingId shows the rename input. All other rows
                // show the name, count and actions.
                if (renamingId == folder.Id)
                {
                    builder.OpenElement(170, "input");
                    builder.AddAttribute(171, "class", "input");
                    builder.AddAttribute(172, "style", "min-height:30px;padding:4px 7px;font-size:.82rem;");
                    builder.AddAttribute(173, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnRenameKey));
                    // Leaving the rename input commits it, the same as pressing Enter, so clicking
                    // elsewhere saves the new name.
                    builder.AddAttribute(174, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CommitRenameAsync));
                    // Clicking inside the rename input must not bubble up to the row and select
                    // the folder mid-edit.
                    builder.AddEventStopPropagationAttribute(175, "onclick", true);
                    builder.AddAttribute(176, "maxlength", "40");
                    builder.AddAttribute(177, "value", BindConverter.FormatValue(renameValue));
                    builder.AddAttribute(178, "oninput", EventCallback.Factory.CreateBinder(this, value => renameValue = value, renameValue));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(179, "span");
                    builder.AddAttribute(180, "class", "name");
                    builder.AddContent(181, folder.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(182, "\n                        ");
                    builder.OpenElement(183, "span");
                    builder.AddAttribute(184, "class", "count");
                    // The per-folder count comes from App.EntryCount and is worked out on each
                    // render.
                    builder.AddContent(185, App.EntryCount(folder.Id));
                    builder.CloseElement();
                    builder.AddMarkupContent(186, "\n                        ");
                    builder.OpenElement(187, "span");
                    builder.AddAttribute(188, "class", "folder-actions");
                    builder.OpenElement(189, "button");
                    builder.AddAttribute(190, "type", "button");
                    builder.AddAttribute(191, "class", "btn icon");
                    builder.AddAttribute(192, "title", "Rename folder");
                    // Without stopping propagation, clicking rename or delete would also run the
                    // row's click handler and select the folder.
                    builder.AddEventStopPropagationAttribute(193, "onclick", true);
                    builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartRename(folder)));
                    builder.OpenComponent<Icon>(195);
                    builder.AddComponentParameter(196, "Name", "edit");
                    builder.AddComponentParameter(197, "Size", 14);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(198, "\n                            ");
                    builder.OpenElement(199, "button");
                    builder.AddAttribute(200, "type", "button");
                    builder.AddAttribute(201, "class", "btn icon danger");
                    builder.AddAttribute(202, "title", "Delete folder");
                    builder.AddEventStopPropagationAttribute(203, "onclick", true);
                    // The folder is deleted through App.DeleteFolderAsync straight from the click,
                    // with no confirmation step in this component.
                    builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => App.DeleteFolderAsync(folder.Id)));
                    builder.OpenComponent<Icon>(205);
                    builder.AddComponentParameter(206, "Name", "trash");
                    builder.AddComponentParameter(207, "Size", 14);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The empty-state hint appears only when there are no folders and the add input is not
            // open.
            if (App.Vault.Folders.Count == 0 && !addingFolder)
            {
                builder.AddMarkupContent(208, "<div class=\"hint\" style=\"padding:0 10px;\">No folders yet. Group logins by project, client or family.</div>");
            }

            builder.OpenElement(209, "div");
            builder.AddAttribute(210, "class", "side-foot");
            builder.OpenElement(211, "span");
            builder.AddAttribute(212, "class", "row");
            builder.AddAttribute(213, "style", "gap:6px;");
            builder.OpenComponent<Icon>(214);
            builder.AddComponentParameter(215, "Name", "cloud");
            builder.AddComponentParameter(216, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(217, " ");
            // The footer shows the provider label and the relative time of the last sync even when
            // sync is not configured.
            builder.AddContent(218, App.Sync.ProviderLabel);
            builder.CloseElement();
            builder.AddMarkupContent(219, "\n                ");
            builder.OpenElement(220, "span");
            builder.AddContent(221, "Last sync: ");
            builder.AddContent(222, StrengthUi.FormatRelative(App.Sync.LastSyncedAt));
            builder.CloseElement();
            // When sync is configured the footer offers an immediate sync; otherwise the same
            // place opens settings so sync can be set up.
            if (App.Sync.IsConfigured)
            {
                builder.OpenElement(223, "button");
                builder.AddAttribute(224, "type", "button");
                builder.AddAttribute(225, "class", "btn ghost small");
                builder.AddAttribute(226, "style", "justify-content:flex-start;padding-left:0;");
                builder.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncNowAsync));
                builder.OpenComponent<Icon>(228);
                builder.AddComponentParameter(229, "Name", "refresh");
                builder.AddComponentParameter(230, "Size", 14);
                builder.CloseComponent();
                builder.AddMarkupContent(231, " Sync now\n                    ");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(232, "button");
                builder.AddAttribute(233, "type", "button");
                builder.AddAttribute(234, "class", "btn ghost small");
                builder.AddAttribute(235, "style", "justify-content:flex-start;padding-left:0;");
                builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, App.OpenSettings));
                builder.OpenComponent<Icon>(237);
                builder.AddComponentParameter(238, "Name", "settings");
                builder.AddComponentParameter(239, "Size", 14);
                builder.CloseComponent();
                builder.AddMarkupContent(240, " Set up sync\n                    ");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(241, "\n\n        ");

            // Entry list
            builder.OpenElement(242, "section");
            // The entry list heading shows ListTitle followed by the number of entries that pass
            // the current filters.
            builder.AddAttribute(243, "class", "entry-list");
            builder.OpenElement(244, "div");
            builder.AddAttribute(245, "class", "list-head");
            builder.OpenElement(246, "h2");
            builder.AddContent(247, ListTitle);
            builder.AddContent(248, " ");
            builder.OpenElement(249, "span");
            // Counts App.VisibleEntries, the filtered set, unlike the sidebar counts, which cover
            // the whole vault.
            builder.AddContent(250, App.VisibleEntries.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(251, "\n                ");
            builder.OpenElement(252, "select");
            builder.AddAttribute(253, "class", "select");
            // The select's value is the current EntrySort. Its string form must equal one of the
            // option values for the right option to be selected, which is the same naming that
            // OnSortChanged relies on when parsing.
            builder.AddAttribute(254, "value", App.Sort);
            builder.AddAttribute(255, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSortChanged));
            builder.AddAttribute(256, "aria-label", "Sort entries");
            builder.OpenElement(257, "option");
            builder.AddAttribute(258, "value", "Title");
            builder.AddMarkupContent(259, "A–Z");
            builder.CloseElement();
            builder.AddMarkupContent(260, "\n                    ");
            builder.OpenElement(261, "option");
            builder.AddAttribute(262, "value", "Updated");
            builder.AddContent(263, "Recent");
            builder.CloseElement();
            builder.AddMarkupContent(264, "\n                    ");
            builder.OpenElement(265, "option");
            builder.AddAttribute(266, "value", "Created");
            builder.AddContent(267, "Created");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(268, "\n\n            ");

            builder.OpenElement(269, "div");
            builder.AddAttribute(270, "class", "list-scroll");
            // With no visible entries, the empty state tells an active search apart from an empty
            // vault or folder and offers to create an entry only in the second case.
            if (App.VisibleEntries.Count == 0)
            {
                builder.OpenElement(271, "div");
                builder.AddAttribute(272, "class", "empty-list");
                builder.OpenElement(273, "span");
                builder.AddAttribute(274, "class", "big-icon");
                builder.OpenComponent<Icon>(275);
                builder.AddComponentParameter(276, "Name", "key");
                builder.AddComponentParameter(277, "Size", 22);
                builder.CloseComponent();
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(App.Search))
                {
                    builder.OpenElement(278, "span");
                    builder.AddMarkupContent(279, "No entries match “");
                    // The search text is added with AddContent, not AddMarkupContent, so Blazor
                    // encodes it as text and it is never read as HTML. Only the fixed quotation
                    // marks around it are markup.
                    builder.AddContent(280, App.Search);
                    builder.AddMarkupContent(281, "”.");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(282, "<span>Nothing here yet. Create your first login and it will be encrypted immediately.</span>\n                            ");
                    builder.OpenElement(283, "button");
                    builder.AddAttribute(284, "type", "button");
                    builder.AddAttribute(285, "class", "btn small");
                    builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewEntryAsync));
                    builder.OpenComponent<Icon>(287);
                    builder.AddComponentParameter(288, "Name", "plus");
                    builder.AddComponentParameter(289, "Size", 15);
                    builder.CloseComponent();
                    builder.AddMarkupContent(290, " New entry\n                            ");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                foreach (var entry in App.VisibleEntries)
                {
                    builder.OpenElement(291, "div");
                    // The row is highlighted when its Id equals App.SelectedEntryId. The click
                    // below opens it through OpenEntryAsync, which also closes the drawer.
                    builder.AddAttribute(292, "class", "entry-row " + (App.SelectedEntryId == entry.Id ? "active" : ""));
                    builder.AddAttribute(293, "role", "button");
                    builder.AddAttribute(294, "tabindex", "0");
                    builder.AddAttribute(295, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEntryAsync(entry.Id)));
                    builder.OpenElement(296, "span");
                    builder.AddAttribute(297, "class", "entry-avatar");
                    builder.AddContent(298, Initial(entry.Title));
                    builder.CloseElement();
                    builder.AddMarkupContent(299, "\n                            ");
                    builder.OpenElement(300, "span");
                    builder.AddAttribute(301, "class", "entry-main");
                    builder.OpenElement(302, "span");
                    builder.AddAttribute(303, "class", "entry-title");
                    builder.AddContent(304, entry.Title);
                    if (entry.Favorite)
                    {
                        builder.OpenElement(305, "span");
                        builder.AddAttribute(306, "class", "star");
                        builder.OpenComponent<Icon>(307);
                        builder.AddComponentParameter(308, "Name", "star-fill");
                        builder.AddComponentParameter(309, "Size", 12);
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(310, "\n                                ");
                    builder.OpenElement(311, "span");
                    builder.AddAttribute(312, "class", "entry-sub");
                    // The subtitle is the login. When the login is blank or whitespace it falls
                    // back to the entry's folder name from App.FolderName.
                    builder.AddContent(313, string.IsNullOrWhiteSpace(entry.Login) ? App.FolderName(entry.FolderId) : entry.Login);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(314, "\n                            ");
                    builder.OpenElement(315, "span");
                    builder.AddAttribute(316, "class", "entry-tools");
                    // The copy button is drawn only for entries with a non-empty password. Its
                    // click stops propagation so copying does not also open the entry.
                    if (!string.IsNullOrEmpty(entry.Password))
                    {
                        builder.OpenElement(317, "button");
                        builder.AddAttribute(318, "type", "button");
                        builder.AddAttribute(319, "class", "btn icon");
                        builder.AddAttribute(320, "title", "Copy password");
                        builder.AddEventStopPropagationAttribute(321, "onclick", true);
                        builder.AddAttribute(322, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => App.CopyAsync(entry.Password, "Password", true)));
                        builder.OpenComponent<Icon>(323);
                        builder.AddComponentParameter(324, "Name", "copy");
                        builder.AddComponentParameter(325, "Size", 15);
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                    builder.OpenElement(326, "button");
                    builder.AddAttribute(327, "type", "button");
                    builder.AddAttribute(328, "class", "btn icon");
                    builder.AddAttribute(329, "title", entry.Favorite ? "Remove favourite" : "Add favourite");
                    builder.AddEventStopPropagationAttribute(330, "onclick", true);
                    // The favourite toggle stops propagation too. Its tooltip and icon change with
                    // entry.Favorite, so the button shows the action a click will take.
                    builder.AddAttribute(331, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => App.ToggleFavoriteAsync(entry.Id)));
                    builder.OpenComponent<Icon>(332);
                    builder.AddComponentParameter(333, "Name", entry.Favorite ? "star-fill" : "star");
                    builder.AddComponentParameter(334, "Size", 15);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(335, "\n\n        ");

            // Detail pane
            builder.OpenElement(336, "section");
            // The detail pane shows EntryEditor whenever App.Draft is non-null. No parameters are
            // passed, so the editor gets its data some other way; when there is no draft, a
            // placeholder with a New entry button appears instead.
            builder.AddAttribute(337, "class", "detail");
            if (App.Draft != null)
            {
                builder.OpenComponent<EntryEditor>(338);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(339, "div");
                builder.AddAttribute(340, "class", "detail-empty");
                builder.OpenElement(341, "span");
                builder.AddAttribute(342, "class", "orb");
                builder.OpenComponent<Icon>(343);
                builder.AddComponentParameter(344, "Name", "shield");
                builder.AddComponentParameter(345, "Size", 30);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(346, "\n                    ");
                builder.AddMarkupContent(347, "<h3>Your vault is unlocked</h3>\n                    ");
                builder.AddMarkupContent(348, "<p>Select an entry on the left, or create a new login. Everything you type is encrypted before it reaches disk or the cloud.</p>\n                    ");
                builder.OpenElement(349, "button");
                builder.AddAttribute(350, "type", "button");
                builder.AddAttribute(351, "class", "btn");
                builder.AddAttribute(352, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewEntryAsync));
                builder.OpenComponent<Icon>(353);
                builder.AddComponentParameter(354, "Name", "plus");
                builder.CloseComponent();
                builder.AddMarkupContent(355, " New entry\n                    ");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Overlay panels
            if (App.ShowSettings)
            {
                // The overlay panels sit after the workspace element and are checked one by one,
                // so several App flags being true at once would render several panels together.
                builder.OpenComponent<SettingsPanel>(356);
                builder.CloseComponent();
            }
            if (App.ShowGenerator)
            {
                builder.OpenComponent<GeneratorPanel>(357);
                builder.CloseComponent();
            }
            if (App.ShowChangePassword)
            {
                builder.OpenComponent<ChangePasswordPanel>(358);
                builder.CloseComponent();
            }
        }
    }
}
