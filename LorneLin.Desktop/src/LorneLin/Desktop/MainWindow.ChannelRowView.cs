/*
 * Builds in code the panel that hosts the live channel list and the visual tree for one row of it,
 * as template factories that each take an IServiceProvider. A row is a stretched button whose
 * content, classes, tooltip and accessible name are bound to a data context exposing Item,
 * IsSelected, HasCover, Cover and IsFavorite. Clicks go to the owning MainWindow's
 * OnCatalogCardClick.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using App.Resources;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private partial class ViewBuilder
    {
        /// <summary>
        /// Returns a new virtualizing stack panel on each call, so that only the rows actually
        /// realized get built.
        /// </summary>
        public static object BuildLiveChannelsPanel(IServiceProvider serviceProvider)
        {
            return new VirtualizingStackPanel();
        }

        public static object BuildLiveChannelRow(IServiceProvider serviceProvider)
        {
            // Null when the provider has no IRootObjectProvider or the root object is not a
            // MainWindow; the row is still built then, but it gets no click handler and no
            // placeholder geometry.
            var owner = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as MainWindow;

            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 4)
            };
            button.Classes.Add(StringTable.GetString714());
            button.BindClass(StringTable.GetString114(), new Binding("IsSelected"), null!);
            // Tag carries the bound item, so the shared click handler can tell which row was
            // clicked.
            button.Bind(Control.TagProperty, new Binding("Item"));
            if (owner is not null)
            {
                button.AddHandler(Button.ClickEvent, owner.OnCatalogCardClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            }
            button.Bind(AutomationProperties.NameProperty, new Binding("Item.Title"));
            button.Bind(ToolTip.TipProperty, new Binding("Item.Title"));

            // Column 0 is a fixed 27-pixel cover column, column 1 stretches for the title text,
            // and column 2 auto-sizes to fit the favorite marker.
            var layout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("27,*,Auto"),
                ColumnSpacing = 8
            };
            button.Content = layout;

            var coverHost = new Grid { Height = 22 };
            layout.Children.Add(coverHost);

            var placeholder = new Avalonia.Controls.Shapes.Path();
            coverHost.Children.Add(placeholder);
            placeholder.Classes.Add(StringTable.GetString671());
            placeholder.Data = owner?.FindResource(StringTable.GetString673()) as Geometry;
            // This binding and the cover's HasCover binding are opposites, so only one of them
            // shows in the 22-pixel host.
            placeholder.Bind(Visual.IsVisibleProperty, new Binding("!HasCover"));

            var cover = new Image();
            coverHost.Children.Add(cover);
            cover.Bind(Image.SourceProperty, new Binding("Cover"));
            cover.Bind(Visual.IsVisibleProperty, new Binding("HasCover"));
            cover.Stretch = Stretch.Uniform;

            var textStack = new StackPanel { Spacing = 2 };
            layout.Children.Add(textStack);
            Grid.SetColumn(textStack, 1);

            var title = new TextBlock();
            textStack.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Item.Title"));
            // Long titles are cut with an ellipsis, but the full title stays in the tooltip and
            // the automation name.
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            var selectedMarker = new TextBlock();
            textStack.Children.Add(selectedMarker);
            selectedMarker.Text = StringTable.CachedText1381();
            selectedMarker.Classes.Add(StringTable.GetString667());
            selectedMarker.FontSize = 10;
            selectedMarker.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

            var favoriteMarker = new TextBlock();
            layout.Children.Add(favoriteMarker);
            Grid.SetColumn(favoriteMarker, 2);
            favoriteMarker.Text = StringTable.GetString246();
            // Foreground comes from a resource observable, so it changes when that resource
            // changes.
            favoriteMarker.Bind(TextBlock.ForegroundProperty, favoriteMarker.GetResourceObservable(StringTable.GetString655()));
            favoriteMarker.Bind(Visual.IsVisibleProperty, new Binding("IsFavorite"));

            return button;
        }
    }
}
