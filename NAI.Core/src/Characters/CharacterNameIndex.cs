using System.Globalization;
using System.Linq;

namespace NAI.Core.Characters;

/// <summary>A name that the catalog can offer in the UI.</summary>
/// <param name="Name">NAI's display string (the cs_name value of the Danbooru tag).</param>
/// <param name="Work">The origin work (the cs_name value of the series copyright tag). null when no counterpart is on record.</param>
/// <param name="Source">Where the name was seen; where names collide, the curated list (TagManager) takes priority.</param>
public sealed record CharacterNameEntry(string Name, string? Work, CharacterNameSource Source = CharacterNameSource.TagManager)
{
    public bool IsLearned => Source is CharacterNameSource.Learned;
}

/// <summary>Origin of character names.</summary>
public enum CharacterNameSource
{
    /// <summary>
    /// Member order matters here. The constructor keeps the first entry per name after sorting by
    /// Source, and Search buckets by (int)Source. TagManager must stay first to keep its priority.
    /// </summary>
    TagManager,
    Learned,
}

/// <summary>A queryable name list for autocomplete.</summary>
public sealed class CharacterNameIndex
{
    // Japanese collation, so that hiragana/katakana and full/half-width variants match either form.
    private static readonly CompareInfo Compare = CompareInfo.GetCompareInfo("ja-JP");

    private const CompareOptions MatchOptions = CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;

    private readonly IReadOnlyList<CharacterNameEntry> _entries;

    public CharacterNameIndex(IEnumerable<CharacterNameEntry> entries)
    {
        // Duplicates are detected by trimmed name, ignoring case only. Names that differ just in
        // width or kana type stay separate, even though Search treats them as equal.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nameOrder = StringComparer.Create(CultureInfo.GetCultureInfo("ja-JP"), ignoreCase: true); // culture-aware name order
        // Sorting by Source before dedup (OrderBy is stable) makes a curated entry win over a
        // learned one with the same name. The final sort then orders by source and culture-aware
        // name.
        _entries = [.. entries.Where(e => !string.IsNullOrWhiteSpace(e.Name)).Select(e => e with { Name = e.Name.Trim() }).OrderBy(e => e.Source).Where(e => seen.Add(e.Name)).OrderBy(e => e.Source).ThenBy(e => e.Name, nameOrder)];
    }

    /// <summary>A name-only catalog derived from the current user's folder decisions.</summary>
    public static IReadOnlyList<CharacterNameEntry> FromDecisions(IEnumerable<Learning.SortDecision> decisions)
    {
        // Resolve Work per name from the user's own decisions; a later non-empty work overrides an earlier one.
        var works = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        foreach (var d in decisions)
        {
            var name = d.ChosenCharacter?.Trim();
            // Blank names and the "Unknown" placeholder, in any case, never become suggestions.
            if (string.IsNullOrEmpty(name) || string.Equals(name, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // works doubles as the seen-set. Every name gets a works entry below in the same pass,
            // so each name is listed once, in first-seen order.
            if (!works.ContainsKey(name))
            {
                names.Add(name);
            }
            // The first sighting always writes, storing null for a blank work. Later sightings
            // only overwrite with a non-blank work. For example, works "X", blank, "Y" for one
            // name end as "Y".
            if (!string.IsNullOrWhiteSpace(d.ChosenWork) || !works.ContainsKey(name))
            {
                works[name] = string.IsNullOrWhiteSpace(d.ChosenWork) ? null : d.ChosenWork!.Trim();
            }
        }

        return [.. names.Select(n => new CharacterNameEntry(n, works[n], CharacterNameSource.Learned))];
    }

    public static CharacterNameIndex Empty { get; } = new([]);

    /// <summary>Counts only after deduplication, so the display and the actually returned count stay in sync.</summary>
    public int Count => _entries.Count;

    /// <summary>
    /// Substring match ignoring case, width and kana type. Empty or whitespace query returns the first entries in catalog order.
    /// Order: by source (TagManager first then Learned), then Name prefix &gt; Name substring &gt; Work substring.
    /// </summary>
    public IReadOnlyList<CharacterNameEntry> Search(string query, int max = 50)
    {
        if (max <= 0 || _entries.Count == 0)
        {
            return [];
        }
        var q = query?.Trim();
        if (string.IsNullOrEmpty(q))
        {
            return [.. _entries.Take(max)];
        }
        // There are three ranks per source, and the bucket index is source * 3 + rank. A Learned
        // (1) name-substring hit (1) goes to bucket 4. This relies on the enum values being 0, 1,
        // ... without gaps.
        var buckets = Enum.GetValues<CharacterNameSource>().Length;
        var ranked = Enumerable.Range(0, buckets * 3).Select(_ => new List<CharacterNameEntry>()).ToArray();
        foreach (var entry in _entries)
        {
            // Prefix is tested before substring, so each entry lands once, in its best rank.
            var rank =
                Compare.IsPrefix(entry.Name, q, MatchOptions) ? 0 :
                Compare.IndexOf(entry.Name, q, MatchOptions) >= 0 ? 1 :
                entry.Work is not null && Compare.IndexOf(entry.Work, q, MatchOptions) >= 0 ? 2 : -1;
            if (rank >= 0)
            {
                ranked[(int)entry.Source * 3 + rank].Add(entry);
            }
        }
        // Buckets are read in index order and keep constructor order inside each, so names stay
        // sorted within a rank.
        return [.. ranked.SelectMany(b => b).Take(max)];
    }
}
