/*
 * Sanitizes and checks strings that arrive from the cloud. IsHash accepts only short hex text.
 * Clean rebuilds a string under a length cap, and IsClean tests the same character rules without
 * changing anything. Through IsFormat and NeedsReplacing, both remove or reject format characters,
 * controls, line and paragraph separators, and combining-mark runs longer than MaxCombiningRun.
 */
using System.Globalization;
using System.Text;

namespace CyvaNia.Net;

/// <summary>Hostile-input hygiene for cloud-supplied strings. Classification
/// uses .NET's Unicode property database, not hand-rolled blocks.</summary>
public static class WireText
{
    public const int MaxPlayerNameLength = 32;
    public const int MaxOutcomeLength = 32;
    public const int MaxHashLength = 64;
    public const int MaxCombiningRun = 4;

    /// <summary>
    /// True only for a non-empty string of at most 64 characters that are all hex digits, in either
    /// case.
    /// </summary>
    public static bool IsHash(string? value) => !string.IsNullOrEmpty(value)
        && value.Length <= MaxHashLength && value.AsSpan().IndexOfAnyExcept("0123456789abcdefABCDEF") < 0;

    /// <summary>Clean, or null when nothing renderable survives.</summary>
    public static string? PlayerName(string? raw) => Clean(raw, MaxPlayerNameLength);

    public static string? Clean(string? raw, int max)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(max);
        if (raw is null) return null;
        var output = new StringBuilder(Math.Min(raw.Length, max));
        // Leading whitespace and control characters are skipped until the first character is kept;
        // format characters dropped in this phase don't end it.
        var pastLeading = false;
        var run = 0;
        // max caps the UTF-16 length of the output, so long input is read only until the output
        // fills.
        for (var index = 0; index < raw.Length && output.Length < max; index++)
        {
            var surrogatePair = char.IsHighSurrogate(raw[index])
                && index + 1 < raw.Length && char.IsLowSurrogate(raw[index + 1]);
            var category = surrogatePair
                ? Rune.GetUnicodeCategory(new Rune(raw[index], raw[index + 1]))
                : char.GetUnicodeCategory(raw[index]);
            if (IsFormat(raw[index], category))
            {
                // Skip the low half too, so a format character outside the BMP is dropped whole.
                index += surrogatePair ? 1 : 0;
                continue;
            }
            if (!pastLeading && (char.IsWhiteSpace(raw[index]) || NeedsReplacing(raw[index]))) continue;
            pastLeading = true;
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark)
            {
                // Dropped marks still count, so for 'a' followed by six combining marks, four
                // marks are kept and two are dropped; any non-mark character resets the count.
                if (++run > MaxCombiningRun)
                {
                    index += surrogatePair ? 1 : 0;
                    continue;                                       // Zalgo: drop mark runs
                }
            }
            else run = 0;

            if (surrogatePair)
            {
                // A pair is never split: with max 32 and 31 chars written, the loop stops here.
                if (output.Length + 2 > max) break;
                output.Append(raw[index]).Append(raw[++index]);
            }
            else if (char.IsSurrogate(raw[index]))
                output.Append('\uFFFD');
            else
                output.Append(NeedsReplacing(raw[index]) ? ' ' : raw[index]);
        }
        // Also trims spaces that replaced controls at the end; an empty result becomes null.
        var value = output.ToString().TrimEnd();
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Doesn't check length or surrounding whitespace; null counts as not clean.
    /// </summary>
    public static bool IsClean(string? value)
    {
        if (value is null) return false;
        var run = 0;
        for (var index = 0; index < value.Length; index++)
        {
            UnicodeCategory category;
            if (char.IsHighSurrogate(value[index]) && index + 1 < value.Length
                && char.IsLowSurrogate(value[index + 1]))
            {
                category = Rune.GetUnicodeCategory(new Rune(value[index], value[++index]));
            }
            else
            {
                if (char.IsSurrogate(value[index]) || NeedsReplacing(value[index])) return false;
                category = char.GetUnicodeCategory(value[index]);
            }
            if (IsFormat(value[index], category)) return false;
            run = category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark
                ? run + 1 : 0;
            if (run > MaxCombiningRun) return false;
        }
        return true;
    }

    public static bool IsFormatCharacter(char c) => IsFormat(c, char.GetUnicodeCategory(c));

    private static bool IsFormat(char c, UnicodeCategory category) =>
        category is UnicodeCategory.Format || c is >= '\u2060' and <= '\u206F'; // incl. word joiner
    private static bool NeedsReplacing(char c) => char.IsControl(c) || c is '\u2028' or '\u2029';
}
