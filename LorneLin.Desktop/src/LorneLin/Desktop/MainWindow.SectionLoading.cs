/*
 * Loads catalog sections for each media kind and reflects their state in the section header, the
 * loading bar, the retry and notice controls, and the grid. EnsureSectionLoaded keeps one task per
 * kind in _sectionTasks so that overlapping requests share a running load. ApplyCatalogSection
 * stores a CatalogLoad into _catalogStates and _catalog, re-renders the affected views, and then
 * calls UpdateCatalogNotice to recompute the visible controls. The file also starts an external
 * executable with a URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Resources;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private Task EnsureSectionLoaded(MediaKind kind, bool refresh = false)
    {
        // A running task is returned as is. A refresh requested during a load therefore starts
        // nothing new, and its refresh flag is dropped.
        if (_sectionTasks.TryGetValue(kind, out var running) && !running.IsCompleted) return running;
        var run = LoadSectionAsync(kind, refresh);
        _sectionTasks[kind] = run;
        return run;
    }

    private void ApplyCatalogSection(MediaKind kind, CatalogLoad value)
    {
        if (value.Complete) _catalogUpdatedAt[kind] = DateTimeOffset.Now;
        // A complete load replaces the kind's items and is timestamped. A partial load is appended
        // to the held items, keeping the first item for each Id: held A,B plus partial B',C gives
        // A,B,C.
        IReadOnlyList<CatalogItem> items = value.Complete ? value.Items : _catalog.In(kind).Concat(value.Items).DistinctBy(item => item.Id).ToArray();
        _catalogStates[kind] = value with { Items = items };
        _catalog = kind switch
        {
            MediaKind.Live => _catalog with { Live = items },
            MediaKind.Movie => _catalog with { Movies = items },
            _ => _catalog with { Series = items }
        };
        UpdateSectionHeaders(kind);
        RestartHomeRenderTimer();
        if (kind == MediaKind.Live && CurrentView == StringTable.GetString113() && _sports.Length > 0)
        {
            RenderSports();
        }

        if (CatalogGrid.IsVisible && CurrentKind == kind && !IsFilmography)
        {
            // The chosen group is read before PopulateCategories rebuilds the group list.
            string? category = (GroupCombo.SelectedItem as CategoryItem)?.Name;
            PopulateCategories(category);
            RefreshSortOptions(false);
            RenderCatalog(false);
        }

        if (kind == MediaKind.Live) RefreshLiveControls();
        UpdateCatalogNotice();
    }

    private void UpdateCatalogNotice()
    {
        // Counts as loaded only when a session exists and CurrentView parses as a MediaKind,
        // which also accepts numeric text.
        var loaded = _session is not null && Enum.TryParse(CurrentView, out MediaKind visibleKind);
        _catalogStates.TryGetValue(CurrentKind, out var state);
        bool loading = LoadingKinds.Contains(CurrentKind);
        // The loading border shows while a load runs or after an incomplete one. The retry button
        // shows only for an incomplete load that is no longer running.
        SectionLoadingBorder.IsVisible = loaded && (loading || state is not null && !state.Complete);
        SectionLoadingBar.IsVisible = loading;
        SectionLoadingText.Text = state?.Message ?? StringTable.GetString17();
        SectionRetryButton.IsVisible = !loading && state is not null && !state.Complete;
        // The empty notice needs zero cards, plus either a filmography that has finished loading
        // or a loaded section with no loading border showing.
        NoticeBorder.IsVisible = CatalogCards.Length == 0 && (CurrentFilmography is not null && !CurrentFilmography.Loading || loaded && !SectionLoadingBorder.IsVisible);
        if (NoticeBorder.IsVisible)
        {
            string title, message;
            if (CurrentFilmography is not null)
            {
                message = CurrentFilmography.Works.Length == 0 ? StringTable.GetString175() : StringTable.GetString174();
                title = StringTable.GetString176();
            }
            else
            {
                (title, message) = ActiveLibraryFilter switch
                {
                    LibraryFilter.Favorites => (StringTable.GetString177(), StringTable.GetString178()),
                    LibraryFilter.Recent => CurrentKind == MediaKind.Live
                        ? (StringTable.GetString181(), StringTable.GetString182())
                        : (StringTable.GetString179(), StringTable.GetString180()),
                    LibraryFilter.Continue => (StringTable.GetString183(), StringTable.GetString184()),
                    _ => (StringTable.GetString185(), StringTable.GetString186())
                };
            }

            NoticeTitleText.Text = title;
            NoticeMessageText.Text = message;
        }

        ReloadSectionButton.IsEnabled = loaded && !loading;
        CategoriesButton.IsEnabled = loaded && _catalog.In(CurrentKind).Count > 0;
        // The timestamp shows only after a complete load of the current kind, since only complete
        // loads set _catalogUpdatedAt.
        UpdatedAtText.IsVisible = loaded && _catalogUpdatedAt.TryGetValue(CurrentKind, out _);
        UpdatedAtText.Text = !UpdatedAtText.IsVisible ? StringTable.GetString17() : StringTable.GetString187() + _catalogUpdatedAt[CurrentKind].ToString(StringTable.GetString188(), _culture);
    }

    private void OnReloadSectionClick(object sender, RoutedEventArgs args)
    {
        EnsureSectionLoaded(CurrentKind, true);
    }

    private static void LaunchExternalPlayer(string url, TextBlock status)
    {
        // On Windows, one candidate path is built under each non-empty program folder; elsewhere
        // three fixed paths are tried. The first one that exists is used.
        IEnumerable<string> candidates = OperatingSystem.IsWindows()
            ? new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }
                .Where(path => path.Length > 0)
                .Select(path => Path.Combine(path, "Google", "Chrome", "Application", "chrome.exe"))
            : new[] { StringTable.GetString189(), StringTable.GetString190(), StringTable.GetString191() };
        string? chrome = candidates.FirstOrDefault(File.Exists);
        if (chrome is null)
        {
            status.Text = StringTable.GetString194();
            return;
        }

        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(chrome) { UseShellExecute = false };
            // ArgumentList passes the URL as a single argument without a shell, so spaces or
            // quotes in it are not split or interpreted.
            startInfo.ArgumentList.Add(url);
            // Only the process handle is disposed; the started process keeps running. Any
            // exception while starting it shows the failure status.
            using var process = System.Diagnostics.Process.Start(startInfo);
            status.Text = StringTable.GetString193();
        }
        catch
        {
            status.Text = StringTable.GetString195();
        }
    }

    private void HookConnectionTestEvents()
    {
        // Each call adds another subscription to the timer tick and the Closed event.
        ConnectionTimer.Tick += OnConnectionTimerTick;
        Closed += OnClosedDisposeConnectionTest;
    }
}
