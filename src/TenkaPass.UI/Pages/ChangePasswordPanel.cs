/*
 * Shows a modal form for changing the master password and hands the three entered values to
 * App.ChangeMasterPasswordAsync. The form posts to SubmitAsync, which holds the busy flag while
 * the call runs and stores any error message it returns. A returned error is shown above the form
 * and the inputs are kept. When no error comes back, all three inputs are cleared. A strength
 * meter under the new-password field is recomputed on every render from that field's text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TenkaPass.UI.Components;
using TenkaPass.UI.Services;

namespace TenkaPass.UI.Pages;

public class ChangePasswordPanel : AppComponentBase
{
    /// <summary>
    /// Text of the three inputs, kept in sync by their binders; never null, because each binder
    /// turns a null value into an empty string.
    /// </summary>
    private string current = "";
    private string next = "";
    private string confirm = "";
    /// <summary>
    /// Shared reveal flag: one toggle switches the type of all three inputs between text and
    /// password.
    /// </summary>
    private bool show;
    /// <summary>
    /// True only while SubmitAsync awaits the change call; it disables the submit button so the
    /// same values are not sent twice.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Message from the last failed attempt; null hides the error box.
    /// </summary>
    private string? error;

    /// <summary>
    /// The literal sequence numbers let the renderer match elements between renders, so each one
    /// must stay unique and fixed rather than be computed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Modal>(0);
        __builder.AddAttribute(1, "Title", "Change master password");
        __builder.AddAttribute(2, "Subtitle", "Rotates the salt and encryption keys, then re-encrypts the whole vault.");
        // Passing this as the receiver makes the panel re-render after the close handler runs.
        __builder.AddAttribute(3, "OnClose", EventCallback.Factory.Create(this, App.CloseChangePassword));
        __builder.AddAttribute(4, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(5, "div");
            __builder2.AddAttribute(6, "class", "warn-box");
            __builder2.OpenComponent<Icon>(7);
            __builder2.AddAttribute(8, "Name", "alert");
            __builder2.AddAttribute(9, "Size", 17);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(10, "\n        ");
            __builder2.AddMarkupContent(11, "<span>After this, your other devices need the new password. They will download the re-encrypted vault on their next sync.</span>");
            __builder2.CloseElement();
            if (error is not null)
            {
                __builder2.OpenElement(12, "div");
                __builder2.AddAttribute(13, "class", "error");
                __builder2.OpenComponent<Icon>(14);
                __builder2.AddAttribute(15, "Name", "alert");
                __builder2.AddAttribute(16, "Size", 17);
                __builder2.CloseComponent();
                __builder2.OpenElement(17, "span");
                __builder2.AddContent(18, error);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.OpenElement(19, "form");
            // Submission goes through this callback; because this panel is the receiver, it
            // re-renders once SubmitAsync finishes and shows the new busy and error state.
            __builder2.AddAttribute(20, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitAsync));
            // Stops the browser's own form post, so only SubmitAsync handles the submit.
            __builder2.AddEventPreventDefaultAttribute(21, "onsubmit", true);
            __builder2.AddAttribute(22, "class", "col");
            __builder2.OpenElement(23, "div");
            __builder2.AddAttribute(24, "class", "field");
            __builder2.AddMarkupContent(25, "<label for=\"current-password\">Current master password</label>\n            ");
            __builder2.OpenElement(26, "div");
            __builder2.AddAttribute(27, "class", "input-wrap");
            __builder2.OpenElement(28, "input");
            __builder2.AddAttribute(29, "id", "current-password");
            __builder2.AddAttribute(30, "class", "input");
            // Only the current-password field has the reveal button beside it, but the flag it
            // toggles applies to every input.
            __builder2.AddAttribute(31, "type", show ? "text" : "password");
            __builder2.AddAttribute(32, "autocomplete", "current-password");
            __builder2.AddAttribute(33, "maxlength", "256");
            __builder2.AddAttribute(34, "value", BindConverter.FormatValue(current));
            // Bound on change, so current updates when the field is committed rather than on each
            // keystroke.
            __builder2.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder<string?>(this, value => current = value ?? "", current));
            // Marks value as the attribute this binder keeps in sync with the field.
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(36, "\n                ");
            __builder2.OpenElement(37, "button");
            // Set to type button so a click only toggles visibility and does not submit the form.
            __builder2.AddAttribute(38, "type", "button");
            __builder2.AddAttribute(39, "class", "btn icon inline-action");
            __builder2.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => show = !show));
            __builder2.AddAttribute(41, "aria-label", "Show passwords");
            __builder2.OpenComponent<Icon>(42);
            __builder2.AddAttribute(43, "Name", show ? "eye-off" : "eye");
            __builder2.AddAttribute(44, "Size", 16);
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(45, "\n\n        ");
            __builder2.OpenElement(46, "div");
            __builder2.AddAttribute(47, "class", "field");
            __builder2.AddMarkupContent(48, "<label for=\"next-password\">New master password</label>\n            ");
            __builder2.OpenElement(49, "input");
            __builder2.AddAttribute(50, "id", "next-password");
            __builder2.AddAttribute(51, "class", "input");
            __builder2.AddAttribute(52, "type", show ? "text" : "password");
            __builder2.AddAttribute(53, "autocomplete", "new-password");
            __builder2.AddAttribute(54, "maxlength", "256");
            __builder2.AddAttribute(55, "value", BindConverter.FormatValue(next));
            // Bound on input rather than change, so next, and with it the strength meter, update
            // on every keystroke.
            __builder2.AddAttribute(56, "oninput", EventCallback.Factory.CreateBinder<string?>(this, value => next = value ?? "", next));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(57, "\n            ");
            __builder2.OpenElement(58, "div");
            __builder2.AddAttribute(59, "class", "strength");
            __builder2.OpenElement(60, "div");
            __builder2.AddAttribute(61, "class", "strength-bar");
            __builder2.OpenElement(62, "span");
            // Bar width is the percent from strength, so 40 gives "width:40%", coloured with the
            // colour returned for the same password.
            __builder2.AddAttribute(63, "style", "width:" + strength.Percent + "%; background:" + strength.Color + ";");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(64, "\n                ");
            __builder2.OpenElement(65, "div");
            __builder2.AddAttribute(66, "class", "strength-meta");
            __builder2.OpenElement(67, "span");
            __builder2.AddContent(68, strength.Label);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(69, "<span>at least 10 characters</span>");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(70, "\n\n        ");
            __builder2.OpenElement(71, "div");
            __builder2.AddAttribute(72, "class", "field");
            __builder2.AddMarkupContent(73, "<label for=\"confirm-password\">Confirm new password</label>\n            ");
            __builder2.OpenElement(74, "input");
            __builder2.AddAttribute(75, "id", "confirm-password");
            __builder2.AddAttribute(76, "class", "input");
            __builder2.AddAttribute(77, "type", show ? "text" : "password");
            __builder2.AddAttribute(78, "autocomplete", "new-password");
            __builder2.AddAttribute(79, "maxlength", "256");
            __builder2.AddAttribute(80, "value", BindConverter.FormatValue(confirm));
            __builder2.AddAttribute(81, "onchange", EventCallback.Factory.CreateBinder<string?>(this, value => confirm = value ?? "", confirm));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(82, "\n\n        ");
            __builder2.OpenElement(83, "div");
            __builder2.AddAttribute(84, "class", "editor-actions");
            __builder2.AddMarkupContent(85, "<div class=\"spacer\"></div>\n            ");
            __builder2.OpenElement(86, "button");
            // Type button keeps Cancel from triggering the form's submit.
            __builder2.AddAttribute(87, "type", "button");
            __builder2.AddAttribute(88, "class", "btn ghost");
            __builder2.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, App.CloseChangePassword));
            __builder2.AddContent(90, "Cancel");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(91, "\n            ");
            __builder2.OpenElement(92, "button");
            __builder2.AddAttribute(93, "type", "submit");
            __builder2.AddAttribute(94, "class", "btn primary");
            // A false value leaves the attribute out, so the button is enabled except while busy.
            __builder2.AddAttribute(95, "disabled", busy);
            __builder2.OpenComponent<Icon>(96);
            __builder2.AddAttribute(97, "Name", "key");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(98, " Change password\n            ");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Re-evaluated each time it is read; the render reads it three times, so each render calls
    /// Evaluate three times with the same text.
    /// </summary>
    private (int Percent, string Label, string Color) strength => StrengthUi.Evaluate(next);

    /// <summary>
    /// Sets the state for the duration of the change call, records its result and always clears
    /// busy afterwards.
    /// </summary>
    private async Task SubmitAsync()
    {
        busy = true;
        // Clears the old message so a stale error is not kept once the new result comes in.
        error = null;
        try
        {
            // The call reports failure by returning a message and success by returning null; an
            // exception is not caught here and passes on to the event callback.
            error = await App.ChangeMasterPasswordAsync(current, next, confirm);
            if (error is null)
            {
                // Chained assignment empties all three fields after a successful change; on
                // failure they are left as typed so the user can correct them.
                current = next = confirm = "";
            }
        }
        finally
        {
            // Runs even if the call throws, so the submit button never stays disabled.
            busy = false;
        }
    }
}
