/*
 * Picks the main character among the known candidates of one chunk and reports whether that pick
 * is clear enough to rely on. Select drops unknown candidates and turns each remaining one into
 * CandidateFeatures. It clamps an optional per-candidate user priority and passes both lists to
 * MainScoring.Score for weighted scores. The scores are sorted in descending order, with ties
 * going to the smaller BlockOrder. Confidence comes from the top score and its lead over second
 * place, or from Confidence alone when only one person remains.
 */
namespace NAI.Core.Characters;

/// <summary>1 件の封入候補への「メインキャラ度」スコア。</summary>
/// <param name="Candidate">スコア対象の封入候補。</param>
/// <param name="Score">総合スコア（高いほどメインらしい）。</param>
public sealed record MainScore(CharacterCandidate Candidate, double Score);

/// <summary>
/// キャラ単位のメインキャラ判定結果。
/// </summary>
public sealed record MainSelection
{
    /// <summary>未知キャラを除く候補がない時の結果。</summary>
    public static MainSelection Empty { get; } = new();

    /// <summary>メインと判定したキャラ。候補が無かった時は null。</summary>
    public CharacterCandidate? Main { get; init; }

    /// <summary>メイン判定に十分な明確さ（最低スコアと第1・第2位の差）があるか。</summary>
    public bool IsConfident { get; init; }

    /// <summary>未知キャラを除く全候補のスコア一覧。降順の第1要素が <see cref="Main"/>。</summary>
    public IReadOnlyList<MainScore> Ranked { get; init; } = [];
}

/// <summary>
/// 1 件のチャンクに複数人物候補がある時、見栄え面からメインキャラを選ぶ判定器。
/// </summary>
public sealed class MainCharacterSelector
{
    /// <summary>
    /// Passed straight to MainScoring.Score. It is never null after construction, because a null
    /// argument falls back to the default weights.
    /// </summary>
    private readonly MainSelectionWeights _w;
    /// <summary>
    /// Optional callback. When it is absent, every candidate's priority is 0.
    /// </summary>
    private readonly Func<CharacterCandidate, double>? _userPriority;
    private readonly double _minScore;
    private readonly double _minMargin;
    private readonly double _minSingleConfidence;

    /// <param name="weights">各特徴量の重み。null なら <see cref="MainSelectionWeights.Default"/>。</param>
    /// <param name="userPriority">ユーザー指定優先度。候補ごとに 0〜1 へ丸めて使う。</param>
    /// <param name="minScore">採用に必要な最低スコア。既定 0.4。</param>
    /// <param name="minMargin">第1・第2位間に必要なスコア差。既定 0.1。</param>
    /// <param name="minSingleConfidence">人物候補が 1 人だけの時に確信ありとする出現確度。既定 0.4。</param>
    public MainCharacterSelector(MainSelectionWeights? weights = null,
                                 Func<CharacterCandidate, double>? userPriority = null,
                                 double minScore = 0.4,
                                 double minMargin = 0.1,
                                 double minSingleConfidence = 0.4)
    {
        _w = weights ?? MainSelectionWeights.Default;
        _userPriority = userPriority;
        _minScore = minScore;
        _minMargin = minMargin;
        _minSingleConfidence = minSingleConfidence;
    }

    /// <summary>
    /// 封入候補群から、未知キャラ（<see cref="CharacterCandidate.IsUnknown"/> が真）を
    /// 除いた中でスコア最大のキャラを選ぶ。同点は <see cref="CharacterCandidate.BlockOrder"/>
    /// が小さい方を採る。
    /// </summary>
    /// <param name="candidates">1 件のチャンクの封入候補群。</param>
    /// <returns>判定結果。<paramref name="candidates"/> に人物候補が無ければ
    /// <see cref="MainSelection.Empty"/>。</returns>
    public MainSelection Select(IReadOnlyList<CharacterCandidate> candidates)
    {
        var persons = candidates.Where(c => !c.IsUnknown).ToList();
        if (persons.Count == 0)
        {
            // Also returned for an empty input list. Main is then null, Ranked is empty and
            // IsConfident is false.
            return MainSelection.Empty;
        }

        // 単一候補の時もスコア 1.0 で Ranked へ載せ、確信は出現確度で決める。
        if (persons.Count == 1)
        {
            // The lone candidate is never scored, so its 1.0 is fixed and does not depend on its
            // features or the weights.
            var only = persons[0];
            return new MainSelection
            {
                Main = only,
                IsConfident = only.Confidence >= _minSingleConfidence,
                Ranked = [new MainScore(only, 1.0)],
            };
        }

        var features = persons.Select(CandidateFeatures.From).ToList();
        // Built in the same order as persons, so MainScoring can pair priorities with features by
        // index. Callback results outside 0–1 are clamped, so 1.7 becomes 1.0 and -0.2 becomes 0.
        var priorities = persons.Select(
            c => Math.Clamp(_userPriority?.Invoke(c) ?? 0.0, 0.0, 1.0)).ToList();
        var scores = MainScoring.Score(features, _w, priorities);

        // Scores are paired with persons by index before sorting, so features, priorities and
        // scores must all keep the order of persons.
        var ranked = persons
            .Select((c, i) => new MainScore(c, scores[i]))
            .OrderByDescending(s => s.Score)
            .ThenBy(s => s.Candidate.BlockOrder)
            .ToList();
        // ranked[1] always exists here because at least two persons reach this point. Example: top
        // scores 0.62 and 0.55 give a margin of 0.07. That is below the default 0.1, so the result
        // is not confident even though 0.62 clears the default minScore.
        var margin = ranked[0].Score - ranked[1].Score;
        var confident = ranked[0].Score >= _minScore && margin >= _minMargin;

        return new MainSelection
        {
            Main = ranked[0].Candidate,
            IsConfident = confident,
            Ranked = ranked,
        };
    }
}
