/*
 * Immutable records describing remote monitors, file listing entries and VPN profiles, each
 * compared by value as C# records are.
 */
namespace RemoteControlVPN.Core;

public sealed record RemoteMonitorInfo(int Index, string Name, int Width, int Height, bool Primary);

public sealed record RemoteFileEntry(
    string Name,
    string Path,
    bool IsDirectory,
    long Size,
    DateTimeOffset ModifiedUtc);

public sealed record RemoteVpnProfileInfo(string Name, IReadOnlyList<string> AllowedIps);
