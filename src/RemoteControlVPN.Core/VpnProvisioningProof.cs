/*
 * Builds the canonical text transcripts for three VPN requests: a device lease, a lease revocation
 * and a per-session lease. Each builder validates every field first, throwing ArgumentException or
 * ArgumentOutOfRangeException. Only then does it join the fields with '\n' under a versioned first
 * line, so equal inputs always give identical text. The private validators share the Base64Url
 * regex and the nonce check, and the session lease hands route canonicalisation to
 * VpnLanRoutePolicy.Normalize.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace RemoteControlVPN.Core;

public static partial class VpnProvisioningProof
{
    public const int MinimumDurationMinutes = 5;
    public const int MaximumDurationMinutes = 480;

    public static string CreateLeaseTranscript(
        string veltevioId,
        string wireGuardPublicKey,
        string nonce,
        long issuedAtUnixSeconds,
        int durationMinutes)
    {
        ValidateVeltevioId(veltevioId);
        ValidateWireGuardPublicKey(wireGuardPublicKey);
        ValidateNonce(nonce);
        ValidateTimestamp(issuedAtUnixSeconds);
        // A lease must last 5 to 480 minutes, that is, up to eight hours.
        if (durationMinutes is < MinimumDurationMinutes or > MaximumDurationMinutes)
        {
            throw new ArgumentOutOfRangeException(nameof(durationMinutes));
        }

        return string.Join('\n',
            "veltevio-vpn-lease-v1",
            veltevioId,
            wireGuardPublicKey,
            nonce,
            issuedAtUnixSeconds.ToString(CultureInfo.InvariantCulture),
            durationMinutes.ToString(CultureInfo.InvariantCulture));
    }

    public static string CreateRevokeTranscript(
        string leaseId,
        string veltevioId,
        string nonce,
        long issuedAtUnixSeconds)
    {
        // Any GUID in the hyphenated "D" layout is accepted regardless of letter case. It is
        // lower-cased below so the transcript does not depend on case.
        if (!Guid.TryParseExact(leaseId, "D", out _))
        {
            throw new ArgumentException("Lease VPN non valida.", nameof(leaseId));
        }
        ValidateVeltevioId(veltevioId);
        ValidateNonce(nonce);
        ValidateTimestamp(issuedAtUnixSeconds);

        return string.Join('\n',
            "veltevio-vpn-revoke-v1",
            leaseId.ToLowerInvariant(),
            veltevioId,
            nonce,
            issuedAtUnixSeconds.ToString(CultureInfo.InvariantCulture));
    }

    public static string CreateSessionLeaseTranscript(
        string sessionId,
        string sessionToken,
        string role,
        string veltevioId,
        string peerIdentityPublicKey,
        string wireGuardPublicKey,
        IReadOnlyList<string> lanRoutes,
        string nonce,
        long issuedAtUnixSeconds,
        int durationMinutes)
    {
        // Unlike the revoke path, the session id must already be in lower-case "D" form.
        // Guid.ToString("D") writes lower-case hex, and the round trip must match exactly.
        if (!Guid.TryParseExact(sessionId, "D", out var parsedSessionId)
            || !string.Equals(sessionId, parsedSessionId.ToString("D"), StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Sessione Veltevio non valida.",
                nameof(sessionId));
        }
        ValidateSessionToken(sessionToken);
        if (role is not ("host" or "client"))
        {
            throw new ArgumentException("Ruolo VPN di sessione non valido.", nameof(role));
        }
        ValidateVeltevioId(veltevioId);
        ValidateIdentityPublicKey(peerIdentityPublicKey);
        ValidateWireGuardPublicKey(wireGuardPublicKey);
        // Routes are normalised to a sorted canonical list, so the same networks given in any
        // order produce the same transcript. A host must publish at least one LAN and a client
        // none.
        var normalizedLanRoutes = VpnLanRoutePolicy.Normalize(lanRoutes);
        if (role == "host" && normalizedLanRoutes.Count == 0)
        {
            throw new ArgumentException(
                "La rete industriale remota non e' stata rilevata.",
                nameof(lanRoutes));
        }

        if (role == "client" && normalizedLanRoutes.Count > 0)
        {
            throw new ArgumentException(
                "Il tecnico non puo' pubblicare reti LAN.",
                nameof(lanRoutes));
        }
        ValidateNonce(nonce);
        ValidateTimestamp(issuedAtUnixSeconds);
        if (durationMinutes is < MinimumDurationMinutes or > MaximumDurationMinutes)
        {
            throw new ArgumentOutOfRangeException(nameof(durationMinutes));
        }

        // The routes occupy a single comma-joined line, which is left empty for a client.
        return string.Join('\n',
            "veltevio-vpn-session-lease-v1",
            sessionId,
            sessionToken,
            role,
            veltevioId,
            peerIdentityPublicKey,
            wireGuardPublicKey,
            string.Join(",", normalizedLanRoutes),
            nonce,
            issuedAtUnixSeconds.ToString(CultureInfo.InvariantCulture),
            durationMinutes.ToString(CultureInfo.InvariantCulture));
    }

    public static bool IsValidNonce(string value)
    {
        // Only the unpadded Base64Url alphabet is allowed, and the decoded value must be 32 bytes.
        // Without '=' padding that means exactly 43 characters, since 42 decode to 31 bytes and 44
        // to 33.
        if (value is not { Length: >= 40 and <= 48 }
            || !Base64UrlPattern().IsMatch(value))
        {
            return false;
        }

        try
        {
            return Base64Url.Decode(value).Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static void ValidateVeltevioId(string veltevioId)
    {
        // The id must already equal its AccessCode-normalised form, so any variant that would need
        // normalising is refused.
        if (!AccessCode.TryNormalize(veltevioId, out var normalized)
            || !string.Equals(normalized, veltevioId, StringComparison.Ordinal))
        {
            throw new ArgumentException("ID Veltevio non valido.", nameof(veltevioId));
        }
    }

    private static void ValidateWireGuardPublicKey(string value)
    {
        // The trimmed comparison refuses keys with surrounding whitespace.
        if (!WireGuardConfiguration.IsWireGuardKey(value)
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Chiave pubblica WireGuard non valida.",
                nameof(value));
        }
    }

    private static void ValidateSessionToken(string value)
    {
        // The token must be exactly 43 Base64Url characters decoding to 32 bytes. Length, alphabet
        // and decoding failures all raise the same ArgumentException.
        if (value is not { Length: 43 }
            || !Base64UrlPattern().IsMatch(value))
        {
            throw new ArgumentException("Token sessione Veltevio non valido.", nameof(value));
        }

        try
        {
            if (Base64Url.Decode(value).Length != 32)
            {
                throw new ArgumentException(
                    "Token sessione Veltevio non valido.",
                    nameof(value));
            }
        }
        catch (FormatException)
        {
            throw new ArgumentException("Token sessione Veltevio non valido.", nameof(value));
        }
    }

    private static void ValidateIdentityPublicKey(string value)
    {
        try
        {
            if (value is not { Length: >= 80 and <= 256 }
                || !Base64UrlPattern().IsMatch(value))
            {
                throw new ArgumentException(
                    "Identita' peer Veltevio non valida.",
                    nameof(value));
            }

            // The bytes must parse as an EC SubjectPublicKeyInfo with nothing left over, and
            // re-encoding them must reproduce the input. This refuses trailing data and
            // alternative encodings of the same key.
            var bytes = Base64Url.Decode(value);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(bytes, out var bytesRead);
            if (bytesRead != bytes.Length
                || !string.Equals(Base64Url.Encode(bytes), value, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Identita' peer Veltevio non valida.",
                    nameof(value));
            }
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Cryptographic and format errors are rewrapped with the original as the inner
            // exception. The ArgumentExceptions thrown inside the try pass through this filter
            // unchanged.
            throw new ArgumentException(
                "Identita' peer Veltevio non valida.",
                nameof(value),
                ex);
        }
    }

    private static void ValidateNonce(string nonce)
    {
        if (!IsValidNonce(nonce))
        {
            throw new ArgumentException("Nonce VPN non valido.", nameof(nonce));
        }
    }

    private static void ValidateTimestamp(long value)
    {
        // 253,402,300,799 is the Unix time of the last second of the year 9999, the largest value
        // DateTimeOffset can hold. Zero and negative times are refused.
        if (value is < 1 or > 253_402_300_799)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }
    }

    /// <summary>
    /// Matches one or more of A-Z, a-z, 0-9, '_' and '-', so '=' padding and whitespace never pass.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]+$", RegexOptions.CultureInvariant)]
    private static partial Regex Base64UrlPattern();
}
