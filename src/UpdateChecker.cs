/*
 * Fetches the latest version from the FindWise API, compares it with the running assembly's
 * version and reports up to date, update available or failed.
 */
using System.Net.Http;
using System.Text.Json;
using FindWise.Licensing;

namespace FindWise;

internal enum UpdateStatus
{
    UpToDate,
    UpdateAvailable,
    Failed
}

internal sealed record UpdateCheckResult(UpdateStatus Status, string LatestVersion = "", string DownloadUrl = "");

/// <summary>
/// Asks the FindWise API for the latest version ({"version": "...", "downloadUrl": "..."}) and
/// compares it with this build's own version. Never throws: any failure gives Failed.
/// </summary>
internal static class UpdateChecker
{
    /// <summary>
    /// One shared client; a request over ten seconds throws and so ends as Failed.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static async Task<UpdateCheckResult> CheckAsync()
    {
        try
        {
            var body = await Http.GetStringAsync(LicenseApi.Endpoint($"{LicenseApi.BaseUrl}/version"));
            var feed = JsonSerializer.Deserialize<VersionFeed>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Empty or malformed text, or a null body, throws here and gives Failed.
            var latest = Version.Parse(feed!.Version);
            var current = typeof(UpdateChecker).Assembly.GetName().Version!;
            return latest > current
                ? new UpdateCheckResult(UpdateStatus.UpdateAvailable, feed.Version, feed.DownloadUrl)
                : new UpdateCheckResult(UpdateStatus.UpToDate, feed.Version);
        }
        catch (Exception ex)
        {
            Logger.Log("[update] check failed: " + ex.Message);
            // The result then carries an empty version and URL.
            return new UpdateCheckResult(UpdateStatus.Failed);
        }
    }

    private sealed class VersionFeed
    {
        public string Version { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
    }
}
