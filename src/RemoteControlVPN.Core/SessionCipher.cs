/*
 * Encrypts control messages and frames between host and client with AES-GCM, using four keys
 * derived from one master key, one for each direction and channel. The constructor chooses the
 * send and receive keys from the role, so one side's send key is the other side's receive key.
 * Each send takes the next value of a per-channel counter, which is written into the envelope and
 * also forms the nonce. Each receive authenticates the envelope and then records its counter in
 * that channel's replay window. Dispose zeroes the keys, after which every public method throws.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RemoteControlVPN.Core;

/// <summary>
/// Protezione applicativa dei dati tra peer. Usa chiavi separate per direzione e contatori replay-safe.
/// </summary>
public sealed class SessionCipher : IDisposable
{
    private const byte EnvelopeVersion = 1;
    /// <summary>
    /// An envelope is one version byte, an eight-byte big-endian counter, a 16-byte tag, then
    /// ciphertext as long as the plaintext. A 100-byte frame becomes 125 bytes.
    /// </summary>
    private const int HeaderBytes = 1 + sizeof(ulong);
    private const int TagBytes = 16;
    private const int NonceBytes = 12;
    private const int ReplayWindow = 128;
    /// <summary>
    /// Each channel has its own associated data as well as its own keys, so a control envelope
    /// fails authentication in DecryptFrame, and a frame envelope fails in DecryptControl.
    /// </summary>
    private static readonly byte[] ControlAad = Encoding.UTF8.GetBytes("Veltevio.Control.v1");
    private static readonly byte[] FrameAad = Encoding.UTF8.GetBytes("Veltevio.Frame.v1");
    private readonly byte[] _sendControlKey;
    private readonly byte[] _receiveControlKey;
    private readonly byte[] _sendFrameKey;
    private readonly byte[] _receiveFrameKey;
    private readonly ReplayState _controlReplay = new();
    private readonly ReplayState _frameReplay = new();
    /// <summary>
    /// Counters start at zero so the first one sent is 1, because Decrypt rejects 0.
    /// </summary>
    private long _sendControlCounter;
    private long _sendFrameCounter;
    private bool _disposed;

    public SessionCipher(ReadOnlySpan<byte> masterKey, string role)
    {
        // HMAC-SHA256 expansion always yields 32-byte keys, so the derived keys are AES-256 keys.
        if (masterKey.Length < 32)
        {
            throw new ArgumentException("Chiave master troppo corta.", nameof(masterKey));
        }

        if (role is not ("host" or "client"))
        {
            throw new ArgumentException("Ruolo sessione non valido.", nameof(role));
        }

        // Each label yields a separate key, so no two directions or channels share a key and its
        // counter space.
        var hostToClientControl = Expand(masterKey, "host-to-client-control");
        var clientToHostControl = Expand(masterKey, "client-to-host-control");
        var hostToClientFrame = Expand(masterKey, "host-to-client-frame");
        var clientToHostFrame = Expand(masterKey, "client-to-host-frame");

        if (role == "host")
        {
            _sendControlKey = hostToClientControl;
            _receiveControlKey = clientToHostControl;
            _sendFrameKey = hostToClientFrame;
            _receiveFrameKey = clientToHostFrame;
        }
        else
        {
            _sendControlKey = clientToHostControl;
            _receiveControlKey = hostToClientControl;
            _sendFrameKey = clientToHostFrame;
            _receiveFrameKey = hostToClientFrame;
        }
    }

    public string EncryptControl(RelayMessage message)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The token and ciphertext fields are cleared before serializing, so they are not carried
        // inside the encrypted payload.
        var payload = RelayProtocol.Serialize(message with { SessionToken = null, Ciphertext = null });
        var counter = NextCounter(ref _sendControlCounter);
        return Base64Url.Encode(Encrypt(payload, _sendControlKey, counter, ControlAad));
    }

    public RelayMessage DecryptControl(string ciphertext)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var envelope = Base64Url.Decode(ciphertext);
        // Authentication and the replay check both run before the JSON is parsed.
        var plaintext = Decrypt(envelope, _receiveControlKey, ControlAad, _controlReplay);
        return RelayProtocol.Deserialize(plaintext);
    }

    public byte[] EncryptFrame(ReadOnlySpan<byte> frame)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Bad sizes are refused before a counter is consumed.
        if (frame.Length == 0 || frame.Length > RelayProtocol.MaxPlainFrameBytes)
        {
            throw new InvalidDataException("Frame non valido per la cifratura.");
        }

        var counter = NextCounter(ref _sendFrameCounter);
        return Encrypt(frame, _sendFrameKey, counter, FrameAad);
    }

    public byte[] DecryptFrame(ReadOnlySpan<byte> ciphertext)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var frame = Decrypt(ciphertext, _receiveFrameKey, FrameAad, _frameReplay);
        // The same size rules apply to the decrypted frame.
        if (frame.Length == 0 || frame.Length > RelayProtocol.MaxPlainFrameBytes)
        {
            throw new InvalidDataException("Frame decifrato non valido.");
        }

        return frame;
    }

    private static byte[] Encrypt(ReadOnlySpan<byte> plaintext, byte[] key, ulong counter, ReadOnlySpan<byte> aad)
    {
        var envelope = new byte[HeaderBytes + TagBytes + plaintext.Length];
        envelope[0] = EnvelopeVersion;
        BinaryPrimitives.WriteUInt64BigEndian(envelope.AsSpan(1, sizeof(ulong)), counter);

        var nonce = CreateNonce(counter);
        using var gcm = new AesGcm(key, TagBytes);
        gcm.Encrypt(
            nonce,
            plaintext,
            envelope.AsSpan(HeaderBytes + TagBytes),
            envelope.AsSpan(HeaderBytes, TagBytes),
            aad);
        return envelope;
    }

    private static byte[] Decrypt(ReadOnlySpan<byte> envelope, byte[] key, ReadOnlySpan<byte> aad, ReplayState replay)
    {
        // The envelope must hold at least one ciphertext byte beyond the 25 bytes of header and
        // tag, so an empty plaintext never decrypts.
        if (envelope.Length <= HeaderBytes + TagBytes || envelope[0] != EnvelopeVersion)
        {
            throw new CryptographicException("Envelope Veltevio non valido.");
        }

        var counter = BinaryPrimitives.ReadUInt64BigEndian(envelope.Slice(1, sizeof(ulong)));
        // NextCounter never produces zero.
        if (counter == 0)
        {
            throw new CryptographicException("Contatore envelope non valido.");
        }

        var nonce = CreateNonce(counter);
        var plaintext = new byte[envelope.Length - HeaderBytes - TagBytes];
        using var gcm = new AesGcm(key, TagBytes);
        // Decrypt throws on a bad tag, so only authentic envelopes reach the replay window. A
        // forged envelope cannot move it forward.
        gcm.Decrypt(nonce, envelope[(HeaderBytes + TagBytes)..], envelope.Slice(HeaderBytes, TagBytes), plaintext, aad);
        replay.Accept(counter);
        return plaintext;
    }

    private static byte[] CreateNonce(ulong counter)
    {
        var nonce = new byte[NonceBytes];
        // The first four nonce bytes stay zero and the counter fills the last eight. Nonces are
        // unique only while counters never repeat under one key.
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    private static byte[] Expand(ReadOnlySpan<byte> masterKey, string label)
    {
        using var hmac = new HMACSHA256(masterKey.ToArray());
        return hmac.ComputeHash(Encoding.UTF8.GetBytes($"Veltevio.Key.v1|{label}"));
    }

    private static ulong NextCounter(ref long counter)
    {
        // Interlocked gives concurrent senders distinct counters.
        var next = Interlocked.Increment(ref counter);
        // After long.MaxValue the increment wraps to a negative value, so the session stops
        // instead of reusing a nonce.
        if (next <= 0)
        {
            throw new CryptographicException("Contatore sessione esaurito.");
        }

        return unchecked((ulong)next);
    }

    public void Dispose()
    {
        // Later calls to Dispose do nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        CryptographicOperations.ZeroMemory(_sendControlKey);
        CryptographicOperations.ZeroMemory(_receiveControlKey);
        CryptographicOperations.ZeroMemory(_sendFrameKey);
        CryptographicOperations.ZeroMemory(_receiveFrameKey);
    }

    private sealed class ReplayState
    {
        private readonly object _sync = new();
        private readonly HashSet<ulong> _seen = [];
        private ulong _highest;

        public void Accept(ulong counter)
        {
            lock (_sync)
            {
                // A counter is refused if it is more than 128 below the highest seen or already
                // recorded. With highest 500, counter 371 is refused, 372 is accepted once, and
                // 600 is accepted and becomes the new highest.
                if (counter + ReplayWindow < _highest || !_seen.Add(counter))
                {
                    throw new CryptographicException("Envelope duplicato o fuori finestra.");
                }

                if (counter > _highest)
                {
                    _highest = counter;
                }

                // Counters that have fallen out of the window are pruned, which keeps the set at
                // no more than 129 values.
                _seen.RemoveWhere(value => value + ReplayWindow < _highest);
            }
        }
    }
}
