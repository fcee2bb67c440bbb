/*
 * Draws inline SVG icons from a fixed table of markup fragments, and stacks the app's toast
 * notifications, each with a dismiss button built from that same icon component. Icon looks its
 * Name up in the table and paints either an outline or a filled variant. ToastHost reads the toast
 * list from the shared app state on every render and hands dismiss clicks back to it by toast id.
 */
namespace TenkaPass.UI.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TenkaPass.UI.Services;

/// <summary>Small vector icon set rendered inline (no icon font dependency).</summary>
public class Icon : ComponentBase
{
    /// <summary>
    /// Both star keys share this markup, so star and star-fill differ only in the fill and stroke
    /// attributes chosen at render time.
    /// </summary>
    private const string StarShape =
        "<path d=\"m12 3 2.7 5.6 6.1.9-4.4 4.3 1 6.1L12 17l-5.4 2.9 1-6.1L3.2 9.5l6.1-.9Z\"></path>";

    /// <summary>
    /// Keys match case-sensitively with ordinal comparison. Values are raw SVG child markup drawn
    /// in a 24 by 24 coordinate space, and they are inserted unencoded into the svg element.
    /// </summary>
    private static readonly Dictionary<string, string> Shapes = new(StringComparer.Ordinal)
    {
        ["search"] = "<circle cx=\"11\" cy=\"11\" r=\"7\"></circle><path d=\"m20 20-3.6-3.6\"></path>",
        ["plus"] = "<path d=\"M12 5v14M5 12h14\"></path>",
        ["folder"] = "<path d=\"M3 7a2 2 0 0 1 2-2h4l2 2h8a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2Z\"></path>",
        ["star"] = StarShape,
        ["star-fill"] = StarShape,
        ["copy"] = "<rect x=\"9\" y=\"9\" width=\"11\" height=\"11\" rx=\"2\"></rect><path d=\"M5 15H4a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v1\"></path>",
        ["eye"] = "<path d=\"M2 12s3.6-7 10-7 10 7 10 7-3.6 7-10 7S2 12 2 12Z\"></path><circle cx=\"12\" cy=\"12\" r=\"3\"></circle>",
        ["eye-off"] = "<path d=\"M10.6 5.2A10.9 10.9 0 0 1 12 5c6.4 0 10 7 10 7a18 18 0 0 1-3 3.6\"></path>"
            + "<path d=\"M6.3 6.4A18.4 18.4 0 0 0 2 12s3.6 7 10 7c1.6 0 3-.4 4.3-1\"></path>"
            + "<path d=\"m2 2 20 20M10 10a3 3 0 0 0 4 4\"></path>",
        ["settings"] = "<circle cx=\"12\" cy=\"12\" r=\"3.2\"></circle>"
            + "<path d=\"M19.4 15a1.7 1.7 0 0 0 .3 1.9l.1.1a2 2 0 1 1-2.8 2.8l-.1-.1a1.7 1.7 0 0 0-1.9-.3 1.7 1.7 0 0 0-1 1.5V21a2 2 0 1 1-4 0v-.2a1.7 1.7 0 0 0-1.1-1.5 1.7 1.7 0 0 0-1.9.3l-.1.1a2 2 0 1 1-2.8-2.8l.1-.1a1.7 1.7 0 0 0 .3-1.9 1.7 1.7 0 0 0-1.5-1H3a2 2 0 1 1 0-4h.2a1.7 1.7 0 0 0 1.5-1.1 1.7 1.7 0 0 0-.3-1.9l-.1-.1a2 2 0 1 1 2.8-2.8l.1.1a1.7 1.7 0 0 0 1.9.3H9a1.7 1.7 0 0 0 1-1.5V3a2 2 0 1 1 4 0v.2a1.7 1.7 0 0 0 1 1.5 1.7 1.7 0 0 0 1.9-.3l.1-.1a2 2 0 1 1 2.8 2.8l-.1.1a1.7 1.7 0 0 0-.3 1.9V9a1.7 1.7 0 0 0 1.5 1H21a2 2 0 1 1 0 4h-.2a1.7 1.7 0 0 0-1.4 1Z\"></path>",
        ["trash"] = "<path d=\"M3 6h18M8 6V4a1 1 0 0 1 1-1h6a1 1 0 0 1 1 1v2M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6M10 11v6M14 11v6\"></path>",
        ["close"] = "<path d=\"M6 6l12 12M18 6 6 18\"></path>",
        ["download"] = "<path d=\"M12 3v12M7 10l5 5 5-5M4 21h16\"></path>",
        ["upload"] = "<path d=\"M12 16V4M7 9l5-5 5 5M4 21h16\"></path>",
        ["lock"] = "<rect x=\"4\" y=\"10\" width=\"16\" height=\"11\" rx=\"2\"></rect><path d=\"M8 10V7a4 4 0 0 1 8 0v3\"></path>",
        ["unlock"] = "<rect x=\"4\" y=\"10\" width=\"16\" height=\"11\" rx=\"2\"></rect><path d=\"M8 10V7a4 4 0 0 1 7.5-2\"></path>",
        ["sparkles"] = "<path d=\"m12 3 1.7 4.8L18.5 9.5l-4.8 1.7L12 16l-1.7-4.8L5.5 9.5l4.8-1.7Z\"></path>"
            + "<path d=\"M19 15l.8 2.2L22 18l-2.2.8L19 21l-.8-2.2L16 18l2.2-.8Z\"></path>"
            + "<path d=\"M5 15l.6 1.6L7.2 17l-1.6.6L5 19l-.6-1.4L2.8 17l1.6-.4Z\"></path>",
        ["check"] = "<path d=\"m4 12.5 5 5L20 6.5\"></path>",
        ["chevron-left"] = "<path d=\"m15 18-6-6 6-6\"></path>",
        ["external"] = "<path d=\"M14 4h6v6M20 4l-8.5 8.5\"></path><path d=\"M20 14v5a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1V5a1 1 0 0 1 1-1h5\"></path>",
        ["cloud"] = "<path d=\"M7 18a4 4 0 0 1-.5-8A5.5 5.5 0 0 1 17 8.5 4.5 4.5 0 0 1 17 18Z\"></path>",
        ["shield"] = "<path d=\"M12 3 4.5 6v5.5c0 4.4 3 8.2 7.5 9.5 4.5-1.3 7.5-5.1 7.5-9.5V6Z\"></path><path d=\"m9 12 2 2 4-4\"></path>",
        ["refresh"] = "<path d=\"M20 11a8 8 0 1 0-2.3 6.3\"></path><path d=\"M20 4v7h-7\"></path>",
        ["menu"] = "<path d=\"M4 7h16M4 12h16M4 17h16\"></path>",
        ["alert"] = "<path d=\"M12 3 2.5 20h19Z\"></path><path d=\"M12 9v5M12 17.5v.1\"></path>",
        ["key"] = "<circle cx=\"8\" cy=\"15\" r=\"4\"></circle><path d=\"m11 12 8-8M17 4l3 3M15 6l2 2\"></path>",
        ["globe"] = "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle><path d=\"M3 12h18M12 3c2.7 3 2.7 15 0 18M12 3c-2.7 3-2.7 15 0 18\"></path>",
        ["note"] = "<path d=\"M5 3h11l4 4v14H5Z\"></path><path d=\"M15 3v5h5M8 12h8M8 16h5\"></path>",
        ["edit"] = "<path d=\"M12 20h9\"></path><path d=\"M16.5 3.5a2.1 2.1 0 0 1 3 3L7 19l-4 1 1-4Z\"></path>",
        ["user"] = "<circle cx=\"12\" cy=\"8\" r=\"4\"></circle><path d=\"M4 21a8 8 0 0 1 16 0\"></path>",
    };

    /// <summary>Which icon to draw (e.g. <c>search</c>, <c>star-fill</c>).</summary>
    [Parameter, EditorRequired]
    public string Name { get; set; } = "lock";

    /// <summary>Rendered width/height in px.</summary>
    [Parameter]
    public int Size { get; set; } = 18;

    /// <summary>Extra CSS class on the svg.</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A name ending in -fill switches painting from outline to solid. For star-fill the shape
        // is filled with currentColor and has no stroke; for star it is stroked with currentColor
        // and left unfilled. In both cases the icon takes the colour of the surrounding text.
        var filled = Name.EndsWith("-fill", StringComparison.Ordinal);

        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", Class);
        // Width and height both come from Size while the viewBox stays at 24, so Size 14 scales
        // every shape to 14/24 of its drawn size.
        builder.AddAttribute(2, "width", Size);
        builder.AddAttribute(3, "height", Size);
        builder.AddAttribute(4, "viewBox", "0 0 24 24");
        builder.AddAttribute(5, "fill", filled ? "currentColor" : "none");
        builder.AddAttribute(6, "stroke", filled ? "none" : "currentColor");
        builder.AddAttribute(7, "stroke-width", "1.8");
        builder.AddAttribute(8, "stroke-linecap", "round");
        builder.AddAttribute(9, "stroke-linejoin", "round");
        // aria-hidden keeps the decorative svg out of the accessibility tree, so any label belongs
        // on the enclosing element, as the dismiss button's aria-label does.
        builder.AddAttribute(10, "aria-hidden", "true");
        // An unknown name still yields an empty svg of the requested size, so layout keeps its
        // spacing and the lookup does not throw.
        if (Shapes.TryGetValue(Name, out var shape))
        {
            builder.AddMarkupContent(11, shape);
        }

        builder.CloseElement();
    }
}

/// <summary>Renders the active toasts stack so any page can notify the user.</summary>
public class ToastHost : AppComponentBase
{
    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "toast-host");
        // aria-live polite lets screen readers announce toasts as they are added, without
        // interrupting current speech.
        builder.AddAttribute(2, "aria-live", "polite");

        // The same sequence numbers repeat for every toast and no key is set, so the renderer
        // matches toasts by their position in the list. App.Toasts is read afresh on each render.
        foreach (var toast in App.Toasts)
        {
            builder.OpenElement(3, "div");
            // The kind's enum name, lowercased, becomes a CSS modifier; for example,
            // ToastKind.Info gives the class "toast info".
            builder.AddAttribute(4, "class", "toast " + toast.Kind.ToString().ToLowerInvariant());
            builder.AddMarkupContent(5, "<span class=\"dot\"></span>\n");

            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "grow");
            // The message is added as text, so it is HTML-encoded, unlike the fixed markup around
            // it.
            builder.AddContent(8, toast.Message);
            builder.CloseElement();

            builder.AddMarkupContent(9, "\n");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "btn icon");
            // The lambda captures this iteration's toast, so each button dismisses its own toast
            // by Id.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => App.DismissToast(toast.Id)));
            builder.AddAttribute(14, "aria-label", "Dismiss");
            // Icon is reused here with the close shape at 14 px; the button's aria-label supplies
            // the accessible name that the hidden svg lacks.
            builder.OpenComponent<Icon>(15);
            builder.AddComponentParameter(16, "Name", "close");
            builder.AddComponentParameter(17, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
