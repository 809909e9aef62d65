using FindWise.Data;
using FindWise.Indexing;
using FindWise.Search;
using Change = FindWise.Indexing.MftReader.UsnChange;

namespace FindWise.Tests;

public class CatchUpTests
{
    private const uint Delete = 0x200, RenameOld = 0x1000, RenameNew = 0x2000, Create = 0x100;

    [Fact]
    public void ApplyChanges_AddsRemovesRenamesAndMovesAFolderWithItsChildren()
    {
        using var t = new TestDb();
        t.IndexSample();
        var paths = new Dictionary<ulong, string>
        {
            [300] = @"C:\Archive",
            [200] = @"C:\Archive\Projects\budget.xlsx",
            [100] = @"C:\Archive\Projects",
            [101] = @"C:\Archive\Projects\Report",
            [102] = @"C:\Archive\Projects\summary.txt",
            [103] = @"C:\Archive\Projects\my-report.doc",   // still found, but its last change is a delete
        };
        Change[] batch =
        [
            new(300, TestDb.Root, "Archive", true, Create),
            new(200, 100, "budget.xlsx", false, Create),
            new(100, 300, "Projects", true, RenameNew),
            new(101, 100, "Report", false, 0x2),
            new(102, 100, "report.txt", false, RenameOld),
            new(102, 100, "summary.txt", false, RenameNew),
            new(103, 100, "my-report.doc", false, 0x2),
            new(105, 100, "sport.txt", false, Delete),
            new(103, 100, "my-report.doc", false, Delete),
        ];

        var summary = new CatchUpService(t.Db).ApplyChanges("C:", batch, 2000,
            frn => paths.TryGetValue(frn, out var p) ? (true, p, !p.Contains('.')) : (false, "", false));

        Assert.Equal((2, 2, 2, 1), (summary.Added, summary.Removed, summary.Repathed, summary.Updated));
        // One query whose trigrams reach every name in play.
        var hits = new SearchService(t.Db).Search("summary budget report.txt sport misreported").Hits;
        Assert.Contains(new SearchHit("summary.txt", @"C:\Archive\Projects\summary.txt", false, 3), hits);
        Assert.Contains(new SearchHit("budget.xlsx", @"C:\Archive\Projects\budget.xlsx", false, 3), hits);
        Assert.Contains(new SearchHit("misreported.txt", @"C:\Archive\Projects\misreported.txt", false, 3), hits);
        Assert.DoesNotContain(hits, h => h.Name is "report.txt" or "sport.txt" or "my-report.doc" || h.Path.StartsWith(@"C:\Projects"));
        Assert.Equal(2000, IndexQueries.GetJournalPositions(t.Db)["C:"].NextUsn);
    }

    [Fact]
    public void ApplyChanges_PathNotFound_RemovesTheRow()
    {
        using var t = new TestDb();
        t.IndexSample();

        var summary = new CatchUpService(t.Db).ApplyChanges("C:", [new Change(104, 100, "misreported.txt", false, 0x2)],
            1500, _ => (false, "", false));

        Assert.Equal(1, summary.Removed);
        Assert.DoesNotContain(new SearchService(t.Db).Search("misreported").Hits, h => h.Name == "misreported.txt");
    }
}
