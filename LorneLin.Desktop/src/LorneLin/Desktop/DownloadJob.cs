using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using LorneLin.Core;

namespace LorneLin.Desktop;

/// <summary>
/// View model for one download. Change events fire only when a value actually changes.
/// </summary>
public sealed class DownloadJob : INotifyPropertyChanged
{
    string note = "Waiting.";
    bool failed;
    readonly bool automatic;
    TaskCompletionSource? completion;

    public DownloadJob(SourceSession session, CatalogItem item, TitleDetails details, Episode? episode)
    {
        Session = session;
        Item = item;
        Details = details;
        Episode = episode;
        // For example, "Title - Episode 3" for an episode, or just the item title otherwise.
        Title = episode is null ? item.Title : item.Title + " - " + episode.Label;
    }
    public bool Automatic { get => automatic; init => automatic = value; }
    public TaskCompletionSource? Completion { get => completion; set => completion = value; }
    public SourceSession Session { get; }
    public CatalogItem Item { get; }
    public TitleDetails Details { get; }
    public Episode? Episode { get; }
    public string Title { get; }
    /// <summary>
    /// Adult if either the catalog item or the fetched details flag it.
    /// </summary>
    public bool Adult => Item.Adult || Details.Adult;
    public CancellationTokenSource? Request { get; set; }
    public event PropertyChangedEventHandler? PropertyChanged;
    public string Note
    {
        get => note;
        set { if (note == value) return; note = value; PropertyChanged?.Invoke(this, new(nameof(Note))); }
    }
    public bool Failed
    {
        get => failed;
        // CancelLabel is derived from Failed, so it is announced too. The button reads "Remove"
        // once the job has failed.
        set { if (failed == value) return; failed = value; PropertyChanged?.Invoke(this, new(nameof(Failed))); PropertyChanged?.Invoke(this, new(nameof(CancelLabel))); }
    }
    public string CancelLabel => Failed ? "Remove" : "Cancel";
    /// <summary>
    /// The library id this job saves under (OfflineLibrary.DownloadId), so a job and its finished
    /// DownloadedTitle share one id.
    /// </summary>
    public string Id => OfflineLibrary.DownloadId(Session, Item, Episode);
    public long ItemId => Item.Id;
    /// <summary>Null for a movie, so movie jobs match only a null selected episode.</summary>
    public long? EpisodeId => Episode?.Id;
    /// <summary>The profile the job was queued under.</summary>
    public string UserId => Session.ProfileId;
    public bool IsFailed => Failed;
    /// <summary>A started job holds its Request until RunDownloadAsync ends it.</summary>
    public bool Running => Request is not null;
    /// <summary>Waiting for a slot: neither started nor failed.</summary>
    public bool Queued => Request is null && !Failed;
    /// <summary>Queued or running, that is not failed.</summary>
    public bool Active => !Failed;
    /// <summary>
    /// Ended: failed with no run in flight. Successful and cancelled runs leave the list instead.
    /// </summary>
    public bool Finished => Failed && Request is null;
    /// <summary>Fraction written, 0 to 1, as the offline library reports it.</summary>
    public double Progress
    {
        get => progress;
        set { if (progress == value) return; progress = value; PropertyChanged?.Invoke(this, new(nameof(Progress))); }
    }
    double progress;
}
