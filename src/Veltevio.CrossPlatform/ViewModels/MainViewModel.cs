/*
 * Drives a remote-desktop viewer screen. It checks a typed access code, connects a
 * VeltevioViewerSession to the relay, and sends text, special keys and pointer events to the
 * remote PC. The session raises status, frame and permission events, and each handler posts its
 * property changes onto Avalonia's UI thread. IsBusy, IsConnected and the two permission grants
 * feed the derived Can* flags. The attributes on each field re-raise those flags and the send
 * commands' CanExecute whenever one of these inputs changes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RemoteControlVPN.Core;
using Veltevio.CrossPlatform.Services;

namespace Veltevio.CrossPlatform.ViewModels;

public partial class MainViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// The production relay, unless VELTEVIO_RELAY_URI points the viewer at another one, for
    /// example a local one.
    /// </summary>
    private static readonly Uri RelayUri = new(Environment.GetEnvironmentVariable("VELTEVIO_RELAY_URI") ?? "wss://relay.example/remote-control-vpn/relay");

    /// <summary>
    /// Owned by this view model: its events are subscribed in the constructor and it is disposed in
    /// DisposeAsync.
    /// </summary>
    private readonly VeltevioViewerSession _session = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanStart))] private string _remoteCode = string.Empty;
    /// <summary>
    /// Each flag lists every derived property and command that reads it, so a new Can* property
    /// must be added to these attribute lists or the bound UI will not refresh.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanStart)), NotifyPropertyChangedFor(nameof(CanStop)), NotifyPropertyChangedFor(nameof(CanSendSpecialKey)), NotifyPropertyChangedFor(nameof(CanSendText)), NotifyCanExecuteChangedFor(nameof(SendSpecialKeyCommand)), NotifyCanExecuteChangedFor(nameof(SendTextCommand))] private bool _isBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanStart)), NotifyPropertyChangedFor(nameof(CanStop)), NotifyPropertyChangedFor(nameof(CanSendSpecialKey)), NotifyPropertyChangedFor(nameof(CanSendText)), NotifyCanExecuteChangedFor(nameof(SendSpecialKeyCommand)), NotifyCanExecuteChangedFor(nameof(SendTextCommand))] private bool _isConnected;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSendSpecialKey)), NotifyPropertyChangedFor(nameof(CanSendText)), NotifyCanExecuteChangedFor(nameof(SendSpecialKeyCommand)), NotifyCanExecuteChangedFor(nameof(SendTextCommand))] private bool _allowRemoteInput;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSendText)), NotifyCanExecuteChangedFor(nameof(SendTextCommand))] private bool _allowRemoteClipboard;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSendText)), NotifyCanExecuteChangedFor(nameof(SendTextCommand))] private string _textToSend = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFrame)), NotifyPropertyChangedFor(nameof(HasNoFrame))] private Bitmap? _remoteFrame;
    [ObservableProperty] private string _status = "Pronto per collegarsi a un PC Veltevio.";
    [ObservableProperty] private string _statusTone = "#AEB7C5";

    public MainViewModel()
    {
        Profile = PlatformProfile.Current();
        _session.StatusChanged += ApplyStatus;
        _session.FrameReceived += ApplyFrame;
        _session.PermissionsChanged += ApplyPermissions;
    }

    public PlatformProfile Profile { get; }
    public string ProductVersion => "Veltevio Mobile 0.6.4";
    public string RelayLabel => RelayUri.Host;
    /// <summary>
    /// Only checks for non-blank text; the full check of the code happens in ConnectAsync.
    /// </summary>
    public bool CanStart => !IsBusy && !IsConnected && !string.IsNullOrWhiteSpace(RemoteCode);
    public bool CanStop => IsBusy || IsConnected;
    public bool HasFrame => RemoteFrame is not null;
    public bool HasNoFrame => RemoteFrame is null;

    public bool CanSendSpecialKey => IsConnected && !IsBusy && AllowRemoteInput;
    /// <summary>
    /// For example, when connected, not busy, input granted and TextToSend "ciao", this is true
    /// only if clipboard is also granted; revoking clipboard disables sending even with text
    /// present.
    /// </summary>
    public bool CanSendText => CanSendSpecialKey && AllowRemoteClipboard && !string.IsNullOrWhiteSpace(TextToSend);

    [RelayCommand]
    private async Task ConnectAsync()
    {
        // An invalid code returns before IsBusy is set, so no connection is attempted and only the
        // red status changes.
        if (!AccessCode.TryNormalize(RemoteCode, out var normalised))
        {
            Status = "Inserisci un ID Veltevio valido di 9 cifre.";
            StatusTone = "#FF8B8F";
            return;
        }

        IsBusy = true;
        try
        {
            // Rewrites the box with the formatted code, which also re-raises CanStart.
            RemoteCode = AccessCode.Format(normalised);
            await _session.ConnectAsync(RelayUri, normalised, DeviceName());
        }
        catch (Exception ex)
        {
            // Connection failures are shown in Status instead of escaping the command.
            Status = "Connessione non riuscita: " + ex.Message;
            StatusTone = "#FF8B8F";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DisconnectAsync()
    {
        IsBusy = true;
        // With no catch, an exception from the session reaches the caller, but the finally block
        // still clears IsBusy.
        try { await _session.DisconnectAsync(); }
        finally { IsBusy = false; }
    }

    // AND guard with the enablement properties: the predicate must require the
    // explicit remote-input + clipboard grants, not just a non-empty text box.
    [RelayCommand(CanExecute = nameof(CanSendText))]
    private async Task SendTextAsync()
    {
        IsBusy = true;
        try
        {
            await _session.SendTextAsync(TextToSend);
            // Cleared only after a successful send, so text that failed to send stays in the box
            // for a retry.
            TextToSend = string.Empty;
            Status = "Testo inviato al PC remoto."; 
            StatusTone = "#79E69A"; 
        }
        catch (Exception ex) { Status = "Testo non inviato: " + ex.Message; StatusTone = "#FF8B8F"; }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanSendSpecialKey))]
    private async Task SendSpecialKeyAsync(string key)
    {
        // Maps button names to numeric key codes; unknown names become 0 and are dropped without a
        // status message. This command does not set IsBusy.
        var keyCode = key switch { "enter" => 13, "backspace" => 8, "tab" => 9, "escape" => 27, "delete" => 46, _ => 0 };
        if (keyCode == 0) return;
        try { await _session.SendKeyPressAsync(keyCode); }
        catch (Exception ex) { Status = "Tasto non inviato: " + ex.Message; StatusTone = "#FF8B8F"; }
    }

    /// <summary>
    /// Passes pointer events straight to the session; exceptions reach the caller.
    /// </summary>
    public Task SendPointerAsync(string action, double x, double y, string? button = null, int delta = 0)
        => _session.SendMouseAsync(action, x, y, button, delta);

    /// <summary>
    /// IsConnected is true only in the Connected state. Idle or Failed also revoke both grants,
    /// which turns off the send commands until new permissions arrive.
    /// </summary>
    private void ApplyStatus(ViewerStatus status) => Dispatcher.UIThread.Post(() =>
    {
        Status = status.Message;
        IsConnected = status.State == ViewerState.Connected;
        if (status.State is ViewerState.Idle or ViewerState.Failed)
        {
            AllowRemoteInput = false;
            AllowRemoteClipboard = false;
        }
        // Green when connected, red on failure, amber while waiting for consent, grey otherwise.
        StatusTone = status.State switch { ViewerState.Connected => "#79E69A", ViewerState.Failed => "#FF8B8F", ViewerState.WaitingForConsent => "#F3C969", _ => "#AEB7C5" };
    });

    private void ApplyPermissions(SessionPermissionProfile permissions) => Dispatcher.UIThread.Post(() =>
    {
        AllowRemoteInput = permissions.Input;
        AllowRemoteClipboard = permissions.Clipboard;
    });

    private void ApplyFrame(byte[] jpeg)
    {
        try
        {
            using var memory = new MemoryStream(jpeg, writable: false);
            // Decoding runs on the thread that raised the event; only the swap is posted to the UI
            // thread.
            var next = new Bitmap(memory);
            // The new bitmap is bound before the old one is disposed, so the view never shows a
            // disposed image.
            Dispatcher.UIThread.Post(() => { var previous = RemoteFrame; RemoteFrame = next; previous?.Dispose(); });
        }
        catch { Dispatcher.UIThread.Post(() => { Status = "Il frame remoto non è un'immagine valida."; StatusTone = "#FF8B8F"; }); }
    }

    /// <summary>
    /// Falls back to a fixed name when the platform reports a blank machine name.
    /// </summary>
    private static string DeviceName() { var value = Environment.MachineName; return string.IsNullOrWhiteSpace(value) ? "Veltevio mobile" : value; }
    /// <summary>
    /// Disposes the session first, then the last frame shown.
    /// </summary>
    public async ValueTask DisposeAsync() { await _session.DisposeAsync(); RemoteFrame?.Dispose(); }
}
