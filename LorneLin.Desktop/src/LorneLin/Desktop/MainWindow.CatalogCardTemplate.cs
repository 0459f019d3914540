using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using LibVLCSharp.Avalonia;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private partial class ViewBuilder
    {
        public static object CreateTemplate(IServiceProvider serviceProvider)
        {
            // Applies only to CatalogCard items; the content delegate runs on every build, so each
            // card gets fresh controls.
            var template = new DataTemplate
            {
                DataType = typeof(CatalogCard),
                Content = new Func<IServiceProvider, object>(provider => BuildCatalogCard(provider ?? serviceProvider))
            };
            return template;
        }

        /// <summary>
        /// Template content: Avalonia calls it without a provider, so the factory above passes its
        /// own, whose root object is the window the card's handlers belong to.
        /// </summary>
        public static object BuildCatalogCard(IServiceProvider serviceProvider)
        {
            var root = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as MainWindow;
            return new TemplateResult<Control>(BuildCatalogCard(root!), new NameScope());
        }
    }
}
