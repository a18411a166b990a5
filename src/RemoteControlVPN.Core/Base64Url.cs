namespace RemoteControlVPN.Core;

/// <summary>
/// Codifica Base64 senza padding e compatibile con stringhe URL e JSON.
/// </summary>
public static class Base64Url
{
    /// <summary>
    /// Codifica i byte usando l'alfabeto Base64Url.
    /// </summary>
    /// <param name="value">Dati binari da codificare.</param>
    /// <returns>Stringa senza padding.</returns>
    public static string Encode(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>
    /// Decodifica una stringa Base64Url con o senza padding.
    /// </summary>
    /// <param name="value">Stringa Base64Url.</param>
    /// <returns>Byte decodificati.</returns>
    public static byte[] Decode(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // A length of 1 modulo 4 cannot come from any byte sequence, so it is rejected rather than
        // padded.
        var padding = (normalized.Length % 4) switch
        {
            0 => string.Empty,
            2 => "==",
            3 => "=",
            _ => throw new FormatException("Valore Base64Url non valido.")
        };

        // Standard Base64 input with '+' or '/' also decodes, since those characters pass through
        // the replacements unchanged.
        return Convert.FromBase64String(normalized + padding);
    }
}
