/*
 * Writes synthetic PNGs with text chunks and checks what NaiMetadataReader extracts, including the
 * nested v4_prompt character captions and their centres. Files that are not PNGs, are missing, are
 * truncated or carry malformed JSON must give non-NovelAI results instead of exceptions.
 */
using NAI.Core.Metadata;

namespace NAI.Tests;

public class MetadataReaderTests
{
    /// <summary>
    /// The second caption has an empty centres list, so its coordinates are read as null.
    /// </summary>
    private const string Comment = """
        {"prompt":"2girls, park","uc":"lowres","seed":3141592653,"steps":28,"sampler":"k_euler_ancestral",
         "scale":5.5,"width":832,"height":1216,
         "v4_prompt":{"caption":{"base_caption":"2girls, park","char_captions":[
           {"char_caption":"alice (wonder), smile","centers":[{"x":0.3,"y":0.5}]},
           {"char_caption":"bob (builder)","centers":[]}]}}}
        """;

    [Fact]
    public void ReadsEveryFieldOfANovelAiPng()
    {
        using var temp = new TempFolder();
        var path = temp.File("nai.png");
        // Comment is written with IText after an IDAT chunk, so the reader finds it past the image
        // data.
        File.WriteAllBytes(path, TestFiles.Png(
            TestFiles.Text("Source", "NovelAI Diffusion V4.5 1229B44F"),
            TestFiles.Text("Description", "2girls, park"),
            ("IDAT", [1, 2, 3]),
            TestFiles.IText("Comment", Comment)));

        var meta = NaiMetadataReader.Read(path);

        Assert.True(meta.IsNovelAi);
        Assert.Equal(MetadataSource.TextChunk, meta.ExtractedFrom);
        Assert.Equal(("NovelAI Diffusion V4.5 1229B44F", "2girls, park", "lowres"), (meta.Source, meta.Prompt, meta.NegativePrompt));
        Assert.Equal((3141592653L, 28, "k_euler_ancestral", 5.5), (meta.Seed, meta.Steps, meta.Sampler, meta.Scale));
        Assert.Equal((832, 1216, "2girls, park"), (meta.Width, meta.Height, meta.BaseCaption));
        Assert.Equal(
            [new CharacterCaption("alice (wonder), smile", 0.3, 0.5), new CharacterCaption("bob (builder)", null, null)],
            meta.CharacterCaptions);
    }

    [Fact]
    public void UnreadableFilesAreNotNovelAi()
    {
        using var temp = new TempFolder();
        var notPng = temp.File("note.png");
        File.WriteAllText(notPng, "just text, long enough to fill a header");
        var malformed = temp.File("bad.png");
        File.WriteAllBytes(malformed, TestFiles.Png(TestFiles.Text("Description", "1girl"), TestFiles.Text("Comment", "{ not json")));
        var truncated = temp.File("cut.png");
        var whole = TestFiles.Png(TestFiles.Text("Comment", Comment));
        // Cutting 60 bytes off the end leaves a file that ends inside its chunk data.
        File.WriteAllBytes(truncated, whole[..(whole.Length - 60)]);

        Assert.False(NaiMetadataReader.Read(notPng).IsNovelAi);
        Assert.False(NaiMetadataReader.Read(temp.File("missing.png")).IsNovelAi);
        var fromDescription = NaiMetadataReader.Read(malformed);
        Assert.False(fromDescription.IsNovelAi);
        Assert.Equal(MetadataSource.None, fromDescription.ExtractedFrom);
        // With bad Comment JSON, Description still fills Prompt, but the source stays None and the
        // file is not NovelAI.
        Assert.Equal("1girl", fromDescription.Prompt);
        Assert.False(NaiMetadataReader.Read(truncated).IsNovelAi);
    }
}
