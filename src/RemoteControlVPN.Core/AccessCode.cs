using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;

namespace RemoteControlVPN.Core;

/// <summary>
/// Genera e valida l'identificativo visibile di un dispositivo.
/// </summary>
public static class AccessCode
{
    /// <summary>
    /// Numero di cifre previsto dalla specifica AnyDesk-like.
    /// </summary>
    public const int Length = 9;

    /// <summary>
    /// Genera un codice completamente casuale tramite <see cref="RandomNumberGenerator" />.
    /// </summary>
    /// <returns>Codice decimale di nove cifre, senza zeri iniziali.</returns>
    public static string Create() =>
        RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Deriva il codice pubblico da una chiave identita'.
    /// </summary>
    /// <param name="identityPublicKey">Chiave pubblica identita' codificata Base64Url.</param>
    /// <returns>Codice di nove cifre stabile per quella identita'.</returns>
    public static string FromIdentityPublicKey(string identityPublicKey)
    {
        // A null, empty or whitespace key is rejected here before decoding, so the failure is an
        // ArgumentException rather than a Base64 error.
        ArgumentException.ThrowIfNullOrWhiteSpace(identityPublicKey);

        // The hash runs over the decoded key bytes, so the same key written with or without
        // padding yields the same code.
        var hash = SHA256.HashData(Base64Url.Decode(identityPublicKey));
        var value = BinaryPrimitives.ReadUInt64BigEndian(hash);
        // Maps the first eight hash bytes into 100000000..999999999, so the derived code never
        // starts with zero and always passes TryNormalize; e.g. value 1234567890 gives 100000000 +
        // 334567890 = 434567890.
        var code = 100_000_000UL + value % 900_000_000UL;

        return code.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Genera un codice non ancora registrato, usando <see cref="RandomNumberGenerator" />.
    /// </summary>
    /// <param name="isAlreadyUsed">Callback che indica se il codice e' gia' presente nel registro.</param>
    /// <param name="maxAttempts">Limite prudente per ridurre i cicli di collisione.</param>
    /// <returns>Codice valido e non occupato.</returns>
    public static string CreateUnique(Func<string, bool> isAlreadyUsed, int maxAttempts = 128)
    {
        ArgumentNullException.ThrowIfNull(isAlreadyUsed);
        if (maxAttempts < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxAttempts));
        }

        // Each try draws a fresh random code; repeats are possible, so the limit bounds the calls
        // to isAlreadyUsed rather than the number of distinct codes tried.
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            var code = Create();
            if (!isAlreadyUsed(code))
            {
                return code;
            }
        }

        // Reaching here means every one of maxAttempts codes was reported as used.
        throw new InvalidOperationException("Impossibile generare un codice di accesso univoco.");
    }

    /// <summary>
    /// Normalizza un input rimuovendo spazi e trattini prima della verifica.
    /// </summary>
    /// <param name="value">Valore digitato o letto da un appunto.</param>
    /// <param name="code">Codice canonico se il valore e' valido.</param>
    /// <returns><see langword="true" /> quando il codice contiene nove cifre valide.</returns>
    public static bool TryNormalize(string? value, out string code)
    {
        code = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        Span<char> digits = stackalloc char[Length];
        var count = 0;
        // Only spaces and hyphens are skipped inside the value; other whitespace such as tabs
        // makes the input invalid, while Trim removes any leading or trailing whitespace.
        foreach (var character in value.Trim())
        {
            if (character is ' ' or '-')
            {
                continue;
            }

            // The count check stops a tenth digit from overrunning the nine-slot stack buffer, so
            // over-long input fails at once.
            if (!char.IsAsciiDigit(character) || count >= Length)
            {
                return false;
            }

            digits[count++] = character;
        }

        // Fewer than nine digits, or a leading zero, is rejected, matching the range produced by
        // Create and FromIdentityPublicKey.
        if (count != Length || digits[0] == '0')
        {
            return false;
        }

        code = new string(digits);
        return true;
    }

    /// <summary>
    /// Restituisce il codice canonico oppure lancia un'eccezione descrittiva.
    /// </summary>
    /// <param name="value">Valore da validare.</param>
    /// <returns>Codice di nove cifre.</returns>
    public static string Normalize(string? value)
    {
        if (!TryNormalize(value, out var code))
        {
            throw new FormatException("Il codice di accesso deve contenere esattamente 9 cifre e non puo' iniziare con zero.");
        }

        return code;
    }

    /// <summary>
    /// Formatta il codice in gruppi da tre cifre.
    /// </summary>
    /// <param name="value">Codice da formattare.</param>
    /// <returns>Gruppi separati da spazi.</returns>
    public static string Format(string value)
    {
        // Normalizing first lets callers pass already-grouped input, e.g. "123-456-789" becomes
        // "123 456 789"; invalid input throws FormatException.
        var normalized = Normalize(value);
        return $"{normalized[..3]} {normalized[3..6]} {normalized[6..]}";
    }
}
