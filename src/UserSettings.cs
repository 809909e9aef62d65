using System.IO;
using System.Text.Json;

namespace FindWise;

/// <summary>
/// Settings kept across starts in settings.json in the data folder. A missing or unreadable file
/// gives the defaults.
/// </summary>
internal sealed class UserSettings
{
    public string Theme { get; set; } = "Light";
    public double Zoom { get; set; } = 1.0;

    private string _path = "";

    public static UserSettings Load(string? path = null)
    {
        path ??= Path.Combine(AppInfo.DataFolder, "settings.json");
        UserSettings settings;
        try { settings = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path)) ?? new(); }
        catch { settings = new(); }
        settings._path = path;
        return settings;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) { Logger.Log("[settings] save failed: " + ex.Message); }
    }
}
