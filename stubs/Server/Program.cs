// Stand-in for the game server's program: it starts the stand-in server with the mod, then sends
// it each request given on the command line (a URL, optionally followed by a JSON body) and prints
// every response.
using System.Reflection;
using SPTarkov.Server;

using var server = new StandInServer(Assembly.Load("BSP"));
await server.StartAsync();

for (var i = 0; i < args.Length; i++)
{
    var url = args[i];
    var body = i + 1 < args.Length && !args[i + 1].StartsWith('/') ? args[++i] : null;
    Console.WriteLine($"{url} -> {await server.HandleRequest(url, body)}");
}
