// Stand-in for the game's server deployment: one loopback web host serving the Laravel REST API
// under /api on the REST port and the Nakama HTTP API and socket on the Nakama port. Startable
// in-process for tests (Server.Start, 0 = any free port) or as a program (Program.Main).
using System.Net;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Backend;

public sealed partial class Server : IDisposable, IAsyncDisposable
{
    public WebApplication App { get; private set; }
    public BackendState State { get; private set; }
    public Realtime Realtime { get; private set; }
    public BackendSettings Settings => State.Settings;
    public int RestPort { get; private set; }
    public int NakamaPort { get; private set; }

    /// <summary>What OnlineConfig.laravelBaseUrl should hold, e.g. http://127.0.0.1:8080/api.</summary>
    public string RestBaseUrl => $"http://127.0.0.1:{RestPort}/api";
    public string NakamaBaseUrl => $"http://127.0.0.1:{NakamaPort}";

    /// <summary>Starts the backend in this process; 0 picks a free port. Settings come from appsettings.json, then <paramref name="configure"/>.</summary>
    public static Server Start(int restPort = 0, int nakamaPort = 0, Action<BackendSettings> configure = null)
    {
        Server server = Build(Array.Empty<string>(), s =>
        {
            s.RestPort = restPort;
            s.NakamaPort = nakamaPort;
            configure?.Invoke(s);
        }, quiet: true);
        server.App.StartAsync().GetAwaiter().GetResult();
        server.ReadPorts();
        return server;
    }

    public static Server Build(string[] args, Action<BackendSettings> configure = null, bool quiet = false)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args, ContentRootPath = AppContext.BaseDirectory,
        });
        BackendSettings settings = BackendSettings.Load(builder.Configuration);
        configure?.Invoke(settings);
        if (quiet) builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, settings.RestPort);
            if (settings.NakamaPort != settings.RestPort || settings.NakamaPort == 0) k.Listen(IPAddress.Loopback, settings.NakamaPort);
        });

        var server = new Server { State = new BackendState(settings) };
        server.Realtime = new Realtime(server.State);
        WebApplication app = server.App = builder.Build();
        server.RestPort = settings.RestPort;
        server.NakamaPort = settings.NakamaPort;

        // Each port serves only its own server's routes.
        app.Use(async (http, next) =>
        {
            bool nakama = http.Request.Path.StartsWithSegments("/v2") || http.Request.Path.StartsWithSegments("/ws");
            if (server.RestPort != server.NakamaPort && nakama != (http.Connection.LocalPort == server.NakamaPort))
            {
                http.Response.StatusCode = 404;
                return;
            }
            await next();
        });
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });

        BackendState s = server.State;
        AuthEndpoints.Map(app, s);
        ProfileEndpoints.Map(app, s);
        ModerationEndpoints.Map(app, s);
        StoreEndpoints.Map(app, s);
        RewardsEndpoints.Map(app, s);
        ChallengeEndpoints.Map(app, s);
        FriendsEndpoints.Map(app, s);
        LeaderboardEndpoints.Map(app, s);
        MatchEndpoints.Map(app, s);
        NakamaApi.Map(app, s, server.Realtime);
        server.Realtime.Map(app);
        app.MapFallback((HttpContext http) =>
        {
            http.Response.StatusCode = 404;
            return Results.Json(new { message = "Not found.", code = "not_found" });
        });

        app.Lifetime.ApplicationStarted.Register(() =>
        {
            server.ReadPorts();
            CancellationToken stop = app.Lifetime.ApplicationStopping;
            _ = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    try { await Task.Delay(250, stop); } catch (OperationCanceledException) { return; }
                    server.Realtime.Tick();
                }
            });
        });
        return server;
    }

    /// <summary>Takes the bound ports (the REST endpoint is listed first).</summary>
    void ReadPorts()
    {
        var ports = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses
            .Select(a => new Uri(a).Port).ToList();
        if (ports.Count == 0) return;
        RestPort = ports[0];
        NakamaPort = ports.Count > 1 ? ports[1] : ports[0];
    }

    // Run off the caller's synchronization context: the caller may be the game loop's thread, which blocks here.
    public void Dispose() => Task.Run(() => DisposeAsync().AsTask()).GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
