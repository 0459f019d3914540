/*
 * The captions dialog of the player: subtitles are searched on the portal for the playing title
 * (CaptionFetcher) and added to the player as a slave track (CaptionDownloader). Captions can
 * also be made from the audio (StartSpeechCaptionsAsync): the speech model for the language is
 * fetched, the process audio is recognised, and the words show in SpeechCaptionText.
 */
using System.ComponentModel;
using App.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class CaptionContext
    {
        public MainWindow Owner;
        public MediaPlayer Player;
        /// <summary>The caption language code.</summary>
        public string Language;
        /// <summary>The language's display name, shown on the speech-caption button.</summary>
        public string LanguageName;
        /// <summary>The title the subtitles are searched for.</summary>
        public CaptionSession Query;
        public Window CaptionDialog;
        public TextBlock StatusText;
        public StackPanel ButtonPanel;
        /// <summary>The speech-caption button, while it is offered.</summary>
        public Button? SpeechButton;
        /// <summary>Cancelled when the dialog closes.</summary>
        public CancellationTokenSource Cancellation;
        /// <summary>The running subtitle download, linked to <see cref="Cancellation"/>.</summary>
        public CancellationTokenSource? DownloadCancel;

        internal void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;
            CaptionDialog.Close();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Opens the captions dialog for the playing title in the preferred caption language. With
    /// the search preference on, the portal is searched at once; otherwise speech captions are
    /// offered beside the search button.
    /// </summary>
    private void OpenCaptions(object? sender, RoutedEventArgs e)
    {
        if (_player is not { } player || CaptionQuery is not { } session)
            return;
        _captionDialog?.Close();
        CaptionContext context = new()
        {
            Owner = this,
            Player = player,
            Query = session,
            Language = _local.Preferences.CaptionLanguage,
            Cancellation = new CancellationTokenSource(),
        };
        context.LanguageName = Array.Find(_languageOptions, context.MatchesLanguage).Name ?? context.Language;

        var heading = new TextBlock { Text = session.Title, FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        context.StatusText = new TextBlock { Text = CaptionHintText, TextWrapping = TextWrapping.Wrap };
        context.ButtonPanel = new StackPanel { Spacing = 6 };
        var search = new Button { Content = AppCatalog.CaptionSearchCommand, HorizontalAlignment = HorizontalAlignment.Stretch };
        var close = new Button { Content = AppCatalog.CloseCommand, HorizontalAlignment = HorizontalAlignment.Right };
        var dialog = new Window
        {
            Title = AppCatalog.CaptionDialogTitle,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                Padding = new Thickness(21),
                Child = new StackPanel { Spacing = 12, Children = { heading, context.StatusText, search, context.ButtonPanel, close } },
            },
        };
        context.CaptionDialog = dialog;
        CaptionFetcher fetcher = new() { TriggerButton = search, Context = context };
        search.Click += (_, _) => fetcher.Start();
        close.Click += (_, _) => dialog.Close();
        dialog.KeyDown += context.OnKeyDown;
        dialog.Closed += context.OnDialogClosed;
        // Speech captions already running can be stopped from here.
        if (_speechCts is not null)
            context.AddCaptionButton(AppCatalog.CaptionStopCommand, context.StopAndClose);
        _captionDialog = dialog;
        dialog.Show(this);
        if (_local.Preferences.CaptionSearch)
            fetcher.Start();
        else
            context.OfferCaptions(false);
    }

    /// <summary>
    /// Starts captions from the audio of <paramref name="player"/> in <paramref name="language"/>.
    /// A seek or stop bumps SpeechGeneration, which resets the recogniser; StopCaptionSpeech ends
    /// the run.
    /// </summary>
    private async Task StartSpeechCaptionsAsync(MediaPlayer player, string language)
    {
        StopCaptionSpeech();
        if (player != _player || !SpeechEngine.ModelCatalog.ContainsKey(language))
        {
            Status(AppCatalog.CaptionLanguageUnavailable);
            return;
        }
        CancellationTokenSource speech = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancel.Token);
        _speechCts = speech;
        // A negative start disables the jump check until the first position arrives.
        LastSpeechPlayerTime = -1;
        _speechInfo = AppCatalog.CaptionModelLoading;
        Status(_speechInfo);
        try
        {
            string model = await SpeechEngine.FetchModelAsync(Path.Combine(AppDataDirectory, AppCatalog.SpeechModelsFolder), language, speech.Token);
            // Recognition blocks on audio reads, so it runs off the UI thread; the callbacks
            // post back to it.
            await Task.Run(() => SpeechEngine.RunRecognitionAsync(model,
                text => Dispatcher.UIThread.Post(() => ShowSpeechCaption(speech, text)),
                () => Volatile.Read(ref SpeechGeneration),
                () => Dispatcher.UIThread.Post(() => OnSpeechReady(speech)),
                speech.Token), speech.Token);
        }
        catch (OperationCanceledException) when (speech.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is IOException or HttpRequestException or InvalidDataException
            or InvalidOperationException or UnauthorizedAccessException or PlatformNotSupportedException
            or Win32Exception or KeyNotFoundException or OperationCanceledException)
        {
            // Only the run that is still current reports; a newer run or a stop owns the view.
            if (_speechCts == speech)
            {
                StopCaptionSpeech();
                Status(Friendly(error, AppCatalog.CaptionSpeechFailed));
            }
        }
        finally
        {
            if (_speechCts == speech)
                _speechCts = null;
            speech.Dispose();
        }
    }

    void OnSpeechReady(CancellationTokenSource speech)
    {
        if (_speechCts != speech)
            return;
        _speechInfo = AppCatalog.CaptionSpeechOn;
        Status(_speechInfo);
    }

    /// <summary>
    /// Shows recognised words for four seconds; an empty text (after a reset) hides them.
    /// </summary>
    void ShowSpeechCaption(CancellationTokenSource speech, string text)
    {
        if (_speechCts != speech)
            return;
        SpeechCaptionText.Text = text;
        SpeechCaptionText.IsVisible = text.Length > 0;
        SpeechCaptionHideAt = text.Length > 0 ? Environment.TickCount64 + 4000 : 0;
    }
}
