/*
 * Builds in code the clickable card for one catalogue entry, which MainWindow places in its
 * catalogue view. The card's source-less bindings resolve against the data context it inherits, so
 * one builder serves every entry and the card follows that entry's values. Examples are
 * Item.Title, HasCover, HasProgress and ProgressPercent. Clicks on the card and on its small
 * overlay button go to handlers on the MainWindow passed in, and the placeholder icon geometry is
 * also looked up there.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.IO;
using App.Resources;
using LorneLin.Core;

namespace LorneLin.Desktop
{
    public partial class MainWindow : Window
    {
        private static partial class ViewBuilder
        {
            // Catalogue card: cover area on top, title and status lines below.
            public static Control BuildCatalogCard(MainWindow root)
            {
                // The fixed width keeps cards uniform, and the right and bottom margins leave 12
                // and 8 pixels between this card and whatever is laid out beside or below it.
                var card = new Button
                {
                    Width = 160,
                    Margin = new Thickness(0, 0, 12, 8)
                };
                card.Classes.Add(StringTable.CachedString1048());
                // Registering for Bubble as well as Direct means clicks raised by child buttons
                // can reach this handler. Whether a menu-button click also lands here depends on
                // whether OnCardMenuClick marks the event handled.
                card.AddHandler(Button.ClickEvent, root.OnCardButtonClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                // Screen readers and the tooltip get the full title even when the visible title is
                // cut to two lines below.
                card.Bind(AutomationProperties.NameProperty, new Binding("Item.Title"));
                card.Bind(ToolTip.TipProperty, new Binding("Item.Title"));

                // Both rows have fixed pixel heights, so every card is 192 + 88 = 280 pixels tall
                // whatever its cover or title length.
                var layout = new Grid
                {
                    RowDefinitions = new RowDefinitions
                    {
                        new RowDefinition(192, GridUnitType.Pixel),
                        new RowDefinition(88, GridUnitType.Pixel)
                    }
                };
                card.Content = layout;

                var coverArea = new Border
                {
                    CornerRadius = new CornerRadius(9, 9, 0, 0),
                    ClipToBounds = true
                };
                // Binding through a dynamic resource lets this background follow later resource
                // changes, and it shows behind the placeholder when there is no cover.
                coverArea.Bind(Border.BackgroundProperty, new DynamicResourceExtension(StringTable.GetString664()));
                layout.Children.Add(coverArea);

                // This grid has no rows or columns, so all its children share one cell and
                // overlap, with later children drawn on top.
                var coverContent = new Grid();
                coverArea.Child = coverContent;

                var placeholder = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 9
                };
                // The placeholder and the image below are bound to opposite values of HasCover, so
                // only one of them is visible at a time.
                placeholder.Bind(Visual.IsVisibleProperty, new Binding("!HasCover"));
                coverContent.Children.Add(placeholder);

                var placeholderIcon = new Avalonia.Controls.Shapes.Path
                {
                    Width = 28,
                    Height = 28
                };
                placeholderIcon.Classes.Add(StringTable.GetString671());
                placeholderIcon.Classes.Add(StringTable.GetString672());
                // This is a one-time lookup: if the resource is missing or is not a Geometry, Data
                // is null and the icon draws nothing. Unlike the background, it does not follow
                // later resource changes.
                placeholderIcon.Data = root.FindResource(StringTable.GetString674()) as Geometry;
                placeholder.Children.Add(placeholderIcon);

                var badgeText = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
                badgeText.Classes.Add(StringTable.GetString689());
                placeholder.Children.Add(badgeText);

                // UniformToFill keeps the aspect ratio while filling the 160 by 192 area and crops
                // the overflow. ClipToBounds on coverArea keeps that crop inside the rounded top
                // corners.
                var cover = new Image
                {
                    Stretch = Stretch.UniformToFill
                };
                cover.Bind(Image.SourceProperty, new Binding("Cover"));
                cover.Bind(Visual.IsVisibleProperty, new Binding("HasCover"));
                coverContent.Children.Add(cover);

                // The rating and favourite badges share one style but sit in opposite top corners,
                // so both can show at once without overlapping. Both are added after the image, so
                // they draw over it.
                var ratingBadge = new Border
                {
                    Background = new ImmutableSolidColorBrush(0xE419151D),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 3),
                    Margin = new Thickness(7),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                };
                ratingBadge.Bind(Visual.IsVisibleProperty, new Binding("HasRating"));
                var ratingText = new TextBlock
                {
                    Foreground = new ImmutableSolidColorBrush(0xFFFFD69A),
                    FontSize = 12
                };
                ratingText.Bind(TextBlock.TextProperty, new Binding("RatingLabel"));
                ratingBadge.Child = ratingText;
                coverContent.Children.Add(ratingBadge);

                var favoriteBadge = new Border
                {
                    Background = new ImmutableSolidColorBrush(0xE419151D),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 3),
                    Margin = new Thickness(7),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top
                };
                favoriteBadge.Bind(Visual.IsVisibleProperty, new Binding("IsFavorite"));
                favoriteBadge.Child = new TextBlock
                {
                    Text = StringTable.GetString246(),
                    Foreground = new ImmutableSolidColorBrush(0xFFFFD69A),
                    FontSize = 12
                };
                coverContent.Children.Add(favoriteBadge);

                // The 12-pixel bottom margin lifts this button above the 4-pixel progress bar that
                // shares the bottom edge.
                var menuButton = new Button
                {
                    Content = StringTable.CachedText1373(),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(7, 7, 7, 12),
                    Padding = new Thickness(8, 2)
                };
                menuButton.Classes.Add(StringTable.GetString659());
                // This button appears only for entries with progress, the same condition that
                // shows the progress label.
                menuButton.Bind(Visual.IsVisibleProperty, new Binding("HasProgress"));
                menuButton.AddHandler(Button.ClickEvent, root.OnCardMenuClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                AutomationProperties.SetName(menuButton, StringTable.CachedText1374());
                coverContent.Children.Add(menuButton);

                // With the range set to 0 to 100, ProgressPercent is read as a percentage; for
                // example, 37 fills 37 percent of the bar's width.
                var progress = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 100,
                    Height = 4,
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                progress.Bind(ProgressBar.ValueProperty, new Binding("ProgressPercent"));
                // Visibility follows HasDuration rather than HasProgress, so the bar can show even
                // while the menu button and progress label are hidden.
                progress.Bind(Visual.IsVisibleProperty, new Binding("HasDuration"));
                coverContent.Children.Add(progress);

                var details = new StackPanel
                {
                    Margin = new Thickness(10, 9),
                    Spacing = 4
                };
                // Row 1 places the title and status lines in the 88-pixel band under the cover.
                Grid.SetRow(details, 1);
                layout.Children.Add(details);

                // The title wraps to at most two lines and then ends in an ellipsis, keeping it
                // within the fixed details row.
                var title = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 2,
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold
                };
                title.Bind(TextBlock.TextProperty, new Binding("Item.Title"));
                details.Children.Add(title);

                var progressLabel = new TextBlock
                {
                    FontSize = 12
                };
                progressLabel.Bind(TextBlock.TextProperty, new Binding("ProgressLabel"));
                progressLabel.Classes.Add(StringTable.GetString663());
                progressLabel.Bind(Visual.IsVisibleProperty, new Binding("HasProgress"));
                details.Children.Add(progressLabel);

                var kindLabel = new TextBlock
                {
                    FontSize = 12
                };
                kindLabel.Bind(TextBlock.TextProperty, new Binding("Item.KindLabel"));
                kindLabel.Classes.Add(StringTable.GetString663());
                // This is the opposite of the progress label's condition, so the details always
                // show the title plus exactly one status line.
                kindLabel.Bind(Visual.IsVisibleProperty, new Binding("!HasProgress"));
                details.Children.Add(kindLabel);

                // No DataContext is set here, so every binding above stays unresolved until the
                // caller places the card where it inherits one.
                return card;
            }
        }
    }
}
