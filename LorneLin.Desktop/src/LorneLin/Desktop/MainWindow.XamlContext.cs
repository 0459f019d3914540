using System;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml;
using LorneLin.Core;
using LorneLin.Desktop;

namespace CompiledAvaloniaXaml
{
    /// <summary>
    /// Property descriptions for the compiled bindings the view builders make in code. Avalonia's
    /// own helpers of this name are internal to its assemblies, so the window holds its own.
    /// </summary>
    public static class XamlIlHelpers
    {
        static IPropertyInfo Info<TOwner, TValue>(string name, Func<TOwner, TValue> getter) =>
            new ClrPropertyInfo(name, target => getter((TOwner)target), null, typeof(TValue));

        public static IPropertyInfo PairedPlaylistDisplayNameInfo() => Info<PairedPlaylist, string>(nameof(PairedPlaylist.DisplayName), row => row.DisplayName);
        public static IPropertyInfo CatalogRowCardsInfo() => Info<CatalogRow, CatalogCard[]>(nameof(CatalogRow.Cards), row => row.Cards);
        public static IPropertyInfo CatalogRowColumnsInfo() => Info<CatalogRow, int>(nameof(CatalogRow.Columns), row => row.Columns);
        public static IPropertyInfo SportsRowEventInfo() => Info<SportsRow, SportsEvent>(nameof(SportsRow.Event), row => row.Event);
        public static IPropertyInfo SportsRowTransmissionInfo() => Info<SportsRow, string>(nameof(SportsRow.Transmission), row => row.Transmission);
        public static IPropertyInfo SportsRowActionInfo() => Info<SportsRow, string>(nameof(SportsRow.Action), row => row.Action);
        public static IPropertyInfo SportsRowCanOpenInfo() => Info<SportsRow, bool>(nameof(SportsRow.CanOpen), row => row.CanOpen);
        public static IPropertyInfo SportsRowReminderLabelInfo() => Info<SportsRow, string>(nameof(SportsRow.ReminderLabel), row => row.ReminderLabel);
        public static IPropertyInfo SportsRowCanRemindInfo() => Info<SportsRow, bool>(nameof(SportsRow.CanRemind), row => row.CanRemind);
        public static IPropertyInfo SportsEventTimeInfo() => Info<SportsEvent, string>(nameof(SportsEvent.Time), item => item.Time);
        public static IPropertyInfo SportsEventSportInfo() => Info<SportsEvent, string>(nameof(SportsEvent.Sport), item => item.Sport);
        public static IPropertyInfo SportsEventTitleInfo() => Info<SportsEvent, string>(nameof(SportsEvent.Title), item => item.Title);
        public static IPropertyInfo SportsEventSubtitleInfo() => Info<SportsEvent, string>(nameof(SportsEvent.Subtitle), item => item.Subtitle);
    }

    /// <summary>The root object a view builder hangs its event handlers on.</summary>
    public sealed class XamlIlContext<TRoot>(TRoot rootObject) where TRoot : class
    {
        public TRoot RootObject { get; } = rootObject;
    }
}

namespace LorneLin.Desktop
{
    public partial class MainWindow
    {
        private partial class ViewBuilder
        {
            /// <summary>
            /// Reads the root window from the provider the templates are built with; like
            /// GetRootWindow, a provider without a MainWindow root throws.
            /// </summary>
            private static CompiledAvaloniaXaml.XamlIlContext<MainWindow> CreateXamlContext(IServiceProvider serviceProvider)
            {
                var provider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
                return new((MainWindow)provider.RootObject);
            }
        }
    }
}
