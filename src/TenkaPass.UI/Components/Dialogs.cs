/*
 * Builds two Blazor dialogs as hand-written render trees. Modal is a general frame: a backdrop, a
 * box whose class includes Width, a head with the title, an optional subtitle and a close button,
 * and a body holding the caller's content. The close button only raises OnClose, so the parent
 * decides whether the dialog goes away. ConfirmDialog takes its question and button label from the
 * shared app state and passes Cancel and the confirm button to that state's CancelConfirm and
 * AcceptConfirmAsync. It renders only while ConfirmText is set.
 */
namespace TenkaPass.UI.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TenkaPass.UI.Services;

/// <summary>A dialog over a backdrop, with a head (title, subtitle, close button) and the content.</summary>
public class Modal : ComponentBase
{
    [Parameter]
    public string? Title { get; set; }

    [Parameter]
    public string? Subtitle { get; set; }

    /// <summary>"narrow", "wide" or nothing for the default width.</summary>
    [Parameter]
    public string? Width { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.OpenElement(2, "div");
        // A null Width gives "modal " and the default width, while "narrow" gives "modal narrow".
        builder.AddAttribute(3, "class", "modal " + Width);
        builder.AddAttribute(4, "role", "dialog");
        builder.AddAttribute(5, "aria-modal", "true");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-head");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "grow");
        builder.OpenElement(10, "h2");
        builder.AddContent(11, Title);
        builder.CloseElement();
        // Sequence numbers must stay fixed per source position for Blazor's diffing. The subtitle
        // frames use 12–14 only when they are present, and the button keeps 15 either way, so
        // showing or hiding the subtitle does not upset the frames after it.
        if (!string.IsNullOrEmpty(Subtitle))
        {
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "class", "sub");
            builder.AddContent(14, Subtitle);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "btn icon");
        builder.AddAttribute(18, "aria-label", "Close");
        // Because this component is the receiver, it renders again after the click is handled. If
        // no OnClose handler was bound, InvokeAsync completes and does nothing.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        builder.OpenComponent<Icon>(20);
        builder.AddComponentParameter(21, "Name", "close");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "modal-body");
        builder.AddContent(24, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>Asks the question in <see cref="AppState.ConfirmText" />; renders nothing while there is none.</summary>
public class ConfirmDialog : AppComponentBase
{
    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The method returns without emitting any frame, so no backdrop or box stays in the page
        // while there is no question.
        if (App.ConfirmText is null)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop confirm");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal narrow");
        // alertdialog marks this as a dialog that needs an answer before the user goes on.
        builder.AddAttribute(4, "role", "alertdialog");
        builder.AddAttribute(5, "aria-modal", "true");
        builder.OpenElement(6, "p");
        builder.AddContent(7, App.ConfirmText);
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "editor-actions");
        builder.AddMarkupContent(10, "<div class=\"spacer\"></div>");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "btn ghost");
        // Created with this component as receiver, so it renders again once the handler ends. If
        // the handler clears ConfirmText, the dialog is gone on that render.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, App.CancelConfirm));
        builder.AddContent(15, "Cancel");
        builder.CloseElement();
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "btn danger");
        // The async accept handler is awaited before the re-render, so a ConfirmText cleared
        // during it takes effect at once.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, App.AcceptConfirmAsync));
        // The danger button shows ConfirmLabel rather than fixed text, so each question can name
        // its own action.
        builder.AddContent(20, App.ConfirmLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
