/*
 * Handles the unlock form: SubmitAsync sends the password to App.UnlockAsync, clears the typed
 * password on success (a null result), or otherwise shows the returned error as a toast.
 */
using Microsoft.AspNetCore.Components;

namespace TenkaPass.UI.Pages;

public partial class UnlockScreen
{
    private string password = "";
    private bool show;
    private bool busy;
    private string? error;

    private async Task SubmitAsync()
    {
        error = null;
        busy = true;
        try
        {
            error = await App.UnlockAsync(password);
            if (error == null)
            {
                password = "";
            }
            else
            {
                App.Notify(error, Services.ToastKind.Error);
            }
        }
        finally
        {
            // Runs even if UnlockAsync throws, so the form never stays stuck in the busy state.
            busy = false;
        }
    }
}
