namespace TenkaPass.UI.Services;

/// <summary>
/// Clipboard writes used when copying values out of the vault.
/// </summary>
public interface IClipboardService
{
    Task SetTextAsync(string text);
    /// <summary>Only clears if the clipboard still holds text we wrote.</summary>
    Task ClearIfMatchesAsync(string text);
}

/// <summary>
/// Opens a URL outside the app.
/// </summary>
public interface IExternalLinks
{
    Task OpenAsync(string url);
}
