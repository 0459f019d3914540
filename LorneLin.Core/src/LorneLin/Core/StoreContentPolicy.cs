/*
 * Holds the store edition's content rules: three PlayerException types with fixed Portuguese
 * messages and a policy that flags adult text. Because Enabled is false, IsRestricted returns
 * false for every input before any matching runs.
 */
using System.Text.RegularExpressions;
using Common;

namespace LorneLin.Core;

public sealed class UnreviewedSourceException : PlayerException
{
    public UnreviewedSourceException()
        : base("O catálogo recebido não corresponde à fonte validada desta versão.")
    {
    }
}

public sealed class StoreAdultSectionException : PlayerException
{
    public StoreAdultSectionException()
        : base("A versão da Microsoft Store trata canais adultos como conteúdo bloqueado.")
    {
    }
}

public sealed class StoreFamilyProfileException : PlayerException
{
    private readonly bool confirmedAllPlayback;

    public StoreFamilyProfileException(bool confirmedAllPlayback = false)
        : base("O perfil familiar desta fonte não permite a reprodução nesta edição.")
        => this.confirmedAllPlayback = confirmedAllPlayback;

    /// <summary>
    /// Exposes the flag passed to the constructor, which is false by default.
    /// </summary>
    internal bool ConfirmedIncompatible => confirmedAllPlayback;
}

public static partial class StoreContentPolicy
{
    internal const string DownloadsDirectory = "downloads";
    public const string BlockedMessage = "Conteúdo indisponível na edição da Microsoft Store.";
    public static bool Enabled => false;

    internal static bool IsRestricted(string fold, string category = "", MediaKind? kind = null)
    {
        if (!Enabled) return false;
        // For live items, each case-insensitive match of 'adult swim' is replaced before the
        // checks, which see FieldLabels.aI() in its place.
        if (kind == MediaKind.Live)
            fold = AdultSwimException().Replace(fold, FieldLabels.aI());
        return CatalogRules.IsAdult(fold, category) || AdultBrand().IsMatch(CatalogRules.Fold(fold + FieldLabels.am() + category));
    }

    [GeneratedRegex(@"\badult\s+swim\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AdultSwimException();

    /// <summary>
    /// Without IgnoreCase this matches only lowercase text. IsRestricted passes it the folded
    /// title, separator and category.
    /// </summary>
    [GeneratedRegex(@"\b(?:brazzers|xvideos|xhamster|redtube|sexprive|sextreme|penthouse)\b|explicit sex")]
    private static partial Regex AdultBrand();
}
