namespace TenkaPass.App
{
    public partial class App : global::Microsoft.Maui.Controls.Application
    {
        public App() => InitializeComponent();
    /// <summary>
    /// Each window gets a fresh MainPage; no page is shared.
    /// </summary>
    protected override global::Microsoft.Maui.Controls.Window CreateWindow(global::Microsoft.Maui.IActivationState? activationState) => new global::Microsoft.Maui.Controls.Window(new MainPage()) {Title = "TenkaPass"};
    }
}
