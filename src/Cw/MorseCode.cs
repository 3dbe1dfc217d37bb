using System.Text;

namespace FT710Remote.Cw;

/// <summary>
/// The Morse table and PARIS timing: a dit is one unit, a dah three, the gap inside a character
/// one unit, between characters three and between words seven.
/// </summary>
public static class MorseCode
{
    private static readonly Dictionary<char, string> Table = new()
    {
        ['A'] = ".-", ['B'] = "-...", ['C'] = "-.-.", ['D'] = "-..", ['E'] = ".", ['F'] = "..-.",
        ['G'] = "--.", ['H'] = "....", ['I'] = "..", ['J'] = ".---", ['K'] = "-.-", ['L'] = ".-..",
        ['M'] = "--", ['N'] = "-.", ['O'] = "---", ['P'] = ".--.", ['Q'] = "--.-", ['R'] = ".-.",
        ['S'] = "...", ['T'] = "-", ['U'] = "..-", ['V'] = "...-", ['W'] = ".--", ['X'] = "-..-",
        ['Y'] = "-.--", ['Z'] = "--..",
        ['0'] = "-----", ['1'] = ".----", ['2'] = "..---", ['3'] = "...--", ['4'] = "....-",
        ['5'] = ".....", ['6'] = "-....", ['7'] = "--...", ['8'] = "---..", ['9'] = "----.",
        ['.'] = ".-.-.-", [','] = "--..--", ['?'] = "..--..", ['/'] = "-..-.", ['='] = "-...-",
        ['+'] = ".-.-.", ['-'] = "-....-", ['('] = "-.--.", [')'] = "-.--.-", [':'] = "---...",
        [';'] = "-.-.-.", ['\''] = ".----.", ['"'] = ".-..-.", ['@'] = ".--.-.",
    };

    /// <summary>Dots and dashes of a character, e.g. ".-" for A; empty when it has no code.</summary>
    public static string Pattern(char character) =>
        Table.TryGetValue(char.ToUpperInvariant(character), out var pattern) ? pattern : "";

    /// <summary>One unit in milliseconds: 1200 / WPM, so 60 ms at 20 WPM.</summary>
    public static double UnitMilliseconds(int wpm) => 1200.0 / wpm;

    /// <summary>
    /// Key-down and key-up elements for the text, in units. Whitespace is a word gap; characters
    /// without a code are left out and returned in <paramref name="skipped"/>.
    /// </summary>
    public static IReadOnlyList<MorseElement> Encode(string text, out string skipped)
    {
        var elements = new List<MorseElement>();
        var dropped = new StringBuilder();
        var wordGap = false;
        foreach (var character in text)
        {
            if (char.IsWhiteSpace(character)) { wordGap = elements.Count > 0; continue; }
            var pattern = Pattern(character);
            if (pattern.Length == 0) { dropped.Append(character); continue; }
            if (elements.Count > 0) elements.Add(new MorseElement(false, wordGap ? 7 : 3, character));
            wordGap = false;
            for (var i = 0; i < pattern.Length; i++)
            {
                if (i > 0) elements.Add(new MorseElement(false, 1, character));
                elements.Add(new MorseElement(true, pattern[i] == '.' ? 1 : 3, character));
            }
        }
        skipped = dropped.ToString();
        return elements;
    }
}
