namespace NAI.Core.Sorting;

/// <summary>
/// A sorting request, already resolved to a file path and a flat token dictionary.
/// </summary>
public sealed record SortRequest(
    string SourcePath,
    IReadOnlyDictionary<string, string> Tokens);
