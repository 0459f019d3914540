using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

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

            public static object CreateWrapPanel(IServiceProvider serviceProvider)
            {
                return new WrapPanel();
            }

            public static object CreateActorCardTemplate(IServiceProvider serviceProvider)
            {
                // The card and scope arguments are unused; a result that is not a Control becomes
                // null.
                return new FuncDataTemplate<ActorCard>((card, scope) => Populate(serviceProvider) as Control);
            }
        }
    }
}
