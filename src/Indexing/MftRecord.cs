namespace FindWise.Indexing;

/// <summary>One file or directory as read from the MFT, keyed by its full FRN.</summary>
internal readonly record struct MftRecord(ulong Frn, ulong ParentFrn, string Name, bool IsDirectory);
