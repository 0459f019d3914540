/*
 * Backs one episode tile with the episode, its optional resolution and an optional thumbnail
 * bitmap. The card owns the thumbnail. Setting a new one raises the change events for it and its
 * dependent flags, then disposes the bitmap it replaced. Dispose clears the Requested flag and
 * releases the current thumbnail.
 */
using System;
using Avalonia.Media.Imaging;
using System.ComponentModel;
using LorneLin.Core;

namespace LorneLin.Desktop;

public sealed class EpisodeCard : INotifyPropertyChanged, IDisposable
{
    public EpisodeCard(Episode episode) { Episode = episode; Resolution = episode.Resolution; }
    public Episode Episode { get; }
    public Bitmap? Thumbnail { get; private set; }
    public bool HasThumbnail => Thumbnail is not null;
    public bool HasDuration => Episode.Duration.Length > 0;
    public VideoResolution? Resolution { get; private set; }
    public string ResolutionLabel => Resolution?.Label ?? "Resolution unknown";
    public bool HasResolution => Resolution is not null;
    internal bool Requested { get; set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    internal void SetResolution(VideoResolution value)
    {
        // Setting an equal value raises no events. A change raises events for the resolution and
        // both properties derived from it.
        if (Resolution == value)
            return;
        Resolution = value;
        PropertyChanged?.Invoke(this, new(nameof(Resolution)));
        PropertyChanged?.Invoke(this, new(nameof(ResolutionLabel)));
        PropertyChanged?.Invoke(this, new(nameof(HasResolution)));
    }

    internal void SetThumbnail(Bitmap? bitmap)
    {
        if (Thumbnail == bitmap)
            return;
        // The old bitmap is disposed only after listeners have been told of the new one, so bound
        // views move off it before it is freed.
        Bitmap? old = Thumbnail;
        Thumbnail = bitmap;
        PropertyChanged?.Invoke(this, new(nameof(Thumbnail)));
        PropertyChanged?.Invoke(this, new(nameof(HasThumbnail)));
        old?.Dispose();
    }

    public void Dispose()
    {
        Requested = false;
        SetThumbnail(null);
    }
}
