using Avalonia;
using Avalonia.Android;

namespace Veltevio.CrossPlatform.Android;

public class MainActivity : AvaloniaMainActivity<App>
{
    protected override AppBuilder CustomizeAppBuilder(AppBuilder builder)
    {
        // Keep the base customization, then add the bundled Inter font.
        return base.CustomizeAppBuilder(builder)
            .WithInterFont();
    }
}
