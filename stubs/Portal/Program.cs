// Stands in for the player's portal server as a console program:
//   dotnet run --project stubs/Portal -- 127.0.0.1:PORT
// then start the desktop with X3_PORTAL_URL=http://127.0.0.1:PORT/
using Stubs;
using Stubs.Portal;

return await HttpStandIn.RunAsync(args, "Portal", (host, port) => new PortalStandIn().Start(host, port),
    server => $"Portal stand-in on {server.BaseUri}; set X3_PORTAL_URL={server.BaseUri} for the desktop. ");
