/*
 * A window whose constructor only calls InitializeComponent, which builds the content declared in
 * its paired markup.
 */
using Avalonia.Controls;

namespace Veltevio.CrossPlatform.Views;

public partial class MainWindow : Window
{
    public MainWindow()
        => InitializeComponent();
}
