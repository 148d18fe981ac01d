/*
 * Drives the main window: it reads the current session once to show the pharmacy and session end
 * time, then builds the shelves, review and upload sections and switches between them through
 * SelectedSectionIndex. The child view models get shell methods as callbacks, so opening a review,
 * moving to the next shelf or going to upload always goes back through the index setter. Logout is
 * handed to the pairing workflow.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiveVo.Application.Workflows;
using MiveVo.Core.Ports;

namespace MiveVo.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject, IDisposable
{
    private readonly ISessionState sessionState;
    private readonly PairingWorkflow pairing;

    public ShellViewModel(
        ISessionState sessionState,
        PairingWorkflow pairing,
        IShelfPipeline pipeline,
        UploadWorkflow uploadWorkflow)
    {
        this.sessionState = sessionState;
        this.pairing = pairing;

        // The session is read only here, so these get-only texts do not follow a later change or
        // expiry of the session.
        var session = sessionState.Current;
        PharmacyName = session?.Pharmacy.Name ?? "—";
        PharmacyAddress = session?.Pharmacy.Address ?? string.Empty;
        SessionUntil = session is null ? string.Empty : $"Сессия до {session.ExpiresAtUtc.ToLocalTime():HH:mm}";

        // Shelves is built first because Upload takes it as a constructor argument.
        Shelves = new ShelvesViewModel(pipeline, OpenReview);
        Review = new ReviewViewModel(sessionState, GoToNextShelf, GoToUpload);
        Upload = new UploadViewModel(sessionState, uploadWorkflow, Shelves);
        // This sets the field directly, so no change event is raised; it matches the default index
        // 0.
        currentSection = Shelves;
    }

    public string PharmacyName { get; }
    public string PharmacyAddress { get; }
    public string SessionUntil { get; }
    public ShelvesViewModel Shelves { get; }
    public ReviewViewModel Review { get; }
    public UploadViewModel Upload { get; }

    [ObservableProperty]
    private ObservableObject currentSection;

    [ObservableProperty]
    private int selectedSectionIndex;

    /// <summary>
    /// Index 1 shows Review, 2 shows Upload, and any other value shows Shelves. Upload is rebuilt
    /// before it becomes the current section.
    /// </summary>
    partial void OnSelectedSectionIndexChanged(int value)
    {
        if (value == 2)
        {
            Upload.Rebuild();
        }
        CurrentSection = value switch
        {
            1 => Review,
            2 => Upload,
            _ => Shelves,
        };
    }

    [RelayCommand]
    private void Logout() => pairing.Logout();

    public void Dispose()
    {
        // This unsubscribes the shelves list from the pipeline events.
        Shelves.Dispose();
        Review.DisposeCard();
    }

    private void OpenReview(ShelfItemViewModel shelf)
    {
        // Load runs before the index changes, so the review section already holds the shelf when
        // it is shown.
        Review.Load(shelf);
        SelectedSectionIndex = 1;
    }

    private void GoToNextShelf()
    {
        // This takes the first shelf in list order that is ReadyForReview and is not the one just
        // reviewed; Reviewed shelves are skipped. Example: with shelves A (Reviewed), B (current)
        // and C (ReadyForReview), C opens, and with none left the shelves list is shown.
        var next = Shelves.Items.FirstOrDefault(x =>
            x.Capture.Status == Core.Domain.ShelfStatus.ReadyForReview &&
            !ReferenceEquals(x, Review.CurrentShelf));
        if (next is not null)
        {
            OpenReview(next);
        }
        else
        {
            SelectedSectionIndex = 0;
        }
    }

    private void GoToUpload()
    {
        SelectedSectionIndex = 2;
    }
}
