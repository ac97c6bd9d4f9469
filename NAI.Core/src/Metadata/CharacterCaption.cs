namespace NAI.Core.Metadata;

/// <summary>
/// A V4 per-character caption. Both coordinates are normalized 0..1, or <c>null</c>
/// when no position is known.
/// </summary>
public sealed record CharacterCaption(
    string Caption,
    double? CenterX,
    double? CenterY);
