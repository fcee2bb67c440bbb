/*
 * Builds the page from its XAML markup; the code-behind adds no logic of its own.
 */
namespace TenkaPass.App
{
    public partial class MainPage : ContentPage
    {
        public MainPage() => InitializeComponent();
    }
}
