namespace TenkaPass.App.WinUI;

/// <summary>The Windows head: starts the shared MAUI app.</summary>
public partial class App : MauiWinUIApplication
{
    public App() => InitializeComponent();

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
