/*
 * A window that lists paired playlists, lets the user open one, and shows or copies the device's
 * connection string. The list passed in is shown at once, then reloaded through the injected
 * loader when the window opens. Loading and opening share one busy flag, set through SetStatus, so
 * only one runs at a time and the list and actions stay disabled meanwhile. Closing the window
 * cancels a shared token; each await checks it so a late result never updates a closed window.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class PlaylistPickerWindow : Window
{
    /// <summary>
    /// Cancelled only when the window closes; passed to every load and open call.
    /// </summary>
    private readonly CancellationTokenSource _closeCancellation = new();
    private readonly Func<Guid?> _selectedId;
    private readonly Func<CancellationToken, Task<PairedPlaylist[]>> _loadPlaylists;
    private readonly Func<PairedPlaylist, CancellationToken, Task<string?>> _open;
    private readonly DeviceIdentity? _device;

    /// <summary>
    /// True while a load or open is running; set only through SetStatus.
    /// </summary>
    private bool _working;

    /// <summary>
    /// Parameterless form with no playlists, no selection and no device, whose loader returns an
    /// empty array.
    /// </summary>
    public PlaylistPickerWindow() : this([], () => null, null,
        _ => Task.FromResult(Array.Empty<PairedPlaylist>()), (_, _) => Task.FromResult<string?>(AppResources.Server))
    {
    }

    internal PlaylistPickerWindow(PairedPlaylist[]? playlists, Func<Guid?> selectedId, DeviceIdentity? device,
        Func<CancellationToken, Task<PairedPlaylist[]>> loadPlaylists, Func<PairedPlaylist, CancellationToken, Task<string?>> open)
    {
        _selectedId = selectedId;
        _device = device;
        _loadPlaylists = loadPlaylists;
        _open = open;
        InitializeComponent();
        // The list known so far shows at once; opening the window then reloads it.
        ShowPlaylists(playlists ?? []);
        Opened += OnWindowOpened;
        Closed += OnWindowClosed;
        KeyDown += OnKeyDown;
    }

    private ProgressBar LoadingBar = null!;
    private TextBlock StatusText = null!;
    private ItemsControl PlaylistsList = null!;
    private Border EmptyPanel = null!;
    private Border DeviceInfoPanel = null!;
    private SelectableTextBlock DeviceInfoText = null!;
    private WrapPanel ActionsPanel = null!;
    private Button ReloadButton = null!;
    private Button CloseButton = null!;

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        LoadingBar = this.FindControl<ProgressBar>(nameof(LoadingBar))!;
        StatusText = this.FindControl<TextBlock>(nameof(StatusText))!;
        PlaylistsList = this.FindControl<ItemsControl>(nameof(PlaylistsList))!;
        EmptyPanel = this.FindControl<Border>(nameof(EmptyPanel))!;
        DeviceInfoPanel = this.FindControl<Border>(nameof(DeviceInfoPanel))!;
        DeviceInfoText = this.FindControl<SelectableTextBlock>(nameof(DeviceInfoText))!;
        ActionsPanel = this.FindControl<WrapPanel>(nameof(ActionsPanel))!;
        ReloadButton = this.FindControl<Button>(nameof(ReloadButton))!;
        CloseButton = this.FindControl<Button>(nameof(CloseButton))!;
    }

    private async Task LoadAsync()
    {
        // A reload requested during a load or open is ignored rather than queued.
        if (_working)
            return;
        SetStatus(true, AppResources.Loading);
        try
        {
            var playlists = await _loadPlaylists(_closeCancellation.Token);
            // The window may have closed during the await, so its controls are left untouched.
            if (_closeCancellation.IsCancellationRequested)
                return;
            ShowPlaylists(playlists);
            StatusText.Text = AppResources.PlaylistsLoaded;
        }
        catch (OperationCanceledException) when (_closeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is PlayerException or HttpRequestException
            or System.IO.IOException or JsonException or OperationCanceledException)
        {
            StatusText.Text = AppResources.ConnectionFailed;
        }
        finally
        {
            // Leaves busy mode keeping the message just set, either PlaylistsLoaded or
            // ConnectionFailed, and is skipped once the window has closed.
            if (!_closeCancellation.IsCancellationRequested)
                SetStatus(false, StatusText.Text ?? AppResources.EnterKeyHint);
        }
    }

    private void ShowPlaylists(PairedPlaylist[] playlists)
    {
        // Each row is labelled with TracksFormat and a 1-based position, so three playlists give
        // 1, 2 and 3. The current selection is read again for each row.
        PlaylistsList.ItemsSource = playlists.Select((playlist, index) => new PlaylistChoice(
            playlist,
            playlist.DisplayName,
            $"{AppResources.TracksFormat} {index + 1}",
            playlist.Id == _selectedId())).ToArray();
        EmptyPanel.IsVisible = playlists.Length == 0;
    }

    private void SetStatus(bool busy, string message)
    {
        _working = busy;
        // The list and action buttons are disabled while busy, and the close button shows the
        // loading text.
        PlaylistsList.IsEnabled = ActionsPanel.IsEnabled = !busy;
        LoadingBar.IsVisible = busy;
        CloseButton.Content = busy ? AppResources.Loading : AppResources.Close;
        StatusText.Text = message;
    }

    private async void OnOpen(object? sender, RoutedEventArgs e)
    {
        // Only a button whose Tag holds a playlist can start an open.
        if (_working || sender is not Button { Tag: PairedPlaylist playlist })
            return;
        SetStatus(true, AppResources.Loading);
        try
        {
            var message = await _open(playlist, _closeCancellation.Token);
            if (_closeCancellation.IsCancellationRequested)
                return;
            // A null result means the open succeeded and the window closes; any other text is
            // shown as the status.
            if (message is null)
                Close();
            else
                SetStatus(false, message);
        }
        catch (OperationCanceledException) when (_closeCancellation.IsCancellationRequested)
        {
        }
    }

    private async void OnReloadClicked(object? sender, RoutedEventArgs e) => await LoadAsync();

    private void OnShowConnection(object? sender, RoutedEventArgs e)
    {
        DeviceInfoPanel.IsVisible = !DeviceInfoPanel.IsVisible;
        // The text is rebuilt on every toggle, as a space followed by MAC and key joined by a
        // colon.
        DeviceInfoText.Text = _device is null
            ? AppResources.ConnectionUnavailable
            : " " + _device.Mac + ":" + _device.Key;
    }

    private async void OnCopyConnection(object? sender, RoutedEventArgs e)
    {
        // Returns silently when there is no device or no clipboard.
        if (_device is null || Clipboard is not { } clipboard)
            return;
        try
        {
            await clipboard.SetTextAsync(" " + _device.Mac + ":" + _device.Key);
            StatusText.Text = AppResources.DeviceIdCopied;
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or System.Runtime.InteropServices.COMException)
        {
            StatusText.Text = AppResources.ClipboardUnavailable;
        }
    }

    private async void OnOpenManager(object? sender, RoutedEventArgs e)
    {
        try
        {
            // A false result and the caught exceptions both reach the BrowserFailed message.
            if (await Launcher.LaunchUriAsync(DesktopEdition.Manager))
                return;
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
        }
        StatusText.Text = AppResources.BrowserFailed;
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close();

    private async void OnWindowOpened(object? sender, EventArgs e)
    {
        // Focus goes to the close button before loading starts.
        CloseButton.Focus();
        await LoadAsync();
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Stops pending loads and opens from changing the UI after close.
        _closeCancellation.Cancel();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Marking the key handled stops Escape from reaching other handlers.
            e.Handled = true;
        }
    }
}
