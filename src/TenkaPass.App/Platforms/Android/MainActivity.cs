/*
 * Launcher activity that hosts the MAUI app on Android; rotation, size, density and UI-mode
 * changes are handled without recreating the activity.
 */
using Android.App;
using Android.Content.PM;

namespace TenkaPass.App;

[Activity(Theme = "@style/Maui.MainTheme.NoActionBar", MainLauncher = true,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
}
