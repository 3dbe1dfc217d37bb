#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8619 // Nullability of value types doesn't match target type.

namespace System.Text.RegularExpressions.Generated
{
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;

    /// <summary>Matches a COM port name, optionally with a "\\.\" or "\\?\" prefix, and captures its number.</summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "8.0.14.42015")]
    [SkipLocalsInit]
    internal sealed class ComPortRegex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly ComPortRegex Instance = new();

        /// <summary>Initializes the instance.</summary>
        private ComPortRegex()
        {
            pattern = "^(?:\\\\\\\\[.?]\\\\)?COM0*(\\d{1,5})$";
            roptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            Regex.ValidateMatchTimeout(Utilities.s_defaultTimeout);
            internalMatchTimeout = Utilities.s_defaultTimeout;
            factory = new RunnerFactory();
            capsize = 2;
        }

        /// <summary>Provides a factory for creating <see cref="RegexRunner"/> instances to be used by methods on <see cref="Regex"/>.</summary>
        private sealed class RunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by methods on <see cref="Regex"/>.</summary>
            protected override RegexRunner CreateInstance() => new Runner();

            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class Runner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextpos until a match is found.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    if (TryFindNextPossibleStartingPosition(inputSpan)
                        && !TryMatchAtCurrentPosition(inputSpan))
                    {
                        // The pattern is anchored at the start, so there is nowhere else to look.
                        runtextpos = inputSpan.Length;
                    }
                }

                /// <summary>Search <paramref name="inputSpan"/> starting at base.runtextpos for the next location a match could possibly start.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a possible match was found; false if no more matches are possible.</returns>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    // A match can only start at the beginning and needs at least 4 characters.
                    if (pos <= inputSpan.Length - 4
                        && pos == 0)
                    {
                        return true;
                    }

                    // No starting position found
                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Determine whether <paramref name="inputSpan"/> at base.runtextpos is a match for the regular expression.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if the regular expression matches at the current position; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int originalruntextpos = pos;
                    int captureStart = 0;
                    int breadcrumb = 0;
                    int startingpos = 0;
                    int endingpos = 0;
                    int loopIteration = 0;
                    int stackpos = 0;
                    int zeroCount;
                    int digitCount;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    // Match only at the beginning of the string.
                    if (pos != 0)
                    {
                        // No match
                        UncaptureUntil(0);
                        return false;
                    }

                    // Optional prefix "\\.\" or "\\?\".
                    loopIteration = 0;
                    Utilities.StackPush(ref runstack!, ref stackpos, Crawlpos(), pos);
                    loopIteration++;

                    if ((uint)slice.Length < 4 ||
                        !MemoryExtensions.StartsWith(slice, "\\\\", StringComparison.OrdinalIgnoreCase) ||
                        (slice[2] != '.' && slice[2] != '?') ||
                        slice[3] != '\\')
                    {
                        goto PrefixNoMatch;
                    }

                    pos += 4;
                    slice = inputSpan.Slice(pos);
                    goto PrefixEnd;

                    PrefixNoMatch:
                    if (--loopIteration < 0)
                    {
                        // No match
                        UncaptureUntil(0);
                        return false;
                    }

                    // Go on without the prefix.
                    pos = runstack![--stackpos];
                    UncaptureUntil(runstack[--stackpos]);
                    slice = inputSpan.Slice(pos);

                    PrefixEnd:
                    // Match "com"
                    if ((uint)slice.Length < 3 ||
                        !MemoryExtensions.StartsWith(slice, "com", StringComparison.OrdinalIgnoreCase))
                    {
                        goto PrefixNoMatch;
                    }

                    pos += 3;
                    slice = inputSpan.Slice(pos);

                    // Match '0' any number of times, greedily, giving back one at a time on backtracking.
                    startingpos = pos;
                    zeroCount = slice.IndexOfAnyExcept('0');
                    if (zeroCount < 0)
                    {
                        zeroCount = slice.Length;
                    }

                    slice = slice.Slice(zeroCount);
                    pos += zeroCount;
                    endingpos = pos;
                    goto ZerosEnd;

                    ZerosBacktrack:
                    UncaptureUntil(breadcrumb);
                    if (Utilities.s_hasTimeout)
                    {
                        CheckTimeout();
                    }

                    if (startingpos >= endingpos)
                    {
                        goto PrefixNoMatch;
                    }

                    pos = --endingpos;
                    slice = inputSpan.Slice(pos);

                    ZerosEnd:
                    breadcrumb = Crawlpos();
                    captureStart = pos;

                    // Capture 1: 1 to 5 digits
                    digitCount = 0;
                    while (digitCount < 5 && (uint)digitCount < (uint)slice.Length && char.IsDigit(slice[digitCount]))
                    {
                        digitCount++;
                    }

                    if (digitCount == 0)
                    {
                        goto ZerosBacktrack;
                    }

                    slice = slice.Slice(digitCount);
                    pos += digitCount;
                    Capture(1, captureStart, pos);

                    // Match if at the end of the string or before a final newline.
                    if (pos < inputSpan.Length - 1 || ((uint)pos < (uint)inputSpan.Length && inputSpan[pos] != '\n'))
                    {
                        goto ZerosBacktrack;
                    }

                    runtextpos = pos;

                    Capture(0, originalruntextpos, pos);
                    return true;
                }

                /// <summary>Undo captures until it reaches the specified capture position.</summary>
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

    /// <summary>Helper methods used by generated <see cref="Regex"/>-derived implementations.</summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "8.0.14.42015")]
    internal static class Utilities
    {
        /// <summary>Default timeout value set in <see cref="AppContext"/>, or InfiniteMatchTimeout if none was specified.</summary>
        internal static readonly TimeSpan s_defaultTimeout =
            AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan timeout ? timeout : Regex.InfiniteMatchTimeout;

        /// <summary>Whether a timeout has been specified.</summary>
        internal static readonly bool s_hasTimeout = s_defaultTimeout != Regex.InfiniteMatchTimeout;

        /// <summary>Push the state onto the backtracking stack.</summary>
        /// <param name="stack">The stack.</param>
        /// <param name="pos">The position at which to store the value.</param>
        /// <param name="arg0">The first value to store.</param>
        /// <param name="arg1">The second value to store.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void StackPush(ref int[] stack, ref int pos, int arg0, int arg1)
        {
            int[] a = stack;
            int p = pos;
            if ((uint)(p + 1) < (uint)a.Length)
            {
                a[p] = arg0;
                a[p + 1] = arg1;
                pos += 2;
            }
            else
            {
                StackResize(ref stack, ref pos, arg0, arg1);
            }
        }

        /// <summary>Resize the backtracking stack and push the state.</summary>
        /// <param name="stack">The stack.</param>
        /// <param name="pos">The position at which to store the value.</param>
        /// <param name="arg0">The first value to store.</param>
        /// <param name="arg1">The second value to store.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void StackResize(ref int[] stack, ref int pos, int arg0, int arg1)
        {
            Array.Resize(ref stack, (pos + 1) * 2);
            StackPush(ref stack, ref pos, arg0, arg1);
        }
    }
}
