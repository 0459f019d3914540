// The portal stand-in compiles in the desktop's StringTable too, so it is referenced under an alias.
extern alias portal;
using System.Reflection;
using App.Resources;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LorneLin.Core;
using LorneLin.Desktop;
using portal::Stubs.Portal;

namespace LorneLin.Tests;

/// <summary>The pairing screen's jobs in the window, against the portal stand-in.</summary>
public sealed class PairingTests : IDisposable
{
    readonly PortalStandIn server = new PortalStandIn().Start();
    readonly MainWindow window;

    public PairingTests()
    {
        // The window reads the portal address once, when it makes its portal client.
        string? previous = Environment.GetEnvironmentVariable("X3_PORTAL_URL");
        Environment.SetEnvironmentVariable("X3_PORTAL_URL", server.BaseUri.AbsoluteUri);
        window = new MainWindow();
        Environment.SetEnvironmentVariable("X3_PORTAL_URL", previous);
        window.Show();
    }

    public void Dispose() { window.Close(); server.Dispose(); }

    object? Call(string name, params object?[] args) => typeof(MainWindow)
        .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(window, args);

    static FieldInfo Field(Type type, string name) => type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;

    [AvaloniaFact]
    public async Task DeviceIdentityStopsAtTheHiddenGuidFormatAndBehindItIsCopiedAndShownWithItsContact()
    {
        // Creating the key formats a Guid with a hidden accessor: the window reports it in the hint line.
        Assert.Equal(StringTable.GetString291(), window.PairingStatusText.Text);
        Assert.False(window.DeviceIdPanel.IsVisible);

        // Behind it, with the stand-in's paired device: the copy button and the subscription contact dialog.
        string dir = Directory.CreateTempSubdirectory("pairing-contact").FullName;
        Field(typeof(MainWindow), "_device").SetValue(window, new DeviceIdentity("00:1A:79:12:34:56", "483920", "dev-token-3f9a"));
        Field(typeof(MainWindow), "ContactCache").SetValue(window, new DeviceContactCache(dir, "00:1A:79:12:34:56"));
        window.CopyDeviceIdButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestWindow.Until(() => window.CopyStatusText.Text == StringTable.CachedText1191());
        Assert.Equal(StringTable.CachedText1190() + "00:1A:79:12:34:56" + StringTable.CachedString953() + "483920", await window.Clipboard!.GetTextAsync());

        window.DeviceConnectionButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        string contact = "Lorne Home TV" + StringTable.CachedText1155() + "+1 555 0142";
        await TestWindow.Until(() => window.OwnedWindows.Any(d => d.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == contact)));
        window.OwnedWindows.Single().Close();
        Directory.Delete(dir, true);
    }

    [AvaloniaFact]
    public async Task PlaylistPickerListsWhatItIsGivenAndOpensThroughTheWindow()
    {
        Field(typeof(MainWindow), "PairedPlaylists").SetValue(window, new[] { new PairedPlaylist(Guid.NewGuid(), "Home", "127.0.0.1:8080") });
        Call("OpenPlaylistPicker");
        var picker = (PlaylistPickerWindow)Field(typeof(MainWindow), "PlaylistPicker").GetValue(window)!;
        T Control<T>(string name) => (T)Field(typeof(PlaylistPickerWindow), name).GetValue(picker)!;
        var status = Control<TextBlock>("StatusText");
        // Opening reloads the list; without a device identity (the hidden Guid format stops its creation) that fails.
        await TestWindow.Until(() => status.Text == AppResources.ConnectionFailed);
        var choice = Assert.IsType<PlaylistChoice>(Assert.Single(Control<ItemsControl>("PlaylistsList").ItemsSource!));
        Assert.Equal(("Home", false), (choice.DisplayName, choice.IsSelected));
        Assert.False(Control<Border>("EmptyPanel").IsVisible);

        // Its open button goes to the window's OpenPlaylistAsync, which answers with its own message.
        picker.GetVisualDescendants().OfType<Button>().First(b => b.Tag == choice.Playlist).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestWindow.Until(() => status.Text == StringTable.CachedText1364());
        picker.Close();
        await TestWindow.Until(() => Field(typeof(MainWindow), "PlaylistPicker").GetValue(window) is null);

        Field(typeof(MainWindow), "PairedPlaylists").SetValue(window, Array.Empty<PairedPlaylist>());
        Call("OpenPlaylistPicker");
        picker = (PlaylistPickerWindow)Field(typeof(MainWindow), "PlaylistPicker").GetValue(window)!;
        Assert.True(Control<Border>("EmptyPanel").IsVisible);
        picker.Close();
    }

    [AvaloniaTheory]
    [InlineData("acct-1001", true)] // the portal answers; the licence check refuses
    [InlineData("srv", false)]      // the portal refuses an unknown server: a transient failure, retried later
    public async Task AuthorisationCheckEndsTheSessionWhenTheLicenceCheckRefuses(string serverId, bool ended)
    {
        var session = new SourceSession(new Uri("http://127.0.0.1:9/"), serverId, "viewer", "viewer-pass");
        session.RenewAuthorization(600);
        Call("StartSession", session);
        Field(typeof(MainWindow), "_nextAuthorizationCheck").SetValue(window, DateTimeOffset.MinValue);
        Call("OnAuthorizationTimerTick", null, EventArgs.Empty);
        await TestWindow.Until(() => !(bool)Field(typeof(MainWindow), "AuthorizationPending").GetValue(window)!);

        Assert.Equal(ended, Field(typeof(MainWindow), "_session").GetValue(window) is null);
        Assert.Equal(!ended, session.IsAuthorized);
        Assert.Equal(ended, window.PairingScroller.IsVisible);
        if (ended) Assert.Equal(new AccessRevokedException().Message, window.StatusLineText.Text);
        else Assert.True((DateTimeOffset)Field(typeof(MainWindow), "_nextAuthorizationCheck").GetValue(window)! < DateTimeOffset.UtcNow.AddMinutes(1));
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task OpeningAPlaylistEndsInTheProgramsMessage(bool paired)
    {
        // The test begins behind the hidden Guid format with the stand-in's paired device; its answer
        // names an address the hidden scheme accessor refuses, so no session starts.
        if (paired) Field(typeof(MainWindow), "_device").SetValue(window, new DeviceIdentity("00:1A:79:12:34:56", "483920", "dev-token-3f9a"));
        var playlist = new PairedPlaylist(Guid.Parse("6f1c2a9e-3b4d-4e5f-8a7b-1c2d3e4f5a6b"), "Home", "127.0.0.1:8080");
        await (Task)Call("LoadPlaylistAsync", playlist)!;

        Assert.Equal(paired ? StringTable.CachedText1368() : StringTable.CachedText1364(), window.PairingStatusText.Text);
        Assert.Null(Field(typeof(MainWindow), "_session").GetValue(window));
        Assert.Null(Field(typeof(MainWindow), "PlaylistOpenCancel").GetValue(window));
        Assert.True(window.OpenPlaylistButton.IsEnabled);
    }
}
