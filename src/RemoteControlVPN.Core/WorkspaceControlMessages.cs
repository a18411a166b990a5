/*
 * Init-only records for session permissions and for mouse and keyboard input; any permission left
 * unset in an object initializer stays false.
 */
namespace RemoteControlVPN.Core;

public sealed record SessionPermissionProfile
{
    /// <summary>
    /// Shared preset that grants screen viewing, input and clipboard only; a with expression
    /// derives a wider profile as a new copy and leaves this instance unchanged.
    /// </summary>
    public static SessionPermissionProfile AttendedDefault { get; } = new()
    {
        ViewScreen = true,
        Input = true,
        Clipboard = true,
        FileTransfer = false,
        Vpn = false,
        RemoteRestart = false,
        Recording = false
    };

    public bool ViewScreen { get; init; }

    public bool Input { get; init; }

    public bool Clipboard { get; init; }

    public bool FileTransfer { get; init; }

    public bool Vpn { get; init; }

    public bool RemoteRestart { get; init; }

    public bool Recording { get; init; }
}

public sealed record MouseInputMessage
{
    public required string Action { get; init; }

    public double X { get; init; }

    public double Y { get; init; }

    public string? Button { get; init; }

    public int Delta { get; init; }
}

public sealed record KeyboardInputMessage
{
    public required string Action { get; init; }

    public int VirtualKey { get; init; }
}
