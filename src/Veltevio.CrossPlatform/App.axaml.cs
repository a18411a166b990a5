/*
 * Starts the Avalonia application: Initialize loads the markup, then
 * OnFrameworkInitializationCompleted gives whichever lifetime is running a view with its own new
 * MainViewModel, before calling the base.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Veltevio.CrossPlatform.ViewModels;
using Veltevio.CrossPlatform.Views;

namespace Veltevio.CrossPlatform;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // The desktop gets a window and phones a single view; both show the same MainView.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = new MainViewModel() };
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
        {
            singleView.MainView = new MainView { DataContext = new MainViewModel() };
        }

        // Any other kind of lifetime reaches this call with no window or view assigned.
        base.OnFrameworkInitializationCompleted();
    }
}
