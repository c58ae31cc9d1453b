using System;
using System.Collections.Generic;

internal sealed record StartSessionResult(string SessionToken, string Username, string SteamId, ClientRules Rules);

internal sealed record HeartbeatResult(string RiskLevel, bool ScreenshotSaved);

internal sealed record PairingBeginResult(string Code, string ClientSecret, string LinkUrl);

internal sealed record PairingPollResult(string Status, string Username, string SteamId, string Selector, string Token, string Endpoint);

internal sealed record UpdateManifest(string Version, string InstallerUrl, string InstallerSha256, bool ForceUpdate, List<string> Notes);

internal sealed record RuntimeOptions(bool SetupRequested, int ServerId, int MatchId)
{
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
        // Negative numbers become zero. A repeated option keeps its last value.
        return new RuntimeOptions(setupRequested, Math.Max(0, serverId), Math.Max(0, matchId));
    }

    private static bool TryReadIntOption(string[] args, ref int index, string name, out int value)
    {
        value = 0;
        var arg = args[index].Trim();
        string? raw;
        if (arg.Equals(name, StringComparison.OrdinalIgnoreCase))
        {
            // A name given as the last argument, with no value after it, is still consumed and
            // yields 0.
            if (index + 1 >= args.Length) return true;
            // Step past the value so the loop does not read it as an argument of its own.
            index++;
            raw = args[index];
        }
        else if (arg.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
        {
            // For example, "--server-id=12" yields "12".
            raw = arg[(name.Length + 1)..];
        }
        else
        {
            return false;
        }
        // A non-numeric value leaves 0 but still counts as the option, so "--match-id abc" resets
        // the match to 0 rather than being ignored.
        int.TryParse(raw, out value);
        return true;
    }
}
