/*
 * Checks the client's option parsing, process scanning, token protection, settings file handling
 * and portal calls. The scanning test uses the running test process and the settings test uses a
 * temporary config folder. Portal calls go through FakeHandler, which replays canned replies
 * strictly in order, so each test's reply list must follow its call order. FakeHandler also
 * records every request body, so the tests can assert on the exact JSON the client wrote.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public sealed class ClientTests
{
    [Fact]
    public void ParsesOptions()
    {
        // Both the separate-value and the = forms are read, and /SETUP sets the first field.
        Assert.Equal(new(true, 12, 7), RuntimeOptions.Parse(["/SETUP", "--server-id", "12", "--match-id=7"]));
        // A non-numeric value resets the option, and a negative one becomes zero.
        Assert.Equal(new(false, 0, 0), RuntimeOptions.Parse(["--match-id", "5", "--match-id", "x", "--server-id=-4"]));
    }

    [Fact]
    public void ScanFindsGameAndForbiddenProcess()
    {
        // The test process's own name serves as both game and forbidden process, so the scan finds
        // something without starting a program. The uppercase .exe form requires game names to
        // match regardless of case and extension.
        var own = Process.GetCurrentProcess().ProcessName;
        var scan = ProcessScanner.Scan(new([own.ToUpperInvariant() + ".exe"], [own, "no-such-tool"]));
        Assert.True(scan.GameRunning);
        Assert.Contains(own, Assert.Single(scan.Findings).Process);
        // With no game process found and an empty forbidden list, the single finding is
        // game_not_running.
        Assert.Equal("game_not_running", Assert.Single(ProcessScanner.Scan(new(["no-such-game"], [])).Findings).Type);
    }

    [Fact]
    public void ProtectsTokenAndReadsABadValueAsMissing()
    {
        Assert.Equal("token-1", SecretStore.Unprotect(SecretStore.Protect("token-1")));
        // A plain: value that is not valid base64 reads as empty instead of throwing.
        Assert.Equal("", SecretStore.Unprotect("plain:not base64!"));
    }

    [Fact]
    public void SavesSettingsAndAMalformedFileGivesDefaults()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        // XDG_CONFIG_HOME points at a fresh temp folder, so Save and Load use a file that the
        // later write can replace directly.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        new ClientConfig { ManifestUrl = "http://p/v" }.Save();
        Assert.Equal("http://p/v", ClientConfig.Load().ManifestUrl);
        // Unparsable JSON makes Load fall back to defaults, whose ManifestUrl is
        // ClientInfo.ManifestUrl.
        File.WriteAllText(Path.Combine(home, "JalleLio", "anticheat.json"), "{ x");
        Assert.Equal(ClientInfo.ManifestUrl, ClientConfig.Load().ManifestUrl);
    }

    [Fact]
    public async Task PairsStartsSessionAndSendsHeartbeats()
    {
        // The five replies answer begin, poll, start session, heartbeat and a heartbeat with a
        // stale token, in that order. The last reply's error body makes FakeHandler answer 401.
        var handler = new FakeHandler(
            """{"code":"C1","client_secret":"S1"}""",
            """{"status":"approved","token":"tok","endpoint":"http://p/api"}""",
            """{"session_token":"st","rules":{"game_processes":["cs2"],"forbidden_processes":[]}}""",
            """{"risk_level":"medium"}""",
            """{"error":"Nepoznata sesija."}""");
        var portal = new PortalClient(new HttpClient(handler), new ClientConfig { Selector = "sel" });

        var poll = await portal.PollPairingAsync(await portal.BeginPairingAsync());
        var session = await portal.StartSessionAsync(poll.Token, new(false, 3, 9));
        // The rules name cs2 as the only game, so unless cs2 is running the scan has game_running
        // false, which the heartbeat body assertion below expects.
        var scan = ProcessScanner.Scan(session.Rules);
        var heartbeat = await portal.HeartbeatAsync(session.SessionToken, scan);
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => portal.HeartbeatAsync("old", scan));

        Assert.Equal(("http://p/api", "medium", "Nepoznata sesija."), (poll.Endpoint, heartbeat.RiskLevel, error.Message));
        var sent = string.Join("\n", handler.Sent);
        Assert.Contains("\"client_secret\":\"S1\"", sent);
        // The selector comes from config and the token from the poll reply, so this shows
        // StartSessionAsync combining both sources.
        Assert.Contains("\"selector\":\"sel\",\"token\":\"tok\"", sent);
        Assert.Contains("\"server_id\":3,\"match_id\":9", sent);
        Assert.Contains("\"session_token\":\"st\",\"scan\":{\"game_running\":false", sent);
    }

    [Fact]
    public async Task ReadsManifestAndRefusesAnInstallerWithAnotherChecksum()
    {
        var sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("setup")));
        // The replies are the manifest, bytes matching its digest, then bytes that do not match,
        // so the second download must throw.
        var handler = new FakeHandler($$"""{"installer_url":"http://p/setup-test.exe","installer_sha256":"{{sha}}"}""", "setup", "bad");
        var portal = new PortalClient(new HttpClient(handler), new ClientConfig());

        var manifest = await portal.GetManifestAsync();
        var path = await portal.DownloadInstallerAsync(manifest);
        Assert.Equal("setup", File.ReadAllText(path));
        // The hash check comes before the write, so the refused download leaves the earlier file
        // untouched.
        await Assert.ThrowsAsync<InvalidDataException>(() => portal.DownloadInstallerAsync(manifest));
    }

    // Answers each request with the next reply, one with "error" as the portal does, and keeps what was sent.
    private sealed class FakeHandler(params string[] replies) : HttpMessageHandler
    {
        public List<string> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Sent.Add(request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken));
            // Sent grows first, so Count - 1 picks this request's reply, and a call beyond the
            // supplied replies throws IndexOutOfRangeException.
            var reply = replies[Sent.Count - 1];
            // Any reply containing "error" is sent as 401, which PortalClient treats as a failure;
            // every other reply is sent as 200.
            return new(reply.Contains("\"error\"") ? HttpStatusCode.Unauthorized : HttpStatusCode.OK) { Content = new StringContent(reply) };
        }
    }
}
