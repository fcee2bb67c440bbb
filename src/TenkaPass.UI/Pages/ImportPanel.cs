/*
 * Renders the modal that replaces the local vault with an encrypted backup file. The chosen file
 * name and the typed master password live on App, set through App.PickImportFileAsync and the
 * password binder. Only the busy flag and the error text belong to this component. Submitting the
 * form runs SubmitAsync, which awaits App.ImportAsync, disables the submit button while it runs
 * and, on failure, shows App.ImportError above the form.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TenkaPass.UI.Components;
using TenkaPass.UI.Services;

namespace TenkaPass.UI.Pages;

public class ImportPanel : AppComponentBase
{
    /// <summary>
    /// True only while SubmitAsync awaits the import; it drives the disabled state of the submit
    /// button so a second submit cannot start during the await.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Null hides the error block; it is cleared at the start of each submit and set only after a
    /// failed import.
    /// </summary>
    private string? error;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Modal>(0);
        __builder.AddComponentParameter(1, "Title", "Import an encrypted vault");
        __builder.AddComponentParameter(2, "Subtitle", "This replaces the local vault on this device with the backup.");
        __builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, App.CloseImport));
        __builder.AddAttribute(4, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(5, "div");
            __builder2.AddAttribute(6, "class", "warn-box");
            __builder2.OpenComponent<Icon>(7);
            __builder2.AddComponentParameter(8, "Name", "alert");
            __builder2.AddComponentParameter(9, "Size", 17);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(10, "\n        ");
            __builder2.AddMarkupContent(11, "<span>\n            The file must be an TenkaPass export. After import, syncing will only overwrite the cloud copy if it belongs\n            to the same vault; otherwise you get a clear warning instead of silent data loss.\n        </span>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(12, "\n\n    ");
            __builder2.OpenElement(13, "div");
            __builder2.AddAttribute(14, "class", "field");
            __builder2.AddMarkupContent(15, "<label>Backup file</label>\n        ");
            __builder2.OpenElement(16, "div");
            __builder2.AddAttribute(17, "class", "row");
            __builder2.OpenElement(18, "input");
            __builder2.AddAttribute(19, "class", "input");
            // The field is display-only; a null App.ImportFileName shows the placeholder text
            // instead of an empty box.
            __builder2.AddAttribute(20, "value", App.ImportFileName ?? "No file selected");
            __builder2.AddAttribute(21, "readonly");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(22, "\n            ");
            __builder2.OpenElement(23, "button");
            __builder2.AddAttribute(24, "type", "button");
            __builder2.AddAttribute(25, "class", "btn");
            __builder2.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, App.PickImportFileAsync));
            __builder2.OpenComponent<Icon>(27);
            __builder2.AddComponentParameter(28, "Name", "upload");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(29, " Choose\n            ");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();

            // Rendered only when the last submit failed with a non-null message.
            if (error != null)
            {
                __builder2.OpenElement(30, "div");
                __builder2.AddAttribute(31, "class", "error");
                __builder2.OpenComponent<Icon>(32);
                __builder2.AddComponentParameter(33, "Name", "alert");
                __builder2.AddComponentParameter(34, "Size", 17);
                __builder2.CloseComponent();
                __builder2.OpenElement(35, "span");
                __builder2.AddContent(36, error);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }

            __builder2.OpenElement(37, "form");
            // Pressing Enter in the password field also submits. The prevent-default flag below
            // stops the browser's native form submission, so only SubmitAsync handles it.
            __builder2.AddAttribute(38, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitAsync));
            __builder2.AddEventPreventDefaultAttribute(39, "onsubmit", true);
            __builder2.AddAttribute(40, "class", "col");
            __builder2.OpenElement(41, "div");
            __builder2.AddAttribute(42, "class", "field");
            __builder2.AddMarkupContent(43, "<label for=\"import-password\">Master password of that vault</label>\n            ");
            __builder2.OpenElement(44, "input");
            __builder2.AddAttribute(45, "id", "import-password");
            __builder2.AddAttribute(46, "class", "input");
            __builder2.AddAttribute(47, "type", "password");
            __builder2.AddAttribute(48, "autocomplete", "off");
            __builder2.AddAttribute(49, "maxlength", "256");
            __builder2.AddAttribute(50, "placeholder", "Password used when the backup was made");
            __builder2.AddAttribute(51, "value", BindConverter.FormatValue(App.ImportPassword));
            // The binder fires on change, which happens on commit or blur, not on each keystroke,
            // so App.ImportPassword holds the last committed text.
            __builder2.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder<string?>(this, value => App.ImportPassword = value, App.ImportPassword));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(53, "\n\n        ");
            __builder2.OpenElement(54, "div");
            __builder2.AddAttribute(55, "class", "editor-actions");
            __builder2.AddMarkupContent(56, "<div class=\"spacer\"></div>\n            ");
            __builder2.OpenElement(57, "button");
            __builder2.AddAttribute(58, "type", "button");
            __builder2.AddAttribute(59, "class", "btn ghost");
            __builder2.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, App.CloseImport));
            __builder2.AddContent(61, "Cancel");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(62, "\n            ");
            __builder2.OpenElement(63, "button");
            __builder2.AddAttribute(64, "type", "submit");
            __builder2.AddAttribute(65, "class", "btn primary");
            // A false value leaves the disabled attribute out entirely, so the button is enabled
            // except while busy.
            __builder2.AddAttribute(66, "disabled", busy);
            __builder2.OpenComponent<Icon>(67);
            __builder2.AddComponentParameter(68, "Name", "unlock");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(69, " Import and unlock\n            ");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Blazor renders after the synchronous part of an event handler, so setting busy before the
    /// await shows the button as disabled during the import. It renders again when the task
    /// completes.
    /// </summary>
    private async Task SubmitAsync()
    {
        busy = true;
        error = null;
        try
        {
            var success = await App.ImportAsync();
            // On success no error is recorded; the finally block still clears busy before the
            // method returns.
            if (success)
            {
                return;
            }
            // If ImportAsync reports failure but App.ImportError is null, no message is shown.
            error = App.ImportError;
        }
        finally
        {
            // Runs on success, failure and exception alike, so the button is re-enabled. An
            // exception from ImportAsync still propagates and leaves error null.
            busy = false;
        }
    }
}
