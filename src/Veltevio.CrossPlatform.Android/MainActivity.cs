/*
 * Launches the Avalonia App as the Android launcher activity, using the default app builder setup
 * plus the Inter font.
 */
using Android.App;
using Android.Content.PM;
using Avalonia;
using Avalonia.Android;

namespace Veltevio.CrossPlatform.Android;

/// <summary>
/// Declaring these changes keeps Android from recreating the activity on rotation, resizing or
/// day/night mode switches.
/// </summary>
[Activity(
    Label = "Veltevio",
    MainLauncher = true,
    Theme = "@style/Theme.AppCompat.NoActionBar",
    ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.UiMode)]
public class MainActivity : AvaloniaMainActivity<App>
{
    protected override AppBuilder CustomizeAppBuilder(AppBuilder builder)
    {
        // Keep the base customization, then add the bundled Inter font.
        return base.CustomizeAppBuilder(builder)
            .WithInterFont();
    }
}
