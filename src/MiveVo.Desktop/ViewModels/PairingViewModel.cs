/*
 * Collects a pairing code and a server address, then claims the code through the pairing workflow.
 * The Code setter reduces input to uppercase letters and digits grouped as four, a dash, four, and
 * the connect command is enabled only for a full code while no claim runs. A claim first writes
 * the typed address into the shared options, then shows the workflow's returned text or an
 * exception message as Error.
 */
using System.Text;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiveVo.Application.Workflows;
using MiveVo.Infrastructure;

namespace MiveVo.Desktop.ViewModels;

/// <summary>
/// Enter-code screen: the user types the pairing code shown by the web
/// dashboard and the desktop claims it to learn the account it belongs to.
/// </summary>
public sealed partial class PairingViewModel : ObservableObject
{
    /// <summary>
    /// Four characters, the dash, and four more.
    /// </summary>
    private const int FullCodeLength = 9;

    private readonly PairingWorkflow pairing;
    private readonly MiveVoOptions options;
    private string code = string.Empty;

    public PairingViewModel(PairingWorkflow pairing, MiveVoOptions options)
    {
        this.pairing = pairing;
        this.options = options;
        serverBaseUrl = options.ServerBaseUrl;
    }

    /// <summary>
    /// The code accepts prefilled values with or without the single dash, but always
    /// displays the canonical pair dash format.
    /// </summary>
    public string Code
    {
        get => code;
        set
        {
            string normalized = NormalizeCode(value);
            bool canonicalChanged = !string.Equals(normalized, code, StringComparison.Ordinal);
            code = normalized;
            // Also notifies when only the typed text differed, so a bound box showing "ab-cd12" is
            // rewritten to "ABCD-12" even though the stored code is unchanged.
            if (canonicalChanged || !string.Equals(normalized, value, StringComparison.Ordinal))
                OnPropertyChanged();
            if (canonicalChanged)
                ConnectCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanConnect => !IsBusy && code.Length == FullCodeLength;

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task ConnectAsync(CancellationToken cancellationToken)
    {
        Error = null;
        IsBusy = true;
        try
        {
            // Apply the typed server address before claiming.
            string? typed = ServerBaseUrl?.Trim();
            if (!string.IsNullOrWhiteSpace(typed))
                options.ServerBaseUrl = typed.TrimEnd('/');
            Error = await pairing.ClaimAsync(code, Environment.MachineName, cancellationToken);
        }
        catch (Exception exception)
        {
            Error = $"Не удалось подключиться: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string NormalizeCode(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        var builder = new StringBuilder(FullCodeLength);
        foreach (char character in raw)
        {
            char upper = char.ToUpperInvariant(character);
            if (!((upper >= 'A' && upper <= 'Z') || (upper >= '0' && upper <= '9'))) continue;
            // The dash goes in only before a fifth accepted character, so "abcd" stays "ABCD".
            if (builder.Length == 4) builder.Append('-');
            builder.Append(upper);
            // Characters beyond the ninth are dropped.
            if (builder.Length == FullCodeLength) break;
        }
        return builder.ToString();
    }

    [ObservableProperty]
    private string serverBaseUrl;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private bool isBusy;

    [ObservableProperty]
    private string? error;
}
