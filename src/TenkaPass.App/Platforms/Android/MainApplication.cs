/*
 * Android application object: it passes the JNI handle to its base class and builds the shared
 * MAUI app.
 */
using Android.App;
using Android.Runtime;

namespace TenkaPass.App;

[Application]
public class MainApplication(IntPtr handle, JniHandleOwnership ownership) : MauiApplication(handle, ownership)
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
