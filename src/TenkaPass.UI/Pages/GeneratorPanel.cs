/*
 * Renders the password generator modal and keeps its settings in step with the shared App state.
 * OnInitialized copies App.GeneratorOptions into the local fields and calls Apply. After that,
 * every slider move, checkbox toggle or Regenerate click updates a field and calls Apply again.
 * Apply writes a fresh PasswordOptions back to App and asks App for a new password. The markup
 * reads App.GeneratorResult on each render to show the password, its strength bar and its entropy
 * estimate, so it always reflects the latest generated value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TenkaPass.Core.Services;
using TenkaPass.UI.Components;
using TenkaPass.UI.Services;

namespace TenkaPass.UI.Pages;

/// <summary>Modal for configuring and regenerating a password.</summary>
public class GeneratorPanel : AppComponentBase
{
    /// <summary>
    /// These initial values are only seen before OnInitialized runs; it overwrites all six fields
    /// from App.GeneratorOptions.
    /// </summary>
    private int length = 20;
    private bool lowercase = true;
    private bool uppercase = true;
    private bool digits = true;
    private bool symbols = true;
    private bool avoidAmbiguous;

    /// <summary>
    /// Recomputed from the current App.GeneratorResult on every read, so the bar and label never
    /// lag behind a regeneration; one render reads it three times.
    /// </summary>
    private (int Score, string Label, string Color) strength
        => StrengthUi.Evaluate(App.GeneratorResult);

    /// <summary>
    /// The numbers passed to each builder call are Blazor sequence numbers used to diff renders;
    /// each must stay fixed for its position in the tree, so a new element needs new unique numbers
    /// rather than renumbering the existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Modal>(0);
        __builder.AddComponentParameter(1, "Title", "Password generator");
        __builder.AddComponentParameter(2, "Subtitle", "Generated locally with the platform cryptographic RNG.");
        __builder.AddComponentParameter(3, "Width", "narrow");
        // Closing through the modal's own close control goes to the same App.CloseGenerator as the
        // Close button below.
        __builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, App.CloseGenerator));
        __builder.AddAttribute(5, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(6, "div");
            __builder2.AddAttribute(7, "class", "generated");
            __builder2.OpenElement(8, "code");
            __builder2.AddContent(9, App.GeneratorResult);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(10, "\n        ");
            __builder2.OpenElement(11, "button");
            __builder2.AddAttribute(12, "type", "button");
            __builder2.AddAttribute(13, "class", "btn icon");
            __builder2.AddAttribute(14, "title", "Copy password");
            // The value is read when the button is clicked, not when the render ran, so it copies
            // whatever password is current at that moment.
            __builder2.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => App.CopyAsync(App.GeneratorResult, "Password", true)));
            __builder2.OpenComponent<Icon>(16);
            __builder2.AddComponentParameter(17, "Name", "copy");
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(18, "\n\n    ");
            __builder2.OpenElement(19, "div");
            __builder2.AddAttribute(20, "class", "strength");
            __builder2.OpenElement(21, "div");
            __builder2.AddAttribute(22, "class", "strength-bar");
            __builder2.OpenElement(23, "span");
            // Score is used directly as a percentage width; for example, a score of 75 with color
            // "#4a4" yields "width:75%; background:#4a4;".
            __builder2.AddAttribute(24, "style", "width:" + strength.Score + "%; background:" + strength.Color + ";");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(25, "\n        ");
            __builder2.OpenElement(26, "div");
            __builder2.AddAttribute(27, "class", "strength-meta");
            __builder2.OpenElement(28, "span");
            __builder2.AddContent(29, strength.Label);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(30, "\n            ");
            __builder2.OpenElement(31, "span");
            // The cast truncates toward zero, so an estimate of 83.9 bits is shown as "83 bits".
            __builder2.AddContent(32, (int)PasswordGenerator.EstimateEntropyBits(App.GeneratorResult));
            __builder2.AddContent(33, " bits");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(34, "\n\n    ");
            __builder2.OpenElement(35, "div");
            __builder2.AddAttribute(36, "class", "field");
            __builder2.AddMarkupContent(37, "<label>Length</label>\n        ");
            __builder2.OpenElement(38, "div");
            __builder2.AddAttribute(39, "class", "range-row");
            __builder2.OpenElement(40, "input");
            __builder2.AddAttribute(41, "type", "range");
            // The slider bounds of 8 to 64 are the only limit on length here; OnLengthChanged
            // accepts any integer it can parse.
            __builder2.AddAttribute(42, "min", "8");
            __builder2.AddAttribute(43, "max", "64");
            __builder2.AddAttribute(44, "step", "1");
            __builder2.AddAttribute(45, "value", length);
            // oninput fires on each step while dragging, so a new password is generated for every
            // intermediate length, not only on release.
            __builder2.AddAttribute(46, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLengthChanged));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(47, "\n            ");
            __builder2.OpenElement(48, "span");
            __builder2.AddAttribute(49, "class", "value");
            __builder2.AddContent(50, length);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(51, "\n\n    ");
            __builder2.OpenElement(52, "div");
            __builder2.AddAttribute(53, "class", "col");
            __builder2.AddAttribute(54, "style", "gap:9px;");
            __builder2.OpenElement(55, "label");
            __builder2.AddAttribute(56, "class", "check-row");
            __builder2.OpenElement(57, "input");
            __builder2.AddAttribute(58, "type", "checkbox");
            // Each checkbox uses the same pattern: the binder converts the change event to a bool,
            // falling back to the current field value if conversion fails. The lambda stores it
            // and calls Apply so the password updates at once. SetUpdatesAttributeName tells the
            // renderer that this event updates "checked", so the DOM state and the field stay
            // aligned.
            __builder2.AddAttribute(59, "checked", BindConverter.FormatValue(lowercase));
            __builder2.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder<bool>(this, value =>
            {
                lowercase = value;
                Apply();
            }, lowercase));
            __builder2.SetUpdatesAttributeName("checked");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(61, " Lowercase a–z");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(62, "\n        ");
            __builder2.OpenElement(63, "label");
            __builder2.AddAttribute(64, "class", "check-row");
            __builder2.OpenElement(65, "input");
            __builder2.AddAttribute(66, "type", "checkbox");
            __builder2.AddAttribute(67, "checked", BindConverter.FormatValue(uppercase));
            __builder2.AddAttribute(68, "onchange", EventCallback.Factory.CreateBinder<bool>(this, value =>
            {
                uppercase = value;
                Apply();
            }, uppercase));
            __builder2.SetUpdatesAttributeName("checked");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(69, " Uppercase A–Z");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(70, "\n        ");
            __builder2.OpenElement(71, "label");
            __builder2.AddAttribute(72, "class", "check-row");
            __builder2.OpenElement(73, "input");
            __builder2.AddAttribute(74, "type", "checkbox");
            __builder2.AddAttribute(75, "checked", BindConverter.FormatValue(digits));
            __builder2.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder<bool>(this, value =>
            {
                digits = value;
                Apply();
            }, digits));
            __builder2.SetUpdatesAttributeName("checked");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(77, " Digits 0–9");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(78, "\n        ");
            __builder2.OpenElement(79, "label");
            __builder2.AddAttribute(80, "class", "check-row");
            __builder2.OpenElement(81, "input");
            __builder2.AddAttribute(82, "type", "checkbox");
            __builder2.AddAttribute(83, "checked", BindConverter.FormatValue(symbols));
            __builder2.AddAttribute(84, "onchange", EventCallback.Factory.CreateBinder<bool>(this, value =>
            {
                symbols = value;
                Apply();
            }, symbols));
            __builder2.SetUpdatesAttributeName("checked");
            __builder2.CloseElement();
            __builder2.AddContent(85, " Symbols");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(86, "\n        ");
            __builder2.OpenElement(87, "label");
            __builder2.AddAttribute(88, "class", "check-row");
            __builder2.OpenElement(89, "input");
            __builder2.AddAttribute(90, "type", "checkbox");
            __builder2.AddAttribute(91, "checked", BindConverter.FormatValue(avoidAmbiguous));
            __builder2.AddAttribute(92, "onchange", EventCallback.Factory.CreateBinder<bool>(this, value =>
            {
                avoidAmbiguous = value;
                Apply();
            }, avoidAmbiguous));
            __builder2.SetUpdatesAttributeName("checked");
            __builder2.CloseElement();
            __builder2.AddContent(93, " Avoid look-alike characters (O/0, l/1)");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(94, "\n\n    ");
            __builder2.OpenElement(95, "div");
            __builder2.AddAttribute(96, "class", "editor-actions");
            __builder2.OpenElement(97, "button");
            __builder2.AddAttribute(98, "type", "button");
            __builder2.AddAttribute(99, "class", "btn");
            // Apply rebuilds the options from unchanged fields and regenerates, so this button
            // only produces a different password from the same settings.
            __builder2.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Apply));
            __builder2.OpenComponent<Icon>(101);
            __builder2.AddComponentParameter(102, "Name", "refresh");
            __builder2.CloseComponent();
            __builder2.AddContent(103, " Regenerate");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(104, "\n        <div class=\"spacer\"></div>\n        ");
            __builder2.OpenElement(105, "button");
            __builder2.AddAttribute(106, "type", "button");
            __builder2.AddAttribute(107, "class", "btn ghost");
            __builder2.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, App.CloseGenerator));
            __builder2.AddContent(109, "Close");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(110, "\n        ");
            __builder2.OpenElement(111, "button");
            __builder2.AddAttribute(112, "type", "button");
            __builder2.AddAttribute(113, "class", "btn primary");
            // App.UseGeneratedPassword handles both cases named by the label; this component only
            // chooses the wording from whether App.Draft is null.
            __builder2.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, App.UseGeneratedPassword));
            __builder2.OpenComponent<Icon>(115);
            __builder2.AddComponentParameter(116, "Name", "check");
            __builder2.CloseComponent();
            __builder2.AddContent(117, " ");
            __builder2.AddContent(118, App.Draft == null ? "Copy" : "Use password");
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Loading every field before Apply matters. Calling Apply first would write the field defaults
    /// (length 20, all four sets on, no look-alike filtering) back over the stored options. The
    /// final Apply means each opening of the panel starts with a freshly generated password.
    /// </summary>
    protected override void OnInitialized()
    {
        var o = App.GeneratorOptions;
        length = o.Length;
        lowercase = o.Lowercase;
        uppercase = o.Uppercase;
        digits = o.Digits;
        symbols = o.Symbols;
        avoidAmbiguous = o.AvoidAmbiguous;
        Apply();
    }

    /// <summary>
    /// A null or non-numeric value fails TryParse and is ignored, leaving both length and the
    /// current password unchanged.
    /// </summary>
    private void OnLengthChanged(ChangeEventArgs args)
    {
        if (int.TryParse(args.Value?.ToString(), out var v))
        {
            length = v;
            Apply();
        }
    }

    /// <summary>
    /// Replaces the whole options object instead of mutating it, then requests a new password.
    /// Because the options are stored on App, the next OnInitialized restores the same settings.
    /// </summary>
    private void Apply()
    {
        App.GeneratorOptions = new PasswordOptions
        {
            Length = length,
            Lowercase = lowercase,
            Uppercase = uppercase,
            Digits = digits,
            Symbols = symbols,
            AvoidAmbiguous = avoidAmbiguous
        };
        App.RegeneratePassword();
    }
}
