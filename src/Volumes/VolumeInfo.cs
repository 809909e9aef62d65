/*
 * Describes one volume with its GUID, drive letter, root path, optional label, file system, sizes,
 * physical disk number and ScanStrategy; the required members must be set at creation.
 */
namespace FindWise.Volumes;

internal sealed class VolumeInfo
{
    public required string VolumeGuid { get; init; }
    public required string DriveLetter { get; init; }
    public required string RootPath { get; init; }
    public string? Label { get; init; }
    public required string FileSystem { get; init; }
    public long TotalSize { get; init; }
    public long FreeSpace { get; init; }
    public int PhysicalDiskNumber { get; init; }
    public required ScanStrategy Strategy { get; init; }
}
