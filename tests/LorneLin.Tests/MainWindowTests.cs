using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using LorneLin.Desktop;

[assembly: AvaloniaTestApplication(typeof(LorneLin.Tests.HeadlessApp))]
// Window tests share the process's data folder and portal setting, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorneLin.Tests;

public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The window keeps its state under the user's data folder and reaches the portal through the setting.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("x3-data-").FullName);
        Environment.SetEnvironmentVariable("X3_PORTAL_URL", "http://127.0.0.1:9/");
        // The update check (PlayerUpdates) asks this machine, where nothing answers, instead of the release server.
        Environment.SetEnvironmentVariable("X3_UPDATE_URL", "http://127.0.0.1:9/");
        return AppBuilder.Configure<LorneLin.Desktop.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

public sealed class MainWindowTests
{
    [AvaloniaFact]
    public void MainWindowOpensOnThePairingViewWithItsControls()
    {
        var window = new MainWindow();
        window.Show();
        Assert.NotNull(window.PlaylistNameText);
        Assert.NotNull(window.ContinueList);
        Assert.NotNull(window.VideoView);
        Assert.True(window.PairingScroller.IsVisible);
        Assert.False(window.CatalogGrid.IsVisible);
        window.Close();
    }
}
