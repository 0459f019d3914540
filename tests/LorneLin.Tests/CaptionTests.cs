// Captions: the dialog opened from the player's tracks menu, the subtitle search posted to the portal
// stand-in, the caption and subtitle settings, and captions from the audio (SpeechEngine, Vosk stand-in).
extern alias portal;
using System.ComponentModel;
using System.Reflection;
using App.Core;
using App.Resources;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using LibVLCSharp.Shared;
using LorneLin.Core;
using LorneLin.Desktop;
using portal::Stubs.Portal;

namespace LorneLin.Tests;

public sealed class CaptionTests
{
    /// <summary>A window playing a film from disk, as a download is played, its portal client on the stand-in.</summary>
    static async Task<TestWindow> PlayingWindow(PortalStandIn? portal = null)
    {
        var t = new TestWindow();
        if (portal is not null)
            typeof(MainWindow).GetField("_portalHttp", BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(t.Window, new HttpClient { BaseAddress = portal.BaseUri });
        // The IPTV stand-in's Matroska film is a whole one libvlc can play.
        string file = Path.Combine(Directory.CreateTempSubdirectory("captions-").FullName, "film.mkv");
        using (var http = new HttpClient())
            File.WriteAllBytes(file, await http.GetByteArrayAsync(t.Session.Play(new CatalogItem(202, MediaKind.Movie, "Paper Boats", "", null!, false, "mkv"), LiveFormat.Ts, null)));
        await (Task)t.Call("StartPlaybackAsync", "The Long Harbour", new Uri(file), "film", false)!;
        return t;
    }

    static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Clicks the player's tracks button, then the menu's caption entry; gives the dialog's hint and buttons.</summary>
    static (TextBlock Label, Button Search, StackPanel Tracks) OpenFromMenu(TestWindow t)
    {
        Click(t.Window.TracksButton);
        var captions = t.Field<MenuFlyout>("_tracksMenu").Items.OfType<MenuItem>().Single(item => (string?)item.Header == StringTable.GetString262());
        captions.Items.OfType<MenuItem>().Single(item => (string?)item.Header == StringTable.GetString265()).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var dialog = t.Field<Window>("_captionDialog");
        Assert.Equal(AppCatalog.CaptionDialogTitle, dialog.Title);
        var parts = ((StackPanel)((Border)dialog.Content!).Child!).Children;
        return ((TextBlock)parts[1], (Button)parts[2], (StackPanel)parts[3]);
    }

    [AvaloniaFact]
    public async Task DialogFromTracksMenuSearchesThePortalStandIn()
    {
        using var portal = new PortalStandIn().Start();
        using var t = await PlayingWindow(portal);
        var (label, search, tracks) = OpenFromMenu(t);
        // Speech captions are not offered: SpeechEngine.Available looks for its tools at hidden paths.
        Assert.EndsWith(StringTable.CachedText1140(), label.Text);

        // The default caption language (FieldLabels.bY) is none the stand-in holds: no results.
        Click(search);
        await TestWindow.Until(() => label.Text!.StartsWith(StringTable.CachedText1458()));
        Assert.False(search.IsEnabled);

        // Search turned on in the settings stores the selected option's language and searches as the dialog opens.
        t.Window.CaptionSearchCheck.IsChecked = true;
        Click(t.Window.CaptionSearchCheck);
        var preferences = t.Field<LocalState>("_local").Preferences;
        Assert.True(preferences.CaptionSearch);
        Assert.Equal(StringTable.GetString20(), preferences.CaptionLanguage);
        // In the stand-in's language its two entries come back, and the whole answer is refused at the
        // hidden id pattern (GetString163): nothing is listed, and the search may be tried again.
        preferences.CaptionLanguage = "en";
        (label, search, tracks) = OpenFromMenu(t);
        await TestWindow.Until(() => label.Text!.StartsWith(StringTable.CachedText1461()));
        Assert.True(search.IsEnabled);
        Assert.Empty(tracks.Children);
    }

    [AvaloniaFact]
    public async Task SpeechCaptionsStopAtTheLanguageOrTheModelDownload()
    {
        using var t = await PlayingWindow();
        var player = t.Field<MediaPlayer>("_player");
        // The default caption language has no speech model.
        await (Task)t.Call("StartSpeechCaptionsAsync", player, t.Field<LocalState>("_local").Preferences.CaptionLanguage)!;
        Assert.Equal(AppCatalog.CaptionLanguageUnavailable, t.Window.StatusLineText.Text);
        // A settings language has one; its download stops at the hidden Guid format (GetString45) of the
        // temp folder's name, an error the run does not catch: the status stays at loading, the run is cleared.
        await Assert.ThrowsAsync<FormatException>(() => (Task)t.Call("StartSpeechCaptionsAsync", player, StringTable.GetString20())!);
        Assert.Equal(AppCatalog.CaptionModelLoading, t.Window.StatusLineText.Text);
        Assert.Null(t.Field<CancellationTokenSource?>("_speechCts"));
        Assert.False(t.Window.SpeechCaptionText.IsVisible);
    }

    [Fact]
    public async Task SpeechEngineStopsAtModelDownloadThenAtCaptureTool()
    {
        string root = Directory.CreateTempSubdirectory("speech-models-").FullName;
        await Assert.ThrowsAsync<KeyNotFoundException>(() => SpeechEngine.FetchModelAsync(root, "en", default));
        // The download's temp folder is named by a hidden Guid format (GetString45): it stops there, before the
        // hidden model address (CachedString1069) is asked, leaving nothing behind.
        await Assert.ThrowsAsync<FormatException>(() => SpeechEngine.FetchModelAsync(root, StringTable.GetString20(), default));
        Assert.Empty(Directory.GetFileSystemEntries(root));

        // A model fetched before (its marker written) is taken as it is.
        string model = Path.Combine(root, StringTable.CachedString1066() + SpeechEngine.ModelCatalog[StringTable.GetString20()].Item1);
        Directory.CreateDirectory(model);
        File.WriteAllText(Path.Combine(model, StringTable.CachedString1067()), "");
        Assert.Equal(model, await SpeechEngine.FetchModelAsync(root, StringTable.GetString20(), default));
        // Recognition opens it on the Vosk stand-in, then stops at the capture tool's hidden name (GetString91),
        // before any audio reaches the recogniser and its result field (CachedString1064/1063) is read.
        bool ready = false;
        var heard = new List<string>();
        await Assert.ThrowsAsync<Win32Exception>(() => SpeechEngine.RunRecognitionAsync(model, heard.Add, () => 0, () => ready = true, default));
        Assert.False(ready);
        Assert.Empty(heard);
    }

    [AvaloniaFact]
    public void SubtitleSettingsAreSaved()
    {
        using var t = new TestWindow();
        t.Window.SubtitleScaleCombo.SelectedIndex = 2;
        t.Window.SubtitleContrastCheck.IsChecked = true;
        Click(t.Window.SubtitleContrastCheck);
        var saved = new LocalState(Path.GetDirectoryName(t.Field<LocalState>("_local").DownloadsDirectory)!).Preferences;
        Assert.Equal(TextScale.Large, saved.SubtitleScale);
        Assert.True(saved.SubtitleContrast);
    }
}
