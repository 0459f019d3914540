/*
 * Loads the app's XAML, then, under a classic desktop lifetime, checks the installed release
 * before creating the main window. If that check or the window's construction throws a
 * PlayerException, IO or access error, a centred 490-wide error window becomes the main window
 * instead; any other exception escapes the filter and propagates.
 */
using System;
using System.IO;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Styling;
using LorneLin.Core;

namespace LorneLin.Desktop;

public sealed class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes get no window here; only the base call runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            try
            {
                // Runs before the main window is built, so a failed check never creates it.
                ReleaseIntegrity.VerifyInstalled();
                desktop.MainWindow = new MainWindow();
            }
            catch (Exception e) when (e is PlayerException or IOException or UnauthorizedAccessException)
            {
                // Only a PlayerException shows its own message; IO and access failures show a
                // fixed string.
                desktop.MainWindow = new Window
                {
                    Title = StringTable.GetString11(), SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterScreen, Width = 490,
                    Content = new TextBlock
                    {
                        Text = e is PlayerException ? e.Message : StringTable.GetString12(),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(26)
                    }
                };
            }
        }

        // Called after MainWindow is set in either branch.
        base.OnFrameworkInitializationCompleted();
    }
}
