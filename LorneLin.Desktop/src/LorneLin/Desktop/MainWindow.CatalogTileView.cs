/*
 * Builds one catalog tile entirely in code and returns it, so the tile can serve as a data
 * template body without markup. A button forms the card, and a two-row grid sits inside it: the
 * first row holds the fixed-height cover area with its overlaid badges and the bottom-right menu
 * button, and the second row holds the fixed-height caption. Every binding is a plain path, so it
 * resolves against whatever data context the host gives the tile. Both click handlers are routed
 * to the root object of the XAML context.
 */
using System;
using App.Resources;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private partial class ViewBuilder
    {
        public static object BuildCatalogTile(IServiceProvider serviceProvider)
        {
            // The context's root object is the window that owns the click handlers wired below, so
            // the context must be created before any handler is attached.
            var context = CreateXamlContext(serviceProvider);
            var window = context.RootObject;

            // Binding to the resource observable keeps the property in step when the resource
            // behind the key changes, such as on a theme switch, unlike a one-time lookup.
            void BindResource(Control target, AvaloniaProperty property, string key) =>
                target.Bind(property, target.GetResourceObservable(key));

            // A single lookup from application resources that is not refreshed later; a missing
            // key or a non-geometry resource yields null, and a path with no data draws nothing.
            Geometry? FindGeometry(string key) =>
                Application.Current?.FindResource(key) as Geometry;

            // One immutable brush instance is shared by the rating and live badges, so both get
            // the same backdrop without allocating twice.
            var badgeBackground = new ImmutableSolidColorBrush(0xE419151Du);

            var card = new Button();
            card.Classes.Add(StringTable.CachedString1048());
            // Each of these classes toggles on and off with its bound boolean, which lets styles
            // restyle the card for live, selected and filmography states.
            card.BindClass(StringTable.CachedString1050(), new Binding("IsLive"), null);
            card.BindClass(StringTable.CachedString1049(), new Binding("IsSelected"), null);
            card.BindClass(StringTable.CachedString1053(), new Binding("ShowFilmographyInfo"), null);
            // Putting the bound item in Tag lets it travel with the button that raises the click.
            card.Bind(Control.TagProperty, new Binding("Item"));
            card.Click += window.OnCatalogCardClick;
            // The title serves as both the accessible name and the tooltip, because the card's own
            // content is a layout grid with no single text.
            card.Bind(AutomationProperties.NameProperty, new Binding("Item.Title"));
            card.Bind(ToolTip.TipProperty, new Binding("Item.Title"));

            // Both rows are Auto, so each row takes the height of its fixed-height border and
            // every tile comes out the same size whatever its content.
            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            card.Content = layout;

            // Cover area
            var coverBorder = new Border
            {
                Height = CatalogCard.PosterArtHeight,
                CornerRadius = new CornerRadius(9, 9, 0, 0),
                ClipToBounds = true
            };
            BindResource(coverBorder, Border.BackgroundProperty, StringTable.GetString664());
            layout.Children.Add(coverBorder);

            var coverGrid = new Grid();
            coverBorder.Child = coverGrid;

            var placeholder = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 8
            };
            // The leading "!" negates the path, so the placeholder and the cover image below are
            // never visible at the same time.
            placeholder.Bind(Visual.IsVisibleProperty, new Binding("!HasCover"));
            coverGrid.Children.Add(placeholder);

            var liveIcon = new Path
            {
                Width = 25,
                Height = 25
            };
            liveIcon.Classes.Add(StringTable.GetString671());
            liveIcon.Data = FindGeometry(StringTable.GetString673());
            // The live and media icons bind to opposite values of IsLive, so the placeholder shows
            // exactly one of them.
            liveIcon.Bind(Visual.IsVisibleProperty, new Binding("IsLive"));
            placeholder.Children.Add(liveIcon);

            var mediaIcon = new Path
            {
                Width = 25,
                Height = 25
            };
            mediaIcon.Classes.Add(StringTable.GetString671());
            mediaIcon.Classes.Add(StringTable.GetString672());
            mediaIcon.Data = FindGeometry(StringTable.GetString674());
            mediaIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsLive"));
            placeholder.Children.Add(mediaIcon);

            var badgeText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
            badgeText.Classes.Add(StringTable.GetString689());
            // The badge text appears only for non-live items, beside the media icon.
            badgeText.Bind(Visual.IsVisibleProperty, new Binding("!IsLive"));
            placeholder.Children.Add(badgeText);

            var cover = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            cover.Classes.Add(StringTable.CachedString1051());
            cover.Bind(Image.SourceProperty, new Binding("Cover"));
            cover.Bind(Visual.IsVisibleProperty, new Binding("HasCover"));
            // Added after the placeholder, so it draws above it in the shared grid cell; the two
            // are never visible together anyway.
            coverGrid.Children.Add(cover);

            var ratingBorder = new Border
            {
                Background = badgeBackground,
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8),
                Padding = new Thickness(6, 4, 6, 4)
            };
            ratingBorder.Bind(Visual.IsVisibleProperty, new Binding("HasRating"));
            // Later children of the cover grid draw on top, so the badges added from here on
            // overlay the image.
            coverGrid.Children.Add(ratingBorder);

            var ratingText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFD69Au),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold
            };
            ratingText.Bind(TextBlock.TextProperty, new Binding("RatingLabel"));
            ratingBorder.Child = ratingText;

            var favoriteText = new TextBlock
            {
                Text = StringTable.GetString246(),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(7),
                Padding = new Thickness(5, 1, 5, 1)
            };
            BindResource(favoriteText, TextBlock.ForegroundProperty, StringTable.GetString655());
            BindResource(favoriteText, TextBlock.BackgroundProperty, StringTable.GetString647());
            favoriteText.Bind(Visual.IsVisibleProperty, new Binding("IsFavorite"));
            coverGrid.Children.Add(favoriteText);

            // Shares the rating badge's alignment and margin, so both land in the top-left corner;
            // because it is added later, it draws above the rating badge.
            var liveBorder = new Border
            {
                Background = badgeBackground,
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8),
                Padding = new Thickness(6, 4, 6, 4)
            };
            liveBorder.Bind(Visual.IsVisibleProperty, new Binding("IsLive"));
            coverGrid.Children.Add(liveBorder);

            var livePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            liveBorder.Child = livePanel;

            var liveDot = new Ellipse
            {
                Width = 5,
                Height = 5
            };
            BindResource(liveDot, Shape.FillProperty, StringTable.GetString655());
            livePanel.Children.Add(liveDot);

            // A fixed label after the dot, with no binding, so it never changes with the data.
            livePanel.Children.Add(new TextBlock
            {
                Text = StringTable.GetString14(),
                FontSize = 9,
                FontWeight = FontWeight.SemiBold,
                LetterSpacing = 0.55
            });

            // Menu button
            var menuButton = new Button
            {
                Content = StringTable.CachedText1373(),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(7, 7, 7, 12),
                Padding = new Thickness(8, 2, 8, 2)
            };
            menuButton.Classes.Add(StringTable.GetString659());
            menuButton.Bind(Visual.IsVisibleProperty, new Binding("HasProgress"));
            menuButton.Click += window.OnCardMenuClick;
            // Gives assistive technology a name that is separate from the button's visible
            // content.
            AutomationProperties.SetName(menuButton, StringTable.CachedText1374());
            // Added to the outer grid without a row, so it takes row 0 and floats over the cover
            // area's bottom-right corner instead of joining the caption.
            layout.Children.Add(menuButton);

            // Caption area
            var infoBorder = new Border
            {
                Height = CatalogCard.PosterCaptionHeight,
                Padding = new Thickness(10, 8, 10, 4)
            };
            // Row 1 places the caption below the cover area.
            Grid.SetRow(infoBorder, 1);
            layout.Children.Add(infoBorder);

            var infoPanel = new StackPanel
            {
                Spacing = 3
            };
            infoBorder.Child = infoPanel;

            var kindText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            kindText.Bind(TextBlock.TextProperty, new Binding("Item.KindLabel"));
            // The kind label appears only when the card is in its filmography state, the same flag
            // that sets the card's class above.
            kindText.Bind(Visual.IsVisibleProperty, new Binding("ShowFilmographyInfo"));
            BindResource(kindText, TextBlock.ForegroundProperty, StringTable.GetString655());
            infoPanel.Children.Add(kindText);

            var titleText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = FontWeight.SemiBold
            };
            titleText.Classes.Add(StringTable.CachedString1052());
            titleText.Bind(TextBlock.TextProperty, new Binding("Item.Title"));
            // With wrapping enabled, the title can span up to the bound number of lines before the
            // character ellipsis trims it.
            titleText.Bind(TextBlock.MaxLinesProperty, new Binding("TitleLines"));
            infoPanel.Children.Add(titleText);

            var categoryText = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            categoryText.Bind(TextBlock.TextProperty, new Binding("Item.Category"));
            // Visibility uses its own flag rather than the category text, so the data context
            // decides when an empty or present category is shown.
            categoryText.Bind(Visual.IsVisibleProperty, new Binding("HasFilmographyCategory"));
            categoryText.Classes.Add(StringTable.GetString663());
            categoryText.Bind(ToolTip.TipProperty, new Binding("Item.Category"));
            infoPanel.Children.Add(categoryText);

            var progressText = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            progressText.Bind(TextBlock.TextProperty, new Binding("ProgressLabel"));
            // Tied to the same HasProgress flag as the menu button, so the progress text and the
            // menu appear and disappear together.
            progressText.Bind(Visual.IsVisibleProperty, new Binding("HasProgress"));
            progressText.Classes.Add(StringTable.GetString663());
            infoPanel.Children.Add(progressText);

            var progressBar = new ProgressBar
            {
                Maximum = 100,
                Height = 3
            };
            // The bar's visibility follows HasDuration rather than HasProgress, so it can show
            // without the progress text.
            progressBar.Bind(Visual.IsVisibleProperty, new Binding("HasDuration"));
            // With Maximum set to 100 and the default minimum of 0, ProgressPercent is read
            // directly as a percentage: a value of 42 fills 42 percent of the bar.
            progressBar.Bind(ProgressBar.ValueProperty, new Binding("ProgressPercent"));
            infoPanel.Children.Add(progressBar);

            // Only the card is returned; every other element is reachable through its content
            // tree.
            return card;
        }
    }
}
