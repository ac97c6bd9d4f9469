namespace NAI.Core.Sorting;

/// <summary>
/// One completed sort operation: input path, output path, collision flag.
/// </summary>
public sealed record SortAction
{
    /// <summary>
    /// Both are required, so every action names its input and output paths.
    /// </summary>
    public required string Source { get; init; }
    public required string Target { get; init; }
    public bool WasCollision { get; init; }

    /// <summary>
    /// Whether the operation was skipped.
    /// </summary>
    public bool IsSkipped { get; init; }
    public SortOutcome Outcome { get; init; }
    public string? Error { get; init; }
}
