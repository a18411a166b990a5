using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using Avalonia.Media.Imaging;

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

/// <summary>
/// Pairs a viewer state with the message shown for it.
/// </summary>
public sealed record ViewerStatus(ViewerState State, string Message);
