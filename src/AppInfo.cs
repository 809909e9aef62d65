using System.IO;

namespace FindWise;

/// <summary>
/// Where FindWise keeps its data: the index database, the licence, settings and the log.
/// </summary>
internal static class AppInfo
{
    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FindWise");

    public static string DatabasePath => Path.Combine(DataFolder, "index.db");
}
