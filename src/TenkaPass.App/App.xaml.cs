/*
 * Loads the app's XAML resources, then gives each new window a MainPage titled TenkaPass.
 */
namespace TenkaPass.App
{
    public partial class App : Application
    {
        public App() => InitializeComponent();
        protected override Window CreateWindow(IActivationState? activationState) => new Window(new MainPage()) {Title = "TenkaPass"};
    }
}
