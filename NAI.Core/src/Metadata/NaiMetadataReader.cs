using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace NAI.Core.Metadata;

/// <summary>
/// Reads NAI generation parameters out of a PNG's text chunks (tEXt, and iTXt when uncompressed).
/// 'Source' is the model label, 'Description' the prompt, and 'Comment' a JSON object with the
/// full parameters.
/// </summary>
public static class NaiMetadataReader
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Never throws for an unreadable image: a file that is not a PNG, a truncated file or a
    /// Comment that is not a JSON object gives IsNovelAi false, so a scan goes on past it.
    /// </summary>
    public static NaiMetadata Read(string path)
    {
        Dictionary<string, string> texts;
        try
        {
            texts = ReadTextChunks(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new NaiMetadata();
        }

        var meta = new NaiMetadata
        {
            Source = texts.GetValueOrDefault("Source"),
            Prompt = texts.GetValueOrDefault("Description"),
        };
        if (!texts.TryGetValue("Comment", out var comment)) return meta;

        try
        {
            using var doc = JsonDocument.Parse(comment);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return meta;

            var caption = Child(Child(root, "v4_prompt"), "caption");
            var captions = new List<CharacterCaption>();
            if (Child(caption, "char_captions") is { ValueKind: JsonValueKind.Array } chars)
            {
                foreach (var c in chars.EnumerateArray())
                {
                    var center = Child(c, "centers") is { ValueKind: JsonValueKind.Array } centers && centers.GetArrayLength() > 0
                        ? centers[0]
                        : (JsonElement?)null;
                    captions.Add(new CharacterCaption(
                        String(c, "char_caption") ?? string.Empty, Number(center, "x"), Number(center, "y")));
                }
            }

            return meta with
            {
                IsNovelAi = true,
                Prompt = String(root, "prompt") ?? meta.Prompt,
                NegativePrompt = String(root, "uc"),
                Seed = (long?)Number(root, "seed"),
                Steps = (int?)Number(root, "steps"),
                Sampler = String(root, "sampler"),
                Scale = Number(root, "scale"),
                Width = (int?)Number(root, "width"),
                Height = (int?)Number(root, "height"),
                BaseCaption = String(caption, "base_caption"),
                CharacterCaptions = captions,
                ExtractedFrom = MetadataSource.TextChunk,
            };
        }
        catch (JsonException)
        {
            return meta;
        }
    }

    /// <summary>Keyword → text of every readable text chunk, the first of each keyword kept.</summary>
    private static Dictionary<string, string> ReadTextChunks(string path)
    {
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        using var stream = File.OpenRead(path);
        var header = new byte[8];
        stream.ReadExactly(header);
        if (!header.AsSpan().SequenceEqual(PngSignature)) return texts;

        while (true)
        {
            // Each chunk: length (big-endian), type, data, CRC. A cut-off file ends in EndOfStream.
            stream.ReadExactly(header);
            long length = BinaryPrimitives.ReadUInt32BigEndian(header);
            var type = Encoding.ASCII.GetString(header, 4, 4);
            if (type == "IEND") return texts;
            if (length + 4 > stream.Length - stream.Position) throw new EndOfStreamException();

            if (type is "tEXt" or "iTXt")
            {
                var data = new byte[length];
                stream.ReadExactly(data);
                if (ParseText(type, data) is { } text) texts.TryAdd(text.Keyword, text.Value);
                length = 0;
            }
            stream.Seek(length + 4, SeekOrigin.Current);
        }
    }

    /// <summary>tEXt: keyword NUL Latin-1 text. iTXt: keyword NUL flag method language NUL
    /// translated-keyword NUL UTF-8 text; a compressed iTXt is left out.</summary>
    private static (string Keyword, string Value)? ParseText(string type, byte[] data)
    {
        var nul = Array.IndexOf(data, (byte)0);
        if (nul <= 0) return null;
        var keyword = Encoding.Latin1.GetString(data, 0, nul);
        if (type == "tEXt") return (keyword, Encoding.Latin1.GetString(data, nul + 1, data.Length - nul - 1));

        if (nul + 2 >= data.Length || data[nul + 1] != 0) return null;
        var language = Array.IndexOf(data, (byte)0, nul + 3);
        var translated = language < 0 ? -1 : Array.IndexOf(data, (byte)0, language + 1);
        if (translated < 0) return null;
        return (keyword, Encoding.UTF8.GetString(data, translated + 1, data.Length - translated - 1));
    }

    private static JsonElement? Child(JsonElement? element, string name)
        => element is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var p) ? p : null;

    private static string? String(JsonElement? element, string name)
        => Child(element, name) is { ValueKind: JsonValueKind.String } p ? p.GetString() : null;

    private static double? Number(JsonElement? element, string name)
        => Child(element, name) is { ValueKind: JsonValueKind.Number } p ? p.GetDouble() : null;
}
