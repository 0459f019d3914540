/*
 * Runs the main window's session and background work: a modal confirmation dialog, periodic access
 * renewal, queuing the next automatic episode download, an update check on first open, and
 * handlers for watching a live channel and clearing recent history. The authorization and
 * smart-download paths each copy the current session into a local first. After awaiting, they stop
 * if that session has changed, lost authorization, or shutdown has begun. The AuthorizationPending
 * and SmartDownloadCancel flags keep each background job from overlapping itself, and finally
 * blocks reset them.
 */
using System.Net.Http;
using System.Text.Json;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Resolves true when Confirm is clicked and false on Cancel or Escape. Callers test for true,
    /// so closing the window any other way also counts as not confirmed.
    /// </summary>
    private async Task<bool?> ShowConfirmationAsync(string title, string message, string confirmText, string? cancelText, bool cancelByDefault)
    {
        var confirm = new Button { Content = confirmText };
        confirm.Classes.Add(StringTable.GetString292());
        // IsDefault lets Enter press the button. When cancelByDefault is true, Enter cancels
        // instead of confirming.
        confirm.IsDefault = !cancelByDefault;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Spacing = 8;
        buttons.Margin = new Thickness(0, 5, 0, 0);
        Button? cancel = null;
        if (cancelText is not null)
        {
            cancel = new Button { Content = cancelText };
            cancel.Classes.Add(StringTable.GetString659());
            cancel.IsDefault = cancelByDefault;
        }
        // Cancel is added before Confirm, so Confirm sits at the far right of the right-aligned
        // row.
        if (cancel is not null)
            buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);

        var content = new StackPanel { Spacing = 13 };
        var heading = new TextBlock { Text = title };
        heading.Classes.Add(StringTable.GetString734());
        heading.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(heading);
        var body = new TextBlock { Text = message };
        body.Classes.Add(StringTable.GetString663());
        body.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(body);
        content.Children.Add(buttons);

        var dialog = new Window { Title = title };
        dialog.Width = 475;
        dialog.SizeToContent = SizeToContent.Height;
        dialog.CanResize = false;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        dialog.Classes.Add(StringTable.GetString638());
        // Copies the owner window's font size so the dialog text matches it.
        dialog.FontSize = FontSize;
        var border = new Border();
        border.Classes.Add(StringTable.GetString724());
        border.Padding = new Thickness(21);
        border.Margin = new Thickness(16);
        border.Child = content;
        dialog.Content = border;

        confirm.Click += (_, _) => dialog.Close(true);
        if (cancel is not null)
            cancel.Click += (_, _) => dialog.Close(false);
        if (cancelByDefault && cancel is not null)
            dialog.Opened += (_, _) => cancel.Focus();
        dialog.KeyDown += (_, e) =>
        {
            // Escape closes with false even when no Cancel button was created.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                dialog.Close(false);
            }
        };
        return await dialog.ShowDialog<bool?>(this);
    }

    /// <summary>The authorization timer's tick.</summary>
    private async void OnAuthorizationTimerTick(object? sender, EventArgs e)
    {
        await CheckAuthorizationAsync();
    }

    private async Task CheckAuthorizationAsync()
    {
        // The session is read once, so the handlers below end the session that was renewed, even
        // if _session is replaced during the await.
        var session = _session;
        if (session is null || ShutdownCancel.IsCancellationRequested)
            return;
        if (!session.IsAuthorized)
        {
            EndUnauthorizedSession(session, null);
            return;
        }
        // AuthorizationPending stops overlapping ticks. _nextAuthorizationCheck throttles
        // renewals: after a success at 10:00, ticks before 10:02 return here.
        if (AuthorizationPending || DateTimeOffset.UtcNow < _nextAuthorizationCheck)
            return;
        AuthorizationPending = true;
        try
        {
            try
            {
                using var renewal = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
                // The linked token cancels on shutdown or after 8 seconds. A timeout arrives as
                // OperationCanceledException and is handled below as a transient failure.
                renewal.CancelAfter(TimeSpan.FromSeconds(8));
                await _portal.RenewAccessAsync(session, renewal.Token);
                _nextAuthorizationCheck = DateTimeOffset.UtcNow.AddMinutes(2);
            }
            catch (AccessRevokedException)
            {
                EndUnauthorizedSession(session, null);
            }
            catch (StoreFamilyProfileException ex) when (!session.IsAuthorized)
            {
                EndUnauthorizedSession(session, ex.Message);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or PlayerException)
            {
                // Transient failures bring the next attempt forward to 30 seconds instead of 2
                // minutes.
                _nextAuthorizationCheck = DateTimeOffset.UtcNow.AddSeconds(30);
                if (!session.IsAuthorized)
                    EndUnauthorizedSession(session, null);
            }
        }
        finally
        {
            AuthorizationPending = false;
        }
    }

    private async void CheckForUpdatesInBackground()
    {
        await CheckForUpdatesAsync();
    }

    private async Task QueueNextSmartDownloadAsync(bool forceRecheck)
    {
        // A non-null SmartDownloadCancel means another run holds the slot, so runs never overlap.
        if (SmartDownloadCancel is not null || !_local.Preferences.SmartDownloads)
            return;
        var session = _session;
        if (session is null || !session.IsAuthorized || ShutdownCancel.IsCancellationRequested)
            return;
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
        // Claims the single slot. The finally block releases it only if it still holds this
        // source.
        SmartDownloadCancel = cancel;
        var token = cancel.Token;
        try
        {
            try
            {
                RemoveWatchedDownloadFiles();
                // Continues only when every existing job is failed and has no Request, or there
                // are no jobs. Any active or pending download postpones automatic work.
                if (IsUpdateDownloading || Downloads.Any(job => job.Request is not null || !job.Failed))
                    return;
                await EnsureDownloadAllowedAsync(session, 0, token);
                // Chooses the current profile's series entry checked longest ago; never-checked
                // entries sort first via MinValue. Unless forceRecheck is set, entries that
                // already have a NextDownload are skipped.
                var title = _local.Preferences.Downloads
                    .OrderBy(downloaded => downloaded.LastEpisodeCheck ?? DateTimeOffset.MinValue)
                    .FirstOrDefault(downloaded => downloaded.ProfileId == session.ProfileId && downloaded.Series is not null && (forceRecheck || string.IsNullOrEmpty(downloaded.NextDownload)));
                var series = title?.Series;
                if (series is null)
                {
                    SetSmartDownloadStatus(StringTable.CachedText1177());
                    return;
                }
                // Builds a minimal catalog item from the stored series, so parental filtering and
                // the details lookup can run without a catalog entry.
                var item = new CatalogItem(series.SeriesId, MediaKind.Series, series.Name, series.Category, null, title!.Adult, StringTable.CachedText1178(), StringTable.GetString17(), StringTable.GetString17(), StringTable.GetString17(), StringTable.GetString17(), StringTable.GetString17(), null, null, null, null, null, null, null);
                if (!FilterByParentalRules([item]).Any())
                    return;
                var details = await _catalogApi.DetailsAsync(session, item, token);
                token.ThrowIfCancellationRequested();
                // Checked again after the await, because the profile, the preference or an update
                // download may have changed meanwhile.
                if (_session != session || !_local.Preferences.SmartDownloads || IsUpdateDownloading)
                    return;
                var episode = SmartDownloads.Next(details.Episodes, series.Episode.Id);
                if (episode is null)
                {
                    // With no next episode, the check time is still stamped so this title moves
                    // behind the others in the ordering.
                    ReplaceDownloadedTitle(title, title with { NextDownload = StringTable.CachedText1160(), LastEpisodeCheck = DateTimeOffset.UtcNow });
                    SetSmartDownloadStatus(StringTable.CachedText1179());
                    return;
                }
                if (!_local.Allows(details.Adult) || OfflineLibrary.Restriction(item, details, episode) is not null)
                    throw new PlayerException(StringTable.CachedText1180());
                var downloadId = OfflineLibrary.DownloadId(session, item, episode);
                // NextDownload is recorded before queuing, so later passes without forceRecheck
                // skip this title.
                ReplaceDownloadedTitle(title, title with { NextDownload = downloadId, LastEpisodeCheck = DateTimeOffset.UtcNow });
                if (!_local.Preferences.Downloads.Any(downloaded => downloaded.Id == downloadId))
                {
                    var job = Downloads.FirstOrDefault(existing => existing.Id == downloadId);
                    if (job is null)
                        RequeueDownload(new DownloadJob(session, item, details, episode) { Automatic = true });
                    else if (job.Automatic && job.Failed && job.Request is null)
                        RequeueDownload(job);
                    SetSmartDownloadStatus(StringTable.CachedText1181());
                }
                RemoveWatchedDownloadFiles();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                SetSmartDownloadStatus(Friendly(ex, StringTable.CachedText1182()));
            }
        }
        finally
        {
            if (SmartDownloadCancel == cancel)
                SmartDownloadCancel = null;
            RefreshDownloadsView();
        }
    }

    private async void OnOpenedCheckForUpdates(object? sender, EventArgs e)
    {
        // Unsubscribes so the update check and prompt happen only on the first Opened event. After
        // that, the timer covers later checks.
        Opened -= OnOpenedCheckForUpdates;
        _updateTimer.Start();
        await CheckForUpdatesAsync();
        var latest = LatestVersion;
        // The prompt is shown only while the window is visible, no update is already marked
        // available, and TryMarkUpdateNotified returns true for this version.
        if (latest is null || ShutdownCancel.IsCancellationRequested || !IsVisible || IsUpdateAvailable || !_local.TryMarkUpdateNotified(latest))
            return;
        await ShowUpdatePromptAsync(latest);
    }

    /// <summary>The sports row's watch button (ViewBuilder.BuildSportsRow): its Tag is the whole SportsRow, whose
    /// Channel is the live item that carries the event.</summary>
    private async void OnPlayClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not SportsRow { Channel: { } item })
            return;
        await PlayLiveChannelAsync(item, false);
    }

    private async void OnClearRecentClick(object? sender, RoutedEventArgs e)
    {
        // The button's Tag carries a MediaKind name as text. Unparsable tags are ignored.
        if (sender is not Button button || button.Tag is not string tag || !Enum.TryParse<MediaKind>(tag, out var kind))
            return;
        var session = _session;
        // This returns before any dialog when there is no library or the list for that kind is
        // empty.
        if (session is null || CurrentLibrary?.Recent(kind).Count is not > 0)
            return;
        var label = GetMediaKindTitle(kind);
        // cancelByDefault is true, so Enter or Escape leaves the history intact.
        var confirmed = await ShowConfirmationAsync(string.Concat(StringTable.CachedText1183(), label, StringTable.CachedText1184()), StringTable.CachedText1185(), StringTable.CachedString878(), StringTable.GetString51(), true);
        // Compared after the dialog, since the user may switch profile while it is open.
        if (confirmed != true || session != _session)
            return;
        try
        {
            // Status is reported only when ClearRecent returns true. The recent buttons are
            // refreshed either way.
            if (_local.ClearRecent(session.ProfileId, kind))
                Status(string.Concat(StringTable.CachedText1186(), label, StringTable.GetString39()));
            UpdateRecentButtons();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status(StringTable.CachedText1187());
        }
    }
}
