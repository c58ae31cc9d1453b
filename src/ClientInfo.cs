/// <summary>
/// Client version and the default manifest address used by ClientConfig.ManifestUrl.
/// </summary>
internal static class ClientInfo
{
    public const string Version = "0.5.5";
    public const string ManifestUrl = "https://portal.example/api/anticheat-version.php";
}
