// Stand-in for the game's servers, run on their own: `dotnet run --project stubs/Backend`
// (settings in appsettings.json; override with e.g. --Backend:RestPort=9080).
namespace Backend;

public static class Program
{
    public static void Main(string[] args)
    {
        Server server = Server.Build(args);
        server.App.Lifetime.ApplicationStarted.Register(() => Console.WriteLine(
            $"Backend stand-in: REST {server.RestBaseUrl}, Nakama {server.NakamaBaseUrl} (ws {server.NakamaBaseUrl.Replace("http", "ws")}/ws), " +
            $"game server {server.Settings.GameServerHost}:{server.Settings.GameServerPort}"));
        server.App.Run();
    }
}
