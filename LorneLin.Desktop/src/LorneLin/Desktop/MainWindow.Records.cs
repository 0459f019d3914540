/*
 * Holds the small data types the main window keeps as state: caption session and track details,
 * list entries whose ToString supplies display text, a mutable filmography loading state, a saved
 * browse position, and an immutable window placement. It also decides how the window's component
 * gets populated, either through an optional hook or through the core routine.
 */
using System.ComponentModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using NAudio.Wave;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private static void PopulateComponent(MainWindow window)
    {
        // When UiThreadAction is set it handles the window by itself and the core populate call
        // below is skipped.
        if (UiThreadAction != null) { UiThreadAction(window); return; }
        PopulateComponentCore(Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), window);
    }

    private sealed record CaptionSession(string Kind, string Title, string Year, string Imdb, string Tmdb, int? Season, int? Episode);
    private sealed record CaptionTrack(string Id, string Language, string Label, bool HearingImpaired, string Credit);
    /// <summary>
    /// Returning Label makes list controls show the label instead of the record's generated text.
    /// </summary>
    private sealed record CategoryItem(string Name, string Label) { public override string ToString() => Label; }
    /// <summary>
    /// A new state starts with Loading true and an empty Works array, so it reads as pending until
    /// results are assigned.
    /// </summary>
    private sealed class FilmographyState { public FilmographyState(string name) => Name = name; public string Name { get; } public MediaKind? Filter { get; set; } public CatalogItem[] Works { get; set; } = Array.Empty<CatalogItem>(); public Filmography? Metadata { get; set; } public bool Loading { get; set; } = true; }
    /// <summary>
    /// Season 0 is labelled as specials. For example, season 2 with 8 episodes gives the translated
    /// "Sezon " plus "2  ·  8".
    /// </summary>
    private sealed record SeasonGroup(int Number, Episode[] Episodes) { public override string ToString() => (Number == 0 ? Loc.T("Specjale") : Loc.T("Sezon ") + Number) + "  ·  " + Episodes.Length; }
    private sealed record BrowseState(string Category, string Query, LibraryFilter Filter, int Sort, string Brand, double Offset, string FirstItem, double RowOffset);

    private sealed partial record WindowPlacement
    {
        private readonly WindowState state;
        private readonly WindowState beforeFullscreen;
        private readonly PixelPoint position;
        private readonly Size size;
        private readonly double minWidth;
        private readonly double minHeight;
        private readonly bool canMaximize;
        private readonly bool topmost;

        /// <summary>
        /// Stores all eight values in readonly fields.
        /// </summary>
        public WindowPlacement(WindowState state, WindowState beforeFullscreen, PixelPoint position, Size size, double minWidth, double minHeight, bool canMaximize, bool topmost)
        {
            this.state = state;
            this.beforeFullscreen = beforeFullscreen;
            this.position = position;
            this.size = size;
            this.minWidth = minWidth;
            this.minHeight = minHeight;
            this.canMaximize = canMaximize;
            this.topmost = topmost;
        }

        /// <summary>
        /// The init accessors let a with-expression replace State or BeforeFullscreen while the
        /// record's other fields are copied unchanged.
        /// </summary>
        public WindowState State { get => state; init => state = value; }
        public WindowState BeforeFullscreen { get => beforeFullscreen; init => beforeFullscreen = value; }
    }
}
