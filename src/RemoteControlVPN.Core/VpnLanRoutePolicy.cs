/*
 * Validates and canonicalises lists of private IPv4 CIDR routes. Normalize parses each entry
 * through TryParsePrivateIpv4Network, which builds on TryParseIpv4Network. It rejects any entry
 * that overlaps one already accepted and returns the accepted entries sorted numerically. IsValid
 * wraps Normalize and turns its argument errors into false, and the public Overlaps applies the
 * same overlap test to any two canonical IPv4 CIDRs.
 */
using System.Globalization;
using System.Net.Sockets;

namespace RemoteControlVPN.Core;

/// <summary>
/// Canonical policy for fixed routes into the industrial LAN reached by
/// a paired Veltevio VPN host. Routes must be canonical private IPv4
/// networks; overlap validation prevents ambiguous routing between them.
/// </summary>
public static class VpnLanRoutePolicy
{
    public const int MaximumRoutes = 8;

    public static IReadOnlyList<string> Normalize(IReadOnlyList<string> routes, bool allowHostOnlySubnets = false)
    {
        ArgumentNullException.ThrowIfNull(routes);
        // More than eight entries are rejected before any is parsed. An empty list passes and
        // yields an empty result.
        if (routes.Count > MaximumRoutes)
        {
            throw new ArgumentException(
                $"Sono consentite al massimo {MaximumRoutes} reti industriali.",
                nameof(routes));
        }

        var parsed = new List<NetworkRoute>(routes.Count);
        foreach (var route in routes)
        {
            if (!TryParsePrivateIpv4Network(route, allowHostOnlySubnets, out var network))
            {
                throw new ArgumentException(
                    "La rete industriale deve essere un CIDR IPv4 privato e canonico.",
                    nameof(routes));
            }

            // Each new route is checked against every earlier one, so duplicates and nested ranges
            // are rejected whatever their order.
            if (parsed.Any(existing => Overlaps(existing, network)))
            {
                throw new ArgumentException(
                    "Le reti industriali non possono essere duplicate o sovrapposte.",
                    nameof(routes));
            }

            parsed.Add(network);
        }

        return parsed
            .OrderBy(route => route.Address)
            .ThenBy(route => route.Prefix)
            .Select(route => route.ToString())
            .ToArray();
    }

    public static bool IsValid(
        IReadOnlyList<string> routes,
        bool requireAtLeastOne = true,
        bool allowHostOnlySubnets = false)
    {
        try
        {
            var normalized = Normalize(routes, allowHostOnlySubnets);
            // Normalize signals a null list, too many entries, a bad entry or an overlap with
            // ArgumentException or its null subclass, and all of these become false here. With
            // requireAtLeastOne, an empty list also fails.
            return !requireAtLeastOne || normalized.Count > 0;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public static bool Overlaps(string left, string right)
    {
        if (!TryParseIpv4Network(left, out var leftNetwork)
            || !TryParseIpv4Network(right, out var rightNetwork))
        {
            throw new ArgumentException("CIDR IPv4 non valido.");
        }

        return Overlaps(leftNetwork, rightNetwork);
    }

    private static bool TryParsePrivateIpv4Network(string value, bool allowHostOnlySubnets, out NetworkRoute route)
    {
        // Host-only prefixes (/31 and /32) pass only when allowHostOnlySubnets is set.
        if (!TryParseIpv4Network(value, out route)
            || route.Prefix < 8 || route.Prefix > (allowHostOnlySubnets ? 32 : 30))
        {
            return false;
        }

        // Accepts only the RFC 1918 blocks 10/8, 172.16/12 and 192.168/16 by inspecting the first
        // two octets; a 192.168 route shorter than /16 would reach past its block.
        var first = (byte)(route.Address >> 24);
        var second = (byte)(route.Address >> 16);
        return first == 10
            || (first == 172 && second is >= 16 and <= 31)
            || (first == 192 && second == 168 && route.Prefix >= 16);
    }

    private static bool TryParseIpv4Network(string value, out NetworkRoute route)
    {
        route = default;
        // Besides parsing, the entry must be IPv4 and equal its own trimmed copy, so surrounding
        // whitespace is refused.
        if (!WireGuardConfiguration.TryParseCidr(value, out var parsed)
            || parsed.Address.AddressFamily != AddressFamily.InterNetwork
            || !string.Equals(value, value?.Trim(), StringComparison.Ordinal))
        {
            return false;
        }

        var octets = parsed.Address.GetAddressBytes();
        var address = ((uint)octets[0] << 24)
            | ((uint)octets[1] << 16)
            | ((uint)octets[2] << 8)
            | octets[3];
        // Prefix 0 is special-cased because shifting a uint by 32 in C# shifts by 0 and would give
        // an all-ones mask.
        var mask = parsed.Prefix == 0
            ? 0U
            : uint.MaxValue << (32 - parsed.Prefix);
        if ((address & mask) != address)
        {
            return false;
        }

        route = new NetworkRoute(address, parsed.Prefix);
        return true;
    }

    private static bool Overlaps(NetworkRoute left, NetworkRoute right)
    {
        var prefix = Math.Min(left.Prefix, right.Prefix);
        var mask = prefix == 0 ? 0U : uint.MaxValue << (32 - prefix);
        return (left.Address & mask) == (right.Address & mask);
    }

    private readonly record struct NetworkRoute(uint Address, int Prefix)
    {
        /// <summary>
        /// Formats the packed address back as dotted decimal with its prefix, using the invariant
        /// culture.
        /// </summary>
        public override string ToString() =>
            string.Create(
                CultureInfo.InvariantCulture,
                $"{Address >> 24}.{(Address >> 16) & 255}.{(Address >> 8) & 255}.{Address & 255}/{Prefix}");
    }
}
