using NAI.Core.Characters;
using NAI.Core.Metadata;

namespace NAI.Core.Sorting;

/// <summary>
/// Converts <c>(FilePath, NaiMetadata, MainSelection, CreatedAt)</c> into
/// a flat <c>Dictionary&lt;string, string&gt;</c>.
/// </summary>
public static class SortTokenBuilder
{
    /// <summary>The default template.</summary>
    public const string DefaultTemplate = @"{Work}\{Character}\{yyyy}-{MM}\{OriginalName}.{Ext}";

    public const string Unknown = "Unknown";

    public static IReadOnlyDictionary<string, string> Build(
        string sourcePath,
        NaiMetadata meta,
        MainSelection? main = null,
        DateTime? created = null,
        ConfirmedCharacter? confirmed = null)
    {
        // Without an explicit date, this uses the file's last write time, or the current time if
        // the file is missing.
        var date = created ?? SafeCreationTime(sourcePath);

        // A confirmed character takes priority; MainSelection is used otherwise.
        var mainCandidate = main?.Main;

        // Keys ignore case, so {work} also matches. A confirmed character's Work wins even when
        // null, giving "Unknown" rather than the selection's work.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // {Work}: copyright name
            ["Work"] = Fallback(confirmed is not null ? confirmed.Work : mainCandidate?.Signature?.Work),

            // {Character}: character name
            ["Character"] = Fallback(confirmed?.Name ?? mainCandidate?.Name),

            // {Model}: normalized model name
            ["Model"] = Fallback(NormalizeModel(meta.Source)),

            // {Seed}: an absent value is kept as null.
            ["Seed"] = meta.Seed is null ? null! : meta.Seed.Value.ToString(),
            ["Sampler"] = meta.Sampler,

            // {yyyy}{MM}{dd}
            ["yyyy"] = date.ToString("yyyy"),
            ["MM"] = date.ToString("MM"),
            ["dd"] = date.ToString("dd"),

            ["OriginalName"] = Path.GetFileNameWithoutExtension(sourcePath),
            ["Ext"] = Path.GetExtension(sourcePath).TrimStart('.'),
        };
    }

    /// <summary>
    /// Normalizes the model label into V4/V4.5/V3/Furry. The XMP source is the
    /// source of truth for the model.
    /// </summary>
    public static string? NormalizeModel(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return null;
        }

        var v = source.ToLowerInvariant();
        // This is checked before "v4", since every "v4.5" label also contains "v4" and would
        // otherwise become V4.
        if (v.Contains("v4.5") || v.Contains("v4_5"))
        {
            return "V4.5";
        }

        if (v.Contains("v4"))
        {
            return "V4";
        }

        if (v.Contains("v3"))
        {
            return "V3";
        }

        if (v.Contains("furry"))
        {
            return "Furry";
        }

        // Unrecognized labels pass through trimmed, keeping their original casing.
        return source.Trim();
    }

    private static string Fallback(string? value)
        => string.IsNullOrWhiteSpace(value) ? Unknown : value;

    private static DateTime SafeCreationTime(string path)
    {
        try
        {
            return File.Exists(path) ? File.GetLastWriteTime(path) : DateTime.Now;
        }
        catch
        {
            // Any error reading the file falls back to the current time.
            return DateTime.Now;
        }
    }
}
