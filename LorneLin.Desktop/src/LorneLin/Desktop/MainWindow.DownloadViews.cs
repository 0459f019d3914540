/*
 * Builds the download-related item views for the main window in code: a row for an active download
 * job, a row for a finished title, a cover frame for a detail card, and a horizontal panel for
 * suggestions. Each builder gets the service provider passed in when the template is instantiated
 * and resolves the root MainWindow from it. The window supplies the click handlers and the
 * geometry resources. Text, visibility and images are bound by property name to each item's data
 * context. Style classes and resource keys come from StringTable.
 */
using System;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private partial class ViewBuilder
    {
        /// <summary>
        /// Both casts are unchecked. A provider without IRootObjectProvider gives null and a
        /// NullReferenceException, and a root that is not a MainWindow throws InvalidCastException.
        /// </summary>
        private static MainWindow GetRootWindow(IServiceProvider serviceProvider)
        {
            var provider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider));
            return (MainWindow)provider.RootObject;
        }

        /// <summary>
        /// The title and note column stretches, while the retry and cancel columns take only the
        /// width of their buttons.
        /// </summary>
        public static object BuildDownloadJobRow(IServiceProvider serviceProvider)
        {
            var window = GetRootWindow(serviceProvider);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 8,
                Margin = new Thickness(4, 6, 4, 6)
            };

            var textPanel = new StackPanel
            {
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center
            };
            // No column is set, so the text panel stays in column 0.
            grid.Children.Add(textPanel);

            var titleText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            textPanel.Children.Add(titleText);

            var noteText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            noteText.Bind(TextBlock.TextProperty, new Binding("Note"));
            noteText.Classes.Add(StringTable.GetString663());
            textPanel.Children.Add(noteText);

            var retryButton = new Button
            {
                Content = StringTable.CachedString756(),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(retryButton, 1);
            retryButton.Classes.Add(StringTable.GetString659());
            // Every row subscribes the same window-level handlers, so a handler receives the
            // clicked button as sender.
            retryButton.Click += window.RetryDownload;
            // The retry button is shown only while the item's Failed value is true.
            retryButton.Bind(Visual.IsVisibleProperty, new Binding("Failed"));
            grid.Children.Add(retryButton);

            var cancelButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(cancelButton, 2);
            cancelButton.Classes.Add(StringTable.GetString679());
            // The cancel button's content comes from the item, so its label can change with the
            // job's state.
            cancelButton.Bind(ContentControl.ContentProperty, new Binding("CancelLabel"));
            cancelButton.Click += window.CancelDownload;
            grid.Children.Add(cancelButton);

            return grid;
        }

        public static object BuildDownloadedTitleRow(IServiceProvider serviceProvider)
        {
            var window = GetRootWindow(serviceProvider);

            // The fixed 36-wide first column matches the 36x36 icon border.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("36,*"),
                Margin = new Thickness(8, 10, 8, 10),
                ColumnSpacing = 10
            };

            var iconBorder = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(7)
            };
            // The resource is observed rather than read once, so the background follows later
            // changes to that resource.
            iconBorder.Bind(Border.BackgroundProperty, iconBorder.GetResourceObservable(StringTable.GetString653()));
            grid.Children.Add(iconBorder);

            var iconPath = new Path();
            iconPath.Classes.Add(StringTable.GetString671());
            iconPath.Classes.Add(StringTable.GetString672());
            // The geometry is read once at build time. If the key is missing or the resource is
            // not a Geometry, the cast gives null and the path draws nothing.
            iconPath.Data = window.FindResource(StringTable.GetString676()) as Geometry;
            iconBorder.Child = iconPath;

            var textPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 3
            };
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var titleText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            textPanel.Children.Add(titleText);

            var statusText = new TextBlock
            {
                Text = StringTable.GetString212(),
                FontSize = 12
            };
            statusText.Classes.Add(StringTable.GetString663());
            textPanel.Children.Add(statusText);

            return grid;
        }

        public static object BuildDetailCardFrame(IServiceProvider serviceProvider)
        {
            var window = GetRootWindow(serviceProvider);

            var frame = new Border
            {
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true
            };
            frame.Bind(Border.BackgroundProperty, frame.GetResourceObservable(StringTable.GetString664()));

            var grid = new Grid();
            frame.Child = grid;

            var placeholderPath = new Path();
            placeholderPath.Classes.Add(StringTable.GetString671());
            placeholderPath.Data = window.FindResource(StringTable.GetString674()) as Geometry;
            // The negated binding pairs with the HasCover binding below, so the placeholder and
            // the cover are never shown together.
            placeholderPath.Bind(Visual.IsVisibleProperty, new Binding("!HasCover"));
            grid.Children.Add(placeholderPath);

            var coverImage = new Image
            {
                Stretch = Stretch.Uniform
            };
            coverImage.Bind(Image.SourceProperty, new Binding("Cover"));
            coverImage.Bind(Visual.IsVisibleProperty, new Binding("HasCover"));
            grid.Children.Add(coverImage);

            return frame;
        }

        public static object BuildDetailSuggestionsPanel(IServiceProvider serviceProvider)
        {
            var panel = new VirtualizingStackPanel();
            // Setting the value at Template priority lets styles or local values on the panel
            // override the horizontal orientation.
            panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }
    }
}
