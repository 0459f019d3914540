// Stands in for the player's portal server as a console program:
//   dotnet run --project stubs/Portal -- 127.0.0.1:PORT
// then start the desktop with X3_PORTAL_URL=http://127.0.0.1:PORT/
using System.Globalization;
using Stubs.Portal;

string address = args.FirstOrDefault() ?? "127.0.0.1:0";
int colon = address.LastIndexOf(':');
if (colon < 1 || !int.TryParse(address[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port > 65535)
{
    Console.Error.WriteLine("usage: Portal [HOST:PORT]   (default 127.0.0.1:0, a free port)");
    return 2;
}
using var server = new PortalStandIn().Start(address[..colon], port);
Console.WriteLine($"Portal stand-in on {server.BaseUri}; set X3_PORTAL_URL={server.BaseUri} for the desktop. Ctrl+C stops it.");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
return 0;
