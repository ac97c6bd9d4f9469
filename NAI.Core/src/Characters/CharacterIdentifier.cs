using System.Linq;
using NAI.Core.Metadata;
using NAI.Core.Text;

namespace NAI.Core.Characters;

/// <summary>
/// Character identification: maps each character block to a character name.
/// Strictly I/O-free, deterministic, and stateless (the dictionary is injected).
///
/// Blocks come from the prompt's char_captions (NAI convention), or — when
/// absent — from a synthetic single block over the whole prompt. Per block,
/// identification tries, in order: (1) known-character tags, (2) relaxed
/// dictionary match with confidence = match score, (3) Unknown.
/// </summary>
public sealed class CharacterIdentifier
{
    private readonly CharacterDictionary _dictionary;
    private readonly IReadOnlyDictionary<string, string>? _knownTags;
    private readonly double _minDictScore;

    // A tag the user explicitly designated marks the character, so it is high confidence.
    private const double KnownTagConfidence = 0.95;

    /// <param name="dictionary">A prebuilt dictionary (see <see cref="CharacterDictionary.BestMatch"/> for the relaxed criteria).</param>
    /// <param name="knownCharacterTags">Tag name → character name for known characters.</param>
    /// <param name="minDictScore">Relaxed-match score below which we return Unknown rather than guess.</param>
    public CharacterIdentifier(
        CharacterDictionary dictionary,
        IReadOnlyDictionary<string, string>? knownCharacterTags = null,
        double minDictScore = 0.3)
    {
        _dictionary = dictionary;
        _knownTags = knownCharacterTags;
        _minDictScore = minDictScore;
    }

    /// <summary>
    /// Returns one candidate per block, in block order. The result is never empty, because
    /// BuildBlocks always yields at least one block.
    /// </summary>
    public IReadOnlyList<CharacterCandidate> Identify(NaiMetadata meta)
    {
        var basePromptTags = TagNormalizer.SplitPrompt(meta.BaseCaption ?? meta.Prompt).ToHashSet(StringComparer.Ordinal);
        var blocks = BuildBlocks(meta);
        // With only one block (the synthetic whole-prompt block or a lone char_caption),
        // InBaseCaption is always false, so such a block never earns the base-caption signal.
        var single = blocks.Count == 1;

        var candidates = new List<CharacterCandidate>(blocks.Count);
        foreach (var block in blocks)
        {
            candidates.Add(IdentifyBlock(block, basePromptTags, single));
        }
        return candidates;
    }

    /// <summary>One block = one candidate. Uses char_captions centers when present, falling back to prompt order (0, 1, ...).</summary>
    private static List<Block> BuildBlocks(NaiMetadata meta)
        => meta.CharacterCaptions.Count > 0
            ? meta.CharacterCaptions
                .Select((c, i) => new Block(i, c.Caption, c.CenterX, c.CenterY))
                .ToList()
            : [new Block(0, meta.Prompt ?? string.Empty, null, null)];

    private CharacterCandidate IdentifyBlock(Block block, IReadOnlySet<string> baseTags, bool single)
    {
        var blockTags = TagNormalizer.SplitPrompt(block.RawText).ToHashSet(StringComparer.Ordinal);

        var candidate = new CharacterCandidate
        {
            Name = "Unknown",
            BlockOrder = block.Order,
            CenterX = block.Cx,
            CenterY = block.Cy,
            EmphasisMean = MeanEmphasis(block.RawText),
            TagCount = blockTags.Count,
            InBaseCaption = !single && blockTags.Overlaps(baseTags),
            BlockTags = [.. blockTags],
        };

        // (1) Known-character tag: the user explicitly designated this character — most confident signal.
        if (_knownTags is not null)
        {
            // The first known tag found decides the name, and the dictionary is then not
            // consulted.
            foreach (var tag in blockTags)
            {
                if (_knownTags.TryGetValue(tag, out var name))
                {
                    // The with expression keeps the block-derived fields set above (order,
                    // centers, emphasis, tag count, tags).
                    return candidate with { Name = name, Confidence = KnownTagConfidence, Method = IdentificationMethod.KnownTag };
                }
            }
        }

        // (2) Relaxed dictionary match, accepted at or above the score threshold.
        if (_dictionary.BestMatch(blockTags, _minDictScore) is { } match)
        {
            // Only a dictionary match sets Signature. The match score becomes the confidence.
            return candidate with
            {
                Name = match.Character.Name,
                Confidence = match.Score,
                Method = IdentificationMethod.Dictionary,
                Signature = match.Character,
            };
        }

        // (3) Unknown
        return candidate;
    }

    /// <summary>Mean emphasis weight over every non-blank tag in the block's raw text.</summary>
    private static double MeanEmphasis(string rawBlock)
    {
        // This works on the raw comma-separated entries because EmphasisWeight is given each raw
        // entry. Entries whose core tag is empty do not count.
        var weights = rawBlock
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(t => TagNormalizer.ToCoreTag(t).Length > 0)
            .Select(TagNormalizer.EmphasisWeight)
            .ToList();
        // A block with no usable tags gets the neutral weight 1.0, since Average throws on an
        // empty list. Otherwise, weights 1.2 and 1.0, for example, give 1.1.
        return weights.Count == 0 ? 1.0 : weights.Average();
    }

    /// <summary>
    /// Cx and Cy are null for the synthetic whole-prompt block.
    /// </summary>
    private sealed record Block(int Order, string RawText, double? Cx, double? Cy);
}
