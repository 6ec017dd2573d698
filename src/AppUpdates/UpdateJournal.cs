/*
 * Two records hold update state: UpdateJournal for one named target and MachineUpdateJournal for a
 * machine-wide run whose previous hashes are keyed by integer. Both start at Schema 1 and Status
 * "prepared". Identity, envelope and hash fields are init-only, while status, process and failure
 * fields stay settable after creation.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace AppUpdates;

internal sealed record UpdateJournal
{
    public int Schema { get; init; } = 1;
    public required string Id { get; init; }
    public required string TargetName { get; init; }
    public string TargetPath { get; init; } = "";
    public required string Envelope { get; init; }
    public required string PreviousHash { get; init; }
    public required string TokenHash { get; init; }
    public string Status { get; set; } = "prepared";
    /// <summary>
    /// Each process is stored as a pid plus a creation value. The owner and candidate pairs can be
    /// reassigned later, but the parent pair is fixed at construction.
    /// </summary>
    public int OwnerPid { get; set; }
    public long OwnerCreated { get; set; }
    public int ParentPid { get; init; }
    public long ParentCreated { get; init; }
    public int CandidatePid { get; set; }
    public long CandidateCreated { get; set; }
    public string[] Arguments { get; init; } = [];
    public string WorkerHash { get; init; } = "";
    public string? FailureCode { get; set; }
    public string? FailureMessage { get; set; }
    public string? FailureHint { get; set; }
}
internal sealed record MachineUpdateJournal(
    string Id,
    string TokenHash,
    string Envelope,
    string CoordinatorTarget,
    Dictionary<int, string> PreviousHashes,
    bool Bootstrap = false)
{
    public int Schema { get; init; } = 1;
    public string Status { get; set; } = "prepared";
}
