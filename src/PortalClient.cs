/*
 * Talks to the portal over HTTP for pairing, starting a session, heartbeats and updates. Each
 * action call posts a snake_case JSON object whose action field names the step. Those posts and
 * the manifest GET all go through ReadAsync, which throws HttpRequestException on a non-success
 * status. The calls chain by their results: polling takes the begin result, and heartbeats take
 * the session token that StartSessionAsync returns.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The portal's calls. Endpoint is read from the config at each call, since pairing may change it.
/// </summary>
internal sealed class PortalClient(HttpClient http, ClientConfig config)
{
    /// <summary>
    /// Names map both ways in snake case: ClientSecret is sent as client_secret, and a reply's
    /// session_token fills SessionToken.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public Task<PairingBeginResult> BeginPairingAsync() =>
        PostAsync<PairingBeginResult>(new { Action = "pairing_begin" });

    public Task<PairingPollResult> PollPairingAsync(PairingBeginResult pairing) =>
        PostAsync<PairingPollResult>(new { Action = "pairing_poll", pairing.Code, pairing.ClientSecret });

    /// <summary>
    /// Selector, SteamId and DeviceId are read from config at each call, so values saved after
    /// pairing are the ones sent.
    /// </summary>
    public Task<StartSessionResult> StartSessionAsync(string token, RuntimeOptions options) =>
        PostAsync<StartSessionResult>(new
        {
            Action = "start_session", config.Selector, token, config.SteamId, config.DeviceId,
            ClientInfo.Version, options.ServerId, options.MatchId,
        });

    public Task<HeartbeatResult> HeartbeatAsync(string sessionToken, ScanResult scan) =>
        PostAsync<HeartbeatResult>(new { Action = "heartbeat", sessionToken, scan });

    public Task<UpdateManifest> GetManifestAsync() => ReadAsync<UpdateManifest>(new(HttpMethod.Get, config.ManifestUrl));

    /// <summary>
    /// Returns the installer's path in the temp folder; one with another SHA-256 is not saved.
    /// </summary>
    public async Task<string> DownloadInstallerAsync(UpdateManifest manifest)
    {
        var data = await http.GetByteArrayAsync(manifest.InstallerUrl);
        // ToHexString yields uppercase hex, so case is ignored and a lowercase digest in the
        // manifest still matches.
        if (!Convert.ToHexString(SHA256.HashData(data)).Equals(manifest.InstallerSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Kontrolni zbir instalacije se ne poklapa.");
        }

        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(manifest.InstallerUrl).LocalPath));
        await File.WriteAllBytesAsync(path, data);
        return path;
    }

    private Task<T> PostAsync<T>(object body) =>
        ReadAsync<T>(new(HttpMethod.Post, config.Endpoint) { Content = JsonContent.Create(body, options: Json) });

    private async Task<T> ReadAsync<T>(HttpRequestMessage request)
    {
        using var response = await http.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The portal's {"error": "..."} message is what the user sees.
            throw new HttpRequestException(JsonNode.Parse(body)?["error"]?.ToString());
        }

        return JsonSerializer.Deserialize<T>(body, Json)!;
    }
}
