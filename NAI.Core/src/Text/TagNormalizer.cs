/*
 * Normalizes prompt tags written with NAI or WebUI weight syntax. ToCoreTag strips that syntax
 * down to lowercase core text, EmphasisWeight reads the multiplier the syntax expresses, and
 * SplitPrompt applies ToCoreTag to each comma-separated piece.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace NAI.Core.Text;

public static partial class TagNormalizer
{
    [GeneratedRegex(@"^\s*-?\d+(?:\.\d+)?\s*::(.*?)::\s*$", RegexOptions.Singleline)]
    private static partial Regex NumericWeightRegex();

    [GeneratedRegex(@":\s*-?\d+(?:\.\d+)?\s*$")]
    private static partial Regex TrailingWeightRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    public static string ToCoreTag(string tagText)
    {
        if (string.IsNullOrWhiteSpace(tagText)) return string.Empty;
        var s = tagText.Trim();

        var m = NumericWeightRegex().Match(s);
        if (m.Success) s = m.Groups[1].Value.Trim();

        // Braces and brackets are stripped from both ends, then matching outer parentheses are
        // peeled repeatedly, e.g. (Blue_Eyes:1.2) becomes Blue_Eyes:1.2, then loses its weight and
        // ends as blue eyes.
        s = s.Trim('{', '}', '[', ']', ' ', '\t');
        while (s.Length >= 2 && s[0] == '(' && s[^1] == ')')
            s = s[1..^1].Trim();

        s = TrailingWeightRegex().Replace(s, string.Empty);
        s = s.Replace('_', ' ');
        s = WhitespaceRegex().Replace(s, " ").Trim();

        return s.ToLowerInvariant();
    }

    [GeneratedRegex(@"^\s*(-?\d+(?:\.\d+)?)\s*::.*::\s*$", RegexOptions.Singleline)]
    private static partial Regex NumericWeightValueRegex();

    // WebUI: (tag:1.5) explicit weight — parentheses carry no emphasis themselves
    [GeneratedRegex(@":\s*(-?\d+(?:\.\d+)?)\s*\)?\s*$")]
    private static partial Regex SdWeightValueRegex();

    /// <summary>태그의 강조 배율. 태그 텍스트의 중괄호/숫자/가중치 표기에서 추출.</summary>
    public static double EmphasisWeight(string tagText)
    {
        if (string.IsNullOrWhiteSpace(tagText)) return 1.0;
        var s = tagText.Trim();

        // NAI numeric weight 1.34::tag::
        var nm = NumericWeightValueRegex().Match(s);
        // Parsing uses the invariant culture, so a dot is the decimal separator on any locale.
        if (nm.Success && double.TryParse(nm.Groups[1].Value, CultureInfo.InvariantCulture, out var nw))
            return nw;

        // WebUI (tag:1.5)
        var sm = SdWeightValueRegex().Match(s);
        // The closing parenthesis is optional in the pattern, so tag:1.5 without parentheses also
        // returns 1.5.
        if (sm.Success && double.TryParse(sm.Groups[1].Value, CultureInfo.InvariantCulture, out var sw))
            return sw;

        // Bare braces/brackets { } [ ]
        var braces = CountLeading(s, '{');
        var brackets = CountLeading(s, '[');
        // Only a leading run of one character counts, e.g. {{tag}} gives 1.05^2 = 1.1025 and [tag]
        // gives 0.95; in {[tag]} the bracket count is zero because s starts with a brace, giving
        // 1.05.
        return Math.Pow(1.05, braces) * Math.Pow(0.95, brackets);
    }

    private static int CountLeading(string s, char c)
    {
        int i = 0;
        while (i < s.Length && s[i] == c) i++;
        return i;
    }

    public static IEnumerable<string> SplitPrompt(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt)) yield break;
        // Each comma-separated piece is normalized, and pieces that normalize to nothing are
        // dropped.
        foreach (var raw in prompt.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var core = ToCoreTag(raw);
            if (core.Length > 0) yield return core;
        }
    }
}
