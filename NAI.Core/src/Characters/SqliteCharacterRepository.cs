/*
 * Reads character data from a Tag Manager SQLite file opened read-only. Load runs two queries over
 * groups flagged as character appearances. The first builds a map from id to name, work and
 * standard flag. The second splits each group's tag text with TagNormalizer.SplitPrompt into a
 * per-group set, and the two are then merged into a CharacterDictionary. LoadNames runs a single
 * ordered query for names, and both share OpenReadOnly and the same name and work cleanup.
 */
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using NAI.Core.Text;

namespace NAI.Core.Characters;

/// <summary>
/// Tag Manager DB からキャラクター辞書とキャラクター名一覧を読む。
/// </summary>
public static partial class SqliteCharacterRepository
{
    // 名前先頭の「c 」接頭と、作品名先頭の並び順の数字を剥がす。
    [GeneratedRegex(@"^\s*c\s+", RegexOptions.IgnoreCase)]
    private static partial Regex NamePrefixRegex();

    /// <summary>
    /// Removes one leading run of digits and the whitespace after it, so "03 Title" becomes
    /// "Title". Digits with no following whitespace are kept.
    /// </summary>
    [GeneratedRegex(@"^\s*\d+\s+")]
    private static partial Regex WorkSortPrefixRegex();

    /// <summary>
    /// Tag Manager DB からキャラクター辞書を読む。
    /// </summary>
    public static CharacterDictionary Load(string dbPath)
    {
        var signatures = new List<CharacterSignature>();
        // The connection stays open until both readers have finished and the dictionary has been
        // built.
        using (var connection = OpenReadOnly(dbPath))
        {
            // キャラクター登場扱いのグループ。
            var rows = new Dictionary<long, (string Name, string? Work, bool IsStandard)>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    """
                    SELECT id, name, work_name, is_character_appearance_standard
                    FROM tag_groups
                    WHERE is_character_appearance = 1
                    """;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var id = reader.GetInt64(0);
                    // A null name becomes an empty string and the row is kept. LoadNames skips
                    // such rows instead.
                    var name = CleanName(reader.IsDBNull(1) ? string.Empty : reader.GetString(1));
                    var work = reader.IsDBNull(2) ? null : CleanWork(reader.GetString(2));
                    // A null flag counts as not standard, and any nonzero integer counts as
                    // standard.
                    var isStandard = !reader.IsDBNull(3) && reader.GetInt64(3) != 0;
                    // Keyed by id, so a repeated id would keep the last row. These keys decide
                    // which groups the tag pass accepts.
                    rows[id] = (name, work, isStandard);
                }
            }

            // 各グループに属するタグ文字列を分割して集める。
            var tagsById = rows.Keys.ToDictionary(
                id => id,
                _ => new HashSet<string>(StringComparer.Ordinal));
            // Every group from the first query already has an empty set, so a group with no tag
            // rows still ends up with an empty Tags set.
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    """
                    SELECT t.group_id, t.tag_text
                    FROM tags t
                    JOIN tag_groups g ON g.id = t.group_id
                    WHERE g.is_character_appearance = 1
                    """;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var groupId = reader.GetInt64(0);
                    // Null tag text is ignored. A group_id missing from the first query's results
                    // is skipped rather than added.
                    if (!reader.IsDBNull(1) && tagsById.TryGetValue(groupId, out var tags))
                    {
                        // Splitting happens per row and the set is ordinal. A tag repeated across
                        // rows is stored once, while tags that differ only in case are both kept.
                        foreach (var tag in TagNormalizer.SplitPrompt(reader.GetString(1)))
                        {
                            tags.Add(tag);
                        }
                    }
                }
            }
            // Indexing tagsById cannot miss, because it was built from the same keys as rows.
            foreach (var (groupId, (name, work, isStandard)) in rows)
            {
                signatures.Add(new CharacterSignature
                {
                    Id = groupId,
                    Name = name,
                    Work = work,
                    IsStandard = isStandard,
                    Tags = tagsById[groupId],
                });
            }

            return new CharacterDictionary(signatures);
        }
    }

    /// <summary>
    /// キャラクター名の一覧。標準のキャラクターを先に、次に id 順で返す。
    /// </summary>
    public static IReadOnlyList<CharacterNameEntry> LoadNames(string dbPath)
    {
        // Unlike Load, no tags are read, and the ordering is done in SQL rather than in code.
        using var connection = OpenReadOnly(dbPath);
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT name, work_name
            FROM tag_groups
            WHERE is_character_appearance = 1
            ORDER BY is_character_appearance_standard DESC, id
            """;
        var list = new List<CharacterNameEntry>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Rows with a null name are skipped here, whereas Load keeps them with an empty name.
            if (reader.IsDBNull(0))
            {
                continue;
            }
            var name = CleanName(reader.GetString(0));
            // A work that is empty after cleanup, such as "12 ", is stored as null by the check
            // below. Load keeps that empty string as it is.
            var work = reader.IsDBNull(1) ? null : CleanWork(reader.GetString(1));
            list.Add(new CharacterNameEntry(
                name,
                string.IsNullOrEmpty(work) ? null : work,
                CharacterNameSource.TagManager));
        }
        return list;
    }

    private static SqliteConnection OpenReadOnly(string dbPath)
    {
        // A missing file throws FileNotFoundException carrying the path, before any connection
        // object is created.
        if (!File.Exists(dbPath))
        {
            throw new FileNotFoundException("Tag Manager DB が見つかりません。", dbPath);
        }
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly,
        }.ToString());
        // If Open fails, the connection is disposed before rethrowing, so callers only ever
        // receive an open connection, which they must dispose.
        try
        {
            conn.Open();
            return conn;
        }
        catch
        {
            conn.Dispose();
            throw;
        }
    }

    /// <summary>
    /// One leading "c" prefix is removed, ignoring case, and the rest is trimmed. For example, " C
    /// Foo " becomes "Foo".
    /// </summary>
    private static string CleanName(string raw) => NamePrefixRegex().Replace(raw, string.Empty).Trim();

    private static string CleanWork(string raw) => WorkSortPrefixRegex().Replace(raw, string.Empty).Trim();
}
