using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RemoteControlVPN.Core;

/// <summary>
/// Coppia ECDSA P-256 stabile per un dispositivo e relativa impronta pubblica.
/// </summary>
public sealed class DeviceIdentity : IDisposable
{
    private readonly ECDsa _signingKey;

    private DeviceIdentity(ECDsa signingKey)
    {
        _signingKey = signingKey;
        // The public key and fingerprint are computed once from the key supplied at construction
        // and are not refreshed afterwards.
        PublicKey = Base64Url.Encode(_signingKey.ExportSubjectPublicKeyInfo());
        Fingerprint = GetFingerprint(PublicKey);
    }

    /// <summary>
    /// Chiave pubblica SubjectPublicKeyInfo codificata in Base64Url.
    /// </summary>
    public string PublicKey { get; }

    /// <summary>
    /// Impronta SHA-256 visualizzata in gruppi leggibili.
    /// </summary>
    public string Fingerprint { get; }

    /// <summary>
    /// Genera una nuova identita' P-256.
    /// </summary>
    public static DeviceIdentity Create() =>
        new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>
    /// Importa una chiave privata PKCS#8 e verifica che non contenga byte residui.
    /// </summary>
    public static DeviceIdentity Import(ReadOnlySpan<byte> privateKey)
    {
        var key = ECDsa.Create();
        try
        {
            // ImportPkcs8PrivateKey accepts a prefix of the buffer, so the bytesRead check rejects
            // keys followed by extra data.
            key.ImportPkcs8PrivateKey(privateKey, out var bytesRead);
            if (bytesRead != privateKey.Length)
            {
                throw new CryptographicException("Chiave identita' con dati residui.");
            }

            return new DeviceIdentity(key);
        }
        catch
        {
            // The ECDsa instance is disposed here only on failure; on success the new
            // DeviceIdentity owns it and disposes it later.
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Esporta la chiave privata nel formato PKCS#8 non cifrato.
    /// </summary>
    public byte[] ExportPrivateKey() => _signingKey.ExportPkcs8PrivateKey();

    /// <summary>
    /// Firma un transcript testuale con ECDSA P-256/SHA-256.
    /// </summary>
    public string Sign(string transcript)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(transcript);
        var signature = _signingKey.SignData(Encoding.UTF8.GetBytes(transcript), HashAlgorithmName.SHA256);
        return Base64Url.Encode(signature);
    }

    /// <summary>
    /// Verifica una firma ECDSA P-256 senza eccezioni.
    /// </summary>
    public static bool Verify(string publicKey, string transcript, string signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            var publicKeyBytes = Base64Url.Decode(publicKey);
            // Trailing bytes after the SubjectPublicKeyInfo make the key invalid, as with Import.
            ecdsa.ImportSubjectPublicKeyInfo(publicKeyBytes, out var bytesRead);
            if (bytesRead != publicKeyBytes.Length)
            {
                return false;
            }

            return ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(transcript),
                Base64Url.Decode(signature),
                HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Calcola l'impronta SHA-256 della chiave pubblica Veltevio.
    /// </summary>
    public static string GetFingerprint(string publicKey)
    {
        var hash = SHA256.HashData(Base64Url.Decode(publicKey));
        // Only the first 8 hash bytes are shown, as four groups of four hex digits, for example
        // "A1B2-C3D4-E5F6-0718".
        return string.Join("-", Convert.ToHexString(hash).Chunk(4).Take(4).Select(chars => new string(chars)));
    }

    /// <inheritdoc />
    public void Dispose() => _signingKey.Dispose();
}
