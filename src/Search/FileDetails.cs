/*
 * Builds display strings for a path's size and last-write date, with an em dash for any value that
 * is missing, unreadable or throws; directories never get a size.
 */
namespace FindWise.Search;

internal static class FileDetails
{
    public static (string Size, string Modified) Get(string path, bool isDirectory)
    {
        try
        {
            if (isDirectory)
            {
                var d = new DirectoryInfo(path);
                if (!d.Exists) return ("—", "—");
                return ("—", FormatDate(d.LastWriteTime));
            }
            var fi = new FileInfo(path);
            if (!fi.Exists) return ("—", "—");
            return (FormatSize(fi.Length), FormatDate(fi.LastWriteTime));
        }
        catch { return ("—", "—"); }
    }

    public static string FormatSize(long bytes)
    {
        // Always starts at KB, and the loop stops at TB. Example: 512 bytes gives "0.5 KB";
        // 1,572,864 bytes gives 1536 KB, which becomes "1.5 MB".
        double kb = bytes / 1024.0;
        string[] units = [" KB", " MB", " GB", " TB"];
        int i = 0;
        while (kb >= 1024 && i < units.Length - 1) { kb /= 1024; i++; }
        return kb.ToString("0.#") + units[i];
    }

    private static string FormatDate(DateTime dt) =>
        dt.ToString("d MMM yyyy");
}
