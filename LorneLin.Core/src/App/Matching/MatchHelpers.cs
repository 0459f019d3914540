namespace App.Matching
{
    using System;
    using System.Buffers;
    using System.Globalization;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Shared members of the generated Regex classes in ZalrizoHosting_Regex.cs and
    /// Matchers.cs: the default timeout, the word-boundary tests and the character sets
    /// their runners search with. Each set holds exactly the characters a match can start with
    /// (or, for HexEscapeMarkerChars, hold at offset 3), as the runner that uses it requires.
    /// </summary>
    internal static class MatchHelpers
    {
        /// <summary>The process-wide default timeout, or no timeout when none is set.</summary>
        internal static readonly TimeSpan MatchTimeout =
            AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan timeout ? timeout : Regex.InfiniteMatchTimeout;

        /// <summary>True when the runners must call CheckTimeout while they backtrack or move on.</summary>
        internal static readonly bool HasTimeout = MatchTimeout != Regex.InfiniteMatchTimeout;

        /// <summary>
        /// \b where the character at index is known to be a word character: true at the start of
        /// the input or after a character that is not a word character.
        /// </summary>
        internal static bool IsBoundaryBeforeWord(ReadOnlySpan<char> inputSpan, int index)
        {
            int indexMinus1 = index - 1;
            return (uint)indexMinus1 >= (uint)inputSpan.Length || !IsBoundaryWordChar(inputSpan[indexMinus1]);
        }

        /// <summary>
        /// \b where the character before index is known to be a word character: true at the end
        /// of the input or before a character that is not a word character.
        /// </summary>
        internal static bool IsBoundaryAfterWord(ReadOnlySpan<char> inputSpan, int index) =>
            (uint)index >= (uint)inputSpan.Length || !IsBoundaryWordChar(inputSpan[index]);

        /// <summary>\b with nothing known about either side: exactly one neighbour is a word character.</summary>
        internal static bool IsWordBoundary(ReadOnlySpan<char> inputSpan, int index)
        {
            int indexMinus1 = index - 1;
            return ((uint)indexMinus1 < (uint)inputSpan.Length && IsBoundaryWordChar(inputSpan[indexMinus1])) !=
                   ((uint)index < (uint)inputSpan.Length && IsBoundaryWordChar(inputSpan[index]));
        }

        /// <summary>
        /// Index of the first character that is neither a letter nor a number (the first one the
        /// NonWordRegexes runner takes), or -1.
        /// </summary>
        internal static int IndexOfNonLetterOrNumber(ReadOnlySpan<char> span)
        {
            for (int i = 0; i < span.Length; i++)
            {
                if ((LetterOrNumberCategoriesMask & (1 << (int)char.GetUnicodeCategory(span[i]))) == 0)
                    return i;
            }
            return -1;
        }

        /// <summary>Section headings start with '=' (the runner needs at least two).</summary>
        internal static readonly SearchValues<char> SectionStartChars = SearchValues.Create("=");

        /// <summary>First letter of the five-letter first word, both cases (the runner's pattern is StoreContentPolicy's adult-swim rule).</summary>
        internal static readonly SearchValues<char> KeywordPairStartChars = SearchValues.Create("Aa");

        /// <summary>Characters at offset 3 of each keyword of StoreContentPolicy's site rule (offsets 1 and 2 are the runner's bitmaps).</summary>
        internal static readonly SearchValues<char> HexEscapeMarkerChars = SearchValues.Create("dlmptz");

        /// <summary>Characters allowed in a release file name (ReleaseIntegrity.AllowedFileName).</summary>
        internal static readonly SearchValues<char> LeadingTokenChars =
            SearchValues.Create(" ()+-./0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz");

        /// <summary>Characters allowed in a portal path (X3Portal.Validate).</summary>
        internal static readonly SearchValues<char> PortalPathChars =
            SearchValues.Create("-/0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz");

        /// <summary>First characters of a bracketed tag, a parenthesised year or a release label, both cases (FilmographyIndex's release-noise rule).</summary>
        internal static readonly SearchValues<char> ReleaseTagStartChars = SearchValues.Create("(1247DFHLSU[dfhlsu");

        /// <summary>First digits of a year 19xx or 20xx.</summary>
        internal static readonly SearchValues<char> YearStartDigits = SearchValues.Create("12");

        /// <summary>A parenthesised year starts with '('.</summary>
        internal static readonly SearchValues<char> ParenthesizedYearStartChars = SearchValues.Create("(");

        /// <summary>Every character for which char.IsWhiteSpace is true (\s).</summary>
        internal static readonly SearchValues<char> WhitespaceChars =
            SearchValues.Create("\t\n\v\f\r \u0085\u00A0\u1680\u2000\u2001\u2002\u2003\u2004\u2005\u2006\u2007\u2008\u2009\u200A\u2028\u2029\u202F\u205F\u3000");

        /// <summary>Categories of [\p{L}\p{N}]: letters Lu..Lo (0-4) and numbers Nd, Nl, No (8-10).</summary>
        private const int LetterOrNumberCategoriesMask = 1823;

        /// <summary>Categories of \w: letters, Mn, Nd and Pc.</summary>
        private const int WordCategoriesMask =
            1 << (int)UnicodeCategory.UppercaseLetter |
            1 << (int)UnicodeCategory.LowercaseLetter |
            1 << (int)UnicodeCategory.TitlecaseLetter |
            1 << (int)UnicodeCategory.ModifierLetter |
            1 << (int)UnicodeCategory.OtherLetter |
            1 << (int)UnicodeCategory.NonSpacingMark |
            1 << (int)UnicodeCategory.DecimalDigitNumber |
            1 << (int)UnicodeCategory.ConnectorPunctuation;

        /// <summary>A \w character, or the zero-width joiner / non-joiner, which \b also treats as word characters.</summary>
        private static bool IsBoundaryWordChar(char ch) =>
            (WordCategoriesMask & (1 << (int)char.GetUnicodeCategory(ch))) != 0 || ch == '\u200D' || ch == '\u200C';
    }
}
