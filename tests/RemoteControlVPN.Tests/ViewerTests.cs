/*
 * Drives the viewer's MainViewModel and MainWindow against the shared StandIn relay on the
 * headless platform. Tests connect through the view model's commands, interact through its
 * properties or simulated pointer input, and check the result in two ways. Some read status text,
 * while others wait for lines the relay prints after a count captured beforehand. Each test
 * disposes its view model so the next one starts with a fresh connection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using RemoteControlVPN.Core;
using Veltevio.CrossPlatform;
using Veltevio.CrossPlatform.Services;
using Veltevio.CrossPlatform.ViewModels;
using Veltevio.CrossPlatform.Views;
using Xunit;
using static RemoteControlVPN.Tests.TestApp;

namespace RemoteControlVPN.Tests;

public class ViewerTests
{
    /// <summary>
    /// Waits for both the connection and the first frame, so callers can rely on a frame being
    /// shown.
    /// </summary>
    private static async Task<MainViewModel> ConnectedAsync()
    {
        var viewModel = new MainViewModel { RemoteCode = StandIn.Code };
        await viewModel.ConnectCommand.ExecuteAsync(null);
        await UntilAsync(() => viewModel.IsConnected && viewModel.HasFrame, () => viewModel.Status);
        return viewModel;
    }

    [AvaloniaFact]
    public void Desktop_ShowsWindowWithProfileVersionAndCapabilities()
    {
        // With a classic desktop lifetime attached, OnFrameworkInitializationCompleted creates the
        // main window, whose texts are then read from the visual tree.
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();

        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        Assert.IsType<MainViewModel>(window.DataContext);
        window.Show();
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(block => block.Text).ToList();
        var profile = PlatformProfile.Current();
        Assert.Contains(profile.Name, texts);
        Assert.Contains(profile.Summary, texts);
        Assert.Contains(profile.Package, texts);
        Assert.Contains("Veltevio Mobile 0.6.4", texts);
        Assert.All(profile.Capabilities, capability => Assert.Contains(capability.Title, texts));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Connect_ByIdThroughRelay_AfterMalformedAndRejectedIds()
    {
        // A five-digit code is rejected by the command itself; the status is read at once, without
        // waiting.
        var viewModel = new MainViewModel { RemoteCode = "12345" };
        await viewModel.ConnectCommand.ExecuteAsync(null);
        Assert.Equal("Inserisci un ID Veltevio valido di 9 cifre.", viewModel.Status);

        // Chooses a well-formed ID that is certain to differ from the relay's own, so the relay
        // reports that no PC has it.
        viewModel.RemoteCode = StandIn.Code == "100000001" ? "100000002" : "100000001";
        await viewModel.ConnectCommand.ExecuteAsync(null);
        await UntilAsync(() => viewModel.Status == "Nessun PC remoto con questo ID Veltevio.", () => viewModel.Status);
        // After the rejection the view model allows a new start.
        Assert.True(viewModel.CanStart);

        viewModel.RemoteCode = StandIn.Code;
        await viewModel.ConnectCommand.ExecuteAsync(null);
        await UntilAsync(() => viewModel.IsConnected, () => viewModel.Status);
        Assert.Equal("Sessione cifrata attiva.", viewModel.Status);
        // Once connected, the entered code is shown in the form that AccessCode.Format produces.
        Assert.Equal(AccessCode.Format(StandIn.Code), viewModel.RemoteCode);
        Assert.True(viewModel.CanSendSpecialKey);
        await viewModel.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Frames_FromTheRemotePcAreShown()
    {
        var viewModel = await ConnectedAsync();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        // The image is found by control name, and the frame size is checked on the view model.
        var image = window.GetVisualDescendants().OfType<Image>().Single(control => control.Name == "RemoteImage");
        Assert.True(image.IsVisible);
        Assert.Equal(new PixelSize(1280, 720), viewModel.RemoteFrame!.PixelSize);
        window.Close();
        await viewModel.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Pointer_OnTheRemoteSurfaceMovesPressesReleasesAndScrolls()
    {
        var viewModel = await ConnectedAsync();
        var window = new MainWindow { DataContext = viewModel, Height = 1600 };
        window.Show();
        var surface = window.GetVisualDescendants().OfType<Border>().Single(control => control.Name == "RemoteSurface");
        // The surface centre is translated into window coordinates so the simulated pointer lands
        // at relative position 0.500, 0.500.
        var center = surface.TranslatePoint(new Point(surface.Bounds.Width / 2, surface.Bounds.Height / 2), window)!.Value;
        // Lines printed before this point are ignored by the wait below.
        var from = Printed;
        window.MouseMove(center);
        window.MouseDown(center, MouseButton.Right);
        window.MouseUp(center, MouseButton.Right);
        // One wheel step down, Vector(0, -1), is printed as delta=-120.
        window.MouseWheel(center, new Vector(0, -1));
        await ExpectPrintedAsync(from,
            "input.mouse move x=0.500 y=0.500 button= delta=0",
            "input.mouse down x=0.500 y=0.500 button=right delta=0",
            "input.mouse up x=0.500 y=0.500 button=right delta=0",
            "input.mouse wheel x=0.500 y=0.500 button= delta=-120");
        window.Close();
        await viewModel.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task MobileKeyboard_SendsTextThroughClipboardThenCtrlV()
    {
        var viewModel = await ConnectedAsync();
        var from = Printed;
        viewModel.TextToSend = "Ciao dal telefono";
        await viewModel.SendTextCommand.ExecuteAsync(null);
        // The text is sent first as clipboard content and then followed by a key sequence, the
        // same nested press and release accepted in the protocol test.
        await ExpectPrintedAsync(from, "clipboard.text \"Ciao dal telefono\"", "input.keyboard.sequence down 17, down 86, up 86, up 17");
        Assert.Equal("Testo inviato al PC remoto.", viewModel.Status);
        Assert.Empty(viewModel.TextToSend);
        await viewModel.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task SpecialKeys_ArePressedAndReleasedOnTheRemotePc()
    {
        var viewModel = await ConnectedAsync();
        var from = Printed;
        // The last name is not known. The wait skips unmatched lines, so it only shows that the
        // five known keys map to 13, 8, 9, 27 and 46.
        foreach (var key in new[] { "enter", "backspace", "tab", "escape", "delete", "sconosciuto" })
        {
            await viewModel.SendSpecialKeyCommand.ExecuteAsync(key);
        }

        await ExpectPrintedAsync(from, "input.keyboard.sequence down 13, up 13", "input.keyboard.sequence down 8, up 8",
            "input.keyboard.sequence down 9, up 9", "input.keyboard.sequence down 27, up 27", "input.keyboard.sequence down 46, up 46");
        await viewModel.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Disconnect_EndsTheSessionAndAllowsANewOne()
    {
        var viewModel = await ConnectedAsync();
        var from = Printed;
        await viewModel.DisconnectCommand.ExecuteAsync(null);
        // The relay must see session.end before the view model reports that it is ready again.
        await ExpectPrintedAsync(from, "session.end");
        await UntilAsync(() => viewModel.Status == "Pronto per una nuova connessione.", () => viewModel.Status);
        Assert.False(viewModel.IsConnected);
        Assert.False(viewModel.CanSendSpecialKey);
        Assert.True(viewModel.CanStart);

        // RemoteCode is still set from the first connection, so the same command connects again.
        await viewModel.ConnectCommand.ExecuteAsync(null);
        await UntilAsync(() => viewModel.IsConnected, () => viewModel.Status);
        await viewModel.DisposeAsync();
    }
}
