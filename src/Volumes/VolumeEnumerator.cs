using System.IO;
using System.Text;
using FindWise.Platform;

namespace FindWise.Volumes;

/// <summary>Finds the drives to index: ready, fixed and NTFS, since the MFT is read directly.</summary>
internal static class VolumeEnumerator
{
    public static List<VolumeInfo> Enumerate()
    {
        var volumes = new List<VolumeInfo>();
        foreach (var d in DriveInfo.GetDrives())
        {
            if (!d.IsReady || d.DriveType != DriveType.Fixed || d.DriveFormat != "NTFS") continue;
            var guid = new StringBuilder(64);
            NativeMethods.GetVolumeNameForVolumeMountPoint(d.RootDirectory.FullName, guid, (uint)guid.Capacity);
            volumes.Add(new VolumeInfo
            {
                VolumeGuid = guid.ToString(),
                DriveLetter = d.Name.TrimEnd('\\'),
                RootPath = d.RootDirectory.FullName,
                Label = d.VolumeLabel,
                FileSystem = d.DriveFormat,
                TotalSize = d.TotalSize,
                FreeSpace = d.TotalFreeSpace,
                Strategy = ScanStrategy.Mft,
            });
        }
        return volumes;
    }
}
