namespace NAI.Core.Sorting;

/// <summary>
/// Character/copyright values confirmed for a sort target.
/// </summary>
public sealed record ConfirmedCharacter(string Name, string? Work = null);
