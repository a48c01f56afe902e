using System.Collections.Generic;
using System.Text;

/// <summary>
/// Prepares Arabic for display in TextMeshPro.
///
/// <para>
/// Each Arabic letter is replaced by its contextual presentation form
/// (isolated, final, initial, medial) from the block <c>U+FE70..FEFF</c>,
/// chosen from whether its neighbours join to it. Lam-alef fuses into one
/// ligature. Diacritics are dropped. Runs of non-Arabic characters (digits,
/// Latin) are reversed so they read correctly once the label renders the whole
/// string right-to-left.
/// </para>
///
/// <para>
/// Glyphs must come from a font that carries the presentation-form block.
/// </para>
/// </summary>
public static class ArabicShaper
{
    // Isolated, final, initial, medial - U+FE70..FEFF presentation forms.
    private static readonly Dictionary<char, char[]> Forms = new Dictionary<char, char[]>
    {
        { 'ء', new[] { '\uFE80', '\uFE80', '\uFE80', '\uFE80' } },
        { 'آ', new[] { '\uFE81', '\uFE82', '\uFE81', '\uFE82' } },
        { 'أ', new[] { '\uFE83', '\uFE84', '\uFE83', '\uFE84' } },
        { 'ؤ', new[] { '\uFE85', '\uFE86', '\uFE85', '\uFE86' } },
        { 'إ', new[] { '\uFE87', '\uFE88', '\uFE87', '\uFE88' } },
        { 'ئ', new[] { '\uFE89', '\uFE8A', '\uFE8B', '\uFE8C' } },
        { 'ا', new[] { '\uFE8D', '\uFE8E', '\uFE8D', '\uFE8E' } },
        { 'ب', new[] { '\uFE8F', '\uFE90', '\uFE91', '\uFE92' } },
        { 'ة', new[] { '\uFE93', '\uFE94', '\uFE93', '\uFE94' } },
        { 'ت', new[] { '\uFE95', '\uFE96', '\uFE97', '\uFE98' } },
        { 'ث', new[] { '\uFE99', '\uFE9A', '\uFE9B', '\uFE9C' } },
        { 'ج', new[] { '\uFE9D', '\uFE9E', '\uFE9F', '\uFEA0' } },
        { 'ح', new[] { '\uFEA1', '\uFEA2', '\uFEA3', '\uFEA4' } },
        { 'خ', new[] { '\uFEA5', '\uFEA6', '\uFEA7', '\uFEA8' } },
        { 'د', new[] { '\uFEA9', '\uFEAA', '\uFEA9', '\uFEAA' } },
        { 'ذ', new[] { '\uFEAB', '\uFEAC', '\uFEAB', '\uFEAC' } },
        { 'ر', new[] { '\uFEAD', '\uFEAE', '\uFEAD', '\uFEAE' } },
        { 'ز', new[] { '\uFEAF', '\uFEB0', '\uFEAF', '\uFEB0' } },
        { 'س', new[] { '\uFEB1', '\uFEB2', '\uFEB3', '\uFEB4' } },
        { 'ش', new[] { '\uFEB5', '\uFEB6', '\uFEB7', '\uFEB8' } },
        { 'ص', new[] { '\uFEB9', '\uFEBA', '\uFEBB', '\uFEBC' } },
        { 'ض', new[] { '\uFEBD', '\uFEBE', '\uFEBF', '\uFEC0' } },
        { 'ط', new[] { '\uFEC1', '\uFEC2', '\uFEC3', '\uFEC4' } },
        { 'ظ', new[] { '\uFEC5', '\uFEC6', '\uFEC7', '\uFEC8' } },
        { 'ع', new[] { '\uFEC9', '\uFECA', '\uFECB', '\uFECC' } },
        { 'غ', new[] { '\uFECD', '\uFECE', '\uFECF', '\uFED0' } },
        { 'ف', new[] { '\uFED1', '\uFED2', '\uFED3', '\uFED4' } },
        { 'ق', new[] { '\uFED5', '\uFED6', '\uFED7', '\uFED8' } },
        { 'ك', new[] { '\uFED9', '\uFEDA', '\uFEDB', '\uFEDC' } },
        { 'ل', new[] { '\uFEDD', '\uFEDE', '\uFEDF', '\uFEE0' } },
        { 'م', new[] { '\uFEE1', '\uFEE2', '\uFEE3', '\uFEE4' } },
        { 'ن', new[] { '\uFEE5', '\uFEE6', '\uFEE7', '\uFEE8' } },
        { 'ه', new[] { '\uFEE9', '\uFEEA', '\uFEEB', '\uFEEC' } },
        { 'و', new[] { '\uFEED', '\uFEEE', '\uFEED', '\uFEEE' } },
        { 'ى', new[] { '\uFEEF', '\uFEF0', '\uFEEF', '\uFEF0' } },
        { 'ي', new[] { '\uFEF1', '\uFEF2', '\uFEF3', '\uFEF4' } },
        { 'ـ', new[] { '\u0640', '\u0640', '\u0640', '\u0640' } }, // tatweel joins both ways
    };

    // Letters that connect to the following letter. Letters missing here
    // (alef, dal, ra, waw and the like) only ever take isolated or final forms.
    private static readonly HashSet<char> JoinsLeft = new HashSet<char>
    {
        'ئ', 'ب', 'ت', 'ث', 'ج', 'ح', 'خ', 'س', 'ش', 'ص', 'ض',
        'ط', 'ظ', 'ع', 'غ', 'ف', 'ق', 'ك', 'ل', 'م', 'ن', 'ه', 'ي', 'ـ'
    };

    // Lam-alef ligatures, keyed by the alef: isolated, then final (when the
    // letter before the lam joins to it).
    private static readonly Dictionary<char, char[]> LamAlef = new Dictionary<char, char[]>
    {
        { 'آ', new[] { '\uFEF5', '\uFEF6' } },
        { 'أ', new[] { '\uFEF7', '\uFEF8' } },
        { 'إ', new[] { '\uFEF9', '\uFEFA' } },
        { 'ا', new[] { '\uFEFB', '\uFEFC' } },
    };

    /// <summary>
    /// Tatweel is in Forms, so a string of only tatweel counts as Arabic.
    /// </summary>
    public static bool IsArabicLetter(char c) => Forms.ContainsKey(c);

    public static bool IsHaraka(char c)
    {
        // Arabic vowel marks, superscript alef and the hamza/madda marks.
        return (c >= '\u064B' && c <= '\u0652') || c == '\u0670' ||
               (c >= '\u0653' && c <= '\u0655');
    }

    public static bool HasArabic(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        foreach (char c in text)
            if (IsArabicLetter(c)) return true;
        return false;
    }

    /// <summary>
    /// Converts logical Arabic to the presentation-form sequence the label
    /// renders correctly. Returns the input unchanged when it has no Arabic
    /// letters, so callers need not branch on content.
    /// </summary>
    public static string Shape(string text)
    {
        // Text with no Arabic letter is returned as is, including null and empty.
        if (!HasArabic(text)) return text;

        // Diacritics are dropped rather than re-attached.
        var pruned = new List<char>(text.Length);
        foreach (char c in text)
            if (!IsHaraka(c)) pruned.Add(c);

        var shaped = new StringBuilder(pruned.Count);
        for (int i = 0; i < pruned.Count; i++)
        {
            char c = pruned[i];
            // Characters with no entry, including spaces and digits, pass through unchanged and
            // break joining on both sides.
            if (!Forms.TryGetValue(c, out char[] forms)) { shaped.Append(c); continue; }

            // Left neighbour after pruning. A letter only takes a final/medial
            // form if that neighbour actually connects to it.
            bool prevJoins = i > 0 && JoinsLeft.Contains(pruned[i - 1]);

            // Lam-alef: one ligature replaces the pair.
            if (c == 'ل' && i + 1 < pruned.Count && LamAlef.TryGetValue(pruned[i + 1], out char[] lamAlef))
            {
                // Final ligature only when the preceding letter connects to the lam; i++ then
                // consumes the alef.
                shaped.Append(prevJoins ? lamAlef[1] : lamAlef[0]);
                i++;
                continue;
            }

            // Only letters in JoinsLeft can connect forward, so alef followed by beh stays final
            // or isolated, never medial.
            bool nextJoins = JoinsLeft.Contains(c) && i + 1 < pruned.Count && IsArabicLetter(pruned[i + 1])
                && pruned[i + 1] != 'ء';
            // Form index: bit 0 for a joining previous letter, bit 1 for a joining next one. A
            // letter between two joiners gives 1 + 2 = 3, medial.
            int form = (prevJoins ? 1 : 0) + (nextJoins ? 2 : 0); // isolated, final, initial, medial
            shaped.Append(forms[form]);
        }

        return ReverseNonArabicRuns(shaped.ToString());
    }

    // Reverses each maximal run of characters that are neither Arabic nor
    // whitespace, so digits and Latin read correctly after the label renders the
    // whole string right-to-left. Whitespace and Arabic end a run and are kept
    // in place.
    private static string ReverseNonArabicRuns(string s)
    {
        var result = new StringBuilder(s.Length);
        var run = new StringBuilder();

        foreach (char c in s)
        {
            // Output contains only presentation forms or the U+0600 block, so both count as Arabic
            // here; whitespace is kept in place even inside a Latin phrase, so words reverse
            // individually.
            if (IsNeutralForRun(c) || IsArabicShaped(c))
            {
                FlushReversed(result, run);
                result.Append(c);
            }
            else
            {
                run.Append(c);
            }
        }

        // A run at the end of the string has no terminating character, so it is flushed here.
        FlushReversed(result, run);
        return result.ToString();
    }

    private static void FlushReversed(StringBuilder into, StringBuilder run)
    {
        if (run.Length == 0) return;
        // For example "123" is emitted as "321", which the right-to-left label displays as 123.
        for (int i = run.Length - 1; i >= 0; i--) into.Append(run[i]);
        run.Clear();
    }

    private static bool IsArabicShaped(char c)
    {
        return (c >= '\uFE70' && c <= '\uFEFF')
            || c == '\u0640' // tatweel
            || (c >= '\u0600' && c <= '\u06FF' && !char.IsDigit(c));
    }

    /// <summary>Whitespace ends a reversed run and stays where it is.</summary>
    private static bool IsNeutralForRun(char c) => char.IsWhiteSpace(c) || c == '\n';
}
