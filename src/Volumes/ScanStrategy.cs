namespace FindWise.Volumes;

/// <summary>How a drive is read. Reading the NTFS master file table is the only approach.</summary>
internal enum ScanStrategy
{
    Mft
}
