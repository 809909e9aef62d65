namespace FindWise.Data;

internal readonly record struct DriveFileCount(string Letter, long FileCount);

internal readonly record struct JournalPosition(ulong JournalId, long NextUsn);

/// <summary>Read-only questions about what the index holds.</summary>
internal static class IndexQueries
{
    /// <summary>One item per indexed drive, in drive order, with the number of rows indexed on it.</summary>
    public static List<DriveFileCount> GetDriveFileCounts(DatabaseService db)
    {
        var list = new List<DriveFileCount>();
        using var conn = db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT v.drive, (SELECT COUNT(*) FROM entries e WHERE e.drive = v.drive)
FROM volumes v ORDER BY v.drive;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new DriveFileCount(r.GetString(0), r.GetInt64(1)));
        return list;
    }

    /// <summary>The stored change-journal position of each indexed drive.</summary>
    public static Dictionary<string, JournalPosition> GetJournalPositions(DatabaseService db)
    {
        var map = new Dictionary<string, JournalPosition>(StringComparer.OrdinalIgnoreCase);
        using var conn = db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT drive, journal_id, next_usn FROM volumes;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) map[r.GetString(0)] = new JournalPosition((ulong)r.GetInt64(1), r.GetInt64(2));
        return map;
    }
}
