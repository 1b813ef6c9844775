/*
 * Implements a case-insensitive, multiline Regex subclass that matches a line holding only GO,
 * with optional whitespace around it and an optional semicolon, plus shared static helpers for
 * search sets, word-boundary tests and an int stack. The engine obtains a Runner from
 * RunnerFactory and calls Scan, which alternates a cheap candidate search with a full match
 * attempt; both read and move the inherited runtextpos cursor. A successful attempt records the
 * span with Capture and leaves runtextpos at the match end. Whether the runner checks for timeouts
 * is fixed once, from the AppContext value read by RegexHelpers.
 */
using System.CodeDom.Compiler;
using System;
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions.Generated
{
    /// <summary>Custom <see cref="Regex"/>-derived type matching a line that holds only the GO batch separator.</summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.RegularExpressions.Generator", "10.0.14.42308")]
    internal sealed class GoSeparatorRegex : global::System.Text.RegularExpressions.Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly GoSeparatorRegex Instance = new();

        /// <summary>Initializes the instance.</summary>
        private GoSeparatorRegex()
        {
            // Multiline makes ^ and $ match at each line start and end, and IgnoreCase lets "go",
            // "Go" and "GO" all match.
            pattern = "^\\s*GO\\s*;?\\s*$";
            roptions = global::System.Text.RegularExpressions.RegexOptions.IgnoreCase | global::System.Text.RegularExpressions.RegexOptions.Multiline;
            // Throws if the configured default timeout is outside the range Regex accepts, so a
            // bad AppContext value fails at construction.
            global::System.Text.RegularExpressions.Regex.ValidateMatchTimeout(global::System.Text.RegularExpressions.Generated.RegexHelpers.s_defaultTimeout);
            internalMatchTimeout = global::System.Text.RegularExpressions.Generated.RegexHelpers.s_defaultTimeout;
            factory = new RunnerFactory();
            // Only group 0, the whole match, is captured.
            capsize = 1;
        }

        /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
        private sealed class RunnerFactory : global::System.Text.RegularExpressions.RegexRunnerFactory
        {
            /// <summary>Creates an instance of a runner based on this factory.</summary>
            protected override global::System.Text.RegularExpressions.RegexRunner CreateInstance() => new Runner();

            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class Runner : global::System.Text.RegularExpressions.RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(global::System.ReadOnlySpan<char> inputSpan)
                {
                    // Stops once a match is found, once no candidate remains, or once the cursor
                    // reaches the end of the input.
                    while (TryFindNextPossibleStartingPosition(inputSpan) &&
                           !TryMatchAtCurrentPosition(inputSpan) &&
                           runtextpos != inputSpan.Length)
                    {
                        // A failed attempt moves the cursor one character forward, so each
                        // position is tried at most once.
                        runtextpos++;
                        if (global::System.Text.RegularExpressions.Generated.RegexHelpers.s_hasTimeout)
                        {
                            // Throws RegexMatchTimeoutException once the elapsed time passes the
                            // limit; it is skipped when the timeout is infinite.
                            CheckTimeout();
                        }
                    }
                }

                /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextpos for the next location a match could possibly start.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a possible match was found; false if no more matches are possible.</returns>
                private bool TryFindNextPossibleStartingPosition(global::System.ReadOnlySpan<char> inputSpan)
                {
                    // Works on a local copy and writes runtextpos back only when a candidate is
                    // found or the search is given up.
                    int pos = runtextpos;

                    // Any possible match is at least two characters.
                    if (pos <= inputSpan.Length - 2)
                    {
                        // Stays true only while a line start with at least two characters after it
                        // is still possible.
                        bool canMatch = true;

                        // The anchor should be at the beginning of a line. Find the next newline.
                        if (pos > 0 && inputSpan[pos - 1] != '\n')
                        {
                            // The ^ anchor needs the previous character to be a newline, so a
                            // search from mid-line jumps to just after the next '\n'.
                            int cleanAnchorMatch = inputSpan.Slice(pos).IndexOf('\n');
                            // The uint cast turns a -1 from IndexOf into a huge value, so "no
                            // newline" and "newline beyond the span" both fail this one test.
                            if ((uint)cleanAnchorMatch > (uint)(inputSpan.Length - pos - 1))
                            {
                                canMatch = false;
                            }
                            else
                            {
                                // Example: input "ab\ngo" with pos 1 finds '\n' at offset 1, so
                                // pos becomes 3, and 3 <= 5 - 2 keeps the candidate alive.
                                pos += cleanAnchorMatch + 1;
                                // A newline in the last or second-to-last position leaves too
                                // little room for "GO", so the search ends here.
                                canMatch = pos <= inputSpan.Length - 2;
                            }
                        }

                        if (canMatch)
                        {
                            // Finds the first character outside the helper's ASCII set, or a
                            // non-ASCII character accepted by its class test, counted from the
                            // line start.
                            int i = global::System.Text.RegularExpressions.Generated.RegexHelpers.IndexOfNonAsciiOrAny_B14233A83005BDC3D1A327A85D620BCFA105D6E0583C533DDE7B8337CF5DA61C(inputSpan.Slice(pos));
                            if (i >= 0)
                            {
                                // The candidate may lie past the line start;
                                // TryMatchAtCurrentPosition rechecks the anchor there and rejects
                                // it if needed.
                                runtextpos = pos + i;
                                return true;
                            }
                        }
                    }

                    // Parking the cursor at the end makes Scan's loop stop.
                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Determine whether <paramref name="inputSpan"/> at base.runtextpos is a match for the regular expression.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if the regular expression matches at the current position; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(global::System.ReadOnlySpan<char> inputSpan)
                {
                    // matchStart stays fixed while pos advances, and the two bound the capture on
                    // success.
                    int pos = runtextpos;
                    int matchStart = pos;
                    global::System.ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    // Anchor: @StartOfLine
                    if (pos > 0 && inputSpan[pos - 1] != '\n')
                    {
                        // Repeats the ^ test because Scan also calls this method after stepping
                        // one character into a line.
                        return false;
                    }

                    // Match with `\s` atomic loop.
                    {
                        // This leading whitespace loop never gives characters back, and since '\n'
                        // counts as whitespace it may run past blank lines onto a later line.
                        int i = 0;
                        while ((uint)i < (uint)slice.Length && char.IsWhiteSpace(slice[i])) i++;
                        slice = slice.Slice(i);
                        pos += i;
                    }

                    // Match the 2 characters "GO" using case-insensitive ordinal string comparison.
                    if ((uint)slice.Length < 2 || !global::System.MemoryExtensions.StartsWith(slice, global::System.MemoryExtensions.AsSpan("go"), global::System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Fewer than two characters left, or any other text, means no match at
                        // this position.
                        return false;
                    }
                    pos += 2;
                    // The slice is rebuilt from the full span so that it and pos stay in step.
                    slice = inputSpan.Slice(pos);

                    // Match `\s*` after "GO", remembering its bounds for backtracking.
                    int loopStart = pos;
                    {
                        int i = 0;
                        while ((uint)i < (uint)slice.Length && char.IsWhiteSpace(slice[i])) i++;
                        slice = slice.Slice(i);
                        pos += i;
                    }
                    // loopStart and loopEnd bound the whitespace after GO that a later failure may
                    // give back one character at a time.
                    int loopEnd = pos;

                    // Each pass tries ';', trailing whitespace and the end-of-line anchor; a
                    // failed pass shortens the whitespace after GO by one and tries again.
                    while (true)
                    {
                        // Optional ';'.
                        if (!slice.IsEmpty && slice[0] == ';')
                        {
                            // The ';' is optional, so its absence is not a failure.
                            slice = slice.Slice(1);
                            pos++;
                        }

                        // Match trailing `\s*`, remembering its bounds for backtracking.
                        int trailingStart = pos;
                        {
                            int i = 0;
                            while ((uint)i < (uint)slice.Length && char.IsWhiteSpace(slice[i])) i++;
                            slice = slice.Slice(i);
                            pos += i;
                        }
                        // As with the leading loop, '\n' counts as whitespace, so the trailing run
                        // can swallow the line break and the next line's indentation.
                        int trailingEnd = pos;

                        // Anchor: end of line, giving back trailing whitespace one character at a time.
                        bool atEndOfLine = true;
                        // The $ anchor holds at the end of input or just before a '\n'.
                        while ((uint)pos < (uint)inputSpan.Length && inputSpan[pos] != '\n')
                        {
                            if (global::System.Text.RegularExpressions.Generated.RegexHelpers.s_hasTimeout)
                            {
                                CheckTimeout();
                            }
                            // Nothing left to give back from the trailing run, so this pass fails.
                            if (trailingStart >= trailingEnd)
                            {
                                atEndOfLine = false;
                                break;
                            }
                            // Example: for "go\nselect", the trailing run ends at 's'; stepping
                            // back one puts pos on the '\n', so the match is "go".
                            pos = --trailingEnd;
                            slice = inputSpan.Slice(pos);
                        }

                        if (atEndOfLine)
                        {
                            // The cursor moves past the match, so the next Scan starts after it.
                            runtextpos = pos;
                            // For "go ;  " at the end of input the capture covers all six
                            // characters, trailing spaces included.
                            Capture(0, matchStart, pos);
                            return true;
                        }

                        // Backtrack into the whitespace after "GO".
                        if (global::System.Text.RegularExpressions.Generated.RegexHelpers.s_hasTimeout)
                        {
                            CheckTimeout();
                        }
                        // Once the whitespace after GO is used up, for example "go ;x", no
                        // arrangement can satisfy $, so the match fails.
                        if (loopStart >= loopEnd)
                        {
                            return false;
                        }
                        // Stepping pos back lets the next pass test ';' and the trailing run from
                        // one character earlier.
                        pos = --loopEnd;
                        slice = inputSpan.Slice(pos);
                    }
                }
            }
        }
    }

    /// <summary>Helper methods used by generated <see cref="Regex"/>-derived implementations.</summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.RegularExpressions.Generator", "10.0.14.42308")]
    internal static class RegexHelpers
    {
        /// <summary>Default timeout value set in <see cref="Regex.InternalMatchTimeout"/>, used when the regex is used without an explicit timeout.</summary>
        internal static readonly global::System.TimeSpan s_defaultTimeout = global::System.AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is global::System.TimeSpan timeout ? timeout : global::System.Text.RegularExpressions.Regex.InfiniteMatchTimeout;

        /// <summary>Whether a timeout has been set on this regex.</summary>
        internal static readonly bool s_hasTimeout = s_defaultTimeout != global::System.Text.RegularExpressions.Regex.InfiniteMatchTimeout;

        /// <summary>
        /// Holds every ASCII character except '0' through '9', so searching for anything outside it
        /// stops at an ASCII digit or at any non-ASCII character.
        /// </summary>
        internal static readonly global::System.Buffers.SearchValues<char> s_asciiExceptDigits = global::System.Buffers.SearchValues.Create("\0\u0001\u0002\u0003\u0004\u0005\u0006\u0007\b\t\n\v\f\r\u000e\u000f\u0010\u0011\u0012\u0013\u0014\u0015\u0016\u0017\u0018\u0019\u001A\u001B\u001C\u001d\u001e\u001f !\"#$%&'()*+,-./:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~\u007f");

        /// <summary>Read-only span of bytes for the bitmap backing <c>\w</c>.</summary>
        private static ReadOnlySpan<byte> WordCharBitmap => [
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xff, 0x03, 0xfe, 0xff, 0xff, 0x87, 0xfe, 0xff, 0xff, 0x07, ];

        /// <summary>
        /// A fixed set of decimal digits, hex letters in both cases, '.' and ':'.
        /// </summary>
        internal static readonly global::System.Buffers.SearchValues<char> HexNumberChars = global::System.Buffers.SearchValues.Create(".0123456789:ABCDEFabcdef");

        /// <summary>
        /// A fixed set of the ASCII letters in both cases plus '[' and '_'.
        /// </summary>
        internal static readonly global::System.Buffers.SearchValues<char> s_ascii_FEFFFF8FFEFFFF07 = global::System.Buffers.SearchValues.Create("ABCDEFGHIJKLMNOPQRSTUVWXYZ[_abcdefghijklmnopqrstuvwxyz");

        /// <summary>
        /// ASCII set used by the IndexOfNonAsciiOrAny_B142… search; the search stops at any
        /// character not in it.
        /// </summary>
        internal static readonly global::System.Buffers.SearchValues<char> s_ascii_FFC1FFFFFEFFFFFF7FFFFFFF7FFFFFFF = global::System.Buffers.SearchValues.Create("\0\u0001\u0002\u0003\u0004\u0005\u0006\u0007\b\u000e\u000f\u0010\u0011\u0012\u0013\u0014\u0015\u0016\u0017\u0018\u0019\u001A\u001B\u001C\u001d\u001e\u001f!\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefhijklmnopqrstuvwxyz{|}~\u007f");

        /// <summary>
        /// ASCII set used by the IndexOfNonAsciiOrAny_2224… search, in the same way as the set
        /// above.
        /// </summary>
        internal static readonly global::System.Buffers.SearchValues<char> s_ascii_FFC1FFFFFEFFFFFFFFFFDFFFFFFFDFFF = global::System.Buffers.SearchValues.Create("\0\u0001\u0002\u0003\u0004\u0005\u0006\u0007\b\u000e\u000f\u0010\u0011\u0012\u0013\u0014\u0015\u0016\u0017\u0018\u0019\u001A\u001B\u001c\u001d\u001e\u001f!\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTVWXYZ[\\]^_`abcdefghijklmnopqrstvwxyz{|}~\u007f");

        /// <summary>
        /// A multi-string search set holding one phrase, matched with ordinal, case-insensitive
        /// comparison.
        /// </summary>
        internal static readonly global::System.Buffers.SearchValues<string> s_indexOfString_87BB05F914A41A9F696EE9B6C4363634B3AD1711EE3D405F3A1F794F660EEAB6 = global::System.Buffers.SearchValues.Create(["ip address '"], global::System.StringComparison.OrdinalIgnoreCase);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static int IndexOfAnyDigit(this global::System.ReadOnlySpan<char> span)
        {
            // The vectorized search skips every non-digit ASCII character and lands on the first
            // ASCII digit or the first non-ASCII character.
            int idx = span.IndexOfAnyExcept(s_asciiExceptDigits);
            if ((uint)idx < (uint)span.Length)
            {
                // An ASCII hit can only be a digit, because every other ASCII character is in the
                // skipped set.
                if (char.IsAscii(span[idx]))
                {
                    return idx;
                }

                // From a non-ASCII hit the rest is checked one character at a time with
                // char.IsDigit, which accepts decimal digits beyond ASCII too.
                do
                {
                    if (global::System.Char.IsDigit(span[idx]))
                    {
                        return idx;
                    }

                    idx++;
                }
                while ((uint)idx < (uint)span.Length);
            }

            // -1 covers both an empty span and a span with no digit.
            return -1;
        }

        /// <summary>Searches for the first index of any character other than the ASCII characters and the specified characters.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static int IndexOfNonAsciiOrAny_222429B508436E50157AD0F5D3EF89A377C80B154CDC1D9096AD9828B8973AA8(this global::System.ReadOnlySpan<char> span)
        {
            // The first character not in the ASCII set is either a wanted ASCII character or a
            // non-ASCII one that still needs the class test below.
            int idx = span.IndexOfAnyExcept(s_ascii_FFC1FFFFFEFFFFFFFFFFDFFFFFFFDFFF);
            if ((uint)idx < (uint)span.Length)
            {
                // An ASCII hit is already an answer, since only wanted ASCII characters fall
                // outside the set.
                if (char.IsAscii(span[idx]))
                {
                    return idx;
                }

                do
                {
                    char c = span[idx];
                    // For ASCII the character picks a 16-bit word of the string by c >> 4 and a
                    // bit by c & 0xF; other characters go through RegexRunner.CharInClass.
                    if (c < 128 ? ("㸀\0\x01\0\0 \0 "[(int)c >> 4] & (1 << (c & 0xF))) != 0 : global::System.Text.RegularExpressions.RegexRunner.CharInClass(c, "\0\u0004\u0001UVuvd"))
                    {
                        return idx;
                    }

                    idx++;
                }
                while ((uint)idx < (uint)span.Length);
            }

            // -1 means no character in the span qualifies.
            return -1;
        }

        /// <summary>Searches for the first index of any character other than the ASCII characters and the specified characters.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static int IndexOfNonAsciiOrAny_B14233A83005BDC3D1A327A85D620BCFA105D6E0583C533DDE7B8337CF5DA61C(this global::System.ReadOnlySpan<char> span)
        {
            // Same two-stage search as the method above, but over its own ASCII set, bitmap string
            // and class string.
            int idx = span.IndexOfAnyExcept(s_ascii_FFC1FFFFFEFFFFFF7FFFFFFF7FFFFFFF);
            if ((uint)idx < (uint)span.Length)
            {
                if (char.IsAscii(span[idx]))
                {
                    // An ASCII character outside the set is returned at once with no further test.
                    return idx;
                }

                do
                {
                    char c = span[idx];
                    // ASCII characters use the bitmap string, with c >> 4 choosing the word and c
                    // & 0xF the bit; others are tested with CharInClass.
                    if (c < 128 ? ("㸀\0\u0001\0\u0080\0\u0080\0"[(int)c >> 4] & (1 << (c & 0xF))) != 0 : global::System.Text.RegularExpressions.RegexRunner.CharInClass(c, "\0\u0004\u0001GHghd"))
                    {
                        return idx;
                    }

                    idx++;
                }
                while ((uint)idx < (uint)span.Length);
            }

            // -1 means no candidate was found, which ends the caller's search.
            return -1;
        }

        /// <summary>Determines whether <paramref name="ch"/> is classified as a word character matched by <c>\w</c>.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsBoundaryWordChar(char ch)
        {
            // The bitmap has 16 bytes of 8 bits each, so it covers the 128 ASCII characters.
            ReadOnlySpan<byte> bitmap = WordCharBitmap;

            // Example: 'a' (97) gives byte 12 and bit 1; any character from 128 upward gives an
            // index of 16 or more and falls back to Unicode categories.
            int i = ch >> 3;
            return (uint)i < (uint)bitmap.Length ?
                (bitmap[i] & (1 << (ch & 0x7))) != 0 :
                ((WordCategoriesMask & (1 << (int)(global::System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)))) != 0 || ch is (char)0x200C or (char)0x200D);
        }

        /// <summary>
        /// Each UnicodeCategory value is below 32, so every listed category fits in one int bit and
        /// is tested with a single AND.
        /// </summary>
        private const int WordCategoriesMask =
              1 << (int)global::System.Globalization.UnicodeCategory.LowercaseLetter |
              1 << (int)global::System.Globalization.UnicodeCategory.UppercaseLetter |
              1 << (int)global::System.Globalization.UnicodeCategory.OtherLetter |
              1 << (int)global::System.Globalization.UnicodeCategory.TitlecaseLetter |
              1 << (int)global::System.Globalization.UnicodeCategory.ModifierLetter |
              1 << (int)global::System.Globalization.UnicodeCategory.NonSpacingMark |
              1 << (int)global::System.Globalization.UnicodeCategory.DecimalDigitNumber |
              1 << (int)global::System.Globalization.UnicodeCategory.ConnectorPunctuation;

        /// <summary>Determines whether the position is a \b boundary.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsPostWordCharBoundary(global::System.ReadOnlySpan<char> inputSpan, int index) => (uint)index >= (uint)inputSpan.Length || !IsBoundaryWordChar(inputSpan[index]);

        /// <summary>Determines whether the position isn't a boundary.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsPreWordCharBoundary(global::System.ReadOnlySpan<char> inputSpan, int index) => (uint)(index - 1) >= (uint)inputSpan.Length || !IsBoundaryWordChar(inputSpan[index - 1]);

        /// <summary>
        /// Pops two values, with arg0 the most recently pushed; after StackPush(a, b) it returns
        /// arg0 = b and arg1 = a.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void StackPop(int[] stack, ref int pos, out int arg0, out int arg1)
        {
            arg0 = stack[--pos];
            arg1 = stack[--pos];
        }

        /// <summary>
        /// The fast path stores in place when there is room; otherwise the array is grown and the
        /// push retried.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void StackPush(ref int[] stack, ref int pos, int arg0)
        {
            // The uint cast makes a negative pos fail the test as well.
            if ((uint)pos < (uint)stack.Length)
            {
                stack[pos] = arg0;
                pos++;
                return;
            }

            GrowAndPush(ref stack, ref pos, arg0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void StackPush(ref int[] stack, ref int pos, int arg0, int arg1)
        {
            // A pair needs two free slots, so pos + 1 must still be inside the array.
            if ((uint)pos + 1 < (uint)stack.Length)
            {
                stack[pos] = arg0;
                stack[pos + 1] = arg1;
                pos += 2;
                return;
            }

            GrowAndPushPair(ref stack, ref pos, arg0, arg1);
        }

        /// <summary>
        /// NoInlining keeps this growth path out of the inlined push helpers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void GrowAndPush(ref int[] stack, ref int pos, int arg0)
        {
            // When the array is full pos equals its length, so this doubles it; for example 4
            // slots become 8.
            Array.Resize(ref stack, pos * 2);
            StackPush(ref stack, ref pos, arg0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void GrowAndPushPair(ref int[] stack, ref int pos, int arg0, int arg1)
        {
            // Sizing from pos + 1 leaves room for both values; for example pos 4 in a 5-slot array
            // grows it to 10.
            Array.Resize(ref stack, (pos + 1) * 2);
            StackPush(ref stack, ref pos, arg0, arg1);
        }
    }
}
