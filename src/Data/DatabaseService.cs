using System.IO;
using Microsoft.Data.Sqlite;

namespace FindWise.Data;

/// <summary>
/// The SQLite index: one row per indexed drive in volumes (with its journal position), one row per
/// file or folder in entries, and the FTS5 trigram table entries_fts over the names.
/// </summary>
internal sealed class DatabaseService
{
    private readonly string _path;
    private readonly string _connectionString;

    /// <summary>The database lives at AppInfo.DatabasePath unless another path is given.</summary>
    public DatabaseService(string? path = null)
    {
        _path = path ?? AppInfo.DatabasePath;
        _connectionString = new SqliteConnectionStringBuilder { DataSource = _path }.ToString();
    }

    /// <summary>Creates the folder, the schema where missing, and switches the file to WAL mode.</summary>
    public void Initialize()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS volumes (
    drive       TEXT PRIMARY KEY,
    volume_guid TEXT NOT NULL,
    journal_id  INTEGER NOT NULL,
    next_usn    INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS entries (
    id           INTEGER PRIMARY KEY,
    drive        TEXT NOT NULL,
    frn          INTEGER NOT NULL,
    parent_frn   INTEGER NOT NULL,
    name         TEXT NOT NULL,
    path         TEXT NOT NULL,
    is_directory INTEGER NOT NULL,
    depth        INTEGER NOT NULL,
    is_excluded  INTEGER NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ix_entries_drive_frn ON entries (drive, frn);
CREATE INDEX IF NOT EXISTS ix_entries_drive_path ON entries (drive, path);
CREATE VIRTUAL TABLE IF NOT EXISTS entries_fts USING fts5 (
    name, content='entries', content_rowid='id', tokenize='trigram'
);";
        cmd.ExecuteNonQuery();
    }

    /// <summary>Returns an open connection; the caller disposes it.</summary>
    public SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Turns typed text into an FTS5 expression of its distinct trigrams joined by OR, each quoted
    /// with inner quotes doubled, so "repo" gives "rep" OR "epo". A name holding only some of the
    /// trigrams is still a candidate; ranking sorts it last.
    /// </summary>
    public static string BuildTrigramQuery(string text)
    {
        var grams = new List<string>();
        for (int i = 0; i + 3 <= text.Length; i++)
        {
            var g = text.Substring(i, 3);
            if (!grams.Contains(g, StringComparer.OrdinalIgnoreCase)) grams.Add(g);
        }
        if (grams.Count == 0) grams.Add(text);
        return string.Join(" OR ", grams.Select(g => "\"" + g.Replace("\"", "\"\"") + "\""));
    }
}
