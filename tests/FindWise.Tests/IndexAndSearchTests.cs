using FindWise.Data;
using FindWise.Indexing;
using FindWise.Search;

namespace FindWise.Tests;

public class IndexAndSearchTests
{
    [Fact]
    public void Search_RanksTiersInOrderWithFilesBeforeFolders()
    {
        using var t = new TestDb();
        var indexed = t.IndexSample();
        Assert.Equal(9, indexed.RowsInserted);       // root and orphan left out
        Assert.Equal(2, indexed.ExcludedCount);      // C:\Windows and what is below it

        var result = new SearchService(t.Db).Search("report");

        Assert.Equal(
            ["Report", "report", "report.txt", "my-report.doc", "misreported.txt", "sport.txt"],
            result.Hits.Select(h => h.Name));
        Assert.Equal(@"C:\Projects\Report", result.Hits[0].Path);
        Assert.Equal(2, result.Hits[0].Depth);
        Assert.True(result.Hits[1].IsDirectory);
    }

    [Fact]
    public void Search_ExcludedOnlyOnRequest_ShortQueryEmpty_SyntaxSafe_SortWithLimit()
    {
        using var t = new TestDb();
        t.IndexSample();
        var search = new SearchService(t.Db);

        Assert.DoesNotContain(search.Search("report").Hits, h => h.Name == "report.log");
        Assert.Contains(search.Search("report", includeExcluded: true).Hits, h => h.Path == @"C:\Windows\report.log");

        Assert.Empty(search.Search(" re ").Hits);

        Assert.Empty(search.Search("re\"po").Hits);
        Assert.Empty(search.Search("\"OR NEAR(x* -").Hits);

        var sorted = search.Search("report", limit: 2, rankResults: false, sortMode: SortMode.NameAsc);
        Assert.Equal(["misreported.txt", "my-report.doc"], sorted.Hits.Select(h => h.Name));
        Assert.Equal(6, sorted.CandidatePoolSize);
    }

    [Fact]
    public void PathResolver_BuildsNestedPaths_CountsOrphans_LeavesOutRoot()
    {
        var built = PathResolver.BuildPaths(TestDb.SampleRecords(), "D:");

        Assert.Equal(1, built.Orphaned);
        Assert.DoesNotContain(built.Entries, e => e.Frn == TestDb.Root);
        Assert.Contains(built.Entries, e => e.Path == @"D:\Projects" && e.IsDirectory);
        Assert.Contains(built.Entries, e => e.Path == @"D:\Windows\report.log" && e.ParentFrn == 110);
    }

    [Fact]
    public void DriveFileCounts_OneItemPerIndexedDrive()
    {
        using var t = new TestDb();
        t.IndexSample("C:");
        var records = TestDb.SampleRecords();
        records.Remove(105);
        t.Indexer.WriteRecords("D:", "guid-d", records, 8, 10, 0);
        t.IndexSample("C:");   // a second index of a drive replaces its rows

        Assert.Equal([new DriveFileCount("C:", 9), new DriveFileCount("D:", 8)], IndexQueries.GetDriveFileCounts(t.Db));
    }
}
