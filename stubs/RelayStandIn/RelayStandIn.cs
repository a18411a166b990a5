// Stand-in, not the product: a small local replacement for the Veltevio relay server and, behind
// it, the remote PC's host program, neither of which is in this repository. It listens on
// 127.0.0.1 only, has one host identity, consents to every request for its own ID, sends one
// picture as an encrypted frame and prints every message the viewer sends, decrypted.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using RemoteControlVPN.Core;

namespace Veltevio.Stubs;

public sealed class RelayStandIn : IDisposable
{
    public const int DefaultPort = 5870;
    public const string RelayPath = "/remote-control-vpn/relay";
    private readonly HttpListener _listener = new();
    private readonly DeviceIdentity _identity = DeviceIdentity.Create();
    private readonly byte[] _picture;
    private readonly Action<string> _print;

    public RelayStandIn(int port, byte[] picture, Action<string> print)
    {
        _picture = picture;
        _print = print;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        RelayUri = new Uri($"ws://127.0.0.1:{port}{RelayPath}");
        Code = AccessCode.FromIdentityPublicKey(_identity.PublicKey);
    }

    public Uri RelayUri { get; }

    /// <summary>
    /// The 9-digit ID of the stand-in's remote PC.
    /// </summary>
    public string Code { get; }

    public void Start()
    {
        _listener.Start();
        _print($"Stand-in relay Veltevio in ascolto su {RelayUri}");
        _print($"ID del PC remoto: {AccessCode.Format(Code)}");
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }

            if (!context.Request.IsWebSocketRequest || context.Request.Url?.AbsolutePath.TrimEnd('/') != RelayPath)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                continue;
            }

            _ = ServeAsync(context);
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        SessionCipher? cipher = null;
        string? token = null;
        try
        {
            using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            while (await ReceiveAsync(socket) is { } message)
            {
                if (message.Type == RelayMessageTypes.SessionRequest)
                {
                    cipher?.Dispose();
                    (cipher, token) = await AcceptRequestAsync(socket, message);
                }
                else if (message.Type is RelayMessageTypes.SecureControl or RelayMessageTypes.SessionEnd
                    && (cipher is null || message.SessionToken != token))
                {
                    _print($"{message.Type}: token di sessione non valido");
                    await SendAsync(socket, new RelayMessage { Type = RelayMessageTypes.Error, Error = "Token di sessione non valido." });
                }
                else if (message.Type == RelayMessageTypes.SecureControl)
                {
                    _print(Describe(cipher!.DecryptControl(message.Ciphertext ?? string.Empty)));
                }
                else if (message.Type == RelayMessageTypes.SessionEnd)
                {
                    _print($"session.end ({message.Reason})");
                    await SendAsync(socket, new RelayMessage { Type = RelayMessageTypes.SessionEnded, Reason = "Sessione terminata dal client." });
                    cipher!.Dispose();
                    (cipher, token) = (null, null);
                }
                else
                {
                    _print($"{message.Type}: ignorato");
                }
            }

            if (socket.State == WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }

            _print("viewer disconnesso");
        }
        catch (Exception ex)
        {
            _print($"connessione chiusa per errore: {ex.Message}");
        }
        finally
        {
            cipher?.Dispose();
        }
    }

    private async Task<(SessionCipher?, string?)> AcceptRequestAsync(WebSocket socket, RelayMessage request)
    {
        _print($"session.request per {request.Code} da {request.ClientName} ({request.AccessMode})");
        if (!AccessCode.TryNormalize(request.Code, out var code) || code != Code)
        {
            _print("session.rejected: ID sconosciuto");
            await SendAsync(socket, new RelayMessage { Type = RelayMessageTypes.SessionRejected, Reason = "Nessun PC remoto con questo ID Veltevio." });
            return (null, null);
        }

        if (request.IdentityPublicKey is null || request.KeyExchangePublicKey is null || request.KeyExchangeSignature is null
            || !SessionKeyExchange.VerifyClientOffer(request.IdentityPublicKey, code, request.KeyExchangePublicKey, request.KeyExchangeSignature))
        {
            _print("error: firma della richiesta non valida");
            await SendAsync(socket, new RelayMessage { Type = RelayMessageTypes.Error, Error = "Firma della richiesta non valida." });
            return (null, null);
        }

        var requestId = Guid.NewGuid().ToString("D");
        await SendAsync(socket, new RelayMessage { Type = "session.requested", RequestId = requestId });

        // The remote PC consents at once.
        using var keyExchange = new SessionKeyExchange();
        var sessionId = Guid.NewGuid().ToString("D");
        var token = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
        var masterKey = keyExchange.DeriveMasterKey(request.KeyExchangePublicKey, sessionId);
        var cipher = new SessionCipher(masterKey, "host");
        CryptographicOperations.ZeroMemory(masterKey);
        await SendAsync(socket, new RelayMessage
        {
            Type = RelayMessageTypes.SessionAccepted,
            Role = "client",
            RequestId = requestId,
            SessionId = sessionId,
            SessionToken = token,
            IdentityPublicKey = _identity.PublicKey,
            KeyExchangePublicKey = keyExchange.PublicKey,
            KeyExchangeSignature = keyExchange.SignHostOffer(_identity, requestId, request.KeyExchangePublicKey)
        });
        _print($"session.accepted: sessione {sessionId}");
        await SendAsync(socket, new RelayMessage
        {
            Type = RelayMessageTypes.SecureControl,
            SessionToken = token,
            Ciphertext = cipher.EncryptControl(new RelayMessage { Type = RelayMessageTypes.SessionPermissions, Permissions = SessionPermissionProfile.AttendedDefault })
        });
        await socket.SendAsync(cipher.EncryptFrame(_picture), WebSocketMessageType.Binary, true, CancellationToken.None);
        _print($"frame inviato: {_picture.Length} byte");
        return (cipher, token);
    }

    private static string Describe(RelayMessage message) => message.Type switch
    {
        RelayMessageTypes.InputMouse when message.Mouse is { } mouse =>
            FormattableString.Invariant($"input.mouse {mouse.Action} x={mouse.X:0.000} y={mouse.Y:0.000} button={mouse.Button} delta={mouse.Delta}"),
        RelayMessageTypes.InputKeyboardSequence when message.KeyboardSequence is { } sequence =>
            "input.keyboard.sequence " + string.Join(", ", sequence.Select(key => $"{key.Action} {key.VirtualKey}")),
        RelayMessageTypes.ClipboardText => $"clipboard.text {JsonSerializer.Serialize(message.Text)}",
        _ => message.Type
    };

    private static async Task<RelayMessage?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        using var payload = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            payload.Write(buffer, 0, result.Count);
            if (payload.Length > RelayProtocol.MaxControlMessageBytes)
            {
                throw new InvalidDataException("Messaggio di controllo troppo grande.");
            }

            if (result.EndOfMessage)
            {
                return RelayProtocol.Deserialize(payload.ToArray());
            }
        }
    }

    private static Task SendAsync(WebSocket socket, RelayMessage message) =>
        socket.SendAsync(RelayProtocol.Serialize(message), WebSocketMessageType.Text, true, CancellationToken.None);

    public void Dispose()
    {
        _listener.Close();
        _identity.Dispose();
    }
}
