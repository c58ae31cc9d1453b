/*
 * Takes a snapshot of running process names and checks it against rules to find a game process and
 * any forbidden ones. Names go into a case-insensitive set, so duplicates collapse and the
 * reported count is of distinct names. A rule matches when its normalized form equals or occurs
 * inside a normalized name. Each forbidden rule adds at most one flagged finding, and a missing
 * game adds a warning.
 */
using System.Diagnostics;

internal static class ProcessScanner
{
    public static ScanResult Scan(ClientRules rules)
    {
        var findings = new List<ScanFinding>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Reading a name can throw for processes that exit or deny access; those are
                // skipped, and finally still disposes every handle.
                names.Add(process.ProcessName.Trim());
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        var game = names.FirstOrDefault(name => rules.GameProcesses.Any(rule => MatchesProcessName(name, rule))) ?? "";
        foreach (var forbidden in rules.ForbiddenProcesses)
        {
            var found = names.FirstOrDefault(name => MatchesProcessName(name, forbidden));
            if (!string.IsNullOrWhiteSpace(found))
            {
                findings.Add(new ScanFinding("forbidden_process", "flagged", found, "Zabranjen proces je aktivan."));
            }
        }

        if (string.IsNullOrWhiteSpace(game))
        {
            findings.Add(new ScanFinding("game_not_running", "warning", "", "Counter Strike proces nije pronađen."));
        }

        return new ScanResult(!string.IsNullOrWhiteSpace(game), game, names.Count, findings);
    }

    private static bool MatchesProcessName(string processName, string rule)
    {
        var normalizedProcess = Normalize(processName);
        var normalizedRule = Normalize(rule);
        // For example, rule "cs2.exe" normalizes to "cs2" and matches both "cs2" and "cs2helper".
        return normalizedProcess == normalizedRule || normalizedProcess.Contains(normalizedRule, StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string value) =>
        value.Trim().ToLowerInvariant().Replace(".exe", "", StringComparison.OrdinalIgnoreCase);
}
