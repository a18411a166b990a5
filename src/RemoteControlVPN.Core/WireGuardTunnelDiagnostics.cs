using System;

namespace RemoteControlVPN.Core
{
    /// <summary>
    /// Snapshot of WireGuard peer state.
    /// </summary>
    public sealed record WireGuardTunnelDiagnostics(
        string PeerFingerprint,
        string Endpoint,
        DateTimeOffset? LastHandshakeUtc,
        long ReceivedBytes,
        long SentBytes,
        bool HandshakeRecent);
}
