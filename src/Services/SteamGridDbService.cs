using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace BradaRo.Services;

/// <summary>
/// Fetches cover art (a 600x900 grid, the shape of the game cards) from SteamGridDB's API v2.
/// </summary>
internal static class SteamGridDbService
{
    private const string BaseUrl = "https://www.steamgriddb.com/api/v2";
    private const string ApiKey = "YOUR_STEAMGRIDDB_API_KEY";
    /// <summary>
    /// Art is optional, so each request gets only a few seconds before the caller falls back.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Looks the game up by Steam app id when known, else by name, and downloads its first grid.
    /// Returns null on any failure (no match, HTTP error, timeout, bad JSON).
    /// </summary>
    public static async Task<byte[]?> TryGetGridArtworkAsync(string name, string? steamAppId)
    {
        try
        {
            string gridsPath;
            if (!string.IsNullOrWhiteSpace(steamAppId))
            {
                gridsPath = $"/grids/steam/{Uri.EscapeDataString(steamAppId)}";
            }
            else
            {
                using var search = await GetJsonAsync($"/search/autocomplete/{Uri.EscapeDataString(name)}");
                if (FirstDataItem(search) is not { } game || !game.TryGetProperty("id", out var gameId))
                    return null;
                gridsPath = $"/grids/game/{gameId.GetInt64()}";
            }

            using var grids = await GetJsonAsync(gridsPath + "?dimensions=600x900");
            if (FirstDataItem(grids) is not { } grid
                || !grid.TryGetProperty("url", out var urlElement)
                || urlElement.GetString() is not { Length: > 0 } url)
                return null;

            // The image sits on SteamGridDB's CDN, which takes no API key.
            return await Client.GetByteArrayAsync(url);
        }
        catch
        {
            return null;
        }
    }

    private static async Task<JsonDocument> GetJsonAsync(string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiKey);
        using var response = await Client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync();
        return await JsonDocument.ParseAsync(stream);
    }

    // Every v2 answer has the shape { "success": bool, "data": [ ... ] }.
    private static JsonElement? FirstDataItem(JsonDocument doc) =>
        doc.RootElement.TryGetProperty("data", out var data)
        && data.ValueKind == JsonValueKind.Array
        && data.GetArrayLength() > 0
            ? data[0]
            : null;
}
