/*
 * Builds the control tree for an episode card and defines a sports board row record. The card is a
 * two-column grid with a rounded thumbnail area on the left and a stack of text on the right.
 * Every value on the card comes from a binding by property path, so the card shows whatever object
 * is set as its DataContext. SportsRow works out its button labels and whether the event can be
 * opened from the event's state and whether a channel is present.
 */
using System;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Path = Avalonia.Controls.Shapes.Path;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private static partial class ViewBuilder
    {
        /// <summary>
        /// Each call creates a new, separate tree, so every card gets its own controls.
        /// </summary>
        public static object BuildEpisodeCard(IServiceProvider serviceProvider)
        {
            // The first column is fixed at 88 px for the thumbnail, and the second column takes
            // the remaining width, with a 12 px gap between them.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(88d, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                },
                ColumnSpacing = 12d,
            };

            // Clipping makes the thumbnail stay inside the rounded 88x48 box set by this height
            // and the column width.
            var thumbnailBorder = new Border
            {
                Height = 48d,
                CornerRadius = new CornerRadius(6d),
                ClipToBounds = true,
            };
            // The background is a resource looked up by key, and the observable keeps it up to
            // date if that resource changes.
            thumbnailBorder.Bind(Border.BackgroundProperty, thumbnailBorder.GetResourceObservable(StringTable.GetString664()));
            grid.Children.Add(thumbnailBorder);

            // The placeholder and the image share one cell, and their opposite HasThumbnail
            // bindings mean only one of them is visible.
            var thumbnailPanel = new Panel();
            thumbnailBorder.Child = thumbnailPanel;

            var placeholderIcon = new Path();
            placeholderIcon.Classes.Add(StringTable.GetString671());
            placeholderIcon.Bind(Path.DataProperty, placeholderIcon.GetResourceObservable(StringTable.GetString675()));
            placeholderIcon.Bind(Visual.IsVisibleProperty, new Binding("!HasThumbnail"));
            thumbnailPanel.Children.Add(placeholderIcon);

            // With UniformToFill, a 1920x1080 image scales by max(88/1920, 48/1080), which is
            // about 0.0458, giving 88x49.5, so about 1.5 px is cropped vertically.
            var thumbnail = new Image
            {
                Stretch = Stretch.UniformToFill,
            };
            thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
            thumbnail.Bind(Visual.IsVisibleProperty, new Binding("HasThumbnail"));
            thumbnailPanel.Children.Add(thumbnail);

            var textStack = new StackPanel
            {
                Spacing = 3d,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            // A long label wraps to at most two lines and ends with an ellipsis at a word break.
            var label = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.WordEllipsis,
            };
            label.Bind(TextBlock.TextProperty, new Binding("Episode.Label"));
            textStack.Children.Add(label);

            var details = new WrapPanel();
            textStack.Children.Add(details);

            // The 12 px right margin keeps the duration apart from the resolution when both are
            // shown.
            var duration = new TextBlock
            {
                FontSize = 12d,
                Margin = new Thickness(0d, 0d, 12d, 0d),
            };
            duration.Bind(TextBlock.TextProperty, new Binding("Episode.Duration"));
            duration.Bind(Visual.IsVisibleProperty, new Binding("HasDuration"));
            duration.Classes.Add(StringTable.GetString663());
            details.Children.Add(duration);

            var resolution = new TextBlock
            {
                FontSize = 12d,
            };
            resolution.Bind(TextBlock.TextProperty, new Binding("ResolutionLabel"));
            resolution.Bind(Visual.IsVisibleProperty, new Binding("HasResolution"));
            resolution.Classes.Add(StringTable.GetString663());
            details.Children.Add(resolution);

            return grid;
        }
    }

    private enum LibraryFilter { All, Favorites, Recent, Continue }
}

/// <summary>
/// A live sport as shown in the sports board: the event, the channel that shows it
/// (null when nothing here carries it) and a precomputed transmission label.
/// </summary>
public sealed record SportsRow(
    SportsEvent Event,
    CatalogItem? Channel,
    string Transmission,
    bool CanRemind = false,
    bool Marked = false)
{
    public string ReminderLabel => Marked ? "Unremind" : "Remind";
    /// <summary>
    /// An event can be opened only if it has not finished, a local channel carries it, and it lists
    /// at least one channel; otherwise Action shows "Soon".
    /// </summary>
    public bool CanOpen => !Event.Finished && Channel is not null && Event.Channels.Length > 0;
    public string Action => CanOpen ? "Watch" : "Soon";
}
