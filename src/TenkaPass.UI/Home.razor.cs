/*
 * Chooses which screen to show from the shared app state and layers the toast, confirm, import and
 * busy overlays over it. During initialization the component subscribes to the state's change
 * event and then awaits the state's own initialization. Every change event schedules a re-render,
 * and disposal removes the subscription. Screens are picked in priority order: the boot spinner
 * until the state is ready, then the fatal error panel, then onboarding when no vault exists, then
 * the unlock screen, then the workspace.
 */
namespace TenkaPass.UI;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TenkaPass.UI.Components;
using TenkaPass.UI.Pages;
using TenkaPass.UI.Services;

/// <summary>
/// The single page: shows onboarding, the lock screen, the unlocked workspace, or a boot/error state
/// depending on <see cref="AppState" />. It also reports clicks and key presses as user activity.
/// </summary>
public class Home : ComponentBase, IDisposable
{
    [Inject]
    private AppState App { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before awaiting InitializeAsync means change notifications raised while
        // initialization runs already trigger a re-render.
        App.Changed += OnAppChanged;
        await App.InitializeAsync();
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "TenkaPass — encrypted password manager")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "app-root");
        // The handlers sit on the root wrapper, so clicks and key presses bubbling up from any
        // child screen reach OnActivity. The toast, dialog and overlay elements are rendered
        // outside this wrapper and do not report activity.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnActivity));
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnActivity));

        // The branch order matters: FatalError is consulted only once the state is ready, and the
        // vault's existence and lock state only when there is no fatal error.
        if (!App.Ready)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "boot");
            RenderBrand(builder, 12);
            builder.AddMarkupContent(13, "\n<div class=\"spinner\"></div>\n<span>Opening the vault…</span>");
            builder.CloseElement();
        }
        else if (App.FatalError != null)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "fatal");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "auth-card");
            RenderBrand(builder, 24);

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "error");
            RenderIcon(builder, 27, "alert", 17);
            builder.AddContent(28, " ");
            builder.OpenElement(29, "span");
            builder.AddContent(30, App.FatalError);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(31,
                "\n<p class=\"hint\">The local vault file could not be read. You can retry by reloading, restore an encrypted backup, "
                + "or delete the local copy and start over (cloud data is not touched).</p>\n");

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "row wrap");
            // The recovery actions stay reachable although the vault could not be read. Import
            // calls App.PickImportFileAsync directly, while delete goes through WipeRequested's
            // confirmation.
            RenderButton(builder, 34, "btn", "upload", " Import backup\n",
                EventCallback.Factory.Create<MouseEventArgs>(this, App.PickImportFileAsync));
            builder.AddContent(35, " ");
            RenderButton(builder, 36, "btn danger", "trash", " Delete local vault\n",
                EventCallback.Factory.Create<MouseEventArgs>(this, WipeRequested));
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!App.Vault.HasVault)
        {
            builder.OpenComponent<Onboarding>(40);
            builder.CloseComponent();
        }
        else if (!App.Vault.IsUnlocked)
        {
            builder.OpenComponent<UnlockScreen>(41);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<Workspace>(42);
            builder.CloseComponent();
        }

        builder.CloseElement();

        // These overlays are siblings of the screen wrapper, so they render in every state,
        // including boot and fatal error.
        builder.OpenComponent<ToastHost>(50);
        builder.CloseComponent();
        builder.OpenComponent<ConfirmDialog>(51);
        builder.CloseComponent();

        if (App.ShowImport)
        {
            builder.OpenComponent<ImportPanel>(52);
            builder.CloseComponent();
        }

        // The busy overlay is rendered last, after everything else in document order; a null
        // BusyText falls back to "Working…".
        if (App.Busy)
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "busy-overlay");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "busy-box");
            builder.AddMarkupContent(64, "<div class=\"spinner\"></div>\n");
            builder.OpenElement(65, "span");
            builder.AddContent(66, App.BusyText ?? "Working…");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Each helper opens a region at the caller's sequence number, which gives its own 0-based
    /// numbers a separate space so they never collide with the caller's. For example, RenderIcon is
    /// opened at 27 inside the fatal panel and at 4 inside the brand.
    /// </summary>
    private static void RenderBrand(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brand");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "logo");
        RenderIcon(builder, 4, "lock", 21);
        builder.CloseElement();
        builder.AddMarkupContent(5, " <span>TenkaPass</span>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int? size = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        // When no size is given the parameter is not set, so Icon keeps its default of 18 px, as
        // happens for the button icons.
        if (size.HasValue)
        {
            builder.AddComponentParameter(2, "Size", size.Value);
        }

        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderButton(RenderTreeBuilder builder, int sequence, string cssClass, string icon, string text, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "onclick", onClick);
        RenderIcon(builder, 4, icon);
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Changed may fire outside the renderer's context, so InvokeAsync dispatches StateHasChanged
    /// onto it. The returned task is discarded so the handler can stay synchronous.
    /// </summary>
    private void OnAppChanged() => _ = InvokeAsync(StateHasChanged);

    private void OnActivity() => App.Poke();

    private void WipeRequested()
    {
        App.AskConfirm(
            "Delete the local vault file and settings on this device? Your cloud copy and exports are untouched.",
            async () =>
            {
                // The callback awaits the wipe before posting the info toast, so the toast follows
                // a completed deletion.
                await App.WipeVaultAsync();
                App.Notify("Local vault deleted. You can create or import a new one.", ToastKind.Info);
            },
            "Delete local vault");
    }

    /// <inheritdoc />
    public void Dispose() => App.Changed -= OnAppChanged;
}
