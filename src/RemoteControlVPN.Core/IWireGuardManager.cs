/*
 * Declares asynchronous, cancellable operations to start a WireGuard tunnel from a configuration,
 * then stop it (deleting its configuration by default) or read diagnostics by tunnel name.
 */
namespace RemoteControlVPN.Core;

public interface IWireGuardManager
{
    Task<string> StartTunnelAsync(WireGuardConfiguration configuration, CancellationToken cancellationToken = default);
    Task StopTunnelAsync(string tunnelName, bool deleteConfiguration = true, CancellationToken cancellationToken = default);
    Task<WireGuardTunnelDiagnostics> GetDiagnosticsAsync(string tunnelName, CancellationToken cancellationToken = default);
}
