/*
 * Runs a console client that checks for a newer version, pairs this device with a portal when
 * needed, then reports process scans in a loop. A forced update downloads and starts an installer
 * and exits with 0. Pairing asks for privacy consent, shows a link and code, and polls until the
 * status leaves "pending". An approved result is saved to the config with its token protected by
 * SecretStore. The session then scans processes against rules from the portal and sends a
 * heartbeat every HeartbeatSeconds, until Ctrl+C or an exception, which exits with 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

const int PairingPollSeconds = 3;
const int HeartbeatSeconds = 30;

var options = RuntimeOptions.Parse(args);
var config = ClientConfig.Load();
using var http = new HttpClient();
var portal = new PortalClient(http, config);
try
{
    // A manifest that can't be fetched is only reported.
    UpdateManifest? manifest = null;
    try
    {
        manifest = await portal.GetManifestAsync();
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Provera nove verzije nije uspela: {ex.Message}");
    }

    // A manifest whose version doesn't parse is ignored. A local ClientInfo.Version that doesn't
    // parse throws, and the outer catch turns that into exit code 1.
    if (manifest is not null && Version.TryParse(manifest.Version, out var latest) && latest > Version.Parse(ClientInfo.Version))
    {
        Console.WriteLine($"Dostupna je nova verzija {manifest.Version}.");
        manifest.Notes?.ForEach(note => Console.WriteLine($"  - {note}"));
        if (manifest.ForceUpdate)
        {
            var installer = await portal.DownloadInstallerAsync(manifest);
            Console.WriteLine("Pokrećem instalaciju nove verzije.");
            // UseShellExecute lets the operating system open the downloaded file by its type
            // rather than running it as a bare executable.
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            return 0;
        }

        Console.WriteLine($"Preuzmite je sa {manifest.InstallerUrl}");
    }

    var token = SecretStore.Unprotect(config.TokenProtected);
    // Setup runs when --setup was given or the stored config and token aren't ready, so a first
    // run always pairs.
    if (options.SetupRequested || !config.IsReady(token))
    {
        if (!config.AcceptedPrivacy)
        {
            Console.WriteLine("Klijent portalu šalje nazive pokrenutih procesa, vaš Steam ID i ID ovog uređaja.");
            Console.Write("Prihvatate li uslove privatnosti? (da/ne): ");
            // Only "da" counts as consent, after trimming and in any letter case. Null input at
            // end of stream counts as a refusal.
            if (!string.Equals(Console.ReadLine()?.Trim(), "da", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("Bez pristanka klijent ne radi.");
                return 1;
            }

            config.AcceptedPrivacy = true;
        }

        // The "N" format gives 32 hex digits with no dashes. The ID is kept across runs because
        // Save stores it below.
        if (string.IsNullOrWhiteSpace(config.DeviceId)) config.DeviceId = Guid.NewGuid().ToString("N");
        var pairing = await portal.BeginPairingAsync();
        Console.WriteLine($"Otvorite {pairing.LinkUrl} i potvrdite kod {pairing.Code}.");
        PairingPollResult poll;
        do
        {
            // The wait comes before each poll, so the first check happens PairingPollSeconds after
            // the code is shown. The loop ends only when the status changes or a call throws.
            await Task.Delay(TimeSpan.FromSeconds(PairingPollSeconds));
            poll = await portal.PollPairingAsync(pairing);
        }
        while (poll.Status == "pending");

        if (poll.Status != "approved")
        {
            Console.WriteLine($"Povezivanje nije uspelo: {poll.Status}");
            return 1;
        }

        config.Selector = poll.Selector;
        config.SteamId = poll.SteamId;
        // An empty endpoint from the portal keeps the configured one.
        if (!string.IsNullOrWhiteSpace(poll.Endpoint)) config.Endpoint = poll.Endpoint;
        // The new token is used for this session directly, without reloading the config.
        token = poll.Token;
        config.TokenProtected = SecretStore.Protect(token);
        config.Save();
    }

    var session = await portal.StartSessionAsync(token, options);
    Console.WriteLine($"Sesija je pokrenuta: {session.Username} ({session.SteamId}). Ctrl+C zaustavlja klijent.");
    while (true)
    {
        // The rules are fixed when the session starts, and each pass scans the current processes
        // again.
        var scan = ProcessScanner.Scan(session.Rules);
        var heartbeat = await portal.HeartbeatAsync(session.SessionToken, scan);
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Igra: {(scan.GameRunning ? scan.GameProcess : "nije pokrenuta")}, rizik: {heartbeat.RiskLevel}");
        scan.Findings.ForEach(finding => Console.WriteLine($"  {finding.Message} {finding.Process}"));
        if (heartbeat.ScreenshotSaved) Console.WriteLine("  Portal je sačuvao snimak ekrana.");

        await Task.Delay(TimeSpan.FromSeconds(HeartbeatSeconds));
    }
}
catch (Exception ex)
{
    // A portal error, a failed download or a refused installer ends the client.
    Console.WriteLine($"Greška: {ex.Message}");
    return 1;
}

internal sealed record StartSessionResult(string SessionToken, string Username, string SteamId, ClientRules Rules);

internal sealed record HeartbeatResult(string RiskLevel, bool ScreenshotSaved);

internal sealed record PairingBeginResult(string Code, string ClientSecret, string LinkUrl);

/// <summary>
/// Status is compared with "pending" and "approved". Any other value ends pairing as a failure.
/// </summary>
internal sealed record PairingPollResult(string Status, string Username, string SteamId, string Selector, string Token, string Endpoint);

internal sealed record UpdateManifest(string Version, string InstallerUrl, string InstallerSha256, bool ForceUpdate, List<string> Notes);

internal sealed record ClientRules(List<string> GameProcesses, List<string> ForbiddenProcesses);

internal sealed record ScanResult(bool GameRunning, string GameProcess, int ProcessCount, List<ScanFinding> Findings);

internal sealed record ScanFinding(string Type, string Severity, string Process, string Message);

internal sealed record RuntimeOptions(bool SetupRequested, int ServerId, int MatchId)
{
    /// <summary>
    /// Example: ["--setup", "--server-id", "7", "--match-id=-3"] gives setup true, server 7, match
    /// 0, because negatives are raised to 0 by Math.Max. Unknown arguments are skipped, and a
    /// repeated option keeps its last value.
    /// </summary>
    public static RuntimeOptions Parse(string[] args)
    {
        var setupRequested = false;
        var serverId = 0;
        var matchId = 0;
        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index].Trim();
            if (arg.Equals("--setup", StringComparison.OrdinalIgnoreCase) || arg.Equals("/setup", StringComparison.OrdinalIgnoreCase))
            {
                setupRequested = true;
            }
            else if (TryReadIntOption(args, ref index, "--server-id", out var parsedServerId))
            {
                serverId = parsedServerId;
            }
            else if (TryReadIntOption(args, ref index, "--match-id", out var parsedMatchId))
            {
                matchId = parsedMatchId;
            }
        }
        return new RuntimeOptions(setupRequested, Math.Max(0, serverId), Math.Max(0, matchId));
    }

    /// <summary>
    /// Returns true whenever the argument names the option, even with a missing or non-numeric
    /// value, which then yields 0. In the separated form it advances index so the caller's loop
    /// skips the consumed value.
    /// </summary>
    private static bool TryReadIntOption(string[] args, ref int index, string name, out int value)
    {
        value = 0;
        var arg = args[index].Trim();
        string? raw;
        if (arg.Equals(name, StringComparison.OrdinalIgnoreCase))
        {
            // A trailing bare option counts as matched with value 0, and index is left as it is.
            if (index + 1 >= args.Length) return true;
            index++;
            raw = args[index];
        }
        else if (arg.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
        {
            raw = arg[(name.Length + 1)..];
        }
        else
        {
            return false;
        }
        // A failed parse sets value to 0, and the return value is ignored on purpose so the option
        // still counts as matched.
        int.TryParse(raw, out value);
        return true;
    }
}
