/*
 * Unit tests for the Core library: access codes, device identities and registration proofs,
 * password credentials, Base64Url, address-book validation, tenant authorization, directory sync
 * with three-way merge, and TOTP codes. Each test calls static helpers directly, with fixed inputs
 * or freshly generated keys and ids. AddressBookTests.Sample builds a two-level folder tree
 * holding one device, and TenantTests reuses it both for snapshots and as the baseline of merges.
 * The only shared state is the static Tenant id, which every TenantTests membership and request
 * uses unless a test passes another one on purpose.
 */
using System.Security.Cryptography;
using System.Text;
using RemoteControlVPN.Core;
using Xunit;

namespace RemoteControlVPN.Tests;

public class AccessAndIdentityTests
{
    [Fact]
    public void AccessCode_CreatesDerivesNormalizesAndFormats()
    {
        Assert.True(AccessCode.TryNormalize(AccessCode.Create(), out _));
        using var identity = DeviceIdentity.Create();
        var derived = AccessCode.FromIdentityPublicKey(identity.PublicKey);
        // Formatting a derived code and normalizing it again must give back the same nine digits.
        Assert.Equal(derived, AccessCode.Normalize(AccessCode.Format(derived)));
        // Surrounding spaces, inner spaces and dashes are all dropped, so " 123-456 789 " becomes
        // "123456789".
        Assert.Equal("123456789", AccessCode.Normalize(" 123-456 789 "));
        Assert.Equal("123 456 789", AccessCode.Format("123-456-789"));
        // A predicate that never reports a code as taken lets CreateUnique return its first
        // candidate.
        Assert.True(AccessCode.TryNormalize(AccessCode.CreateUnique(_ => false), out _));
    }

    /// <summary>
    /// Each value is rejected for one reason: a leading zero, eight digits, ten digits, a tab as
    /// separator, or a letter among the digits. Format must throw on the same inputs.
    /// </summary>
    [Theory]
    [InlineData("012345678")]
    [InlineData("12345678")]
    [InlineData("1234567890")]
    [InlineData("123\t456789")]
    [InlineData("12a456789")]
    public void AccessCode_RejectsMalformedIds(string value)
    {
        Assert.False(AccessCode.TryNormalize(value, out _));
        Assert.Throws<FormatException>(() => AccessCode.Format(value));
    }

    [Fact]
    public void AccessCode_CreateUniqueGivesUpWhenEveryCodeIsTaken()
    {
        var tried = 0;
        // The predicate counts its calls and always answers "taken", so with maxAttempts 3
        // CreateUnique checks exactly three candidates and then throws.
        Assert.Throws<InvalidOperationException>(() => AccessCode.CreateUnique(_ => ++tried > 0, maxAttempts: 3));
        Assert.Equal(3, tried);
    }

    [Fact]
    public void PasswordCredential_CreatesVerifiesAndValidates()
    {
        var credential = PasswordCredential.Create("Cavallo-Batteria-42");
        Assert.True(credential.Verify("Cavallo-Batteria-42"));
        Assert.False(credential.Verify("Cavallo-Batteria-43"));
        // Records with fewer rounds or a malformed salt never verify.
        Assert.False((credential with { Iterations = 1_000 }).Verify("Cavallo-Batteria-42"));
        Assert.False((credential with { Salt = "non base64!" }).Verify("Cavallo-Batteria-42"));
    }

    /// <summary>
    /// The accepted password above has 19 characters with letters, digits and a dash; each case
    /// here lacks one of these traits: only 7 characters, no symbol, no digit.
    /// </summary>
    [Theory]
    [InlineData("Corta-1")]
    [InlineData("SoloLettereECifre42")]
    [InlineData("senza-cifre-qui")]
    public void PasswordCredential_RejectsWeakPasswords(string password) =>
        Assert.Throws<ArgumentException>(() => PasswordCredential.ValidatePassword(password));

    [Fact]
    public void Base64Url_EncodesAndDecodes()
    {
        // Bytes FB FF split into 6-bit groups 62, 63 and 48, which standard Base64 writes "+/8=";
        // the URL-safe form uses "-" and "_" and drops the padding.
        Assert.Equal("-_8", Base64Url.Encode(new byte[] { 0xFB, 0xFF }));
        Assert.Equal(new byte[] { 0xFB, 0xFF }, Base64Url.Decode("-_8"));
        // Trailing padding is still accepted when decoding.
        Assert.Equal(new byte[] { 0xFB, 0xFF }, Base64Url.Decode("-_8="));
        // Five characters leave a remainder of one after groups of four, a length no Base64 text
        // can have.
        Assert.Throws<FormatException>(() => Base64Url.Decode("abcde"));
    }

    [Fact]
    public void DeviceIdentity_SignsAndRegistrationProvesItsCode()
    {
        using var identity = DeviceIdentity.Create();
        var signature = identity.Sign("transcript");
        Assert.True(DeviceIdentity.Verify(identity.PublicKey, "transcript", signature));
        Assert.False(DeviceIdentity.Verify(identity.PublicKey, "altro", signature));
        // The fingerprint is four groups of four uppercase hex digits joined by dashes.
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", identity.Fingerprint);

        using var imported = DeviceIdentity.Import(identity.ExportPrivateKey());
        Assert.Equal(identity.PublicKey, imported.PublicKey);
        // A valid export followed by one extra zero byte must be rejected, not read up to the end
        // of the key.
        Assert.Throws<CryptographicException>(() => DeviceIdentity.Import([.. identity.ExportPrivateKey(), 0]));

        var code = AccessCode.FromIdentityPublicKey(identity.PublicKey);
        var proof = DeviceRegistration.Sign(identity, code);
        // Verification accepts the code in its spaced display form.
        Assert.True(DeviceRegistration.Verify(identity.PublicKey, AccessCode.Format(code), proof));
        // The signature over the other code is genuine, so the failure shows that Verify also
        // requires the code to be the one derived from the public key; the ternary only guarantees
        // a code different from the identity's own.
        var other = code == "123456789" ? "987654321" : "123456789";
        Assert.False(DeviceRegistration.Verify(identity.PublicKey, other, DeviceRegistration.Sign(identity, other)));
        // A code that cannot be normalized gives false rather than an exception.
        Assert.False(DeviceRegistration.Verify(identity.PublicKey, "non valido", proof));
    }
}

public class AddressBookTests
{
    internal static AddressBookDocument Sample(out AddressBookFolder child, out AddressBookDevice device)
    {
        // The device ID is stored in spaced form here, which the duplicate check below relies on.
        device = new AddressBookDevice { Name = "PLC linea 1", VeltevioId = "123 456 789", Tags = ["plc"] };
        child = new AddressBookFolder { Name = "Stabilimento", Devices = [device] };
        return new AddressBookDocument { Folders = [new AddressBookFolder { Name = "Cliente", Folders = [child] }] };
    }

    [Fact]
    public void AddressBookRules_ValidatesAndFindsFoldersAndDevices()
    {
        var document = Sample(out var child, out var device);
        AddressBookRules.Validate(document);
        Assert.Same(child, AddressBookRules.FindFolder(document, child.Id));
        Assert.Same(device, AddressBookRules.FindDevice(document, device.Id));
        Assert.Same(child, AddressBookRules.FindDeviceFolder(document, device.Id));
        Assert.True(AddressBookRules.IsDescendant(document.Folders[0], child.Id));
        Assert.Null(AddressBookRules.FindDevice(document, Guid.NewGuid()));
    }

    [Fact]
    public void AddressBookRules_RejectsDuplicatesDepthAndLimits()
    {
        var document = Sample(out var child, out var device);
        // The copy's ID differs only in spacing, yet counts as a duplicate, so IDs are compared
        // after normalization.
        child.Devices.Add(new AddressBookDevice { Name = "Copia", VeltevioId = "123456789" });
        Assert.Throws<InvalidDataException>(() => AddressBookRules.Validate(document));

        document = Sample(out child, out device);
        // A folder reusing a device's Id is rejected, so ids must be unique across folders and
        // devices alike.
        child.Folders.Add(new AddressBookFolder { Id = device.Id, Name = "Stesso id" });
        Assert.Throws<InvalidDataException>(() => AddressBookRules.Validate(document));

        document = Sample(out _, out device);
        device.Tags = Enumerable.Range(0, AddressBookRules.MaxTags + 1).Select(i => $"t{i}").ToList();
        Assert.Throws<InvalidDataException>(() => AddressBookRules.Validate(document));

        var deep = new AddressBookFolder { Name = "9" };
        // The loop wraps the folder named "9" in folders 8 down to 1, giving a chain nine levels
        // deep with "1" outermost, which Validate must reject.
        for (var level = 8; level >= 1; level--) deep = new AddressBookFolder { Name = $"{level}", Folders = [deep] };
        Assert.Throws<InvalidDataException>(() => AddressBookRules.Validate(new AddressBookDocument { Folders = [deep] }));
    }
}

public class TenantTests
{
    private static readonly Guid Tenant = Guid.NewGuid();

    /// <summary>
    /// The membership gets a random user id; the resource defaults to the member's own tenant, with
    /// no policy and no MFA unless a test asks for them.
    /// </summary>
    private static TenantAuthorizationDecision Evaluate(TenantRole role, TenantAction action, TenantAccessPolicy? policy = null, bool mfa = false, bool suspended = false, Guid? resource = null) =>
        TenantAuthorization.Evaluate(new TenantMembership(Tenant, Guid.NewGuid(), role, suspended), resource ?? Tenant, action, policy, mfa);

    [Fact]
    public void TenantAuthorization_DecidesByRolePolicyAndMfa()
    {
        Assert.True(Evaluate(TenantRole.Owner, TenantAction.DeleteTenant, mfa: true).IsAllowed);
        Assert.Equal("mfa_required", Evaluate(TenantRole.Owner, TenantAction.DeleteTenant).Reason);
        Assert.True(Evaluate(TenantRole.Technician, TenantAction.StartAttendedSession).IsAllowed);
        // Without a policy the safe defaults hold: no unattended sessions for technicians.
        Assert.Equal("policy_denied", Evaluate(TenantRole.Technician, TenantAction.StartUnattendedSession, mfa: true).Reason);
        // This policy also lifts the MFA requirement, which is why the next call succeeds with mfa
        // left false.
        var lenient = new TenantAccessPolicy { AllowTechnicianUnattended = true, RequireMfaForPrivilegedActions = false };
        Assert.True(Evaluate(TenantRole.Technician, TenantAction.StartUnattendedSession, lenient).IsAllowed);
    }

    [Fact]
    public void TenantAuthorization_DeniesOutsiders()
    {
        // The role check denies an auditor even though MFA was passed.
        Assert.Equal("role_denied", Evaluate(TenantRole.Auditor, TenantAction.ManageDevices, mfa: true).Reason);
        Assert.Equal("tenant_mismatch", Evaluate(TenantRole.Owner, TenantAction.ReadDevices, resource: Guid.NewGuid()).Reason);
        Assert.Equal("membership_suspended", Evaluate(TenantRole.Owner, TenantAction.ReadDevices, suspended: true).Reason);
        // An empty user id is refused as an invalid membership.
        Assert.Equal("invalid_membership", TenantAuthorization.Evaluate(new TenantMembership(Tenant, Guid.Empty, TenantRole.Owner), Tenant, TenantAction.ReadDevices).Reason);
    }

    [Fact]
    public void TenantDirectorySync_AppliesOnlyOnTheCurrentRevision()
    {
        var snapshot = TenantDirectorySync.CreateSnapshot(Tenant, 4, AddressBookTests.Sample(out _, out var device));
        Assert.True(TenantDirectorySync.IsValidETag(snapshot));
        // Editing the source after the snapshot leaves its ETag valid, so the snapshot must not
        // share objects with the document; Copy below relies on the same property to clone
        // documents.
        device.Name = "Modificato dopo lo snapshot";
        Assert.True(TenantDirectorySync.IsValidETag(snapshot));

        var edited = AddressBookTests.Sample(out _, out _);
        // Expected revision 4 and the current ETag match the snapshot, so the edit applies and the
        // revision moves to 5.
        var applied = TenantDirectorySync.Apply(snapshot, new TenantDirectorySyncRequest(Tenant, Guid.NewGuid(), 4, snapshot.ETag, edited));
        Assert.Equal(TenantDirectorySyncStatus.Applied, applied.Status);
        Assert.Equal(5, applied.Snapshot.Revision);

        // Revision 5 now matches, but the ETag is still the one from revision 4; that mismatch
        // alone gives RevisionConflict and returns the current snapshot unchanged.
        var stale = TenantDirectorySync.Apply(applied.Snapshot, new TenantDirectorySyncRequest(Tenant, Guid.NewGuid(), 5, snapshot.ETag, edited));
        Assert.Equal(TenantDirectorySyncStatus.RevisionConflict, stale.Status);
        Assert.Same(applied.Snapshot, stale.Snapshot);
        // A request for another tenant throws instead of returning a status.
        Assert.Throws<UnauthorizedAccessException>(() => TenantDirectorySync.Apply(snapshot, new TenantDirectorySyncRequest(Guid.NewGuid(), Guid.NewGuid(), 4, snapshot.ETag, edited)));
        // The snapshot carries an ETag that does not belong to its content, so Apply rejects it
        // even though the request's ETag matches.
        Assert.Throws<InvalidDataException>(() => TenantDirectorySync.Apply(snapshot with { ETag = applied.Snapshot.ETag }, new TenantDirectorySyncRequest(Tenant, Guid.NewGuid(), 4, applied.Snapshot.ETag, edited)));
        Assert.Throws<InvalidDataException>(() => (snapshot with { Revision = -1 }).Validate());
    }

    [Fact]
    public void TenantDirectorySync_MergesIndependentEditsAndReportsConflicts()
    {
        var baseline = AddressBookTests.Sample(out _, out var device);
        var local = Copy(baseline);
        var remote = Copy(baseline);
        // Local changes Notes and remote changes IsFavorite on the same device, edits to different
        // fields that merge cleanly.
        AddressBookRules.FindDevice(local, device.Id)!.Notes = "note locali";
        AddressBookRules.FindDevice(remote, device.Id)!.IsFavorite = true;
        var merged = TenantDirectorySync.Merge(baseline, local, remote);
        Assert.Empty(merged.Conflicts);
        var result = AddressBookRules.FindDevice(merged.Document!, device.Id)!;
        Assert.Equal("note locali", result.Notes);
        Assert.True(result.IsFavorite);

        // Both sides now give Notes different values, so the merge yields no document and one
        // concurrent_edit conflict.
        AddressBookRules.FindDevice(remote, device.Id)!.Notes = "note remote";
        var conflicting = TenantDirectorySync.Merge(baseline, local, remote);
        Assert.Null(conflicting.Document);
        Assert.Equal(new TenantDirectoryConflict(device.Id, "device", "concurrent_edit"), Assert.Single(conflicting.Conflicts));

        // Deleting the device locally while remote has modified it is reported as delete_modified.
        AddressBookRules.FindDeviceFolder(local, device.Id)!.Devices.Clear();
        Assert.Equal("delete_modified", Assert.Single(TenantDirectorySync.Merge(baseline, local, remote).Conflicts).Reason);
    }

    /// <summary>
    /// A snapshot at revision 0 is used only for its Directory, as an independent copy of the
    /// document.
    /// </summary>
    private static AddressBookDocument Copy(AddressBookDocument document) =>
        TenantDirectorySync.CreateSnapshot(Tenant, 0, document).Directory;
}

public class OneTimeCodeTests
{
    // RFC 6238 test secret "12345678901234567890".
    private static readonly string Secret = TotpAuthenticator.Base32Encode(Encoding.ASCII.GetBytes("12345678901234567890"));

    [Fact]
    public void Totp_ComputesAndVerifiesWithDrift()
    {
        Assert.Equal("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", Secret);
        // With 30-second steps, second 59 falls in step 1, where the RFC 6238 eight-digit test
        // code is 94287082.
        var at = DateTimeOffset.FromUnixTimeSeconds(59);
        Assert.Equal("94287082", TotpAuthenticator.ComputeCode(Secret, at, digits: 8));
        // Six digits by default: 94287082 mod 1,000,000 gives 287082.
        Assert.Equal("287082", TotpAuthenticator.ComputeCode(Secret, at));
        // At second 89 the current step is 2, one after the code's step, and the code is still
        // accepted; step comes back as 1.
        Assert.True(TotpAuthenticator.VerifyCode(Secret, "287082", at.AddSeconds(30), out var step));
        Assert.Equal(1, step);
        // At second 149 the current step is 4, three after the code's step, and it is rejected.
        Assert.False(TotpAuthenticator.VerifyCode(Secret, "287082", at.AddSeconds(90), out _));
        Assert.False(TotpAuthenticator.VerifyCode(Secret, "28708", at, out _));
        // 32 Base32 characters carry 32 × 5 = 160 bits, the size of the 20-byte test secret.
        Assert.Equal(32, TotpAuthenticator.GenerateSecret().Length);
        // Decoding ignores letter case, spaces and dashes.
        Assert.Equal(TotpAuthenticator.Base32Decode("gezd gnbv-gy3tqojq gezdgnbvgy3tqojq"), Encoding.ASCII.GetBytes("12345678901234567890"));
        // "1" is not in the Base32 alphabet, which uses A–Z and 2–7.
        Assert.Throws<FormatException>(() => TotpAuthenticator.Base32Decode("GEZ1"));
    }
}
