namespace NAI.Core.Learning;

/// <summary>
/// One evaluated point on the precision–coverage curve of the caption gate.
/// </summary>
public sealed record ConfidenceThresholdResult(
    double Threshold,
    int Accepted,
    int CorrectAccepted,
    int Total,
    double Precision,
    double Coverage);
