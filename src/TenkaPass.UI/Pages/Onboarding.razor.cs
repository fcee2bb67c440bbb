/*
 * Backs an onboarding form that either registers an account or signs in, picking its starting mode
 * from the URL. Submission goes through the inherited App, whose returned string becomes the shown
 * error.
 */
using Microsoft.AspNetCore.Components;
using TenkaPass.UI.Services;

namespace TenkaPass.UI.Pages;

public partial class Onboarding : AppComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;

    private enum Mode { Create, SignIn }

    private Mode mode;
    private string email = "";
    private string name = "Personal";
    private string password = "";
    private string confirm = "";
    private bool show;
    private bool busy;
    private string? error;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        mode = InitialMode();
    }

    private Mode InitialMode()
    {
        var uri = new Uri(Nav.Uri);
        // Either test selects sign-in: "/login/" trims to "/login", or "mode=signin" appears
        // anywhere in the query.
        if (uri.AbsolutePath.TrimEnd('/').EndsWith("/login", StringComparison.OrdinalIgnoreCase) ||
            uri.Query.Contains("mode=signin", StringComparison.OrdinalIgnoreCase))
            return Mode.SignIn;
        return Mode.Create;
    }

    /// <summary>
    /// Recomputed from the current password on every read.
    /// </summary>
    private (int Percent, string Label, string Color) strength => StrengthUi.Evaluate(password);

    private void SetMode(Mode next)
    {
        mode = next;
        error = null;
        // Dropped so a confirmation from one mode isn't carried into the other.
        confirm = "";
    }

    private async Task SubmitAsync()
    {
        error = null;
        busy = true;
        try
        {
            error = mode == Mode.SignIn
                ? await App.SignInAsync(email, password)
                : await App.RegisterAsync(email, name, password, confirm);
            // A null result means success, so only then are the password fields wiped.
            if (error is null)
            {
                password = "";
                confirm = "";
            }
        }
        finally
        {
            // Runs even if the call throws, so the form never stays busy.
            busy = false;
        }
    }
}
