/*
 * Runs diagnostic checks one after another in the given order and turns each outcome into a
 * published result. RunAsync skips inapplicable checks and records each finished result by check
 * Id. Later checks use those records to find out whether their prerequisites passed; a check with
 * a prerequisite that did not pass is blocked without probing. A runnable check publishes a
 * Running state first, then its terminal result. Probe exceptions go through
 * DiagnosticErrors.From, which maps them to fixed codes, guidance text and a native code;
 * cancellation by the caller's token is rethrown instead.
 */
namespace SupportApp.Core;

/// <summary>Executes applicable checks sequentially in caller-provided order.</summary>
public static class DiagnosticRunner
{
    /// <summary>
    /// Runs each applicable prerequisite-satisfied check once, publishing running and terminal states immediately.
    /// Probes run on the thread pool, so results may be published off the caller's thread.
    /// </summary>
    public static async Task RunAsync(
        IEnumerable<DiagnosticCheck> checks,
        Func<DiagnosticCheck, CancellationToken, Task<DiagnosticResult>> probe,
        Action<DiagnosticResult> publish,
        CancellationToken cancellation)
    {
        // Only checks already visited in this run are recorded here. A prerequisite that comes
        // later in the order, or that was skipped as inapplicable, is never found, so its
        // dependents are blocked.
        var completed = new Dictionary<string, DiagnosticResult>(StringComparer.Ordinal);
        foreach (var check in checks)
        {
            // Checked before each check, so nothing more is published for the next check once
            // cancellation is requested.
            cancellation.ThrowIfCancellationRequested();
            if (!check.Applicable) continue;
            // Returns the first prerequisite Id that is absent or not Passed; a null DependsOn
            // yields null and the check runs. Blocked results are recorded too, so blocking
            // cascades: if A fails, B (depends on A) is blocked, and C (depends on B) is blocked
            // as well.
            var missing = check.DependsOn?.FirstOrDefault(id =>
                !completed.TryGetValue(id, out var r) || r.Status != DiagnosticStatus.Passed);
            DiagnosticResult result;
            if (missing is not null)
            {
                result = check.Result(DiagnosticStatus.Blocked, "CHECK-PREREQUISITE",
                    $"Not run because prerequisite '{missing}' did not pass.",
                    "The prerequisite must be resolved or verified first.",
                    "Select the prerequisite row for its error and IT guidance, then run checks again.");
            }
            else
            {
                // The Running state is published before probing so the display shows progress
                // while the probe is awaited.
                publish(check.Result(DiagnosticStatus.Running, "", "Checking…", "", ""));
                // An OperationCanceledException not caused by this run's token, such as a probe's
                // own timeout, falls to the general catch and becomes NET-TIMEOUT through
                // DiagnosticErrors.From.
                try
                {
                    // Park on a later pool thread so awaiting cannot run on the caller's UI thread.
                    result = await Task.Run(() => probe(check, cancellation), cancellation)
                        .WaitAsync(cancellation).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
                catch (Exception ex) { result = DiagnosticErrors.From(check, ex); }
            }
            // A probe that finishes after cancellation was requested is discarded; no terminal
            // result is recorded or published for it.
            cancellation.ThrowIfCancellationRequested();
            // If two checks share an Id, the later result replaces the earlier one for every
            // dependent after it.
            completed[check.Id] = result;
            publish(result);
        }
    }
}

/// <summary>Maps operational failures to stable observations and non-diagnostic IT guidance.</summary>
public static class DiagnosticErrors
{
    /// <summary>Classifies a probe exception without exposing unrelated request or credential data.</summary>
    public static DiagnosticResult From(DiagnosticCheck check, Exception error)
    {
        // Only Win32Exception carries a native code, formatted with the invariant culture; for all
        // other exceptions this stays null.
        var native = (error as System.ComponentModel.Win32Exception)?.NativeErrorCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Win32 native error 5 is treated the same as UnauthorizedAccessException. For the latter
        // there is no native code, so "5" is recorded.
        if (error is UnauthorizedAccessException || (error as System.ComponentModel.Win32Exception)?.NativeErrorCode == 5)
            return check.Result(DiagnosticStatus.NotVerified, "CHECK-ACCESS-DENIED", "Windows denied access to the information needed for this check.",
                "The current user may not be allowed to inspect protected service, account, or configuration information.",
                "Ask an administrator to run SupportApp diagnostics with approved elevated access. This does not prove the service itself is blocked.") with { NativeCode = native ?? "5" };
        // NativeCode is the socket's native number followed by its SocketError name in
        // parentheses; it is applied to every branch, including TimedOut.
        if (error is System.Net.Sockets.SocketException s)
            return s.SocketErrorCode switch
            {
                System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.TryAgain or System.Net.Sockets.SocketError.NoData =>
                    check.Result(DiagnosticStatus.Failed, "NET-DNS", "The configured hostname could not be resolved.",
                        "DNS settings, filtering, or an incorrect hostname are possible causes.",
                        "Verify the reported hostname and corporate DNS resolution. Check DNS filtering logs at the recorded time."),
                System.Net.Sockets.SocketError.ConnectionRefused =>
                    check.Result(DiagnosticStatus.Failed, "NET-REFUSED", "The destination actively refused the TCP connection.",
                        "No listener at that address/port, a stopped service, or an explicit network rejection are possible causes.",
                        "Check the destination service and listener first, then firewall logs for the listed endpoint. For local SSH, keep access through 127.0.0.1 and the RustDesk tunnel."),
                System.Net.Sockets.SocketError.TimedOut => Timeout(check),
                System.Net.Sockets.SocketError.AccessDenied =>
                    check.Result(DiagnosticStatus.Failed, "NET-ACCESS-DENIED", "Windows denied this socket operation.",
                        "Local firewall or endpoint policy restrictions are possible causes.",
                        "Review Windows and endpoint-security logs for this executable and endpoint. Approve only the required connection under IT policy."),
                _ => check.Result(DiagnosticStatus.Failed, "NET-CONNECTION", "The network operation did not succeed.",
                    "Routing, service availability, or network policy are possible causes.",
                    "Check the native socket code, destination and timestamp against network and server logs.")
            } with { NativeCode = $"{s.NativeErrorCode} ({s.SocketErrorCode})" };
        // Reached only for cancellations not tied to the runner's token, which is rethrown before
        // From is called, so these are reported as time limits.
        if (error is TimeoutException or OperationCanceledException) return Timeout(check);
        if (error is InvalidDataException) return check.Result(DiagnosticStatus.Failed, "CHECK-CONFIGURATION", "The configuration or response could not be safely interpreted.",
            "Invalid, unsupported, or conflicting settings are possible causes.", "Ask IT to inspect the relevant configuration. Raw configuration is intentionally excluded from this report.");
        // Fallback for anything unclassified; NativeCode is the Win32 code, otherwise the
        // exception type name, for example "IOException".
        return check.Result(DiagnosticStatus.NotVerified, "CHECK-UNAVAILABLE", "This check could not be completed.",
            "A required file, service query, or operating-system operation may be unavailable.",
            "Ask IT to inspect the relevant service and application logs, then rerun diagnostics.") with { NativeCode = native ?? error.GetType().Name };
    }

    /// <summary>
    /// Shared by socket timeouts and TimeoutException/OperationCanceledException; it sets no
    /// NativeCode itself.
    /// </summary>
    static DiagnosticResult Timeout(DiagnosticCheck c) => c.Result(DiagnosticStatus.Failed, "NET-TIMEOUT", "The operation exceeded its time limit.",
        "Filtering, routing failure, an unresponsive service, or a server outage are possible causes. A firewall block is not confirmed.",
        "Check the destination service and firewall/endpoint logs for the reported endpoint and timestamp. If policy permits, allow the specific required connection and retry.");
}
