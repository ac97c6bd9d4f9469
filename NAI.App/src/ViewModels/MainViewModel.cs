/*
 * Drives the sorter's main window: it scans a folder of PNGs, analyses each one against the
 * character library loaded from a Tag Manager DB, previews and carries out a copy or move plan
 * into a destination root, and records the user's corrections for learning. Scan fills Images.
 * Preview turns the filtered rows into _plan through FileSorter. Apply runs that plan into
 * _executed, takes moved rows out into _movedOut, and previews again. Undo reverses _executed and
 * puts those rows back. Character-name suggestions come from an index built from DB names plus
 * learned names, and a load-version counter guards it so that a slow, older load cannot overwrite
 * a newer one.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAI.App.Services;
using NAI.Core.Characters;
using NAI.Core.Integration;
using NAI.Core.Learning;
using NAI.Core.Sorting;

namespace NAI.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private static readonly Version AppAssemblyVersion = typeof(MainViewModel).Assembly.GetName().Version ?? new Version(1, 0, 0);
    public string AppVersion { get; } = $"v{AppAssemblyVersion.Major}.{AppAssemblyVersion.Minor}.{AppAssemblyVersion.Build}";

    /// <summary>
    /// Holds the dictionary, the learning log and the automation tuning; scanning, confirming,
    /// learning and gating all read from or write to this one instance.
    /// </summary>
    private readonly LibraryService _library = new();
    /// <summary>
    /// The current multi-selection as pushed by UpdateSelection; CanConfirm reads only its count,
    /// so the confirm command must be re-queried whenever it changes.
    /// </summary>
    private IReadOnlyList<ImageItemViewModel> _selectedImages = [];
    /// <summary>
    /// The plan from the last successful Preview; Scan clears it, and Apply reuses it or builds one
    /// when it is null.
    /// </summary>
    private IReadOnlyList<SortAction>? _plan;
    /// <summary>
    /// The result of the last Apply; non-null is exactly what enables Undo, and Undo or a new scan
    /// resets it to null.
    /// </summary>
    private IReadOnlyList<SortAction>? _executed;
    /// <summary>
    /// The DB names are kept apart from the combined index so that refreshing learned names can
    /// rebuild the index without reading the DB again.
    /// </summary>
    private CharacterNameIndex _characterNames = CharacterNameIndex.Empty;
    private IReadOnlyList<CharacterNameEntry> _dbCharacterNames = [];
    /// <summary>
    /// Each full name load increments this counter, and results from a load whose number is no
    /// longer current are dropped.
    /// </summary>
    private int _characterNamesLoadVersion;
    private const int MaxCharacterSuggestions = 50;
    /// <summary>
    /// Rows taken out after a Move, stored as (original index, row) in ascending index order so
    /// Undo can reinsert them front to back.
    /// </summary>
    private readonly List<(int Index, ImageItemViewModel Item)> _movedOut = [];

    public ObservableCollection<CharacterNameEntry> CharacterSuggestions { get; } = [];

    [ObservableProperty] private string? _sourceFolder;
    [ObservableProperty] private string? _dbPath;
    [ObservableProperty] private string? _destinationRoot;
    [ObservableProperty] private string _template = SortTokenBuilder.DefaultTemplate;
    [ObservableProperty] private bool _moveInsteadOfCopy;

    [ObservableProperty] private ImageItemViewModel? _selectedImage;
    [ObservableProperty] private string _status = "フォルダと Tag Manager DB を選択してスキャンしてください。";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _correctedCharacter = string.Empty;
    [ObservableProperty] private string _confirmButtonText = "確定して記録";
    [ObservableProperty] private string _accuracy = "学習ログなし";
    /// <summary>
    /// A fraction in (0, 1]; ApplySettings ignores saved values outside that range.
    /// </summary>
    [ObservableProperty] private double _targetPrecision = 0.95;
    [ObservableProperty] private string _gateInfo = "自動化ゲート: 未設定（全件レビュー）";
    /// <summary>
    /// AutoOnly limits Preview to rows the automation gate marked for automatic sorting;
    /// KeepUnknown also leaves rows with an unknown character out of the plan.
    /// </summary>
    [ObservableProperty] private bool _autoOnly = true;
    [ObservableProperty] private bool _keepUnknown = true;

    public ObservableCollection<ImageItemViewModel> Images { get; } = [];
    public ObservableCollection<string> PlanPreview { get; } = [];

    // Runs before PropertyChanged is raised, so the library's data directory
    // follows the DB before any subscriber reacts.
    partial void OnDbPathChanged(string? value)
    {
        _library.UseDataDirectoryFor(value);

        // Not awaited: a newer load supersedes an older one via the version counter.
        _ = LoadCharacterNamesAsync(value);
    }

    /// <summary>Fills the suggestion list with the names matching <paramref name="text"/>
    /// and returns how many were found.</summary>
    public int UpdateCharacterSuggestions(string text)
    {
        // Old hits are cleared first, and at most MaxCharacterSuggestions (50) are shown however
        // many names match.
        CharacterSuggestions.Clear();

        foreach (var hit in _characterNames.Search(text, MaxCharacterSuggestions))
            CharacterSuggestions.Add(hit);

        return CharacterSuggestions.Count;
    }

    /// <summary>Reads the DB's character names and the learned names off the UI thread,
    /// then publishes them unless a newer load has started meanwhile.</summary>
    private async Task LoadCharacterNamesAsync(string? dbPath)
    {
        // Incrementing before any await is what lets an earlier load detect it was superseded: if
        // load 1 and then load 2 start, load 1 resumes, finds 1 != 2 and returns without
        // publishing.
        var version = ++_characterNamesLoadVersion;

        IReadOnlyList<CharacterNameEntry> dbNames = Array.Empty<CharacterNameEntry>();

        if (!string.IsNullOrWhiteSpace(dbPath) && File.Exists(dbPath))
        {
            try
            {
                // The SQLite read runs on the thread pool so the window stays responsive while a
                // large DB is read.
                dbNames = await Task.Run(() => SqliteCharacterRepository.LoadNames(dbPath));
            }
            catch (Exception)
            {
                // An unreadable DB leaves only the learned names; selection goes on
                // unaffected.
            }
        }

        // Learned names are loaded even when no DB path is set or the file is gone, so suggestions
        // can still offer names confirmed earlier.
        var learned = await LoadLearnedCharacterNamesAsync();

        if (version != _characterNamesLoadVersion)
            return;

        _dbCharacterNames = dbNames;
        SetCharacterNames(learned);
    }

    private async Task RefreshLearnedCharacterNamesAsync()
    {
        // Reads the version without incrementing it, so this refresh never cancels a full load; if
        // a full load starts meanwhile, this result is dropped because the full load brings the
        // learned names with it.
        var version = _characterNamesLoadVersion;
        var learned = await LoadLearnedCharacterNamesAsync();

        if (version == _characterNamesLoadVersion)
            SetCharacterNames(learned);
    }

    private async Task<IReadOnlyList<CharacterNameEntry>> LoadLearnedCharacterNamesAsync()
    {
        try
        {
            // Only I/O and access errors become an empty list; any other exception reaches the
            // caller.
            return await Task.Run(_library.GetLearnedCharacterNames);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private void SetCharacterNames(IReadOnlyList<CharacterNameEntry> learned)
    {
        // The index is rebuilt from the stored DB names plus the given learned names, and the
        // visible suggestions are cleared because they came from the previous index.
        _characterNames = new CharacterNameIndex(_dbCharacterNames.Concat(learned));
        CharacterSuggestions.Clear();
    }

    public void UpdateSelection(IReadOnlyList<ImageItemViewModel> selected, ImageItemViewModel? added)
    {
        _selectedImages = selected;
        // A newly added item takes focus; otherwise the current one stays if it is still selected;
        // otherwise focus moves to the last selected item, or to null for an empty selection.
        // Example: selection [A, B], nothing added, current C not in it → B.
        SelectedImage = added ?? (SelectedImage != null && selected.Contains(SelectedImage) ? SelectedImage : selected.LastOrDefault());

        // The correction field follows the focused row only for zero or one selected rows; with
        // several selected, whatever the user typed is kept so one name can be confirmed for all
        // of them.
        if (selected.Count <= 1)
        {
            // Empty, not "—": the correction field is an input, so a placeholder
            // would otherwise be saved as a name.
            var mainCharacter = SelectedImage?.MainCharacter;
            CorrectedCharacter = mainCharacter is { Length: > 0 } and not ("—" or "(非NAI)") ? mainCharacter : string.Empty;
        }

        // CanConfirm depends on a plain field rather than an observable property, so the command
        // is told explicitly to re-evaluate.
        ConfirmButtonText = selected.Count > 1 ? $"選択中の {selected.Count} 枚を確定して記録" : "確定して記録";
        ConfirmDecisionCommand.NotifyCanExecuteChanged();
    }

    public void ApplySettings(AppSettings s)
    {
        // Blank saved values leave the current ones in place rather than clearing them.
        if (!string.IsNullOrWhiteSpace(s.SourceFolder)) SourceFolder = s.SourceFolder;

        // A saved path that still exists wins; otherwise try to locate the DB,
        // and only when that fails fall back to the saved path as it was.
        var remembered = !string.IsNullOrWhiteSpace(s.DbPath) && File.Exists(s.DbPath);

        if (remembered)
        {
            DbPath = s.DbPath;
        }
        else if (NatmDbLocator.TryLocate() is { } autoPath)
        {
            DbPath = autoPath;
            Status = "NovelAI Tag Manager の DB を自動検出しました: " + Path.GetFileName(autoPath);
        }
        else if (!string.IsNullOrWhiteSpace(s.DbPath))
        {
            DbPath = s.DbPath;
        }

        if (!string.IsNullOrWhiteSpace(s.DestinationRoot)) DestinationRoot = s.DestinationRoot;
        if (!string.IsNullOrWhiteSpace(s.Template)) Template = s.Template;
        if (s.TargetPrecision is > 0 and <= 1) TargetPrecision = s.TargetPrecision;
        // The three flags are copied unconditionally, since every saved bool is a usable value.
        MoveInsteadOfCopy = s.MoveInsteadOfCopy;
        AutoOnly = s.AutoOnly;
        KeepUnknown = s.KeepUnknown;
    }

    /// <summary>
    /// Copies every persisted field back as it stands, nulls included, so a cleared path is saved
    /// as cleared.
    /// </summary>
    public void CaptureSettings(AppSettings s)
    {
        s.SourceFolder = SourceFolder;
        s.DbPath = DbPath;
        s.DestinationRoot = DestinationRoot;
        s.Template = Template;
        s.TargetPrecision = TargetPrecision;
        s.MoveInsteadOfCopy = MoveInsteadOfCopy;
        s.AutoOnly = AutoOnly;
        s.KeepUnknown = KeepUnknown;
    }

    [RelayCommand]
    private void BrowseSource()
    {
        var dialog = new OpenFolderDialog { Title = "画像フォルダを選択" };
        // ShowDialog returns bool?, and only an explicit true counts; cancelling leaves the
        // current folder unchanged.
        if (dialog.ShowDialog() == true) SourceFolder = dialog.FolderName;
    }

    [RelayCommand]
    private void BrowseDb()
    {
        var dialog = new OpenFileDialog
        {
            Title = "NovelAI Tag Manager の DB を選択",
            Filter = "NAI Tags DB (*.naitags.db;*.db)|*.naitags.db;*.db|すべて (*.*)|*.*",
        };
        // Assigning DbPath runs OnDbPathChanged, so the data directory and the name load follow a
        // picked file just as they do a restored one.
        if (dialog.ShowDialog() == true) DbPath = dialog.FileName;
    }

    [RelayCommand]
    private void BrowseDestination()
    {
        var dialog = new OpenFolderDialog { Title = "振り分け先ルートを選択" };
        if (dialog.ShowDialog() == true) DestinationRoot = dialog.FolderName;
    }

    [RelayCommand]
    private async Task ScanAsync()
    {
        if (string.IsNullOrWhiteSpace(SourceFolder) || !Directory.Exists(SourceFolder))
        {
            Status = "画像フォルダが未選択です。";
            return;
        }

        // The earlier plan, undo history and moved-out rows describe the old list, so they are all
        // dropped before rows are rebuilt.
        IsBusy = true;
        Images.Clear();
        PlanPreview.Clear();
        _plan = null;
        _executed = null;
        _movedOut.Clear();

        try
        {
            // The dictionary is reloaded only when the library reports it needs it for this path,
            // and the name index is then reloaded under a new load version.
            if (_library.NeedsLoad(DbPath))
            {
                Status = "キャラ辞書を読み込み中…";
                await Task.Run(() => _library.LoadDictionary(DbPath));
                await LoadCharacterNamesAsync(DbPath);
            }

            Status = "画像を検索中…";
            // Only top-level PNGs are taken, sorted by path so rows come in a stable order from
            // scan to scan.
            var files = await Task.Run(() => Directory.EnumerateFiles(SourceFolder, "*.png",
                SearchOption.TopDirectoryOnly).OrderBy(f => f).ToList());

            var done = 0;
            foreach (var file in files)
            {
                var vm = new ImageItemViewModel(file);
                // Files are analysed and thumbnailed one at a time off the UI thread, and each row
                // is added only after its work finishes, so rows appear fully populated.
                await Task.Run(() =>
                {
                    vm.Analyze(_library);
                    vm.LoadThumbnail();
                });
                Images.Add(vm);
                done++;
                // Progress is reported every tenth file; with 25 files the status shows 10/25 and
                // 20/25, and the summary below replaces it.
                if (done % 10 == 0) Status = $"解析中… {done}/{files.Count}";
            }

            UpdateAccuracy();

            var autoCount = Images.Count(i => i.IsAutoSort);
            var dictInfo = _library.HasDictionary ? $"（辞書 {_library.CharacterCount} 体）" : "（辞書なし）";
            var failedThumbnails = Images.Count(i => i.ThumbnailFailed);
            var thumbnailInfo = failedThumbnails == 0 ? string.Empty : $" / サムネイル失敗 {failedThumbnails} 件（「サムネイル再読込」で再試行）";
            Status = $"{Images.Count} 件を解析 {dictInfo} / 自動 {autoCount}・要確認 {Images.Count - autoCount} / {Accuracy}。{thumbnailInfo}";
        }
        catch (Exception ex)
        {
            Status = "スキャン失敗: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ReloadThumbnailsAsync()
    {
        // Returns silently while another long operation holds IsBusy.
        if (IsBusy) return;
        var failed = Images.Where(i => i.ThumbnailFailed).ToList();
        if (failed.Count == 0)
        {
            Status = "読み込めていないサムネイルはありません。";
            return;
        }
        IsBusy = true;
        try
        {
            Status = $"サムネイルを再読込中… {failed.Count} 件";
            await Task.Run(() =>
            {
                foreach (var vm in failed) vm.LoadThumbnail();
            });
            // Counted after the retry; when some still fail, the first failure's error message is
            // shown as a sample.
            var still = failed.Count(i => i.ThumbnailFailed);
            Status = still == 0
                ? $"サムネイル {failed.Count} 件を再読込しました。"
                : $"サムネイル再読込: 成功 {failed.Count - still} 件 / 失敗 {still} 件（{failed.First(i => i.ThumbnailFailed).ThumbnailError}）";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Preview()
    {
        PlanPreview.Clear();
        // On failure TryCreateSorter has already set Status, and the preview list stays empty.
        if (!TryCreateSorter(out var sorter)) return;

        IEnumerable<ImageItemViewModel> targets = AutoOnly
            ? Images.Where(i => i.IsAutoSort)
            : Images;

        if (KeepUnknown)
            targets = targets.Where(i => !i.IsUnknownCharacter);

        // Counts every Unknown row in the list, not only those the AutoOnly filter would have
        // kept; it is shown only when KeepUnknown is on.
        var unknownHeld = Images.Count(i => i.IsUnknownCharacter);

        // Lazy query: the filters and token building run only when BuildPlan enumerates the
        // requests.
        var requests = targets.Select(i => new SortRequest(
            i.FullPath,
            SortTokenBuilder.Build(i.FullPath, i.Metadata, i.MainSelection, null, i.Confirmed)));

        _plan = sorter!.BuildPlan(requests);

        foreach (var action in _plan)
        {
            // DestinationRoot is non-blank here because TryCreateSorter checked it, and targets
            // are shown relative to it.
            var relTarget = Path.GetRelativePath(DestinationRoot!, action.Target);
            var mark = action.IsSkipped ? "= (skip)" : action.WasCollision ? "→ (連番)" : "→";
            PlanPreview.Add($"{Path.GetFileName(action.Source)}  {mark}  {relTarget}");
        }

        var willMove = _plan.Count(a => !a.IsSkipped);
        var unchanged = _plan.Count(a => a.IsSkipped);
        var scope = AutoOnly ? "自動対象のみ" : "全件";
        var holdInfo = KeepUnknown ? $" / Unknown 据え置き {unknownHeld} 件" : string.Empty;
        Status = $"プレビュー[{scope}]: 対象 {willMove} 件 / スキップ {unchanged} 件{holdInfo}（{(MoveInsteadOfCopy ? "移動" : "コピー")}）";
    }

    [RelayCommand]
    private void Apply()
    {
        // Builds a plan when none exists; if Preview fails, _plan stays null and Apply stops.
        // TryCreateSorter is checked again because a plan kept from earlier can outlive a cleared
        // destination or an emptied list.
        if (_plan is null) Preview();
        if (_plan is null || !TryCreateSorter(out _)) return;

        var mode = MoveInsteadOfCopy ? SortMode.Move : SortMode.Copy;
        var verb = MoveInsteadOfCopy ? "移動" : "コピー";
        // Skipped actions are left out of the count the user is asked to confirm.
        var pending = _plan.Count(a => !a.IsSkipped);

        if (MessageBox.Show($"{pending} 件を{verb}します。よろしいですか？", "確認",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        _executed = FileSorter.Execute(_plan, mode);
        // Rows moved out by an earlier Apply are no longer undoable, so they are not put back.
        _movedOut.Clear();

        // Moved and Copied both count as success; other outcomes besides Failed are in neither
        // count.
        var ok = _executed.Count(a => a.Outcome is SortOutcome.Moved or SortOutcome.Copied);
        var fail = _executed.Count(a => a.Outcome == SortOutcome.Failed);

        // A Move takes files out of the scanned source folder, so their rows are
        // taken out of the list before the re-preview rebuilds the plan from what
        // is left. Undo puts them back.
        if (mode == SortMode.Move) RemoveMovedFromGallery(_executed);

        // Re-previewing rebuilds _plan from the rows that remain, and the status it sets is
        // appended to the completion message below.
        Preview();
        Status = $"{verb}完了: 成功 {ok} 件 / 失敗 {fail} 件。取り消し可能です。 {Status}";
        UndoCommand.NotifyCanExecuteChanged();
    }

    private void RemoveMovedFromGallery(IReadOnlyList<SortAction> executed)
    {
        // Only successful moves are collected, matched case-insensitively against each row's full
        // path.
        var moved = executed
            .Where(a => a.Outcome == SortOutcome.Moved)
            .Select(a => a.Source)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (moved.Count == 0) return;

        _movedOut.Clear();
        // Backwards, so each Insert on undo re-lands at its original index.
        for (var i = Images.Count - 1; i >= 0; i--)
        {
            // Each row path is expanded with Path.GetFullPath before lookup, so it is compared in
            // the same form as the action's Source.
            if (!moved.Contains(Path.GetFullPath(Images[i].FullPath))) continue;
            // Inserting at the front while walking backwards keeps the list ascending: rows at 2
            // and 5 give [(5)] then [(2), (5)], and reinserting 2 and then 5 restores both
            // positions.
            _movedOut.Insert(0, (i, Images[i]));
            Images.RemoveAt(i);
        }
        // Focus is cleared when the focused row was taken out, so the details pane does not show a
        // row that is no longer listed.
        if (SelectedImage is not null && !Images.Contains(SelectedImage)) SelectedImage = null;
    }

    private bool CanUndo() => _executed is not null;

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        // Needs no scanned rows: a Move may have taken every row out of the list.
        if (_executed is null) return;

        FileSorter.Undo(_executed);

        // Put the moved-out rows straight back, in their original order, instead
        // of waiting for another scan.
        foreach (var (index, item) in _movedOut)
            Images.Insert(Math.Min(index, Images.Count), item);
        _movedOut.Clear();

        Status = "振り分けを取り消しました。";
        _executed = null;
        UndoCommand.NotifyCanExecuteChanged();
    }

    private bool CanConfirm() => _selectedImages.Count > 0;

    /// <summary>Records the confirmed character for every selected image so the library
    /// learns from it.</summary>
    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmDecisionAsync()
    {
        // The trimmed name is applied to every selected image, including an empty string if the
        // field was left blank.
        var chosen = CorrectedCharacter.Trim();
        // The work comes from the focused image only, yet it is recorded for the whole selection.
        var work = SelectedImage?.WorkSelection.ToString();
        var selected = _selectedImages.ToList(); // snapshot before update

        // Rows without an analysis are not recorded, but the loop below still marks them with the
        // chosen name.
        foreach (var vm in selected.Where(vm => vm.Analysis is not null))
            await Task.Run(() => _library.RecordDecision(vm.FullPath, vm.Analysis, chosen, work));

        // Reflect each image's confirmed character in its row without a full rescan.
        foreach (var vm in selected)
            vm.MarkLearned(chosen);

        // Learned names change only here, so only they are reloaded; the DB names
        // are not re-read.
        await RefreshLearnedCharacterNamesAsync();

        // Do NOT rescan: that would reset every row to unjudged.
        UpdateAccuracy();

        // Falls back to MainCharacter when the focused row has no label.
        var label = SelectedImage?.MainCharacterLabel ?? SelectedImage?.MainCharacter;
        Status = selected.Count == 1
            ? $"「{Path.GetFileName(selected[0].FullPath)}」を「{label}」として記録し、学習しました。{Accuracy}"
            : $"{selected.Count} 枚を「{label}」として記録し、学習しました。{Accuracy}";
    }

    [RelayCommand]
    private async Task ApplyLearningAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            Status = "学習を反映中（署名の再構築）…";
            // The learned-character count it returns appears only in the final status.
            var learned = await Task.Run(_library.ApplyLearning);

            // Every row is analysed again, one at a time off the UI thread, so each picks up the
            // rebuilt signatures.
            foreach (var vm in Images)
            {
                await Task.Run(() => vm.Analyze(_library));
            }

            UpdateAccuracy();
            Status = $"学習を反映しました（学習キャラ {learned} 体 / {Accuracy}）。";
        }
        catch (Exception ex)
        {
            Status = "学習反映に失敗: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task OptimizeWeightsAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            Status = "メイン判別の重みを最適化中…";
            var result = await Task.Run(_library.OptimizeWeights);

            // With fewer than five examples, nothing is re-analysed, even if the result claims
            // improvement.
            if (result.ExampleCount < 5)
            {
                Status = $"複数キャラの確定が不足（{result.ExampleCount} 件）。もう少し確定を積んでください。";
                return;
            }

            // Re-analyse so MainCharacter is recomputed with the new weights.
            if (result.Improved)
            {
                foreach (var vm in Images)
                    await Task.Run(() => vm.Analyze(_library));

                // Re-apply the automation gate to the re-analysed rows.
                foreach (var vm in Images)
                    vm.ApplyDisposition(_library);

                Status = $"重みを最適化: 精度 {result.BaselineAccuracy:P0} → {result.Accuracy:P0}（事例 {result.ExampleCount} 件）。再解析しました。";
            }
            else
            {
                Status = $"既定の重みが最良でした（精度 {result.Accuracy:P0} / 事例 {result.ExampleCount} 件）。";
            }
        }
        catch (Exception ex)
        {
            Status = "重み最適化に失敗: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void UpdateAccuracy()
    {
        var report = _library.GetAccuracy();
        // With no suggestions logged, the rates would have no base, so a fixed message is shown
        // instead.
        Accuracy = report.SuggestionCount == 0
            ? "学習ログなし"
            : $"一致率 {report.AgreementRate:P0}（{report.AgreementCount}/{report.SuggestionCount}）/ 確定精度 {report.ConfidentPrecision:P0}";
        RefreshGateInfo();
    }

    private void RefreshGateInfo()
    {
        var tuning = _library.Tuning;
        // The gate counts as set only when the target was met and a threshold exists; otherwise
        // every row goes to review.
        if (!tuning.TargetMet || tuning.ConfidenceThreshold is null)
        {
            GateInfo = tuning.SampleCount == 0
                ? "自動化ゲート: 未設定（全件レビュー）"
                : $"自動化ゲート: 目標{tuning.TargetPrecision:P0}未達（最良精度{tuning.MeasuredPrecision:P0}）→ 全件レビュー";
        }
        else
        {
            GateInfo = $"自動化ゲート: 確信度≥{tuning.ConfidenceThreshold:0.00} で自動（実測精度{tuning.MeasuredPrecision:P0} / 自動化率{tuning.ExpectedCoverage:P0}）";
        }
    }

    [RelayCommand]
    private void OptimizeAutomation()
    {
        // Tunes the confidence threshold against the user's target precision, e.g. 0.95, and
        // stores it in the library for ApplyDisposition to read.
        var tuning = _library.TuneAutomation(TargetPrecision);

        // Re-apply auto/review to current rows, then surface the gate.
        foreach (var vm in Images) vm.ApplyDisposition(_library);

        RefreshGateInfo();
        var autoCount = Images.Count(i => i.IsAutoSort);
        Status = tuning.TargetMet
            ? $"自動化を最適化: 確信度≥{tuning.ConfidenceThreshold:0.00}（精度{tuning.MeasuredPrecision:P0}）。現在 {autoCount}/{Images.Count} 件が自動対象。"
            : $"目標精度 {TargetPrecision:P0} に届く点がありません（サンプル{tuning.SampleCount}件）。確定を増やしてください。";
    }

    /// <summary>
    /// Sets Status and returns a null sorter when the destination is blank or nothing has been
    /// scanned; callers may use the sorter only after a true result.
    /// </summary>
    private bool TryCreateSorter(out FileSorter? sorter)
    {
        sorter = null;
        if (string.IsNullOrWhiteSpace(DestinationRoot))
        {
            Status = "振り分け先ルートが未選択です。";
            return false;
        }

        if (Images.Count == 0)
        {
            Status = "先にスキャンしてください。";
            return false;
        }

        sorter = new FileSorter(DestinationRoot, Template);
        return true;
    }
}
