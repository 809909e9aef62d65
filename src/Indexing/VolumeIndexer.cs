using System.Diagnostics;
using FindWise.Data;
using FindWise.Volumes;
using Microsoft.Data.Sqlite;

namespace FindWise.Indexing;

/// <summary>
/// Full index of a drive: its journal position, every MFT record with its built path, written in
/// one transaction that replaces the drive's rows and its volumes row.
/// </summary>
internal sealed class VolumeIndexer
{
    // Top-level folders few people search; they and everything below them are marked excluded.
    private static readonly string[] ExcludedRoots = ["Windows", "$Recycle.Bin", "System Volume Information"];

    private readonly DatabaseService _db;

    public VolumeIndexer(DatabaseService db) { _db = db; }

    /// <summary>
    /// The journal position is taken before the read, so changes made during the read are picked up
    /// by the next catch-up.
    /// </summary>
    public IndexResult IndexVolume(VolumeInfo volume)
    {
        var (journalId, nextUsn) = MftReader.QueryJournal(volume.DriveLetter);
        var sw = Stopwatch.StartNew();
        var records = MftReader.Enumerate(volume.DriveLetter);
        sw.Stop();
        return WriteRecords(volume.DriveLetter, volume.VolumeGuid, records, journalId, nextUsn, sw.ElapsedMilliseconds);
    }

    /// <summary>Replaces the drive's rows with the records map as read by MftReader.Enumerate.</summary>
    internal IndexResult WriteRecords(string driveLetter, string volumeGuid,
        IReadOnlyDictionary<ulong, MftRecord> records, ulong journalId, long nextUsn, long readMs)
    {
        var sw = Stopwatch.StartNew();
        var built = PathResolver.BuildPaths(records, driveLetter);
        int excluded = 0;

        using var conn = _db.OpenConnection();
        using var tx = conn.BeginTransaction();
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM entries WHERE drive = $d; DELETE FROM volumes WHERE drive = $d;";
            del.Parameters.AddWithValue("$d", driveLetter);
            del.ExecuteNonQuery();
        }
        using (var ins = conn.CreateCommand())
        {
            ins.Transaction = tx;
            ins.CommandText = @"INSERT INTO entries (drive, frn, parent_frn, name, path, is_directory, depth, is_excluded)
VALUES ($d, $frn, $parent, $name, $path, $dir, $depth, $excluded);";
            ins.Parameters.AddWithValue("$d", driveLetter);
            var pFrn = ins.Parameters.Add("$frn", SqliteType.Integer);
            var pParent = ins.Parameters.Add("$parent", SqliteType.Integer);
            var pName = ins.Parameters.Add("$name", SqliteType.Text);
            var pPath = ins.Parameters.Add("$path", SqliteType.Text);
            var pDir = ins.Parameters.Add("$dir", SqliteType.Integer);
            var pDepth = ins.Parameters.Add("$depth", SqliteType.Integer);
            var pExcluded = ins.Parameters.Add("$excluded", SqliteType.Integer);
            foreach (var e in built.Entries)
            {
                bool isExcluded = IsExcluded(e.Path);
                if (isExcluded) excluded++;
                pFrn.Value = (long)e.Frn;
                pParent.Value = (long)e.ParentFrn;
                pName.Value = records[e.Frn].Name;
                pPath.Value = e.Path;
                pDir.Value = e.IsDirectory ? 1 : 0;
                pDepth.Value = Depth(e.Path);
                pExcluded.Value = isExcluded ? 1 : 0;
                ins.ExecuteNonQuery();
            }
        }
        using (var vol = conn.CreateCommand())
        {
            vol.Transaction = tx;
            vol.CommandText = "INSERT INTO volumes (drive, volume_guid, journal_id, next_usn) VALUES ($d, $guid, $jid, $usn);";
            vol.Parameters.AddWithValue("$d", driveLetter);
            vol.Parameters.AddWithValue("$guid", volumeGuid);
            vol.Parameters.AddWithValue("$jid", (long)journalId);
            vol.Parameters.AddWithValue("$usn", nextUsn);
            vol.ExecuteNonQuery();
        }
        tx.Commit();
        sw.Stop();

        Logger.Log($"[index] {driveLetter} {built.Entries.Count:N0} rows ({excluded:N0} excluded, {built.Orphaned:N0} orphaned), read {readMs} ms, insert {sw.ElapsedMilliseconds} ms");
        return new IndexResult
        {
            RowsInserted = built.Entries.Count,
            ExcludedCount = excluded,
            ReadMs = readMs,
            InsertMs = sw.ElapsedMilliseconds,
        };
    }

    /// <summary>Rebuilds the trigram table from entries; run once after all drives are written.</summary>
    public void RebuildTrigrams()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO entries_fts (entries_fts) VALUES ('rebuild');";
        cmd.ExecuteNonQuery();
    }

    /// <summary>Separators after the drive root: "C:\a" is 1, "C:\a\b.txt" is 2.</summary>
    internal static int Depth(string path) => path.Count(c => c == '\\');

    /// <summary>True for an excluded top-level folder ("C:\Windows") and everything below it.</summary>
    internal static bool IsExcluded(string path)
    {
        int start = path.IndexOf('\\') + 1;
        int end = path.IndexOf('\\', start);
        var top = end < 0 ? path[start..] : path[start..end];
        return ExcludedRoots.Contains(top, StringComparer.OrdinalIgnoreCase);
    }
}
