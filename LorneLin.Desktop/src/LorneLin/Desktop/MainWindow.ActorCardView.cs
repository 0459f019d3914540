/*
 * Builds the cast-card list in code, as three factories that take the XAML service provider and
 * return object. The items-panel template and the card data template each hold a delegate that
 * calls CreateWrapPanel or BuildActorCard, so every items host and every card gets its own new
 * controls. BuildActorCard sets no data itself: all text, images and visibility come from bindings
 * on the card's data context. It looks up the root MainWindow through IRootObjectProvider and
 * attaches the window's click handlers to the card and its credit button.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace LorneLin.Desktop
{
    public partial class MainWindow : Window
    {
        private partial class ViewBuilder
        {
            public static object CreateItemsPanelTemplate(IServiceProvider serviceProvider)
            {
                // Runs on each use, so every items host gets its own new WrapPanel.
                return new FuncTemplate<Panel?>(() => CreateWrapPanel(serviceProvider) as Panel);
            }

            /// <summary>
            /// The service provider is not used; each call returns a new WrapPanel with default
            /// settings.
            /// </summary>
            public static object CreateWrapPanel(IServiceProvider serviceProvider)
            {
                return new WrapPanel();
            }

            public static object CreateActorCardTemplate(IServiceProvider serviceProvider)
            {
                // The card and scope arguments are unused; a result that is not a Control becomes
                // null.
                return new FuncDataTemplate<ActorCard>((card, scope) => BuildActorCard(serviceProvider) as Control);
            }

            /// <summary>
            /// One cast card as MainWindow.xaml describes it: the photo or the initials, the name,
            /// the character and, for a Commons photo, its attribution; a corner button opens the
            /// photo's credit page. Clicks go to the root window's handlers.
            /// </summary>
            public static object BuildActorCard(IServiceProvider serviceProvider)
            {
                // This is null when the provider has no IRootObjectProvider or its root is not a
                // MainWindow. The card is still built in that case, but it gets no click handlers.
                var root = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as MainWindow;
                var initials = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = 26,
                    FontWeight = FontWeight.SemiBold
                };
                // A dynamic resource, so the initials colour follows resource changes at run time
                // instead of being read once.
                initials.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InitialsForegroundBrush"));
                initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
                // The "!" negates the bound value, so for a boolean HasPhoto exactly one of the
                // initials and the photo is shown.
                initials.Bind(Visual.IsVisibleProperty, new Binding("!HasPhoto"));
                var photo = new Image { Stretch = Stretch.UniformToFill };
                photo.Bind(Image.SourceProperty, new Binding("Photo"));
                photo.Bind(Visual.IsVisibleProperty, new Binding("HasPhoto"));
                // The fixed dark background shows behind the initials. ClipToBounds keeps the
                // UniformToFill photo, which can overflow the area, inside the border. Only the
                // top corners are rounded, so the cover meets the text area flat.
                var cover = new Border
                {
                    Background = new SolidColorBrush(Color.FromUInt32(0xFF2A2730)),
                    CornerRadius = new CornerRadius(7, 7, 0, 0),
                    ClipToBounds = true,
                    Child = new Grid { Children = { initials, photo } }
                };

                // The name wraps to at most two lines, and longer text is cut with an ellipsis.
                var name = new TextBlock
                {
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 2
                };
                name.Bind(TextBlock.TextProperty, new Binding("Person.Name"));
                var character = new TextBlock { FontSize = 12, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                character.Classes.Add("small");
                character.Bind(TextBlock.TextProperty, new Binding("Person.Character"));
                // The character line is hidden when Character is null or empty, so an empty line
                // takes no space in the stack.
                character.Bind(Visual.IsVisibleProperty, new Binding("Person.Character") { Converter = StringConverters.IsNotNullOrEmpty });
                var attribution = new TextBlock { FontSize = 10, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
                attribution.Classes.Add("small");
                attribution.Bind(TextBlock.TextProperty, new Binding("Person.PhotoAttribution"));
                attribution.Bind(Visual.IsVisibleProperty, new Binding("HasCommonsCredit"));
                // MinHeight gives every card's text area at least 55 pixels, whether the name
                // takes one line or two.
                var text = new StackPanel { MinHeight = 55, Spacing = 2, Margin = new Thickness(8), Children = { name, character, attribution } };
                // Row 1 places the text under the cover, which stays in row 0 by default.
                Grid.SetRow(text, 1);

                var layout = new Grid { RowDefinitions = new RowDefinitions("152*,0"), Children = { cover, text } };
                var card = new Button
                {
                    Padding = new Thickness(0),
                    CornerRadius = new CornerRadius(8),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Content = layout
                };
                card.Classes.Add("base");
                // Tag holds the bound Person, so OnCastMemberClick can read it from the sender's
                // Tag.
                card.Bind(Control.TagProperty, new Binding("Person"));
                card.Bind(ToolTip.TipProperty, new Binding("Person.Name"));
                // The button's content is a layout grid, so the person's name is set as the
                // accessible name.
                card.Bind(AutomationProperties.NameProperty, new Binding("Person.Name"));

                // The credit button shares the outer grid's single cell with the card and sits at
                // its top-right corner.
                var credit = new Button
                {
                    Content = dSStrings.Next,
                    Width = 27,
                    MinHeight = 27,
                    Margin = new Thickness(6),
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top
                };
                credit.Classes.Add("base");
                credit.Classes.Add("active");
                AutomationProperties.SetName(credit, dSStrings.Next);
                // Tag holds PhotoCredit for OnExternalLinkClick. Visibility depends on HasCredit,
                // not on whether this value is set.
                credit.Bind(Control.TagProperty, new Binding("Person.PhotoCredit"));
                credit.Bind(ToolTip.TipProperty, new Binding("Person.PhotoAttribution"));
                credit.Bind(Visual.IsVisibleProperty, new Binding("HasCredit"));
                // Without a root window, both buttons still render but do nothing when clicked.
                if (root is not null)
                {
                    card.Click += root.OnCastMemberClick;
                    credit.Click += root.OnExternalLinkClick;
                }

                // The credit button comes after the card, so it draws on top of it. The fixed
                // 132-pixel width and the 12-pixel right and bottom margins set the spacing of
                // cards in the WrapPanel.
                return new Grid { Width = 132, Margin = new Thickness(0, 0, 12, 12), Children = { card, credit } };
            }
        }
    }

    /// <summary>
    /// Plain labels of the cast cards.
    /// </summary>
    static class dSStrings
    {
        /// <summary>The corner button that opens a photo's credit page.</summary>
        public const string Next = "›";
    }
}
