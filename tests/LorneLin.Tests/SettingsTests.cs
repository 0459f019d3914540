/*
 * Checks desktop behaviour against a private temporary folder: settings chosen in MainWindow carry
 * over to the next MainWindow, LinuxConfigFile writes, recognises, rewrites and removes the login
 * autostart entry, PlayerUpdates with LocalState offers a newer release once, and ConnectionTest
 * measures a stream from a local Xtream server. The constructor points XDG_DATA_HOME and
 * XDG_CONFIG_HOME at that folder, and Dispose restores the earlier values.
 */
using App.Core;
using App.Resources;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using LorneLin.Core;
using LorneLin.Desktop;
using Stubs.Xtream;

namespace LorneLin.Tests;

/// <summary>The tests point XDG_DATA_HOME (window state) and XDG_CONFIG_HOME (autostart entry) at their own folder, so they run alone.</summary>
[CollectionDefinition(nameof(SettingsTests), DisableParallelization = true)]
public sealed class SettingsCollection;

[Collection(nameof(SettingsTests))]
public sealed class SettingsTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("x3-settings-").FullName;
    /// <summary>
    /// The earlier values are kept for Dispose; if a variable was unset this is null, and setting
    /// it back to null removes it again.
    /// </summary>
    private readonly string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SettingsTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        // As HeadlessApp does: whichever test first touches PlayerUpdates, its feed stays on this machine.
        Environment.SetEnvironmentVariable("X3_UPDATE_URL", "http://127.0.0.1:9/");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        Directory.Delete(dir, true);
    }

    [AvaloniaFact]
    public void SettingsChosenInTheWindowAreSavedAndReadOnTheNextStart()
    {
        var window = new MainWindow();
        window.Show();
        window.SettingsSectionButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(window.SettingsScroller.IsVisible);
        // The combos are set by index, so this relies on their item order following the
        // PerformanceMode and TextScale enum values.
        window.PerformanceCombo.SelectedIndex = (int)PerformanceMode.Economy;
        window.TextScaleCombo.SelectedIndex = (int)TextScale.Large;
        Assert.Equal(new PerformanceBudget(true).Status + StringTable.GetString337(), window.PerformanceStatusText.Text);
        window.Close();

        var next = new MainWindow();
        Assert.Equal((int)PerformanceMode.Economy, next.PerformanceCombo.SelectedIndex);
        Assert.Equal((int)TextScale.Large, next.TextScaleCombo.SelectedIndex);
        Assert.Equal(19, next.FontSize);
    }

    [Fact]
    public void StartAtLoginEntryIsWrittenToAutostartRecognisedAndRemoved()
    {
        // Exec quoting: '"' and '$' escaped, then backslashes doubled once more.
        string command = LinuxConfigFile.QuoteExecutablePath("/opt/a\"b$/X3")!;
        // Traced: '"' becomes \" and '$' becomes \$, then each backslash is doubled, giving \\"
        // and \\$ inside the surrounding quotes.
        Assert.Equal("\"/opt/a\\\\\"b\\\\$/X3\"", command);
        // A relative path, and a path holding '%', give null rather than a command.
        Assert.Null(LinuxConfigFile.QuoteExecutablePath("bin/X3"));
        Assert.Null(LinuxConfigFile.QuoteExecutablePath("/opt/%f/X3"));
        Assert.False(LinuxConfigFile.UpdateValue(command));

        LinuxConfigFile.SetEnabled(command, true);
        Assert.True(File.Exists(Path.Combine(dir, "autostart", "screen-x3.desktop")));
        Assert.True(LinuxConfigFile.IsCurrentValue(command));
        // Once the player's own entry exists, UpdateValue rewrites its command and returns true,
        // and IsCurrentValue then matches the new command.
        Assert.True(LinuxConfigFile.UpdateValue("\"/usr/bin/X3\""));
        Assert.True(LinuxConfigFile.IsCurrentValue("\"/usr/bin/X3\""));
        LinuxConfigFile.SetEnabled(command, false);
        Assert.False(File.Exists(LinuxConfigFile.GetConfigPath()));

        // An entry the player did not write is left alone, and a link is refused.
        File.WriteAllText(LinuxConfigFile.GetConfigPath(), "[Desktop Entry]\nType=Link\nExec=/bin/other\n");
        Assert.False(LinuxConfigFile.UpdateValue(command));
        File.Delete(LinuxConfigFile.GetConfigPath());
        File.CreateSymbolicLink(LinuxConfigFile.GetConfigPath(), Path.Combine(dir, "elsewhere"));
        Assert.Throws<IOException>(() => LinuxConfigFile.SetEnabled(command, true));
    }

    [Fact]
    public async Task UpdateFeedOffersOnlyANewerReleaseOnce()
    {
        Version? Read(string version, Version current) => PlayerUpdates.ReadNewVersion($$"""{ "version": "{{version}}" }""", current);
        Assert.Equal(new Version(2, 10, 0), Read("2.10.0", new Version(2, 9)));
        Assert.Null(Read("2.1.0", new Version(2, 1, 0, 7)));
        // Versions with only two parts, a 'v' prefix or a pre-release suffix are refused, even
        // though each is newer than 1.0.
        Assert.All(["2.10", "v2.1.0", "2.1.0-beta"], version => Assert.Null(Read(version, new Version(1, 0))));
        var state = new LocalState(dir);
        Assert.True(state.TryMarkUpdateNotified(new Version(2, 10, 0)));
        // A version that differs from the notified one only in its fourth part counts as already
        // notified.
        Assert.False(state.TryMarkUpdateNotified(new Version(2, 10, 0, 1)));
        // Nothing answers at the feed's address here: the check fails as the window's catch expects.
        using var http = X3Transport.Provider();
        await Assert.ThrowsAsync<HttpRequestException>(() => PlayerUpdates.CheckAsync(http, new Version(1, 0), default));
    }

    [Fact]
    public async Task ConnectionIsMeasuredFromTheServerStream()
    {
        using var server = new XtreamStandIn().Start();
        var session = new SourceSession(server.BaseUri, "srv", server.Username, server.Password);
        var channel = new CatalogItem(101, MediaKind.Live, "Harbor News", "News", null, false, "ts");
        using var test = new ConnectionTest();
        var progress = new List<ConnectionProgress>();
        // A new SourceSession starts without authorization, so the test is refused until
        // RenewAuthorization is called.
        await Assert.ThrowsAsync<AccessRevokedException>(() => test.RunAsync(session, session.Play(channel, LiveFormat.Ts), progress.Add, default));

        session.RenewAuthorization(600);
        var result = await test.RunAsync(session, session.Play(channel, LiveFormat.Ts), progress.Add, default);
        // The read stops at whole 188-byte transport stream packets within 1 MiB: 1,048,576 / 188
        // = 5,577 packets, which is 1,048,476 bytes.
        Assert.Equal((1 << 20) / 188 * 188, result.Bytes);
        Assert.Equal(new ConnectionProgress(false, 0), progress[0]);
        Assert.Equal(new ConnectionProgress(true, result.Bytes), progress[^1]);
        Assert.True(result.Samples > 0 && result.DownloadMbps > 0 && result.LatencyMs > 0);

        // Throughput over all samples; jitter is the mean change between round trips.
        var measured = ConnectionTest.Measure([10, 14, 12], [new(1_000_000, 500), new(1_000_000, 500)]);
        // Traced: latency 12 is the mean of 10, 14 and 12; jitter 3 is the mean of the changes 4
        // and 2; the two samples add up to 2,000,000 bytes, and 16 is those bytes as megabits
        // (2,000,000 × 8 / 1,000,000) over the one second that 500 + 500 make.
        Assert.Equal(new ConnectionMeasurement(16, 12, 3, 2_000_000, 1, 2), measured);
        Assert.Equal(new ConnectionMeasurement(0, 0, 0, 0, 0, 0), ConnectionTest.Measure([], []));
    }
}
