/*
 * Viewer connection states, with ViewerStatus pairing one state with a message.
 */
namespace Veltevio.CrossPlatform.Services;

public enum ViewerState
{
    Idle,
    Connecting,
    WaitingForConsent,
    Connected,
    Disconnected,
    Failed
}

public sealed record ViewerStatus(ViewerState State, string Message);
