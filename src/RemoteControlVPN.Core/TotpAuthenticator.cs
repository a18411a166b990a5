/*
 * Generates, encodes and checks time-based one-time codes. Secrets are kept as unpadded Base32
 * text. ComputeCode and VerifyCode both decode that text to bytes and pass it to
 * ComputeCodeForStep, which hashes the time-step counter with HMAC-SHA1 and cuts the hash down to
 * a decimal code. ComputeCode takes a digit count and period, while VerifyCode uses six digits and
 * 30-second steps and scans neighbouring steps.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace RemoteControlVPN.Core;

public static class TotpAuthenticator
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string GenerateSecret(int byteLength = 20)
    {
        // The default of 20 bytes encodes to exactly 32 Base32 characters.
        if (byteLength is < 16 or > 64)
        {
            throw new ArgumentOutOfRangeException(nameof(byteLength));
        }

        return Base32Encode(RandomNumberGenerator.GetBytes(byteLength));
    }

    public static string ComputeCode(
        string base32Secret,
        DateTimeOffset timestamp,
        int digits = 6,
        int periodSeconds = 30) =>
        ComputeCode(Base32Decode(base32Secret), timestamp, digits, periodSeconds);

    public static bool VerifyCode(
        string base32Secret,
        string code,
        DateTimeOffset timestamp,
        out long matchedTimeStep,
        int allowedDriftSteps = 1)
    {
        matchedTimeStep = -1;
        // A malformed code or a drift outside 0 to 2 fails before the secret is decoded, leaving
        // matchedTimeStep at -1.
        if (code is not { Length: 6 }
            || !code.All(char.IsAsciiDigit)
            || allowedDriftSteps is < 0 or > 2)
        {
            return false;
        }

        var secret = Base32Decode(base32Secret);
        // Example: timestamp 1,000,000,000 gives step 33,333,333, so a drift of 1 checks steps
        // 33,333,332 to 33,333,334, earliest first, and reports the first match.
        var currentStep = timestamp.ToUnixTimeSeconds() / 30;
        for (var offset = -allowedDriftSteps; offset <= allowedDriftSteps; offset++)
        {
            var timeStep = currentStep + offset;
            var expected = ComputeCodeForStep(secret, timeStep, digits: 6);
            if (CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(expected),
                Encoding.ASCII.GetBytes(code)))
            {
                matchedTimeStep = timeStep;
                return true;
            }
        }

        return false;
    }

    public static byte[] Base32Decode(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Spaces, hyphens and trailing '=' are dropped and letters are upper-cased, so "mzxw 6==="
        // decodes the same as "MZXW6".
        var normalized = new string(value
            .Where(character => character is not (' ' or '-'))
            .ToArray())
            .TrimEnd('=')
            .ToUpperInvariant();
        if (normalized.Length == 0)
        {
            throw new FormatException("Segreto TOTP vuoto.");
        }

        var bytes = new List<byte>(normalized.Length * 5 / 8);
        var buffer = 0;
        var bits = 0;
        foreach (var character in normalized)
        {
            var index = Base32Alphabet.IndexOf(character);
            if (index < 0)
            {
                throw new FormatException("Segreto TOTP Base32 non valido.");
            }

            // Each character adds 5 bits. Once 8 are held, the top 8 become a byte and the mask
            // keeps only the leftover bits. "MZXW6" gives 25 bits, which makes three bytes and
            // discards the final bit.
            buffer = (buffer << 5) | index;
            bits += 5;
            if (bits < 8)
            {
                continue;
            }

            bits -= 8;
            bytes.Add((byte)(buffer >> bits));
            buffer &= (1 << bits) - 1;
        }

        return bytes.ToArray();
    }

    public static string Base32Encode(ReadOnlySpan<byte> value)
    {
        if (value.IsEmpty)
        {
            throw new ArgumentException("Valore Base32 vuoto.", nameof(value));
        }

        // No '=' padding is written. One input byte yields one full character plus a final one,
        // whose 3 leftover bits are shifted up and filled with two zero bits.
        var output = new StringBuilder((value.Length * 8 + 4) / 5);
        var buffer = 0;
        var bits = 0;
        foreach (var item in value)
        {
            buffer = (buffer << 8) | item;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                output.Append(Base32Alphabet[(buffer >> bits) & 31]);
                buffer &= (1 << bits) - 1;
            }
        }

        if (bits > 0)
        {
            output.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        }

        return output.ToString();
    }

    private static string ComputeCode(
        ReadOnlySpan<byte> secret,
        DateTimeOffset timestamp,
        int digits,
        int periodSeconds)
    {
        if (digits is < 6 or > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(digits));
        }

        if (periodSeconds is < 15 or > 120)
        {
            throw new ArgumentOutOfRangeException(nameof(periodSeconds));
        }

        return ComputeCodeForStep(secret, timestamp.ToUnixTimeSeconds() / periodSeconds, digits);
    }

    private static string ComputeCodeForStep(ReadOnlySpan<byte> secret, long timeStep, int digits)
    {
        Span<byte> counter = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, timeStep);
        var hash = HMACSHA1.HashData(secret, counter);
        // The low nibble of the last byte of the 20-byte SHA-1 hash gives an offset of 0 to 15, so
        // the 4 bytes read always fit inside the hash. Masking off the top bit keeps the value
        // non-negative.
        var offset = hash[^1] & 0x0F;
        var binary = BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset, 4)) & int.MaxValue;
        var divisor = digits == 8 ? 100_000_000 : digits == 7 ? 10_000_000 : 1_000_000;
        // The remainder is zero-padded, so 1234 with six digits gives "001234".
        return (binary % divisor).ToString($"D{digits}", System.Globalization.CultureInfo.InvariantCulture);
    }
}
