using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using MiveVo.Core.Domain;
using MiveVo.Core.Ports;
using Microsoft.Extensions.DependencyInjection;

namespace MiveVo.Desktop.ViewModels;

/// <summary>
/// Top-level view model: renders either the pairing flow or the workbench and swaps
/// between them whenever the account link is established or released.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly ISessionState sessionState;
    private readonly IServiceProvider services;
    private bool isPaired;

    public MainViewModel(ISessionState sessionState, IServiceProvider services)
    {
        this.sessionState = sessionState;
        this.services = services;
        // The starting page is built before subscribing, and isPaired records which kind it is, so
        // later events only rebuild on a real change.
        isPaired = IsWorkspaceReady();
        currentPage = BuildPage(isPaired);
        sessionState.Changed += OnSessionChanged;
    }

    /// <summary>
    /// The workbench is reachable only once the account is linked to this
    /// computer and the sign-in finished: a missing or provisional signed-in
    /// copy catalog alone means the workspace has not opened yet.
    /// </summary>
    private bool IsWorkspaceReady() =>
        sessionState.Current is not null &&
        sessionState.Catalog is { IsProvisional: false };

    /// <summary>
    /// Changed may be raised off the UI thread. Readiness is read inside the posted callback, so it
    /// reflects the state when the callback runs.
    /// </summary>
    private void OnSessionChanged() =>
        Dispatcher.UIThread.Post(() =>
        {
            bool paired = IsWorkspaceReady();
            // Repeated events with the same readiness keep the current page instead of recreating
            // it.
            if (paired == isPaired)
                return;
            isPaired = paired;
            // The old page is disposed only after CurrentPage points at the new one, so the view
            // never binds to a disposed model.
            ObservableObject previous = CurrentPage;
            CurrentPage = BuildPage(paired);
            (previous as IDisposable)?.Dispose();
        });

    /// <summary>
    /// Each call makes a new instance with constructor arguments taken from services.
    /// </summary>
    private ObservableObject BuildPage(bool paired) =>
        paired
            ? ActivatorUtilities.CreateInstance<ShellViewModel>(services)
            : ActivatorUtilities.CreateInstance<PairingViewModel>(services);

    [ObservableProperty]
    private ObservableObject currentPage;
}
