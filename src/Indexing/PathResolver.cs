/*
 * Turns the flat FRN-keyed record map into full paths by walking each record's parent chain up to
 * the root directory. Directory paths are memoized so each ancestor is built once. Records with a
 * missing ancestor are counted as orphaned and dropped, and the result carries the entries, both
 * counts and the time the build took.
 */
namespace FindWise.Indexing;

internal readonly record struct ResolvedEntry(
    ulong Frn,
    ulong ParentFrn,
    string Path,
    bool IsDirectory
);

/// <summary>
/// Resolved plus Orphaned equals the number of records minus those carrying the root's record
/// number.
/// </summary>
internal sealed class PathBuildResult
{
    public required int Resolved { get; init; }
    public required int Orphaned { get; init; }
    public required long ElapsedMs { get; init; }
    public required List<ResolvedEntry> Entries { get; init; }
}

internal static class PathResolver
{
    // Root directory FRN has record number 5
    private const ulong RootRecordNumber = 5UL;

    /// <summary>
    /// The low 48 bits of an FRN are the record number and the high 16 bits the sequence number;
    /// for example, 0x0005_0000_0000_0005 reduces to 5, the root.
    /// </summary>
    private static ulong RecordNumber(ulong frn) => frn & 0x0000_FFFF_FFFF_FFFFUL;

    public static PathBuildResult BuildPaths(IReadOnlyDictionary<ulong, MftRecord> records, string driveLetter)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // A drive letter of C: gives the root path C:\.
        string rootPath = driveLetter + @"\";
        // The starting capacity is a quarter of the record count, and the dictionary grows past it
        // as needed.
        var dirCache = new Dictionary<ulong, string>(records.Count / 4);

        var resolved = new List<ResolvedEntry>(records.Count);
        int orphaned = 0;

        foreach (var record in records.Values)
        {
            if (RecordNumber(record.Frn) == RootRecordNumber) continue;

            // Parent lookups use the full FRN as the key, so a parent is found only if its stored
            // FRN matches the child's parent reference exactly.
            string? parentPath = ResolvePath(record.ParentFrn, records, dirCache, rootPath);

            if (parentPath is null)
            {
                orphaned++;
                continue;
            }

            string fullPath = Combine(parentPath, record.Name);
            resolved.Add(new ResolvedEntry(record.Frn, record.ParentFrn, fullPath, record.IsDirectory));
        }

        sw.Stop();
        return new PathBuildResult
        {
            Resolved  = resolved.Count,
            Orphaned  = orphaned,
            ElapsedMs = sw.ElapsedMilliseconds,
            Entries   = resolved,
        };
    }

    /// <summary>
    /// Example: C:\ and Windows give C:\Windows, and that with System32 gives C:\Windows\System32.
    /// </summary>
    private static string Combine(string parent, string name) =>
        parent.EndsWith('\\') ? parent + name : parent + "\\" + name;

    /// <summary>
    /// Walks up the parent chain to reconstruct the full path of a directory FRN.
    /// Memoizes results into dirCache to avoid redundant traversal.
    /// Returns null if any ancestor is missing (orphaned).
    /// </summary>
    private static string? ResolvePath(
        ulong frn,
        IReadOnlyDictionary<ulong, MftRecord> records,
        Dictionary<ulong, string> dirCache,
        string rootPath)
    {
        // The root check comes before the cache and the record lookup, so the root needs no entry
        // in either.
        if (RecordNumber(frn) == RootRecordNumber) return rootPath;

        if (dirCache.TryGetValue(frn, out string? cached))
            return cached;

        if (!records.TryGetValue(frn, out var record))
            return null;

        // Recursion depth equals the directory depth of the path. Only successful results are
        // cached, so a missing ancestor is looked up again for each descendant that reaches it.
        string? parentPath = ResolvePath(record.ParentFrn, records, dirCache, rootPath);
        if (parentPath is null) return null;

        string path = Combine(parentPath, record.Name);
        dirCache[frn] = path;
        return path;
    }
}
