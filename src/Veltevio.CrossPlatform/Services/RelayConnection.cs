using RemoteControlVPN.Core;
using System.Net.WebSockets;

namespace Veltevio.CrossPlatform.Services;

/// <summary>
/// WebSocket verso il relay: messaggi di controllo JSON come testo, frame cifrati come binario.
/// </summary>
public sealed class RelayConnection : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// A WebSocket allows one send at a time, and pointer moves are sent without awaiting, so
    /// every send waits for the previous one.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private Task? _receiveLoop;
    private volatile bool _closing;

    public event Action<RelayMessage>? ControlMessageReceived;
    public event Action<byte[]>? FrameReceived;
    /// <summary>
    /// Raised once when the relay closes (null) or the connection fails; not raised by DisposeAsync.
    /// </summary>
    public event Action<Exception?>? Disconnected;

    public WebSocketState State => _socket.State;

    public async Task ConnectAsync(Uri relayUri, CancellationToken cancellationToken)
    {
        await _socket.ConnectAsync(relayUri, cancellationToken);
        _receiveLoop = Task.Run(ReceiveLoopAsync);
    }

    public async Task SendAsync(RelayMessage message, CancellationToken cancellationToken = default)
    {
        var payload = RelayProtocol.Serialize(message);
        if (payload.Length > RelayProtocol.MaxControlMessageBytes)
        {
            throw new InvalidDataException("Messaggio di controllo troppo grande.");
        }

        await _sendLock.WaitAsync(cancellationToken);
        try { await _socket.SendAsync(payload, WebSocketMessageType.Text, true, cancellationToken); }
        finally { _sendLock.Release(); }
    }

    private async Task ReceiveLoopAsync()
    {
        Exception? failure = null;
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await _socket.ReceiveAsync(buffer, _stop.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }

                // Control messages and frames have their own limits, checked before the message
                // is complete so an oversized one is never buffered whole.
                var limit = result.MessageType == WebSocketMessageType.Text ? RelayProtocol.MaxControlMessageBytes : RelayProtocol.MaxFrameBytes;
                if (message.Length + result.Count > limit)
                {
                    throw new InvalidDataException("Messaggio del relay troppo grande.");
                }

                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }

                var payload = message.ToArray();
                message.SetLength(0);
                // A handler that throws ends the connection like a receive failure.
                if (result.MessageType == WebSocketMessageType.Text) ControlMessageReceived?.Invoke(RelayProtocol.Deserialize(payload));
                else FrameReceived?.Invoke(payload);
            }
        }
        catch (Exception ex)
        {
            failure = ex;
            _socket.Abort();
        }

        if (!_closing)
        {
            Disconnected?.Invoke(failure);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _closing = true;
        if (_socket.State == WebSocketState.Open)
        {
            // The close frame goes after any send in progress, so a last session.end still leaves.
            await _sendLock.WaitAsync();
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            finally { _sendLock.Release(); }
        }

        if (_receiveLoop is not null)
        {
            // The relay answers the close frame; a relay that does not is cut off after two seconds.
            _stop.CancelAfter(TimeSpan.FromSeconds(2));
            await _receiveLoop;
        }

        _socket.Dispose();
        _stop.Dispose();
    }
}
