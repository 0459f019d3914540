// Stands in for an IPTV (Xtream-Codes-style) server as a console program:
//   dotnet run --project stubs/Xtream -- 127.0.0.1:PORT
using Stubs;
using Stubs.Xtream;

return await HttpStandIn.RunAsync(args, "Xtream", (host, port) => new XtreamStandIn().Start(host, port),
    server => $"Xtream stand-in on {server.BaseUri} (username {server.Username}, password {server.Password}); ");
