namespace FindWise.Search;

/// <summary>Sort orders offered when smart ranking is off; RawFuzzy keeps the FTS rank order.</summary>
internal enum SortMode
{
    RawFuzzy,
    NameAsc,
    NameDesc,
    PathAsc,
    PathDesc,
    ShortestName
}
