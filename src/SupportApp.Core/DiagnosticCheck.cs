/*
 * Describes one diagnostic check, and its Result method builds an outcome record for that check
 * stamped with the current UTC time.
 */
namespace SupportApp.Core;

public sealed record DiagnosticCheck(
    string Id,
    string Name,
    string Feature,
    bool Applicable = true,
    string[]? DependsOn = null)
{
    public DiagnosticResult Result(
        DiagnosticStatus status,
        string code,
        string observation,
        string probableReason = "",
        string itHint = "") =>
        new(this, status, code, observation, probableReason, itHint, DateTimeOffset.UtcNow);
}
