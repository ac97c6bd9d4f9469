/*
 * Ties the core pieces into one library per DB. LoadDictionary reads character signatures from a
 * SQLite tag DB and rebuilds the identifier. Analyze reads the metadata, identifies candidates and
 * selects the main one. RecordDecision appends each user choice as a JSON line. The learning
 * methods reread that log, keep the latest entry for each image hash, and use it to extend
 * signatures, refit the weights, measure accuracy or tune the auto-sort gate. Call
 * UseDataDirectoryFor whenever the DB changes, because it moves the log and the weights file and
 * resets the gate to manual.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NAI.Core.Characters;
using NAI.Core.Learning;
using NAI.Core.Metadata;

namespace NAI.App.Services;

/// <summary>How often the suggestions agreed with what the user recorded.</summary>
public sealed record AccuracyReport(
    int SuggestionCount,
    int AgreementCount,
    double AgreementRate,
    double ConfidentPrecision);

/// <summary>
/// The program's library: the character dictionary from the Tag Manager DB, the analysis of each
/// image, and the learning data (decision log and main-selection weights) kept beside the DB.
/// </summary>
public sealed class LibraryService
{
    private const string DataFolderName = "NAI.App";
    private const double DefaultTargetPrecision = 0.95;

    /// <summary>
    /// Set by UseDataDirectoryFor, which the constructor calls, so this is never left empty once
    /// construction ends.
    /// </summary>
    private string _decisionsPath = string.Empty;
    /// <summary>
    /// Assigned in UseDataDirectoryFor before the constructor returns, which is why the
    /// null-forgiving initializer is enough.
    /// </summary>
    private MainWeightsStore _weightsStore = null!;
    private MainSelectionWeights _weights = MainSelectionWeights.Default;
    /// <summary>
    /// Starts as an empty dictionary, so an identifier exists before LoadDictionary runs.
    /// </summary>
    private CharacterDictionary _dictionary = new([]);
    private CharacterIdentifier _identifier;
    /// <summary>
    /// Holds the path the dictionary was loaded for, with a null path stored as empty. It stays
    /// null until the first load, so NeedsLoad is true even for a null path.
    /// </summary>
    private string? _loadedFor;

    public LibraryService()
    {
        // This first identifier gets no known-character tag map, unlike the identifiers built in
        // LoadDictionary and ApplyLearning.
        _identifier = new CharacterIdentifier(_dictionary);
        UseDataDirectoryFor(null);
    }

    public AutomationTuning Tuning { get; private set; } = AutomationTuning.Manual(DefaultTargetPrecision);

    public bool HasDictionary => CharacterCount > 0;

    public int CharacterCount => _dictionary.Count;

    /// <summary>
    /// The learning data follows the DB: a NAI.App folder beside the DB file, or in the user's
    /// ApplicationData folder when there is no DB.
    /// </summary>
    public void UseDataDirectoryFor(string? dbPath)
    {
        // Example: a DB at tags/tags.db puts the log at tags/NAI.App/decisions.jsonl and the
        // weights at tags/NAI.App/weights.json. GetFullPath first resolves a relative DB path
        // against the current directory.
        var directory = string.IsNullOrWhiteSpace(dbPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DataFolderName)
            : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dbPath))!, DataFolderName);
        _decisionsPath = Path.Combine(directory, "decisions.jsonl");
        _weightsStore = new MainWeightsStore(Path.Combine(directory, "weights.json"));
        // The weights are reloaded from the new folder and the gate goes back to manual, so tuning
        // done on another log never carries over. The dictionary itself is not reloaded here.
        _weights = _weightsStore.Load();
        Tuning = AutomationTuning.Manual(DefaultTargetPrecision);
    }

    /// <summary>
    /// A null path and an empty path compare equal here. A whitespace-only path differs from both,
    /// although LoadDictionary treats it as no DB.
    /// </summary>
    public bool NeedsLoad(string? dbPath) => _loadedFor != (dbPath ?? string.Empty);

    public void LoadDictionary(string? dbPath)
    {
        // A blank path gives an empty dictionary. Rebuilding the identifier from the DB alone
        // discards any signatures learned in ApplyLearning.
        _dictionary = string.IsNullOrWhiteSpace(dbPath) ? new CharacterDictionary([]) : SqliteCharacterRepository.Load(dbPath);
        _identifier = new CharacterIdentifier(_dictionary, _dictionary.BuildKnownCharacterTags());
        _loadedFor = dbPath ?? string.Empty;
    }

    public ImageAnalysis Analyze(string path)
    {
        var metadata = NaiMetadataReader.Read(path);
        var candidates = _identifier.Identify(metadata);
        // The selector is built on each call from the current weights, so weights adopted by
        // OptimizeWeights apply to the very next analysis.
        return new ImageAnalysis(metadata, candidates, new MainCharacterSelector(_weights).Select(candidates));
    }

    /// <summary>Automatic only when the gate is set and the main candidate reaches its threshold.</summary>
    public SortDisposition Disposition(ImageAnalysis analysis)
        => Tuning is { TargetMet: true, ConfidenceThreshold: { } threshold }
           && analysis.Main?.Main is { } main && main.Confidence >= threshold
            ? SortDisposition.AutoSort
            : SortDisposition.NeedsReview;

    public void RecordDecision(string path, ImageAnalysis analysis, string chosen, string? work)
    {
        // Main is null when no known candidate was chosen. The tags then come from the first
        // candidate, such as an Unknown block, so a new name can still learn them.
        var main = analysis.Main?.Main;
        var ranked = analysis.Main?.Ranked ?? [];
        // ImageHash is the hex SHA-256 of the file contents. The same image under another name
        // therefore counts as one image, and its later decision replaces the earlier one when the
        // log is read. Candidate features are kept only when two or more candidates were ranked,
        // because only then is there a main to choose between.
        var decision = new SortDecision
        {
            ImageHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))),
            FileName = Path.GetFileName(path),
            Tags = (main ?? analysis.Candidates.FirstOrDefault())?.BlockTags ?? [],
            SuggestedCharacter = main?.Name,
            SuggestedConfidence = main?.Confidence ?? 0,
            SuggestedConfident = analysis.Main?.IsConfident ?? false,
            ChosenCharacter = chosen,
            ChosenWork = work,
            MainAmongMulti = ranked.Count >= 2,
            MainCandidates = ranked.Count >= 2 ? [.. ranked.Select(s => CandidateFeatures.From(s.Candidate))] : [],
        };
        Directory.CreateDirectory(Path.GetDirectoryName(_decisionsPath)!);
        // Writes one JSON object per line and only appends. Earlier lines are never rewritten;
        // superseded entries are filtered out on read.
        File.AppendAllText(_decisionsPath, JsonSerializer.Serialize(decision) + Environment.NewLine);
    }

    public IReadOnlyList<CharacterNameEntry> GetLearnedCharacterNames() => CharacterNameIndex.FromDecisions(ReadDecisions());

    /// <summary>
    /// Rebuilds the signatures from the recorded decisions: a DB character gains the tags recorded
    /// under its name, any other name becomes a new signature. Returns the number of learned names.
    /// </summary>
    public int ApplyLearning()
    {
        // Decisions that name nothing or Unknown (trimmed, any case) are skipped. Names are
        // grouped case-insensitively, so "alice" and "Alice " share a group, whose key is the
        // first spelling seen.
        var groups = ReadDecisions()
            .Where(d => !string.IsNullOrWhiteSpace(d.ChosenCharacter)
                        && !string.Equals(d.ChosenCharacter.Trim(), "Unknown", StringComparison.OrdinalIgnoreCase))
            .GroupBy(d => d.ChosenCharacter.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Starts from _dictionary, which this method never replaces, so each call rebuilds from
        // the DB signatures instead of stacking on the previous result.
        var signatures = _dictionary.Characters.ToList();
        // Each new learned signature takes the next id down: -1, -2 and so on.
        long learnedId = -1;
        foreach (var group in groups)
        {
            var tags = group.SelectMany(d => d.Tags);
            // A DB signature with the same name gains the recorded tags as a union, and its name
            // and work stay unchanged.
            var index = signatures.FindIndex(s => string.Equals(s.Name, group.Key, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                signatures[index] = signatures[index] with { Tags = signatures[index].Tags.Concat(tags).ToHashSet(StringComparer.Ordinal) };
                continue;
            }
            // A new name takes its work from its latest decision that recorded one, and the work
            // stays null if none did.
            signatures.Add(new CharacterSignature
            {
                Id = learnedId--,
                Name = group.Key,
                Work = group.LastOrDefault(d => !string.IsNullOrWhiteSpace(d.ChosenWork))?.ChosenWork,
                Tags = tags.ToHashSet(StringComparer.Ordinal),
            });
        }

        // Only the identifier is replaced, so HasDictionary and CharacterCount still report the DB
        // dictionary.
        var dictionary = new CharacterDictionary(signatures);
        _identifier = new CharacterIdentifier(dictionary, dictionary.BuildKnownCharacterTags());
        // Returns the number of distinct names learned, counting both matched and new ones.
        return groups.Count;
    }

    /// <summary>Refits the main-selection weights on the logged decisions; improved weights are saved and used.</summary>
    public WeightOptimizationResult OptimizeWeights()
    {
        // Every logged decision becomes an example, including those without candidate features;
        // the optimizer does any filtering.
        var examples = ReadDecisions().Select(d => new MainSelectionExample(d.MainCandidates, d.ChosenCharacter)).ToList();
        var result = MainWeightOptimizer.Optimize(examples, _weights);
        // When Improved is false, neither the file nor the live weights change.
        if (result.Improved)
        {
            _weightsStore.Save(result.Weights);
            _weights = result.Weights;
        }
        return result;
    }

    public AccuracyReport GetAccuracy()
    {
        // Only decisions that carried a suggestion count. ConfidentPrecision uses the subset the
        // selector marked confident, and either rate is 0 when its subset is empty. Example: 6
        // suggestions with 5 agreements give a rate of 5/6.
        var suggested = ReadDecisions().Where(d => d.SuggestedCharacter is not null).ToList();
        var agreed = suggested.Count(d => d.IsAgreement);
        var confident = suggested.Where(d => d.SuggestedConfident).ToList();
        return new AccuracyReport(
            suggested.Count,
            agreed,
            suggested.Count == 0 ? 0 : (double)agreed / suggested.Count,
            confident.Count == 0 ? 0 : (double)confident.Count(d => d.IsAgreement) / confident.Count);
    }

    /// <summary>
    /// The result becomes the gate Disposition uses until the next tuning or the next
    /// UseDataDirectoryFor.
    /// </summary>
    public AutomationTuning TuneAutomation(double targetPrecision)
        => Tuning = ThresholdTuner.Tune(ReadDecisions(), targetPrecision);

    /// <summary>The logged decisions in file order, only the latest one kept for each image.</summary>
    private List<SortDecision> ReadDecisions()
    {
        if (!File.Exists(_decisionsPath)) return [];
        var all = File.ReadLines(_decisionsPath)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => JsonSerializer.Deserialize<SortDecision>(line)!)
            .ToList();
        // Maps each hash to the index of its last entry. Keeping only entries whose index matches
        // drops earlier decisions on the same image and preserves file order. Example: hashes h1,
        // h2, h1 keep the second and third entries.
        var latest = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < all.Count; i++) latest[all[i].ImageHash] = i;
        return [.. all.Where((d, i) => latest[d.ImageHash] == i)];
    }
}
