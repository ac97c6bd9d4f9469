namespace NAI.Core.Characters;

/// <summary>One ranked hit from a fingerprint lookup.</summary>
public sealed record CharacterMatch(CharacterSignature Character, double Score);

/// <summary>
/// An in-memory fingerprint: every character indexed by the tags that identify it, plus the
/// inverse-document-frequency weights used to rank hits.
///
/// IDF matters here: an artist tag appearing on hundreds of characters has to weigh almost
/// nothing, while a handful of shared costume tags should dominate. Ranking on raw overlap
/// instead tends to pick whichever popular character happens to share generic tags.
/// </summary>
public sealed class CharacterDictionary
{
    private readonly IReadOnlyList<CharacterSignature> _characters;
    private readonly Dictionary<string, double> _idf;

    /// <summary>
    /// The list is kept as given, and the IDF table is built only here. Changes made to the list
    /// afterwards are not reflected in the weights.
    /// </summary>
    public CharacterDictionary(IReadOnlyList<CharacterSignature> characters)
    {
        _characters = characters;

        // Document frequency: how many characters carry each tag. Computed once at load
        // rather than per query.
        var df = new Dictionary<string, int>();
        // A tag listed twice on one character counts twice toward its document frequency.
        foreach (var character in characters)
            foreach (var tag in character.Tags)
                df[tag] = df.GetValueOrDefault(tag) + 1;

        int n = Math.Max(1, characters.Count);
        // The weight is ln(n / (1 + df)) + 1. For n = 100 and df = 9 this gives ln(10) + 1 ≈ 3.30.
        // A tag on all 100 characters gives ln(100/101) + 1 ≈ 0.99. Because df ≤ n, every weight
        // stays above 1 − ln 2 ≈ 0.31 and so remains positive.
        _idf = df.ToDictionary(kv => kv.Key, kv => Math.Log((double)n / (1 + kv.Value)) + 1);
    }

    public int Count => _characters.Count;

    public IReadOnlyList<CharacterSignature> Characters => _characters;

    /// <summary>
    /// Builds the known-character-tag dictionary: coreTag → owning character name, keeping
    /// only character-shaped tags owned by EXACTLY one character. A tag like
    /// <c>souryuu_asuka_langley_(nerv)</c> is unambiguous; one shared by several characters
    /// stays out of the dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> BuildKnownCharacterTags()
    {
        // Count owners per tag while remembering the first owner; then keep unique owners.
        var owner = new Dictionary<string, string>(StringComparer.Ordinal);
        var count = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var character in _characters)
        foreach (var tag in character.Tags)
        {
            if (!LooksLikeCharacterTag(tag)) continue;
            // Only the first owner is remembered, and the count decides uniqueness. A tag repeated
            // within a single character's Tags therefore reaches a count of 2 and is dropped.
            if (count.TryGetValue(tag, out int c))
                count[tag] = c + 1;
            else
            {
                count[tag] = 1;
                owner[tag] = character.Name;
            }
        }

        // Ordinal comparison means tags that differ only in case are kept apart.
        return owner
            .Where(kv => count[kv.Key] == 1)
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
    }

    // Character tags carry a parenthesised series suffix — souryuu_asuka_langley_(nerv) —
    // which costume/general tags don't.
    private static bool LooksLikeCharacterTag(string coreTag) =>
        coreTag.Contains('(') && coreTag.Contains(')');

    /// <summary>
    /// The fallback weight, ln(n) + 1, exceeds every known tag's weight, since a known tag's weight
    /// is at most ln(n/2) + 1. Unseen prompt tags therefore weigh most.
    /// </summary>
    private double Idf(string tag) => _idf.GetValueOrDefault(tag, DefaultIdf);

    // Unseen tags are treated as maximally rare.
    private double DefaultIdf => Math.Log(Math.Max(1, _characters.Count)) + 1;

    /// <summary>
    /// Ranks every character that shares at least one tag with <paramref name="promptTags"/>,
    /// best first. Score is a cosine similarity between the IDF-weighted prompt vector and
    /// each character vector.
    /// </summary>
    public IReadOnlyList<CharacterMatch> Rank(
        IReadOnlySet<string> promptTags,
        int top = 5)
    {
        if (promptTags.Count == 0 || _characters.Count == 0)
            return Array.Empty<CharacterMatch>();

        // Computed once, not per character: the prompt norm is the same for every candidate.
        double promptMagnitude = Math.Sqrt(promptTags.Sum(t => Sq(Idf(t))));
        if (promptMagnitude == 0)
            return Array.Empty<CharacterMatch>();

        var results = new List<CharacterMatch>(_characters.Count);

        foreach (var character in _characters)
        {
            double dot = 0, characterSq = 0;
            foreach (string tag in character.Tags)
            {
                double w = Idf(tag);
                characterSq += Sq(w);
                // A shared tag carries the same weight w in both vectors, so its contribution to
                // the dot product is w².
                if (promptTags.Contains(tag))
                    dot += Sq(w);
            }

            // A character with no tags would make the denominator zero, so it is skipped.
            if (characterSq == 0) continue;

            // The score lies in (0, 1]. It reaches 1 only when the prompt's tags and the
            // character's tags are the same set.
            double score = dot / (promptMagnitude * Math.Sqrt(characterSq));
            if (score > 0)
                results.Add(new CharacterMatch(character, score));
        }

        return results
            .OrderByDescending(r => r.Score)
            .ThenByDescending(r => r.Character.IsStandard)
            .Take(top)
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Best fingerprint match for a prompt, or null when nothing clears
    /// <paramref name="minScore"/>.
    ///
    /// The threshold keeps the unmatched path reachable, so truly novel images are not
    /// silently coerced into the nearest known character.
    /// </summary>
    public CharacterMatch? BestMatch(
        IReadOnlySet<string> promptTags,
        double minScore = 0.30)
    {
        var ranked = Rank(promptTags, top: 1);
        // minScore is inclusive. A score exactly at the floor is returned.
        return ranked.Count > 0 && ranked[0].Score >= minScore
            ? ranked[0]
            : null;
    }

    private static double Sq(double x) => x * x;
}
