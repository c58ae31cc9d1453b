/*
 * Holds client settings stored as indented JSON in a JalleLio folder under the user's
 * application-data directory. Load returns defaults when the file is missing, unreadable or
 * deserializes to null, and Save creates the folder before writing.
 */
using System.IO;
using System.Text.Json;

internal sealed class ClientConfig
{
    public string Endpoint { get; set; } = "https://portal.example/api/anticheat.php";
    public string Selector { get; set; } = "";
    public string SteamId { get; set; } = "";
    public bool AcceptedPrivacy { get; set; }
    public string DeviceId { get; set; } = "";
    public string TokenProtected { get; set; } = "";
    public string ManifestUrl { get; set; } = ClientInfo.ManifestUrl;

    /// <summary>
    /// The token comes in as an argument, not from a stored property, and must be non-blank along
    /// with endpoint, selector and Steam ID, and privacy must be accepted.
    /// </summary>
    public bool IsReady(string token) =>
        AcceptedPrivacy && !string.IsNullOrWhiteSpace(Endpoint) && !string.IsNullOrWhiteSpace(Selector)
            && !string.IsNullOrWhiteSpace(SteamId) && !string.IsNullOrWhiteSpace(token);

    public static ClientConfig Load()
    {
        try
        {
            var path = ConfigPath();
            if (!File.Exists(path))
            {
                return new ClientConfig();
            }

            return JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(path)) ?? new ClientConfig();
        }
        catch
        {
            // Any read or parse error yields defaults, so a corrupt file is ignored until the next
            // Save replaces it.
            return new ClientConfig();
        }
    }

    public void Save()
    {
        var path = ConfigPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string ConfigPath() => Path.Combine(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalleLio"),
        "anticheat.json");
}
