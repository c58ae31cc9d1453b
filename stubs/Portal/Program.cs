// Stand-in for the client's web portal: state in memory, rules and version read from portal.json.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var folder = app.Environment.ContentRootPath;
var pairings = new ConcurrentDictionary<string, Pairing>();
var devices = new ConcurrentDictionary<string, Device>();
var sessions = new ConcurrentDictionary<string, Account>();

JsonNode Settings() => JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "portal.json")))!;
string Secret() => RandomNumberGenerator.GetHexString(32, lowercase: true);
string Installer(JsonNode settings) => Path.Combine(folder, settings["installer"]!.ToString());
string Self(HttpRequest request) => $"{request.Scheme}://{request.Host}";
IResult Error(string message, int status = 400) => Results.Json(new { error = message }, statusCode: status);

app.MapPost("/api/anticheat.php", (JsonObject body, HttpRequest request) =>
{
    string Field(string name) => body[name]?.ToString() ?? "";
    switch (Field("action"))
    {
        case "pairing_begin":
            var code = RandomNumberGenerator.GetHexString(6);
            pairings[code] = new Pairing(Secret(), null);
            return Results.Json(new { code, client_secret = pairings[code].ClientSecret, link_url = $"{Self(request)}/link?code={code}" });
        case "pairing_poll":
            if (!pairings.TryGetValue(Field("code"), out var pairing) || pairing.ClientSecret != Field("client_secret")) return Error("Nepoznat kod ili pogrešna tajna.");
            if (pairing.Account is not { } account) return Results.Json(new { status = "pending" });
            var (selector, token) = (Secret(), Secret());
            devices[selector] = new Device(token, account);
            return Results.Json(new
            {
                status = "approved", username = account.Username, steam_id = account.SteamId, selector, token,
                endpoint = $"{Self(request)}{request.Path}",
            });
        case "start_session":
            if (!devices.TryGetValue(Field("selector"), out var known) || known.Token != Field("token")) return Error("Uređaj nije povezan ili je token neispravan.", 401);
            var sessionToken = Secret();
            sessions[sessionToken] = known.Account;
            return Results.Json(new { session_token = sessionToken, username = known.Account.Username, steam_id = known.Account.SteamId, rules = Settings()["rules"] });
        case "heartbeat":
            if (!sessions.ContainsKey(Field("session_token"))) return Error("Nepoznata sesija.", 401);
            var severities = body["scan"]?["findings"]?.AsArray().Select(finding => finding?["severity"]?.ToString()).ToList() ?? [];
            var risk = severities.Contains("flagged") ? "high" : severities.Count > 0 ? "medium" : "low";
            return Results.Json(new { risk_level = risk, screenshot_saved = false });
        default:
            return Error("Nepoznata akcija.");
    }
});

// The approve page, plainly: the printed link with &username=...&steam_id=... added.
app.MapGet("/link", (string code, string username, string steam_id) =>
{
    if (!pairings.TryGetValue(code, out var pairing)) return Error("Nepoznat kod.", 404);
    pairings[code] = pairing with { Account = new Account(username, steam_id) };
    return Results.Text($"Uređaj je povezan sa nalogom {username}.\n");
});

app.MapGet("/api/anticheat-version.php", (HttpRequest request) =>
{
    var settings = Settings();
    return Results.Json(new
    {
        version = settings["version"], force_update = settings["force_update"], notes = settings["notes"],
        installer_url = $"{Self(request)}/installer/{Path.GetFileName(Installer(settings))}",
        installer_sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Installer(settings)))),
    });
});

app.MapGet("/installer/{name}", () => Results.File(Installer(Settings())));

app.Run();

internal sealed record Account(string Username, string SteamId);

internal sealed record Pairing(string ClientSecret, Account? Account);

internal sealed record Device(string Token, Account Account);
