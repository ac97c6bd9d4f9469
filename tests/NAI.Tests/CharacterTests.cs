/*
 * Checks the character layer from the bottom up. It covers tag normalisation, IDF-based dictionary
 * ranking, the map of tags that name exactly one character, identification per caption, and
 * main-character selection. Signatures and candidates are built in memory, so no files are
 * involved.
 */
using NAI.Core.Characters;
using NAI.Core.Metadata;
using NAI.Core.Text;

namespace NAI.Tests;

public class CharacterTests
{
    /// <summary>
    /// Builds a signature with an ordinal tag set and leaves Work unset.
    /// </summary>
    private static CharacterSignature Signature(long id, string name, params string[] tags)
        => new() { Id = id, Name = name, Tags = tags.ToHashSet(StringComparer.Ordinal) };

    [Fact]
    public void TagNormalizerReadsWeightsBracesAndSdForms()
    {
        // Normalisation strips weight syntax, braces, brackets and parentheses. It lowercases and
        // turns underscores into spaces, but keeps a qualifier such as "(blue archive)".
        Assert.Equal("long hair", TagNormalizer.ToCoreTag("1.2::Long_Hair::"));
        Assert.Equal("blue eyes", TagNormalizer.ToCoreTag("{{blue_eyes}}"));
        Assert.Equal("red", TagNormalizer.ToCoreTag("[red]"));
        Assert.Equal("smile", TagNormalizer.ToCoreTag("(Smile:1.5)"));
        Assert.Equal("emi (blue archive)", TagNormalizer.ToCoreTag("emi_(blue_archive)"));

        // Each brace level multiplies the weight by 1.05, so {{tag}} is 1.1025, and a bracket
        // gives 0.95. Explicit numeric weights are read as written.
        Assert.Equal(1.2, TagNormalizer.EmphasisWeight("1.2::tag::"));
        Assert.Equal(1.5, TagNormalizer.EmphasisWeight("(tag:1.5)"));
        Assert.Equal(1.05 * 1.05, TagNormalizer.EmphasisWeight("{{tag}}"), 9);
        Assert.Equal(0.95, TagNormalizer.EmphasisWeight("[tag]"), 9);
        Assert.Equal(1.0, TagNormalizer.EmphasisWeight("tag"));

        // Splitting drops empty entries and blocks that normalise to nothing, such as {}.
        Assert.Equal(["1girl", "smile", "red hair"], TagNormalizer.SplitPrompt("1girl, , {smile}, 1.3::red_hair::, {}"));
    }

    [Fact]
    public void DictionaryRanksByIdfAndHonoursTheScoreFloor()
    {
        // Three characters share the generic tags, so a rare shared tag outweighs them.
        var dictionary = new CharacterDictionary(
        [
            Signature(1, "A", "common", "generic", "generic2", "a1"),
            Signature(2, "B", "common", "generic", "generic2", "b1"),
            Signature(3, "C", "common", "c1", "rare"),
            Signature(4, "D", "common", "generic", "generic2", "d1") with { IsStandard = true },
        ]);
        var prompt = new HashSet<string> { "common", "generic", "generic2", "rare" };

        // C matches common and rare, and rare belongs to one signature. D, A and B match common,
        // generic and generic2, which three or more signatures share. D and A tie on score, and
        // the expected order puts the IsStandard signature D first.
        var ranked = dictionary.Rank(prompt);
        Assert.Equal(["C", "D", "A", "B"], ranked.Select(r => r.Character.Name));
        Assert.Equal(ranked[1].Score, ranked[2].Score, 12);

        var top = ranked[0].Score;
        // minScore is inclusive: the top score itself still matches, and anything above it matches
        // nothing.
        Assert.Equal("C", dictionary.BestMatch(prompt, minScore: top)!.Character.Name);
        Assert.Null(dictionary.BestMatch(prompt, minScore: top + 1e-9));
        // A tag that no signature has gives an empty ranking.
        Assert.Empty(dictionary.Rank(new HashSet<string> { "unseen" }));
    }

    [Fact]
    public void KnownCharacterTagsKeepCharacterShapedTagsWithOneOwner()
    {
        var dictionary = new CharacterDictionary(
        [
            Signature(1, "Emi", "emi (blue archive)", "shared (series)", "halo"),
            Signature(2, "Yuzu", "yuzu (blue archive)", "shared (series)"),
        ]);

        // "shared (series)" has two owners and "halo" is not character-shaped, so only the two
        // unique tags remain.
        var known = dictionary.BuildKnownCharacterTags();

        Assert.Equal(2, known.Count);
        Assert.Equal("Emi", known["emi (blue archive)"]);
        Assert.Equal("Yuzu", known["yuzu (blue archive)"]);
    }

    [Fact]
    public void IdentifierNamesEachCharacterCaption()
    {
        var dictionary = new CharacterDictionary(
        [
            Signature(1, "Emi", "emi (blue archive)", "pink hair", "halo"),
            Signature(2, "Bob", "hard hat", "overalls", "beard"),
        ]);
        // With the known-tag map, emi_(blue_archive) names Emi directly after normalisation, at
        // confidence 0.95.
        var identifier = new CharacterIdentifier(dictionary, dictionary.BuildKnownCharacterTags());
        var meta = new NaiMetadata
        {
            BaseCaption = "2people, outdoors, hard hat",
            CharacterCaptions =
            [
                new CharacterCaption("emi_(blue_archive), smile", 0.3, 0.5),
                new CharacterCaption("{hard hat}, overalls, beard", 0.7, 0.5),
                new CharacterCaption("cat ears, scarf", null, null),
            ],
        };

        // Produces one candidate per character caption, in caption order.
        var candidates = identifier.Identify(meta);

        Assert.Equal(3, candidates.Count);
        Assert.Equal(("Emi", IdentificationMethod.KnownTag, 0.95), (candidates[0].Name, candidates[0].Method, candidates[0].Confidence));
        Assert.Equal(0.3, candidates[0].CenterX);
        // The centre comes from the caption, and Emi's tag does not appear in the base caption.
        Assert.False(candidates[0].InBaseCaption);

        Assert.Equal(IdentificationMethod.Dictionary, candidates[1].Method);
        Assert.Equal("Bob", candidates[1].Signature!.Name);
        Assert.Equal(1, candidates[1].BlockOrder);
        // Bob's caption is the second one (order 1), and hard hat also appears in the base
        // caption.
        Assert.True(candidates[1].InBaseCaption);
        // The emphasis mean covers three tags: {hard hat} is 1.05 and the other two are 1.0,
        // giving 3.05/3.
        Assert.Equal((1.05 + 1 + 1) / 3, candidates[1].EmphasisMean, 9);

        Assert.True(candidates[2].IsUnknown);
        Assert.Equal("Unknown", candidates[2].Name);
        // A caption with no match becomes Unknown but keeps its tags for learning.
        Assert.Equal(["cat ears", "scarf"], candidates[2].BlockTags);
    }

    [Fact]
    public void IdentifierFallsBackToTheWholePromptWithoutCaptions()
    {
        var dictionary = new CharacterDictionary([Signature(1, "Bob", "hard hat", "overalls")]);
        // Without character captions, the whole prompt forms one block at order 0 with no
        // position.
        var candidates = new CharacterIdentifier(dictionary).Identify(new NaiMetadata { Prompt = "hard hat, overalls" });

        var only = Assert.Single(candidates);
        Assert.Equal(("Bob", 0), (only.Name, only.BlockOrder));
        Assert.Null(only.CenterX);
    }

    private static CharacterCandidate Person(string name, int order, double? x, double? y, double confidence = 0.9, int tags = 10)
        => new()
        {
            Name = name, Method = IdentificationMethod.KnownTag, Confidence = confidence,
            BlockOrder = order, CenterX = x, CenterY = y, TagCount = tags,
        };

    [Fact]
    public void SelectorPicksTheMainAndJudgesConfidence()
    {
        var selector = new MainCharacterSelector();
        var unknown = new CharacterCandidate { Name = "Unknown", BlockOrder = 0 };

        // One person: unknowns are left out, and confidence rests on the candidate's own.
        var single = selector.Select([unknown, Person("A", 1, null, null, confidence: 0.95)]);
        Assert.Equal("A", single.Main!.Name);
        Assert.True(single.IsConfident);
        Assert.Single(single.Ranked);
        // A single low-confidence person is not confident.
        Assert.False(selector.Select([Person("A", 0, null, null, confidence: 0.3)]).IsConfident);
        // When the only candidates are unknowns, there is no main.
        Assert.Null(selector.Select([unknown]).Main);

        // Central, first and larger: 0.80 against 0.30.
        var clear = selector.Select([Person("Corner", 1, 0, 0, tags: 5), Person("Center", 0, 0.5, 0.5)]);
        Assert.Equal("Center", clear.Main!.Name);
        Assert.True(clear.IsConfident);
        Assert.Equal(["Center", "Corner"], clear.Ranked.Select(r => r.Candidate.Name));

        // 0.80 against 0.75: the margin is below 0.1.
        var close = selector.Select([Person("Center", 0, 0.5, 0.5), Person("Near", 0, 0.6, 0.5)]);
        Assert.Equal("Center", close.Main!.Name);
        Assert.False(close.IsConfident);
    }
}
