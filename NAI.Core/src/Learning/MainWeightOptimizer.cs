using System.Text.Json;
using NAI.Core.Characters;

namespace NAI.Core.Learning;

/// <summary>Result of fitting main-selection weights to labeled decisions.</summary>
public sealed record WeightOptimizationResult(
    MainSelectionWeights Weights,
    double Accuracy,
    double BaselineAccuracy,
    int ExampleCount,
    bool Improved);

/// <summary>
/// Fits the feature weights of the heuristic main-tagger detector so its
/// top-pick agrees with labeled decisions ("this candidate was the chosen
/// main") more often.
/// </summary>
/// <remarks>
/// <para>
/// Features are the multi-tag signals (centrality/order/emphasis/frequency/
/// baseline/pinned) normalised to sum to 1 and used as a convex combination,
/// so learned weights are directly comparable to the built-in defaults.
/// </para>
/// <para>
/// A decision is only usable when it recorded ≥ 2 scored candidates; the
/// exemplar heuristics (seasonal/gender/best-tag) do not expose a comparable
/// score and therefore contribute no weight learning — that boundary is
/// deliberate and honest.
/// </para>
/// <para>
/// Optimisation uses deterministic seeded random search (objective: accuracy,
/// tie-break: mean top-vs-runner-up margin) seeded with the current weights,
/// then local refinement. This converges on a noisy, small-sample landscape
/// where gradients are unreliable, and is fully reproducible.
/// </para>
/// </remarks>
public static class MainWeightOptimizer
{
    /// <param name="examples">Labeled decisions (≥2 candidates each).</param>
    /// <param name="baseline">Weights to start from (defaults to built-ins).</param>
    /// <param name="minExamples">Below this, no optimisation runs.</param>
    /// <param name="randomIterations">Seeded random-search trials.</param>
    /// <param name="seed">RNG seed (reproducibility).</param>
    public static WeightOptimizationResult Optimize(
        IReadOnlyList<MainSelectionExample> examples,
        MainSelectionWeights? baseline = null,
        int minExamples = 5,
        int randomIterations = 4000,
        int seed = 12345)
    {
        baseline ??= MainSelectionWeights.Default;

        // A decision with fewer than two candidates has no ranking to learn from.
        var usable = examples.Where(e => e.Candidates.Count >= 2).ToList();
        // Evaluate divides by the example count, so it must never get an empty list.
        double baselineAcc = usable.Count == 0 ? 0 : Evaluate(usable, baseline).Accuracy;

        // With too few examples, the baseline comes back unchanged and Improved is false.
        if (usable.Count < minExamples)
            return new WeightOptimizationResult(baseline, baselineAcc, baselineAcc, usable.Count, false);

        var best = baseline;
        var (bestAcc, bestMargin) = Evaluate(usable, baseline);

        // The fixed seed makes the same examples always yield the same weights.
        var rng = new Random(seed);

        // Seeded random search: propose random normalised weight vectors and
        // keep any that improve accuracy (margin as tie-break).
        for (int i = 0; i < randomIterations; i++)
        {
            var candidate = RandomWeights(rng);
            var (acc, margin) = Evaluate(usable, candidate);
            if (IsBetter(acc, margin, bestAcc, bestMargin))
            {
                best = candidate;
                bestAcc = acc;
                bestMargin = margin;
            }
        }

        // Local refinement around the best point (hill climbing).
        for (int step = 0; step < 200; step++)
        {
            var candidate = Perturb(best, rng, 0.05);
            var (acc, margin) = Evaluate(usable, candidate);
            if (IsBetter(acc, margin, bestAcc, bestMargin))
            {
                best = candidate;
                bestAcc = acc;
                bestMargin = margin;
            }
        }

        return new WeightOptimizationResult(
            best,
            bestAcc,
            baselineAcc,
            usable.Count,
            bestAcc > baselineAcc + 1e-9);
    }

    private static (double Accuracy, double Margin) Evaluate(
        List<MainSelectionExample> examples,
        MainSelectionWeights w)
    {
        int correct = 0;
        double margin = 0;
        foreach (var e in examples)
        {
            // Pass no preferences: the learned weights are a refit of the
            // feature-only score, so the preference bonus must stay out of the
            // objective — otherwise it masks weight errors and distorts search.
            var scores = MainScoring.Score(e.Candidates, w);
            // ArgMax uses a strict comparison, so a tie goes to the earliest candidate in the
            // list.
            int top = ArgMax(scores);
            bool ok = string.Equals(
                e.Candidates[top].Name,
                e.ChosenName,
                StringComparison.OrdinalIgnoreCase);
            if (ok)
            {
                correct++;
                // Margin is summed only over correct picks. It rewards weights that beat the
                // runner-up more clearly, without rewarding confident wrong picks.
                margin += scores[top] - SecondBest(scores, top);
            }
        }

        double accuracy = (double)correct / examples.Count;
        double avgMargin = correct == 0 ? 0 : margin / correct;
        return (accuracy, avgMargin);
    }

    /// <summary>
    /// The 1e-9 tolerance keeps floating-point noise from counting as a win. Margin decides only
    /// when accuracies are equal.
    /// </summary>
    private static bool IsBetter(double acc, double margin, double bestAcc, double bestMargin)
        => acc > bestAcc + 1e-9 || (Math.Abs(acc - bestAcc) <= 1e-9 && margin > bestMargin + 1e-9);

    private static MainSelectionWeights RandomWeights(Random rng)
    {
        Span<double> v =
        [
            rng.NextDouble(), rng.NextDouble(), rng.NextDouble(),
            rng.NextDouble(), rng.NextDouble(), rng.NextDouble(),
        ];
        double sum = 0;
        for (int i = 0; i < v.Length; i++)
            sum += v[i];
        // NextDouble returns values in [0, 1), so all six can be zero. This guard avoids 0/0 NaN
        // weights.
        if (sum <= 0)
        {
            v[0] = 1;
            sum = 1;
        }

        return FromSpan(v, sum);
    }

    private static MainSelectionWeights Perturb(MainSelectionWeights w, Random rng, double scale)
    {
        // This order must match FromSpan's index order: Centrality, Order, Emphasis, TagCount,
        // InBaseCaption, UserPriority.
        var v = new[] { w.Centrality, w.Order, w.Emphasis, w.TagCount, w.InBaseCaption, w.UserPriority };
        double sum = 0;
        for (int i = 0; i < v.Length; i++)
        {
            // Negative weights are clamped to 0. With scale 0.05, each weight moves by at most
            // ±0.025 before renormalising.
            v[i] = Math.Max(0, v[i] + (rng.NextDouble() - 0.5) * scale);
            sum += v[i];
        }

        // Degenerate all-zero vector: fall back to a single unit weight instead
        // of dividing by zero into NaN weights.
        if (sum <= 0)
        {
            v[0] = 1;
            sum = 1;
        }

        return FromSpan(v, sum);
    }

    /// <summary>
    /// Divides by the sum so the weights total 1. For example, 1, 1, 2, 0, 0, 0 with sum 4 gives
    /// 0.25, 0.25, 0.5, 0, 0, 0.
    /// </summary>
    private static MainSelectionWeights FromSpan(ReadOnlySpan<double> v, double sum)
    {
        return new MainSelectionWeights
        {
            Centrality = v[0] / sum,
            Order = v[1] / sum,
            Emphasis = v[2] / sum,
            TagCount = v[3] / sum,
            InBaseCaption = v[4] / sum,
            UserPriority = v[5] / sum,
        };
    }

    private static int ArgMax(double[] scores)
    {
        int best = 0;
        for (int i = 1; i < scores.Length; i++)
            if (scores[i] > scores[best])
                best = i;
        return best;
    }

    private static double SecondBest(double[] scores, int top)
    {
        double s = double.NegativeInfinity;
        for (int i = 0; i < scores.Length; i++)
            if (i != top && scores[i] > s)
                s = scores[i];
        // With a single score there is no runner-up, so the margin comes out as 0 instead of
        // infinity.
        return double.IsNegativeInfinity(s) ? scores[top] : s;
    }
}

/// <summary>Persists learned main-selection weights as JSON.</summary>
public sealed class MainWeightsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public MainWeightsStore(string path) => Path = path;
    public string Path { get; }

    public MainSelectionWeights Load()
    {
        // A missing file or malformed JSON falls back to the defaults. Other I/O exceptions still
        // propagate.
        if (!File.Exists(Path))
            return MainSelectionWeights.Default;
        try
        {
            // A JSON literal null deserialises to null and also falls back to the defaults.
            return JsonSerializer.Deserialize<MainSelectionWeights>(File.ReadAllText(Path), JsonOptions)
                   ?? MainSelectionWeights.Default;
        }
        catch (JsonException)
        {
            return MainSelectionWeights.Default;
        }
    }

    public void Save(MainSelectionWeights weights)
    {
        var dir = System.IO.Path.GetDirectoryName(Path);
        // GetDirectoryName is empty for a bare file name, and then the file goes to the current
        // directory.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllText(Path, JsonSerializer.Serialize(weights, JsonOptions));
    }
}
