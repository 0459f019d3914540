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
}
