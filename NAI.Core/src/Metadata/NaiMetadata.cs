namespace NAI.Core.Metadata;

/// <summary>
/// An unified representation of NAI generation parameters.
/// </summary>
public sealed record NaiMetadata
{
    public bool IsNovelAi { get; init; }

    /// <summary>XMP-pdf:Source text (V3/V4/V4.5/Furry); the source of {Model}.</summary>
    public string? Source { get; init; }

    public string? Prompt { get; init; }
    public string? BaseCaption { get; init; }
    public string? NegativePrompt { get; init; }
    /// <summary>
    /// Null when absent; SortTokenBuilder then stores null as {Seed}.
    /// </summary>
    public long? Seed { get; init; }
    public int? Steps { get; init; }
    public string? Sampler { get; init; }
    public double? Scale { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    /// <summary>
    /// Defaults to an empty list, so images without character captions need no null check.
    /// </summary>
    public IReadOnlyList<CharacterCaption> CharacterCaptions { get; init; } = [];
    public MetadataSource ExtractedFrom { get; init; }
}
