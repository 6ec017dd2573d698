/*
 * Lists the states a diagnostic check can be in or end with.
 */
namespace SupportApp.Core;

public enum DiagnosticStatus
{
    NotTested,
    Running,
    Passed,
    Failed,
    Blocked,
    NotVerified,
    NotApplicable
}
