/*
 * Tallies added, removed, repathed and updated entries, plus drive and rescan flag.
 */
namespace FindWise.Indexing;

internal sealed class CatchUpSummary
{
    public int Added;
    public int Removed;
    public int Repathed;
    public int Updated;
    public bool FullRescan;
    public string Drive = "";
}
