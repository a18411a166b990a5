/*
 * Defines the shared JSON settings and size limits for relay messages, plus stateless validators
 * that check message fields before they are used. Serialize and Deserialize share JsonOptions, so
 * property names are camelCase on write and matched case-insensitively on read, and null
 * properties are left out. Deserialize enforces the control-message size cap and a non-blank Type.
 * The IsValid methods then check the fields for each message type and return false rather than
 * throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;

namespace RemoteControlVPN.Core;

/// <summary>
/// Messaggi JSON del protocollo relay e indipendenza da socket o async, così i test girano ovunque.
/// </summary>
public static class RelayProtocol
{
    /// <summary>
    /// Web defaults give camelCase names. Skipping nulls keeps unset optional fields out of the
    /// JSON, and reading accepts either casing.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true
    };

    public const int MaxClipboardCharacters = 65_536;
    public const int MaxChatCharacters = 4_096;
    public const int MaxKeyboardSequenceInputs = 16;
    public const int MaxRemoteVpnProfiles = 64;
    public const int MaxClipboardFileCount = 16;
    public const int MinimumRemoteVpnDurationMinutes = 5;
    public const int MaximumRemoteVpnDurationMinutes = 480;
    /// <summary>
    /// A serialized control message may be at most 512 KiB, and Deserialize checks this before
    /// parsing.
    /// </summary>
    public const int MaxControlMessageBytes = 512 * 1024;
    public const int MaxPlainFrameBytes = 6 * 1024 * 1024;
    /// <summary>
    /// The 64 bytes above the plain limit leave room for the 25 bytes of header and tag that
    /// SessionCipher.EncryptFrame adds to each frame.
    /// </summary>
    public const int MaxFrameBytes = MaxPlainFrameBytes + 64;

    public static byte[] Serialize(RelayMessage message) => JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);

    public static RelayMessage Deserialize(ReadOnlySpan<byte> payload)
    {
        // Empty and oversized payloads are rejected before the parser runs, so a 600 KB body fails
        // here without being parsed.
        if (payload.Length is 0 or > MaxControlMessageBytes)
        {
            throw new InvalidDataException("Messaggio di controllo vuoto o troppo grande.");
        }

        var message = JsonSerializer.Deserialize<RelayMessage>(payload, JsonOptions);
        // A JSON literal null deserializes to null, and a message without a non-blank Type is
        // equally rejected.
        if (message is null || string.IsNullOrWhiteSpace(message.Type))
        {
            throw new InvalidDataException("Messaggio relay non valido.");
        }

        return message;
    }

    /// <summary>
    /// The text needs visible content within 4,096 characters. Control characters are refused
    /// except line feed, carriage return and tab, so multi-line text passes but a NUL or escape
    /// character fails.
    /// </summary>
    public static bool IsValidChatText(string? text) =>
        !string.IsNullOrWhiteSpace(text)
        && text.Length <= MaxChatCharacters
        && text.All(character => !char.IsControl(character) || character is '\n' or '\r' or '\t');

    /// <summary>
    /// La sequenza deve essere bilanciata e non uscire mai in stato intermedio: tutti i tasti connessi premuti vengono rilasciati.
    /// </summary>
    public static bool IsValidKeyboardSequence(IReadOnlyList<KeyboardInputMessage>? sequence)
    {
        // A balanced sequence needs at least one down and one up, so fewer than two inputs fail,
        // as do more than 16.
        if (sequence is null || sequence.Count is < 2 or > MaxKeyboardSequenceInputs)
        {
            return false;
        }

        var pressed = new HashSet<int>();
        foreach (var input in sequence)
        {
            // Virtual-key codes must fit in one byte, from 1 to 255.
            if (input.VirtualKey is < 1 or > 255)
            {
                return false;
            }

            if (input.Action == "down")
            {
                // A second down for a key already held fails, and so does an up for a key that is
                // not held.
                if (!pressed.Add(input.VirtualKey))
                {
                    return false;
                }
            }
            else if (input.Action == "up")
            {
                if (!pressed.Remove(input.VirtualKey))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        // Down 17, down 67, up 67, up 17 leaves the set empty and passes. Stopping after up 67
        // leaves 17 held and fails.
        return pressed.Count == 0;
    }

    /// <summary>
    /// A name is 1 to 32 characters drawn from letters, digits, underscore, dot, equals and hyphen.
    /// The whitespace check also keeps null away from Regex.IsMatch.
    /// </summary>
    public static bool IsValidRemoteVpnProfileName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Za-z0-9_.=-]{1,32}$");

    /// <summary>
    /// Null fails the pattern, so only values from 5 to 480 inclusive pass.
    /// </summary>
    public static bool IsValidRemoteVpnDuration(int? durationMinutes) =>
        durationMinutes is >= MinimumRemoteVpnDurationMinutes and <= MaximumRemoteVpnDurationMinutes;

    public static bool IsValidRemoteVpnProfiles(IReadOnlyList<RemoteVpnProfileInfo>? profiles)
    {
        // An empty list is accepted. Only null or more than 64 entries fail.
        if (profiles is null || profiles.Count > MaxRemoteVpnProfiles)
        {
            return false;
        }

        // Names are compared ignoring case, so "Office" and "office" count as duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in profiles)
        {
            // Each profile needs a valid, unique name and 1 to 32 AllowedIps entries, each
            // parseable by WireGuardConfiguration.TryParseCidr. The first profile that fails ends
            // the check.
            if (profile is null || !IsValidRemoteVpnProfileName(profile.Name) || !names.Add(profile.Name)
                || profile.AllowedIps is null || profile.AllowedIps.Count is < 1 or > 32
                || profile.AllowedIps.Any(value => !WireGuardConfiguration.TryParseCidr(value, out _)))
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsValidRemoteVpnStatus(RelayMessage message)
    {
        // Every status must carry both flags, non-negative byte counters and the handshake flag.
        // Any reason must be at most 256 characters.
        if (message.Type != "vpn.status" || message.VpnOperationSucceeded is null || message.VpnActive is null
            || message.VpnReceivedBytes is null or < 0 || message.VpnSentBytes is null or < 0
            || message.VpnHandshakeRecent is null
            || message.Reason is { Length: > 256 })
        {
            return false;
        }

        // A failed operation must state a non-blank reason.
        if (!message.VpnOperationSucceeded.Value && string.IsNullOrWhiteSpace(message.Reason))
        {
            return false;
        }

        if (!message.VpnActive.Value)
        {
            // An inactive tunnel must carry none of the session details.
            return message.VpnProfileName is null && message.VpnExpiresUtc is null && message.VpnPeerFingerprint is null
                && message.VpnLastHandshakeUtc is null && message.VpnLanRoutes is null && message.VpnOverlayPrefix is null;
        }

        // An active tunnel needs a valid profile name and an expiry that parses as an
        // invariant-culture date.
        if (!IsValidRemoteVpnProfileName(message.VpnProfileName)
            || !DateTimeOffset.TryParse(message.VpnExpiresUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _))
        {
            return false;
        }

        // LAN routes and the overlay prefix are either both null or both present. When present,
        // both must pass VpnLanRoutePolicy with host-only subnets allowed, and no route may
        // overlap the overlay prefix.
        if (message.VpnLanRoutes is null != (message.VpnOverlayPrefix is null)
            || (message.VpnLanRoutes is not null && (!VpnLanRoutePolicy.IsValid(message.VpnLanRoutes, allowHostOnlySubnets: true)
                || !VpnLanRoutePolicy.IsValid(new[] { message.VpnOverlayPrefix! }, allowHostOnlySubnets: true)
                || message.VpnLanRoutes.Any(route => VpnLanRoutePolicy.Overlaps(route, message.VpnOverlayPrefix!)))))
        {
            return false;
        }

        // A fingerprint, if given, must be exactly 16 uppercase hex digits. A last-handshake time,
        // if given, must parse the same way as the expiry.
        return (message.VpnPeerFingerprint is null
            || System.Text.RegularExpressions.Regex.IsMatch(message.VpnPeerFingerprint, "^[A-F0-9]{16}$"))
            && (message.VpnLastHandshakeUtc is null
                || DateTimeOffset.TryParse(message.VpnLastHandshakeUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _));
    }

    /// <summary>
    /// The index is zero-based and must be below count. With count 3, indexes 0, 1 and 2 pass and 3
    /// fails.
    /// </summary>
    public static bool IsValidClipboardFileBatch(string? batchId, int? index, int? count) =>
        IsValidClipboardFileBatchId(batchId)
        && count is >= 1 and <= MaxClipboardFileCount
        && index is >= 0 && index < count;

    /// <summary>
    /// Only the 32-hex-digit GUID form, without hyphens or braces, is accepted.
    /// </summary>
    public static bool IsValidClipboardFileBatchId(string? batchId) =>
        batchId is { Length: 32 } && Guid.TryParseExact(batchId, "N", out _);

    /// <summary>
    /// A batch result requires a non-blank reason of at most 256 characters, whether or not the
    /// transfer was accepted.
    /// </summary>
    public static bool IsValidClipboardFileBatchResult(RelayMessage message) =>
        message.Type == "file.clipboard.batch.result"
        && IsValidClipboardFileBatchId(message.ClipboardBatchId)
        && message.TransferAccepted is not null
        && !string.IsNullOrWhiteSpace(message.Reason)
        && message.Reason.Length <= 256;
}
