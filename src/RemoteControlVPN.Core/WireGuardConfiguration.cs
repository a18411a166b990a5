using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace RemoteControlVPN.Core;

/// <summary>
/// Configurazione di un tunnel WireGuard e controlli su CIDR e chiavi.
/// </summary>
public sealed class WireGuardConfiguration
{
    /// <summary>
    /// Legge "indirizzo/prefisso"; un IPv4 deve essere scritto in forma canonica a quattro ottetti.
    /// </summary>
    public static bool TryParseCidr(string? value, out (IPAddress Address, int Prefix) cidr)
    {
        cidr = default;
        var parts = value?.Split('/');
        if (parts is not { Length: 2 }
            || !IPAddress.TryParse(parts[0], out var address)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var prefix)
            || (address.AddressFamily == AddressFamily.InterNetwork
                ? prefix > 32 || address.ToString() != parts[0]
                : prefix > 128))
        {
            return false;
        }

        cidr = (address, prefix);
        return true;
    }

    /// <summary>
    /// Una chiave WireGuard sono 32 byte in Base64 standard, cioe' 44 caratteri con padding.
    /// </summary>
    public static bool IsWireGuardKey(string? value) =>
        value is { Length: 44 }
        && Convert.TryFromBase64String(value, new byte[32], out var written)
        && written == 32;
}
