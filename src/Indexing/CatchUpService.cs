using FindWise.Data;
using FindWise.Volumes;
using Microsoft.Data.Sqlite;

namespace FindWise.Indexing;

/// <summary>
/// Brings the index up to date with each drive's change journal since the stored position, or
/// reads the drive in full when there is no usable position.
/// </summary>
internal sealed class CatchUpService
{
    private readonly DatabaseService _db;

    public CatchUpService(DatabaseService db) { _db = db; }

    /// <summary>One summary per drive; the trigram table is rebuilt after any full rescan.</summary>
    public List<CatchUpSummary> CatchUpAll()
    {
        var indexer = new VolumeIndexer(_db);
        var positions = IndexQueries.GetJournalPositions(_db);
        var summaries = new List<CatchUpSummary>();

        foreach (var vol in VolumeEnumerator.Enumerate())
        {
            var drive = vol.DriveLetter;
            CatchUpSummary? summary = null;
            // A journal ID of 0 means no journal position was taken when the drive was indexed.
            if (positions.TryGetValue(drive, out var pos) && pos.JournalId != 0)
            {
                var (ok, changes, nextUsn) = MftReader.ReadChanges(drive, pos.JournalId, pos.NextUsn);
                if (ok)
                {
                    using var handle = MftReader.OpenVolumeForResolve(drive);
                    summary = ApplyChanges(drive, changes, nextUsn, frn => MftReader.ResolvePath(handle, frn));
                }
            }
            if (summary is null)
            {
                indexer.IndexVolume(vol);
                summary = new CatchUpSummary { Drive = drive, FullRescan = true };
            }
            Logger.Log($"[catch-up] {drive} full={summary.FullRescan} added={summary.Added} removed={summary.Removed} " +
                       $"repathed={summary.Repathed} updated={summary.Updated}");
            summaries.Add(summary);
        }

        if (summaries.Any(s => s.FullRescan)) indexer.RebuildTrigrams();
        return summaries;
    }

    /// <summary>
    /// Applies one batch of journal changes for a drive in one transaction, keeping the trigram
    /// table in step, and stores the new next USN. The last change of each FRN wins; resolve gives
    /// the item's current path (MftReader.ResolvePath on the running program).
    /// </summary>
    internal CatchUpSummary ApplyChanges(string drive, IEnumerable<MftReader.UsnChange> changes, long nextUsn,
        Func<ulong, (bool Found, string Path, bool IsDirectory)> resolve)
    {
        var summary = new CatchUpSummary { Drive = drive };
        var latest = new Dictionary<ulong, MftReader.UsnChange>();
        foreach (var c in changes) latest[c.Frn] = c;

        using var conn = _db.OpenConnection();
        using var tx = conn.BeginTransaction();
        foreach (var change in latest.Values)
        {
            var row = FindRow(tx, drive, change.Frn);
            // A delete needs no lookup: the item is gone either way.
            var (found, path, isDir) = MftReader.IsDelete(change.Reason) ? (false, "", false) : resolve(change.Frn);
            if (!found)
            {
                if (row is { } gone) { Remove(tx, gone.Id, gone.Name); summary.Removed++; }
                continue;
            }

            // The index always holds Windows paths, so the name follows the last backslash.
            var name = path[(path.LastIndexOf('\\') + 1)..];
            if (row is not { } old)
            {
                var id = (long)Run(tx, @"INSERT INTO entries (drive, frn, parent_frn, name, path, is_directory, depth, is_excluded)
VALUES ($d, $frn, $parent, $name, $path, $dir, $depth, $excluded) RETURNING id;",
                    ("$d", drive), ("$frn", (long)change.Frn), ("$parent", (long)change.ParentFrn), ("$name", name),
                    ("$path", path), ("$dir", isDir ? 1 : 0), ("$depth", VolumeIndexer.Depth(path)),
                    ("$excluded", VolumeIndexer.IsExcluded(path) ? 1 : 0))!;
                Run(tx, "INSERT INTO entries_fts (rowid, name) VALUES ($id, $name);", ("$id", id), ("$name", name));
                summary.Added++;
            }
            else if (old.Path != path)
            {
                Run(tx, "INSERT INTO entries_fts (entries_fts, rowid, name) VALUES ('delete', $id, $name);",
                    ("$id", old.Id), ("$name", old.Name));
                SetPath(tx, old.Id, path);
                Run(tx, "UPDATE entries SET name = $name, parent_frn = $parent WHERE id = $id;",
                    ("$id", old.Id), ("$name", name), ("$parent", (long)change.ParentFrn));
                Run(tx, "INSERT INTO entries_fts (rowid, name) VALUES ($id, $name);", ("$id", old.Id), ("$name", name));
                if (old.IsDirectory) RepathDescendants(tx, drive, old.Path, path);
                summary.Repathed++;
            }
            else
            {
                summary.Updated++;
            }
        }
        Run(tx, "UPDATE volumes SET next_usn = $usn WHERE drive = $d;", ("$usn", nextUsn), ("$d", drive));
        tx.Commit();
        return summary;
    }

    private static (long Id, string Name, string Path, bool IsDirectory)? FindRow(SqliteTransaction tx, string drive, ulong frn)
    {
        using var cmd = Command(tx, "SELECT id, name, path, is_directory FROM entries WHERE drive = $d AND frn = $frn;",
            ("$d", drive), ("$frn", (long)frn));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return (r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3) != 0);
    }

    private static void Remove(SqliteTransaction tx, long id, string name)
    {
        Run(tx, "INSERT INTO entries_fts (entries_fts, rowid, name) VALUES ('delete', $id, $name);", ("$id", id), ("$name", name));
        Run(tx, "DELETE FROM entries WHERE id = $id;", ("$id", id));
    }

    /// <summary>
    /// Rows below oldDir are those whose path lies between oldDir + "\" and oldDir + "]", since ']'
    /// follows '\' in code order; that range also uses the (drive, path) index.
    /// </summary>
    private static void RepathDescendants(SqliteTransaction tx, string drive, string oldDir, string newDir)
    {
        var moved = new List<(long Id, string Path)>();
        using (var cmd = Command(tx, "SELECT id, path FROM entries WHERE drive = $d AND path > $lo AND path < $hi;",
                   ("$d", drive), ("$lo", oldDir + "\\"), ("$hi", oldDir + "]")))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) moved.Add((r.GetInt64(0), r.GetString(1)));

        foreach (var (id, path) in moved)
            SetPath(tx, id, newDir + path[oldDir.Length..]);
    }

    private static void SetPath(SqliteTransaction tx, long id, string path) =>
        Run(tx, "UPDATE entries SET path = $path, depth = $depth, is_excluded = $excluded WHERE id = $id;",
            ("$id", id), ("$path", path), ("$depth", VolumeIndexer.Depth(path)),
            ("$excluded", VolumeIndexer.IsExcluded(path) ? 1 : 0));

    private static object? Run(SqliteTransaction tx, string sql, params (string Name, object Value)[] args)
    {
        using var cmd = Command(tx, sql, args);
        return cmd.ExecuteScalar();
    }

    private static SqliteCommand Command(SqliteTransaction tx, string sql, params (string Name, object Value)[] args)
    {
        var cmd = tx.Connection!.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }
}
