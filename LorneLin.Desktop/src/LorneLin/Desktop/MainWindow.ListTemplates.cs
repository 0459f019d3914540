/*
 * Builds the controls that the main window uses as list item templates and items panels, each
 * static method returning a new control for the given service provider. The text builders bind a
 * TextBlock's text, and sometimes its tooltip, to the item's data context, then either trim or
 * wrap it. The four horizontal panel builders are identical. The catalog pieces nest: the rows
 * panel stacks row views, and each row view is an ItemsControl over the row's cards, laid out by
 * the uniform grid from BuildCatalogRowGrid and drawn by BuildCatalogTile, with CatalogRow.Gap
 * shared as both row margin and column spacing.
 */
using System;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;

namespace LorneLin.Desktop
{
    public partial class MainWindow : Window
    {
        private partial class ViewBuilder
        {
            public static object BuildPlaylistNameText(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                // The one-step compiled path reads the property through a change-notification
                // accessor, so the text updates when the bound object raises PropertyChanged.
                textBlock.Bind(TextBlock.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.PairedPlaylistDisplayNameInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                return textBlock;
            }

            public static object BuildContinuePanel(IServiceProvider serviceProvider)
            {
                var panel = new VirtualizingStackPanel();
                // Template priority lets a local value set later override this orientation, while
                // plain style setters cannot.
                panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            public static object BuildFavoritesPanel(IServiceProvider serviceProvider)
            {
                var panel = new VirtualizingStackPanel();
                panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            public static object BuildRecentPanel(IServiceProvider serviceProvider)
            {
                var panel = new VirtualizingStackPanel();
                panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            public static object BuildHomeSuggestionsPanel(IServiceProvider serviceProvider)
            {
                var panel = new VirtualizingStackPanel();
                panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            public static object BuildCategoryOptionText(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                // A reflection binding whose path comes from the string table; TargetNullValue
                // supplies the fallback text when the bound value is null.
                textBlock.Bind(TextBlock.TextProperty, new Binding(StringTable.CachedString1014()) { TargetNullValue = StringTable.GetString271() });
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                // The tooltip uses a different path from the displayed text.
                textBlock.Bind(ToolTip.TipProperty, new Binding(StringTable.CachedString1036()));
                return textBlock;
            }

            public static object BuildCategoryListItem(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding(StringTable.CachedString1036()));
                // Long names wrap onto more lines here instead of being cut with an ellipsis.
                textBlock.TextWrapping = TextWrapping.Wrap;
                textBlock.FontSize = 13d;
                textBlock.Bind(ToolTip.TipProperty, new Binding(StringTable.CachedString1036()));
                return textBlock;
            }

            public static object BuildCatalogRowsPanel(IServiceProvider serviceProvider)
            {
                // Left at the default vertical orientation, so catalog rows stack top to bottom.
                return new VirtualizingStackPanel();
            }

            public static object BuildCatalogRowView(IServiceProvider serviceProvider)
            {
                var itemsControl = new ItemsControl();
                itemsControl.Bind(ItemsControl.ItemsSourceProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.CatalogRowCardsInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
                itemsControl.Height = 302d;
                // The bottom margin equals the grid's column spacing, so the gap between rows
                // matches the gap between cards.
                itemsControl.Margin = new Thickness(0d, 0d, 0d, CatalogRow.Gap);
                // The template builds a new grid for each row, capturing the same service
                // provider.
                itemsControl.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildCatalogRowGrid(serviceProvider));
                // The card and name scope arguments are unused; the tile picks up its card through
                // the DataContext its item container gets.
                itemsControl.ItemTemplate = new FuncDataTemplate<CatalogCard>((card, nameScope) => (Control)BuildCatalogTile(serviceProvider));
                return itemsControl;
            }

            public static object BuildCatalogRowGrid(IServiceProvider serviceProvider)
            {
                var grid = new UniformGrid();
                // Columns follows the row's column count, and UniformGrid gives every cell the
                // same width, so more columns means narrower cards.
                grid.Bind(UniformGrid.ColumnsProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.CatalogRowColumnsInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
                grid.SetValue(UniformGrid.ColumnSpacingProperty, CatalogRow.Gap, BindingPriority.Template);
                return grid;
            }
        }
    }
}
