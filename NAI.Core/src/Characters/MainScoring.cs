/*
 * Computes a weighted main-character score for each candidate from six features: centrality,
 * tag-slot order, emphasis, tag count, presence in the base caption, and user priority. Each
 * feature is brought to about 0–1 before weighting. Emphasis and tag count are divided by the
 * largest value in the same list, so a candidate's score depends on which other candidates are
 * passed with it. CandidateFeatures.From copies from CharacterCandidate the fields that Score
 * reads.
 */
namespace NAI.Core.Characters;

/// <summary>
/// <see cref="MainCharacterSelector"/> が選択に使う候補の見栄え特徴量。
/// </summary>
public sealed record CandidateFeatures
{
    /// <summary>キャラ名。スコア計算では使わない。</summary>
    public required string Name { get; init; }

    /// <summary>出現位置の横（0=左端〜1=右端）。不明なら null。</summary>
    public double? CenterX { get; init; }

    /// <summary>出現位置の縦（0=上端〜1=下端）。不明なら null。</summary>
    public double? CenterY { get; init; }

    /// <summary>tags スロット内の順序（0=先頭）。</summary>
    public int BlockOrder { get; init; }

    /// <summary>タグの平均強調度。既定 1.0。</summary>
    public double EmphasisMean { get; init; } = 1.0;

    /// <summary>出現ブロックに含まれるタグ数。正規化基準は封入群の最大値。</summary>
    public int TagCount { get; init; }

    /// <summary>基底文字列（キャプション）内にあるか。</summary>
    public bool InBaseCaption { get; init; }

    /// <summary>封入候補から特徴量を抜いて作る。</summary>
    public static CandidateFeatures From(CharacterCandidate c) => new()
    {
        Name = c.Name,
        CenterX = c.CenterX,
        CenterY = c.CenterY,
        BlockOrder = c.BlockOrder,
        EmphasisMean = c.EmphasisMean,
        TagCount = c.TagCount,
        InBaseCaption = c.InBaseCaption,
    };
}

/// <summary>
/// メインキャラ判定の特徴量とスコア計算。<see cref="MainCharacterSelector"/> が使う。
/// </summary>
public static class MainScoring
{
    /// <summary>出現位置スコアの正規化基準＝中央 (0.5, 0.5) から隅までの距離。</summary>
    public const double MaxCenterDistance = 0.7071067811865476;

    /// <summary>候補リスト全体で各候補のスコアを計算する。</summary>
    /// <param name="candidates">1 件のチャンクの封入候補群。</param>
    /// <param name="weights">各特徴量の重み。</param>
    /// <param name="priorities">ユーザー指定優先度。<paramref name="candidates"/> と同じ並び。
    /// 足りない分は 0 として扱う。</param>
    /// <returns>各候補のスコア。入力と同じ長さ・同じ並び。</returns>
    public static double[] Score(IReadOnlyList<CandidateFeatures> candidates,
                                 MainSelectionWeights weights,
                                 IReadOnlyList<double>? priorities = null)
    {
        // The result has the same length and order as candidates. An empty list returns before Max
        // is called, since Max throws on an empty sequence.
        var n = candidates.Count;
        var scores = new double[n];
        if (n == 0)
        {
            return scores;
        }

        // These floors avoid division by zero. All-zero emphasis values are divided by 1e-9 and
        // stay 0. A list with no tags at all is divided by 1, so every tagCount feature is 0.
        var maxEmphasis = Math.Max(candidates.Max(c => c.EmphasisMean), 1e-9);
        var maxTagCount = Math.Max(candidates.Max(c => c.TagCount), 1);
        for (var i = 0; i < n; i++)
        {
            // Example with two candidates: A has emphasis 1.2 and 6 tags, B has 0.8 and 3 tags. A
            // gets 1.0 for both features, while B gets about 0.667 for emphasis and 0.5 for tag
            // count.
            var c = candidates[i];
            var centrality = Centrality(c.CenterX, c.CenterY); // 座標不明=0.5
            var order = 1.0 / (c.BlockOrder + 1);              // 先頭=1.0、順に減衰
            var emphasis = c.EmphasisMean / maxEmphasis;       // 最大値で正規化
            var tagCount = (double)c.TagCount / maxTagCount;   // 最大値で正規化
            var inBase = c.InBaseCaption ? 1.0 : 0.0;
            // Clamped here as well as in MainCharacterSelector, so direct callers of this public
            // method also get a priority in 0–1.
            var priority = Math.Clamp(priorities is not null && i < priorities.Count ? priorities[i] : 0.0, 0, 1);

            // The total is not normalized, so its range depends on the weights. Any fixed
            // threshold on it, such as minScore, is only meaningful for the weights in use.
            scores[i] = weights.Centrality * centrality
                        + weights.Order * order
                        + weights.Emphasis * emphasis
                        + weights.TagCount * tagCount
                        + weights.InBaseCaption * inBase
                        + weights.UserPriority * priority;
        }
        return scores;
    }

    /// <summary>出現位置から中央寄りスコア（0〜1、<see cref="MaxCenterDistance"/> で正規化）。
    /// 座標不明なら 0.5。</summary>
    /// <param name="x">出現位置の横（0.0=左端 〜 1.0=右端）。</param>
    /// <param name="y">出現位置の縦（0.0=上端 〜 1.0=下端）。</param>
    /// <returns>0〜1。1 が図の中央、0 が隅。</returns>
    public static double Centrality(double? x, double? y)
    {
        const double unknownPosition = 0.5; // 座標不明時の値

        // Both coordinates must be present. A single missing axis also returns the neutral 0.5.
        if (x is not { } cx || y is not { } cy)
        {
            return unknownPosition;
        }
        // Examples: (0.5, 0.5) gives distance 0 and a score of 1. A corner such as (0, 0) gives a
        // distance equal to MaxCenterDistance and a score of 0. (1, 0.5) gives 1 − 0.5/0.7071 ≈
        // 0.29.
        var distance = Math.Sqrt((cx - 0.5) * (cx - 0.5) + (cy - 0.5) * (cy - 0.5));
        // The clamp stops coordinates outside 0–1, which can lie farther out than a corner, from
        // producing negative scores.
        return Math.Clamp(1.0 - distance / MaxCenterDistance, 0, 1);
    }
}
