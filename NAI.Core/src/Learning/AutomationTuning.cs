namespace NAI.Core.Learning;

/// <summary>
/// The automation gate chosen by <see cref="ThresholdTuner.Tune"/>: the confidence threshold above
/// which images are sorted automatically, or none when the target precision is not met yet.
/// </summary>
public sealed record AutomationTuning
{
    /// <summary>True when a threshold meets the target precision.</summary>
    public bool TargetMet { get; init; }

    /// <summary>The confidence floor for automatic sorting; null while every image is reviewed.</summary>
    public double? ConfidenceThreshold { get; init; }

    /// <summary>Precision measured on the history at the chosen (or best available) threshold.</summary>
    public double MeasuredPrecision { get; init; }

    /// <summary>Fraction of decisions that the threshold would sort automatically.</summary>
    public double ExpectedCoverage { get; init; }

    /// <summary>Decisions with a suggestion that the tuning was measured on; 0 when never tuned.</summary>
    public int SampleCount { get; init; }

    public double TargetPrecision { get; init; }

    /// <summary>No history yet: no threshold, so every image is reviewed by hand.</summary>
    public static AutomationTuning Manual(double targetPrecision) => new() { TargetPrecision = targetPrecision };
}
