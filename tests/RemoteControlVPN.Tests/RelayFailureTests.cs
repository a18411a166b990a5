/*
 * Checks how a viewer session fails against a relay that breaks the protocol. A one-shot loopback
 * WebSocket server waits for the viewer's first message and answers with either an acceptance
 * signed by an unrelated identity or a message one byte over the size limit. The test then waits
 * for the Failed status and its text. A second test shows that a refused connection leaves the
 * same session able to connect to the StandIn relay.
 */
using System.Net;
using System.Net.WebSockets;
using Avalonia.Headless.XUnit;
using RemoteControlVPN.Core;
using Veltevio.CrossPlatform.Services;
using Xunit;
using static RemoteControlVPN.Tests.TestApp;

namespace RemoteControlVPN.Tests;

public class RelayFailureTests
{
    /// <summary>
    /// Builds a signed SessionAccepted message from a newly created identity with no tie to the
    /// requested code, passing its own exchange key as both host and client key.
    /// </summary>
    private static byte[] ForgedAcceptance()
    {
        using var impostor = DeviceIdentity.Create();
        using var keyExchange = new SessionKeyExchange();
        return RelayProtocol.Serialize(new RelayMessage
        {
            Type = RelayMessageTypes.SessionAccepted, Role = "client", RequestId = "r1", SessionId = Guid.NewGuid().ToString("D"),
            SessionToken = "t", IdentityPublicKey = impostor.PublicKey, KeyExchangePublicKey = keyExchange.PublicKey,
            KeyExchangeSignature = keyExchange.SignHostOffer(impostor, "r1", keyExchange.PublicKey)
        });
    }

    [AvaloniaTheory]
    [InlineData(false, "Connessione interrotta: Firma del PC remoto non valida.")]
    [InlineData(true, "Connessione interrotta: Messaggio del relay troppo grande.")]
    public async Task Session_FailsOnAForgedHostOrAnOversizedMessage(bool oversized, string expected)
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Which payload is sent is chosen by the theory data.
        var payload = oversized ? new byte[RelayProtocol.MaxControlMessageBytes + 1] : ForgedAcceptance();
        _ = Task.Run(async () =>
        {
            // Reading the viewer's first message before replying makes the reply arrive after the
            // request has been sent.
            var socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            await socket.ReceiveAsync(new byte[64 * 1024], CancellationToken.None);
            await socket.SendAsync(payload, WebSocketMessageType.Text, true, CancellationToken.None);
        });

        await using var session = new VeltevioViewerSession();
        var failures = new List<string>();
        // The handler may run off the test thread, so the list is locked on every access.
        session.StatusChanged += status => { if (status.State == ViewerState.Failed) lock (failures) failures.Add(status.Message); };
        await session.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), "123456789", "test");
        await UntilAsync(() => { lock (failures) return failures.Count > 0; });
        Assert.Equal(expected, failures[0]);
        Assert.False(session.IsConnected);
    }

    [AvaloniaFact]
    public async Task Session_UnreachableRelayLeavesItReadyForANewRequest()
    {
        await using var session = new VeltevioViewerSession();
        // FreePort returns a port with no listener, so the connection is refused and throws.
        await Assert.ThrowsAnyAsync<WebSocketException>(() => session.ConnectAsync(new Uri($"ws://127.0.0.1:{FreePort()}/"), StandIn.Code, "test"));
        // The same instance then connects to the StandIn relay, showing that the failed attempt
        // left it reusable.
        await session.ConnectAsync(StandIn.RelayUri, StandIn.Code, "test");
        await UntilAsync(() => session.IsConnected);
    }
}
