/*
 * Describes the running platform for display. Current checks the OS in a fixed order (Android,
 * iOS, Linux), returns the first match, and falls back to a generic desktop profile otherwise.
 * Each profile has a name, a package label, a summary and four capability entries. A new record is
 * built on every call, so no state is shared.
 */
namespace Veltevio.CrossPlatform.Services;

/// <summary>
/// One feature row; Available is false for features listed but not usable on that platform.
/// </summary>
public sealed record CapabilityItem(string Icon, string Title, string Description, bool Available);

public sealed record PlatformProfile(
    string Name,
    string Package,
    string Summary,
    IReadOnlyList<CapabilityItem> Capabilities)
{
    /// <summary>
    /// The first true check returns, so a platform matching several checks gets the earliest one; a
    /// platform matching none gets "Desktop".
    /// </summary>
    public static PlatformProfile Current()
    {
        if (OperatingSystem.IsAndroid())
        {
            return new PlatformProfile("Android", "APK", "Client remoto con touch. La condivisione dello schermo richiede conferma MediaProjection a ogni sessione.",
            [
                new("▣", "Desktop remoto", "Visualizzazione del PC e comandi touch autorizzati.", true),
                new("⌨", "Tastiera mobile", "Testo, Invio, Tab, Esc, Canc e Backspace verso il PC.", true),
                new("⇄", "VPN", "Tunnel WireGuard Android previsto in un incremento successivo.", false),
                new("◉", "Host Android", "Condivisione schermo assistita; nessun controllo nascosto.", false)
            ]);
        }

        if (OperatingSystem.IsIOS())
        {
            return new PlatformProfile("iPhone e iPad", "App iOS", "Client remoto sicuro. ReplayKit può trasmettere lo schermo, ma iOS non consente l'iniezione generale di input.",
            [
                new("▣", "Desktop remoto", "Visualizzazione e controllo dei computer remoti.", true),
                new("☰", "Rubrica", "Clienti, sedi, preferiti e dispositivi sincronizzati.", true),
                new("⇄", "VPN", "Disponibile con entitlement Network Extension e profilo firmato.", false),
                new("◉", "Host iOS", "Condivisione assistita tramite ReplayKit, senza controllo del dispositivo.", false)
            ]);
        }

        if (OperatingSystem.IsLinux())
        {
            // The label depends only on whether the OS is 64-bit. Any 64-bit Linux reports "x64 /
            // ARM64" without telling the two apart, and any other reports "ARM32".
            return new PlatformProfile("Linux", Environment.Is64BitOperatingSystem ? "x64 / ARM64" : "ARM32",
                "Client remoto nativo; backend host X11 e input Linux previsto nel prossimo incremento.",
            [
                new("▣", "Desktop remoto", "Visualizzazione e controllo dei computer remoti.", true),
                new("☰", "Rubrica", "Clienti, sedi, preferiti e dispositivi sincronizzati.", true),
                new("⇄", "VPN", "WireGuard tramite strumenti nativi Linux.", false),
                new("◉", "Host Linux", "Cattura X11/DRM e input uinput in fase di integrazione.", false)
            ]);
        }

        // Fallback profile: unlike the profiles above, VPN is marked available here, and a 32-bit
        // OS reports "x86".
        return new PlatformProfile("Desktop", Environment.Is64BitOperatingSystem ? "x64" : "x86",
            "Client Veltevio multipiattaforma collegato allo stesso relay del prodotto Windows.",
        [
            new("▣", "Desktop remoto", "Visualizzazione del PC remoto con sessione cifrata.", true),
            new("☰", "Rubrica", "Clienti, sedi, preferiti e dispositivi sincronizzati.", true),
            new("⇄", "VPN", "Profili gestiti dal servizio Veltevio.", true),
            new("◉", "Host completo", "La versione Windows classica resta il riferimento host.", false)
        ]);
    }
}
