using System;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LorneLin.Core;

namespace LorneLin.Desktop;

/// <summary>
/// Tells that a newer release exists and offers its download page. Closing it in any way only
/// dismisses it.
/// </summary>
public sealed class UpdatePrompt : Window
{
    public UpdatePrompt(Version version)
    {
        Version = version;
        Title = UpdateText.tfob(version);
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var open = new Button { Content = StringTable.CachedText1303(), IsDefault = true };
        var close = new Button { Content = StringTable.CachedText1196() };
        open.Click += async (_, _) =>
        {
            // A failed launch keeps the prompt open, so the page can still be tried again.
            try { if (await Launcher.LaunchUriAsync(PlayerUpdates.DownloadPage)) Close(); }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        };
        close.Click += (_, _) => Close();
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Close();
        };
        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = UpdateText.tfob(version), TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { close, open } }
            }
        };
    }

    public Version Version { get; }
}
