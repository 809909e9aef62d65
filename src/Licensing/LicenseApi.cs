/*
 * Sends an activation key as JSON to the activate or logout endpoint, or sends a GET to the ping
 * endpoint, and turns the reply's status field into an ApiResult. All three requests share one
 * static HttpClient and pass their URL through Endpoint, so an environment variable can redirect
 * them to another host. The HTTP status code is never checked, and only the response body decides
 * the result. Timeouts and request failures map to NoConnection, and any other exception or any
 * unrecognised status maps to BadResponse.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace FindWise.Licensing;

/// <summary>
/// Calls the FindWise license API.
/// </summary>
internal static class LicenseApi
{
    internal const string BaseUrl = "https://license-api.example/prod";
    private const string PingUrl = "https://license-ping.example/prod/ping";

    /// <summary>
    /// Kept for the life of the process; each call sets its own timeout with a
    /// CancellationTokenSource rather than HttpClient.Timeout.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Activation allows 15 seconds, while logout and ping allow 5.
    /// </summary>
    public static Task<ApiResult> ActivateAsync(string activationKey)
        => PostStatusAsync(Endpoint($"{BaseUrl}/activate"), activationKey, TimeSpan.FromSeconds(15));

    public static Task<ApiResult> LogoutAsync(string activationKey)
        => PostStatusAsync(Endpoint($"{BaseUrl}/logout"), activationKey, TimeSpan.FromSeconds(5));

    public static async Task<ApiResult> PingAsync()
    {
        try
        {
            // When the 5 seconds run out, the token cancels and the resulting
            // TaskCanceledException is reported as NoConnection.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var resp = await Http.GetAsync(Endpoint(PingUrl), cts.Token);
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            return ParseStatus(body);
        }
        catch (TaskCanceledException) { return ApiResult.NoConnection; }
        catch (HttpRequestException) { return ApiResult.NoConnection; }
        catch { return ApiResult.BadResponse; }
    }

    /// <summary>
    /// When FINDWISE_API_URL is set (such as http://127.0.0.1:5087), its scheme and host replace the
    /// built-in ones and the path is kept; unset, the built-in URL stands.
    /// </summary>
    internal static string Endpoint(string url)
    {
        var host = Environment.GetEnvironmentVariable("FINDWISE_API_URL");
        // A whitespace-only variable counts as unset. Otherwise a trailing slash is trimmed and
        // the built-in path is appended, so the activate call keeps its /prod/activate path on the
        // substituted host.
        return string.IsNullOrWhiteSpace(host) ? url : host.TrimEnd('/') + new Uri(url).PathAndQuery;
    }

    // --- internals ---

    private static async Task<ApiResult> PostStatusAsync(string url, string activationKey, TimeSpan timeout)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            // The anonymous type's property name is used as-is, so the body is a single
            // activationKey field.
            var json = JsonSerializer.Serialize(new { activationKey });
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content, cts.Token);
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            // The body is read and parsed even on an error status, so an error page without a
            // status field becomes BadResponse.
            Logger.Log($"[license-api] {url} → HTTP {(int)resp.StatusCode} body=[{body}]");
            return ParseStatus(body);
        }
        catch (TaskCanceledException) { return ApiResult.NoConnection; }
        catch (HttpRequestException) { return ApiResult.NoConnection; }
        catch { return ApiResult.BadResponse; }
    }

    private static ApiResult ParseStatus(string body)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<StatusResponse>(body);
            // Matching is exact and case-sensitive, so "ok" gives BadResponse; a body of JSON null
            // makes dto null, which also falls to the discard arm.
            return dto?.status switch
            {
                "OK" => ApiResult.Ok,
                "DENY" => ApiResult.Deny,
                "LOCK" => ApiResult.Lock,
                _ => ApiResult.BadResponse
            };
        }
        catch { return ApiResult.BadResponse; }
    }

    private sealed class StatusResponse
    {
        /// <summary>
        /// Lower-case because default deserialization matches JSON keys case-sensitively, and the
        /// key is status.
        /// </summary>
        public string status { get; set; } = "";
    }
}
