/*
 * Keeps the app's local SQLite state in three tables: key-value pairs such as the access token and
 * the profile, the claims that tie local paths to cloud folders and objects, and a journal of
 * activity rows. Every public method goes through Execute or Query. Each of those opens a fresh
 * unpooled connection, runs the schema script, runs one parameterized statement and closes the
 * connection, so nothing is held between calls and no call order is needed. Claim paths pass
 * through Normalize on both write and lookup, and the key ignores case, so "C:\Sync\" and
 * "c:\sync" are the same claim.
 */
using Core.Storage.Config;
using Microsoft.Data.Sqlite;

namespace Core.Storage.Database;

public enum ClaimKind
{
    File,
    Folder
}

/// <summary>A local path tied to a cloud folder (Folder) or to a cloud object (File).</summary>
public sealed record Claim(
    string ExternalPath, ClaimKind Kind, string? ObjectID, string ContainerID, string CloudPath,
    string Name, long Size, string? Checksum, DateTimeOffset SyncedAt);

/// <summary>One row of the activity journal.</summary>
public sealed record JournalEntry(string Type, string Path, int Added, int Updated, int Deleted, int Unchanged);

/// <summary>
/// The local state: core.db in <see cref="CoreConfig.RootDir"/>, made on first use. External paths
/// are stored without a trailing separator and compared ignoring case.
/// </summary>
public static class CoreDatabase
{
    /// <summary>
    /// Runs on every connection; IF NOT EXISTS makes it a no-op once the tables exist. NOCASE on
    /// external_path makes the key, equality lookups and ordering on that column ignore case, for
    /// ASCII letters only.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS claims (
          external_path TEXT PRIMARY KEY COLLATE NOCASE, kind TEXT NOT NULL, object_id TEXT,
          container_id TEXT NOT NULL, cloud_path TEXT NOT NULL, name TEXT NOT NULL, size INTEGER NOT NULL,
          checksum TEXT, synced_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS journal (
          id INTEGER PRIMARY KEY AUTOINCREMENT, type TEXT NOT NULL, path TEXT NOT NULL, added INTEGER NOT NULL,
          updated INTEGER NOT NULL, deleted INTEGER NOT NULL, unchanged INTEGER NOT NULL, at TEXT NOT NULL);
        """;

    /// <summary>
    /// This column order must match the positional reads in ReadClaim and the value order in
    /// SaveClaim.
    /// </summary>
    private const string ClaimColumns =
        "external_path, kind, object_id, container_id, cloud_path, name, size, checksum, synced_at";

    /// <summary>
    /// Null when the key has no row.
    /// </summary>
    public static string? ReadState(string key) =>
        Query("SELECT value FROM state WHERE key = $key", reader => reader.GetString(0), ("$key", key))
            .FirstOrDefault();

    /// <summary>Stores the value under the key; a null value removes the key.</summary>
    public static void WriteState(string key, string? value)
    {
        if (value is null)
        {
            Execute("DELETE FROM state WHERE key = $key", ("$key", key));
            return;
        }

        // An upsert: a second write to the same key overwrites the value instead of failing on the
        // primary key.
        Execute("INSERT INTO state (key, value) VALUES ($key, $value) ON CONFLICT(key) DO UPDATE SET value = $value",
            ("$key", key), ("$value", value));
    }

    /// <summary>The cloud path of the folder that the local folder is tied to, or null.</summary>
    public static string? ResolveCloudPath(string localPath) =>
        ResolveClaimForExternalPath(localPath) is { Kind: ClaimKind.Folder } claim ? claim.CloudPath : null;

    /// <summary>
    /// The argument is normalized the same way as on save, so a trailing separator or surrounding
    /// whitespace still finds the claim.
    /// </summary>
    public static Claim? ResolveClaimForExternalPath(string path) =>
        Query($"SELECT {ClaimColumns} FROM claims WHERE external_path = $path", ReadClaim,
            ("$path", Normalize(path))).FirstOrDefault();

    /// <summary>
    /// INSERT OR REPLACE keeps one claim per normalized path, so saving the same path again, in any
    /// letter case, replaces the whole row. Kind is stored by enum name and the sync time in
    /// round-trip "O" format, and ReadClaim parses both back.
    /// </summary>
    public static void SaveClaim(Claim claim) =>
        Execute($"INSERT OR REPLACE INTO claims ({ClaimColumns}) VALUES ($path, $kind, $object, $container, $cloud, $name, $size, $checksum, $at)",
            ("$path", Normalize(claim.ExternalPath)), ("$kind", claim.Kind.ToString()), ("$object", claim.ObjectID),
            ("$container", claim.ContainerID), ("$cloud", claim.CloudPath), ("$name", claim.Name),
            ("$size", claim.Size), ("$checksum", claim.Checksum), ("$at", claim.SyncedAt.ToString("O")));

    /// <summary>
    /// Deleting a path that has no claim changes nothing.
    /// </summary>
    public static void DeleteClaim(string externalPath) =>
        Execute("DELETE FROM claims WHERE external_path = $path", ("$path", Normalize(externalPath)));

    /// <summary>
    /// Rows are ordered by path under the column's NOCASE collation.
    /// </summary>
    public static List<Claim> Claims(ClaimKind kind) =>
        Query($"SELECT {ClaimColumns} FROM claims WHERE kind = $kind ORDER BY external_path", ReadClaim,
            ("$kind", kind.ToString()));

    /// <summary>One page of all claims, files first, and the number of claims.</summary>
    public static (List<Claim> Page, long Total) ClaimsPage(long pageSize, long page) =>
        (Query($"SELECT {ClaimColumns} FROM claims ORDER BY kind, external_path LIMIT $limit OFFSET $offset", ReadClaim,
                ("$limit", pageSize), ("$offset", page * pageSize)),
            Query("SELECT COUNT(*) FROM claims", reader => reader.GetInt64(0)).Single());

    /// <summary>
    /// Stamped with the current UTC time. LatestJournal does not return that time.
    /// </summary>
    public static void Journal(JournalEntry entry) =>
        Execute("INSERT INTO journal (type, path, added, updated, deleted, unchanged, at) VALUES ($type, $path, $added, $updated, $deleted, $unchanged, $at)",
            ("$type", entry.Type), ("$path", entry.Path), ("$added", entry.Added), ("$updated", entry.Updated),
            ("$deleted", entry.Deleted), ("$unchanged", entry.Unchanged), ("$at", DateTimeOffset.UtcNow.ToString("O")));

    /// <summary>The latest journal entries, newest first.</summary>
    public static List<JournalEntry> LatestJournal(int count) =>
        Query("SELECT type, path, added, updated, deleted, unchanged FROM journal ORDER BY id DESC LIMIT $count",
            reader => new JournalEntry(reader.GetString(0), reader.GetString(1), reader.GetInt32(2),
                reader.GetInt32(3), reader.GetInt32(4), reader.GetInt32(5)),
            ("$count", count));

    /// <summary>
    /// Trims whitespace, then every trailing slash or backslash: " C:\Sync\\ " becomes "C:\Sync",
    /// and a bare "/" becomes the empty string.
    /// </summary>
    private static string Normalize(string path) => path.Trim().TrimEnd('/', '\\');

    /// <summary>
    /// Reads by position in ClaimColumns order. A NULL object_id or checksum comes back as null,
    /// and an unknown kind name makes Enum.Parse throw.
    /// </summary>
    private static Claim ReadClaim(SqliteDataReader reader) => new(
        reader.GetString(0), Enum.Parse<ClaimKind>(reader.GetString(1)),
        reader.IsDBNull(2) ? null : reader.GetString(2), reader.GetString(3), reader.GetString(4),
        reader.GetString(5), reader.GetInt64(6), reader.IsDBNull(7) ? null : reader.GetString(7),
        DateTimeOffset.Parse(reader.GetString(8), System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Creates the folder and the database file when needed. Pooling is off, so disposing the
    /// connection closes the file. The caller owns the returned connection and must dispose it.
    /// </summary>
    private static SqliteConnection Open()
    {
        Directory.CreateDirectory(CoreConfig.RootDir);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(CoreConfig.RootDir, "core.db"),
            Pooling = false
        }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = Schema;
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Binds each named parameter; a null value is sent as DBNull, so SQLite stores NULL.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, string sql, (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    /// <summary>
    /// Each call commits on its own, and consecutive calls are not grouped in a transaction.
    /// </summary>
    private static void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var connection = Open();
        using var command = Command(connection, sql, parameters);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// All rows are read into a list before the reader and the connection are disposed, so callers
    /// get detached data and can apply FirstOrDefault or Single to it.
    /// </summary>
    private static List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] parameters)
    {
        using var connection = Open();
        using var command = Command(connection, sql, parameters);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
        {
            rows.Add(read(reader));
        }

        return rows;
    }
}
