/*
 * Base for components that re-render whenever the injected AppState raises Changed, subscribing on
 * initialization and unsubscribing once on disposal.
 */
using Microsoft.AspNetCore.Components;

namespace TenkaPass.UI.Services;

public abstract class AppComponentBase : ComponentBase, IDisposable
{
    [Inject] protected AppState App { get; set; } = default!;

    private bool _subscribed;

    protected override void OnInitialized()
    {
        App.Changed += OnAppChanged;
        _subscribed = true;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's context, whatever thread raised Changed.
    /// </summary>
    private void OnAppChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        if (_subscribed)
        {
            App.Changed -= OnAppChanged;
            _subscribed = false;
        }
    }
}
