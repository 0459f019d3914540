/*
 * Presents a catalog item as a poster card. The cover, favorite and selection state raise change
 * notifications, while progress and filmography settings are fixed through init accessors. Badge,
 * rating text, title line count and progress values are computed on each read. CatalogRow sizes a
 * row of cards from the poster dimensions.
 */
using System;
using System.ComponentModel;
using App.Resources;
using Avalonia.Media.Imaging;
using LorneLin.Core;

namespace LorneLin.Desktop;

public sealed class CatalogCard : INotifyPropertyChanged, IDisposable
{
    private bool isSelected;
    private bool isFavorite;
    private readonly CatalogItem item;
    private Bitmap? cover;
    private readonly ProgressPoint? progress;
    private readonly bool showFilmographyInfo;

    public const double PosterArtHeight = 218;
    public const double PosterCaptionHeight = 82;

    public CatalogCard(CatalogItem item) => this.item = item;

    public CatalogItem Item => item;
    public bool IsLive => Item.Kind == MediaKind.Live;

    public string Badge => Item.Kind switch
    {
        MediaKind.Live => StringTable.GetString14(),
        MediaKind.Movie => StringTable.GetString15(),
        _ => StringTable.GetString16()
    };

    public Bitmap? Cover { get => cover; private set => cover = value; }
    public bool HasCover => Cover is not null;

    /// <summary>
    /// With no rating, the fallback text is used; otherwise the number is formatted with a fixed
    /// format string and culture, so the output does not follow the user's locale.
    /// </summary>
    public string RatingLabel => Item.Rating is { } rating ? StringTable.GetString18() + rating.ToString(StringTable.GetString19(), System.Globalization.CultureInfo.GetCultureInfo(StringTable.GetString20())) : StringTable.GetString17();

    public bool IsFavorite
    {
        get => isFavorite;
        set
        {
            if (isFavorite == value) return;
            isFavorite = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString21()));
        }
    }

    public ProgressPoint? Progress
    {
        get => progress;
        init => progress = value;
    }

    public bool HasProgress => Progress is not null;

    public bool ShowFilmographyInfo
    {
        get => showFilmographyInfo;
        init => showFilmographyInfo = value;
    }

    public bool HasFilmographyCategory => ShowFilmographyInfo && !string.IsNullOrWhiteSpace(Item.Category);
    /// <summary>
    /// Cards that show progress or filmography info drop to two title lines instead of three.
    /// </summary>
    public int TitleLines => HasProgress || ShowFilmographyInfo ? 2 : 3;
    public bool HasDuration => Progress is { Duration: > 0 };

    /// <summary>
    /// The Duration &gt; 0 pattern avoids dividing by zero; 30000 ms of 120000 gives 25, and a
    /// position past the end is clamped to 100.
    /// </summary>
    public double ProgressPercent => Progress is { Duration: > 0 } progress
        ? Math.Clamp(100d * progress.Milliseconds / progress.Duration, 0d, 100d)
        : 0;

    /// <summary>
    /// The composed label appears only when the bookmark has both a season and an episode number;
    /// anything else uses the fallback string.
    /// </summary>
    public string ProgressLabel => Progress?.Bookmark is { Season: { } season, EpisodeNumber: { } episode }
        ? $"{StringTable.GetString23()}{season}{StringTable.GetString24()}{episode}"
        : StringTable.GetString22();

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value) return;
            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString25()));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void SetCover(Bitmap? cover)
    {
        var previous = Cover;
        Cover = cover;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString26()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString27()));
        // Runs after both notifications, so listeners have moved to the new cover before the old
        // bitmap is disposed.
        previous?.Dispose();
    }

    public void Dispose()
    {
        // Clearing through SetCover tells listeners the cover is null before the bitmap is
        // disposed.
        if (Cover is not null)
            SetCover(null);
    }
}

public sealed record CatalogRow(CatalogCard[] Cards, int Columns)
{
    /// <summary>
    /// Gives 300 units in total: 218 for the art plus 82 for the caption.
    /// </summary>
    public const double Height = CatalogCard.PosterArtHeight + CatalogCard.PosterCaptionHeight;
    public const double Gap = 12;
}
