/*
 * Renders the editor pane for the entry draft held by App and writes its markup directly through
 * BuildRenderTree. Each text field reads from App.Draft and writes back on every keystroke through
 * an oninput binder, which also calls App.MarkDraftDirty. App.DraftDirty then drives the "unsaved
 * changes" marker. App.IsEditingDraft, read once per render, decides whether inputs are read-only
 * and which action buttons appear. Saving, cancelling, deleting, copying and favourite toggling
 * are handed to App, and the derived properties (heading, avatar initial, openable URL, folder
 * value, strength label) are recomputed from the draft on each access.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using TenkaPass.Core.Services;
using TenkaPass.UI.Components;
using TenkaPass.UI.Services;

namespace TenkaPass.UI.Pages;

/// <summary>
/// Main pane for a single vault entry. Edits a local draft until Save.
/// </summary>
public class EntryEditor : AppComponentBase
{
    /// <summary>
    /// Timestamps in the metadata line are formatted with this pattern after conversion to local
    /// time: day without a leading zero, abbreviated month name in the current culture, four-digit
    /// year and 24-hour time.
    /// </summary>
    private const string DateFormat = "d MMM yyyy HH:mm";

    /// <summary>
    /// Used only by OpenWebsiteAsync, to call the page script function that opens an external link.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// The null-forgiving operator assumes App.Draft is set whenever this component renders or
    /// handles an event; if it is null, every field access here throws NullReferenceException.
    /// </summary>
    private Core.Models.VaultEntry Draft => App.Draft!;

    private string Heading
    {
        get
        {
            // A whitespace-only title counts as no title. A real title is returned untrimmed, so
            // leading spaces still show in the heading.
            if (!string.IsNullOrWhiteSpace(Draft.Title))
            {
                return Draft.Title;
            }

            // With no title, the placeholder tells apart a draft that has never been saved from a
            // stored entry whose title was cleared.
            return App.IsNewEntry ? "New entry" : "Untitled entry";
        }
    }

    private string Initial
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Draft.Title))
            {
                // This takes one UTF-16 character of the trimmed title, so "  github" yields "G".
                // Whitespace-only titles were already excluded, so the trimmed string is never
                // empty and the range is always valid.
                return Draft.Title.Trim()[..1].ToUpperInvariant();
            }

            return "＋";
        }
    }

    /// <summary>
    /// Null becomes an empty string, so WebsiteUrl only needs a length check.
    /// </summary>
    private string CardWebsite => Draft.Website?.Trim() ?? "";

    // Builds an openable URL from the website field, prepending https:// when no
    // scheme is given. Returns null when there is nothing usable to open.
    private string? WebsiteUrl
    {
        get
        {
            var raw = CardWebsite;
            if (raw.Length == 0)
            {
                return null;
            }
            if (!raw.Contains("://", StringComparison.Ordinal))
            {
                raw = "https://" + raw;
            }
            return Uri.TryCreate(raw, UriKind.Absolute, out var uri) ? uri.ToString() : null;
        }
    }

    /// <summary>
    /// Bridges the draft's nullable folder id and the select element's string value, where the
    /// empty string stands for no folder.
    /// </summary>
    private string FolderValue
    {
        get => Draft.FolderId?.ToString() ?? "";
        set
        {
            // Any string that does not parse as a Guid, including the empty value of the "No
            // folder" option, clears the folder. The draft is marked dirty even when the chosen
            // folder is unchanged.
            Draft.FolderId = Guid.TryParse(value, out var id) ? id : null;
            App.MarkDraftDirty();
        }
    }

    /// <summary>
    /// The cast truncates the estimate toward zero, so 59.8 bits shows as 59. The estimate is
    /// recomputed on every read, and the render reads it both directly and through the label.
    /// </summary>
    private int PasswordEntropyBits => (int)PasswordGenerator.EstimateEntropyBits(Draft.Password);

    /// <summary>
    /// The label is chosen from the truncated integer, so it always agrees with the bit count shown
    /// beside it.
    /// </summary>
    private string PasswordStrengthLabel => PasswordGenerator.DescribeStrength(PasswordEntropyBits);

    /// <summary>
    /// Sequence numbers are fixed per position in this method, and the renderer's diff matches
    /// frames across renders by them. Conditional blocks keep their own numbers, and the loop
    /// reuses the same numbers for each option. A new element needs fresh numbers rather than a
    /// renumbering of existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Captured once so the whole tree, including readonly flags and action buttons, reflects a
        // single mode for this render.
        var editing = App.IsEditingDraft;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "editor " + (editing ? "editing" : "read-only"));
        // Keydown events from any input inside the pane bubble up to this handler, which is how
        // Ctrl+S works from any field.
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));

        // Header
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "editor-head");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "btn icon mobile-back");
        // The back arrow discards the whole draft through the same call as the Close button, not
        // the edit-only cancel.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create(this, App.CancelDraftAsync));
        builder.AddAttribute(9, "aria-label", "Back to entries");
        builder.OpenComponent<Icon>(10);
        builder.AddComponentParameter(11, "Name", "chevron-left");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(12, " ");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "editor-avatar");
        builder.AddContent(15, Initial);
        builder.CloseElement();
        builder.AddMarkupContent(16, " ");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "grow");
        builder.OpenElement(19, "h2");
        builder.AddContent(20, Heading);
        builder.CloseElement();
        builder.AddMarkupContent(21, " ");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "sub");
        builder.OpenElement(24, "span");
        builder.AddContent(25, App.FolderName(Draft.FolderId));
        builder.CloseElement();
        builder.AddMarkupContent(26, " ");
        builder.AddMarkupContent(27, "<span>·</span> ");
        builder.OpenElement(28, "span");
        // A new entry has no stored update time, so a fixed phrase replaces the relative time
        // computed from Draft.UpdatedAt.
        builder.AddContent(29, App.IsNewEntry ? "not saved yet" : "updated " + StrengthUi.FormatRelative(Draft.UpdatedAt));
        builder.CloseElement();
        builder.AddMarkupContent(30, " ");
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "mode-chip " + (editing ? "editing" : "readonly"));
        builder.OpenComponent<Icon>(33);
        builder.AddComponentParameter(34, "Name", editing ? "edit" : "lock");
        builder.AddComponentParameter(35, "Size", 12);
        builder.CloseComponent();
        builder.AddMarkupContent(36, " ");
        builder.AddContent(37, editing ? "Editing" : "Read-only");
        builder.CloseElement();
        // DraftDirty turns true through the MarkDraftDirty calls made by the field binders and
        // handlers below.
        if (App.DraftDirty)
        {
            builder.AddMarkupContent(38, "<span class=\"unsaved\">unsaved changes</span>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, " ");
        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "type", "button");
        builder.AddAttribute(42, "class", "btn icon");
        builder.AddAttribute(43, "title", "Favourite");
        // This button works in both modes; ToggleFavoriteAsync decides whether the change stays in
        // the draft or goes straight to the vault.
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create(this, ToggleFavoriteAsync));
        builder.OpenComponent<Icon>(45);
        builder.AddComponentParameter(46, "Name", Draft.Favorite ? "star-fill" : "star");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, " ");

        // Fields
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "editor-grid");

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "field span-2");
        builder.AddMarkupContent(52, "<label for=\"entry-title\">Title</label> ");
        builder.OpenElement(53, "input");
        builder.AddAttribute(54, "id", "entry-title");
        builder.AddAttribute(55, "class", "input");
        builder.AddAttribute(56, "placeholder", "e.g. GitHub, Gmail, Router");
        builder.AddAttribute(57, "maxlength", "120");
        // A boolean attribute value makes the renderer emit the attribute when true and omit it
        // when false. The same pattern is used for autofocus and for the other readonly and
        // disabled flags.
        builder.AddAttribute(58, "readonly", !editing);
        builder.AddAttribute(59, "autofocus", editing);
        builder.AddAttribute(60, "value", BindConverter.FormatValue(Draft.Title));
        // The binder runs on every input event, not on change, so the draft and the dirty flag
        // update as the user types. The null-forgiving assignment expects the browser to always
        // send a string.
        builder.AddAttribute(61, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            Draft.Title = value!;
            App.MarkDraftDirty();
        }, Draft.Title));
        // Marks this element's value as updated by the event above, so re-rendering keeps the
        // browser's current text instead of fighting the user's typing. Each bound field repeats
        // this call.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(62, " ");

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "field");
        builder.AddMarkupContent(65, "<label for=\"entry-website\">Website</label> ");
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "input-wrap");
        builder.OpenElement(68, "input");
        builder.AddAttribute(69, "id", "entry-website");
        builder.AddAttribute(70, "class", "input");
        builder.AddAttribute(71, "placeholder", "example.com");
        builder.AddAttribute(72, "autocomplete", "off");
        builder.AddAttribute(73, "spellcheck", "false");
        builder.AddAttribute(74, "maxlength", "500");
        builder.AddAttribute(75, "readonly", !editing);
        builder.AddAttribute(76, "value", BindConverter.FormatValue(Draft.Website));
        builder.AddAttribute(77, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            Draft.Website = value!;
            App.MarkDraftDirty();
        }, Draft.Website));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The open button appears only when WebsiteUrl yields a usable absolute URL for the
        // current text.
        if (WebsiteUrl is not null)
        {
            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "type", "button");
            builder.AddAttribute(80, "class", "btn icon inline-action");
            builder.AddAttribute(81, "title", "Open website");
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create(this, OpenWebsiteAsync));
            builder.OpenComponent<Icon>(83);
            builder.AddComponentParameter(84, "Name", "external");
            builder.AddComponentParameter(85, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(86, " ");

        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "field");
        builder.AddMarkupContent(89, "<label for=\"entry-login\">Login</label> ");
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "input-wrap");
        builder.OpenElement(92, "input");
        builder.AddAttribute(93, "id", "entry-login");
        builder.AddAttribute(94, "class", "input");
        builder.AddAttribute(95, "placeholder", "username or email");
        builder.AddAttribute(96, "autocomplete", "off");
        builder.AddAttribute(97, "autocapitalize", "none");
        builder.AddAttribute(98, "spellcheck", "false");
        builder.AddAttribute(99, "maxlength", "320");
        builder.AddAttribute(100, "readonly", !editing);
        builder.AddAttribute(101, "value", BindConverter.FormatValue(Draft.Login));
        builder.AddAttribute(102, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            Draft.Login = value!;
            App.MarkDraftDirty();
        }, Draft.Login));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The copy button depends only on the login being non-empty, so it also shows for a
        // whitespace-only login and in both modes.
        if (!string.IsNullOrEmpty(Draft.Login))
        {
            builder.OpenElement(103, "button");
            builder.AddAttribute(104, "type", "button");
            builder.AddAttribute(105, "class", "btn icon inline-action");
            builder.AddAttribute(106, "title", "Copy login");
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create(this, () => App.CopyAsync(Draft.Login, "Login", true)));
            builder.OpenComponent<Icon>(108);
            builder.AddComponentParameter(109, "Name", "copy");
            builder.AddComponentParameter(110, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(111, " ");

        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "field");
        builder.AddMarkupContent(114, "<label for=\"entry-password\">Password</label> ");
        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "input-wrap two-actions");
        builder.OpenElement(117, "input");
        builder.AddAttribute(118, "id", "entry-password");
        builder.AddAttribute(119, "class", "input mono");
        // App.RevealDraftPassword switches the input between masked and plain text. The eye button
        // below flips that flag through App.ToggleRevealDraft.
        builder.AddAttribute(120, "type", App.RevealDraftPassword ? "text" : "password");
        builder.AddAttribute(121, "placeholder", "password");
        builder.AddAttribute(122, "autocomplete", "new-password");
        builder.AddAttribute(123, "autocapitalize", "none");
        builder.AddAttribute(124, "spellcheck", "false");
        builder.AddAttribute(125, "maxlength", "512");
        builder.AddAttribute(126, "readonly", !editing);
        builder.AddAttribute(127, "value", BindConverter.FormatValue(Draft.Password));
        builder.AddAttribute(128, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            Draft.Password = value!;
            App.MarkDraftDirty();
        }, Draft.Password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(129, " ");
        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "inline-actions");
        builder.OpenElement(132, "button");
        builder.AddAttribute(133, "type", "button");
        builder.AddAttribute(134, "class", "btn icon inline-action");
        builder.AddAttribute(135, "onclick", EventCallback.Factory.Create(this, App.ToggleRevealDraft));
        builder.AddAttribute(136, "title", (App.RevealDraftPassword ? "Hide" : "Show") + " password");
        builder.OpenComponent<Icon>(137);
        builder.AddComponentParameter(138, "Name", App.RevealDraftPassword ? "eye-off" : "eye");
        builder.AddComponentParameter(139, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();
        if (!string.IsNullOrEmpty(Draft.Password))
        {
            builder.OpenElement(140, "button");
            builder.AddAttribute(141, "type", "button");
            builder.AddAttribute(142, "class", "btn icon inline-action");
            builder.AddAttribute(143, "title", "Copy password");
            builder.AddAttribute(144, "onclick", EventCallback.Factory.Create(this, () => App.CopyAsync(Draft.Password, "Password", true)));
            builder.OpenComponent<Icon>(145);
            builder.AddComponentParameter(146, "Name", "copy");
            builder.AddComponentParameter(147, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(148, " ");
        builder.OpenElement(149, "div");
        builder.AddAttribute(150, "class", "row wrap");
        builder.AddAttribute(151, "style", "gap:6px;margin-top:2px;");
        // Generate appears only while editing. It opens the generator through App instead of
        // writing a password here.
        if (editing)
        {
            builder.OpenElement(152, "button");
            builder.AddAttribute(153, "type", "button");
            builder.AddAttribute(154, "class", "btn small");
            builder.AddAttribute(155, "onclick", EventCallback.Factory.Create(this, GeneratePassword));
            builder.OpenComponent<Icon>(156);
            builder.AddComponentParameter(157, "Name", "sparkles");
            builder.AddComponentParameter(158, "Size", 15);
            builder.CloseComponent();
            builder.AddMarkupContent(159, " Generate ");
            builder.CloseElement();
        }
        // The strength hint shows in both modes whenever a password is present. An empty password
        // shows no hint, so no "0 bits" text appears.
        if (!string.IsNullOrEmpty(Draft.Password))
        {
            builder.OpenElement(160, "span");
            builder.AddAttribute(161, "class", "hint");
            builder.AddAttribute(162, "style", "margin-left:4px;");
            builder.AddContent(163, PasswordStrengthLabel);
            builder.AddContent(164, " (");
            builder.AddContent(165, PasswordEntropyBits);
            builder.AddContent(166, " bits)");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(167, " ");

        builder.OpenElement(168, "div");
        builder.AddAttribute(169, "class", "field");
        builder.AddMarkupContent(170, "<label for=\"entry-folder\">Folder</label> ");
        builder.OpenElement(171, "select");
        builder.AddAttribute(172, "id", "entry-folder");
        builder.AddAttribute(173, "class", "select");
        // The select uses a plain change handler instead of a binder, so FolderChanged does the
        // conversion back to a folder id. A select has no readonly state, so it is disabled when
        // not editing.
        builder.AddAttribute(174, "value", FolderValue);
        builder.AddAttribute(175, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, FolderChanged));
        builder.AddAttribute(176, "disabled", !editing);
        builder.OpenElement(177, "option");
        // An attribute added without a value is rendered present with an empty value, which the
        // FolderValue setter treats as no folder.
        builder.AddAttribute(178, "value");
        builder.AddContent(179, "No folder");
        builder.CloseElement();
        foreach (var folder in App.Vault.Folders)
        {
            builder.OpenElement(180, "option");
            // The option value must render in the same string form as FolderValue's getter
            // produces, or the select cannot show the draft's current folder as selected.
            builder.AddAttribute(181, "value", folder.Id);
            builder.AddContent(182, folder.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(183, " ");

        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "field");
        builder.AddMarkupContent(186, "<label>Entry id</label> ");
        builder.OpenElement(187, "input");
        builder.AddAttribute(188, "class", "input mono entry-id");
        // Shows only the first eight characters of the id's string form, with the full id in the
        // tooltip. This field is always read-only, whatever the mode.
        builder.AddAttribute(189, "value", Draft.Id.ToString()[..8]);
        builder.AddAttribute(190, "readonly");
        builder.AddAttribute(191, "title", Draft.Id);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(192, " ");

        builder.OpenElement(193, "div");
        builder.AddAttribute(194, "class", "field span-2");
        builder.AddMarkupContent(195, "<label for=\"entry-notes\">Notes</label> ");
        builder.OpenElement(196, "textarea");
        builder.AddAttribute(197, "id", "entry-notes");
        builder.AddAttribute(198, "class", "textarea");
        builder.AddAttribute(199, "rows", "5");
        builder.AddAttribute(200, "placeholder", "Recovery codes, security answers, account details…");
        builder.AddAttribute(201, "maxlength", "20000");
        builder.AddAttribute(202, "readonly", !editing);
        builder.AddAttribute(203, "value", BindConverter.FormatValue(Draft.Notes));
        builder.AddAttribute(204, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            Draft.Notes = value!;
            App.MarkDraftDirty();
        }, Draft.Notes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(205, " ");

        // Metadata
        builder.OpenElement(206, "div");
        builder.AddAttribute(207, "class", "meta-line");
        builder.OpenElement(208, "span");
        builder.AddContent(209, "Created ");
        // Both stored timestamps are converted to local time before formatting, so they match the
        // user's clock rather than the stored zone.
        builder.AddContent(210, Draft.CreatedAt.ToLocalTime().ToString(DateFormat));
        builder.CloseElement();
        builder.AddMarkupContent(211, " ");
        builder.OpenElement(212, "span");
        builder.AddContent(213, "Updated ");
        builder.AddContent(214, Draft.UpdatedAt.ToLocalTime().ToString(DateFormat));
        builder.CloseElement();
        builder.AddMarkupContent(215, " ");
        builder.OpenElement(216, "span");
        builder.AddContent(217, "Vault revision ");
        // The revision shown belongs to the whole vault, not to this entry.
        builder.AddContent(218, App.Vault.LocalRevision);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(219, " ");

        // Actions
        builder.OpenElement(220, "div");
        builder.AddAttribute(221, "class", "editor-actions");
        // Editing mode offers Save and Cancel, and read-only mode offers Edit and Close. Delete is
        // rendered after the spacer in both cases.
        if (editing)
        {
            builder.OpenElement(222, "button");
            builder.AddAttribute(223, "type", "button");
            builder.AddAttribute(224, "class", "btn primary");
            builder.AddAttribute(225, "onclick", EventCallback.Factory.Create(this, App.SaveDraftAsync));
            // Save is disabled while App reports Busy, which keeps a second click from starting
            // another save while one is running.
            builder.AddAttribute(226, "disabled", App.Busy);
            builder.OpenComponent<Icon>(227);
            builder.AddComponentParameter(228, "Name", "check");
            builder.CloseComponent();
            builder.AddMarkupContent(229, " Save entry ");
            builder.CloseElement();
            builder.AddMarkupContent(230, " ");
            builder.OpenElement(231, "button");
            builder.AddAttribute(232, "type", "button");
            builder.AddAttribute(233, "class", "btn ghost");
            builder.AddAttribute(234, "onclick", EventCallback.Factory.Create(this, CancelEditAsync));
            builder.AddContent(235, "Cancel");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(236, "button");
            builder.AddAttribute(237, "type", "button");
            builder.AddAttribute(238, "class", "btn primary");
            builder.AddAttribute(239, "onclick", EventCallback.Factory.Create(this, App.BeginEditDraft));
            builder.OpenComponent<Icon>(240);
            builder.AddComponentParameter(241, "Name", "edit");
            builder.CloseComponent();
            builder.AddMarkupContent(242, " Edit entry ");
            builder.CloseElement();
            builder.AddMarkupContent(243, " ");
            builder.OpenElement(244, "button");
            builder.AddAttribute(245, "type", "button");
            builder.AddAttribute(246, "class", "btn ghost");
            builder.AddAttribute(247, "onclick", EventCallback.Factory.Create(this, App.CancelDraftAsync));
            builder.AddContent(248, "Close");
            builder.CloseElement();
        }
        builder.AddMarkupContent(249, "<div class=\"spacer\"></div> ");
        builder.OpenElement(250, "button");
        builder.AddAttribute(251, "type", "button");
        builder.AddAttribute(252, "class", "btn danger");
        builder.AddAttribute(253, "onclick", EventCallback.Factory.Create(this, App.DeleteSelectedEntryAsync));
        // A never-saved draft has no stored entry to delete, so the button stays disabled for new
        // entries.
        builder.AddAttribute(254, "disabled", App.IsNewEntry);
        builder.OpenComponent<Icon>(255);
        builder.AddComponentParameter(256, "Name", "trash");
        builder.CloseComponent();
        builder.AddMarkupContent(257, " Delete ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void FolderChanged(ChangeEventArgs args)
    {
        // A missing event value becomes the empty string, which the setter turns into no folder.
        FolderValue = args.Value?.ToString() ?? "";
    }

    private void GeneratePassword()
    {
        App.OpenGenerator();
    }

    private Task CancelEditAsync()
    {
        // A new draft has no saved version to revert to, so cancelling discards it entirely. An
        // existing entry goes through the edit-only cancel.
        return App.IsNewEntry ? App.CancelDraftAsync() : App.CancelEditDraftAsync();
    }

    private async Task ToggleFavoriteAsync()
    {
        // A new entry is not in the vault yet, so only the draft flag flips. It is marked dirty
        // and stored when the draft is saved.
        if (App.IsNewEntry)
        {
            Draft.Favorite = !Draft.Favorite;
            App.MarkDraftDirty();
            return;
        }

        // For a stored entry the favourite is changed through App by id at once, independent of
        // the edit mode and of Save.
        await App.ToggleFavoriteAsync(Draft.Id);
    }

    private async Task OpenWebsiteAsync()
    {
        // The website text may have changed since the button was rendered, so the URL is rebuilt
        // and checked again before calling script.
        if (WebsiteUrl is null)
        {
            return;
        }

        await JS.InvokeVoidAsync("tenkapass.openExternal", WebsiteUrl);
    }

    private void OnKeyDown(KeyboardEventArgs args)
    {
        // The shortcut applies only in editing mode. The key comparison ignores case, so
        // Ctrl+Shift+S also saves.
        if (App.IsEditingDraft && args.CtrlKey && args.Key.Equals("s", StringComparison.OrdinalIgnoreCase))
        {
            // The save task is discarded and not awaited, so this handler returns at once and does
            // not see a save that fails.
            _ = App.SaveDraftAsync();
        }
    }
}
