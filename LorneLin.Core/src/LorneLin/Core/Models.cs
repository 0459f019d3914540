namespace LorneLin.Core;

public sealed record Programme(
    string Title,
    string Time,
    DateTimeOffset? StartsAt = null,
    DateTimeOffset? EndsAt = null)
{
    /// <summary>
    /// A missing start or end makes the comparison false, so an untimed programme is never on; at
    /// the end instant it already counts as over.
    /// </summary>
    public bool IsOn(DateTimeOffset now) => StartsAt <= now && EndsAt > now;
}

public sealed record SportsEvent(
    string Sport,
    string Title,
    string Subtitle,
    string Time,
    string[] Channels,
    DateTimeOffset? StartsAt = null,
    bool Finished = false,
    string EventId = "");

public sealed record Catalog(
    IReadOnlyList<CatalogItem> Live,
    IReadOnlyList<CatalogItem> Movies,
    IReadOnlyList<CatalogItem> Series)
{
    public static Catalog Empty { get; } = new([], [], []);

    /// <summary>
    /// Any kind other than Live or Movie yields Series.
    /// </summary>
    public IReadOnlyList<CatalogItem> In(MediaKind kind) => kind switch {
        MediaKind.Live => Live,
        MediaKind.Movie => Movies,
        _ => Series
    };
}
