// Stand-in: avvia sul loopback il finto relay Veltevio con il finto PC remoto (vedi RelayStandIn.cs).
// Uso: dotnet run --project stubs/RelayStandIn -- [porta] [immagine PNG o JPEG]
using Veltevio.Stubs;

var port = args.Length > 0 ? int.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : RelayStandIn.DefaultPort;
var picture = File.ReadAllBytes(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "remote-desktop.png"));
using var standIn = new RelayStandIn(port, picture, Console.WriteLine);
standIn.Start();
Console.WriteLine("Ctrl+C per terminare.");
await Task.Delay(Timeout.Infinite);
