/*
 * Matches the trimmed query against the SQLite entries full-text index, fetches up to 600
 * candidates in the index's rank order, then reorders them. It either re-ranks them by how closely
 * each name matches the query or sorts them by a chosen mode. It then returns the first limit hits
 * with the elapsed time and the pre-trim pool size. Queries shorter than three characters after
 * trimming return an empty result without opening a connection.
 */
using FindWise.Data;
using Microsoft.Data.Sqlite;

namespace FindWise.Search;

internal readonly record struct SearchHit(string Name, string Path, bool IsDirectory, int Depth);

internal sealed class SearchResult
{
    public required List<SearchHit> Hits { get; init; }
    public required long ElapsedMs { get; init; }
    /// <summary>
    /// Number of rows fetched from SQL before trimming to limit: 600 when the cap was reached, and
    /// 0 for short queries.
    /// </summary>
    public required int CandidatePoolSize { get; init; }
}

internal sealed class SearchService
{
    private readonly DatabaseService _db;
    private const int CandidatePool = 600; // wide FTS net; ranking picks the display subset

    public SearchService(DatabaseService db) { _db = db; }

    public SearchResult Search(string query, int limit = 150, bool includeExcluded = false,
        bool rankResults = true, SortMode sortMode = SortMode.RawFuzzy)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var q = query.Trim();
        // Length is checked after trimming, so "  ab " counts as two characters and returns an
        // empty result.
        if (q.Length < 3)
        {
            sw.Stop();
            return new SearchResult
            {
                Hits = new List<SearchHit>(),
                ElapsedMs = sw.ElapsedMilliseconds,
                CandidatePoolSize = 0,
            };
        }

        var pool = new List<SearchHit>(CandidatePool);
        using (var conn = _db.OpenConnection())
        using (var cmd = conn.CreateCommand())
        {
            // FTS5 query over a wide candidate pool (ranked by SQLite's 'rank').
            // 600-row net; app-side ranking or sorting then chooses the best `limit`.
            var excludeFilter = includeExcluded ? "" : "AND e.is_excluded = 0";
            cmd.CommandText = $@"SELECT e.name, e.path, e.is_directory, e.depth
FROM entries_fts f
JOIN entries e ON e.id = f.rowid
WHERE entries_fts MATCH $q {excludeFilter}
ORDER BY rank
LIMIT $pool;";
            cmd.Parameters.AddWithValue("$q", DatabaseService.BuildTrigramQuery(q));
            cmd.Parameters.AddWithValue("$pool", CandidatePool);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var name = r.GetString(0);
                var pathCol = r.GetString(1);
                // is_directory is stored as an integer, and any nonzero value means a directory.
                var isDir = r.GetInt64(2) != 0;
                var depth = r.GetInt32(3);
                pool.Add(new SearchHit(name, pathCol, isDir, depth));
            }
        }

        var poolCount = pool.Count;

        // The query is lowercased once here because Tier compares it against lowercased names.
        if (rankResults)
            ApplySmartRanking(pool, q.ToLowerInvariant());
        else
            ApplySort(pool, sortMode);

        // When the pool exceeds limit, GetRange copies its first limit items; otherwise the same
        // list is returned. Example: 600 candidates with limit 150 gives 150 hits and
        // CandidatePoolSize 600.
        var hits = pool.Count > limit ? pool.GetRange(0, limit) : pool;
        sw.Stop();
        return new SearchResult { Hits = hits, ElapsedMs = sw.ElapsedMilliseconds, CandidatePoolSize = poolCount };
    }

    // ---------------------------------------------------------------------
    // Ranking ("Exact First"):
    // Tier 0 exact name → 1 starts-with → 2 starts-word → 3 contains → 4 trigram pool.
    // Within a tier: files before dirs, then shorter names, then shallower depth, then A-Z.
    // ---------------------------------------------------------------------
    private static void ApplySmartRanking(List<SearchHit> items, string ql)
    {
        // Example with query "rep": "rep" is tier 0, "report.txt" tier 1, "old report" tier 2,
        // "prepare" tier 3, and a candidate with no "rep" substring tier 4. Tier is recomputed for
        // both items on every comparison.
        items.Sort((a, b) =>
        {
            int ta = Tier(a.Name, ql);
            int tb = Tier(b.Name, ql);
            if (ta != tb) return ta.CompareTo(tb);

            // Within a tier, directories sort after files.
            if (a.IsDirectory != b.IsDirectory) return a.IsDirectory ? 1 : -1;

            if (a.Name.Length != b.Name.Length) return a.Name.Length.CompareTo(b.Name.Length);

            if (a.Depth != b.Depth) return a.Depth.CompareTo(b.Depth);

            // The final tie-break is case-insensitive, so names differing only by case compare
            // equal.
            return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });
    }

    private static void ApplySort(List<SearchHit> items, SortMode mode)
    {
        switch (mode)
        {
            case SortMode.NameAsc:
                items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                break;
            case SortMode.NameDesc:
                items.Sort((a, b) => string.Compare(b.Name, a.Name, StringComparison.OrdinalIgnoreCase));
                break;
            case SortMode.PathAsc:
                items.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
                break;
            case SortMode.PathDesc:
                items.Sort((a, b) => string.Compare(b.Path, a.Path, StringComparison.OrdinalIgnoreCase));
                break;
            case SortMode.ShortestName:
                // List.Sort is not stable, so names of equal length may lose their FTS rank order.
                items.Sort((a, b) => a.Name.Length.CompareTo(b.Name.Length));
                break;
            case SortMode.RawFuzzy:
            default:
                // Leave the pool as-is — it already came back FTS-ranked.
                break;
        }
    }

    private static int Tier(string name, string queryLower)
    {
        var n = name.ToLowerInvariant();
        // Ordinal comparison is valid because both sides are already invariant-lowercased.
        if (n == queryLower) return 0;
        if (n.StartsWith(queryLower, StringComparison.Ordinal)) return 1;
        if (StartsAnyWord(n, queryLower)) return 2;
        if (n.Contains(queryLower, StringComparison.Ordinal)) return 3;
        return 4;
    }

    private static bool StartsAnyWord(string name, string queryLower)
    {
        int idx = 0;
        while (true)
        {
            // Every occurrence is checked, not just the first. Example: in "prepare-rep.txt" with
            // "rep", the hit at 1 follows 'p', so the search resumes at 2, finds 8 after '-', and
            // returns true.
            int found = name.IndexOf(queryLower, idx, StringComparison.Ordinal);
            if (found < 0) return false;
            if (found == 0 || IsSeparator(name[found - 1])) return true;
            idx = found + 1;
        }
    }

    private static bool IsSeparator(char c) =>
        c == ' ' || c == '-' || c == '_' || c == '.' || c == '(' || c == ')' ||
        c == '[' || c == ']' || c == '@' || c == ',' || c == '+';
}
