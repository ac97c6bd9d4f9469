using NAI.Core;

namespace NAI.Core.Characters;

/// <summary>
/// A single proposal of which character an image is of, with enough context to act on it or show
/// the user why.
///
/// This is purely a proposal; nothing here touches a file, so the identification logic can be
/// benchmarked and tuned on its own.
/// </summary>
public sealed record CharacterCandidate
{
    /// <summary>Proposed character name, shaped for this app's filesystem (<c>emi_(blue_archive)</c>).</summary>
    public required string Name { get; init; }

    /// <summary>0..1. Heuristic score — NOT calibrated probability.</summary>
    public double Confidence { get; init; }

    /// <summary>
    /// Only None makes IsUnknown true. When an initializer omits Method, it defaults to None, the
    /// zero value.
    /// </summary>
    public IdentificationMethod Method { get; init; }

    /// <summary>The library entry this proposal refers to, or <c>null</c> when there is none.</summary>
    public CharacterSignature? Signature { get; init; }

    /// <summary>Position in base-caption order (block number). -1 when unknown. Primary drawing order.</summary>
    public int BlockOrder { get; init; } = -1;

    /// <summary>Normalized block/tag centroid X in 0..1.</summary>
    public double? CenterX { get; init; }

    /// <summary>Normalized block/tag centroid Y in 0..1.</summary>
    public double? CenterY { get; init; }

    /// <summary>Mean emphasis weight of this character's own tags.</summary>
    public double EmphasisMean { get; init; } = 1.0;

    /// <summary>Total tag count of the source block — the size of the crowd this proposal came from.</summary>
    public int TagCount { get; init; }

    /// <summary>True when the block lived in baseCaption rather than base_tag_groups_positive.</summary>
    public bool InBaseCaption { get; init; }

    /// <summary>Core tags on the source block, in order.</summary>
    public IReadOnlyList<string> BlockTags { get; init; } = Array.Empty<string>();

    /// <summary>True when we have nothing to propose; caller should flag for review.</summary>
    public bool IsUnknown => Method == IdentificationMethod.None;
}
