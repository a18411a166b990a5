/*
 * Provides the headless Avalonia application used by every test, through the assembly attribute
 * below. A single RelayStandIn is started on a free loopback port when the class is first used,
 * and each line it prints is collected in a shared list. UntilAsync polls a condition for up to
 * ten seconds while pumping the UI dispatcher. ExpectPrintedAsync uses it to wait for printed
 * lines in order.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Veltevio.CrossPlatform;
using Veltevio.Stubs;

[assembly: AvaloniaTestApplication(typeof(RemoteControlVPN.Tests.TestApp))]

namespace RemoteControlVPN.Tests;

/// <summary>
/// The viewer's App on Avalonia's headless platform, pointed at the stand-in relay on loopback.
/// </summary>
public static class TestApp
{
    /// <summary>
    /// Written from the relay's callback and read by the tests, so every access takes a lock on the
    /// list.
    /// </summary>
    private static readonly List<string> Lines = [];

    public static RelayStandIn StandIn { get; } = StartStandIn();

    public static AppBuilder BuildAvaloniaApp()
    {
        // The relay address goes into the environment before the App is configured.
        Environment.SetEnvironmentVariable("VELTEVIO_RELAY_URI", StandIn.RelayUri.ToString());
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    /// <summary>
    /// Number of lines the stand-in has printed so far.
    /// </summary>
    public static int Printed { get { lock (Lines) return Lines.Count; } }

    /// <summary>
    /// Waits for the given lines, in order, among those printed after line <paramref name="from" />.
    /// </summary>
    public static async Task ExpectPrintedAsync(int from, params string[] expected)
    {
        string[] printed = [];
        await UntilAsync(() =>
        {
            // Only lines printed after index from are considered, copied under the lock.
            lock (Lines) printed = Lines.Skip(from).ToArray();
            var next = 0;
            // Matching is an ordered subsequence by prefix: with expected [a, b], printed [a, x,
            // b] matches, but [b, a] reaches only the first.
            foreach (var line in printed) if (next < expected.Length && line.StartsWith(expected[next], StringComparison.Ordinal)) next++;
            return next == expected.Length;
        }, () => string.Join("\n", printed));
    }

    public static async Task UntilAsync(Func<bool> condition, Func<string>? describe = null)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condizione non raggiunta: " + describe?.Invoke());
            // Runs pending UI-thread work so changes posted to the dispatcher take effect between
            // checks.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port, which is read back and released.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static RelayStandIn StartStandIn()
    {
        // The picture is read from the test output folder.
        var picture = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "remote-desktop.png"));
        var standIn = new RelayStandIn(FreePort(), picture, line => { lock (Lines) Lines.Add(line); });
        standIn.Start();
        return standIn;
    }
}
