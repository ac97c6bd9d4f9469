/*
 * Exercises the app services on real files in a temporary folder: a two-character tag DB,
 * generated NovelAI PNGs, the decision log and weights beside the DB, and a settings file. The
 * tests follow the order the services need. They point the data directory at the DB before loading
 * it, then analyse, record and learn.
 */
using NAI.App.Services;
using NAI.Core.Learning;

namespace NAI.Tests;

public class AppServicesTests
{
    /// <summary>
    /// Adds an Alice row and a Bob row. The DB sits in a db subfolder, so the NAI.App data folder
    /// is created beside it inside the temp folder.
    /// </summary>
    private static string TagDb(TempFolder temp)
    {
        Directory.CreateDirectory(temp.File("db"));
        return TestFiles.TagDb(temp.File(Path.Combine("db", "tags.db")),
            (1, "Alice", "Wonder", 1, 1, "alice (wonder), blue dress, apron"),
            (2, "Bob", "Builder", 1, 0, "bob (builder), hard hat, overalls, beard"));
    }

    [Fact]
    public void ScanRecordLearnAndGateRunEndToEnd()
    {
        using var temp = new TempFolder();
        var db = TagDb(temp);
        var library = new LibraryService();
        library.UseDataDirectoryFor(db);
        // Nothing is loaded yet, so NeedsLoad is true; after loading it is false.
        Assert.True(library.NeedsLoad(db));
        library.LoadDictionary(db);
        Assert.False(library.NeedsLoad(db));
        Assert.Equal(2, library.CharacterCount);

        var alices = Enumerable.Range(0, 5)
            .Select(i => TestFiles.NaiPng(temp.File($"alice{i}.png"), i, "1girl", ("alice (wonder), smile", 0.5, 0.5)))
            .ToList();
        var bobish = TestFiles.NaiPng(temp.File("bobish.png"), 7, "1boy", ("hard hat, overalls", 0.5, 0.5));
        var stranger = TestFiles.NaiPng(temp.File("new.png"), 8, "1girl", ("green hair, cat ears, scarf", 0.5, 0.5));

        var alice = library.Analyze(alices[0]);
        Assert.Equal("Alice", alice.Main!.Main!.Name);
        var bob = library.Analyze(bobish);
        Assert.Equal("Bob", bob.Main!.Main!.Name);
        // Bob is found from his outfit tags alone, not from his character tag, so his confidence
        // lands below the gate's 0.95.
        Assert.InRange(bob.Main.Main.Confidence, 0.3, 0.94);
        var unknown = library.Analyze(stranger);
        Assert.Null(unknown.Main!.Main);

        // This first decision on alice0 disagrees, but the later Alice record for the same file
        // supersedes it.
        library.RecordDecision(alices[0], alice, "Bob", "Builder");
        foreach (var path in alices) library.RecordDecision(path, library.Analyze(path), "Alice", "Wonder");
        // Dave is a new name for Bob's tags, recorded with an empty work.
        library.RecordDecision(bobish, bob, "Dave", "");
        library.RecordDecision(stranger, unknown, "Carol", "Cats");

        // Bob is missing because his only decision was superseded.
        Assert.Equal(["Alice", "Dave", "Carol"], library.GetLearnedCharacterNames().Select(n => n.Name));

        // Three names are learned: Alice extends her DB signature, while Dave and Carol become new
        // signatures.
        Assert.Equal(3, library.ApplyLearning());
        var learned = library.Analyze(stranger).Main!.Main!;
        Assert.Equal(("Carol", "Cats"), (learned.Name, learned.Signature!.Work));

        // Before tuning the gate is manual, so even a confident Alice needs review.
        Assert.Equal(SortDisposition.NeedsReview, library.Disposition(alice));
        // The tuning data is six suggestions: five Alice agreements and the Dave override of Bob.
        var tuning = library.TuneAutomation(0.95);
        Assert.True(tuning.TargetMet);
        Assert.Equal(0.95, tuning.ConfidenceThreshold);
        Assert.Equal(SortDisposition.AutoSort, library.Disposition(alice));
        // Bob's confidence is below 0.95 and the stranger has no main, so both stay under review.
        Assert.Equal(SortDisposition.NeedsReview, library.Disposition(bob));
        Assert.Equal(SortDisposition.NeedsReview, library.Disposition(unknown));

        var accuracy = library.GetAccuracy();
        // Six suggestions, five for Alice and one for Bob; the stranger had none and is left out.
        Assert.Equal((6, 5), (accuracy.SuggestionCount, accuracy.AgreementCount));
        Assert.Equal(5.0 / 6, accuracy.AgreementRate, 9);
        Assert.Equal(5.0 / 6, accuracy.ConfidentPrecision, 9);

        // Pointing the data directory again resets the gate, even for the same DB.
        library.UseDataDirectoryFor(db);
        Assert.False(library.Tuning.TargetMet);
    }

    [Fact]
    public void OptimizedWeightsPickTheChosenMainAndPersist()
    {
        using var temp = new TempFolder();
        var db = TagDb(temp);
        var library = new LibraryService();
        library.UseDataDirectoryFor(db);
        library.LoadDictionary(db);
        // Alice is central and first; the user always picks Bob, the one in the base caption.
        var pictures = Enumerable.Range(0, 5).Select(i => TestFiles.NaiPng(temp.File($"pair{i}.png"), i, "hard hat, outdoors",
            ("alice (wonder), blue dress, apron, smile", 0.5, 0.5), ("{{bob (builder)}}, {{hard hat}}", 0.9, 0.9))).ToList();
        Assert.Equal("Alice", library.Analyze(pictures[0]).Main!.Main!.Name);
        foreach (var path in pictures) library.RecordDecision(path, library.Analyze(path), "Bob", "Builder");

        // All five two-character pictures were recorded as Bob, the candidate the default weights
        // rank second.
        var result = library.OptimizeWeights();

        Assert.True(result.Improved);
        Assert.Equal((5, 1.0), (result.ExampleCount, result.Accuracy));
        // The new weights take effect at once. Because they are saved beside the DB, a fresh
        // service loads them too.
        Assert.Equal("Bob", library.Analyze(pictures[0]).Main!.Main!.Name);
        var restarted = new LibraryService();
        restarted.UseDataDirectoryFor(db);
        restarted.LoadDictionary(db);
        Assert.Equal("Bob", restarted.Analyze(pictures[0]).Main!.Main!.Name);
    }

    [Fact]
    public void SettingsLoadBackAndMalformedFilesGiveDefaults()
    {
        using var temp = new TempFolder();
        var service = new AppSettingsService(Path.Combine(temp.Path, "NAI.App", "settings.json"));
        // No file exists yet, so Load returns the defaults.
        Assert.True(service.Load().AutoOnly);

        service.Save(new AppSettings { DbPath = "/data/tags.db", TargetPrecision = 0.9, AutoOnly = false, WindowWidth = 800, WindowMaximized = true });
        var loaded = service.Load();
        Assert.Equal(("/data/tags.db", 0.9, false, 800.0, true), (loaded.DbPath, loaded.TargetPrecision, loaded.AutoOnly, loaded.WindowWidth, loaded.WindowMaximized));
        // KeepUnknown was never set and keeps its default of true.
        Assert.True(loaded.KeepUnknown);

        // Malformed JSON gives the defaults instead of an exception.
        File.WriteAllText(service.Path, "{ not json");
        var defaults = service.Load();
        Assert.Equal((0.95, true, true, null), (defaults.TargetPrecision, defaults.AutoOnly, defaults.KeepUnknown, defaults.WindowWidth));
    }
}
