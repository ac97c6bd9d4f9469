/*
 * Stores one AppSettings object as indented JSON at a fixed path, which defaults to the user's
 * ApplicationData folder. Load returns a fresh default object when the file is missing or its JSON
 * is malformed, and other I/O errors propagate. Save creates the parent folder first, so the first
 * save works.
 */
using System.Text.Json;

namespace NAI.App.Services;

/// <summary>Keeps <see cref="AppSettings"/> as settings.json in the user's ApplicationData NAI.App folder.</summary>
public sealed class AppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public AppSettingsService()
        : this(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NAI.App", "settings.json"))
    {
    }

    public AppSettingsService(string path) => Path = path;

    public string Path { get; }

    /// <summary>A missing file or malformed JSON gives the defaults.</summary>
    public AppSettings Load()
    {
        if (!File.Exists(Path))
            return new AppSettings();
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path), JsonOptions) ?? new AppSettings();
        }
        catch (JsonException)
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        // This creates the folder before the first save and does nothing once the folder exists.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.WriteAllText(Path, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
