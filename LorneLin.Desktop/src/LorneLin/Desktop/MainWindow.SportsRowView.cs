/*
 * Builds the visual tree for one sports listing row in code: a padded border holding a
 * three-column grid with a time badge, a column of event text and a stack of action buttons. All
 * bindings are compiled property paths read against the row's data context, either through its
 * event object or directly on the row. The two buttons also bind their Tag to the data context
 * itself, and their clicks go to handlers on the root window taken from the XAML context.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;

using App.Resources;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private partial class ViewBuilder
    {
        /// <summary>
        /// Returns the finished Border as object. The service provider only feeds
        /// CreateXamlContext, whose root object supplies the click handlers attached near the end,
        /// so the context must be created before any button is wired.
        /// </summary>
        public static object BuildSportsRow(IServiceProvider serviceProvider)
        {
            var context = CreateXamlContext(serviceProvider);
            var window = context.RootObject;

            // Chains the given properties into one path, in order, relative to the data context.
            // Two infos give event-then-member, such as the event's time. Each step uses a
            // change-notifying accessor, so replacing the event object or changing one of its
            // members both refresh the target.
            static CompiledBindingExtension BindPath(params IPropertyInfo[] properties)
            {
                var builder = new CompiledBindingPathBuilder(1);
                foreach (var property in properties)
                {
                    // The builder returned by each Property call is assigned back, so the next
                    // property is appended after this one.
                    builder = builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
                }
                return new CompiledBindingExtension(builder.Build());
            }

            var row = new Border();
            row.Classes.Add(StringTable.GetString724());
            row.Classes.Add(StringTable.CachedString1055());
            row.Padding = new Thickness(18d, 18d, 18d, 18d);
            row.Margin = new Thickness(0d, 0d, 0d, 10d);
            row.MinHeight = 114d;

            var grid = new Grid();
            row.Child = grid;
            // Column 0 is a fixed 78-pixel badge, column 2 is sized to the buttons and column 1
            // takes what is left. For a 600-pixel row: 600 − 36 padding − 78 − 36 spacing = 450
            // pixels, minus the button width, go to the text column.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(78d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0d, GridUnitType.Auto))
            };
            grid.ColumnSpacing = 18d;

            var timeBadge = new Border();
            // No column is set, so the badge uses the default column 0.
            grid.Children.Add(timeBadge);
            // A dynamic resource rather than a fixed brush, so the background follows resource
            // changes while the row is shown.
            timeBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension(StringTable.GetString653()));
            timeBadge.CornerRadius = new CornerRadius(8d, 8d, 8d, 8d);
            timeBadge.Padding = new Thickness(10d, 12d, 10d, 12d);
            timeBadge.VerticalAlignment = VerticalAlignment.Top;

            var timePanel = new StackPanel();
            timeBadge.Child = timePanel;
            timePanel.Spacing = 5d;

            var timeText = new TextBlock();
            timePanel.Children.Add(timeText);
            // The path goes through the row's event object to its time value.
            timeText.Bind(TextBlock.TextProperty, BindPath(
                global::CompiledAvaloniaXaml.XamlIlHelpers.SportsRowEventInfo(),
                global::CompiledAvaloniaXaml.XamlIlHelpers.SportsEventTimeInfo()));
            timeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(StringTable.GetString655()));
            timeText.TextAlignment = TextAlignment.Center;
            timeText.FontSize = 18d;
            timeText.FontWeight = FontWeight.SemiBold;

            var timeCaption = new TextBlock();
            timePanel.Children.Add(timeCaption);
            timeCaption.Text = StringTable.CachedText1382();
            timeCaption.Classes.Add(StringTable.GetString663());
            timeCaption.FontSize = 8d;
            timeCaption.TextAlignment = TextAlignment.Center;
            timeCaption.LetterSpacing = 0.8d;

            var infoPanel = new StackPanel();
            grid.Children.Add(infoPanel);
            // Without this the panel would sit in column 0 on top of the badge.
            Grid.SetColumn(infoPanel, 1);
            infoPanel.Spacing = 7d;
            infoPanel.VerticalAlignment = VerticalAlignment.Center;

            var sportText = new TextBlock();
            infoPanel.Children.Add(sportText);
            sportText.Bind(TextBlock.TextProperty, BindPath(
                global::CompiledAvaloniaXaml.XamlIlHelpers.SportsRowEventInfo(),
                global::CompiledAvaloniaXaml.XamlIlHelpers.SportsEventSportInfo()));
            sportText.Classes.Add(StringTable.GetString667());
            sportText.FontSize = 10d;

            var titleText = new TextBlock();
            infoPanel.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, BindPath(
                global::CompiledAvaloniaXaml.XamlIlHelpers.SportsRowEventInfo(),
                global::CompiledAvaloniaXaml.XamlIlHelpers.SportsEventTitleInfo()));
            titleText.FontSize = 18d;
            titleText.FontWeight = FontWeight.SemiBold;
            // Wrapping lets long titles add lines and make the row taller than its 114-pixel
            // minimum.
            titleText.TextWrapping = TextWrapping.Wrap;

            var subtitleText = new TextBlock();
            infoPanel.Children.Add(subtitleText);
            subtitleText.Bind(TextBlock.TextProperty, BindPath(
                global::CompiledAvaloniaXaml.XamlIlHelpers.SportsRowEventInfo(),
                global::CompiledAvaloniaXaml.XamlIlHelpers.SportsEventSubtitleInfo()));
            subtitleText.Classes.Add(StringTable.GetString663());
            subtitleText.TextWrapping = TextWrapping.Wrap;

            var transmissionText = new TextBlock();
            infoPanel.Children.Add(transmissionText);
            // Unlike the text above, this path reads the row itself, not its event.
            transmissionText.Bind(TextBlock.TextProperty, BindPath(
                global::CompiledAvaloniaXaml.XamlIlHelpers.SportsRowTransmissionInfo()));
            transmissionText.Classes.Add(StringTable.GetString663());
            transmissionText.FontSize = 13d;
            transmissionText.TextWrapping = TextWrapping.Wrap;

            var actionPanel = new StackPanel();
            grid.Children.Add(actionPanel);
            Grid.SetColumn(actionPanel, 2);
            actionPanel.Spacing = 6d;
            actionPanel.VerticalAlignment = VerticalAlignment.Center;

            var playButton = new Button();
            actionPanel.Children.Add(playButton);
            playButton.Classes.Add(StringTable.GetString659());
            playButton.Bind(ContentControl.ContentProperty, BindPath(
                global::CompiledAvaloniaXaml.XamlIlHelpers.SportsRowActionInfo()));
            // An empty path binds Tag to the whole data context, so the click handler can get the
            // row from the sender's Tag.
            playButton.Bind(Control.TagProperty, new CompiledBindingExtension());
            // When the row can't be opened the button is hidden, and the stack panel gives it no
            // space.
            playButton.Bind(Visual.IsVisibleProperty, BindPath(
                global::CompiledAvaloniaXaml.XamlIlHelpers.SportsRowCanOpenInfo()));
            // Each built row adds its own subscription to the window's handler.
            playButton.Click += window.OnPlayClicked;

            var reminderButton = new Button();
            actionPanel.Children.Add(reminderButton);
            reminderButton.Classes.Add(StringTable.GetString659());
            reminderButton.Bind(ContentControl.ContentProperty, BindPath(
                global::CompiledAvaloniaXaml.XamlIlHelpers.SportsRowReminderLabelInfo()));
            reminderButton.Bind(Control.TagProperty, new CompiledBindingExtension());
            reminderButton.Bind(Visual.IsVisibleProperty, BindPath(
                global::CompiledAvaloniaXaml.XamlIlHelpers.SportsRowCanRemindInfo()));
            // Reminder clicks follow the same pattern as play clicks and read the row through the
            // Tag bound above.
            reminderButton.Click += window.OnMatchReminderClick;

            return row;
        }
    }
}
