namespace NAI.Core.Characters;

/// <summary>
/// A character: one Danbooru character ID, with its aggregated signature tags.
/// </summary>
public sealed record CharacterSignature
{
    /// <summary>Tag ID of the character.</summary>
    public required long Id { get; init; }

    /// <summary>NAI display name, the cs_name trimmed off the "character:" prefix (name with spaces and disambiguation markers).</summary>
    public required string Name { get; init; }

    /// <summary>
    /// The origin work, the cs_name trimmed off the "copyright:" prefix. null when there is no copyright acting as a counterpart, or when it is ambiguous.
    /// </summary>
    public string? Work { get; init; }

    /// <summary>
    /// True when this is a standard character.
    /// </summary>
    public bool IsStandard { get; init; }

    /// <summary>
    /// When CharacterIdentifier accepts a dictionary match, this whole record is attached to the
    /// candidate as Signature, and its Name becomes the candidate's name. The default selection
    /// weights below sum to 1.0 (0.35 + 0.2 + 0.15 + 0.1 + 0.1 + 0.1).
    /// </summary>
    public required IReadOnlySet<string> Tags { get; init; }
}

/// <summary>
/// Weights for the main-character selection score: small human-understandable parameters rather than a model.
/// </summary>
public sealed record MainSelectionWeights
{
    /// <summary>Weight on centrality.</summary>
    public double Centrality { get; init; } = 0.35;

    /// <summary>Weight on the block's order.</summary>
    public double Order { get; init; } = 0.2;

    /// <summary>Weight on the mean block emphasis.</summary>
    public double Emphasis { get; init; } = 0.15;

    /// <summary>Weight on the block's tag count.</summary>
    public double TagCount { get; init; } = 0.1;

    /// <summary>Weight on whether the block shares tags with base_caption.</summary>
    public double InBaseCaption { get; init; } = 0.1;

    /// <summary>Weight on the user's priority for the character.</summary>
    public double UserPriority { get; init; } = 0.1;

    /// <summary>Defaults.</summary>
    public static MainSelectionWeights Default { get; } = new();
}
