using System.IO;

namespace FindWise;

/// <summary>
/// Appends timestamped lines to findwise.log in the data folder. Safe from several threads; a
/// failure to write is swallowed, so logging never throws.
/// </summary>
internal static class Logger
{
    private static readonly object Gate = new();

    private static string LogPath => Path.Combine(AppInfo.DataFolder, "findwise.log");

    public static void Log(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppInfo.DataFolder);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch { /* ignore */ }
    }
}
