/*
 * Finds the time of the most recent accepted SSH login for one user from a loopback address,
 * ignoring entries older than a cutoff.
 */
using System.Text.RegularExpressions;

namespace SupportApp.Core;

public sealed record SshLogEntry(DateTimeOffset Time, string Message);

public static partial class SshLoginLog
{
    public static DateTimeOffset? LatestLogin(IEnumerable<SshLogEntry> entries, string username, DateTimeOffset since)
    {
        DateTimeOffset? latest = null;
        foreach (SshLogEntry entry in entries)
        {
            // The newest match is kept by comparison, so entries may come in any order.
            if (entry.Time < since) continue;
            Match match = AcceptedLogin().Match(entry.Message);
            if (!match.Success || !match.Groups[1].Value.Equals(username, StringComparison.OrdinalIgnoreCase)) continue;
            if (latest is null || entry.Time > latest.Value) latest = entry.Time;
        }
        return latest;
    }

    /// <summary>
    /// Anchored at the start of the message, with an optional sshd or sshd-session tag and process
    /// id. Group 1 is the user name. The source must be 127.x.x.x, ::1 or an IPv4-mapped 127
    /// address.
    /// </summary>
    [GeneratedRegex(@"^(?:sshd(?:-session)?(?:\[\d+\])?:\s+)?Accepted\s+\S+\s+for\s+(\S+)\s+from\s+(?:127\.\d{1,3}\.\d{1,3}\.\d{1,3}|::1|::ffff:127\.\d{1,3}\.\d{1,3}\.\d{1,3})\s+port\s+\d+")]
    private static partial Regex AcceptedLogin();
}
