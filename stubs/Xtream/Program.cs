// Stands in for an IPTV (Xtream-Codes-style) server as a console program:
//   dotnet run --project stubs/Xtream -- 127.0.0.1:PORT
using System.Globalization;
using Stubs.Xtream;

string address = args.FirstOrDefault() ?? "127.0.0.1:0";
int colon = address.LastIndexOf(':');
if (colon < 1 || !int.TryParse(address[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port > 65535)
{
    Console.Error.WriteLine("usage: Xtream [HOST:PORT]   (default 127.0.0.1:0, a free port)");
    return 2;
}
using var server = new XtreamStandIn().Start(address[..colon], port);
Console.WriteLine($"Xtream stand-in on {server.BaseUri} (username {server.Username}, password {server.Password}); Ctrl+C stops it.");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
return 0;
