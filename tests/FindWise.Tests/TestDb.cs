using FindWise.Data;
using FindWise.Indexing;

namespace FindWise.Tests;

/// <summary>A database in a temporary folder, with a made records map for drive C: indexed in it.</summary>
internal sealed class TestDb : IDisposable
{
    public const ulong Root = 0x0005_0000_0000_0005UL;   // record 5, sequence 5

    public readonly string Folder = Directory.CreateTempSubdirectory("findwise-tests-").FullName;
    public readonly DatabaseService Db;
    public readonly VolumeIndexer Indexer;

    public TestDb()
    {
        Db = new DatabaseService(Path.Combine(Folder, "index.db"));
        Db.Initialize();
        Indexer = new VolumeIndexer(Db);
    }

    /// <summary>
    /// C:\Projects\{Report, report.txt, my-report.doc, misreported.txt, sport.txt}, C:\report,
    /// C:\Windows\report.log, and an orphan whose parent is missing.
    /// </summary>
    public static Dictionary<ulong, MftRecord> SampleRecords()
    {
        var list = new[]
        {
            new MftRecord(Root, Root, ".", true),
            new MftRecord(100, Root, "Projects", true),
            new MftRecord(101, 100, "Report", false),
            new MftRecord(102, 100, "report.txt", false),
            new MftRecord(103, 100, "my-report.doc", false),
            new MftRecord(104, 100, "misreported.txt", false),
            new MftRecord(105, 100, "sport.txt", false),
            new MftRecord(106, Root, "report", true),
            new MftRecord(110, Root, "Windows", true),
            new MftRecord(111, 110, "report.log", false),
            new MftRecord(120, 999, "report-orphan.txt", false),
        };
        return list.ToDictionary(r => r.Frn);
    }

    public IndexResult IndexSample(string drive = "C:", ulong journalId = 7, long nextUsn = 1000)
    {
        var result = Indexer.WriteRecords(drive, @"\\?\Volume{test}\", SampleRecords(), journalId, nextUsn, 0);
        Indexer.RebuildTrigrams();
        return result;
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
