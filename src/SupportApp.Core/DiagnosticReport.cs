/*
 * Builds diagnostic reports from result records, as readable text or as indented JSON. Safe passes
 * every text field of a result through Redact, which replaces listed secret strings and then masks
 * keyword assignments such as password or token. Text and Json both redact all results and the
 * machine details first, then count passed results among applicable checks only.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SupportApp.Core;

public static partial class DiagnosticReport
{
    /// <summary>
    /// Matches a keyword, optional spaces, ':' or '=', and the rest of the line, ignoring case; the
    /// word boundary means "mytoken=" does not match.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(password|token|secret|private[_-]?key)\s*[:=]\s*[^\r\n]+")]
    private static partial Regex SecretAssignment();

    public static string Redact(string value, IEnumerable<string> secrets)
    {
        // Empty secrets are skipped, and longer ones go first: with secrets "abc123" and "abc",
        // the longer one is masked whole instead of leaving "[redacted]123".
        foreach (var secret in secrets.Where(s => !string.IsNullOrEmpty(s)).OrderByDescending(s => s.Length))
        {
            value = value.Replace(secret, "[redacted]", StringComparison.Ordinal);
        }

        // The separator is rewritten as well, so "Token: xyz" becomes "Token=[redacted]".
        return SecretAssignment().Replace(value, "$1=[redacted]");
    }

    public static DiagnosticResult Safe(DiagnosticResult r, IEnumerable<string> secrets)
    {
        // The secrets are materialized once because S reuses them for every field.
        var values = secrets.ToArray();
        string S(string text) => Redact(text, values);
        // Code and Check.Id are copied unchanged, and a null NativeCode or Endpoint stays null.
        return r with
        {
            Check = r.Check with
            {
                Name = S(r.Check.Name),
                Feature = S(r.Check.Feature)
            },
            Observation = S(r.Observation),
            ProbableReason = S(r.ProbableReason),
            ItHint = S(r.ItHint),
            NativeCode = r.NativeCode is null ? null : S(r.NativeCode),
            Endpoint = r.Endpoint is null ? null : S(r.Endpoint)
        };
    }

    /// <summary>
    /// Sections are separated by blank lines; an empty code shows a dash, and an empty reason or
    /// hint is replaced with wording chosen by Status.
    /// </summary>
    public static string Details(DiagnosticResult r) =>
        string.Join(
            Environment.NewLine + Environment.NewLine,
            r.Check.Name + " — " + r.StatusText,
            "Error / result code: " + (r.Code.Length == 0 ? "—" : r.Code) +
                (r.NativeCode is null ? "" : "\nNative error: " + r.NativeCode),
            "Observed: " + r.Observation,
            "Probable reason: " + (r.ProbableReason.Length == 0
                ? r.Status == DiagnosticStatus.Passed
                    ? "No issue observed by this check."
                    : "This check has not established a current result."
                : r.ProbableReason),
            "Hint for IT team: " + (r.ItHint.Length == 0
                ? r.Status is DiagnosticStatus.Passed or DiagnosticStatus.NotApplicable
                    ? "No action required for this check."
                    : "Run checks, or wait for the current check to finish."
                : r.ItHint),
            "Feature: " + r.Check.Feature + (r.Endpoint is null ? "" : "\nEndpoint: " + r.Endpoint),
            "Checked: " + (r.CheckedAt?.ToString("O") ?? "Not checked"));

    public static string Text(
        IEnumerable<DiagnosticResult> results,
        string version,
        IEnumerable<string> secrets,
        bool outOfDate = false)
    {
        var sanitized = results.Select(r => Safe(r, secrets)).ToArray();
        // Passed counts applicable results with Passed status against all applicable ones, so five
        // results with one not applicable and three passed give "Passed: 3/4".
        var text = new StringBuilder("SupportApp diagnostics\nVersion: " + Redact(version, secrets) +
                "\nGenerated: " + DateTimeOffset.UtcNow.ToString("O") + "\n")
            .AppendLine("Computer: " + Redact(Environment.MachineName, secrets))
            .AppendLine("OS: " + Redact(Environment.OSVersion.VersionString, secrets))
            .AppendLine("Executable: " + Redact(Environment.ProcessPath ?? "Unavailable", secrets))
            .AppendLine($"Passed: {sanitized.Count(r => r.Check.Applicable && r.Status == DiagnosticStatus.Passed)}/{sanitized.Count(r => r.Check.Applicable)}");
        if (outOfDate)
        {
            text.AppendLine("WARNING: These results are out of date. See each Checked time, and run checks again before relying on them.");
        }

        text.AppendLine("Local checks do not confirm technician access. Not-applicable checks are excluded from the count.");

        foreach (var result in sanitized)
        {
            text.AppendLine().AppendLine(Details(result)).AppendLine(new string('-', 50));
        }

        // The header and Details use "\n" internally, so all line endings are converted to the
        // platform newline here.
        return text.ToString().ReplaceLineEndings(Environment.NewLine);
    }

    public static string Json(
        IEnumerable<DiagnosticResult> results,
        string version,
        IEnumerable<string> secrets,
        bool outOfDate = false)
    {
        var sanitized = results.Select(r => Safe(r, secrets)).ToArray();
        // The counts appear as separate passed and denominator fields, enums are written as their
        // names, and results holds the redacted records in full.
        return System.Text.Json.JsonSerializer.Serialize(
            new
            {
                schema = 1,
                version = Redact(version, secrets),
                generated = DateTimeOffset.UtcNow,
                computer = Redact(Environment.MachineName, secrets),
                os = Redact(Environment.OSVersion.VersionString, secrets),
                executable = Redact(Environment.ProcessPath ?? "Unavailable", secrets),
                passed = sanitized.Count(r => r.Check.Applicable && r.Status == DiagnosticStatus.Passed),
                denominator = sanitized.Count(r => r.Check.Applicable),
                outOfDate,
                limitation = "Customer checks; technician access requires separate verification.",
                results = sanitized
            },
            new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
            });
    }
}
