using FindWise.Search;

namespace FindWise.Tests;

public class DetailsAndSettingsTests
{
    [Fact]
    public void FileDetails_AsTheResultRowsUseIt()
    {
        var folder = Directory.CreateTempSubdirectory("findwise-details-").FullName;
        try
        {
            var file = Path.Combine(folder, "notes.txt");
            File.WriteAllBytes(file, new byte[1536]);
            var date = File.GetLastWriteTime(file).ToString("d MMM yyyy");

            var (size, modified) = FileDetails.Get(file, false);
            var row = new ResultRow("notes.txt", file, false, size, modified, "note");
            Assert.Equal(("1.5 KB", "TXT file"), (row.SizeText, row.Kind));
            Assert.Equal(date, modified);

            Assert.Equal("—", FileDetails.Get(folder, true).Size);
            Assert.Equal("Folder", new ResultRow("x", folder, true, "—", "", "").Kind);
            Assert.Equal(("—", "—"), FileDetails.Get(Path.Combine(folder, "gone.txt"), false));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void UserSettings_SavedAreLoadedBack_UnreadableGivesDefaults()
    {
        var folder = Directory.CreateTempSubdirectory("findwise-settings-").FullName;
        try
        {
            var path = Path.Combine(folder, "settings.json");
            var settings = UserSettings.Load(path);
            settings.Zoom = 1.3;
            settings.Theme = "Dark";
            settings.Save();

            var loaded = UserSettings.Load(path);
            Assert.Equal((1.3, "Dark"), (loaded.Zoom, loaded.Theme));

            File.WriteAllText(path, "{ not json");
            var defaults = UserSettings.Load(path);
            Assert.Equal((1.0, "Light"), (defaults.Zoom, defaults.Theme));
        }
        finally { Directory.Delete(folder, true); }
    }
}
