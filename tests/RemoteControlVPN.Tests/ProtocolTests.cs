/*
 * Exercises the shared protocol and security layer without any network. It covers JSON relay
 * messages and their validators, the per-session key exchange and the directional ciphers built
 * from it, and the WireGuard and LAN route checks with the signed VPN transcripts. Each test
 * builds its inputs in memory and asserts how the core types accept or reject them. Ciphers come
 * in host/client pairs whose master keys are derived from the same session id, so one side's
 * output is the other side's input.
 */
using System.Security.Cryptography;
using System.Text;
using RemoteControlVPN.Core;
using Xunit;

namespace RemoteControlVPN.Tests;

public class RelayProtocolTests
{
    /// <summary>
    /// Builds one keyboard event, so the sequence tests below read as ordered lists of action and
    /// key code.
    /// </summary>
    private static KeyboardInputMessage Key(string action, int key) => new() { Action = action, VirtualKey = key };

    [Fact]
    public void RelayProtocol_SerializesAndParsesMessages()
    {
        var message = new RelayMessage { Type = RelayMessageTypes.InputMouse, Mouse = new MouseInputMessage { Action = "down", X = 0.25, Button = "left" } };
        // The message is serialized to bytes and decoded back to text so its JSON can be inspected
        // as a string.
        var json = Encoding.UTF8.GetString(RelayProtocol.Serialize(message));
        Assert.Contains("\"type\":\"input.mouse\"", json);
        // No token was set, and no sessionToken key appears in the output.
        Assert.DoesNotContain("sessionToken", json);
        // Renaming the key to "TYPE" before parsing shows that property names are matched without
        // regard to case.
        var parsed = RelayProtocol.Deserialize(Encoding.UTF8.GetBytes(json.Replace("\"type\"", "\"TYPE\"")));
        // The parsed Mouse is a new instance, so this passes only if MouseInputMessage equality
        // compares values.
        Assert.Equal(message.Mouse, parsed.Mouse);
        Assert.Equal(RelayMessageTypes.InputMouse, parsed.Type);
    }

    /// <summary>
    /// An empty body, a type made only of whitespace and the JSON null literal must each raise
    /// InvalidDataException rather than yield a message.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("{\"type\":\" \"}")]
    [InlineData("null")]
    public void RelayProtocol_RejectsMessagesWithoutType(string json) =>
        Assert.Throws<InvalidDataException>(() => RelayProtocol.Deserialize(Encoding.UTF8.GetBytes(json)));

    /// <summary>
    /// The buffer is one byte over the limit, and its zero bytes would not parse as JSON either, so
    /// only the exception type is checked here.
    /// </summary>
    [Fact]
    public void RelayProtocol_RejectsOversizedControlMessages() =>
        Assert.Throws<InvalidDataException>(() => RelayProtocol.Deserialize(new byte[RelayProtocol.MaxControlMessageBytes + 1]));

    [Fact]
    public void RelayProtocol_ValidatesChatKeyboardAndClipboardBatches()
    {
        // Newline and tab pass, while the bell control character fails, as does text one character
        // over MaxChatCharacters.
        Assert.True(RelayProtocol.IsValidChatText("riga 1\nriga 2\t!"));
        Assert.False(RelayProtocol.IsValidChatText("campanello\a"));
        Assert.False(RelayProtocol.IsValidChatText(new string('x', RelayProtocol.MaxChatCharacters + 1)));

        // A balanced, nested press and release of two keys is accepted.
        Assert.True(RelayProtocol.IsValidKeyboardSequence([Key("down", 17), Key("down", 86), Key("up", 86), Key("up", 17)]));
        // Key 65 is released while 66 is still down, and 66 is never released.
        Assert.False(RelayProtocol.IsValidKeyboardSequence([Key("down", 65), Key("down", 66), Key("up", 65)]));
        // Each following case breaks one rule: release before press, a second press of a held key,
        // a key code of 256, and a key left pressed at the end.
        Assert.False(RelayProtocol.IsValidKeyboardSequence([Key("up", 65), Key("down", 65)]));
        Assert.False(RelayProtocol.IsValidKeyboardSequence([Key("down", 65), Key("down", 65), Key("up", 65)]));
        Assert.False(RelayProtocol.IsValidKeyboardSequence([Key("down", 256), Key("up", 256)]));
        Assert.False(RelayProtocol.IsValidKeyboardSequence([Key("down", 65)]));

        // The "N" format gives 32 hex digits without hyphens, while the "D" form with hyphens is
        // rejected below.
        var batch = Guid.NewGuid().ToString("N");
        // The second argument must be below the third: 0 of 2 passes, 2 of 2 fails.
        Assert.True(RelayProtocol.IsValidClipboardFileBatch(batch, 0, 2));
        Assert.False(RelayProtocol.IsValidClipboardFileBatch(batch, 2, 2));
        Assert.False(RelayProtocol.IsValidClipboardFileBatch(Guid.NewGuid().ToString("D"), 0, 1));
        Assert.True(RelayProtocol.IsValidClipboardFileBatchResult(new RelayMessage { Type = "file.clipboard.batch.result", ClipboardBatchId = batch, TransferAccepted = true, Reason = "ok" }));
    }

    [Fact]
    public void RelayProtocol_ValidatesVpnProfiles()
    {
        // A profile may carry both IPv4 and IPv6 routes.
        Assert.True(RelayProtocol.IsValidRemoteVpnProfiles([new RemoteVpnProfileInfo("Ufficio", ["10.0.0.0/8", "fd00::/64"])]));
        // Names that differ only in case count as duplicates, so "Ufficio" and "ufficio" together
        // fail.
        Assert.False(RelayProtocol.IsValidRemoteVpnProfiles([new RemoteVpnProfileInfo("Ufficio", ["10.0.0.0/8"]), new RemoteVpnProfileInfo("ufficio", ["10.0.0.0/8"])]));
        // "10.0.0/8" has only three octets and is rejected, as is a name containing spaces.
        Assert.False(RelayProtocol.IsValidRemoteVpnProfiles([new RemoteVpnProfileInfo("Ufficio", ["10.0.0/8"])]));
        Assert.False(RelayProtocol.IsValidRemoteVpnProfiles([new RemoteVpnProfileInfo("nome con spazi", ["10.0.0.0/8"])]));
        // 481 minutes is over the limit, and the same value is refused by the lease transcript
        // further down.
        Assert.True(RelayProtocol.IsValidRemoteVpnDuration(5));
        Assert.False(RelayProtocol.IsValidRemoteVpnDuration(481));
    }

    [Fact]
    public void RelayProtocol_ValidatesVpnStatusWithHostOnlyOverlay()
    {
        var active = new RelayMessage
        {
            Type = "vpn.status", VpnOperationSucceeded = true, VpnActive = true, VpnReceivedBytes = 10, VpnSentBytes = 20,
            VpnHandshakeRecent = true, VpnProfileName = "Ufficio", VpnExpiresUtc = "2026-12-14T10:00:00Z",
            VpnPeerFingerprint = "A1B2C3D4E5F60718", VpnLanRoutes = ["192.168.10.0/24", "10.1.2.3/32"], VpnOverlayPrefix = "10.99.0.2/32"
        };
        Assert.True(RelayProtocol.IsValidRemoteVpnStatus(active));
        Assert.False(RelayProtocol.IsValidRemoteVpnStatus(active with { VpnOverlayPrefix = "192.168.10.7/32" }));
        Assert.False(RelayProtocol.IsValidRemoteVpnStatus(active with { VpnOverlayPrefix = null }));
        // Only the letter case of the fingerprint changes, so lowercase hex is refused.
        Assert.False(RelayProtocol.IsValidRemoteVpnStatus(active with { VpnPeerFingerprint = "a1b2c3d4e5f60718" }));
        // An inactive status that still carries a profile, a handshake and an overlay is rejected.
        Assert.False(RelayProtocol.IsValidRemoteVpnStatus(active with { VpnActive = false }));
        // A failed operation needs only a reason and no active fields.
        Assert.True(RelayProtocol.IsValidRemoteVpnStatus(new RelayMessage
        {
            Type = "vpn.status", VpnOperationSucceeded = false, VpnActive = false, VpnReceivedBytes = 0, VpnSentBytes = 0,
            VpnHandshakeRecent = false, Reason = "Profilo non trovato."
        }));
    }
}

public class SessionSecurityTests
{
    /// <summary>
    /// Each side derives the master key from the other side's public key and the same session id,
    /// so both ciphers share one master key and differ only in role.
    /// </summary>
    private static (SessionCipher Host, SessionCipher Client) Pair()
    {
        using var client = new SessionKeyExchange();
        using var host = new SessionKeyExchange();
        var sessionId = Guid.NewGuid().ToString("D");
        return (new SessionCipher(host.DeriveMasterKey(client.PublicKey, sessionId), "host"),
            new SessionCipher(client.DeriveMasterKey(host.PublicKey, sessionId), "client"));
    }

    [Fact]
    public void SessionCipher_EncryptsEachDirectionAndRefusesReplays()
    {
        var (host, client) = Pair();
        // The token is set before encryption so the next assertions can show that it does not
        // survive the round trip.
        var envelope = host.EncryptControl(new RelayMessage { Type = RelayMessageTypes.SessionPermissions, SessionToken = "segreto", Permissions = SessionPermissionProfile.AttendedDefault });
        var control = client.DecryptControl(envelope);
        Assert.Equal(SessionPermissionProfile.AttendedDefault, control.Permissions);
        Assert.Null(control.SessionToken);
        // Decrypting the same envelope a second time is a replay and throws.
        Assert.Throws<CryptographicException>(() => client.DecryptControl(envelope));
        // A peer cannot read its own direction, and a control envelope is no frame.
        Assert.ThrowsAny<CryptographicException>(() => host.DecryptControl(host.EncryptControl(new RelayMessage { Type = "x" })));
        Assert.ThrowsAny<CryptographicException>(() => client.DecryptFrame(Base64Url.Decode(host.EncryptControl(new RelayMessage { Type = "x" }))));

        // Frames are raw bytes, while control envelopes are Base64Url text.
        var frame = host.EncryptFrame([1, 2, 3]);
        Assert.Equal(new byte[] { 1, 2, 3 }, client.DecryptFrame(frame));
        // Flipping one bit of the last byte breaks authentication, and decryption throws.
        frame[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => client.DecryptFrame(frame));
        // An empty frame is rejected before anything is encrypted, and a disposed cipher refuses
        // further use.
        Assert.Throws<InvalidDataException>(() => host.EncryptFrame([]));
        host.Dispose();
        Assert.Throws<ObjectDisposedException>(() => host.EncryptFrame([1]));
    }

    [Fact]
    public void SessionCipher_AcceptsOutOfOrderEnvelopesInsideTheWindow()
    {
        var (host, client) = Pair();
        // 200 frames are made in order, and the client sees the newest one first.
        var envelopes = Enumerable.Range(0, 200).Select(_ => host.EncryptFrame([7])).ToArray();
        client.DecryptFrame(envelopes[199]);
        // With 199 the highest seen, frame 100 is 99 behind and accepted, while frame 10 is 189
        // behind and rejected as outside the window.
        client.DecryptFrame(envelopes[100]);
        Assert.Throws<CryptographicException>(() => client.DecryptFrame(envelopes[10]));
        // A 16-byte master key is refused, and so is any role other than "host" or "client", such
        // as "relay".
        Assert.Throws<ArgumentException>(() => new SessionCipher(new byte[16], "host"));
        Assert.Throws<ArgumentException>(() => new SessionCipher(new byte[32], "relay"));
    }

    [Fact]
    public void SessionKeyExchange_SignsOffersAndAgreesOnTheMasterKey()
    {
        using var clientIdentity = DeviceIdentity.Create();
        using var hostIdentity = DeviceIdentity.Create();
        using var client = new SessionKeyExchange();
        using var host = new SessionKeyExchange();
        // The access code is derived from the host's identity key, so a client offer is bound to
        // the host it asked for.
        var code = AccessCode.FromIdentityPublicKey(hostIdentity.PublicKey);
        var offer = client.SignClientOffer(clientIdentity, code);
        Assert.True(SessionKeyExchange.VerifyClientOffer(clientIdentity.PublicKey, code, client.PublicKey, offer));
        // The same signature checked against another ephemeral key fails, so the offer binds the
        // client's exchange key.
        Assert.False(SessionKeyExchange.VerifyClientOffer(clientIdentity.PublicKey, code, host.PublicKey, offer));

        // The host signs its own exchange key together with the request id and the client's
        // exchange key.
        var hostOffer = host.SignHostOffer(hostIdentity, "richiesta-1", client.PublicKey);
        Assert.True(SessionKeyExchange.VerifyHostOffer(hostIdentity.PublicKey, "richiesta-1", host.PublicKey, client.PublicKey, hostOffer));
        using var otherClient = new SessionKeyExchange();
        // Changing either the client key or the request id makes verification fail.
        Assert.False(SessionKeyExchange.VerifyHostOffer(hostIdentity.PublicKey, "richiesta-1", host.PublicKey, otherClient.PublicKey, hostOffer));
        Assert.False(SessionKeyExchange.VerifyHostOffer(hostIdentity.PublicKey, "richiesta-2", host.PublicKey, client.PublicKey, hostOffer));

        // Both sides reach the same key of at least 32 bytes, and a different session id yields a
        // different key.
        var key = client.DeriveMasterKey(host.PublicKey, "sessione-1");
        Assert.True(key.Length >= 32);
        Assert.Equal(key, host.DeriveMasterKey(client.PublicKey, "sessione-1"));
        Assert.NotEqual(key, host.DeriveMasterKey(client.PublicKey, "sessione-2"));
        // An identity key with extra characters appended is not a valid exchange key, and
        // derivation throws.
        Assert.ThrowsAny<CryptographicException>(() => host.DeriveMasterKey(clientIdentity.PublicKey + "AA", "sessione-1"));
    }
}

public class VpnTests
{
    /// <summary>
    /// Standard Base64 of 32 bytes for the WireGuard key and Base64Url of 32 bytes for the nonce,
    /// the lengths the validators below require.
    /// </summary>
    private static readonly string WireGuardKey = Convert.ToBase64String(new byte[32]);
    private static readonly string Nonce = Base64Url.Encode(new byte[32]);

    [Fact]
    public void WireGuardConfiguration_ChecksCidrsAndKeys()
    {
        Assert.True(WireGuardConfiguration.TryParseCidr("192.168.1.0/24", out var v4));
        // The parsed value keeps the address and the prefix length separately.
        Assert.Equal(("192.168.1.0", 24), (v4.Address.ToString(), v4.Prefix));
        Assert.True(WireGuardConfiguration.TryParseCidr("fd00::/128", out _));
        // Rejected inputs: null, a missing prefix, an IPv4 prefix over 32, a three-part address, a
        // signed prefix, an IPv6 prefix over 128, and a host name instead of an address.
        foreach (var bad in new[] { null, "192.168.1.0", "192.168.1.0/33", "10.1/16", "10.0.0.0/+8", "fd00::/129", "host/8" })
        {
            Assert.False(WireGuardConfiguration.TryParseCidr(bad, out _));
        }

        Assert.True(WireGuardConfiguration.IsWireGuardKey(WireGuardKey));
        // 31 bytes is too short, and a Base64Url string with a trailing '-' is not accepted as a
        // key.
        Assert.False(WireGuardConfiguration.IsWireGuardKey(Convert.ToBase64String(new byte[31])));
        Assert.False(WireGuardConfiguration.IsWireGuardKey(Base64Url.Encode(new byte[32]) + "-"));
    }

    [Fact]
    public void VpnLanRoutePolicy_NormalizesValidatesAndCompares()
    {
        Assert.Equal(["10.0.0.0/8", "192.168.1.0/24"], VpnLanRoutePolicy.Normalize(["192.168.1.0/24", "10.0.0.0/8"]));
        Assert.True(VpnLanRoutePolicy.Overlaps("10.0.0.0/8", "10.20.0.0/16"));
        Assert.False(VpnLanRoutePolicy.Overlaps("10.0.0.0/8", "172.16.0.0/12"));
        // An empty list fails unless requireAtLeastOne is false.
        Assert.False(VpnLanRoutePolicy.IsValid([]));
        Assert.True(VpnLanRoutePolicy.IsValid([], requireAtLeastOne: false));
        foreach (var bad in new[] { "8.8.8.0/24", "10.0.0.1/8", " 10.0.0.0/8", "172.32.0.0/16", "10.0.0.0/7", "192.168.0.0/13" })
        {
            Assert.False(VpnLanRoutePolicy.IsValid([bad]));
        }

        // Overlapping routes are refused, as is a list of nine otherwise valid /16 routes.
        Assert.False(VpnLanRoutePolicy.IsValid(["10.0.0.0/8", "10.1.0.0/16"]));
        Assert.False(VpnLanRoutePolicy.IsValid(Enumerable.Range(0, 9).Select(i => $"10.{i}.0.0/16").ToArray()));
        // A /32 route is accepted only when allowHostOnlySubnets is set.
        Assert.False(VpnLanRoutePolicy.IsValid(["10.0.0.4/32"]));
        Assert.True(VpnLanRoutePolicy.IsValid(["10.0.0.4/32"], allowHostOnlySubnets: true));
    }

    [Fact]
    public void VpnProvisioningProof_BuildsTranscriptsFromCheckedFields()
    {
        // The lease transcript is a label line followed by the id, key, nonce, time and duration,
        // each on its own line.
        Assert.Equal($"veltevio-vpn-lease-v1\n123456789\n{WireGuardKey}\n{Nonce}\n1700000000\n60",
            VpnProvisioningProof.CreateLeaseTranscript("123456789", WireGuardKey, Nonce, 1_700_000_000, 60));
        var lease = Guid.NewGuid();
        // The lease id is passed in uppercase, yet the transcript holds the lowercase "D" form.
        Assert.StartsWith($"veltevio-vpn-revoke-v1\n{lease:D}\n",
            VpnProvisioningProof.CreateRevokeTranscript(lease.ToString("D").ToUpperInvariant(), "123456789", Nonce, 1_700_000_000));
        // An id with spaces, a key with a trailing space, a duration of 481 and a 31-byte nonce
        // are all refused.
        Assert.Throws<ArgumentException>(() => VpnProvisioningProof.CreateLeaseTranscript("123 456 789", WireGuardKey, Nonce, 1, 60));
        Assert.Throws<ArgumentException>(() => VpnProvisioningProof.CreateLeaseTranscript("123456789", WireGuardKey + " ", Nonce, 1, 60));
        Assert.Throws<ArgumentOutOfRangeException>(() => VpnProvisioningProof.CreateLeaseTranscript("123456789", WireGuardKey, Nonce, 1, 481));
        Assert.False(VpnProvisioningProof.IsValidNonce(Base64Url.Encode(new byte[31])));
    }

    [Fact]
    public void VpnProvisioningProof_SessionLeaseBindsRolesAndRoutes()
    {
        using var peer = DeviceIdentity.Create();
        var sessionId = Guid.NewGuid().ToString("D");
        var token = Base64Url.Encode(new byte[32]);
        // Only role and routes vary between calls; the other fields stay fixed and valid.
        string Lease(string role, string[] routes) => VpnProvisioningProof.CreateSessionLeaseTranscript(
            sessionId, token, role, "123456789", peer.PublicKey, WireGuardKey, routes, Nonce, 1_700_000_000, 30);

        Assert.Contains("\nhost\n", Lease("host", ["192.168.2.0/24", "10.0.0.0/8"]));
        // Routes given out of order appear sorted and comma-joined on one line.
        Assert.Contains("\n10.0.0.0/8,192.168.2.0/24\n", Lease("host", ["192.168.2.0/24", "10.0.0.0/8"]));
        // A host lease needs at least one route, and a client lease must carry none.
        Assert.Throws<ArgumentException>(() => Lease("host", []));
        Assert.Throws<ArgumentException>(() => Lease("client", ["10.0.0.0/8"]));
        // An uppercase session id is refused, as is a peer key with an extra '=' appended.
        Assert.Throws<ArgumentException>(() => VpnProvisioningProof.CreateSessionLeaseTranscript(
            sessionId.ToUpperInvariant(), token, "client", "123456789", peer.PublicKey, WireGuardKey, [], Nonce, 1, 30));
        Assert.Throws<ArgumentException>(() => VpnProvisioningProof.CreateSessionLeaseTranscript(
            sessionId, token, "client", "123456789", peer.PublicKey + "=", WireGuardKey, [], Nonce, 1, 30));
    }
}
