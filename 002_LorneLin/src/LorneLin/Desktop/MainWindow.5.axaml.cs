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
        if (!IsSearchOpen) return;
        _local.Preferences.SuggestionsEnabled = NotifyCheck.IsChecked == true;
        SaveLocalState();
        // Both row sets and snapshots are dropped so cached rows don't keep the old setting.
        ClearCatalogRows(false);
        ClearCatalogRows(true);
        CatalogSnapshots.Clear();
    }

    private async Task RenderSuggestionsAsync(bool detail)
    {
        var panel = detail ? DetailRuleBubbles : SearchPanel.FindControl<WrapPanel>("RuleBubbles")!;
        if (!_local.Preferences.SuggestionsEnabled || _current.Count == 0) { panel.Children.Clear(); return; }
        var suggestions = await BackgroundRules.GenerateAsync(_current);
        if (_local.Preferences.ApproveSuggestions) BackgroundRules.Remember(_local, suggestions, StoreContentPolicy.StoreOwnerOn);
        // Cleared after the await, so old bubbles stay until new ones arrive.
        panel.Children.Clear();
        foreach (var r in suggestions.Take(60))
        {
            var label = (detail ? detail_sugestions : MainWindow.sugestions)(r);
            var b = Bubble(label, async (_, _) => { HideKeyboardTyping(); IncrementCounter(r); await LoadPage(1); }, detail ? SugestCards.detail : r.Cards);
            panel.Children.Add(b);
        }
    }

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
        if (session is null || sender is not Button b || b.DataContext is not CatalogCard card) return;
        var menu = new MenuItem { Header = StringTable.GetString368() };
        menu.Click += (_, _) =>
        {
            // The id goes into exactly one of the two SavedItem slots: the second when fujtmp.Id
            // gives a value, else the first; games and music sessions always use the first.
            var tmdb = web.Games(session) || web.Music(session) ? null : fujtmp.Id(card.Item.Id);
            store.Store(session).AddVault(new SavedItem(tmdb is not null ? null : card.Item.Id, tmdb is not null ? card.Item.Id : null, null, null, null), screen.List);
            Dispatcher.UIThread.Post(() => HostRuntime.Add(card.Item, tmdb is not null ? null : card.Item.Id, tmdb is not null ? card.Item.Id : null));
        };
        new MenuFlyout { Items = { menu } }.ShowAt(b);
    }

    private void InitializeStoreMode()
    {
        // The store edition returns before the update timer and Opened handler are attached.
        if (StoreContentPolicy.Enabled)
        {
            DeviceText.Text = StringTable.GetString369();
            DeviceButton.IsVisible = DeviceRemoveButton.IsVisible = ManageButton.IsVisible = false;
            return;
        }
        _updateTimer.Tick += OnSessionRestoreAsync;
        Opened += OnOpenedAsync;
    }

    private async void OnUpdateRequested(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (await UpdateService.CheckAsync() is { } update) await CheckVersionAsync(update.Version);
            else UpdateStatusText.Text = UpdateText.Ton();
        }
        catch { UpdateStatusText.Text = UpdateText.dmump(); }
    }

    private async void OnRefreshClicked(object? sender, RoutedEventArgs e)
    {
        InstallUpdateButton.IsEnabled = false;
        UpdateStatusText.Text = UpdateText.otar(); IncrementCounter(null);
        // On success the button stays disabled; only a failure re-enables it.
        try { await UpdateService.InstallAsync(); }
        catch
        {
            UpdateStatusText.Text = UpdateText.dtas();
            InstallUpdateButton.IsEnabled = true;
        }
    }

    private async Task CheckVersionAsync(Version version)
    {
        UpdateStatusText.Text = UpdateText.tfob(version);
        await new UpdatePrompt(version).ShowDialog(this);
        UpdateStatusText.Text = UpdateText.tfob(version);
        InstallUpdateButton.IsEnabled = true;
    }
}
