/*
 * Builds the service container from appsettings.json and a per-user folder under local application
 * data, then opens the main window when running under the classic desktop lifetime. Startup order
 * matters: Services is assigned first, because both the session restore and the MainViewModel are
 * resolved from it. The restore is started without being awaited, so the window is created while
 * it runs. ConfigureServices is public and static, so tests can build the same object graph with
 * their own options and folder.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using MiveVo.Application.Pipeline;
using MiveVo.Application.Workflows;
using MiveVo.Core.Ai;
using MiveVo.Core.Ports;
using MiveVo.Desktop.ViewModels;
using MiveVo.Desktop.Views;
using MiveVo.Infrastructure;
using MiveVo.Infrastructure.Ai;

namespace MiveVo.Desktop;

public sealed partial class App : Avalonia.Application
{
    /// <summary>The container in which the program composes its real classes.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiveVo");
        // A missing or unreadable appsettings.json throws here, which stops startup before any
        // window exists.
        Services = ConfigureServices(LoadOptions(), appData).BuildServiceProvider();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A cached session starts before the window exists; its catalog refresh goes on behind
            // it, and MainViewModel follows the session's Changed events.
            _ = Services.GetRequiredService<PairingWorkflow>().TryRestoreAsync(CancellationToken.None);
            // ActivatorUtilities fills MainViewModel's constructor from the container, even though
            // MainViewModel is not registered itself.
            desktop.MainWindow = new MainWindow
            {
                DataContext = ActivatorUtilities.CreateInstance<MainViewModel>(Services),
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The settings file shipped beside the program.</summary>
    private static MiveVoOptions LoadOptions() =>
        JsonSerializer.Deserialize<MiveVoOptions>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    /// <summary>The cache and the crops are kept under <paramref name="appData"/>.</summary>
    public static IServiceCollection ConfigureServices(MiveVoOptions options, string appData)
    {
        var services = new ServiceCollection();
        // This is the same options instance that IxrotoApiClient receives below, so a
        // ServerBaseUrl change made on the container's instance reaches the client's next request.
        services.AddSingleton(options);
        services.AddSingleton<ISessionState, SessionState>();
        // The cache is created eagerly, but its key file is only written on its first Set.
        services.AddSingleton<ISecureCache>(new EncryptedFileCache(Path.Combine(appData, "cache")));
        // The factory runs once because the client is a singleton, so one HttpClient is shared.
        // When the 30-second timeout elapses, the client raises TaskCanceledException, which
        // IxrotoApiClient turns into an error string unless the caller's own token was cancelled.
        services.AddSingleton<IIxrotoApiClient>(sp => new IxrotoApiClient(
            new HttpClient { Timeout = TimeSpan.FromSeconds(30) }, options, sp.GetRequiredService<ISessionState>()));
        services.AddSingleton<PairingWorkflow>();
        services.AddSingleton<UploadWorkflow>();
        // Detectors in order of preference: the first available one is used.
        services.AddSingleton<IObjectDetector, OnnxYoloObjectDetector>();
        // With two registrations, GetService<IObjectDetector> returns this later one, while
        // GetServices returns both in the order they were registered.
        services.AddSingleton<IObjectDetector, FullImageFallbackDetector>();
        services.AddSingleton<IBarcodeDetector, ZXingBarcodeDetector>();
        services.AddSingleton<IOcrEngine, TesseractOcrEngine>();
        services.AddSingleton<IInventoryMatcher, CatalogMatcher>();
        services.AddSingleton<IImageCropper, SkiaImageCropper>();
        // The crops folder is passed as an explicit argument, and ActivatorUtilities resolves the
        // analyzer's other constructor parameters from the container.
        services.AddSingleton<IImageAnalyzer>(sp => ActivatorUtilities.CreateInstance<AnalyzerOrchestrator>(
            sp, Path.Combine(appData, "crops")));
        services.AddSingleton<IShelfPipeline, ShelfPipeline>();
        return services;
    }
}
