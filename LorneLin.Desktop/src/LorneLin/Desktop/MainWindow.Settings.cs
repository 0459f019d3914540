/*
 * Builds the floating-player menu and keeps the settings panel in step with the saved preferences
 * in _local. Each checkbox or combo handler writes its value back and persists it with
 * SaveLocalState, but only while AcceptsUserChanges is true. The parental PIN dialog runs in one of
 * three modes (create, change or toggle), chosen from _local's PIN state and the button that
 * opened it. Launch at sign-in uses a per-user registry value on Windows and LinuxConfigFile on
 * Linux. The rest of the file prunes watched downloads with a rollback if saving fails, shows the
 * session's account and expiry, and tears down a catalog row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using App.Core;
using App.Resources;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Microsoft.Win32;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both the width items and the position items go into the same submenu, with a separator
    /// between them.
    /// </summary>
    private void BuildDisplayMenu(MenuFlyout flyout)
    {
        MenuItem scales = new() { Header = StringTable.GetString321() };
        (double Size, string Label)[] scaleItems =
        [
            (360, StringTable.GetString322()), (480, StringTable.GetString323()), (640, StringTable.GetString324())
        ];
        foreach ((double size, string label) in scaleItems)
        {
            MenuItem item = new() { Header = label };
            // Each item gets its own handler object that carries its width, so the click needs no
            // lookup of which item fired.
            item.Click += new FloatingWidthHandler { Owner = this, Width = size }.OnFloatingWidthClick;
            scales.Items.Add(item);
        }
        scales.Items.Add(new Separator());
        (double X, double Y, string Label)[] positions =
        [
            (0, 0, StringTable.GetString325()), (1, 0, StringTable.GetString326()), (0, 1, StringTable.GetString327()), (1, 1, StringTable.GetString328())
        ];
        foreach ((double x, double y, string label) in positions)
        {
            MenuItem item = new() { Header = label };
            item.Click += new FloatingPositionHandler { Owner = this, X = x, Y = y }.OnFloatingPositionClick;
            scales.Items.Add(item);
        }
        flyout.Items.Add(scales);
    }

    private void UpdateRecentButtons()
    {
        // Only Profile is set here, and the same context is passed by ref to all three calls, so
        // changes one call makes to it are seen by the calls after it.
        LibraryContext context;
        context.Profile = CurrentLibrary;
        RecentListsBorder.IsVisible = context.Profile is not null;
        // With no current library the login border is hidden and the three buttons are left
        // untouched.
        if (context.Profile is null)
        {
            return;
        }
        UpdateRecentButton(ClearRecentLiveButton, MediaKind.Live, ref context);
        UpdateRecentButton(ClearRecentMoviesButton, MediaKind.Movie, ref context);
        UpdateRecentButton(ClearRecentSeriesButton, MediaKind.Series, ref context);
    }

    private void LoadPreferenceControls()
    {
        // Each combo's ItemsSource is filled before its SelectedIndex is set, so the index points
        // into a list that already exists.
        PerformanceCombo.ItemsSource = Enum.GetValues<PerformanceMode>().Select(PerformancePolicy.Label).ToArray();
        PerformanceCombo.SelectedIndex = (int)_local.Preferences.Performance;
        UpdateBudgetStatus();
        TextScaleCombo.ItemsSource = new[] { StringTable.GetString329(), StringTable.GetString330(), StringTable.GetString324() };
        LiveFormatCombo.ItemsSource = new[] { StringTable.GetString331(), StringTable.GetString332() };
        DecodingCombo.ItemsSource = new[] { StringTable.GetString333(), StringTable.GetString334() };
        SubtitleScaleCombo.ItemsSource = new[] { StringTable.GetString322(), StringTable.GetString323(), StringTable.GetString324() };
        // Stored enum values are clamped to the list range, so a saved value of 5 selects index 2
        // rather than nothing.
        SubtitleScaleCombo.SelectedIndex = Math.Clamp((int)_local.Preferences.SubtitleScale, 0, 2);
        SubtitleContrastCheck.IsChecked = _local.Preferences.SubtitleContrast;
        TvGuideCheck.IsChecked = _local.Preferences.TvGuideEnabled;
        AutoPlayNextCheck.IsChecked = _local.Preferences.AutoPlayNextEpisode;
        CaptionSearchCheck.IsChecked = _local.Preferences.CaptionSearch;
        CaptionAutoCheck.IsChecked = _local.Preferences.CaptionAuto;
        CaptionLanguageCombo.ItemsSource = _languageOptions.Select(item => item.Name).ToArray();
        // FindIndex returns -1 when no language matches, and Math.Max turns that into the first
        // option.
        CaptionLanguageCombo.SelectedIndex = Math.Max(0, Array.FindIndex(_languageOptions, IsCaptionLanguageMatch));
        SuggestionsCheck.IsChecked = _local.Preferences.SuggestionsEnabled;
        SmartDownloadsCheck.IsChecked = _local.Preferences.SmartDownloads;
        RemoveWatchedCheck.IsChecked = _local.Preferences.RemoveWatchedDownloads;
        TextScaleCombo.SelectedIndex = Math.Clamp((int)_local.Preferences.TextScale, 0, 2);
        LiveFormatCombo.SelectedIndex = Math.Clamp((int)_local.Preferences.LiveFormat, 0, 1);
        // Index 1 of this combo stands for software decoding, and any other index means hardware
        // decoding.
        DecodingCombo.SelectedIndex = _local.Preferences.SoftwareDecoding ? 1 : 0;
        ApplyFontSize();
        HookConnectionTestEvents();
        UpdateParentalControls();
        // The startup toggle works only on Windows or Linux and only when a startup command can be
        // built; otherwise it stays disabled.
        StartupCheck.IsEnabled = (OperatingSystem.IsWindows() || OperatingSystem.IsLinux()) && GetStartupCommand() is not null;
        if (OperatingSystem.IsWindows() && StartupCheck.IsEnabled) SyncWindowsStartupToggle();
        if (OperatingSystem.IsLinux())
        {
            StartupCheck.Content = StringTable.GetString335();
            if (StartupCheck.IsEnabled) SyncLinuxAutostartToggle();
        }
    }

    private void UpdateBudgetStatus()
    {
        // The budget sets both refresh timers and the size limits of the two caches.
        PerformanceBudget budget = _local.Budget;
        PerformanceStatusText.Text = budget.Status + StringTable.GetString337();
        EpgRefreshTimer.Interval = TimeSpan.FromSeconds(budget.GuideRefreshSeconds);
        // A reduced budget slows the section refresh from 180 ms to 300 ms.
        SearchDebounceTimer.Interval = TimeSpan.FromMilliseconds(budget.Reduced ? 300 : 180);
        while (_knownDetails.Count > budget.DesktopDetails) _knownDetails.Remove(_knownDetails.Keys.First());
        while (EpgCache.Count > budget.GuideChannels) EpgCache.Remove(EpgCache.MinBy(item => item.Value.FetchedAt).Key);
    }

    /// <summary>
    /// PerformanceCombo lists the modes in enum order; SetPerformance saves the choice, and the budget
    /// status and timers follow it.
    /// </summary>
    private void OnPerformanceChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!AcceptsUserChanges || PerformanceCombo.SelectedIndex < 0) return;
        try { _local.SetPerformance((PerformanceMode)PerformanceCombo.SelectedIndex); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Status(StringTable.GetString157()); }
        UpdateBudgetStatus();
        if (_local.Preferences.Performance == PerformanceMode.Standard) Status(PerformancePolicy.Warning);
    }

    private void OnSubtitleSettingChanged(object? sender, RoutedEventArgs e)
    {
        // Changes made while AcceptsUserChanges is false are ignored and not saved.
        if (!AcceptsUserChanges) return;
        _local.Preferences.SubtitleScale = (LorneLin.Core.TextScale)Math.Clamp(SubtitleScaleCombo.SelectedIndex, 0, 2);
        _local.Preferences.SubtitleContrast = SubtitleContrastCheck.IsChecked == true;
        SaveLocalState();
    }

    private void OnTvGuideToggled(object? sender, RoutedEventArgs e)
    {
        if (!AcceptsUserChanges) return;
        _local.Preferences.TvGuideEnabled = TvGuideCheck.IsChecked == true;
        SaveLocalState();
        SyncLiveGuide();
    }

    private void OnAutoPlayToggled(object? sender, RoutedEventArgs e)
    {
        if (!AcceptsUserChanges) return;
        _local.Preferences.AutoPlayNextEpisode = AutoPlayNextCheck.IsChecked == true;
        // Turning auto-play off while a next-episode countdown is running also cancels that
        // countdown.
        if (!_local.Preferences.AutoPlayNextEpisode && _nextEpisodeCountdownAt is not null)
        {
            OnNextEpisodeCancel(null, e);
        }
        SaveLocalState();
    }

    /// <summary>
    /// One handler serves all three combos, so it rereads every one of them rather than only the
    /// sender.
    /// </summary>
    private void OnTextSettingsChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!AcceptsUserChanges) return;
        _local.Preferences.TextScale = (LorneLin.Core.TextScale)Math.Clamp(TextScaleCombo.SelectedIndex, 0, 2);
        _local.Preferences.LiveFormat = (LorneLin.Core.LiveFormat)Math.Clamp(LiveFormatCombo.SelectedIndex, 0, 1);
        _local.Preferences.SoftwareDecoding = DecodingCombo.SelectedIndex == 1;
        ApplyFontSize();
        SaveLocalState();
    }

    private void ApplyFontSize()
    {
        // Compact maps to 14, Large to 19, and any other scale to 16.
        FontSize = _local.Preferences.TextScale switch
        {
            LorneLin.Core.TextScale.Compact => 14,
            LorneLin.Core.TextScale.Large => 19,
            _ => 16
        };
    }

    private void OnParentalPinRequested(object? sender, RoutedEventArgs e)
    {
        // While the store content policy is on, the PIN dialog never opens.
        if (LorneLin.Core.StoreContentPolicy.Enabled) return;
        ResetParentalPinFields();
        // CurrentPinBox holds the current PIN, so it is hidden when the default PIN is still in use and
        // there is no PIN to confirm.
        CurrentPinBox.IsVisible = !_local.UsesDefaultParentalPin;
        // The new-PIN panel shows when there is no current PIN (create mode) or when the sender
        // button's Tag matches the change marker (change mode); otherwise the dialog only toggles
        // parental control.
        NewPinPanel.IsVisible = !CurrentPinBox.IsVisible || (sender as Button)?.Tag as string == StringTable.GetString338();
        PinPromptText.Text = !CurrentPinBox.IsVisible ? StringTable.GetString342() : NewPinPanel.IsVisible ? StringTable.GetString341() : _local.ParentalEnabled ? StringTable.GetString340() : StringTable.GetString339();
        PinButtonsPanel.IsVisible = false;
        PinPanel.IsVisible = true;
        (CurrentPinBox.IsVisible ? CurrentPinBox : NewPinBox).Focus();
    }

    private void OnParentalPinCancelled(object? sender, RoutedEventArgs e)
    {
        // Focus goes back to the button that matches the dialog's mode: ChangePinButton for create
        // or change, ParentalToggleButton for toggle.
        bool change = NewPinPanel.IsVisible;
        ResetParentalPinFields();
        (change ? ChangePinButton : ParentalToggleButton).Focus();
    }

    private void ResetParentalPinFields()
    {
        // All three PIN boxes are cleared, so a cancelled or finished dialog leaves no PIN text
        // behind.
        ConfirmPinBox.Text = CurrentPinBox.Text = NewPinBox.Text = StringTable.GetString17();
        PinErrorText.IsVisible = PinPanel.IsVisible = false;
        PinButtonsPanel.IsVisible = true;
    }

    private void OnParentalPinSubmitted(object? sender, RoutedEventArgs e)
    {
        if (LorneLin.Core.StoreContentPolicy.Enabled || !PinPanel.IsVisible) return;
        // The current PIN is read and then wiped from its box before any check, so it is gone even
        // if the submit fails.
        string currentPin = CurrentPinBox.Text ?? StringTable.GetString17();
        bool change = NewPinPanel.IsVisible;
        CurrentPinBox.Text = StringTable.GetString17();
        try
        {
            // In create and change mode a new PIN that differs from its confirmation fails here,
            // before anything is saved.
            if (change && NewPinBox.Text != ConfirmPinBox.Text) throw new LorneLin.Core.PlayerException(StringTable.GetString343());
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Create mode passes both the new PIN and its confirmation, change mode needs the
            // current PIN, and toggle mode flips ParentalEnabled after checking the current PIN.
            bool saved = _local.UsesDefaultParentalPin
                ? _local.CreateParentalPin(NewPinBox.Text ?? StringTable.GetString17(), ConfirmPinBox.Text ?? StringTable.GetString17())
                : change
                    ? _local.ChangeParentalPin(currentPin, NewPinBox.Text ?? StringTable.GetString17(), now)
                    : _local.SetParentalEnabled(!_local.ParentalEnabled, currentPin, now);
            // A false result from _local shows up in the error label through the catch below, like
            // any thrown PlayerException.
            if (!saved) throw new LorneLin.Core.PlayerException(StringTable.GetString344());
            RestoreCardFocus(default);
            RestartHomeRenderTimer();
            UpdateParentalControls();
            // The status message is picked after UpdateParentalControls, so it reflects the new
            // ParentalEnabled value.
            Status(change ? StringTable.GetString347() : _local.ParentalEnabled ? StringTable.GetString346() : StringTable.GetString345());
            OnParentalPinCancelled(sender, e);
        }
        catch (Exception ex) when (ex is PlayerException or IOException or UnauthorizedAccessException) { PinErrorText.Text = Friendly(ex, StringTable.GetString348()); PinErrorText.IsVisible = true; (CurrentPinBox.IsVisible ? CurrentPinBox : NewPinBox).Focus(); }
    }

    private void UpdateParentalControls()
    {
        // Under the store content policy all PIN controls are hidden and only a fixed notice is
        // shown.
        if (LorneLin.Core.StoreContentPolicy.Enabled)
        {
            ParentalStatusText.Text = StringTable.GetString349();
            DefaultPinNoteText.IsVisible = PinButtonsPanel.IsVisible = PinPanel.IsVisible = false;
            return;
        }
        ParentalStatusText.Text = _local.ParentalEnabled ? StringTable.GetString351() : StringTable.GetString350();
        DefaultPinNoteText.IsVisible = _local.UsesDefaultParentalPin;
        ParentalToggleButton.IsVisible = !_local.UsesDefaultParentalPin;
        ChangePinButton.Content = _local.UsesDefaultParentalPin ? StringTable.GetString352() : StringTable.GetString341();
        ParentalToggleButton.Content = _local.ParentalEnabled ? StringTable.GetString340() : StringTable.GetString339();
    }

    private static string? GetStartupCommand()
    {
        // Outside Linux, a command is built only when the running executable's file name matches
        // the expected name, and it is wrapped in the same string on both sides.
        if (OperatingSystem.IsLinux()) return LinuxConfigFile.GetExecutablePath();
        // A null result here makes LoadPreferenceControls disable the startup toggle.
        string? process = Environment.ProcessPath;
        return process is not null && Path.GetFileName(process).Equals(StringTable.GetString353(), StringComparison.OrdinalIgnoreCase)
            ? StringTable.GetString60() + process + StringTable.GetString60()
            : null;
    }

    [SupportedOSPlatform("windows")]
    private void SyncWindowsStartupToggle()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(StringTable.GetString354());
            // The box is checked only when the stored value equals the current command exactly, so
            // a missing key or value, or a different path, leaves it unchecked.
            StartupCheck.IsChecked = (string?)key?.GetValue(StringTable.GetString355()) == GetStartupCommand();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // If the registry can't be read, the toggle is disabled instead of showing a state
            // that may be wrong.
            StartupCheck.IsEnabled = false;
        }
    }

    private void OnStartupToggled(object? sender, RoutedEventArgs e)
    {
        if (OperatingSystem.IsLinux()) { ApplyLinuxAutostart(); return; }
        // Without a startup command on Windows the click does nothing.
        if (!OperatingSystem.IsWindows() || GetStartupCommand() is not { } executable) return;
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(StringTable.GetString354(), true);
            if (StartupCheck.IsChecked == true) key.SetValue(StringTable.GetString355(), executable);
            else key.DeleteValue(StringTable.GetString355(), throwOnMissingValue: false);
            Status(StringTable.GetString356());
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // After a failed write the checkbox is read back from the registry, so it shows the
            // real state again.
            SyncWindowsStartupToggle();
            Status(StringTable.GetString357());
        }
    }

    [SupportedOSPlatform("linux")]
    private void SyncLinuxAutostartToggle()
    {
        // The checkbox state comes from the result of LinuxConfigFile.UpdateValue for the current
        // executable path.
        try { StartupCheck.IsChecked = GetStartupCommand() is { } path && LinuxConfigFile.UpdateValue(path); }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            StartupCheck.IsEnabled = false;
        }
    }

    [SupportedOSPlatform("linux")]
    private void ApplyLinuxAutostart()
    {
        if (GetStartupCommand() is not { } command) return;
        try { LinuxConfigFile.SetEnabled(command, StartupCheck.IsChecked == true); Status(StringTable.GetString356()); }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // After a failed change the checkbox is read back from the autostart file, so it shows
            // the real state again.
            SyncLinuxAutostartToggle();
            Status(StringTable.GetString358());
        }
    }

    private void SetSmartDownloadStatus(string status)
    {
        SmartDownloadStatusText.Text = status;
    }

    private void OnDownloadSettingsChanged(object? sender, RoutedEventArgs e)
    {
        if (!AcceptsUserChanges) return;
        // Both flags are saved before any jobs are stopped.
        _local.Preferences.SmartDownloads = SmartDownloadsCheck.IsChecked == true;
        _local.Preferences.RemoveWatchedDownloads = RemoveWatchedCheck.IsChecked == true;
        SaveLocalState();
        // Turning smart downloads off cancels the running update and every active job, and marks
        // each one failed with the same note that goes to the status line.
        if (!_local.Preferences.SmartDownloads)
        {
            SmartDownloadCancel?.Cancel();
            foreach (DownloadJob job in Downloads.Where(item => item.Active))
            {
                job.Failed = true;
                job.Note = StringTable.GetString359();
                job.Request?.Cancel();
            }
            SetSmartDownloadStatus(StringTable.GetString359());
            return;
        }
        // The catalog reload runs in the background and is not awaited.
        _ = QueueNextSmartDownloadAsync(false);
    }

    private void OnDownloadHintClicked(object? sender, RoutedEventArgs e)
    {
        _ = QueueNextSmartDownloadAsync(true);
    }

    private void ReplaceDownloadedTitle(LorneLin.Core.DownloadedTitle original, LorneLin.Core.DownloadedTitle replacement)
    {
        List<LorneLin.Core.DownloadedTitle> collection = _local.Preferences.Downloads;
        // Titles are matched by Id, and a title that is no longer in the list is skipped without
        // saving.
        int index = collection.FindIndex(item => item.Id == original.Id);
        if (index < 0) return;
        LorneLin.Core.DownloadedTitle previous = collection[index];
        collection[index] = replacement;
        try { _local.Save(); }
        catch { collection[index] = previous; throw; }
    }

    private void MarkDownloadWatched(LorneLin.Core.DownloadedTitle content)
    {
        // Only series episodes are marked watched, and only while smart downloads are on.
        if (!_local.Preferences.SmartDownloads || content.Series is null) return;
        try
        {
            ReplaceDownloadedTitle(content, content with { Watched = true });
        }
        catch
        {
            // A failed save has already been rolled back by ReplaceDownloadedTitle, so only a
            // status message is needed here.
            SetSmartDownloadStatus(StringTable.GetString360());
        }
    }

    private void RemoveWatchedDownloadFiles()
    {
        // Runs only when both download flags are on and a session exists.
        if (!(_local.Preferences.SmartDownloads && _local.Preferences.RemoveWatchedDownloads) || _session is null) return;
        List<LorneLin.Core.DownloadedTitle> collection = _local.Preferences.Downloads;
        // Loops over a copy because entries are removed from the list inside the loop.
        foreach (LorneLin.Core.DownloadedTitle content in collection.ToArray())
        {
            // Skips the title now playing and any title with no watched entry in the list that
            // Same reports as matching it.
            if (CurrentDownload?.Id == content.Id || !collection.Any(item => item.Watched && item.Same(content))) continue;
            string? file = _offline.LocalPath(content);
            if (file is null) continue;
            // The file is first renamed to a staged name, so it can be restored if saving the list
            // fails.
            string staged = file + StringTable.GetString361();
            try
            {
                File.Move(file, staged);
                collection.Remove(content);
                try { _local.Save(); }
                catch
                {
                    collection.Add(content);
                    File.Move(staged, file);
                    throw;
                }
                // The staged file is deleted only after the updated list has been saved.
                File.Delete(staged);
            }
            catch
            {
                // A failure on one title shows a status message, and the loop goes on to the next
                // title.
                SetSmartDownloadStatus(StringTable.GetString362());
            }
        }
    }

    private void UpdateSessionInfo(LorneLin.Core.SourceSession? session, DateTimeOffset? expiry, bool expiryPending = false)
    {
        // With no session, the name is null and every account label below is hidden or cleared.
        string? loginName = session is null ? null : LorneLin.Core.PlaylistDisplayName.Safe(PlaylistName);
        PlaylistNameText.Text = loginName is null ? StringTable.GetString17() : StringTable.GetString363() + loginName;
        PlaylistNameText.IsVisible = session is not null;
        PickPlaylistButton.IsVisible = session is not null;
        // The prefix depends on whether the expiry is already past; the date is shown in local
        // time using _culture.
        string? expires = expiry is { } value ? (value <= DateTimeOffset.UtcNow ? StringTable.GetString365() : StringTable.GetString364()) + value.ToLocalTime().ToString(StringTable.GetString199(), _culture) : null;
        ExpiryText.Text = expires;
        ExpiryText.IsVisible = expires is not null;
        AccountBorder.IsVisible = session is not null;
        AccountNameText.Text = loginName;
        // Without an expiry, the guide label shows one of two messages, chosen by expiryPending.
        AccountExpiryText.Text = expires ?? (expiryPending ? StringTable.GetString367() : StringTable.GetString366());
    }

    private void ClearSuggestionRow(bool forDetails)
    {
        // The primary row uses slot 1 and the other row uses slot 0 in SuggestionCancels and SuggestionCards.
        int index = forDetails ? 1 : 0;
        SuggestionCancels[index]?.Cancel();
        SuggestionCancels[index]?.Dispose();
        // The token source is cancelled, disposed and cleared, so it is never cancelled again
        // after disposal.
        SuggestionCancels[index] = null;
        HashSet<CatalogCard> cards = SuggestionCards[index].ToHashSet();
        // The matching load requests are copied out first with ToArray, so releasing them cannot
        // disturb the loop over CardLoadRequests.
        foreach (KeyValuePair<Control, (CatalogCard[], CancellationTokenSource)> request in CardLoadRequests.Where(item => item.Value.Cards.Any(cards.Contains)).ToArray())
        {
            ReleaseCardLoadRequest(request.Key);
        }
        (forDetails ? DetailSuggestionsList : HomeSuggestionsList).ItemsSource = null;
        foreach (CatalogCard card in cards)
        {
            card.Dispose();
        }
        SuggestionCards[index] = [];
        (forDetails ? DetailSuggestionsPanel : HomeSuggestionsPanel).IsVisible = false;
    }
}
