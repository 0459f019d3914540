/*
 * Matches short text fields against fixed patterns, one Regex subclass per pattern, each reached
 * through its static Instance field and built by a private constructor. Each constructor sets the
 * pattern string from a Constants.FieldLabels member, the options, the timeout from
 * MatchHelpers.MatchTimeout, a runner factory, and the number of capture slots. When a match runs,
 * the base Regex gets a Runner from the factory, and Runner.Scan drives two steps that share the
 * cursor runtextpos: TryFindNextPossibleStartingPosition moves it to a candidate start, and
 * TryMatchAtCurrentPosition either records group 0 and leaves runtextpos at the match end, or
 * fails and leaves it unchanged. Some matchers are anchored to the start of the input and make a
 * single attempt. The others retry one character further on after each failure, checking the
 * timeout when MatchHelpers.HasTimeout is set.
 */
#pragma warning disable
namespace App.Matching
{
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Matches a whole input of one to eight letters or digits, optionally followed by a single
    /// final '\n'. ASCII characters are tested with char.IsAsciiLetterOrDigit and all others with
    /// CharInClass against Constants.FieldLabels.ho().
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class AlphanumericWordMatcher : Regex
    {
        /// <summary>
        /// The base Regex reads these fields when matching. A capsize of 1 means only group 0 is
        /// captured, and a private constructor leaves Instance as the only object of this type.
        /// </summary>
        private AlphanumericWordMatcher()
        {
            pattern = Constants.FieldLabels.b();
            roptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            // Rejects an out-of-range timeout from MatchHelpers.MatchTimeout before it is stored.
            ValidateMatchTimeout(MatchHelpers.MatchTimeout);
            internalMatchTimeout = MatchHelpers.MatchTimeout;
            factory = new Factory();
            capsize = 1;
        }

        /// <summary>
        /// Created once when the type is initialised and shared by every caller.
        /// </summary>
        internal static readonly AlphanumericWordMatcher Instance = new AlphanumericWordMatcher();

        /// <summary>
        /// The base Regex asks this factory for a Runner; each Runner keeps its own cursor and
        /// capture state for the match it is running.
        /// </summary>
        private sealed class Factory : RegexRunnerFactory
        {
            protected override RegexRunner CreateInstance() =>
                new Runner();

            private sealed class Runner : RegexRunner
            {
                /// <summary>
                /// Makes one attempt only. Because the pattern is anchored at the start, a failure
                /// at position 0 moves runtextpos to the end so that no later start is tried.
                /// </summary>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    if (TryFindNextPossibleStartingPosition(inputSpan))
                    {
                        if (!TryMatchAtCurrentPosition(inputSpan))
                        {
                            runtextpos = inputSpan.Length;
                        }
                    }
                }

                /// <summary>
                /// Only position 0 of a non-empty input is a candidate. An empty input, or a call
                /// resuming after an earlier match, ends the search at once.
                /// </summary>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> input)
                {
                    var pos = runtextpos;
                    if (((uint)pos < (uint)input.Length) && pos == 0)
                    {
                        return true;
                    }

                    runtextpos = input.Length;
                    return false;
                }

                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> input)
                {
                    int startingPos, pos;
                    char ch;
                    int i;
                    pos = runtextpos;
                    startingPos = pos;
                    ReadOnlySpan<char> inputSpan = input.Slice(pos);
                    // Repeats the anchor test, since TryMatchAtCurrentPosition must reject any
                    // start other than 0 on its own.
                    if (pos != 0)
                        return false;

                    i = 0;
                    // Stops after eight characters, at the end of the input, or at the first
                    // character outside both classes. There is no backtracking, because giving
                    // characters back could never satisfy the end test that follows.
                    while ((uint)i < 8U && (uint)i < (uint)inputSpan.Length && ((ch = inputSpan[i]) < 128 ? char.IsAsciiLetterOrDigit(ch) : CharInClass(ch, Constants.FieldLabels.ho())))
                        i++;
                    // At least one character is required, so an input that starts with a space or
                    // punctuation fails here.
                    if (i == 0)
                        return false;
                    pos += i;
                    // The match must end either at the end of the input or just before a '\n' that
                    // is the last character. For "ab12\n": i is 4 and pos is 4, which is not less
                    // than Length - 1 (4), and input[4] is '\n', so the match is accepted as
                    // "ab12" without the newline. For "abc d": pos is 3, which is less than 4, so
                    // the match fails.
                    if (pos < input.Length - 1 || (uint)pos < (uint)input.Length && input[pos] != '\n')
                    {
                        return false;
                    }
                    // Sets runtextpos to the match end and records group 0 over the consumed
                    // characters.
                    runtextpos = pos;
                    Capture(0, startingPos, pos);
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Matches a whole input made only of characters from MatchHelpers.PortalPathChars, including the empty
    /// input.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class LineOfSetCharsMatcher : Regex
    {
        /// <summary>
        /// RegexOptions.None makes the comparison with MatchHelpers.PortalPathChars case-sensitive.
        /// </summary>
        private LineOfSetCharsMatcher()
        {
            pattern = Constants.FieldLabels.C();
            roptions = RegexOptions.None;
            ValidateMatchTimeout(MatchHelpers.MatchTimeout);
            internalMatchTimeout = MatchHelpers.MatchTimeout;
            factory = new Factory();
            capsize = 1;
        }

        internal static readonly LineOfSetCharsMatcher Instance = new LineOfSetCharsMatcher();

        private sealed class Factory : RegexRunnerFactory
        {
            protected override RegexRunner CreateInstance() =>
                new Runner();

            private sealed class Runner : RegexRunner
            {
                /// <summary>
                /// Makes a single anchored attempt, as in AlphanumericWordMatcher: a failure at 0
                /// moves runtextpos to the end.
                /// </summary>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    if (TryFindNextPossibleStartingPosition(inputSpan))
                    {
                        if (!TryMatchAtCurrentPosition(inputSpan))
                        {
                            runtextpos = inputSpan.Length;
                        }
                    }
                }

                /// <summary>
                /// Unlike the other anchored matchers, this one does not require a non-empty input,
                /// so an empty string passes through to the match step as position 0.
                /// </summary>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> input)
                {
                    if (runtextpos == 0)
                    {
                        return true;
                    }

                    runtextpos = input.Length;
                    return false;
                }

                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> input)
                {
                    int startingPos, pos;
                    pos = runtextpos;
                    startingPos = pos;
                    ReadOnlySpan<char> inputSpan = input.Slice(pos);
                    if (pos != 0)
                        return false;

                    // Counts the leading run of characters from MatchHelpers.PortalPathChars. When every
                    // character is in the set, IndexOfAnyExcept returns -1 and the run is the
                    // whole input.
                    int i = inputSpan.IndexOfAnyExcept(MatchHelpers.PortalPathChars);
                    if (i < 0)
                        i = inputSpan.Length;
                    pos += i;
                    // Uses the same end rule as the other anchored matchers. With five characters,
                    // where the first four are set characters and the fifth is '\n', pos is 4 and
                    // the match succeeds; any other fifth character fails.
                    if (pos < input.Length - 1 || (uint)pos < (uint)input.Length && input[pos] != '\n')
                    {
                        return false;
                    }
                    // Records group 0 from position 0 to pos and moves the cursor to the end of
                    // the match.
                    runtextpos = pos;
                    Capture(0, startingPos, pos);
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Finds a bracketed tag, a parenthesised year, or one of the FieldLabels labels, with each
    /// label bounded by MatchHelpers.IsBoundaryBeforeWord and MatchHelpers.IsWordBoundary.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class DateTagMatcher : Regex
    {
        /// <summary>
        /// IgnoreCase and CultureInvariant are set here, and the label comparisons below use
        /// ordinal case-insensitive matching to fit.
        /// </summary>
        private DateTagMatcher()
        {
            pattern = Constants.FieldLabels.c();
            roptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            ValidateMatchTimeout(MatchHelpers.MatchTimeout);
            internalMatchTimeout = MatchHelpers.MatchTimeout;
            factory = new Factory();
            capsize = 1;
        }

        internal static readonly DateTagMatcher Instance = new DateTagMatcher();

        private sealed class Factory : RegexRunnerFactory
        {
            protected override RegexRunner CreateInstance() =>
                new Runner();

            private sealed class Runner : RegexRunner
            {
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    // Tries each candidate start in turn, moving one character on after a failure.
                    // The timeout is checked at each step only when MatchHelpers.HasTimeout is set.
                    while (TryFindNextPossibleStartingPosition(inputSpan) && (!TryMatchAtCurrentPosition(inputSpan) && runtextpos != inputSpan.Length))
                    {
                        // A failed attempt leaves runtextpos at its start, so the cursor moves on
                        // one character before the next search.
                        runtextpos++;
                        if (MatchHelpers.HasTimeout) CheckTimeout();
                    }
                }

                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> input)
                {
                    var pos = runtextpos;
                    // Nothing shorter than two characters can match, so the search stops once
                    // fewer than two remain. IndexOfAny(MatchHelpers.ReleaseTagStartChars) skips ahead to the next
                    // possible first character.
                    if (pos <= input.Length - 2)
                    {
                        // The offset i is relative to pos, so it is added back before being
                        // stored.
                        var i = input.Slice(pos).IndexOfAny(MatchHelpers.ReleaseTagStartChars);
                        if (i >= 0)
                        {
                            runtextpos = pos + i;
                            return true;
                        }
                    }

                    runtextpos = input.Length;
                    return false;
                }

                /// <summary>
                /// Tries the alternatives in a fixed order and returns the first that succeeds;
                /// there is no comparison to find the longest. If two labels could both match at
                /// pos, the one checked first is reported.
                /// </summary>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> input)
                {
                    int startingPos = runtextpos;
                    int pos = startingPos;
                    ReadOnlySpan<char> inputSpan = input.Slice(pos);

                    // Bracket alternative: from '[' through the first ']' after it, with no
                    // word-boundary test on either side. For "[x]" at 0, Slice(1) is "x]" and next
                    // is 1; inputSpan[2] is ']', so the match ends at 0 + 1 + 2 = 3.
                    if (!inputSpan.IsEmpty && inputSpan[0] == '[')
                    {
                        var next = inputSpan.Slice(1).IndexOf(']');
                        // When there is no ']', next is set to Length - 1. The length test below
                        // then fails, so no index past the end is read.
                        if (next < 0) next = inputSpan.Length - 1;
                        if ((uint)(inputSpan.Length - next) >= 2 && inputSpan[next + 1] == ']')
                        {
                            return Accept(startingPos, pos + next + 2);
                        }
                    }

                    // Parenthesised-year alternative: '(' then 19 or 20, two digits and ')', six
                    // characters in all, accepted without a boundary test. char.IsDigit also
                    // accepts non-ASCII decimal digits.
                    if ((uint)inputSpan.Length >= 6 && inputSpan[0] == '('
                        && ((inputSpan[1] == '1' && inputSpan[2] == '9') || (inputSpan[1] == '2' && inputSpan[2] == '0'))
                        && char.IsDigit(inputSpan[3]) && char.IsDigit(inputSpan[4]) && inputSpan[5] == ')')
                    {
                        return Accept(startingPos, pos + 6);
                    }

                    // The two alternatives above need no check at pos. Every label below requires
                    // MatchHelpers.IsBoundaryBeforeWord at pos, so failing it ends the attempt at this start.
                    if (!MatchHelpers.IsBoundaryBeforeWord(input, pos))
                    {
                        return false;
                    }

                    // Each label test needs the span to be at least the given length, and it ends
                    // at a fixed offset. TryAccept then needs a word boundary at that end; when
                    // the boundary fails, the next alternative is tried.
                    if (StartsWithIgnoreCase(inputSpan, 5, Constants.FieldLabels.hP()) && TryAccept(input, startingPos, pos + 5))
                        return true;
                    if (StartsWithIgnoreCase(inputSpan, 5, Constants.FieldLabels.hp()) && TryAccept(input, startingPos, pos + 5))
                        return true;
                    if (StartsWithIgnoreCase(inputSpan, 4, Constants.FieldLabels.hQ()) && TryAccept(input, startingPos, pos + 4))
                        return true;
                    // Matches '4' followed by 'k' in either case, or by U+212A, the Kelvin sign,
                    // which case-insensitive matching treats as the letter k.
                    if ((uint)inputSpan.Length >= 2 && inputSpan[0] == '4' && ((inputSpan[1] | 32) == 'k' || inputSpan[1] == '\u212a') && TryAccept(input, startingPos, pos + 2))
                        return true;
                    if (StartsWithIgnoreCase(inputSpan, 3, Constants.FieldLabels.HQ()) && TryAccept(input, startingPos, pos + 3))
                        return true;
                    if (StartsWithIgnoreCase(inputSpan, 3, Constants.FieldLabels.Hp()) && TryAccept(input, startingPos, pos + 3))
                        return true;
                    if (StartsWithIgnoreCase(inputSpan, 2, Constants.FieldLabels.Hn()) && TryAccept(input, startingPos, pos + 2))
                        return true;
                    if (StartsWithIgnoreCase(inputSpan, 2, Constants.FieldLabels.HO()) && TryAccept(input, startingPos, pos + 2))
                        return true;

                    // The three alternatives below all start with 'h' or 'H', so a single test
                    // gates them.
                    if (!inputSpan.IsEmpty && (inputSpan[0] | 32) == 'h')
                    {
                        if (StartsWithIgnoreCase(inputSpan.Slice(1), 2, Constants.FieldLabels.hq()))
                        {
                            // The digit run is read from pos + 3, just past the 'h' and the two
                            // characters compared with Constants.FieldLabels.hq().
                            int digitsStart = pos + 3;
                            ReadOnlySpan<char> digits = input.Slice(digitsStart);
                            int j = 0;
                            while ((uint)j < (uint)digits.Length && char.IsDigit(digits[j]))
                            {
                                j++;
                            }
                            // Tries the longest digit run first and shrinks it one character at a
                            // time, down to no digits, returning at the first end where a word
                            // boundary holds. With three digits after a prefix at pos 0, the ends
                            // tried are 6, 5, 4 and 3.
                            for (int end = digitsStart + j; end >= digitsStart; end--)
                            {
                                if (TryAccept(input, startingPos, end))
                                    return true;
                            }
                        }

                        // Needs at least four characters, with inputSpan[3] being '4' or '5'; the
                        // match is four characters long.
                        if ((uint)inputSpan.Length >= 4 && inputSpan.Slice(1).StartsWith(Constants.FieldLabels.hR().AsSpan(), StringComparison.OrdinalIgnoreCase) && char.IsBetween(inputSpan[3], '4', '5') && TryAccept(input, startingPos, pos + 4))
                            return true;
                        // The comparison starts at offset 1 and the match ends at pos + 4.
                        if (StartsWithIgnoreCase(inputSpan.Slice(1), 3, Constants.FieldLabels.hr()) && TryAccept(input, startingPos, pos + 4))
                            return true;
                    }

                    // Longer fixed labels of seven and nine characters, accepted under the same
                    // word-boundary rule.
                    if (StartsWithIgnoreCase(inputSpan, 7, Constants.FieldLabels.hS()) && TryAccept(input, startingPos, pos + 7))
                        return true;
                    if (StartsWithIgnoreCase(inputSpan, 9, Constants.FieldLabels.hs()) && TryAccept(input, startingPos, pos + 9))
                        return true;

                    // This is the last alternative, so failing its first part ends the attempt at
                    // this start.
                    if (!StartsWithIgnoreCase(inputSpan, 4, Constants.FieldLabels.hT()))
                        return false;
                    var m = 4;
                    // Skips any run of whitespace, including none, after the first four
                    // characters. With two spaces, m becomes 6 and a match ends at pos + 11.
                    while ((uint)m < (uint)inputSpan.Length && char.IsWhiteSpace(inputSpan[m]))
                        m++;
                    if (!StartsWithIgnoreCase(inputSpan.Slice(m), 5, Constants.FieldLabels.ht()))
                        return false;
                    // The end offset includes the skipped whitespace, so group 0 spans the whole
                    // phrase.
                    return TryAccept(input, startingPos, pos + m + 5);
                }

                /// <summary>
                /// Both the minimum-length guard and the ordinal case-insensitive prefix test must
                /// hold.
                /// </summary>
                private static bool StartsWithIgnoreCase(ReadOnlySpan<char> span, int minLength, string value) =>
                    (uint)span.Length >= (uint)minLength && span.StartsWith(value.AsSpan(), StringComparison.OrdinalIgnoreCase);

                /// <summary>
                /// Commits to a match ending at end only if MatchHelpers.IsWordBoundary holds there. Otherwise
                /// the caller moves on to the next alternative, checking the timeout first when
                /// MatchHelpers.HasTimeout is set.
                /// </summary>
                private bool TryAccept(ReadOnlySpan<char> input, int startingPos, int end)
                {
                    // When the boundary fails, the caller goes on to its next alternative, which
                    // can include a shorter end for the same prefix.
                    if (MatchHelpers.IsWordBoundary(input, end))
                    {
                        return Accept(startingPos, end);
                    }

                    if (MatchHelpers.HasTimeout) CheckTimeout();
                    return false;
                }

                /// <summary>
                /// Records group 0 and moves runtextpos to the match end, so a following search
                /// resumes after this match.
                /// </summary>
                private bool Accept(int startingPos, int end)
                {
                    runtextpos = end;
                    Capture(0, startingPos, end);
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Finds each maximal run of one or more whitespace characters, with no upper limit on its
    /// length.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class WhitespaceRunMatcher : Regex
    {
        private WhitespaceRunMatcher()
        {
            pattern = Constants.FieldLabels.D();
            roptions = RegexOptions.None;
            ValidateMatchTimeout(MatchHelpers.MatchTimeout);
            internalMatchTimeout = MatchHelpers.MatchTimeout;
            factory = new Factory();
            capsize = 1;
        }

        internal static readonly WhitespaceRunMatcher Instance = new WhitespaceRunMatcher();

        private sealed class Factory : RegexRunnerFactory
        {
            protected override RegexRunner CreateInstance() =>
                new Runner();

            private sealed class Runner : RegexRunner
            {
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    // On failure, moves one character on and searches again, checking the timeout
                    // when MatchHelpers.HasTimeout is set.
                    while (TryFindNextPossibleStartingPosition(inputSpan) && (!TryMatchAtCurrentPosition(inputSpan) && runtextpos != inputSpan.Length))
                    {
                        runtextpos++;
                        if (MatchHelpers.HasTimeout) CheckTimeout();
                    }
                }

                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> input)
                {
                    var pos = runtextpos;
                    if ((uint)pos < (uint)input.Length)
                    {
                        // IndexOfAny(MatchHelpers.WhitespaceChars) jumps to the next candidate start. The loop
                        // below still requires char.IsWhiteSpace, so a candidate that fails it is
                        // skipped by moving one position on.
                        var i = input.Slice(pos).IndexOfAny(MatchHelpers.WhitespaceChars);
                        if (i >= 0)
                        {
                            runtextpos = pos + i;
                            return true;
                        }
                    }

                    runtextpos = input.Length;
                    return false;
                }

                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> input)
                {
                    int startingPos, pos, i;
                    pos = runtextpos;
                    startingPos = pos;
                    ReadOnlySpan<char> inputSpan = input.Slice(pos);
                    i = 0;
                    // Greedy: consumes every consecutive char.IsWhiteSpace character. For "a \t
                    // b", the candidate is 1 and i is 3, so group 0 covers indexes 1 to 3.
                    while ((uint)i < (uint)inputSpan.Length && char.IsWhiteSpace(inputSpan[i]))
                        i++;
                    // A candidate found through MatchHelpers.WhitespaceChars that fails
                    // char.IsWhiteSpace gives i = 0 and is rejected here.
                    if (i == 0)
                        return false;
                    pos += i;
                    // Moving the cursor to the end of the run means the next match starts after
                    // it, so runs are never split.
                    runtextpos = pos;
                    Capture(0, startingPos, pos);
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Finds "(19dd)" or "(20dd)" anywhere in the input, with group 1 holding the four year
    /// characters.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class YearInParenthesesMatcher : Regex
    {
        private YearInParenthesesMatcher()
        {
            pattern = Constants.FieldLabels.d();
            roptions = RegexOptions.None;
            ValidateMatchTimeout(MatchHelpers.MatchTimeout);
            internalMatchTimeout = MatchHelpers.MatchTimeout;
            factory = new Factory();
            // Two capture slots: group 0 for the whole match and group 1 for the year.
            capsize = 2;
        }

        internal static readonly YearInParenthesesMatcher Instance = new YearInParenthesesMatcher();

        private sealed class Factory : RegexRunnerFactory
        {
            protected override RegexRunner CreateInstance() =>
                new Runner();

            private sealed class Runner : RegexRunner
            {
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    while (TryFindNextPossibleStartingPosition(inputSpan) && (!TryMatchAtCurrentPosition(inputSpan) && runtextpos != inputSpan.Length))
                    {
                        runtextpos++;
                        if (MatchHelpers.HasTimeout) CheckTimeout();
                    }
                }

                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> input)
                {
                    var pos = runtextpos;
                    // Six characters are the shortest possible match, so fewer than six remaining
                    // ends the search. IndexOfAny then jumps to the next character in
                    // MatchHelpers.ParenthesizedYearStartChars.
                    if (pos <= input.Length - 6)
                    {
                        var i = input.Slice(pos).IndexOfAny(MatchHelpers.ParenthesizedYearStartChars);
                        if (i >= 0)
                        {
                            runtextpos = pos + i;
                            return true;
                        }
                    }

                    runtextpos = input.Length;
                    return false;
                }

                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> input)
                {
                    int startingPos, pos;
                    pos = runtextpos;
                    startingPos = pos;
                    int yearStart = 0;
                    ReadOnlySpan<char> inputSpan = input.Slice(pos);
                    if (inputSpan.IsEmpty || inputSpan[0] != '(')
                    {
                        // Every failure path calls UncaptureUntil(0) so that a failed attempt
                        // leaves no captures behind.
                        UncaptureUntil(0);
                        return false;
                    }
                    pos++;
                    inputSpan = input.Slice(pos);
                    // yearStart marks the first year character, just after '(', for group 1.
                    yearStart = pos;
                    if (inputSpan.IsEmpty)
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    // The first two year characters must be "19" or "20"; any other first
                    // character fails.
                    switch (inputSpan[0])
                    {
                        case '1':
                            if ((uint)inputSpan.Length < 2 || inputSpan[1] != '9')
                            {
                                UncaptureUntil(0);
                                return false;
                            }

                            pos += 2;
                            inputSpan = input.Slice(pos);
                            break;
                        case '2':
                            if ((uint)inputSpan.Length < 2 || inputSpan[1] != '0')
                            {
                                UncaptureUntil(0);
                                return false;
                            }

                            pos += 2;
                            inputSpan = input.Slice(pos);
                            break;
                        default:
                            UncaptureUntil(0);
                            return false;
                    }
                    // char.IsDigit also accepts non-ASCII decimal digits.
                    if ((uint)inputSpan.Length < 2 || !char.IsDigit(inputSpan[0]) || !char.IsDigit(inputSpan[1]))
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    pos += 2;
                    inputSpan = input.Slice(pos);
                    // Group 1 is recorded before ')' is checked. If ')' is missing, the
                    // UncaptureUntil(0) below removes it again. For "x (2014) y", the candidate is
                    // 2, group 1 is "2014" over indexes 3 to 6, and group 0 is "(2014)".
                    Capture(1, yearStart, pos);
                    if (inputSpan.IsEmpty || inputSpan[0] != ')')
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    pos++;
                    runtextpos = pos;
                    Capture(0, startingPos, pos);
                    return true;
                }

                /// <summary>
                /// Pops captures until the capture stack depth reported by Crawlpos is back at
                /// capturePosition.
                /// </summary>
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private void UncaptureUntil(int capturePosition)
                {
                    while (Crawlpos() > capturePosition)
                    {
                        Uncapture();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Matches whitespace, a character from a set, further optional whitespace, a 19xx or 20xx year
    /// captured as group 1, optional trailing whitespace, and then the end of the input or a final
    /// '\n'.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class SpacedYearMatcher : Regex
    {
        private SpacedYearMatcher()
        {
            pattern = Constants.FieldLabels.E();
            roptions = RegexOptions.None;
            ValidateMatchTimeout(MatchHelpers.MatchTimeout);
            internalMatchTimeout = MatchHelpers.MatchTimeout;
            factory = new Factory();
            // Two capture slots: group 0 for the whole match and group 1 for the year.
            capsize = 2;
        }

        internal static readonly SpacedYearMatcher Instance = new SpacedYearMatcher();

        private sealed class Factory : RegexRunnerFactory
        {
            protected override RegexRunner CreateInstance() =>
                new Runner();

            private sealed class Runner : RegexRunner
            {
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    while (TryFindNextPossibleStartingPosition(inputSpan) && (!TryMatchAtCurrentPosition(inputSpan) && runtextpos != inputSpan.Length))
                    {
                        runtextpos++;
                        if (MatchHelpers.HasTimeout) CheckTimeout();
                    }
                }

                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> input)
                {
                    var pos = runtextpos;
                    // Six characters are the shortest possible match. The loop searches for
                    // characters in Constants.FieldLabels.hU() and accepts the position just
                    // before a hit only if that position is whitespace.
                    if (pos <= input.Length - 6)
                    {
                        var span = input.Slice(pos);
                        for (int start = 0; start < span.Length - 5; start++)
                        {
                            // The search starts at start + 1, so after start += offset,
                            // span[start] is the character just before the hit. The outer start++
                            // then resumes past it when the whitespace test fails.
                            var offset = span.Slice(start + 1).IndexOfAny(Constants.FieldLabels.hU().AsSpan());
                            if (offset < 0) break;
                            start += offset;
                            if (char.IsWhiteSpace(span[start]))
                            {
                                runtextpos = pos + start;
                                return true;
                            }
                        }
                    }

                    runtextpos = input.Length;
                    return false;
                }

                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> input)
                {
                    int startingPos, pos;
                    pos = runtextpos;
                    startingPos = pos;
                    int yearStart = 0;
                    int trailingStart = 0;
                    ReadOnlySpan<char> inputSpan = input.Slice(pos);
                    char ch;
                    // The first character must be whitespace. An ASCII second character is looked
                    // up in the 16-bit entries of Constants.FieldLabels.hV(): entry ch >> 4, bit
                    // ch & 0xF. Any other second character is tested with CharInClass against
                    // Constants.FieldLabels.hu().
                    if (!((uint)inputSpan.Length >= 2 && char.IsWhiteSpace(inputSpan[0])
                          && ((ch = inputSpan[1]) < 128
                              ? (Constants.FieldLabels.hV()[ch >> 4] & (1 << (ch & 0xF))) != 0
                              : CharInClass(ch, Constants.FieldLabels.hu()))))
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    // Starts just past the two characters checked above and skips any further
                    // whitespace before the year.
                    int i = 2;
                    while ((uint)i < (uint)inputSpan.Length && char.IsWhiteSpace(inputSpan[i]))
                        i++;
                    inputSpan = inputSpan.Slice(i);
                    pos += i;
                    yearStart = pos;
                    if (inputSpan.IsEmpty)
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    switch (inputSpan[0])
                    {
                        case '1':
                            if ((uint)inputSpan.Length < 2 || inputSpan[1] != '9')
                            {
                                UncaptureUntil(0);
                                return false;
                            }

                            pos += 2;
                            inputSpan = input.Slice(pos);
                            break;
                        case '2':
                            if ((uint)inputSpan.Length < 2 || inputSpan[1] != '0')
                            {
                                UncaptureUntil(0);
                                return false;
                            }

                            pos += 2;
                            inputSpan = input.Slice(pos);
                            break;
                        default:
                            UncaptureUntil(0);
                            return false;
                    }
                    if ((uint)inputSpan.Length < 2 || !char.IsDigit(inputSpan[0]) || !char.IsDigit(inputSpan[1]))
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    pos += 2;
                    inputSpan = input.Slice(pos);
                    // Group 1 covers exactly the four year characters, before any trailing
                    // whitespace.
                    Capture(1, yearStart, pos);
                    // trailingStart is the lowest end the backtracking loop below may give
                    // characters back to.
                    trailingStart = pos;
                    int g = 0;
                    // Greedily consumes all trailing whitespace before the end test.
                    while ((uint)g < (uint)inputSpan.Length && char.IsWhiteSpace(inputSpan[g]))
                        g++;
                    pos += g;
                    // Tests the end rule at pos. On failure, it undoes captures made since this
                    // step and gives back one trailing character, then retries; it fails for good
                    // once pos reaches trailingStart. If the year ends at 10 and is followed by
                    // two spaces and 'x', the ends tried are 12, 11 and 10, all of which fail.
                    while (true)
                    {
                        int capturePosition = Crawlpos();
                        // Uses the same end rule as the anchored matchers: the end of the input,
                        // or just before a '\n' that is the last character.
                        if (!(pos < input.Length - 1 || (uint)pos < (uint)input.Length && input[pos] != '\n'))
                        {
                            runtextpos = pos;
                            Capture(0, startingPos, pos);
                            return true;
                        }

                        UncaptureUntil(capturePosition);
                        if (MatchHelpers.HasTimeout) CheckTimeout();
                        if (trailingStart >= pos)
                        {
                            // Clears group 1 as well, so a failed attempt leaves no captures.
                            UncaptureUntil(0);
                            return false;
                        }
                        pos--;
                    }
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private void UncaptureUntil(int capturePosition)
                {
                    while (Crawlpos() > capturePosition)
                    {
                        Uncapture();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Finds a four-digit year 19xx or 20xx with MatchHelpers.IsBoundaryBeforeWord before it and MatchHelpers.IsBoundaryAfterWord after
    /// it.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class YearPrefixMatcher : Regex
    {
        private YearPrefixMatcher()
        {
            pattern = Constants.FieldLabels.e();
            roptions = RegexOptions.None;
            ValidateMatchTimeout(MatchHelpers.MatchTimeout);
            internalMatchTimeout = MatchHelpers.MatchTimeout;
            factory = new Factory();
            capsize = 1;
        }

        internal static readonly YearPrefixMatcher Instance = new YearPrefixMatcher();

        private sealed class Factory : RegexRunnerFactory
        {
            protected override RegexRunner CreateInstance() =>
                new Runner();

            private sealed class Runner : RegexRunner
            {
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    while (TryFindNextPossibleStartingPosition(inputSpan) && (!TryMatchAtCurrentPosition(inputSpan) && runtextpos != inputSpan.Length))
                    {
                        runtextpos++;
                        if (MatchHelpers.HasTimeout) CheckTimeout();
                    }
                }

                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> input)
                {
                    int pos = runtextpos;
                    // Four characters are the shortest match. IndexOfAny jumps to the next
                    // character in MatchHelpers.YearStartDigits.
                    if (pos <= input.Length - 4)
                    {
                        var i = input.Slice(pos).IndexOfAny(MatchHelpers.YearStartDigits);
                        if (i >= 0)
                        {
                            runtextpos = pos + i;
                            return true;
                        }
                    }

                    runtextpos = input.Length;
                    return false;
                }

                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> input)
                {
                    int startingPos, pos;
                    pos = runtextpos;
                    startingPos = pos;
                    ReadOnlySpan<char> inputSpan = input.Slice(pos);
                    // MatchHelpers.IsBoundaryBeforeWord must hold at the start, and MatchHelpers.IsBoundaryAfterWord just after the
                    // four year characters; neither call moves pos.
                    if (!MatchHelpers.IsBoundaryBeforeWord(input, pos))
                    {
                        return false;
                    }
                    if (inputSpan.IsEmpty)
                        return false;
                    // For "in 2019." with the candidate at 3: the boundary test passes at 3, "20"
                    // moves pos to 5, "19" are digits, and the after-boundary test at 7 then
                    // decides the match, giving group 0 over indexes 3 to 6.
                    switch (inputSpan[0])
                    {
                        case '1':
                            if ((uint)inputSpan.Length < 2 || inputSpan[1] != '9')
                                return false;
                            pos += 2;
                            inputSpan = input.Slice(pos);
                            break;
                        case '2':
                            if ((uint)inputSpan.Length < 2 || inputSpan[1] != '0')
                                return false;
                            pos += 2;
                            inputSpan = input.Slice(pos);
                            break;
                        default:
                            return false;
                    }
                    // char.IsDigit also accepts non-ASCII decimal digits for the last two year
                    // characters.
                    if ((uint)inputSpan.Length < 2 || !char.IsDigit(inputSpan[0]) || !char.IsDigit(inputSpan[1]))
                        return false;
                    if (!MatchHelpers.IsBoundaryAfterWord(input, pos + 2))
                    {
                        return false;
                    }
                    pos += 2;
                    runtextpos = pos;
                    Capture(0, startingPos, pos);
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Matches a whole input that is a number of one to eleven digits with no leading zero,
    /// optionally followed by a final '\n'.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class LeadingDigitsMatcher : Regex
    {
        private LeadingDigitsMatcher()
        {
            pattern = Constants.FieldLabels.F();
            roptions = RegexOptions.None;
            ValidateMatchTimeout(MatchHelpers.MatchTimeout);
            internalMatchTimeout = MatchHelpers.MatchTimeout;
            factory = new Factory();
            capsize = 1;
        }

        internal static readonly LeadingDigitsMatcher Instance = new LeadingDigitsMatcher();

        private sealed class Factory : RegexRunnerFactory
        {
            protected override RegexRunner CreateInstance() =>
                new Runner();

            private sealed class Runner : RegexRunner
            {
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    // Makes a single attempt anchored at 0; a failure moves runtextpos to the end.
                    if (TryFindNextPossibleStartingPosition(inputSpan))
                    {
                        if (!TryMatchAtCurrentPosition(inputSpan))
                        {
                            runtextpos = inputSpan.Length;
                        }
                    }
                }

                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> input)
                {
                    var pos = runtextpos;
                    // Only position 0 of a non-empty input is a candidate.
                    if (((uint)pos < (uint)input.Length) && pos == 0)
                    {
                        return true;
                    }

                    runtextpos = input.Length;
                    return false;
                }

                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> input)
                {
                    int startingPos, pos;
                    pos = runtextpos;
                    startingPos = pos;
                    ReadOnlySpan<char> inputSpan = input.Slice(pos);
                    if (pos != 0)
                        return false;

                    // char.IsBetween limits the first character to ASCII '1' to '9', so "0123"
                    // fails here.
                    if (inputSpan.IsEmpty || !char.IsBetween(inputSpan[0], '1', '9'))
                        return false;
                    pos++;
                    inputSpan = input.Slice(pos);
                    int i = 0;
                    // Takes at most ten further digits, which caps the total at eleven. There is
                    // no backtracking, because a shorter run could not pass the end test.
                    while (i < 10 && (uint)i < (uint)inputSpan.Length && char.IsDigit(inputSpan[i]))
                    {
                        i++;
                    }
                    pos += i;
                    // For "12345\n", i is 4 and pos is 5, which equals Length - 1, and input[5] is
                    // '\n', so "12345" is matched. For twelve digits, the loop stops at pos 11,
                    // where input[11] is a digit, so the match fails.
                    if (pos < input.Length - 1 || (uint)pos < (uint)input.Length && input[pos] != '\n')
                    {
                        return false;
                    }
                    runtextpos = pos;
                    Capture(0, startingPos, pos);
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Matches a whole input of "tt" in either case followed by five to twelve digits, optionally
    /// followed by a final '\n'.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal sealed class TimeStampMatcher : Regex
    {
        private TimeStampMatcher()
        {
            pattern = Constants.FieldLabels.f();
            roptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            ValidateMatchTimeout(MatchHelpers.MatchTimeout);
            internalMatchTimeout = MatchHelpers.MatchTimeout;
            factory = new Factory();
            capsize = 1;
        }

        internal static readonly TimeStampMatcher Instance = new TimeStampMatcher();

        private sealed class Factory : RegexRunnerFactory
        {
            protected override RegexRunner CreateInstance() =>
                new Runner();

            private sealed class Runner : RegexRunner
            {
                /// <summary>
                /// Makes a single attempt anchored at 0; a failure moves runtextpos to the end.
                /// </summary>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    if (TryFindNextPossibleStartingPosition(inputSpan))
                    {
                        if (!TryMatchAtCurrentPosition(inputSpan))
                        {
                            runtextpos = inputSpan.Length;
                        }
                    }
                }

                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> input)
                {
                    var pos = runtextpos;
                    // Needs at least seven characters, the length of the shortest match (two
                    // letters and five digits), and only position 0.
                    if (pos <= input.Length - 7 && pos == 0)
                    {
                        return true;
                    }

                    runtextpos = input.Length;
                    return false;
                }

                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> input)
                {
                    int startingPos, pos;
                    pos = runtextpos;
                    startingPos = pos;
                    ReadOnlySpan<char> inputSpan = input.Slice(pos);
                    if (pos != 0)
                        return false;

                    // OR-ing with 32 folds an ASCII upper-case letter to lower case, and 116 is
                    // the code of 't', so only 'T' and 't' pass.
                    if ((uint)inputSpan.Length < 2 || (inputSpan[0] | 32) != 116 || (inputSpan[1] | 32) != 116)
                        return false;
                    pos += 2;
                    inputSpan = input.Slice(pos);
                    int i = 0;
                    // Stops after twelve digits or at the first non-digit; char.IsDigit also
                    // accepts non-ASCII decimal digits.
                    while (i < 12 && (uint)i < (uint)inputSpan.Length && char.IsDigit(inputSpan[i]))
                    {
                        i++;
                    }
                    // Fewer than five digits fails, so "tt1234x" is rejected here before the end
                    // test.
                    if (i < 5)
                        return false;
                    pos += i;
                    // For "tt12345", i is 5 and pos is 7, which equals Length, so the match
                    // succeeds. With thirteen digits, the loop stops at twelve and the remaining
                    // digit fails this test.
                    if (pos < input.Length - 1 || (uint)pos < (uint)input.Length && input[pos] != '\n')
                    {
                        return false;
                    }
                    runtextpos = pos;
                    Capture(0, startingPos, pos);
                    return true;
                }
            }
        }
    }
}
