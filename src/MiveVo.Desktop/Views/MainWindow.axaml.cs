/*
 * Tells the session state about every key or pointer press anywhere in the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MiveVo.Core.Ports;
using Microsoft.Extensions.DependencyInjection;

namespace MiveVo.Desktop.Views;

public sealed partial class MainWindow : Window
{
    private ISessionState? _sessionState;

    public MainWindow()
    {
        InitializeComponent();
        // Tunnel routing lets the window see input before child controls do, and handledEventsToo
        // keeps it even once they handle it.
        AddHandler(KeyDownEvent, OnAnyActivity, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerPressedEvent, OnAnyActivity, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void OnAnyActivity(object? sender, RoutedEventArgs e)
    {
        // Looked up on first activity and cached; if no service is registered it stays null and is
        // looked up again next time.
        _sessionState ??= App.Services.GetService<ISessionState>();
        _sessionState?.NotifyActivity();
    }
}
