/*
 * Renders the settings modal and runs its actions: linking or reconnecting the account, billing
 * checkout and portal, plan refresh, sync, export and import, and deletion of the account or of
 * the local vault. Most inputs bind straight into the shared App.Vault.Settings object, so each
 * edit changes that object at once, and SaveAsync later persists it through App.SaveSettingsAsync.
 * OnInitialized snapshots the account email and server URL so SaveAsync can tell whether the sync
 * target changed; if it did, SaveAsync clears the stored ETag and last sync error before saving
 * and starts a sync afterward. The request-driven actions share the busy flag, which disables the
 * matching buttons while a call runs, and the error field, which shows as a banner at the top of
 * the modal.
 */
namespace TenkaPass.UI.Pages;

using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TenkaPass.Core.Models;
using TenkaPass.Core.Serialization;
using TenkaPass.UI.Components;
using TenkaPass.UI.Services;

/// <summary>Settings: TenkaPass account, plan, encrypted backup, device, local lifecycle.</summary>
public class SettingsPanel : AppComponentBase
{
    /// <summary>
    /// Text for the email box in the unlinked branch. OnInitialized fills it from the saved account
    /// email, the oninput binder updates it on every keystroke, and LinkAsync passes it to
    /// App.LinkAccountAsync.
    /// </summary>
    private string linkEmail = "";
    /// <summary>
    /// Account email as it was when the panel opened. SaveAsync compares it with the live setting
    /// to decide whether the sync target changed, and LinkAsync updates it after a successful link.
    /// </summary>
    private string originalAccount = "";
    /// <summary>
    /// Server URL as it was when the panel opened. SaveAsync compares it with
    /// Settings.AccountServerUrl, which the server-URL input can change while the panel is open.
    /// </summary>
    private string originalUrl = "";
    /// <summary>
    /// Message for the error banner; null hides the banner. It is filled from the string an App
    /// call returns or from an exception's Message. ConnectAsync and SaveAsync assign the returned
    /// value directly, so a null result also clears an older message.
    /// </summary>
    private string? error;
    /// <summary>
    /// True while a request-driven action runs. The render disables Resend, Link, Manage billing,
    /// Refresh plan and both checkout buttons while it is set, and the Link button shows a spinner
    /// instead of its icon.
    /// </summary>
    private bool busy;

    /// <summary>
    /// Opens the checkout and billing-portal URLs that the account service returns, in
    /// CheckoutAsync and ManageBillingAsync.
    /// </summary>
    [Inject] private IExternalLinks ExternalLinks { get; set; } = null!;

    /// <summary>
    /// Shortcut to the vault's settings object. The input binders below assign into this object
    /// directly, so an edit takes effect on it before Save is pressed.
    /// </summary>
    private AppSettings Settings => App.Vault.Settings;

    /// <summary>
    /// Fill width of the passwords bar. Example: 50 entries with MaxEntries 100 gives 50 * 100 /
    /// 100 = 50. 130 entries gives 130, which the clamp lowers to 100.
    /// </summary>
    private int EntryUsagePercent
    {
        get
        {
            int max = App.Account.Limits.MaxEntries;
            // A limit of zero or less is shown as unlimited in the hint, and the bar then gets a
            // fixed 4 percent width instead of a ratio, which also avoids dividing by zero.
            return max > 0 ? Math.Clamp(App.Account.EntryCount * 100 / max, 0, 100) : 4;
        }
    }

    /// <summary>
    /// Fill width of the vault-size bar, computed like EntryUsagePercent but in long arithmetic
    /// from the serialized envelope size.
    /// </summary>
    private int EnvelopeUsagePercent
    {
        get
        {
            long max = App.Account.Limits.MaxEnvelopeBytes;
            // The product is taken in long before dividing, and the cast to int happens only after
            // the division. Example: 256,000 bytes with a 512,000 byte limit gives 25,600,000 /
            // 512,000 = 50.
            return max > 0 ? Math.Clamp((int)(EnvelopeBytes * 100 / max), 0, 100) : 4;
        }
    }

    /// <summary>
    /// Size of the envelope as the UTF-8 byte length of its JSON form, or 0 when there is no
    /// envelope. The value is not cached: each read serializes the envelope again, and a render
    /// reads it through both EnvelopeUsagePercent and EnvelopeKb.
    /// </summary>
    private long EnvelopeBytes => App.Vault.Envelope is null
        ? 0
        : Encoding.UTF8.GetByteCount(TenkaPassJson.Serialize(App.Vault.Envelope));

    /// <summary>
    /// Label in whole kilobytes, rounded down by integer division, with a floor of 1. Example: 500
    /// bytes gives 0, which the floor raises to "1 KB"; 0 bytes, when there is no envelope, also
    /// shows "1 KB"; 10,240 bytes shows "10 KB".
    /// </summary>
    private string EnvelopeKb => $"{Math.Max(1, EnvelopeBytes / 1024)} KB";

    /// <summary>
    /// Runs once, when the component is first created. The snapshots must be taken here, before any
    /// binder writes into Settings, or SaveAsync would compare the edited values with themselves
    /// and never see a change.
    /// </summary>
    protected override void OnInitialized()
    {
        originalAccount = Settings.AccountEmail;
        originalUrl = Settings.AccountServerUrl;
        linkEmail = Settings.AccountEmail;
    }

    /// <summary>
    /// Links the current vault to an account under the typed email. App.LinkAccountAsync reports
    /// failure by returning a message and success by returning null.
    /// </summary>
    private async Task LinkAsync()
    {
        // Clears any earlier message first, so the banner shows only this attempt's result.
        error = null;
        busy = true;
        try
        {
            error = await App.LinkAccountAsync(linkEmail);
            if (error is null)
            {
                // Re-reads the saved email after a successful link. SaveAsync then compares
                // against the linked value, and saving unchanged settings afterward is not treated
                // as a change of sync target.
                originalAccount = Settings.AccountEmail;
            }
        }
        finally
        {
            // Runs in finally so the buttons are enabled again even when the call throws. The
            // exception itself is not caught here and still propagates.
            busy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Asks the account service to send the verification email again. On success a toast confirms
    /// it; any exception becomes the banner message instead.
    /// </summary>
    private async Task ResendVerificationAsync()
    {
        error = null;
        busy = true;
        try
        {
            await App.Account.ResendVerificationAsync();
            App.Notify("Verification email sent. Check your inbox.", ToastKind.Success);
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }
        finally
        {
            busy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Reconnects the account session. There is no busy flag or try block: the returned string
    /// replaces error, so a null result also removes an older banner. The button is disabled only
    /// while the vault is locked.
    /// </summary>
    private async Task ConnectAsync()
    {
        error = await App.ConnectAccountAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Starts a paid checkout for the given interval. The render passes "month" or "year". The
    /// account service returns a URL, which is opened outside the app; any failure on either step
    /// lands in the banner.
    /// </summary>
    private async Task CheckoutAsync(string interval)
    {
        error = null;
        busy = true;
        try
        {
            string url = await App.Account.StartCheckoutAsync(interval);
            await ExternalLinks.OpenAsync(url);
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }
        finally
        {
            busy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Opens the billing portal for a paid account: fetches the portal URL from the account
    /// service, then opens it externally, using the same busy and error handling as CheckoutAsync.
    /// </summary>
    private async Task ManageBillingAsync()
    {
        error = null;
        busy = true;
        try
        {
            string url = await App.Account.OpenBillingPortalAsync();
            await ExternalLinks.OpenAsync(url);
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }
        finally
        {
            busy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Reloads plan state from the server and reports the result. It is offered both to paid users
    /// and as "Already paid?" to free users.
    /// </summary>
    private async Task RefreshPlanAsync()
    {
        error = null;
        busy = true;
        try
        {
            await App.Account.RefreshPlanAsync();
            // IsPaid is read after the refresh completes, so the toast reflects the new plan: a
            // success toast when it is active, an info toast otherwise.
            App.Notify(
                App.Account.IsPaid ? "Plus is active on this account." : "No active subscription yet.",
                App.Account.IsPaid ? ToastKind.Success : ToastKind.Info);
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }
        finally
        {
            busy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Signs the account out through App and re-renders. The hint beside the button states that the
    /// encrypted vault stays on the device.
    /// </summary>
    private async Task SignOutAsync()
    {
        await App.SignOutAccountAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Sync button handler. The current settings, including edits made in this panel, are saved
    /// first, so the sync starts after they have been persisted.
    /// </summary>
    private async Task SyncNowAsync()
    {
        await App.Vault.SaveSettingsAsync();
        // Passes false as the argument; SaveAsync below calls the same method with no argument.
        await App.Sync.SyncNowAsync(false);
        StateHasChanged();
    }

    /// <summary>
    /// Save button handler. It persists the settings, closes the panel on success, and starts a
    /// sync when the account email or server URL differs from the snapshot.
    /// </summary>
    private async Task SaveAsync()
    {
        error = null;
        // Compares by string value. Example: changing the server URL from one host to another
        // while keeping the email makes this true.
        bool configChanged = originalAccount != Settings.AccountEmail || originalUrl != Settings.AccountServerUrl;
        if (configChanged)
        {
            // These two values are cleared before saving so they are persisted together with the
            // new target, and the next sync does not start from the previous server's ETag or show
            // its error.
            Settings.LastRemoteETag = null;
            Settings.LastSyncError = null;
        }

        // A non-null result means the save failed. The panel then stays open with the message
        // shown and no sync starts.
        error = await App.SaveSettingsAsync();
        if (error is null)
        {
            App.CloseSettings();
            // The sync is started only after a successful save and only when the sync service
            // reports it is configured.
            if (configChanged && App.Sync.IsConfigured)
            {
                await App.Sync.SyncNowAsync();
            }
        }
        StateHasChanged();
    }

    /// <summary>
    /// Exports the vault through App. On success nothing changes here. On an exception the message
    /// goes to the banner, and StateHasChanged is called only in that branch.
    /// </summary>
    private async Task ExportAsync()
    {
        try { await App.ExportVaultAsync(); }
        catch (Exception exception)
        {
            error = exception.Message;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Closes the settings first, then asks for confirmation. The delete runs only inside the
    /// confirm callback, so cancelling the prompt changes nothing.
    /// </summary>
    private void DeleteAccountRequested()
    {
        App.CloseSettings();
        App.AskConfirm(
            "Delete your TenkaPass account, its encrypted vault on the server, and the vault on this device? This cannot be undone.",
            async () =>
            {
                // App.DeleteAccountAsync returns a message on failure. It is shown as an error
                // toast, because the settings panel is already closed and its banner cannot be
                // seen.
                string? deleteError = await App.DeleteAccountAsync();
                if (deleteError is not null)
                {
                    App.Notify(deleteError, ToastKind.Error);
                }
            },
            "Delete account");
    }

    /// <summary>
    /// Same pattern as DeleteAccountRequested, for a vault that is not linked to an account. The
    /// settings are closed first, and the wipe runs only after confirmation.
    /// </summary>
    private void WipeRequested()
    {
        App.CloseSettings();
        App.AskConfirm("Delete the vault from this device? There is no cloud copy.", async () =>
        {
            // The wipe is awaited before the toast, so "Local vault deleted." appears only after
            // WipeVaultAsync finishes without throwing.
            await App.WipeVaultAsync();
            App.Notify("Local vault deleted.");
        }, "Delete local vault");
    }

    /// <summary>
    /// Builds the modal by hand with RenderTreeBuilder. Each integer passed to Open, Add and Set
    /// calls is a sequence number that Blazor uses to match frames between renders. Each call site
    /// keeps its own fixed number, and conditional branches use different numbers, so the diff can
    /// tell which blocks appeared or disappeared.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Modal>(0);
        __builder.AddComponentParameter(1, "Title", "Settings");
        __builder.AddComponentParameter(2, "Subtitle", "Account, plan, security and backups. Settings are stored locally and never contain secrets.");
        __builder.AddComponentParameter(3, "Width", "wide");
        // Closing the modal by its own control calls App.CloseSettings, the same as the Cancel
        // button at the bottom.
        __builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, App.CloseSettings));
        // Everything inside the modal is one RenderFragment. It reads fields and App state each
        // time it runs, so a StateHasChanged in a handler redraws the whole panel from current
        // values.
        __builder.AddAttribute(5, "ChildContent", (RenderFragment)(__builder2 =>
        {
            // Error banner: rendered only while error is non-null, above every section, so
            // messages from any action appear in the same place.
            if (error is not null)
            {
                __builder2.OpenElement(6, "div");
                __builder2.AddAttribute(7, "class", "error");
                __builder2.OpenComponent<Icon>(8);
                __builder2.AddComponentParameter(9, "Name", "alert");
                __builder2.AddComponentParameter(10, "Size", 17);
                __builder2.CloseComponent();
                __builder2.OpenElement(11, "span");
                __builder2.AddContent(12, error);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }

            __builder2.OpenElement(13, "div");
            __builder2.AddAttribute(14, "class", "section");
            __builder2.OpenElement(15, "div");
            __builder2.AddAttribute(16, "class", "section-head");
            __builder2.OpenComponent<Icon>(17);
            __builder2.AddComponentParameter(18, "Name", "cloud");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(19, "\n            ");
            __builder2.AddMarkupContent(20, "<h3>TenkaPass account</h3>\n            ");
            __builder2.OpenElement(21, "span");
            __builder2.AddAttribute(22, "class", "badge");
            // Header badge shows only Plus or Free from IsPaid; the Plan section's badge uses a
            // longer label for the same flag.
            __builder2.AddContent(23, App.Account.IsPaid ? "Plus" : "Free");
            __builder2.CloseElement();
            __builder2.CloseElement();
            // A linked account shows its status chips, the reconnect and sign-out controls and,
            // where allowed, the server URL. An unlinked vault shows the email form for linking
            // instead.
            if (App.Account.HasAccount)
            {
                __builder2.OpenElement(24, "div");
                __builder2.AddAttribute(25, "class", "row wrap");
                __builder2.OpenElement(26, "span");
                // The chip gets the "good" class and a check icon when signed in. Otherwise the
                // class ends with a trailing space and the text asks to unlock and reconnect.
                __builder2.AddAttribute(27, "class", "chip " + (App.IsSignedIn ? "good" : ""));
                __builder2.OpenComponent<Icon>(28);
                __builder2.AddComponentParameter(29, "Name", App.IsSignedIn ? "check" : "alert");
                __builder2.AddComponentParameter(30, "Size", 13);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(31, "\n                    ");
                __builder2.AddContent(32, App.IsSignedIn ? "Signed in" : "Session expired — unlock to reconnect");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(33, "\n                ");
                __builder2.OpenElement(34, "span");
                __builder2.AddAttribute(35, "class", "chip");
                __builder2.OpenComponent<Icon>(36);
                __builder2.AddComponentParameter(37, "Name", "user");
                __builder2.AddComponentParameter(38, "Size", 13);
                __builder2.CloseComponent();
                __builder2.AddContent(39, " ");
                __builder2.AddContent(40, App.Account.Email);
                __builder2.CloseElement();
                // Unverified accounts get an extra chip here, plus the warning box and resend
                // button further down, both driven by the same EmailVerified flag.
                if (!App.Account.EmailVerified)
                {
                    __builder2.OpenElement(41, "span");
                    __builder2.AddAttribute(42, "class", "chip");
                    __builder2.OpenComponent<Icon>(43);
                    __builder2.AddComponentParameter(44, "Name", "alert");
                    __builder2.AddComponentParameter(45, "Size", 13);
                    __builder2.CloseComponent();
                    __builder2.AddContent(46, " Email not verified");
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(47, "<p class=\"hint\">\n                The server stores one encrypted envelope for this account. It never sees the master password,\n                folder names or entries — only ciphertext and a verifier derived from your key.\n            </p>");
                if (!App.Account.EmailVerified)
                {
                    __builder2.OpenElement(48, "div");
                    __builder2.AddAttribute(49, "class", "warn-box");
                    __builder2.OpenComponent<Icon>(50);
                    __builder2.AddComponentParameter(51, "Name", "alert");
                    __builder2.AddComponentParameter(52, "Size", 17);
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(53, "\n                    ");
                    __builder2.AddMarkupContent(54, "<span>\n                        Verify your email to keep the full free plan. Unverified accounts and their vaults are\n                        removed from the server after 7 days.\n                    </span>");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(55, "\n                ");
                    __builder2.OpenElement(56, "div");
                    __builder2.AddAttribute(57, "class", "row");
                    __builder2.OpenElement(58, "button");
                    __builder2.AddAttribute(59, "type", "button");
                    __builder2.AddAttribute(60, "class", "btn small");
                    // Resend is disabled while busy, so repeated clicks cannot queue several
                    // requests at once.
                    __builder2.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResendVerificationAsync));
                    __builder2.AddAttribute(62, "disabled", busy);
                    __builder2.OpenComponent<Icon>(63);
                    __builder2.AddComponentParameter(64, "Name", "refresh");
                    __builder2.AddComponentParameter(65, "Size", 15);
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(66, " Resend verification email\n                    ");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(67, "\n                    ");
                    __builder2.AddMarkupContent(68, "<span class=\"hint\">Also check the spam folder.</span>");
                    __builder2.CloseElement();
                }
                __builder2.OpenElement(69, "div");
                __builder2.AddAttribute(70, "class", "row wrap");
                __builder2.OpenElement(71, "button");
                __builder2.AddAttribute(72, "type", "button");
                __builder2.AddAttribute(73, "class", "btn small");
                __builder2.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectAsync));
                // Reconnect depends only on the vault being unlocked, not on busy, because
                // ConnectAsync does not set the flag.
                __builder2.AddAttribute(75, "disabled", !App.Vault.IsUnlocked);
                __builder2.OpenComponent<Icon>(76);
                __builder2.AddComponentParameter(77, "Name", "refresh");
                __builder2.AddComponentParameter(78, "Size", 15);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(79, " Reconnect\n                ");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(80, "\n                ");
                __builder2.OpenElement(81, "button");
                __builder2.AddAttribute(82, "type", "button");
                __builder2.AddAttribute(83, "class", "btn small ghost");
                __builder2.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutAsync));
                __builder2.OpenComponent<Icon>(85);
                __builder2.AddComponentParameter(86, "Name", "logout");
                __builder2.AddComponentParameter(87, "Size", 15);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(88, " Sign out\n                ");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(89, "\n                ");
                __builder2.AddMarkupContent(90, "<span class=\"hint\">Signing out keeps the encrypted vault on this device.</span>");
                __builder2.CloseElement();
                // The server URL field is shown only when App allows editing it, and it appears in
                // both branches with different sequence numbers. The two branches never render
                // together, so the shared id "server-url" appears at most once.
                if (App.CanEditServerUrl)
                {
                    __builder2.OpenElement(91, "div");
                    __builder2.AddAttribute(92, "class", "field");
                    __builder2.AddMarkupContent(93, "<label for=\"server-url\">Server URL</label>\n                    ");
                    __builder2.OpenElement(94, "input");
                    __builder2.AddAttribute(95, "id", "server-url");
                    __builder2.AddAttribute(96, "class", "input mono");
                    __builder2.AddAttribute(97, "placeholder", "https://tenkapass.example/");
                    __builder2.AddAttribute(98, "spellcheck", "false");
                    __builder2.AddAttribute(99, "value", BindConverter.FormatValue(Settings.AccountServerUrl));
                    // Binds on change, so Settings.AccountServerUrl is updated when the field is
                    // committed (for example on blur), not on each keystroke.
                    // SetUpdatesAttributeName marks "value" as the attribute this binder keeps in
                    // sync.
                    __builder2.AddAttribute(100, "onchange", EventCallback.Factory.CreateBinder(this, value => Settings.AccountServerUrl = value, Settings.AccountServerUrl));
                    __builder2.SetUpdatesAttributeName("value");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(101, "\n                    ");
                    __builder2.AddMarkupContent(102, "<span class=\"hint\">Change only when self-hosting TenkaPass.</span>");
                    __builder2.CloseElement();
                }
            }
            else
            {
                // Reached when App.Account.HasAccount is false. The hint text explains what
                // linking does; the work itself is LinkAsync.
                __builder2.AddMarkupContent(103, "<p class=\"hint\">\n                This vault is not linked yet — it was imported from a backup. Linking seals the current vault\n                locally, registers the account with the server and uploads the same encrypted envelope.\n            </p>");
                __builder2.OpenElement(104, "div");
                __builder2.AddAttribute(105, "class", "field");
                __builder2.AddMarkupContent(106, "<label for=\"account-email\">Email</label>\n                ");
                __builder2.OpenElement(107, "div");
                __builder2.AddAttribute(108, "class", "row");
                __builder2.OpenElement(109, "input");
                __builder2.AddAttribute(110, "id", "account-email");
                __builder2.AddAttribute(111, "class", "input grow");
                __builder2.AddAttribute(112, "type", "email");
                __builder2.AddAttribute(113, "placeholder", "you@example.com");
                __builder2.AddAttribute(114, "maxlength", "320");
                __builder2.AddAttribute(115, "autocomplete", "username");
                __builder2.AddAttribute(116, "value", BindConverter.FormatValue(linkEmail));
                // Uses oninput, unlike the settings fields, so linkEmail already holds the full
                // typed address when the Link button is clicked without first leaving the box.
                __builder2.AddAttribute(117, "oninput", EventCallback.Factory.CreateBinder(this, value => linkEmail = value, linkEmail));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(118, "\n                    ");
                __builder2.OpenElement(119, "button");
                __builder2.AddAttribute(120, "type", "button");
                __builder2.AddAttribute(121, "class", "btn primary");
                __builder2.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LinkAsync));
                // Link needs both an idle panel and an unlocked vault.
                __builder2.AddAttribute(123, "disabled", busy || !App.Vault.IsUnlocked);
                // While busy the icon is swapped for an inline spinner sized to match it; the
                // "Link account" text stays in both states.
                if (busy)
                {
                    __builder2.AddMarkupContent(124, "<span class=\"spinner\" style=\"width:15px;height:15px;border-width:2px;\"></span>");
                }
                else
                {
                    __builder2.OpenComponent<Icon>(125);
                    __builder2.AddComponentParameter(126, "Name", "cloud");
                    __builder2.AddComponentParameter(127, "Size", 16);
                    __builder2.CloseComponent();
                }
                __builder2.AddMarkupContent(128, "                        Link account\n                    ");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(129, "\n                ");
                __builder2.AddMarkupContent(130, "<span class=\"hint\">\n                    Use the same master password on every device. If the email already holds a different vault,\n                    sign in on a fresh device instead of linking this one.\n                </span>");
                __builder2.CloseElement();
                if (App.CanEditServerUrl)
                {
                    __builder2.OpenElement(131, "div");
                    __builder2.AddAttribute(132, "class", "field");
                    __builder2.AddMarkupContent(133, "<label for=\"server-url\">Server URL</label>\n                    ");
                    __builder2.OpenElement(134, "input");
                    __builder2.AddAttribute(135, "id", "server-url");
                    __builder2.AddAttribute(136, "class", "input mono");
                    __builder2.AddAttribute(137, "placeholder", "https://tenkapass.example/");
                    __builder2.AddAttribute(138, "spellcheck", "false");
                    __builder2.AddAttribute(139, "value", BindConverter.FormatValue(Settings.AccountServerUrl));
                    __builder2.AddAttribute(140, "onchange", EventCallback.Factory.CreateBinder(this, value => Settings.AccountServerUrl = value, Settings.AccountServerUrl));
                    __builder2.SetUpdatesAttributeName("value");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
            }
            // Sync controls sit under the divider and are rendered whether or not an account is
            // linked.
            __builder2.AddMarkupContent(141, "<div class=\"divider\"></div>\n\n        ");
            __builder2.OpenElement(142, "label");
            __builder2.AddAttribute(143, "class", "check-row");
            __builder2.OpenElement(144, "input");
            __builder2.AddAttribute(145, "type", "checkbox");
            // Checkbox state is written through "checked" rather than "value", which is why
            // SetUpdatesAttributeName below names "checked".
            __builder2.AddAttribute(146, "checked", BindConverter.FormatValue(Settings.AutoSync));
            __builder2.AddAttribute(147, "onchange", EventCallback.Factory.CreateBinder(this, value => Settings.AutoSync = value, Settings.AutoSync));
            __builder2.SetUpdatesAttributeName("checked");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(148, " Sync automatically after changes and every\n            ");
            __builder2.OpenElement(149, "input");
            __builder2.AddAttribute(150, "class", "input");
            __builder2.AddAttribute(151, "style", "width:74px;min-height:32px;padding:5px 8px;display:inline-block;");
            __builder2.AddAttribute(152, "type", "number");
            __builder2.AddAttribute(153, "min", "15");
            __builder2.AddAttribute(154, "max", "600");
            // The number is formatted and parsed with the invariant culture, so the field value
            // uses the same digits and separators on every locale. The min and max attributes
            // apply to the browser input; the binder assigns whatever number it parses.
            __builder2.AddAttribute(155, "value", BindConverter.FormatValue(Settings.SyncIntervalSeconds, CultureInfo.InvariantCulture));
            __builder2.AddAttribute(156, "onchange", EventCallback.Factory.CreateBinder(this, value => Settings.SyncIntervalSeconds = value, Settings.SyncIntervalSeconds, CultureInfo.InvariantCulture));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(157, "\n            seconds\n        ");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(158, "\n        ");
            __builder2.OpenElement(159, "label");
            __builder2.AddAttribute(160, "class", "check-row");
            __builder2.OpenElement(161, "input");
            __builder2.AddAttribute(162, "type", "checkbox");
            __builder2.AddAttribute(163, "checked", BindConverter.FormatValue(Settings.SyncOnStartup));
            __builder2.AddAttribute(164, "onchange", EventCallback.Factory.CreateBinder(this, value => Settings.SyncOnStartup = value, Settings.SyncOnStartup));
            __builder2.SetUpdatesAttributeName("checked");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(165, " Pull the latest vault after unlock\n        ");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(166, "\n\n        ");
            __builder2.OpenElement(167, "div");
            __builder2.AddAttribute(168, "class", "row");
            __builder2.OpenElement(169, "button");
            __builder2.AddAttribute(170, "type", "button");
            __builder2.AddAttribute(171, "class", "btn small");
            __builder2.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncNowAsync));
            __builder2.OpenComponent<Icon>(173);
            __builder2.AddComponentParameter(174, "Name", "refresh");
            __builder2.AddComponentParameter(175, "Size", 15);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(176, " Sync now\n            ");
            __builder2.CloseElement();
            // The last-synced hint appears only after at least one sync time is known. The time
            // goes through StrengthUi.FormatRelative.
            if (App.Sync.LastSyncedAt is not null)
            {
                __builder2.OpenElement(177, "span");
                __builder2.AddAttribute(178, "class", "hint");
                __builder2.AddContent(179, "Last synced ");
                __builder2.AddContent(180, StrengthUi.FormatRelative(App.Sync.LastSyncedAt));
                // The sync detail is appended only in the Error state. Example: State Error with
                // Detail "timeout" renders "Last synced <relative time> · timeout".
                __builder2.AddContent(181, (App.Sync.State == SyncState.Error ? " · " + App.Sync.Detail : ""));
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(182, "\n\n    ");
            __builder2.OpenElement(183, "div");
            __builder2.AddAttribute(184, "class", "section");
            __builder2.OpenElement(185, "div");
            __builder2.AddAttribute(186, "class", "section-head");
            __builder2.OpenComponent<Icon>(187);
            __builder2.AddComponentParameter(188, "Name", "user");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(189, "\n            ");
            __builder2.AddMarkupContent(190, "<h3>Plan</h3>\n            ");
            __builder2.OpenElement(191, "span");
            __builder2.AddAttribute(192, "class", "badge");
            __builder2.AddContent(193, App.Account.IsPaid ? "TenkaPass Plus" : "Free");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(194, "\n\n        ");
            __builder2.OpenElement(195, "div");
            __builder2.AddAttribute(196, "class", "row wrap");
            __builder2.OpenElement(197, "div");
            __builder2.AddAttribute(198, "class", "field grow");
            __builder2.AddMarkupContent(199, "<label>Passwords</label>\n                ");
            __builder2.OpenElement(200, "div");
            __builder2.AddAttribute(201, "class", "progress");
            __builder2.OpenElement(202, "span");
            // The bar's width comes straight from EntryUsagePercent, so it is always between 0 and
            // 100 percent, or 4 percent when there is no limit.
            __builder2.AddAttribute(203, "style", "width:" + EntryUsagePercent + "%;");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(204, "\n                ");
            __builder2.OpenElement(205, "span");
            __builder2.AddAttribute(206, "class", "hint");
            __builder2.AddContent(207, App.Account.EntryCount);
            __builder2.AddContent(208, " ");
            // Singular only for exactly one: 0 shows "0 passwords", 1 shows "1 password".
            __builder2.AddContent(209, App.Account.EntryCount == 1 ? "password" : "passwords");
            // A positive limit prints " of N". Zero or below prints " · unlimited", the same case
            // that fixes the bar at 4 percent.
            __builder2.AddContent(210, App.Account.Limits.MaxEntries > 0 ? $" of {App.Account.Limits.MaxEntries}" : " · unlimited");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(211, "\n            ");
            __builder2.OpenElement(212, "div");
            __builder2.AddAttribute(213, "class", "field grow");
            __builder2.AddMarkupContent(214, "<label>Encrypted vault size</label>\n                ");
            __builder2.OpenElement(215, "div");
            __builder2.AddAttribute(216, "class", "progress");
            __builder2.OpenElement(217, "span");
            __builder2.AddAttribute(218, "style", "width:" + EnvelopeUsagePercent + "%;");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(219, "\n                ");
            __builder2.OpenElement(220, "span");
            __builder2.AddAttribute(221, "class", "hint");
            __builder2.AddContent(222, EnvelopeKb);
            // The limit in KB uses integer division. Example: 512,000 bytes shows " of 500 KB";
            // 1,000 bytes shows " of 0 KB".
            __builder2.AddContent(223, App.Account.Limits.MaxEnvelopeBytes > 0 ? $" of {App.Account.Limits.MaxEnvelopeBytes / 1024} KB" : " · unlimited");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(224, "\n\n        ");
            __builder2.OpenElement(225, "div");
            __builder2.AddAttribute(226, "class", "row");
            __builder2.OpenElement(227, "a");
            __builder2.AddAttribute(228, "class", "btn");
            // Opens the plan URL in a new tab. rel="noopener" keeps the opened page from getting a
            // reference back to this window.
            __builder2.AddAttribute(229, "href", App.Account.PlanUrl);
            __builder2.AddAttribute(230, "target", "_blank");
            __builder2.AddAttribute(231, "rel", "noopener");
            __builder2.OpenComponent<Icon>(232);
            __builder2.AddComponentParameter(233, "Name", "user");
            __builder2.AddComponentParameter(234, "Size", 16);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(235, " Compare plans\n            ");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(236, "\n            ");
            __builder2.OpenElement(237, "span");
            __builder2.AddAttribute(238, "class", "hint");
            // The hint text is fixed per IsPaid value; it does not read Limits, so the numbers
            // shown beside the bars come from the account and these come from the literal.
            __builder2.AddContent(239, App.Account.IsPaid
                        ? "Plus: unlimited passwords and vault size."
                        : "Free: 100 passwords and 500 KB. Plus removes both limits.");
            __builder2.CloseElement();
            __builder2.CloseElement();
            // Billing controls need a linked account. Paid accounts get the status chips and
            // billing buttons; free accounts get the checkout buttons.
            if (App.Account.HasAccount)
            {
                __builder2.AddMarkupContent(240, "<div class=\"divider\"></div>");
                if (App.Account.IsPaid)
                {
                    __builder2.OpenElement(241, "div");
                    __builder2.AddAttribute(242, "class", "row wrap");
                    __builder2.OpenElement(243, "span");
                    __builder2.AddAttribute(244, "class", "chip good");
                    __builder2.OpenComponent<Icon>(245);
                    __builder2.AddComponentParameter(246, "Name", "check");
                    __builder2.AddComponentParameter(247, "Size", 13);
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(248, "\n                        Plus · ");
                    // Only the exact string "year" reads as yearly; any other value, including
                    // null, shows "billed monthly".
                    __builder2.AddContent(249, App.Account.SubscriptionInterval == "year" ? "billed yearly" : "billed monthly");
                    __builder2.CloseElement();
                    // The pattern match binds ends only when SubscriptionEndsAt has a value, so
                    // the renewal chip is left out when there is no end date.
                    if (App.Account.SubscriptionEndsAt is { } ends)
                    {
                        __builder2.OpenElement(250, "span");
                        __builder2.AddAttribute(251, "class", "chip");
                        __builder2.OpenComponent<Icon>(252);
                        __builder2.AddComponentParameter(253, "Name", "refresh");
                        __builder2.AddComponentParameter(254, "Size", 13);
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(255, "\n                            Renews ");
                        // Converted to local time before formatting, so the date shown follows the
                        // device's time zone.
                        __builder2.AddContent(256, ends.ToLocalTime().ToString("yyyy-MM-dd"));
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(257, "\n                ");
                    __builder2.OpenElement(258, "div");
                    __builder2.AddAttribute(259, "class", "row wrap");
                    __builder2.OpenElement(260, "button");
                    __builder2.AddAttribute(261, "type", "button");
                    __builder2.AddAttribute(262, "class", "btn small");
                    __builder2.AddAttribute(263, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ManageBillingAsync));
                    // Both billing buttons are disabled while busy, because ManageBillingAsync and
                    // RefreshPlanAsync share the flag.
                    __builder2.AddAttribute(264, "disabled", busy);
                    __builder2.OpenComponent<Icon>(265);
                    __builder2.AddComponentParameter(266, "Name", "user");
                    __builder2.AddComponentParameter(267, "Size", 15);
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(268, " Manage billing\n                    ");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(269, "\n                    ");
                    __builder2.OpenElement(270, "button");
                    __builder2.AddAttribute(271, "type", "button");
                    __builder2.AddAttribute(272, "class", "btn small ghost");
                    __builder2.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshPlanAsync));
                    __builder2.AddAttribute(274, "disabled", busy);
                    __builder2.OpenComponent<Icon>(275);
                    __builder2.AddComponentParameter(276, "Name", "refresh");
                    __builder2.AddComponentParameter(277, "Size", 15);
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(278, " Refresh plan\n                    ");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(279, "\n                    ");
                    __builder2.AddMarkupContent(280, "<span class=\"hint\">Cancel or update the card in the Stripe portal.</span>");
                    __builder2.CloseElement();
                }
                else
                {
                    __builder2.AddMarkupContent(281, "<p class=\"hint\">\n                    Plus removes the password and vault-size limits. Cancel any time from the billing portal.\n                </p>\n                ");
                    __builder2.OpenElement(282, "div");
                    __builder2.AddAttribute(283, "class", "row wrap");
                    __builder2.OpenElement(284, "button");
                    __builder2.AddAttribute(285, "type", "button");
                    __builder2.AddAttribute(286, "class", "btn primary");
                    // Each checkout button wraps CheckoutAsync in a lambda so it can pass its
                    // fixed interval string; the button's label and badge are display text only.
                    __builder2.AddAttribute(287, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CheckoutAsync("month")));
                    // Checkout also requires a signed-in session; the hint below explains this
                    // when IsSignedIn is false.
                    __builder2.AddAttribute(288, "disabled", busy || !App.IsSignedIn);
                    __builder2.OpenComponent<Icon>(289);
                    __builder2.AddComponentParameter(290, "Name", "user");
                    __builder2.AddComponentParameter(291, "Size", 16);
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(292, " Plus · $1 / month\n                    ");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(293, "\n                    ");
                    __builder2.OpenElement(294, "button");
                    __builder2.AddAttribute(295, "type", "button");
                    __builder2.AddAttribute(296, "class", "btn");
                    __builder2.AddAttribute(297, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CheckoutAsync("year")));
                    __builder2.AddAttribute(298, "disabled", busy || !App.IsSignedIn);
                    __builder2.OpenComponent<Icon>(299);
                    __builder2.AddComponentParameter(300, "Name", "user");
                    __builder2.AddComponentParameter(301, "Size", 16);
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(302, " Plus · $8 / year\n                        ");
                    __builder2.AddMarkupContent(303, "<span class=\"badge\">save 33%</span>");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    if (!App.IsSignedIn)
                    {
                        __builder2.AddMarkupContent(304, "<span class=\"hint\">Unlock and reconnect the account before upgrading.</span>");
                    }

                    __builder2.OpenElement(305, "div");
                    __builder2.AddAttribute(306, "class", "row");
                    __builder2.OpenElement(307, "button");
                    __builder2.AddAttribute(308, "type", "button");
                    __builder2.AddAttribute(309, "class", "btn small ghost");
                    // Refresh stays available to free users who are signed out, since
                    // RefreshPlanAsync has no sign-in condition here.
                    __builder2.AddAttribute(310, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshPlanAsync));
                    __builder2.AddAttribute(311, "disabled", busy);
                    __builder2.OpenComponent<Icon>(312);
                    __builder2.AddComponentParameter(313, "Name", "refresh");
                    __builder2.AddComponentParameter(314, "Size", 15);
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(315, " Already paid? Refresh plan\n                    ");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(316, "\n\n    ");
            __builder2.OpenElement(317, "div");
            __builder2.AddAttribute(318, "class", "section");
            __builder2.OpenElement(319, "div");
            __builder2.AddAttribute(320, "class", "section-head");
            __builder2.OpenComponent<Icon>(321);
            __builder2.AddComponentParameter(322, "Name", "shield");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(323, "\n            ");
            __builder2.AddMarkupContent(324, "<h3>Security</h3>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(325, "\n\n        ");
            __builder2.OpenElement(326, "div");
            __builder2.AddAttribute(327, "class", "row wrap");
            __builder2.OpenElement(328, "div");
            __builder2.AddAttribute(329, "class", "field grow");
            // Per the label, 0 turns auto-lock off; the input allows 0 to 240. Like the sync
            // interval, the value is parsed with the invariant culture.
            __builder2.AddMarkupContent(330, "<label for=\"auto-lock\">Auto-lock after (minutes, 0 = never)</label>\n                ");
            __builder2.OpenElement(331, "input");
            __builder2.AddAttribute(332, "id", "auto-lock");
            __builder2.AddAttribute(333, "class", "input");
            __builder2.AddAttribute(334, "type", "number");
            __builder2.AddAttribute(335, "min", "0");
            __builder2.AddAttribute(336, "max", "240");
            __builder2.AddAttribute(337, "value", BindConverter.FormatValue(Settings.AutoLockMinutes, CultureInfo.InvariantCulture));
            // Writes straight into Settings.AutoLockMinutes; the value is persisted only when Save
            // or Sync now saves the settings.
            __builder2.AddAttribute(338, "onchange", EventCallback.Factory.CreateBinder(this, value => Settings.AutoLockMinutes = value, Settings.AutoLockMinutes, CultureInfo.InvariantCulture));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(339, "\n            ");
            __builder2.OpenElement(340, "div");
            __builder2.AddAttribute(341, "class", "field grow");
            __builder2.AddMarkupContent(342, "<label for=\"clipboard-clear\">Clear copied secrets after (seconds)</label>\n                ");
            __builder2.OpenElement(343, "input");
            __builder2.AddAttribute(344, "id", "clipboard-clear");
            __builder2.AddAttribute(345, "class", "input");
            __builder2.AddAttribute(346, "type", "number");
            __builder2.AddAttribute(347, "min", "0");
            __builder2.AddAttribute(348, "max", "300");
            __builder2.AddAttribute(349, "value", BindConverter.FormatValue(Settings.ClipboardClearSeconds, CultureInfo.InvariantCulture));
            // Clipboard delay in seconds, 0 to 300 in the input, bound the same way as the
            // auto-lock field.
            __builder2.AddAttribute(350, "onchange", EventCallback.Factory.CreateBinder(this, value => Settings.ClipboardClearSeconds = value, Settings.ClipboardClearSeconds, CultureInfo.InvariantCulture));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(351, "\n\n        ");
            __builder2.OpenElement(352, "div");
            __builder2.AddAttribute(353, "class", "row");
            __builder2.OpenElement(354, "button");
            __builder2.AddAttribute(355, "type", "button");
            __builder2.AddAttribute(356, "class", "btn");
            // Hands off to App.OpenChangePassword; this panel does none of the password work
            // itself.
            __builder2.AddAttribute(357, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, App.OpenChangePassword));
            __builder2.OpenComponent<Icon>(358);
            __builder2.AddComponentParameter(359, "Name", "key");
            __builder2.AddComponentParameter(360, "Size", 16);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(361, " Change master password\n            ");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(362, "\n            ");
            __builder2.AddMarkupContent(363, "<span class=\"hint\">Rotates the salt and keys, then updates the server verifier and encrypted vault.</span>");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(364, "\n\n    ");
            __builder2.OpenElement(365, "div");
            __builder2.AddAttribute(366, "class", "section");
            __builder2.OpenElement(367, "div");
            __builder2.AddAttribute(368, "class", "section-head");
            __builder2.OpenComponent<Icon>(369);
            __builder2.AddComponentParameter(370, "Name", "download");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(371, "\n            ");
            __builder2.AddMarkupContent(372, "<h3>Backup</h3>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(373, "\n        ");
            __builder2.AddMarkupContent(374, "<p class=\"hint\">\n            Exports the encrypted envelope. Anyone with the file still needs the master password. Local rolling\n            backups are kept before merges and password changes.\n        </p>\n        ");
            __builder2.OpenElement(375, "div");
            __builder2.AddAttribute(376, "class", "row");
            __builder2.OpenElement(377, "button");
            __builder2.AddAttribute(378, "type", "button");
            __builder2.AddAttribute(379, "class", "btn");
            __builder2.AddAttribute(380, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
            __builder2.OpenComponent<Icon>(381);
            __builder2.AddComponentParameter(382, "Name", "download");
            __builder2.AddComponentParameter(383, "Size", 16);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(384, " Export encrypted backup\n            ");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(385, "\n            ");
            __builder2.OpenElement(386, "button");
            __builder2.AddAttribute(387, "type", "button");
            __builder2.AddAttribute(388, "class", "btn ghost");
            // Import calls App.PickImportFileAsync directly with no try block, so unlike export,
            // its errors do not reach this panel's banner.
            __builder2.AddAttribute(389, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, App.PickImportFileAsync));
            __builder2.OpenComponent<Icon>(390);
            __builder2.AddComponentParameter(391, "Name", "upload");
            __builder2.AddComponentParameter(392, "Size", 16);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(393, " Import\n            ");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(394, "\n\n    ");
            __builder2.OpenElement(395, "div");
            __builder2.AddAttribute(396, "class", "section");
            __builder2.OpenElement(397, "div");
            __builder2.AddAttribute(398, "class", "section-head");
            __builder2.OpenComponent<Icon>(399);
            __builder2.AddComponentParameter(400, "Name", "user");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(401, "\n            ");
            __builder2.AddMarkupContent(402, "<h3>This device</h3>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(403, "\n        ");
            __builder2.OpenElement(404, "div");
            __builder2.AddAttribute(405, "class", "row wrap");
            __builder2.OpenElement(406, "div");
            __builder2.AddAttribute(407, "class", "field grow");
            __builder2.AddMarkupContent(408, "<label for=\"device-name\">Device name</label>\n                ");
            __builder2.OpenElement(409, "input");
            __builder2.AddAttribute(410, "id", "device-name");
            __builder2.AddAttribute(411, "class", "input");
            __builder2.AddAttribute(412, "maxlength", "80");
            __builder2.AddAttribute(413, "value", BindConverter.FormatValue(Settings.DeviceName));
            // Device name is bound on change and limited to 80 characters by the input; Platform
            // below is read-only and comes from App.PlatformName.
            __builder2.AddAttribute(414, "onchange", EventCallback.Factory.CreateBinder(this, value => Settings.DeviceName = value, Settings.DeviceName));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(415, "\n            ");
            __builder2.OpenElement(416, "div");
            __builder2.AddAttribute(417, "class", "field grow");
            __builder2.AddMarkupContent(418, "<label>Platform</label>\n                ");
            __builder2.OpenElement(419, "input");
            __builder2.AddAttribute(420, "class", "input");
            __builder2.AddAttribute(421, "value", App.PlatformName);
            __builder2.AddAttribute(422, "readonly", true);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(423, "\n        ");
            __builder2.OpenElement(424, "span");
            __builder2.AddAttribute(425, "class", "hint");
            __builder2.AddContent(426, "Vault id ");
            // The null-conditional reads render empty text when there is no envelope. The KDF line
            // assumes Kdf is set whenever an envelope exists.
            __builder2.AddContent(427, App.Vault.Envelope?.VaultId);
            __builder2.AddMarkupContent(428, " · format v");
            __builder2.AddContent(429, App.Vault.Envelope?.Version);
            __builder2.AddMarkupContent(430, " · ");
            __builder2.AddContent(431, App.Vault.Envelope?.Kdf.Algorithm);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(432, "\n\n    ");
            __builder2.OpenElement(433, "div");
            __builder2.AddAttribute(434, "class", "section");
            // The danger section differs from the others only by its inline border color and
            // heading color.
            __builder2.AddAttribute(435, "style", "border-color:rgba(255,112,134,.28);");
            __builder2.OpenElement(436, "div");
            __builder2.AddAttribute(437, "class", "section-head");
            __builder2.OpenComponent<Icon>(438);
            __builder2.AddComponentParameter(439, "Name", "trash");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(440, "\n            ");
            __builder2.AddMarkupContent(441, "<h3 style=\"color:var(--danger);\">Danger zone</h3>");
            __builder2.CloseElement();
            // With a linked account the action deletes the account and server copy; without one it
            // only wipes the local vault. Only the account deletion needs an unlocked vault.
            if (App.Account.HasAccount)
            {
                __builder2.AddMarkupContent(442, "<p class=\"hint\">\n                Deleting the account removes the encrypted vault and the account record from the server, then wipes\n                this device. This cannot be undone and there is no password recovery.\n            </p>\n            ");
                __builder2.OpenElement(443, "div");
                __builder2.OpenElement(444, "button");
                __builder2.AddAttribute(445, "type", "button");
                __builder2.AddAttribute(446, "class", "btn danger");
                __builder2.AddAttribute(447, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAccountRequested));
                __builder2.AddAttribute(448, "disabled", !App.Vault.IsUnlocked);
                __builder2.OpenComponent<Icon>(449);
                __builder2.AddComponentParameter(450, "Name", "trash");
                __builder2.AddComponentParameter(451, "Size", 16);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(452, " Delete account and vault\n                ");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            else
            {
                __builder2.AddMarkupContent(453, "<p class=\"hint\">\n                Deletes the imported vault and settings from this device. There is no cloud copy to restore from.\n            </p>\n            ");
                __builder2.OpenElement(454, "div");
                __builder2.OpenElement(455, "button");
                __builder2.AddAttribute(456, "type", "button");
                __builder2.AddAttribute(457, "class", "btn danger");
                __builder2.AddAttribute(458, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, WipeRequested));
                __builder2.OpenComponent<Icon>(459);
                __builder2.AddComponentParameter(460, "Name", "trash");
                __builder2.AddComponentParameter(461, "Size", 16);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(462, " Delete local vault\n                ");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(463, "\n\n    ");
            __builder2.OpenElement(464, "div");
            __builder2.AddAttribute(465, "class", "editor-actions");
            __builder2.AddMarkupContent(466, "<div class=\"spacer\"></div>\n        ");
            __builder2.OpenElement(467, "button");
            __builder2.AddAttribute(468, "type", "button");
            __builder2.AddAttribute(469, "class", "btn ghost");
            // Cancel only closes the panel. Anything already assigned into Settings by the binders
            // is not persisted unless it is saved later.
            __builder2.AddAttribute(470, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, App.CloseSettings));
            __builder2.AddContent(471, "Cancel");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(472, "\n        ");
            __builder2.OpenElement(473, "button");
            __builder2.AddAttribute(474, "type", "button");
            __builder2.AddAttribute(475, "class", "btn primary");
            // Save runs SaveAsync, which persists the settings and may start a sync when the
            // account email or server URL changed.
            __builder2.AddAttribute(476, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            __builder2.OpenComponent<Icon>(477);
            __builder2.AddComponentParameter(478, "Name", "check");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(479, " Save settings\n        ");
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        // Closes the Modal opened at the start; all content above was passed in as its
        // ChildContent fragment.
        __builder.CloseComponent();
    }
}
