using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia;
using LibVLCSharp.Shared;
using App.Resources;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private void OnSuggestionsToggled(object? sender, RoutedEventArgs e)
    {
        if (!AcceptsUserChanges) return;
        _local.Preferences.SuggestionsEnabled = SuggestionsCheck.IsChecked == true;
        SaveLocalState();
        // Both row sets and snapshots are dropped so cached rows don't keep the old setting.
        ClearSuggestionRow(false);
        ClearSuggestionRow(true);
        SuggestionCache.Clear();
    }

    /// <summary>
    /// The suggestion row of the details (true) or of the home view (false); LoadSuggestionsAsync
    /// ranks and shows it.
    /// </summary>
    private Task RenderSuggestionsAsync(bool detail) => LoadSuggestionsAsync(detail);

    private void OnCardButtonClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.DataContext is CatalogCard card) { ShowView(card.Item.Kind.ToString()); OpenDetailsAsync(card.Item, null, false); }
    }

    private void OnCardMenuClick(object? sender, RoutedEventArgs e)
    {
        // Marking the click handled keeps it from bubbling to the card's own button, which would
        // also open the details view.
        e.Handled = true;
        // Captured once, so the menu action uses the session that was active when the menu opened.
        var session = _session;
        if (session is null || sender is not Button button || button.DataContext is not CatalogCard card) return;
        var menu = new MenuItem { Header = StringTable.GetString368() };
        // The context holds the session captured above, so a later session change makes the
        // action a no-op.
        menu.Click += new CardMenuContext { Owner = this, Session = session, Card = card }.OnDismissClick;
        new MenuFlyout { Items = { menu } }.ShowAt(button);
    }

    private void InitializeStoreMode()
    {
        // The store edition returns before the update timer and Opened handler are attached.
        if (StoreContentPolicy.Enabled)
        {
            UpdateStatusText.Text = StringTable.GetString369();
            CheckUpdateButton.IsVisible = OpenUpdatePageButton.IsVisible = DeviceConnectionButton.IsVisible = false;
            return;
        }
        _updateTimer.Tick += OnUpdateTimerTick;
        Opened += OnOpenedCheckForUpdates;
    }

    private async void OnCheckUpdateClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (await PlayerUpdates.CheckAsync(CatalogHttp, CurrentVersion, ShutdownCancel.Token) is { } update) await ShowUpdatePromptAsync(update);
            else UpdateStatusText.Text = UpdateText.Ton();
        }
        catch { UpdateStatusText.Text = UpdateText.dmump(); }
    }

    private async void OnOpenUpdatePageClick(object? sender, RoutedEventArgs e)
    {
        OpenUpdatePageButton.IsEnabled = false;
        UpdateStatusText.Text = UpdateText.otar();
        // Updates are installed from the release page; on success the button stays disabled, only
        // a failure re-enables it.
        try { if (!await Launcher.LaunchUriAsync(PlayerUpdates.DownloadPage)) throw new InvalidOperationException(); }
        catch
        {
            UpdateStatusText.Text = UpdateText.dtas();
            OpenUpdatePageButton.IsEnabled = true;
        }
    }

    private async Task ShowUpdatePromptAsync(Version version)
    {
        UpdateStatusText.Text = UpdateText.tfob(version);
        await new UpdatePrompt(version).ShowDialog(this);
        UpdateStatusText.Text = UpdateText.tfob(version);
        OpenUpdatePageButton.IsEnabled = true;
    }

    /// <summary>The running release, as DesktopEdition reports it; 0.0.0 when it has none.</summary>
    private static Version CurrentVersion => Version.TryParse(DesktopEdition.Version, out var version) ? version : new Version(0, 0, 0);

    /// <summary>
    /// Background check: remembers a newer release in LatestVersion. One check runs at a time;
    /// failures only leave the last answer in place.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        if (_checkingUpdate || StoreContentPolicy.Enabled || ShutdownCancel.IsCancellationRequested) return;
        _checkingUpdate = true;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            LatestVersion = await PlayerUpdates.CheckAsync(CatalogHttp, CurrentVersion, timeout.Token);
            if (LatestVersion is { } latest) UpdateStatusText.Text = UpdateText.tfob(latest);
            OpenUpdatePageButton.IsEnabled = LatestVersion is not null;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or IOException or InvalidOperationException) { }
        finally { _checkingUpdate = false; }
    }

    /// <summary>The update timer's tick: checks again in the background.</summary>
    private void OnUpdateTimerTick(object? sender, EventArgs e) => CheckForUpdatesInBackground();
}
