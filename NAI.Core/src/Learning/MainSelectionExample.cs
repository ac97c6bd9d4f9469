using NAI.Core.Characters;

namespace NAI.Core.Learning;

/// <summary>
/// One labeled main-selection decision for <see cref="MainWeightOptimizer"/>: the scored candidates
/// and the name the user chose among them.
/// </summary>
public sealed record MainSelectionExample(IReadOnlyList<CandidateFeatures> Candidates, string ChosenName);
