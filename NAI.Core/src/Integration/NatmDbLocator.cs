using System;
using System.IO;
using System.Text.Json;

namespace NAI.Core.Integration;

/// <summary>
/// Finds the NAI Auto Tag Manager (NATM) tag database so the character library and build pipeline
/// never need a hardcoded or hand-typed path.
/// </summary>
/// <remarks>
/// <para>
/// NATM keeps its data in the per-user <see cref="Environment.SpecialFolder.ApplicationData"/>
/// folder, so its database lives wherever that user's AppData resolves — not at some fixed
/// <c>C:\Users\&lt;name&gt;\...</c> path. So discovery is an environment lookup, not a constant.
/// </para>
/// <para>
/// Resolution order:
/// <list type="number">
///   <item>the path NATM itself recorded (<c>LastDatabasePath</c> in its <c>settings.json</c>) —
///   catches non-default / relocated databases;</item>
///   <item>the default <c>default.naitags.db</c> in the same folder.</item>
/// </list>
/// </para>
/// </remarks>
public static class NatmDbLocator
{
    /// <summary>NATM's per-user data folder.</summary>
    public static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "NovelAITagManager");

    /// <summary>
    /// Returns the NATM database path, or <c>null</c> when no database is found for this
    /// machine/profile.
    /// </summary>
    public static string? TryLocate() => TryLocate(SettingsDirectory);

    /// <summary>Testable core: <paramref name="settingsDirectory"/> is NATM's AppData folder.</summary>
    public static string? TryLocate(string settingsDirectory)
    {
        // The recorded path wins only if the file still exists. A stale or relocated-then-deleted
        // path falls through to the default database.
        string? recorded = TryReadLastDatabasePath(Path.Combine(settingsDirectory, "settings.json"));
        if (!string.IsNullOrWhiteSpace(recorded) && File.Exists(recorded))
            return recorded;

        string defaultDb = Path.Combine(settingsDirectory, "default.naitags.db");
        // Returns null only when neither the recorded path nor the default file exists.
        return File.Exists(defaultDb) ? defaultDb : null;
    }

    /// <summary>Reads <c>LastDatabasePath</c> from NATM's <c>settings.json</c>, if present.</summary>
    private static string? TryReadLastDatabasePath(string settingsPath)
    {
        if (!File.Exists(settingsPath)) return null;
        // An unreadable file, a locked file or malformed JSON is treated like a missing settings
        // file so that discovery still reaches the default. Any other exception propagates.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
            // A LastDatabasePath that is present but not a string, such as a JSON null or a
            // number, yields null instead of throwing.
            return doc.RootElement.TryGetProperty("LastDatabasePath", out var prop)
                && prop.ValueKind == JsonValueKind.String
                ? prop.GetString()
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
