namespace RemoteControlVPN.Core;

/// <summary>
/// Messaggio con cui un Host prova la proprieta' della chiave identita'.
/// </summary>
public static class DeviceRegistration
{
    /// <summary>
    /// Changing this label changes every transcript and invalidates all existing registration
    /// signatures.
    /// </summary>
    private const string ProtocolLabel = "veltevio-host-register-v1";

    /// <summary>
    /// Costruisce il transcript fisso e privo di separatori ambigui.
    /// </summary>
    public static string CreateTranscript(string code) =>
        $"{ProtocolLabel}\n{AccessCode.Normalize(code)}";

    /// <summary>
    /// Firma la registrazione di un codice di nove cifre.
    /// </summary>
    public static string Sign(DeviceIdentity identity, string code)
    {
        ArgumentNullException.ThrowIfNull(identity);
        return identity.Sign(CreateTranscript(code));
    }

    /// <summary>
    /// Verifica che codice e firma provengano dalla stessa chiave identita'.
    /// </summary>
    public static bool Verify(string identityPublicKey, string code, string signature)
    {
        try
        {
            // The code must equal the one derived from the key, so a valid signature over some
            // other code is still rejected; the && skips signature work when they differ.
            return AccessCode.FromIdentityPublicKey(identityPublicKey) == AccessCode.Normalize(code)
                && DeviceIdentity.Verify(identityPublicKey, CreateTranscript(code), signature);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            return false;
        }
    }
}
