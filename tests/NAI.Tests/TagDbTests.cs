/*
 * Checks how tag-manager data becomes character names: loading characters and names from a SQLite
 * tag DB, ranking name search hits, building learned names from sort decisions, and finding the
 * tag DB from a settings file. Each test builds its inputs on disk or in memory and checks the
 * results.
 */
using NAI.Core.Characters;
using NAI.Core.Integration;
using NAI.Core.Learning;

namespace NAI.Tests;

public class TagDbTests
{
    [Fact]
    public void RepositoryLoadsCharactersAndNamesFromTheTagDb()
    {
        using var temp = new TempFolder();
        // The rows probe the loader's edge cases. The "c " and "01 " prefixes are expected to be
        // stripped, group 3 has null name and standard, and group 4 has appearance 0, so a count
        // of 3 means it is skipped.
        var db = TestFiles.TagDb(temp.File("tags.db"),
            (1, "c Alice", "01 Wonder", 1, 0, "alice_(wonder), blue dress, {apron}"),
            (2, "Bob", "Builder", 1, 1, "bob (builder), hard hat"),
            (3, null, null, 1, null, "mystery"),
            (4, "Scenery", null, 0, 0, "tree"));

        var dictionary = SqliteCharacterRepository.Load(db);

        Assert.Equal(3, dictionary.Count);
        var alice = dictionary.Characters.Single(c => c.Id == 1);
        Assert.Equal(("Alice", "Wonder", false), (alice.Name, alice.Work, alice.IsStandard));
        // Order() makes the check independent of load order. The expected tags show underscores
        // turned into spaces and braces removed.
        Assert.Equal(["alice (wonder)", "apron", "blue dress"], alice.Tags.Order());
        Assert.True(dictionary.Characters.Single(c => c.Id == 2).IsStandard);
        Assert.Equal(string.Empty, dictionary.Characters.Single(c => c.Id == 3).Name);

        var names = SqliteCharacterRepository.LoadNames(db);
        // Only two names are expected, in this order, so the nameless group 3 gives no entry.
        Assert.Equal(["Bob", "Alice"], names.Select(n => n.Name));
        Assert.Equal("Wonder", names[1].Work);
        Assert.All(names, n => Assert.Equal(CharacterNameSource.TagManager, n.Source));

        // A missing path must throw rather than silently open or create an empty database.
        Assert.Throws<FileNotFoundException>(() => SqliteCharacterRepository.Load(temp.File("missing.db")));
    }

    [Fact]
    public void NameIndexRanksPrefixSubstringWorkAndCuratedBeforeLearned()
    {
        // Six entries but a count of 5: the learned "ALICE" is expected to merge into the curated
        // "Alice".
        var index = new CharacterNameIndex(
        [
            new CharacterNameEntry("alicia", null, CharacterNameSource.Learned),
            new CharacterNameEntry("Bob", "Alice Story"),
            new CharacterNameEntry("Malice", null),
            new CharacterNameEntry("Alice", "Wonder"),
            new CharacterNameEntry("ALICE", null, CharacterNameSource.Learned),
            new CharacterNameEntry("アリス", null),
        ]);

        Assert.Equal(5, index.Count);
        // For "ali" the expected order is: prefix match "Alice", substring "Malice", "Bob" matched
        // only by its work, and learned "alicia" last despite being a prefix match.
        Assert.Equal(["Alice", "Malice", "Bob", "alicia"], index.Search("ali").Select(e => e.Name));
        Assert.DoesNotContain(index.Search("alice"), e => e.IsLearned);
        // Hiragana and half-width katakana queries must both find the katakana entry.
        Assert.Equal("アリス", Assert.Single(index.Search("ありす")).Name);
        Assert.Equal("アリス", Assert.Single(index.Search("ｱﾘｽ")).Name);
        // An empty query still returns entries, capped by max.
        Assert.Equal(2, index.Search("", max: 2).Count);
    }

    [Fact]
    public void LearnedNamesComeFromDecisionsWithTheirLatestWork()
    {
        SortDecision Decision(string chosen, string? work) => new() { ImageHash = chosen, FileName = "f.png", ChosenCharacter = chosen, ChosenWork = work };

        // "unknown" and blank names are dropped. The three Alice spellings merge under the first
        // spelling, and the last work "Z" wins over the earlier "X" and blank " ".
        var learned = CharacterNameIndex.FromDecisions(
            [Decision("Alice", "X"), Decision("unknown", "Y"), Decision(" ", null), Decision("Bob", null), Decision("alice", " "), Decision("ALICE ", "Z")]);

        Assert.Equal([("Alice", "Z"), ("Bob", null)], learned.Select(e => (e.Name, e.Work)));
        Assert.All(learned, e => Assert.True(e.IsLearned));
    }

    [Fact]
    public void LocatorPrefersTheRecordedDbThenTheDefault()
    {
        using var temp = new TempFolder();
        var settings = temp.File("settings.json");
        Assert.Null(NatmDbLocator.TryLocate(temp.Path));

        var defaultDb = temp.File("default.naitags.db");
        File.WriteAllText(defaultDb, "");
        var moved = temp.File("moved.db");
        File.WriteAllText(moved, "");
        // With $$ the single braces stay literal JSON, and Serialize quotes and escapes the path,
        // so Windows backslashes survive.
        File.WriteAllText(settings, $$"""{"LastDatabasePath": {{System.Text.Json.JsonSerializer.Serialize(moved)}}}""");
        Assert.Equal(moved, NatmDbLocator.TryLocate(temp.Path));

        File.Delete(moved);
        // Once the recorded file is gone, the default DB in the folder is used instead.
        Assert.Equal(defaultDb, NatmDbLocator.TryLocate(temp.Path));

        File.WriteAllText(settings, "{ not json");
        // Malformed settings must not throw and must fall back to the default.
        Assert.Equal(defaultDb, NatmDbLocator.TryLocate(temp.Path));
    }
}
