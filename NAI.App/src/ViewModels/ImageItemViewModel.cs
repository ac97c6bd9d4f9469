/*
 * Gallery view model for one image file. It holds the path, a LibraryService analysis with display
 * fields derived from it, a thumbnail, and an optional user confirmation. Analyze fills the
 * character, confidence, candidate summary and disposition, while ApplyDisposition recomputes only
 * the disposition from the stored analysis. MarkConfirmed records a user choice that takes
 * precedence for the sort name and disposition, and Analyze reapplies it after every run.
 * LoadThumbnail retries with growing waits that block the calling thread, and computed properties
 * are notified by hand when their sources change.
 */
using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using NAI.App.Services;
using NAI.Core.Characters;
using NAI.Core.Learning;
using NAI.Core.Metadata;
using NAI.Core.Sorting;

namespace NAI.App.ViewModels;

public sealed partial class ImageItemViewModel : ObservableObject
{
    /// <summary>
    /// Decode width passed to ImageLoader.TryLoad.
    /// </summary>
    private const int ThumbnailWidth = 220;
    /// <summary>
    /// Total attempts including the first; the waits between them are 250, 500 and 750 ms, about
    /// 1.5 s before giving up.
    /// </summary>
    private const int LoadAttempts = 4;

    public ImageItemViewModel(string fullPath)
    {
        FullPath = fullPath;
        FileName = Path.GetFileName(fullPath);
        // Placeholders until Analyze runs; a new item counts as needing review.
        _mainCharacter = "—";
        _candidatesSummary = string.Empty;
        _disposition = SortDisposition.NeedsReview;
        _dispositionLabel = "要確認";
    }

    public string FullPath { get; }
    public string FileName { get; }

    [ObservableProperty] private BitmapImage? _thumbnail;
    [ObservableProperty] private string? _thumbnailError;

    /// <summary>サムネイルの読み込みに失敗した画像なのか（UI のプレースホルダ判定用）。</summary>
    public bool ThumbnailFailed => Thumbnail is null;
    [ObservableProperty] private NaiMetadata? _metadata;
    [ObservableProperty] private MainSelection? _mainSelection;
    /// <summary>
    /// Stays null until Analyze runs, which is how ApplyDisposition detects an unanalyzed item.
    /// </summary>
    public ImageAnalysis? Analysis { get; private set; }

    [ObservableProperty] private string _mainCharacter;
    [ObservableProperty] private bool _isConfident;
    [ObservableProperty] private string _candidatesSummary;
    [ObservableProperty] private SortDisposition _disposition;
    [ObservableProperty] private string _dispositionLabel;

    public bool IsAutoSort => Disposition == SortDisposition.AutoSort;

    /// <summary>
    /// 要確認の画像をユーザーが明示的に確定した結果（自動解析では得られない裏付け）。
    /// 自動解析の再実行では上書きされず、確定キャラクター名でフォルダへ振り分けられる。
    /// </summary>
    public ConfirmedCharacter? Confirmed { get; private set; }

    /// <summary>ファイル振り分けに使うキャラクター名。ユーザーが確定した名前があればそちらを優先する。</summary>
    public string? SortCharacterName =>
        Confirmed?.Name ?? MainSelection?.Main?.Name;

    /// <summary>Unknown 扱い（振り分け未確定）か。手動登録済みの画像は除外する。</summary>
    public bool IsUnknownCharacter =>
        string.IsNullOrWhiteSpace(SortCharacterName) || string.Equals(SortCharacterName, "Unknown", StringComparison.OrdinalIgnoreCase);

    /// <summary>判定の記録に添える作品名。確定済みの作品、なければメイン候補の作品、どちらもなければ空。</summary>
    public string WorkSelection => Confirmed?.Work ?? MainSelection?.Main?.Signature?.Work ?? string.Empty;

    /// <summary>確定済みのキャラクター名。未確定なら null。</summary>
    public string? MainCharacterLabel => Confirmed?.Name;

    /// <summary>学習に記録したキャラクターで確定済みにする。作品は <see cref="WorkSelection"/> を引き継ぐ。</summary>
    public void MarkLearned(string chosen) => MarkConfirmed(chosen, WorkSelection);

    public void Analyze(LibraryService library)
    {
        var analysis = library.Analyze(FullPath);
        Analysis = analysis;
        Metadata = analysis.Metadata;
        MainSelection = analysis.Main;

        // Without a main candidate, NovelAI images show "Unknown" and others show "(非NAI)", and
        // neither counts as confident.
        if (analysis.Main?.Main is { } main)
        {
            MainCharacter = main.Name;
            IsConfident = analysis.Main.IsConfident;
        }
        else
        {
            MainCharacter = analysis.Metadata.IsNovelAi ? "Unknown" : "(非NAI)";
            IsConfident = false;
        }

        // Joins non-unknown candidates with two-decimal confidence, for example "A (0.91) / B
        // (0.40)"; it is empty when there are no candidates or all of them are unknown.
        CandidatesSummary = analysis.Candidates.Count == 0
            ? string.Empty
            : string.Join(" / ", analysis.Candidates
                .Where(c => !c.IsUnknown)
                .Select(c => $"{c.Name} ({c.Confidence:0.00})"));

        Disposition = library.Disposition(analysis);
        DispositionLabel = Disposition == SortDisposition.AutoSort ? "自動" : "要確認";
        // IsAutoSort and IsUnknownCharacter are computed, so they are notified here by hand.
        OnPropertyChanged(nameof(IsAutoSort));
        OnPropertyChanged(nameof(IsUnknownCharacter));

        // ユーザー確定を、自動解析の再実行で上書きしない。
        if (Confirmed is not null)
            MarkConfirmed(Confirmed.Name, Confirmed.Work);
    }

    public void ApplyDisposition(LibraryService library)
    {
        // Does nothing until Analyze has run at least once, and keeps a user confirmation.
        if (Analysis is null || Confirmed is not null) return;
        // Only the disposition is recomputed; the character, confidence and summary keep the
        // values Analyze set.
        Disposition = library.Disposition(Analysis);
        DispositionLabel = Disposition == SortDisposition.AutoSort ? "自動" : "要確認";
        OnPropertyChanged(nameof(IsAutoSort));
    }

    /// <summary>
    /// ユーザーが要確認の画像のキャラクターを選んで確定する。
    /// 自動・要確認のどちらでも呼べ、確定済みにして確定キャラクター名で振り分け対象にする。
    /// </summary>
    public void MarkConfirmed(string chosen, string? work = null)
    {
        // Replaces any earlier confirmation; work is null when the caller does not pass one.
        Confirmed = new ConfirmedCharacter(chosen, work);
        MainCharacter = chosen;
        IsConfident = true;
        // 確定済みは自動振り分けの対象にする。
        Disposition = SortDisposition.AutoSort;
        DispositionLabel = "確定済";
        OnPropertyChanged(nameof(IsAutoSort));
        // SortCharacterName and IsUnknownCharacter now read the confirmed name instead of the
        // analysis result.
        OnPropertyChanged(nameof(SortCharacterName));
        OnPropertyChanged(nameof(IsUnknownCharacter));
    }

    /// <summary>
    /// サムネイルを再試行付きで読み込む。生成直後の PNG は書き込み中で
    /// 一時的に読めないことがあるため、一定間隔で待ってから何度か試す。
    /// 読めなかった場合はエラーを保持し、プレースホルダ表示に切り替える。
    /// </summary>
    public void LoadThumbnail()
    {
        // Attempts are counted from 1, and the loop leaves only through a return.
        for (var attempt = 1; ; attempt++)
        {
            var error = TryLoadThumbnailOnce();
            if (error is null) return;

            if (attempt >= LoadAttempts)
            {
                // After the last failure the thumbnail is cleared and only the final error text is
                // kept.
                Thumbnail = null;
                ThumbnailError = error;
                OnPropertyChanged(nameof(ThumbnailFailed));
                return;
            }

            // Blocks the calling thread for attempt × 250 ms before the next try.
            Thread.Sleep(attempt * 250);
        }
    }

    private string? TryLoadThumbnailOnce()
    {
        // TryLoad returns null and sets an error message when the file cannot be read yet.
        var image = ImageLoader.TryLoad(FullPath, ThumbnailWidth, out var error);
        if (image is null) return error;

        Thumbnail = image;
        ThumbnailError = null;
        // ThumbnailFailed is computed from Thumbnail, so it is notified here by hand.
        OnPropertyChanged(nameof(ThumbnailFailed));
        return null;
    }
}
