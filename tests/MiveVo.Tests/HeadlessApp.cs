using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(MiveVo.Tests.HeadlessApp))]

namespace MiveVo.Tests;

/// <summary>A bare application on the headless platform: the view models need only its Dispatcher.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Avalonia.Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
