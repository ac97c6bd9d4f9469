/*
 * Covers the learning pieces that work on logged decisions: threshold tuning for automatic
 * sorting, the main-selection weight optimizer and the weights file store. Decisions and features
 * are built in memory; only the store touches disk.
 */
using NAI.Core.Characters;
using NAI.Core.Learning;

namespace NAI.Tests;

public class LearningTests
{
    /// <summary>
    /// A chosen "alice" counts as agreeing with the suggested "Alice", so names compare without
    /// regard to case.
    /// </summary>
    private static SortDecision Suggested(int i, double confidence, bool agreed) => new()
    {
        ImageHash = $"h{i}",
        FileName = $"{i}.png",
        SuggestedCharacter = "Alice",
        SuggestedConfidence = confidence,
        ChosenCharacter = agreed ? "alice" : "Bob",
    };

    [Fact]
    public void TunerPicksTheLoosestThresholdThatMeetsTheTarget()
    {
        // Five agree at 0.9 and five disagree at 0.5. One manual decision without a suggestion is
        // left out, which leaves 10 samples.
        var history = Enumerable.Range(0, 5).Select(i => Suggested(i, 0.9, true))
            .Concat(Enumerable.Range(5, 5).Select(i => Suggested(i, 0.5, false)))
            .Append(new SortDecision { ImageHash = "manual", FileName = "m.png", ChosenCharacter = "Carol" })
            .ToList();

        // A threshold of 0.9 keeps only the five agreements, giving precision 1.0 over half the
        // suggestions, so coverage is 0.5.
        var met = ThresholdTuner.Tune(history, 0.95);
        Assert.True(met.TargetMet);
        Assert.Equal(0.9, met.ConfidenceThreshold);
        Assert.Equal((1.0, 0.5, 10), (met.MeasuredPrecision, met.ExpectedCoverage, met.SampleCount));

        // With four agreements the target is reported as missed, no threshold is set and coverage
        // is 0.
        var missed = ThresholdTuner.Tune(history.Take(4).Concat(history.Skip(5)), 0.95);
        Assert.False(missed.TargetMet);
        Assert.Null(missed.ConfidenceThreshold);
        Assert.Equal(0, missed.ExpectedCoverage);
        Assert.Equal(9, missed.SampleCount);

        // Only the manual decision remains, so there are no samples and the result equals the
        // manual setting for the same target.
        var none = ThresholdTuner.Tune(history.Skip(10), 0.8);
        Assert.Equal(AutomationTuning.Manual(0.8), none);
        Assert.Equal(0, none.SampleCount);
    }

    private static CandidateFeatures Feature(string name, int order, double x, double emphasis, bool inBase)
        => new() { Name = name, BlockOrder = order, CenterX = x, CenterY = x, EmphasisMean = emphasis, TagCount = 5, InBaseCaption = inBase };

    // The defaults pick the central first character; the user chose the one in the base caption.
    private static MainSelectionExample Example() => new(
        [Feature("Center", 0, 0.5, 1.0, false), Feature("Side", 1, 0.0, 1.5, true)], "Side");

    [Fact]
    public void OptimizerNeedsEnoughMultiCharacterExamples()
    {
        // The single-candidate example is left out of the count of 4, and four multi-character
        // examples do not lead to new weights.
        var single = new MainSelectionExample([Feature("Only", 0, 0.5, 1, false)], "Only");
        var result = MainWeightOptimizer.Optimize([Example(), Example(), Example(), Example(), single]);

        Assert.False(result.Improved);
        Assert.Equal(4, result.ExampleCount);
        Assert.Equal(MainSelectionWeights.Default, result.Weights);
        Assert.Equal(0, result.BaselineAccuracy);
    }

    [Fact]
    public void OptimizerFindsWeightsThatAgreeWithTheUser()
    {
        var examples = Enumerable.Range(0, 5).Select(_ => Example()).ToList();

        var result = MainWeightOptimizer.Optimize(examples);

        Assert.True(result.Improved);
        Assert.Equal((0.0, 1.0, 5), (result.BaselineAccuracy, result.Accuracy, result.ExampleCount));
        // The fitted weights score Side, the base-caption candidate, above Center.
        var scores = MainScoring.Score(examples[0].Candidates, result.Weights);
        Assert.True(scores[1] > scores[0]);
    }

    [Fact]
    public void WeightsStoreLoadsSavedWeightsAndFallsBackToDefaults()
    {
        using var temp = new TempFolder();
        var store = new MainWeightsStore(Path.Combine(temp.Path, "sub", "weights.json"));
        // A missing file in a folder that does not exist yet loads the defaults, and Save then
        // creates both.
        Assert.Equal(MainSelectionWeights.Default, store.Load());

        var weights = new MainSelectionWeights { Centrality = 0.5, Order = 0.5, Emphasis = 0, TagCount = 0, InBaseCaption = 0, UserPriority = 0 };
        store.Save(weights);
        Assert.Equal(weights, new MainWeightsStore(store.Path).Load());

        // A corrupt file falls back to the defaults.
        File.WriteAllText(store.Path, "{ broken");
        Assert.Equal(MainSelectionWeights.Default, store.Load());
    }
}
