using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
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
                Content = new Func<IServiceProvider, object>(Build3)
            };
            return template;
        }
    }
}
