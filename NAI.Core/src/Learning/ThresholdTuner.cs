using NAI.Core;

namespace NAI.Core.Learning;

/// <summary>
/// One point on the confidence-calibration curve: if sorting only applies folders whose confidence
/// is at least <see cref="Threshold"/>, what precision and what coverage do we get?
/// </summary>
public sealed class ConfidenceThresholdResult
{
    public ConfidenceThresholdResult(
        double threshold, int accepted, int correct, int total, double precision, double coverage)
    {
        Threshold = threshold;
        Accepted = accepted;
        Correct = correct;
        Total = total;
        Precision = precision;
        Coverage = coverage;
    }

    /// <summary>The confidence floor being evaluated.</summary>
    public double Threshold { get; }

    /// <summary>Decisions whose suggested confidence is at or above the threshold.</summary>
    public int Accepted { get; }

    /// <summary>How many of those were agreements (model right).</summary>
    public int Correct { get; }

    /// <summary>Total sortable decisions in the window.</summary>
    public int Total { get; }

    /// <summary>Fraction of accepted decisions that were correct. 0 when nothing is accepted.</summary>
    public double Precision { get; }

    /// <summary>Fraction of all decisions that would be auto-applied.</summary>
    public double Coverage { get; }
}

/// <summary>
/// Derives an automation confidence threshold from recorded sort history instead of a hand-picked
/// 0.8. Sweeps candidate thresholds, builds a precision/coverage curve, and chooses the loosest
/// (most coverage) threshold that still meets the target precision — so the harder acceptance bar
/// can be met with as many auto-classifications as possible.
/// </summary>
public static class ThresholdTuner
{
    /// <summary>
    /// Builds the precision/coverage curve over the distinct confidence values seen. Only decisions
    /// that carry a model prediction (<see cref="SortDecision.SuggestedCharacter"/> non-null) are
    /// considered — there's nothing to threshold on otherwise.
    /// </summary>
    public static IReadOnlyList<ConfidenceThresholdResult> Curve(IEnumerable<SortDecision> decisions)
    {
        // Decisions without a suggested character are dropped before counting, so they are
        // excluded from Total and from every coverage figure.
        var points = decisions
            .Where(d => d.SuggestedCharacter != null)
            .Select(d => (Confidence: d.SuggestedConfidence, d.IsAgreement))
            .ToList();

        int total = points.Count;
        if (total == 0)
            return Array.Empty<ConfidenceThresholdResult>();

        // Candidate thresholds: every distinct confidence seen, plus 0 (accept everything) so
        // coverage is always measurable.
        var candidates = points.Select(p => p.Confidence).Distinct().OrderBy(x => x).ToList();
        // A 0 floor is added only when every seen confidence is above it, which keeps the
        // candidates sorted and free of duplicates.
        if (candidates.Count == 0 || candidates[0] > 0)
            candidates.Insert(0, 0);

        var curve = new List<ConfidenceThresholdResult>(candidates.Count);
        foreach (double threshold in candidates)
        {
            int accepted = 0, correct = 0;
            foreach (var p in points)
            {
                // A point exactly at the threshold is accepted. Take confidences 0.6, 0.8, 0.8 and
                // 0.9, where the second is a disagreement. Threshold 0.8 then accepts 3 points, 2
                // of them correct: precision 0.667, coverage 0.75.
                if (p.Confidence < threshold) continue;
                accepted++;
                if (p.IsAgreement) correct++;
            }
            // A threshold that accepts nothing reports precision 0, so it can never pass a
            // positive target.
            double precision = accepted == 0 ? 0 : (double)correct / accepted;
            double coverage = (double)accepted / total;
            curve.Add(new ConfidenceThresholdResult(threshold, accepted, correct, total, precision, coverage));
        }
        return curve;
    }

    /// <summary>
    /// Picks the confidence threshold automation should use, or reports that none is trustworthy yet.
    /// </summary>
    /// <param name="targetPrecision">
    /// Precision to aim for (default 0.95). If no historical threshold achieves it, automation is
    /// reported as not ready and stays manually reviewed.
    /// </param>
    /// <param name="minAccepted">
    /// Minimum confidence samples evaluated at a candidate threshold — guards against tuning on a
    /// tiny sample (a 1-of-1 accept is 100% precision but meaningless). This is a confidence-sample
    /// floor, not a completed-folder session count.
    /// </param>
    public static AutomationTuning Tune(
        IEnumerable<SortDecision> decisions,
        double targetPrecision = 0.95,
        int minAccepted = 5)
    {
        var curve = Curve(decisions);
        if (curve.Count == 0)
            return AutomationTuning.Manual(targetPrecision);

        // Every row carries the same Total, so the first row gives the sample size.
        int total = curve[0].Total;

        // Among thresholds that meet the precision bar AND have enough samples, pick the highest
        // coverage; break ties on precision.
        var meeting = curve
            .Where(p => p.Accepted >= minAccepted && p.Precision >= targetPrecision)
            .ToList();

        if (meeting.Count > 0)
        {
            // Coverage never rises as the threshold rises. The highest-coverage row is therefore
            // the lowest qualifying threshold.
            ConfidenceThresholdResult best = meeting
                .OrderByDescending(p => p.Coverage)
                .ThenByDescending(p => p.Precision)
                .First();
            return new AutomationTuning
            {
                TargetMet = true,
                ConfidenceThreshold = best.Threshold,
                MeasuredPrecision = best.Precision,
                ExpectedCoverage = best.Coverage,
                SampleCount = total,
                TargetPrecision = targetPrecision,
            };
        }

        // Nothing is trustworthy yet: report the best precision seen (for the UI) as not ready.
        ConfidenceThresholdResult bestAvailable = curve
            .Where(p => p.Accepted >= minAccepted)
            .DefaultIfEmpty(curve[^1])
            .OrderByDescending(p => p.Precision)
            .First();

        // Coverage is reported as 0 because, without a threshold, nothing is auto-applied.
        return new AutomationTuning
        {
            TargetMet = false,
            ConfidenceThreshold = null,
            MeasuredPrecision = bestAvailable.Precision,
            ExpectedCoverage = 0,
            SampleCount = total,
            TargetPrecision = targetPrecision,
        };
    }
}
