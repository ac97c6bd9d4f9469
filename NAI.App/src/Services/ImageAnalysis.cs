using NAI.Core.Characters;
using NAI.Core.Metadata;

namespace NAI.App.Services;

/// <summary>One image's analysis: its metadata, one candidate per character caption, and the main pick.</summary>
public sealed record ImageAnalysis(
    NaiMetadata Metadata,
    IReadOnlyList<CharacterCandidate> Candidates,
    MainSelection? Main);
