/*
 * Runs one offline download job to its end and builds the window's modal dialogs in code: a
 * Chromecast guide, a viewer for bundled documents, a provider contact dialog and a playlist
 * picker, plus opening a paired playlist from the pairing screen. A download first checks whether
 * it is allowed to start, then hands off to the offline store, and finally records the outcome,
 * updates the download list and starts queued jobs. The fields _chromecastGuide, PlaylistPicker
 * and PlaylistOpenCancel each hold the one open dialog or operation and are cleared in finally
 * blocks, so a second request either activates the open window or is ignored. Long-running work
 * uses token sources linked to ShutdownCancel, so closing the app cancels it too.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Takes ownership of the cancellation source and disposes it when the download ends, whatever
    /// the outcome.
    /// </summary>
    async Task RunDownloadAsync(DownloadJob job, CancellationTokenSource cancellation)
    {
        // Yields first so the caller gets the task back immediately and the download runs as a
        // continuation.
        await Task.Yield();
        CancellationToken token = cancellation.Token;
        string? message = null;
        bool mediaUnavailable = false;
        DownloadJobHandler handler = new() { Job = job, Cancellation = cancellation, Token = token, Owner = this };
        // The handler writes the percentage into the job's note, which the download list shows.
        Progress<double>? progress = new(value => { job.Progress = value; handler.OnProgress(value); });
        try
        {
            // Automatic jobs are checked at position 0 and must have a smart connection before any
            // transfer starts; otherwise they fail with a PlayerException carrying the table
            // message.
            if (job.Automatic)
            {
                await EnsureDownloadAllowedAsync(job.Session, 0, token);
                if (!await _catalogApi.SmartConnectionAvailableAsync(job.Session, token))
                    throw new PlayerException(StringTable.CachedText1274());
            }

            // Only automatic jobs pass a callback, which re-runs the allowance check at each
            // position the store reports; manual downloads pass null and are never re-checked.
            await _offline.DownloadAsync(job.Session, job.Item, job.Details, job.Episode, progress, token,
                job.Automatic ? (long position, CancellationToken _) => EnsureDownloadAllowedAsync(job.Session, position, token) : null);
            RemoveWatchedDownloadFiles();
            message = StringTable.CachedText1275();
            progress = null;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A cancelled automatic job is kept as failed, while a cancelled manual job is not
            // marked failed and is later removed from the list.
            job.Failed = job.Automatic;
            message = job.Automatic ? StringTable.CachedText1277() : StringTable.CachedText1276();
        }
        catch (Exception e)
        {
            // An error that arrives after cancellation is treated like a cancellation, not a
            // failure; MediaUnavailableException is remembered so the failure dialog can offer the
            // catalog.
            job.Failed = token.IsCancellationRequested is false;
            mediaUnavailable = e is MediaUnavailableException;
            message = job.Failed ? Friendly(e, StringTable.CachedText1278()) : StringTable.CachedText1276();
        }
        finally
        {
            // Runs on every path, so anyone awaiting Completion resumes even when the download
            // throws; TrySetResult does nothing if the completion was already set.
            job.Request = null;
            cancellation.Dispose();
            job.Completion?.TrySetResult();
        }

        // During shutdown the download list and the UI are left untouched.
        if (ShutdownCancel.IsCancellationRequested)
            return;
        // Failed jobs stay in the list with the failure prefix and message as their note; finished
        // or manually cancelled jobs are removed.
        if (job.Failed) job.Note = StringTable.CachedText1279() + message; else Downloads.Remove(job);
        // The status line names the job only when the local policy allows its adult flag.
        if (_local.Allows(job.Adult)) Status(job.Title + StringTable.GetString47() + message);
        RefreshDownloadsView();
        // Queued jobs are started only after this job has left the active state and the view has
        // been refreshed.
        StartPendingDownloads();
        // The dialog appears only for a manual failure whose job is still selected while the
        // catalog grid is visible.
        if (!job.Automatic && job.Failed && FindSelectedDownload() == job && ViewAreaGrid.IsVisible && CatalogGrid.IsVisible
            && _local.Allows(job.Adult))
        {
            // For example, a series whose media is unavailable but whose id is still listed in the
            // series catalog gets the extra hint and a second button.
            bool offerCatalog = mediaUnavailable && job.Item.Kind == MediaKind.Series
                && GetCatalogItems(MediaKind.Series).Any(item => item.Id == job.Item.Id);
            if (offerCatalog) message += StringTable.CachedText1280();
            // The view switch and search happen only when the confirmation returns false, the
            // session is still the job's, and the player is not showing.
            if (await ShowConfirmationAsync(StringTable.CachedText1194(), job.Title + StringTable.CachedText1195() + message, StringTable.CachedText1196(),
                    offerCatalog ? StringTable.CachedText1281() : null, false) is false && _session == job.Session && !PlayerAreaGrid.IsVisible)
            {
                ShowView(StringTable.GetString277());
                SearchBox.Text = job.Item.Title;
            }
        }
    }
    private async void ShowChromecastGuide()
    {
        // Only one guide window exists; a second request brings the open one to the front.
        if (_chromecastGuide is { } openGuide)
        {
            openGuide.Activate();
            return;
        }
        // Children are added in display order, so the order of these calls sets the guide's
        // layout.
        StackPanel body = new() { Spacing = 17 };
        body.Children.Add(new TextBlock { Text = StringTable.CachedString814(), FontSize = 12, FontWeight = FontWeight.Bold,
            Foreground = Brush.Parse(StringTable.CachedText1282())
        });
        body.Children.Add(new TextBlock { Text = StringTable.GetString721(), FontSize = 29, FontWeight = FontWeight.Bold });
        AddLine(StringTable.CachedText1283());
        AddLine(StringTable.CachedText1284(), true);
        AddLine(StringTable.CachedText1285());
        Button setupButton = new() { Content = StringTable.CachedText1286(), Classes = { StringTable.GetString292() }, MinHeight = 44 };
        body.Children.Add(setupButton);
        Button? appButton = null;
        // Under the store content policy the guide shows one line instead of the app steps and the
        // app button.
        if (StoreContentPolicy.Enabled)
        {
            AddLine(StringTable.CachedText1287());
        }
        else
        {
            AddLine(StringTable.CachedText1288());
            AddLine(StringTable.CachedText1289(), true);
            AddLine(StringTable.CachedText1290());
            appButton = new Button { Content = StringTable.CachedText1291(), Classes = { StringTable.GetString659() }, MinHeight = 44 };
            body.Children.Add(appButton);
        }
        if (OperatingSystem.IsLinux())
            AddLine(StringTable.CachedText1292());
        AddLine(StringTable.CachedText1293());
        // Receives the error text when a link fails to launch.
        TextBlock message = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse(StringTable.CachedText1294()) };
        body.Children.Add(message);
        Button closeButton = new()
        {
            Content = StringTable.CachedText1196(),
            Classes = { StringTable.GetString659() },
            MinHeight = 42,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true
        };
        body.Children.Add(closeButton);
        Window dialog = new()
        {
            Title = StringTable.CachedText1295(),
            Width = 640,
            Height = 690,
            MinWidth = 390,
            MinHeight = 350,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Classes = { StringTable.GetString638() },
            FontSize = FontSize,
            Content = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new Border
                {
                    Padding = new Thickness(28),
                    Child = body
                }
            }
        };
        // Stored before showing so that repeat calls find and activate this window.
        _chromecastGuide = dialog;
        closeButton.Click += (_, _) => dialog.Close();
        dialog.KeyDown += (_, e) =>
        {
            // Escape and Enter both close the guide.
            if (e.Key is Key.Escape or Key.Enter)
                dialog.Close();
        };
        setupButton.Click += (_, _) => OpenLink(StringTable.CastSetupLink());
        if (appButton != null)
            appButton.Click += (_, _) =>
            {
                OpenLink(StringTable.CastAppLink());
                dialog.Close();
            };
        try
        {
            // Awaits until the guide closes; the finally block clears the field even if showing
            // throws.
            await dialog.ShowDialog(this);
        }
        finally
        {
            _chromecastGuide = null;
        }

        void AddLine(string text, bool emphasis = false)
        {
            body.Children.Add(new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = emphasis ? FontWeight.Bold : FontWeight.Normal
            });
        }
        // The launch task is not awaited, so only exceptions thrown synchronously, including from
        // building the Uri, reach the catch and appear in the message line.
        void OpenLink(string link)
        {
            try
            {
                _ = dialog.Launcher.LaunchUriAsync(new Uri(link));
            }
            catch (Exception ex)
            {
                message.Text = ex.Message;
            }
        }
    }
    private async void OnDocumentLinkClick(object? sender, RoutedEventArgs e)
    {
        // The page name comes from the clicked button's Tag; only the three known pages map to a
        // title, and any other value returns without opening anything.
        string? page = (sender as Button)?.Tag as string;
        string? title = page == StringTable.GetString706() ? StringTable.CachedText1296()
            : page == StringTable.GetString708() ? StringTable.GetString707()
            : page == StringTable.GetString710() ? StringTable.GetString709()
            : null;
        if (title is null)
            return;
        // The same link is used both in the fallback text and by the link button.
        Uri link = new(StringTable.CachedText1297() + page);
        string text;
        // Reads the page from the app's bundled assets; IOException or InvalidOperationException
        // fall back to a short text that contains the link, while other exceptions propagate.
        try
        {
            using Stream stream = AssetLoader.Open(new Uri(StringTable.CachedText1298() + page + StringTable.CachedText1299()));
            using StreamReader reader = new(stream);
            text = await reader.ReadToEndAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            text = $"{StringTable.CachedText1300()}{link}{StringTable.CachedText1301()}";
        }
        Window dialog = new()
        {
            Title = title + StringTable.CachedText1302(),
            Width = 720,
            Height = 650,
            MinWidth = 340,
            MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        Button closeButton = new()
        {
            Content = StringTable.CachedText1228(),
            MinHeight = 44,
            Margin = new Thickness(8)
        };
        Button linkButton = new()
        {
            Content = StringTable.CachedText1303(),
            MinHeight = 44,
            Margin = new Thickness(8)
        };
        closeButton.Click += (_, _) => dialog.Close();
        linkButton.Click += async (_, _) => await dialog.Launcher.LaunchUriAsync(link);
        // The button row is docked to the bottom before the scroll viewer is added, so
        // LastChildFill gives the remaining space to the text.
        DockPanel root = new() { Margin = new Thickness(20), LastChildFill = true };
        WrapPanel buttons = new();
        buttons.Children.Add(linkButton);
        buttons.Children.Add(closeButton);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new SelectableTextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 16,
                Margin = new Thickness(8)
            }
        });
        dialog.Content = root;
        // Escape and Enter both close the document window.
        dialog.KeyDown += (_, args) =>
        {
            if (args.Key is Key.Escape or Key.Enter)
                dialog.Close();
        };
        await dialog.ShowDialog(this);
    }
    private void ShowChromecast(object? sender, RoutedEventArgs e) => ShowChromecastGuide();

    /// <summary>
    /// Opens one paired playlist from the pairing screen. While it opens, PlaylistOpenCancel lets the
    /// pairing cancel button stop it; a refusal or failure is shown in the hint line.
    /// </summary>
    private async Task LoadPlaylistAsync(PairedPlaylist playlist)
    {
        // Only one playlist opens at a time; further calls return while one is in progress, and
        // the linked source also cancels when the app shuts down.
        if (PlaylistOpenCancel is not null)
            return;
        using CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
        // Publishing the source lets the open button cancel this opening, and the pairing buttons
        // are updated to show that state.
        PlaylistOpenCancel = cancellation;
        UpdatePairingButtons();
        try
        {
            if (await OpenPlaylistAsync(playlist, cancellation.Token) is { } message)
                PairingStatusText.Text = message;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Cleared before the buttons update so they show the idle state; the using block
            // disposes the source after this.
            PlaylistOpenCancel = null;
            UpdatePairingButtons();
        }
    }

    /// <summary>The pairing screen's open button: opens the playlist chosen in the list, or cancels the opening one.</summary>
    private async void OnOpenSelectedPlaylistClick(object? sender, RoutedEventArgs e)
    {
        // The same button cancels an opening in progress instead of starting a second one.
        if (PlaylistOpenCancel is { } opening)
        {
            opening.Cancel();
            return;
        }
        if (PairedPlaylistCombo.SelectedItem is PairedPlaylist playlist)
            await LoadPlaylistAsync(playlist);
    }

    /// <summary>
    /// Shows the provider contact for this device (brand and WhatsApp), refreshed from the portal
    /// while the dialog is open. Closing the dialog cancels the refresh.
    /// </summary>
    private async void ShowContactDialog()
    {
        // The device identity is loaded on demand; without a device, contact cache or portal the
        // dialog does not open.
        if (_device is null)
            LoadDeviceIdentity();
        if (_device is not { } device || ContactCache is not { } cache || _portal is not { } portal)
            return;
        using CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
        // The context holds the dialog, its controls and the current contact so that its handlers
        // can update them.
        PairingDialogContext context = new() { Owner = this, Contact = cache.Current, Cancellation = cancellation };
        context.ContactText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        context.WhatsAppButton = new Button { Content = "WhatsApp", Classes = { StringTable.GetString292() }, MinHeight = 42 };
        Button closeButton = new() { Content = StringTable.CachedText1196(), Classes = { StringTable.GetString659() }, MinHeight = 42 };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(context.WhatsAppButton);
        buttons.Children.Add(closeButton);
        StackPanel body = new() { Spacing = 14 };
        body.Children.Add(new SelectableTextBlock { Text = device.Mac + Environment.NewLine + device.Key, FontFamily = FontFamily.Parse("monospace") });
        body.Children.Add(context.ContactText);
        body.Children.Add(buttons);
        context.Dialog = new Window
        {
            Title = context.ContactText.Text,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Classes = { StringTable.GetString638() },
            FontSize = FontSize,
            Content = new Border { Padding = new Thickness(24), Child = body }
        };
        context.WhatsAppButton.Click += context.OnWhatsAppClicked;
        closeButton.Click += context.OnCloseClicked;
        // Closing the dialog by any route triggers the context's cancel handler, which stops the
        // contact refresh.
        context.Dialog.Closed += context.OnCancelRequested;
        context.Dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                context.Dialog.Close();
        };
        // Fills the text from the cached contact before the portal refresh returns.
        context.RefreshContactText();
        // Shown without awaiting so the portal refresh runs while the dialog is open.
        Task shown = context.Dialog.ShowDialog(this);
        SubscriptionContact? refreshed = await portal.RefreshContactAsync(device.Mac, device.Key, device.Token, cache, cancellation.Token);
        // A refreshed contact is applied only when the dialog is still open and the app is not
        // shutting down.
        if (!cancellation.IsCancellationRequested)
        {
            context.Contact = refreshed;
            context.RefreshContactText();
        }
        // Waits for the dialog to close, keeping the linked source alive until then.
        await shown;
    }

    private async void OpenPlaylistPicker()
    {
        // Only one picker is open; a second request activates it.
        if (PlaylistPicker is not null)
        {
            PlaylistPicker.Activate();
            return;
        }
        if (_device is null)
            LoadDeviceIdentity();
        // The picker receives the playlist list, the current playlist id getter, the device, and
        // the load and open methods as callbacks, so it works through this window's state.
        PlaylistPickerWindow picker = new(PairedPlaylists, GetOpenPlaylistId, _device, LoadPairedPlaylistsAsync, OpenPlaylistAsync);
        PlaylistPicker = picker;
        try
        {
            // The finally block clears the field even if showing the picker throws.
            await picker.ShowDialog(this);
        }
        finally
        {
            PlaylistPicker = null;
        }
    }
}
