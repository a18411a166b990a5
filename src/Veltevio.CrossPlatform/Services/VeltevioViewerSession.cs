/*
 * Runs the viewer side of a remote session over a relay. ConnectAsync opens the relay, subscribes
 * handlers and sends a signed session request. The host's accepted reply is verified and turned
 * into a SessionCipher, and a decrypted permissions message marks the session authenticated. From
 * then on, mouse, text and key calls go out as encrypted secure.control envelopes, and incoming
 * frames are decrypted and raised as events. Relay handlers and public calls share the relay,
 * cipher, token, permissions and authenticated flag, and ResetAsync clears all of them on
 * disconnect, dispose or reconnect.
 */
using RemoteControlVPN.Core;
using System.Net.WebSockets;
using System.Security.Cryptography;

namespace Veltevio.CrossPlatform.Services;

public sealed class VeltevioViewerSession : IAsyncDisposable
{
    private RelayConnection? _relay;
    private DeviceIdentity? _identity;
    private SessionKeyExchange? _keyExchange;
    private SessionCipher? _cipher;
    private string? _requestedCode;
    private string? _sessionId;
    private string? _sessionToken;
    private bool _authenticated;
    /// <summary>
    /// Stays at the attended default until the host sends a profile, and ResetAsync restores it.
    /// </summary>
    private SessionPermissionProfile _permissions = SessionPermissionProfile.AttendedDefault;
    public event Action<ViewerStatus>? StatusChanged;
    public event Action<byte[]>? FrameReceived;
    public event Action<SessionPermissionProfile>? PermissionsChanged;
    public bool IsConnected => _authenticated && _relay?.State == WebSocketState.Open;

    public async Task ConnectAsync(Uri relayUri, string accessCode, string clientName, CancellationToken cancellationToken = default)
    {
        // One instance handles one session at a time: an active session refuses a second connect,
        // while a rejected, failed or dropped one is reset so the new request can start.
        if (IsConnected) throw new InvalidOperationException("Una sessione Veltevio è già attiva.");
        // A leftover relay from a previous attempt is torn down; session.end goes out only if that
        // attempt had received a session token.
        if (_relay is not null) await ResetAsync(true);
        // The normalized code is the one sent in the request and signed into the client offer.
        string code = AccessCode.Normalize(accessCode);
        if (string.IsNullOrWhiteSpace(clientName)) clientName = "Veltevio mobile";
        StatusChanged?.Invoke(new ViewerStatus(ViewerState.Connecting, "Connessione al relay Veltevio…"));
        // Fresh identity and key-exchange keys are made for every attempt; ResetAsync disposes
        // them.
        _identity = DeviceIdentity.Create();
        _keyExchange = new SessionKeyExchange();
        _requestedCode = code;
        var relay = new RelayConnection();
        // The field is set before connecting so that the catch block's reset also disposes a relay
        // whose connect or send failed.
        _relay = relay;
        relay.ControlMessageReceived += HandleControlMessage;
        relay.FrameReceived += HandleFrame;
        relay.Disconnected += HandleDisconnected;
        try
        {
            await relay.ConnectAsync(relayUri, cancellationToken);
            StatusChanged?.Invoke(new ViewerStatus(ViewerState.WaitingForConsent, "Richiesta inviata: attendo l'approvazione sul PC remoto."));
            await relay.SendAsync(new RelayMessage
            {
                Type = "session.request",
                Code = code,
                ClientName = clientName.Trim(),
                AccessMode = "attended",
                IdentityPublicKey = _identity.PublicKey,
                KeyExchangePublicKey = _keyExchange.PublicKey,
                KeyExchangeSignature = _keyExchange.SignClientOffer(_identity, code)
            }, cancellationToken);
        }
        catch
        {
            // No token exists yet at this stage, so there is no session.end to send.
            await ResetAsync(false);
            throw;
        }
    }

    public async Task SendMouseAsync(string action, double x, double y, string? button = null, int delta = 0, CancellationToken cancellationToken = default)
    {
        // Unlike the keyboard paths, this returns silently when not allowed. Coordinates are
        // normalized and clamped, e.g. x = 1.3 becomes 1.0 and y = -0.2 becomes 0.0.
        if (!_authenticated || !_permissions.Input) return;
        await SendSecureAsync(new RelayMessage { Type = "input.mouse", Mouse = new MouseInputMessage { Action = action, X = Math.Clamp(x, 0.0, 1.0), Y = Math.Clamp(y, 0.0, 1.0), Button = button, Delta = delta } }, cancellationToken);
    }
    public async Task SendTextAsync(string text, CancellationToken cancellationToken = default)
    {
        // Text needs both input and clipboard rights, because it is placed on the remote clipboard
        // and then followed by a key sequence.
        if (!_authenticated || !_permissions.Input || !_permissions.Clipboard) throw new InvalidOperationException("Il PC remoto non ha autorizzato tastiera e clipboard.");
        if (string.IsNullOrEmpty(text) || text.Length > RelayProtocol.MaxClipboardCharacters) throw new ArgumentOutOfRangeException(nameof(text), "Il testo da inviare non e' valido.");
        await SendSecureAsync(new RelayMessage { Type = "clipboard.text", Text = text }, cancellationToken);
        // Two keys are pressed in order and released in reverse, after the clipboard message has
        // been sent.
        await SendKeyboardSequenceAsync([
            new KeyboardInputMessage { Action = "down", VirtualKey = 0x11 },
            new KeyboardInputMessage { Action = "down", VirtualKey = 0x56 },
            new KeyboardInputMessage { Action = "up", VirtualKey = 0x56 },
            new KeyboardInputMessage { Action = "up", VirtualKey = 0x11 }
        ], cancellationToken);
    }

    public Task SendKeyPressAsync(int virtualKey, CancellationToken cancellationToken = default)
    {
        // Only codes 1 to 255 pass; 0 or 256 throws.
        if (virtualKey is < 1 or > 0xFF) throw new ArgumentOutOfRangeException(nameof(virtualKey));
        return SendKeyboardSequenceAsync([
            new KeyboardInputMessage { Action = "down", VirtualKey = virtualKey },
            new KeyboardInputMessage { Action = "up", VirtualKey = virtualKey }
        ], cancellationToken);
    }

    private Task SendKeyboardSequenceAsync(IReadOnlyList<KeyboardInputMessage> sequence, CancellationToken cancellationToken)
    {
        if (!_authenticated || !_permissions.Input) throw new InvalidOperationException("Il PC remoto non ha autorizzato la tastiera.");
        if (!RelayProtocol.IsValidKeyboardSequence(sequence)) throw new InvalidDataException("Sequenza tastiera non valida.");
        return SendSecureAsync(new RelayMessage { Type = "input.keyboard.sequence", KeyboardSequence = sequence }, cancellationToken);
    }

    /// <summary>
    /// Sends session.end when a token is held, then clears all state.
    /// </summary>
    public Task DisconnectAsync() => ResetAsync(true);

    private void HandleControlMessage(RelayMessage message)
    {
        // Message types not listed here are ignored.
        switch (message.Type)
        {
            case "session.requested":
                StatusChanged?.Invoke(new ViewerStatus(ViewerState.WaitingForConsent, "In attesa del consenso sul PC remoto…")); break;
            // A session.accepted without the client role matches no case and is ignored.
            case "session.accepted" when message.Role == "client":
                EstablishCipher(message);
                StatusChanged?.Invoke(new ViewerStatus(ViewerState.WaitingForConsent, "Canale cifrato attivo: ricezione permessi…"));
                break;
            case "secure.control": HandleSecureControl(message); break;
            case "session.rejected": StatusChanged?.Invoke(new ViewerStatus(ViewerState.Failed, message.Reason ?? "Richiesta rifiutata dal PC remoto.")); break;
            // Only the flag is cleared; keys and relay remain until a reset.
            case "session.ended": _authenticated = false; StatusChanged?.Invoke(new ViewerStatus(ViewerState.Disconnected, message.Reason ?? "Sessione terminata.")); break;
            case "error": StatusChanged?.Invoke(new ViewerStatus(ViewerState.Failed, message.Error ?? "Errore del relay Veltevio.")); break;
        }
    }

    private void EstablishCipher(RelayMessage message)
    {
        // Every handshake field must be present; _keyExchange is null once a cipher has been
        // built, so a repeated acceptance fails here.
        if (_keyExchange is null || string.IsNullOrWhiteSpace(_requestedCode) || string.IsNullOrWhiteSpace(message.RequestId) || string.IsNullOrWhiteSpace(message.SessionId) || string.IsNullOrWhiteSpace(message.SessionToken) || string.IsNullOrWhiteSpace(message.IdentityPublicKey) || string.IsNullOrWhiteSpace(message.KeyExchangePublicKey) || string.IsNullOrWhiteSpace(message.KeyExchangeSignature)) throw new InvalidDataException("Handshake Veltevio incompleto.");
        // Checks that the host's key-exchange key is signed by its identity key, together with the
        // request id and this client's own public key.
        if (!SessionKeyExchange.VerifyHostOffer(message.IdentityPublicKey, message.RequestId, message.KeyExchangePublicKey, _keyExchange.PublicKey, message.KeyExchangeSignature)) throw new CryptographicException("Firma del PC remoto non valida.");
        // The master key is derived with the session id and is zeroed in the finally block,
        // whether or not the cipher is built.
        byte[] masterKey = _keyExchange.DeriveMasterKey(message.KeyExchangePublicKey, message.SessionId);
        try { _cipher = new SessionCipher(masterKey, "client"); _sessionId = message.SessionId; _sessionToken = message.SessionToken; }
        finally { CryptographicOperations.ZeroMemory(masterKey); _keyExchange.Dispose(); _keyExchange = null; }
    }

    private void HandleSecureControl(RelayMessage envelope)
    {
        try
        {
            // An envelope that arrives before the cipher exists is treated as a failed session.
            if (_cipher is null || string.IsNullOrWhiteSpace(envelope.Ciphertext)) throw new CryptographicException("Envelope cifrato assente.");
            var payload = _cipher.DecryptControl(envelope.Ciphertext);
            // Other decrypted payload types are ignored here.
            if (payload.Type == "session.permissions" && payload.Permissions is not null)
            {
                _permissions = payload.Permissions;
                // This is the only place the flag becomes true, so input and frames stay blocked
                // until permissions arrive over the encrypted channel.
                _authenticated = true;
                PermissionsChanged?.Invoke(_permissions);
                StatusChanged?.Invoke(new ViewerStatus(ViewerState.Connected, "Sessione cifrata attiva."));
                // The handler is synchronous, so the monitor-list request is started without being
                // awaited.
                _ = SendSecureAsync(new RelayMessage { Type = "monitor.list.request" });
            }
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException or FormatException)
        {
            // A bad payload only clears the flag; the relay stays open until a reset.
            _authenticated = false;
            StatusChanged?.Invoke(new ViewerStatus(ViewerState.Failed, "Payload remoto non valido: sessione interrotta."));
        }
    }

    private void HandleFrame(byte[] encryptedFrame)
    {
        // Frames are dropped silently before authentication, without view permission, or when no
        // cipher exists.
        if (!_authenticated || !_permissions.ViewScreen || _cipher is null) return;
        try { FrameReceived?.Invoke(_cipher.DecryptFrame(encryptedFrame)); }
        catch (CryptographicException) { StatusChanged?.Invoke(new ViewerStatus(ViewerState.Failed, "Frame remoto non valido.")); }
    }

    private void HandleDisconnected(Exception? exception)
    {
        // Only the authenticated flag is cleared here; keys and the relay stay in place until
        // DisconnectAsync, DisposeAsync or the next ConnectAsync resets them.
        _authenticated = false;
        // A null exception means a normal close; otherwise the status becomes Failed and carries
        // the exception message.
        StatusChanged?.Invoke(exception is null ? new ViewerStatus(ViewerState.Disconnected, "Relay disconnesso.") : new ViewerStatus(ViewerState.Failed, "Connessione interrotta: " + exception.Message));
    }

    private async Task SendSecureAsync(RelayMessage message, CancellationToken cancellationToken = default)
    {
        // Does nothing before acceptance or after a reset, when the relay, cipher or token is
        // missing.
        if (_relay is null || _cipher is null || string.IsNullOrWhiteSpace(_sessionToken)) return;
        // The token travels beside the ciphertext, while the inner message type stays encrypted.
        await _relay.SendAsync(new RelayMessage { Type = "secure.control", SessionToken = _sessionToken, Ciphertext = _cipher.EncryptControl(message) }, cancellationToken);
    }

    private async Task ResetAsync(bool sendSessionEnd)
    {
        var relay = _relay;
        var token = _sessionToken;
        // The field is cleared first, so IsConnected turns false at once and a second reset finds
        // no relay to dispose.
        _relay = null;
        if (sendSessionEnd && relay is not null && !string.IsNullOrWhiteSpace(token))
        {
            // A failed send is swallowed so that disposal and key cleanup still run.
            try { await relay.SendAsync(new RelayMessage { Type = "session.end", SessionToken = token, Reason = "Disconnesso dal client multipiattaforma" }); }
            catch { }
        }
        if (relay is not null) await relay.DisposeAsync();
        _cipher?.Dispose(); _cipher = null;
        _keyExchange?.Dispose(); _keyExchange = null;
        _identity?.Dispose(); _identity = null;
        _requestedCode = null; _sessionId = null; _sessionToken = null; _authenticated = false;
        _permissions = SessionPermissionProfile.AttendedDefault;
        StatusChanged?.Invoke(new ViewerStatus(ViewerState.Disconnected, "Pronto per una nuova connessione."));
    }

    /// <summary>
    /// Disposing behaves like DisconnectAsync, including the session.end attempt.
    /// </summary>
    public async ValueTask DisposeAsync() => await ResetAsync(true);
}
