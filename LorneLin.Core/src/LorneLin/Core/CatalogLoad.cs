namespace LorneLin.Core;

/// <summary>One catalog load: its items, whether the load was complete, and its message.</summary>
public sealed record CatalogLoad(IReadOnlyList<CatalogItem> Items, bool Complete, string Message);
