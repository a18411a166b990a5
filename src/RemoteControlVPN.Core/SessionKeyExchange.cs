using System.Security.Cryptography;
using System.Text;

namespace RemoteControlVPN.Core;

/// <summary>
/// Accordo di chiave ECDH P-256 effimero e firmato che fornisce la chiave master a <see cref="SessionCipher" />.
/// </summary>
public sealed class SessionKeyExchange : IDisposable
{
    /// <summary>
    /// Changing a label changes every transcript and invalidates all offers signed with it.
    /// </summary>
    private const string ClientOfferLabel = "veltevio-session-client-offer-v1";
    private const string HostOfferLabel = "veltevio-session-host-offer-v1";
    private const string MasterKeyLabel = "veltevio-session-master-v1";
    private readonly ECDiffieHellman _key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public SessionKeyExchange()
    {
        PublicKey = Base64Url.Encode(_key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// Chiave pubblica effimera SubjectPublicKeyInfo codificata in Base64Url.
    /// </summary>
    public string PublicKey { get; }

    /// <summary>
    /// Firma con l'identita' del client il codice richiesto e la chiave effimera del client.
    /// </summary>
    public string SignClientOffer(DeviceIdentity identity, string code)
    {
        ArgumentNullException.ThrowIfNull(identity);
        return identity.Sign(CreateClientTranscript(AccessCode.Normalize(code), PublicKey));
    }

    /// <summary>
    /// Verifica, lato Host, l'offerta firmata dal client per il codice indicato.
    /// </summary>
    public static bool VerifyClientOffer(string clientIdentityPublicKey, string code, string clientKeyExchangePublicKey, string signature) =>
        AccessCode.TryNormalize(code, out var normalized)
        && DeviceIdentity.Verify(clientIdentityPublicKey, CreateClientTranscript(normalized, clientKeyExchangePublicKey), signature);

    /// <summary>
    /// Firma, lato Host, la richiesta, la chiave effimera dell'Host e quella del client.
    /// </summary>
    public string SignHostOffer(DeviceIdentity identity, string requestId, string clientKeyExchangePublicKey)
    {
        ArgumentNullException.ThrowIfNull(identity);
        return identity.Sign(CreateHostTranscript(requestId, PublicKey, clientKeyExchangePublicKey));
    }

    /// <summary>
    /// Verifica che l'offerta dell'Host sia legata a questa richiesta e alla chiave effimera del client.
    /// </summary>
    public static bool VerifyHostOffer(
        string hostIdentityPublicKey,
        string requestId,
        string hostKeyExchangePublicKey,
        string clientKeyExchangePublicKey,
        string signature) =>
        DeviceIdentity.Verify(
            hostIdentityPublicKey,
            CreateHostTranscript(requestId, hostKeyExchangePublicKey, clientKeyExchangePublicKey),
            signature);

    /// <summary>
    /// Deriva 32 byte di chiave master dal segreto ECDH, legati all'identificativo di sessione.
    /// </summary>
    public byte[] DeriveMasterKey(string peerKeyExchangePublicKey, string sessionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        var peerKeyBytes = Base64Url.Decode(peerKeyExchangePublicKey);
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(peerKeyBytes, out var bytesRead);
        if (bytesRead != peerKeyBytes.Length || peer.KeySize != _key.KeySize)
        {
            throw new CryptographicException("Chiave effimera del peer non valida.");
        }

        return _key.DeriveKeyFromHmac(
            peer.PublicKey,
            HashAlgorithmName.SHA256,
            Encoding.UTF8.GetBytes($"{MasterKeyLabel}\n{sessionId}"));
    }

    private static string CreateClientTranscript(string normalizedCode, string clientKeyExchangePublicKey) =>
        $"{ClientOfferLabel}\n{normalizedCode}\n{clientKeyExchangePublicKey}";

    private static string CreateHostTranscript(string requestId, string hostKeyExchangePublicKey, string clientKeyExchangePublicKey) =>
        $"{HostOfferLabel}\n{requestId}\n{hostKeyExchangePublicKey}\n{clientKeyExchangePublicKey}";

    /// <inheritdoc />
    public void Dispose() => _key.Dispose();
}
