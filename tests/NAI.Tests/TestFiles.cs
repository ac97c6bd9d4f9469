/*
 * Provides disposable temp folders and writes the input files the tests read. Minimal PNGs are
 * built chunk by chunk, and a NovelAI-style PNG puts a JSON Comment into tEXt chunks through Png
 * and Text. A two-table SQLite tag DB matches what the repository queries. Each builder returns
 * the path it wrote, so tests can pass it straight on.
 */
using System.Buffers.Binary;
using System.Text;
using Microsoft.Data.Sqlite;

namespace NAI.Tests;

/// <summary>A temporary folder, deleted on dispose.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A GUID in the name gives each instance its own folder, so tests running in parallel never
    /// share files.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nai-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // Pooled SQLite connections keep DB files open. Clearing the pools first lets the
        // recursive delete remove them, which would otherwise fail on a locked file.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Path, recursive: true);
    }
}

/// <summary>Builds the files the program reads: PNGs with text chunks and a tag-manager DB.</summary>
public static class TestFiles
{
    public static byte[] Png(params (string Type, byte[] Data)[] chunks)
    {
        var bytes = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        byte[] ihdr = [0, 0, 0, 1, 0, 0, 0, 1, 8, 2, 0, 0, 0];
        // IHDR is always first and IEND always last, with the caller's chunks between them in the
        // given order.
        foreach (var (type, data) in chunks.Prepend(("IHDR", ihdr)).Append(("IEND", [])))
        {
            var length = new byte[4];
            // The length field counts only the data bytes, not the type or CRC.
            BinaryPrimitives.WriteUInt32BigEndian(length, (uint)data.Length);
            bytes.AddRange(length);
            bytes.AddRange(Encoding.ASCII.GetBytes(type));
            bytes.AddRange(data);
            bytes.AddRange(new byte[4]); // CRC, not checked by the reader
        }
        return [.. bytes];
    }

    /// <summary>
    /// tEXt data is the Latin-1 keyword, a NUL separator, then the text.
    /// </summary>
    public static (string, byte[]) Text(string keyword, string text) => ("tEXt", Encoding.Latin1.GetBytes(keyword + "\0" + text));

    /// <summary>An uncompressed iTXt chunk: keyword, flag 0, method 0, empty language and translated keyword.</summary>
    public static (string, byte[]) IText(string keyword, string text)
        => ("iTXt", [.. Encoding.Latin1.GetBytes(keyword), 0, 0, 0, 0, 0, .. Encoding.UTF8.GetBytes(text)]);

    /// <summary>A NovelAI-style PNG whose Comment holds the prompt, seed and character captions.</summary>
    public static string NaiPng(string path, long seed, string baseCaption, params (string Caption, double X, double Y)[] characters)
    {
        // Anonymous-type property names become the JSON keys as written. Each character gets one
        // center point.
        var comment = System.Text.Json.JsonSerializer.Serialize(new
        {
            prompt = baseCaption,
            seed,
            v4_prompt = new
            {
                caption = new
                {
                    base_caption = baseCaption,
                    char_captions = characters.Select(c => new { char_caption = c.Caption, centers = new[] { new { x = c.X, y = c.Y } } }),
                },
            },
        });
        System.IO.File.WriteAllBytes(path, Png(Text("Source", "NovelAI Diffusion V4.5 1229B44F"), Text("Comment", comment)));
        return path;
    }

    /// <summary>A tag-manager DB with the two tables that SqliteCharacterRepository reads.</summary>
    public static string TagDb(string path, params (long Id, string? Name, string? Work, int Appearance, int? Standard, string Tags)[] groups)
    {
        // Opening the connection creates the file if it does not exist.
        using var connection = new SqliteConnection($"Data Source={path}");
        connection.Open();
        using var create = connection.CreateCommand();
        // tags stores one row per group holding the whole comma-separated tag string, not one row
        // per tag.
        create.CommandText = """
            CREATE TABLE tag_groups (id INTEGER PRIMARY KEY, name TEXT, work_name TEXT,
                is_character_appearance INTEGER, is_character_appearance_standard INTEGER);
            CREATE TABLE tags (group_id INTEGER, tag_text TEXT);
            """;
        create.ExecuteNonQuery();
        foreach (var g in groups)
        {
            using var insert = connection.CreateCommand();
            // Both inserts run in one command and share the $id parameter, which links the tags
            // row to its group.
            insert.CommandText = """
                INSERT INTO tag_groups VALUES ($id, $name, $work, $appearance, $standard);
                INSERT INTO tags VALUES ($id, $tags);
                """;
            insert.Parameters.AddWithValue("$id", g.Id);
            // Null values are mapped to DBNull so the column is stored as SQL NULL, as group 3
            // needs.
            insert.Parameters.AddWithValue("$name", (object?)g.Name ?? DBNull.Value);
            insert.Parameters.AddWithValue("$work", (object?)g.Work ?? DBNull.Value);
            insert.Parameters.AddWithValue("$appearance", g.Appearance);
            insert.Parameters.AddWithValue("$standard", (object?)g.Standard ?? DBNull.Value);
            insert.Parameters.AddWithValue("$tags", g.Tags);
            insert.ExecuteNonQuery();
        }
        return path;
    }
}
