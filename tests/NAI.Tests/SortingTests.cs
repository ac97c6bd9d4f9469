/*
 * Tests the sorting path. SortTokenBuilder turns a file, its metadata and the selected or
 * confirmed character into template tokens. PathTemplateEngine renders a relative path from a
 * template. FileSorter plans, executes and undoes copies and moves under a root, and the last test
 * runs that whole cycle on real files.
 */
using NAI.Core.Characters;
using NAI.Core.Metadata;
using NAI.Core.Sorting;

namespace NAI.Tests;

public class SortingTests
{
    [Fact]
    public void TokensPreferTheConfirmedCharacterAndNormaliseTheModel()
    {
        var main = new MainSelection
        {
            Main = new CharacterCandidate
            {
                Name = "Alice", Method = IdentificationMethod.Dictionary,
                Signature = new CharacterSignature { Id = 1, Name = "Alice", Work = "Wonder", Tags = new HashSet<string>() },
            },
        };
        var meta = new NaiMetadata { Source = "NovelAI Diffusion V4.5 1229B44F", Seed = 42 };
        var created = new DateTime(2026, 3, 9);

        // Tokens come from the main's signature work and name, a normalised model and the seed.
        // Lookups succeed for both "character" and "Character", so token keys ignore case.
        var suggested = SortTokenBuilder.Build("/in/pic.png", meta, main, created);
        Assert.Equal(("Wonder", "Alice", "V4.5", "42"), (suggested["Work"], suggested["character"], suggested["Model"], suggested["Seed"]));
        Assert.Equal(("2026", "03", "pic", "png"), (suggested["yyyy"], suggested["MM"], suggested["OriginalName"], suggested["Ext"]));

        // A confirmed name replaces the suggestion entirely, so Alice's work is not reused and
        // Work becomes Unknown. Model is also Unknown because the metadata has no source.
        var confirmed = SortTokenBuilder.Build("/in/pic.png", new NaiMetadata(), main, created, new ConfirmedCharacter("Bob"));
        Assert.Equal(("Unknown", "Bob", "Unknown"), (confirmed["Work"], confirmed["Character"], confirmed["Model"]));

        // Model names are matched loosely: v4_5 maps to V4.5, extra words such as Curated are
        // dropped, and an unmatched name is only trimmed.
        Assert.Equal(["V4.5", "V4", "V3", "Furry", "Custom"],
            new[] { "nai v4_5", "NovelAI Diffusion V4 Curated", "Anime V3", "furry diffusion", " Custom " }.Select(SortTokenBuilder.NormalizeModel));
    }

    [Fact]
    public void TemplateSplitsValuesIntoFoldersAndCleansSegments()
    {
        var tokens = new Dictionary<string, string>
        {
            ["Work"] = "Series/Season 2",
            ["Character"] = "a\0b. ",
            ["OriginalName"] = "../pic",
            ["Ext"] = "png",
        };

        // A slash in a value makes a subfolder and a missing token renders as nothing. NUL becomes
        // an underscore, trailing dots and spaces are trimmed, and a ".." segment is removed.
        var relative = PathTemplateEngine.BuildRelative(@"{Work}\{Character}\{Missing}{OriginalName}.{Ext}", tokens);

        Assert.Equal(Path.Combine("Series", "Season 2", "a_b", "pic.png"), relative);
    }

    [Fact]
    public void SorterNumbersCollisionsSkipsFilesInPlaceAndUndoes()
    {
        using var temp = new TempFolder();
        var root = Directory.CreateDirectory(temp.File("out")).FullName;
        string Source(string dir, string name)
        {
            var path = Path.Combine(Directory.CreateDirectory(temp.File(dir)).FullName, name);
            File.WriteAllText(path, dir + name);
            return path;
        }
        var first = Source("a", "pic.png");
        var second = Source("b", "pic.png");
        var taken = Source("c", "old.png");
        var inPlace = Source("out", "kept.png");
        File.WriteAllText(Path.Combine(root, "old.png"), "already there");
        var sorter = new FileSorter(root, "{OriginalName}.{Ext}");
        SortRequest Request(string path) => new(path, SortTokenBuilder.Build(path, new NaiMetadata()));

        // The second pic.png gets a " (2)" suffix. old.png already exists in the root, so it
        // becomes "old (2)". kept.png already sits at its target and is skipped.
        var plan = sorter.BuildPlan([Request(first), Request(second), Request(taken), Request(inPlace)]);

        Assert.Equal(["pic.png", "pic (2).png", "old (2).png", "kept.png"], plan.Select(a => Path.GetFileName(a.Target)));
        Assert.Equal([false, true, true, false], plan.Select(a => a.WasCollision));
        Assert.True(plan[3].IsSkipped);

        // Copy leaves the sources in place, and Undo removes the copies but not the skipped
        // in-place file.
        var copied = FileSorter.Execute(plan, SortMode.Copy);
        Assert.Equal([SortOutcome.Copied, SortOutcome.Copied, SortOutcome.Copied, SortOutcome.Skipped], copied.Select(a => a.Outcome));
        Assert.Equal("bpic.png", File.ReadAllText(plan[1].Target));
        Assert.True(File.Exists(first));
        FileSorter.Undo(copied);
        Assert.False(File.Exists(plan[0].Target));
        Assert.True(File.Exists(inPlace));

        // Move takes the sources away, and Undo moves them back.
        var moved = FileSorter.Execute(plan, SortMode.Move);
        Assert.False(File.Exists(first));
        Assert.Equal("apic.png", File.ReadAllText(plan[0].Target));
        FileSorter.Undo(moved);
        Assert.Equal("apic.png", File.ReadAllText(first));
        Assert.False(File.Exists(plan[0].Target));

        // A file that appears after planning is never overwritten.
        File.WriteAllText(plan[0].Target, "newcomer");
        // The target exists when the move runs, so the move fails with an error and the newcomer
        // stays unchanged.
        var failed = FileSorter.Execute(plan.Take(1), SortMode.Move);
        Assert.Equal(SortOutcome.Failed, failed[0].Outcome);
        Assert.NotNull(failed[0].Error);
        Assert.Equal("newcomer", File.ReadAllText(plan[0].Target));
    }
}
