namespace SupportApp.Core;

/// <summary>The reviewable result of checking one support prerequisite or readiness gate.</summary>
/// <param name="Check">The check this result belongs to.</param>
/// <param name="Status">The check's current lifecycle and outcome.</param>
/// <param name="Code">A stable code accepted by diagnostic reports, or empty for a running check.</param>
/// <param name="Observation">A concrete description of what was observed.</param>
/// <param name="ProbableReason">Non-diagnostic possibilities for an observed result.</param>
/// <param name="ItHint">The next verification or action for service or network staff.</param>
/// <param name="CheckedAt">When the observation was made, or <c>null</c> while running.</param>
/// <param name="NativeCode">An implementation-provided adapter, socket, or network code.</param>
/// <param name="Endpoint">A socket-formatted host and port involved in the check, when applicable.</param>
public sealed record DiagnosticResult(
    DiagnosticCheck Check,
    DiagnosticStatus Status,
    string Code,
    string Observation,
    string ProbableReason = "",
    string ItHint = "",
    DateTimeOffset? CheckedAt = default,
    string? NativeCode = default,
    string? Endpoint = default)
{
    /// <summary>User-facing lifecycle text for a diagnostic status.</summary>
    public string StatusText => Status switch
    {
        DiagnosticStatus.NotTested => "Not tested",
        DiagnosticStatus.NotVerified => "Not verified",
        DiagnosticStatus.NotApplicable => "Not applicable",
        _ => Status.ToString()
    };
}

/// <summary>Ordered last-known diagnostic results with progress and freshness state.</summary>
public sealed class DiagnosticState
{
    /// <summary>
    /// Incremented by Begin and Invalidate. Apply accepts only the current value, so late results
    /// from an earlier run are dropped.
    /// </summary>
    long generation;
    readonly List<DiagnosticResult> results;

    /// <summary>Creates a pending result for each check.</summary>
    /// <param name="checks">Checks in the exact displayed order.</param>
    public DiagnosticState(IEnumerable<DiagnosticCheck> checks)
    {
        // Row order is fixed here; Begin, Apply and Invalidate replace rows in place and never
        // reorder them.
        results = checks.Select(Pending).ToList();
    }

    /// <summary>Immutable view of the current last-known results, including pending state.</summary>
    public IReadOnlyList<DiagnosticResult> Results => results.AsReadOnly();

    /// <summary>Number of applicable checks.</summary>
    public int Total => results.Count(r => r.Check.Applicable);

    /// <summary>Number of applicable checks whose latest accepted result passed.</summary>
    public int Passed => results.Count(r => r.Check.Applicable && r.Status == DiagnosticStatus.Passed);

    /// <summary>Whether results are older than two minutes and need a visible stale marker.</summary>
    public bool OutOfDate { get; private set; }

    /// <summary>Progress title with truthful score and optional freshness suffix.</summary>
    public string Title => OutOfDate ? $"Diagnostics ({Passed}/{Total}, out of date)" : $"Diagnostics ({Passed}/{Total})";

    /// <summary>Marks results stale once they are older than 120 seconds, without discarding them.</summary>
    /// <returns>Whether this call newly changed freshness state.</returns>
    public bool MarkOutOfDateIfOlder(DateTimeOffset completedAt, DateTimeOffset now)
    {
        // Staleness needs strictly more than 120 seconds; exactly two minutes is still fresh.
        // Returning false once already stale lets callers react to the change only once.
        if (OutOfDate || now - completedAt <= FreshFor) return false;
        OutOfDate = true;
        return true;
    }

    /// <summary>Starts a new diagnostic generation and clears prior pass/fail/freshness state.</summary>
    /// <returns>The generation token to supply to <see cref="Apply"/>.</returns>
    public long Begin()
    {
        // Advancing the generation first makes in-flight results from the previous run fail Apply.
        generation++;
        OutOfDate = false;
        for (var i = 0; i < results.Count; i++) results[i] = Pending(results[i].Check);
        return generation;
    }

    /// <summary>Atomically publishes only the latest generation's result for a known check.</summary>
    /// <returns>False for a stale generation or unknown check identity.</returns>
    public bool Apply(long run, DiagnosticResult result)
    {
        if (run != generation) return false;
        // Matching by ID alone is not enough: the stored check must also compare equal to the
        // result's check, or the result is rejected.
        var index = results.FindIndex(r => r.Check.Id == result.Check.Id);
        if (index < 0 || results[index].Check != result.Check) return false;
        // A result for an inapplicable check is replaced by its NotApplicable row, so it cannot
        // show a probe outcome.
        results[index] = result.Check.Applicable ? result : Pending(result.Check);
        return true;
    }

    /// <summary>Invalidates displayed evidence when an operation changes its support meaning.</summary>
    /// <param name="reason">Caller-supplied non-sensitive explanation of the context change.</param>
    public void Invalidate(string reason)
    {
        // Advancing the generation stops probes still running from overwriting the stale rows.
        // Inapplicable rows keep their NotApplicable state.
        generation++;
        OutOfDate = false;
        for (var i = 0; i < results.Count; i++)
            if (results[i].Check.Applicable) results[i] = new(results[i].Check, DiagnosticStatus.NotVerified, "CHECK-STALE", reason,
                "Earlier results no longer describe the current support session.", "Run checks again.");
    }

    /// <summary>
    /// Inapplicable checks get CHECK-DISABLED and NotApplicable, which keeps them out of Total and
    /// Passed.
    /// </summary>
    static DiagnosticResult Pending(DiagnosticCheck c) => new(
        c,
        c.Applicable ? DiagnosticStatus.NotTested : DiagnosticStatus.NotApplicable,
        c.Applicable ? "" : "CHECK-DISABLED",
        c.Applicable ? "Run checks to inspect this item." : "SSH support is disabled; this check is excluded from the total.");

    /// <summary>Two-minute last-known-result freshness window.</summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(2);
}
