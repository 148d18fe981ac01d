/*
 * Starts the stub server in-process on loopback for one test, exposes its state so tests can issue
 * codes and read snapshots, and builds the desktop program's composition aimed at it; disposal
 * stops, then disposes, the host.
 */
using IxrotoServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MiveVo.Desktop;
using MiveVo.Infrastructure;

namespace MiveVo.Tests;

/// <summary>The IXROTO stand-in from stubs/, started on loopback for one test.</summary>
public sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication app;

    private StandInServer(WebApplication app) => this.app = app;

    public static async Task<StandInServer> StartAsync(params string[] settings)
    {
        // Port 0 lets the system pick a free port, so Url is only meaningful after StartAsync;
        // extra settings pass as command-line arguments.
        var app = IxrotoServer.Program.Build(["--urls", "http://127.0.0.1:0", .. settings]);
        await app.StartAsync();
        return new StandInServer(app);
    }

    public string Url => app.Urls.First();

    public ServerState State => app.Services.GetRequiredService<ServerState>();

    /// <summary>The program's own composition, pointed at this server, keeping its files in appData.</summary>
    public ServiceProvider Compose(string appData) => Compose(Url, appData);

    public static ServiceProvider Compose(string url, string appData) =>
        App.ConfigureServices(new MiveVoOptions { ServerBaseUrl = url }, appData).BuildServiceProvider();

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    /// <summary>
    /// A unique temp folder with the mivevo- prefix; nothing here deletes it.
    /// </summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("mivevo-").FullName;
}
