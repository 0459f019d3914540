namespace LorneLin.Core;

/// <summary>
/// A title a person is credited in, with its kind, ids, title names and years.
/// </summary>
public sealed record ActingCredit(
    MediaKind Kind,
    string TmdbId,
    string ImdbId,
    string[] Titles,
    string[] Years);

/// <summary>
/// Every title a person appears in, with per-title kind and years.
/// </summary>
/// <param name="Credits">Credited titles.</param>
/// <param name="Sources">Which upstreams contributed.</param>
/// <param name="Partial">
/// True when the list may be incomplete.
/// </param>
public sealed record Filmography(
    ActingCredit[] Credits,
    string[] Sources,
    bool Partial);
