using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Veltevio.CrossPlatform.Views;

public class MainWindow : Window
{
    public MainWindow()
        => InitializeComponent();

    /// <summary>
    /// Passing false skips loading the markup, so the window is left without its MainView content.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
