/*
 * Stores and checks passwords as salted PBKDF2-SHA256 hashes. Create validates a password, draws a
 * 16-byte random salt and derives a 32-byte hash at 600,000 iterations, keeping salt and hash as
 * Base64 in the record. Verify decodes them, recomputes with the stored iteration count and
 * compares in fixed time.
 */
using System.Security.Cryptography;
using System.Text;

namespace RemoteControlVPN.Core;

public sealed record PasswordCredential(int Iterations, string Salt, string Hash)
{
    public const int CurrentIterations = 600_000;
    public const int MinLength = 12;
    public const int MaxLength = 128;

    public static PasswordCredential Create(string password)
    {
        ValidatePassword(password);
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Derive(password, salt, CurrentIterations);
        return new(CurrentIterations, Convert.ToBase64String(salt), Convert.ToBase64String(hash));
    }

    public bool Verify(string password)
    {
        // A record with fewer iterations than the current count is rejected rather than verified,
        // so raising CurrentIterations makes older credentials fail.
        if (password == null || password.Length is < MinLength or > MaxLength || Iterations < CurrentIterations) return false;
        try
        {
            var salt = Convert.FromBase64String(Salt);
            var expected = Convert.FromBase64String(Hash);
            // The lengths must match what Create produces; any other length, or malformed Base64
            // caught below, returns false instead of throwing.
            if (salt.Length != 16 || expected.Length != 32) return false;
            var actual = Derive(password, salt, Iterations);
            try { return CryptographicOperations.FixedTimeEquals(expected, actual); }
            finally { CryptographicOperations.ZeroMemory(actual); }
        }
        catch (FormatException) { return false; }
    }

    public static void ValidatePassword(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        if (password.Length is < MinLength or > MaxLength) throw new ArgumentException($"La password deve contenere da {MinLength} a {MaxLength} caratteri.", nameof(password));
        // A symbol is any character that is neither a letter nor a digit, so a space counts:
        // "correct horse 1" passes.
        bool hasLetter = password.Any(char.IsLetter), hasDigit = password.Any(char.IsDigit), hasSymbol = password.Any(character => !char.IsLetterOrDigit(character));
        if (!hasLetter || !hasDigit || !hasSymbol) throw new ArgumentException("La password deve includere lettere, numeri e simboli.", nameof(password));
    }

    private static byte[] Derive(string password, byte[] salt, int iterations)
    {
        var bytes = Encoding.UTF8.GetBytes(password);
        try { return Rfc2898DeriveBytes.Pbkdf2(bytes, salt, iterations, HashAlgorithmName.SHA256, 32); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}

public sealed record RecoveryCodeEntry(string Code, string Hash);
