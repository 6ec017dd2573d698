/*
 * Shows a grid of local support-readiness checks, runs them through a supplied probe, and lets the
 * user copy or save a report for IT. Configure builds the check list and a fresh DiagnosticState,
 * and RunChecksAsync runs the checks in the background. Each result comes back through a Progress
 * callback, is applied to the state for the current generation, and triggers Render to redraw the
 * grid, summary and details. An epoch counter and the cancellation source are shared by the run,
 * cancel, invalidate and dispose paths, so results from a superseded run are dropped. ShowPreview
 * fills the same view with illustrative results without calling the probe.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using SupportApp.Core;

namespace SupportApp;

[DesignerCategory("Code")]
sealed class DiagnosticsPanel : UserControl
{
    readonly DataGridView list = new();
    readonly TextBox details = new();
    readonly Label summary = new();
    readonly TextBox excluded = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(243, 246, 251) };
    readonly Button run = new() { Text = "Run checks", AutoSize = true };
    readonly Button copy = new() { Text = "Copy report for IT", AutoSize = true };
    readonly Button save = new() { Text = "Save report", AutoSize = true };
    /// <summary>
    /// Replaced wholesale by Configure; Begin hands out a generation that Apply checks before
    /// accepting a result.
    /// </summary>
    DiagnosticState state = new([]);
    DiagnosticCheck[] checks = [];
    /// <summary>
    /// Set only by Configure; RunChecksAsync returns early while it is null.
    /// </summary>
    Func<DiagnosticCheck, CancellationToken, Task<DiagnosticResult>>? probe;
    CancellationTokenSource? cancellation;
    /// <summary>
    /// Empty in preview mode; otherwise the two configured passwords, passed to every
    /// DiagnosticReport call that produces visible or exported text.
    /// </summary>
    readonly string[] secrets;
    readonly bool preview;
    /// <summary>
    /// True while Render rebuilds rows, so the CurrentCellChanged events raised by Clear and Add do
    /// not refresh the details box once per row.
    /// </summary>
    bool updating;
    bool lifecycleBusy;
    /// <summary>
    /// Set when a run finishes without being cancelled, and by ShowPreview; Expire and the
    /// summary's last-checked line depend on it, and every reset path clears it.
    /// </summary>
    DateTimeOffset? completedAt;
    /// <summary>
    /// Bumped by CancelRun and by each run start; callbacks compare their captured value so a
    /// cancelled or replaced run cannot touch the UI or clear the current run's cancellation
    /// source.
    /// </summary>
    long epoch;
    /// <summary>
    /// Supplies the app-update section of exported reports; when null, a "not checked" line is used
    /// instead.
    /// </summary>
    internal Func<string>? UpdateReport;

    internal string TabTitle => state.Title;
    /// <summary>
    /// Callers can treat the panel as busy either during a run or while SetLifecycleBusy(true) is
    /// in effect.
    /// </summary>
    internal bool IsBusy => cancellation is not null || lifecycleBusy;
    internal event Action<string>? TitleChanged;

    internal DiagnosticsPanel(bool preview)
    {
        this.preview = preview;
        secrets = preview ? [] : [Resources.Settings().PermanentPassword, Resources.Settings().SshPassword];
        Dock = DockStyle.Fill;
        Padding = new(16);
        BackColor = Color.FromArgb(243, 246, 251);

        // Six rows from top to bottom: the header (76 px), the grid (47% of the leftover height),
        // the excluded-checks note (62 px), the caption (25 px), the details box (53%) and the
        // action buttons (56 px).
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, 76));
        layout.RowStyles.Add(new(SizeType.Percent, 47));
        layout.RowStyles.Add(new(SizeType.Absolute, 62));
        layout.RowStyles.Add(new(SizeType.Absolute, 25));
        layout.RowStyles.Add(new(SizeType.Percent, 53));
        layout.RowStyles.Add(new(SizeType.Absolute, 56));
        Controls.Add(layout);

        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        header.ColumnStyles.Add(new(SizeType.Percent, 100));
        header.ColumnStyles.Add(new(SizeType.AutoSize));
        summary.Dock = DockStyle.Fill;
        summary.AutoEllipsis = true;
        summary.Text = "Not checked yet.";
        run.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        run.MinimumSize = new(112, 34);
        // The same button both starts and cancels. While a run is active, cancellation is non-null
        // and a click goes through Invalidate, which cancels and marks the results stale.
        run.Click += async (_, _) =>
        {
            if (cancellation is not null) Invalidate("Checks cancelled. Run checks again when ready.");
            else await RunChecksAsync();
        };
        header.Controls.Add(summary, 0, 0);
        header.Controls.Add(run, 1, 0);
        layout.Controls.Add(header, 0, 0);

        list.Dock = DockStyle.Fill;
        list.ReadOnly = true;
        list.AllowUserToAddRows = false;
        list.AllowUserToDeleteRows = false;
        list.AllowUserToResizeRows = false;
        list.MultiSelect = false;
        list.RowHeadersVisible = false;
        list.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        list.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        list.BackgroundColor = Color.White;
        list.BorderStyle = BorderStyle.None;
        list.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        list.EnableHeadersVisualStyles = false;
        list.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(231, 237, 246);
        list.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(25, 38, 58);
        list.ColumnHeadersHeight = 34;
        list.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        list.DefaultCellStyle.Padding = new(4);
        list.RowTemplate.Height = 52;
        list.AccessibleName = "Diagnostic checklist";
        // Each tuple gives the column name, header, fill weight and minimum width. Cells[1] in
        // Render is the Result column.
        foreach (var (name, title, weight, minimum) in new[] { ("check", "Check", 27, 145), ("status", "Result", 18, 105), ("code", "Error / result code", 24, 170), ("observation", "Observed", 31, 180) })
            list.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = title, FillWeight = weight, MinimumWidth = minimum, SortMode = DataGridViewColumnSortMode.NotSortable });
        list.CurrentCellChanged += (_, _) => ShowDetails();
        layout.Controls.Add(list, 0, 1);

        excluded.Dock = DockStyle.Fill;
        excluded.Margin = new(0, 7, 0, 0);
        excluded.ForeColor = Color.FromArgb(90, 106, 126);
        excluded.AccessibleName = "Not-applicable checks excluded from the count";
        layout.Controls.Add(excluded, 0, 2);
        layout.Controls.Add(new Label { Text = "SELECT A CHECK FOR DETAILS AND IT GUIDANCE", Dock = DockStyle.Fill, Font = new("Segoe UI", 9, FontStyle.Bold) }, 0, 3);

        details.Dock = DockStyle.Fill;
        details.Multiline = true;
        details.ReadOnly = true;
        details.ScrollBars = ScrollBars.Vertical;
        details.BackColor = Color.White;
        details.BorderStyle = BorderStyle.FixedSingle;
        details.Font = new("Segoe UI", 10);
        details.AccessibleName = "Selected diagnostic details and IT guidance";
        layout.Controls.Add(details, 0, 4);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Padding = new(0, 8, 0, 0) };
        copy.MinimumSize = new(150, 32);
        save.MinimumSize = new(110, 32);
        actions.Controls.Add(copy);
        actions.Controls.Add(save);
        layout.Controls.Add(actions, 0, 5);
        copy.Click += (_, _) =>
        {
            // Copies the plain-text form of the report. Clipboard.SetText throws ExternalException
            // when another process holds the clipboard, so only that case is reported to the user.
            try { Clipboard.SetText(Report(false)); }
            catch (ExternalException) { summary.Text = "Clipboard is busy. Try Copy report for IT again."; }
        };
        save.Click += (_, _) => Save();
    }

    /// <summary>
    /// Cancels any active run first, so a late result cannot land in the new state. It then
    /// rebuilds the checks from the preferences and resets the results and completion time before
    /// redrawing.
    /// </summary>
    internal void Configure(SupportPreferences options, Func<DiagnosticCheck, CancellationToken, Task<DiagnosticResult>> action)
    {
        CancelRun();
        checks = CustomerDiagnostics.Checks(options);
        probe = action;
        state = new(checks);
        completedAt = null;
        Render();
    }

    internal void SetLifecycleBusy(bool value)
    {
        lifecycleBusy = value;
        // The run button is never enabled in preview mode, whatever value is passed.
        run.Enabled = !value && !preview;
    }

    internal void Invalidate(string reason)
    {
        CancelRun();
        state.Invalidate(reason);
        completedAt = null;
        Render(reason);
    }

    /// <summary>
    /// Redraws only when a run has completed and the state reports it has just become older than
    /// its limit. Passing now lets a caller supply a fixed time in place of the clock.
    /// </summary>
    internal void Expire(DateTimeOffset? now = null)
    {
        if (completedAt is { } time && state.MarkOutOfDateIfOlder(time, now ?? DateTimeOffset.UtcNow)) Render();
    }

    void CancelRun()
    {
        // Clearing cancellation before calling Cancel means IsBusy and the run button see no
        // active run. Cancellation exceptions from the old task then fail the epoch check and are
        // ignored.
        epoch++;
        var expiring = cancellation;
        cancellation = null;
        expiring?.Cancel();
        run.Text = "Run checks";
    }

    internal async Task RunChecksAsync()
    {
        // Refuses a second run while one is active, and refuses to run in preview mode, while
        // lifecycle-busy, unconfigured, or after disposal.
        if (preview || lifecycleBusy || probe is null || cancellation is not null || IsDisposed) return;
        // The source cancels itself after 50 seconds, which ends up in the
        // OperationCanceledException branch with the run-limit message.
        var source = new CancellationTokenSource(TimeSpan.FromSeconds(50));
        cancellation = source;
        var currentEpoch = ++epoch;
        var generation = state.Begin();
        // The probe and checks are captured so that a Configure call during the run cannot swap
        // them under the background task.
        var currentProbe = probe;
        var currentChecks = checks;
        completedAt = null;
        run.Text = "Cancel checks";
        Render("Checking local support readiness…");
        // Progress is created on the UI thread, so its callback runs there even though Report is
        // called from the thread pool task.
        var updates = new Progress<DiagnosticResult>(result =>
        {
            if (IsDisposed || currentEpoch != epoch) return;
            if (state.Apply(generation, result)) Render("Checks running…");
        });
        try
        {
            // Task.Run moves the runner off the UI thread. Its results reach the grid only through
            // the Progress wrapper.
            await Task.Run(() => DiagnosticRunner.RunAsync(currentChecks, currentProbe, ((IProgress<DiagnosticResult>)updates).Report, source.Token));
            if (currentEpoch == epoch && !IsDisposed)
            {
                completedAt = DateTimeOffset.UtcNow;
                Render();
            }
        }
        catch (OperationCanceledException)
        {
            if (currentEpoch == epoch && !IsDisposed) { state.Invalidate("Checks cancelled or exceeded the 50-second run limit. Retry to verify."); Render("Checks did not finish."); }
        }
        catch (Exception error)
        {
            if (currentEpoch == epoch && !IsDisposed) { state.Invalidate($"Diagnostics could not finish ({error.GetType().Name}). Run checks again."); Render("Checks did not finish."); }
        }
        finally
        {
            // Only the current run resets the button and the busy flag. A cancelled run skips this
            // step because CancelRun has already done it, but its own source is still disposed.
            if (currentEpoch == epoch && !IsDisposed) { cancellation = null; run.Text = "Run checks"; Render(); }
            source.Dispose();
        }
    }

    void Render(string? message = null)
    {
        if (IsDisposed) return;
        // Remembers the selected check by Id and the scroll position, because the rows are rebuilt
        // from scratch.
        var current = (list.CurrentRow?.Tag as DiagnosticResult)?.Check.Id;
        var scroll = list.FirstDisplayedScrollingRowIndex;
        updating = true;
        try
        {
            list.Rows.Clear();
            // Non-applicable checks are left out of the grid and listed in the excluded note below
            // it. Each shown result first goes through DiagnosticReport.Safe with the secrets.
            foreach (var result in state.Results.Where(r => r.Check.Applicable).Select(r => DiagnosticReport.Safe(r, secrets)))
            {
                var row = list.Rows.Add(result.Check.Name,
                    (result.Status == DiagnosticStatus.Passed ? "✓ " : result.Status == DiagnosticStatus.Failed ? "✕ " : "• ") + result.StatusText,
                    result.Code.Length == 0 ? "—" : result.Code,
                    result.Observation);
                list.Rows[row].Tag = result;
                list.Rows[row].Cells[1].Style.ForeColor = result.Status == DiagnosticStatus.Passed ? Color.FromArgb(24, 110, 65) : result.Status == DiagnosticStatus.Failed ? Color.FromArgb(170, 42, 42) : Color.FromArgb(90, 106, 126);
                if (result.Check.Id == current) list.CurrentCell = list.Rows[row].Cells[0];
            }
            // Scrolling is restored only if the old first row still exists, for example after
            // fewer rows are shown.
            if (scroll >= 0 && scroll < list.Rows.Count) list.FirstDisplayedScrollingRowIndex = scroll;
        }
        finally { updating = false; }
        var excludedChecks = state.Results.Where(r => !r.Check.Applicable).ToArray();
        excluded.Text = DiagnosticReport.Redact(excludedChecks.Length == 0 ? "All listed checks are included in the total."
            : "Not applicable — SSH disabled (excluded): " + string.Join(", ", excludedChecks.Select(r => r.Check.Name)) + ".", secrets);
        var failed = state.Results.Count(r => r.Status == DiagnosticStatus.Failed);
        // Example: Total 8, Passed 5, with 2 failed results, leaves 1 shown as pending or
        // unverified.
        var pending = state.Total - state.Passed - failed;
        // The second line uses the explicit message when given. Otherwise it shows an out-of-date
        // or last-checked time if a run completed, and "not checked" if none did.
        summary.Text = $"{state.Passed} passed · {failed} failed · {pending} pending / unverified\n" +
            (message ?? (completedAt is { } at ? state.OutOfDate
                ? "Out of date (checked " + at.ToLocalTime().ToString("g") + "). Run checks to refresh."
                : "Last checked: " + at.ToLocalTime().ToString("g") : "Not checked for the current support state.")) +
            "\nLocal checks do not confirm technician access.";
        TitleChanged?.Invoke(state.Title);
        // Called once here because ShowDetails was suppressed while the rows were rebuilt.
        ShowDetails();
    }

    void ShowDetails()
    {
        if (updating) return;
        details.Text = list.CurrentRow?.Tag is DiagnosticResult result
            ? DiagnosticReport.Details(result).ReplaceLineEndings(Environment.NewLine)
            : "Select a check above.";
    }

    string Report(bool json)
    {
        var version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "unknown";
        if (json)
        {
            // The runner's JSON is parsed so the app-update text can be added as an extra
            // property, then written back out indented.
            var node = JsonNode.Parse(DiagnosticReport.Json(state.Results, version, secrets, state.OutOfDate))!;
            if (node is JsonObject root)
                root["appUpdates"] = DiagnosticReport.Redact(UpdateReport?.Invoke() ?? "Not checked.", secrets);
            return node.ToJsonString(new() { WriteIndented = true });
        }
        return DiagnosticReport.Text(state.Results, version, secrets, state.OutOfDate) +
            "\n\n" + DiagnosticReport.Redact(UpdateReport?.Invoke() ?? "App updates: not checked.", secrets);
    }

    void Save()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Save diagnostics for IT",
            Filter = "Text report (*.txt)|*.txt|JSON report (*.json)|*.json",
            FileName = "SupportApp-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"),
            AddExtension = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // FilterIndex is 1-based, so 2 selects the JSON filter and 1 the text report. Errors
            // other than IO and access errors are not caught here.
            File.WriteAllText(dialog.FileName, Report(dialog.FilterIndex == 2));
            summary.Text = "Report saved. Share it with your IT team.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { summary.Text = "Could not save the report. Choose a writable folder."; }
    }

    /// <summary>
    /// Fills the state with fixed sample results for layout preview without calling the probe.
    /// Technician checks and desktop registration show as not verified, the relay TCP check shows a
    /// timeout, the SSH account check shows as failed, and all others pass.
    /// </summary>
    internal void ShowPreview()
    {
        var generation = state.Begin();
        foreach (var check in checks.Where(c => c.Applicable))
        {
            DiagnosticResult result = check.Id switch
            {
                var id when id.StartsWith("technician.", StringComparison.Ordinal) || id == "desktop.registration" =>
                    check.Result(DiagnosticStatus.NotVerified, "TECHNICIAN-UNVERIFIED", "A real technician connection has not been confirmed.",
                        "Local checks cannot establish remote access.", "Have the technician connect and verify this capability."),
                "relay.tcp" => DiagnosticErrors.From(check, new TimeoutException()) with { Endpoint = "Outbound TCP to relay.example.invalid:21117" },
                "ssh.account" => check.Result(DiagnosticStatus.Failed, "SSH-ACCOUNT-DISABLED", "The support account is disabled or locked out.",
                    "Support may be stopped or account policy may have locked the account.",
                    "Ask IT to review the account/security logs, resolve any lockout cause, and start support again. Do not reset or promote an unrelated account."),
                _ => check.Result(DiagnosticStatus.Passed, "CHECK-OK", "Illustrative result for layout preview only.")
            };
            state.Apply(generation, result);
        }
        completedAt = DateTimeOffset.UtcNow;
        Render("Illustrative preview — no checks were run.");
        // Selects the relay row and scrolls so up to three rows sit above it. For example, row
        // index 7 scrolls to 4, and index 2 scrolls to 0.
        foreach (DataGridViewRow row in list.Rows)
            if (row.Tag is DiagnosticResult result && result.Check.Id == "relay.tcp")
            { list.CurrentCell = row.Cells[0]; list.FirstDisplayedScrollingRowIndex = Math.Max(0, row.Index - 3); break; }
    }

    /// <summary>
    /// Cancelling on dispose bumps the epoch, so a pending progress callback or finally block skips
    /// its UI work.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) CancelRun(); base.Dispose(disposing); }
}
