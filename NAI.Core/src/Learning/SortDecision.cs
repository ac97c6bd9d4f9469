namespace NAI.Core.Learning;

using NAI.Core.Characters;

/// <summary>
/// One completed sort as labeled training evidence. Written only when a
/// decision was actually made (Enter), never for seek/back/quit/skip, so an
/// abandoned browse cannot poison the learner.
/// </summary>
public sealed record SortDecision
{
    /// <summary>Primary key — hash of the image.</summary>
    public required string ImageHash { get; init; }

    /// <summary>Original file name, for human-readable dataset audits.</summary>
    public required string FileName { get; init; }

    /// <summary>Booru tags of the post at decision time.</summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>Heuristic suggestion shown to the user, or null when the
    /// model/a manual caption supplied the tag. Independent of
    /// <see cref="SuggestedConfident"/> so the caption gate is measurable.</summary>
    public string? SuggestedCharacter { get; init; }

    /// <summary>Confidence (0..1) of the suggestion; 0 when none.</summary>
    public double SuggestedConfidence { get; init; }

    /// <summary>True when the suggestion cleared the display gate and was
    /// pre-shown as tag/antitag.</summary>
    public bool SuggestedConfident { get; init; }

    /// <summary>Character the user confirmed (tag), or the name that was
    /// filtered out on an antitag.</summary>
    public required string ChosenCharacter { get; init; }

    /// <summary>Chosen work (empty for antitag, which names no tag).</summary>
    public string? ChosenWork { get; init; }

    /// <summary>True when the main was picked among multiple candidates.</summary>
    public bool MainAmongMulti { get; init; }

    /// <summary>Multi-tag main candidates with per-feature scores. Empty when
    /// no feature-scored ranking was performed (single person, exemplar
    /// heuristic, manual caption).</summary>
    public IReadOnlyList<CandidateFeatures> MainCandidates { get; init; } = Array.Empty<CandidateFeatures>();

    /// <summary>When the decision was made.</summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;

    /// <summary>True when the user confirmed the heuristic suggestion.</summary>
    public bool IsAgreement =>
        SuggestedCharacter is not null
        && string.Equals(SuggestedCharacter, ChosenCharacter, StringComparison.OrdinalIgnoreCase);
}
