/*
 * Turns pointer input on RemoteSurface into pointer commands for the view model's
 * SendPointerAsync. Each handler picks an action and button, and SendPointer maps the position to
 * 0..1 coordinates on the remote frame as drawn inside the surface. Moves within 25 ms of the last
 * sent move are dropped, and a press captures the pointer so the release still reaches the
 * surface.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Veltevio.CrossPlatform.ViewModels;

namespace Veltevio.CrossPlatform.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Tick count in milliseconds of the last move that was sent; zero until the first one.
    /// </summary>
    private long _lastPointerMoveTicks;

    public MainView()
    {
        InitializeComponent();
    }

    private void RemoteSurface_OnPointerMoved(object? sender, PointerEventArgs eventArgs)
    {
        var now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _lastPointerMoveTicks) < 25)
        {
            return;
        }

        Interlocked.Exchange(ref _lastPointerMoveTicks, now);
        SendPointer(eventArgs, "move");
    }

    private void RemoteSurface_OnPointerPressed(object? sender, PointerPressedEventArgs eventArgs)
    {
        var properties = eventArgs.GetCurrentPoint(RemoteSurface).Properties;
        var button = properties.IsRightButtonPressed ? "right" : "left";
        SendPointer(eventArgs, "down", button);
        eventArgs.Pointer.Capture(RemoteSurface);
        eventArgs.Handled = true;
    }

    private void RemoteSurface_OnPointerReleased(object? sender, PointerReleasedEventArgs eventArgs)
    {
        // Any release other than the right button, middle included, is reported as left.
        var button = eventArgs.GetCurrentPoint(RemoteSurface).Properties.PointerUpdateKind == PointerUpdateKind.RightButtonReleased
            ? "right"
            : "left";
        SendPointer(eventArgs, "up", button);
        eventArgs.Pointer.Capture(null);
        eventArgs.Handled = true;
    }

    private void RemoteSurface_OnPointerWheelChanged(object? sender, PointerWheelEventArgs eventArgs)
    {
        // One wheel notch (Delta.Y of 1) becomes 120, clamped to ±1200, or ten notches.
        var delta = (int)Math.Clamp(eventArgs.Delta.Y * 120, -1200, 1200);
        SendPointer(eventArgs, "wheel", delta: delta);
        eventArgs.Handled = true;
    }

    private void SendPointer(PointerEventArgs eventArgs, string action, string? button = null, int delta = 0)
    {
        if (DataContext is not MainViewModel viewModel
            || RemoteSurface.Bounds.Width <= 0
            || RemoteSurface.Bounds.Height <= 0)
        {
            return;
        }

        var position = eventArgs.GetPosition(RemoteSurface);
        var frameWidth = viewModel.RemoteFrame?.PixelSize.Width ?? 0;
        var frameHeight = viewModel.RemoteFrame?.PixelSize.Height ?? 0;
        var surfaceWidth = RemoteSurface.Bounds.Width;
        var surfaceHeight = RemoteSurface.Bounds.Height;
        if (frameWidth <= 0 || frameHeight <= 0)
        {
            return;
        }

        // The frame is fitted uniformly and centered: an 800x600 surface with a 1600x900 frame
        // gives scale 0.5, a rendered size of 800x450 and top 75, so pointer y 300 maps to
        // (300-75)/450 = 0.5.
        var scale = Math.Min(surfaceWidth / frameWidth, surfaceHeight / frameHeight);
        var renderedWidth = frameWidth * scale;
        var renderedHeight = frameHeight * scale;
        var left = (surfaceWidth - renderedWidth) / 2;
        var top = (surfaceHeight - renderedHeight) / 2;
        // Points in the letterbox bars clamp to the nearest frame edge.
        var x = Math.Clamp((position.X - left) / renderedWidth, 0d, 1d);
        var y = Math.Clamp((position.Y - top) / renderedHeight, 0d, 1d);

        // The task is discarded, so the handler does not wait for the send.
        _ = viewModel.SendPointerAsync(action, x, y, button, delta);
    }
}
