/*
 * Builds a relative path from a template with {name} placeholders and cleans each segment so it is
 * usable as a file or folder name.
 */
using System.Text.RegularExpressions;

namespace NAI.Core.Sorting;

public static partial class PathTemplateEngine
{
    private const int MaxSegmentLength = 120;

    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex TokenRegex();

    /// <summary>템플릿 {토큰}을 치환하고 세그먼트를 정규화한다.</summary>
    public static string BuildRelative(string template, IReadOnlyDictionary<string, string> tokens)
    {
        // Missing or null tokens become empty, and the empty segments this leaves are dropped,
        // e.g. {a}/{b} with no a yields just b.
        var replaced = TokenRegex().Replace(template, m =>
            tokens.TryGetValue(m.Groups[1].Value, out var v) ? v ?? string.Empty : string.Empty);

        var segments = replaced
            .Split(['/', '\\'])
            .Select(Sanitize)
            .Where(s => s.Length > 0);

        return Path.Combine(segments.ToArray());
    }

    public static string Sanitize(string segment)
    {
        if (string.IsNullOrWhiteSpace(segment)) return string.Empty;
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(segment.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        // A segment made only of dots, such as .., trims to empty and is dropped.
        cleaned = cleaned.TrimEnd('.', ' ');
        if (cleaned.Length > MaxSegmentLength) cleaned = cleaned[..MaxSegmentLength].TrimEnd('.', ' ');
        return cleaned;
    }
}
