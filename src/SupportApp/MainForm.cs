/*
 * Main window of the support app: it starts and stops a support session, shows the support ID, and
 * hosts Diagnostics and Updates tabs beside the Support tab. Every state change from the start
 * button, tray menu, recovery link or close goes through RunAction, which sets the busy flag,
 * invalidates earlier diagnostic results and refreshes controls. Outside preview, the form stays
 * disabled until the Shown handler either attaches to a persistent session or adopts a pending
 * cleanup, then starts the updater, which is given UpdateBlockingReason. Once that handler has
 * run, a five-second timer re-reads the ID while a session is active. Closing either hides to the
 * tray or stops the session first.
 */
using System.Net.NetworkInformation;
using AppUpdates;
using Microsoft.Win32;
using SupportApp.Core;

namespace SupportApp;

internal sealed class MainForm : Form {
    static readonly Color Ink = Color.FromArgb(25, 38, 58), Muted = Color.FromArgb(90, 106, 126), Blue = Color.FromArgb(32, 89, 211);
    /// <summary>
    /// sessionStartedAt is set by ConfigureDiagnostics the first time it sees an active session and
    /// cleared once the session is inactive.
    /// </summary>
    private readonly RustDeskController rustDesk = new(); private readonly SupportSession session; private DateTimeOffset? sessionStartedAt;
    /// <summary>
    /// In preview, preferences are not read or saved, no updater or timer is created, RunAction
    /// does nothing and closing is never intercepted.
    /// </summary>
    private readonly bool preview;
    private readonly Button start = new(), copy = new();
    private readonly CheckBox ssh = new(), persistent = new();
    private readonly Label id = new(), status = new(), availability = new();
    private readonly ProgressBar progress = new();
    private readonly NotifyIcon tray = new();
    private readonly System.Windows.Forms.Timer refresh = new() { Interval = 5000 };
    private readonly Panel updateBanner = new() { Dock = DockStyle.Top, Height = 64, BackColor = Color.FromArgb(224, 237, 255), Visible = false, Padding = new Padding(14, 8, 14, 8) };
    private readonly Label countdownText = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly TabControl tabs = new() { Dock = DockStyle.Fill };
    private readonly DiagnosticsPanel diagnostics; private readonly UpdatesPanel updatesPanel;
    private readonly TabPage diagnosticsTab = new("Diagnostics");
    /// <summary>
    /// initialized stays false until the Shown handler finishes, which blocks RunAction and
    /// updates. diagnosticOperationError keeps the last failure for diagnostics.
    /// diagnosticCleanupPending marks an adopted unfinished cleanup until an action succeeds.
    /// lastObservedId lets the timer notice ID changes.
    /// </summary>
    private CustomerUpdate? updater; private bool initialized; private Exception? diagnosticOperationError; private bool diagnosticCleanupPending; private string? lastObservedId; private bool busy;
    /// <summary>
    /// Set just before a Close that must get past the FormClosing handler without being cancelled.
    /// </summary>
    private bool allowExit;

    internal MainForm(bool preview = false, bool startInTray = false) {
        this.preview = preview;
        session = new SupportSession(rustDesk);
        diagnostics = new DiagnosticsPanel(preview);
        updatesPanel = new UpdatesPanel(preview);
        // Preview uses both options off instead of reading the preferences file.
        var preferences = preview ? new SupportPreferences(false, false) : SupportPreferences.Load(Resources.PreferencesFile);
        Text = Resources.AppTitle; Font = new Font("Segoe UI", 10); BackColor = Color.FromArgb(243, 246, 251); ForeColor = Ink;
        ClientSize = new Size(840, 770); MinimumSize = new Size(700, 560); FormBorderStyle = FormBorderStyle.Sizable; StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;

        LabelAt(this, "SUPPORT APP", 28, 24, 580, 24, 10, FontStyle.Bold, Blue);
        LabelAt(this, "Help starts here.", 26, 58, 590, 60, 27, FontStyle.Bold, Ink);
        LabelAt(this, "Start support, then share your ID with your technician.", 28, 121, 580, 28, 10, FontStyle.Regular, Muted);

        var idPanel = new Panel { BackColor = Color.White, Bounds = new Rectangle(28, 160, 584, 192) };
        Controls.Add(idPanel);
        LabelAt(idPanel, "YOUR SUPPORT ID", 20, 17, 535, 24, 9, FontStyle.Bold, Muted);
        id.SetBounds(18, 48, 370, 55); id.Text = "Support stopped"; id.Font = new Font("Segoe UI", 21, FontStyle.Bold); idPanel.Controls.Add(id);
        // Clipboard.SetText throws ExternalException when another process holds the clipboard, so
        // the user is asked to retry rather than seeing an error.
        StyleButton(copy, "Copy ID", 404, 51, 156, false); copy.Enabled = false; copy.Click += (_, _) => { try { Clipboard.SetText(id.Text); status.Text = "ID copied. Share it with your technician."; } catch (System.Runtime.InteropServices.ExternalException) { status.Text = "The clipboard is busy. Try Copy ID again."; } }; idPanel.Controls.Add(copy);
        // One button toggles the session; session.Active, read inside RunAction, decides whether
        // this press stops or starts.
        StyleButton(start, "Start support", 20, 122, 540, true); idPanel.Controls.Add(start); start.Click += async (_, _) => await RunAction(async () => {
            if (session.Active) {
                status.Text = "Stopping incoming support and turning off automatic restart…";
                await session.StopAsync();
                id.Text = "Support stopped"; copy.Enabled = false;
                status.Text = "Support stopped. It will not restart after reboot.";
            } else {
                var options = new SupportPreferences(ssh.Checked, persistent.Checked);
                // The choices are saved before StartAsync, so they persist even if starting fails.
                options.Save(Resources.PreferencesFile);
                status.Text = options.EnableSsh ? "Preparing desktop and SSH support. Accept the administrator prompt if shown…" : "Starting desktop support in the background…";
                var value = await session.StartAsync(options);
                id.Text = value; copy.Enabled = true;
                status.Text = "Background server is running. Share your ID. Network availability depends on RustDesk connectivity.";
            }
            UpdateControls();
        });

        ssh.SetBounds(30, 375, 580, 28); ssh.Text = "Enable SSH support"; ssh.Checked = preferences.EnableSsh; Controls.Add(ssh);
        persistent.SetBounds(30, 410, 580, 28); persistent.Text = "Persistent support (start after reboot with the same ID)"; persistent.Checked = preferences.Persistent; Controls.Add(persistent);
        ssh.CheckedChanged += (_, _) => SaveChoices();
        persistent.CheckedChanged += (_, _) => { SaveChoices(); UpdateControls(); };
        availability.SetBounds(30, 450, 580, 40); availability.ForeColor = Muted; Controls.Add(availability);
        progress.SetBounds(30, 495, 580, 3); progress.Style = ProgressBarStyle.Marquee; progress.Visible = false; Controls.Add(progress);
        status.SetBounds(30, 507, 580, 42); status.ForeColor = Muted; status.Font = new Font("Segoe UI", 9); status.Text = "Ready. Desktop and SSH support start only when you choose Start support."; Controls.Add(status);

        var recover = new LinkLabel { Text = "Administrator cleanup recovery", Bounds = new Rectangle(30, 562, 320, 24), LinkColor = Blue, Font = new Font("Segoe UI", 9) };
        recover.LinkClicked += async (_, _) => {
            // Ignored while an action runs or in preview; the confirmation defaults to No
            // (Button2), so pressing Enter does not accept.
            if (busy || preview || (MessageBox.Show(this, "Use this only after an administrator has repaired the SSH shell settings and RustDesk credentials/configuration.\n\nSupport must be stopped and the owned support account disabled first. Accept the repaired values as the baseline for future support sessions? Previous restoration records will be archived.", "Accept repaired settings", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)) return;
            await RunAction(async () => {
                // The repaired state is accepted before the session is stopped, so the stop runs
                // against the new baseline.
                await rustDesk.AcceptRepairedStateAsync(); await session.StopAsync();
                id.Text = "Support stopped"; copy.Enabled = false; status.Text = "Repaired settings accepted. You can start a new support session.";
            });
        };
        Controls.Add(recover);
        var about = new LinkLabel { Text = "About && licenses", Bounds = new Rectangle(465, 562, 145, 24), LinkColor = Blue, ActiveLinkColor = Blue, Font = new Font("Segoe UI", 9) };
        about.LinkClicked += (_, _) => {
            using var dialog = new Form { Text = "About SupportApp", Size = new Size(720, 570), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false };
            // ReplaceLineEndings turns every line ending into CRLF because a multiline TextBox
            // only breaks lines on \r\n.
            dialog.Controls.Add(new TextBox { Text = (Resources.AppTitle + "\r\nRustDesk 1.5.0 · OpenSSH 10.4.0.0p1-Preview · psmux 3.4.0\r\n\r\n" + Resources.Notices()).ReplaceLineEndings("\r\n"), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10), BackColor = Color.White, BorderStyle = BorderStyle.None });
            dialog.ShowDialog(this);
        };
        Controls.Add(about);

        var supportPage = new TabPage("Support") { BackColor = BackColor, AutoScroll = true };
        var supportContent = new Panel { Size = new Size(640, 595), BackColor = BackColor };
        // Moves every control added so far onto the centred content panel; ToArray takes a
        // snapshot because moving a control removes it from this collection during the loop.
        foreach (var control in Controls.Cast<Control>().ToArray()) supportContent.Controls.Add(control);
        supportPage.Controls.Add(supportContent);
        // Centres the 640-pixel panel: a page 800 wide gives Left = 80; a page narrower than 640
        // gives 0 and relies on AutoScroll.
        supportPage.Resize += (_, _) => supportContent.Left = Math.Max(0, (supportPage.ClientSize.Width - supportContent.Width) / 2);
        diagnosticsTab.Controls.Add(diagnostics);
        tabs.TabPages.Add(supportPage); tabs.TabPages.Add(diagnosticsTab);
        Controls.Add(tabs);
        // Updates is the third tab, index 2, which ShowUpdatesPreview and the maintenance path
        // select by number.
        var updatesTab = new TabPage("Updates"); updatesTab.Controls.Add(updatesPanel); tabs.TabPages.Add(updatesTab);
        var dismiss = new Button { Text = "Later", Dock = DockStyle.Right, Width = 95 };
        dismiss.Click += (_, _) => updater?.Controller.Later();
        // Added after the Fill-docked tabs, so WinForms docks the banner first and the tabs fill
        // the space below it.
        updateBanner.Controls.Add(countdownText); updateBanner.Controls.Add(dismiss); Controls.Add(updateBanner);
        diagnostics.TitleChanged += title => diagnosticsTab.Text = title;
        ConfigureDiagnostics();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open SupportApp", null, (_, _) => Restore());
        menu.Items.Add("Stop support", null, async (_, _) => await RunAction(async () => {
            await session.StopAsync();
            id.Text = "Support stopped"; copy.Enabled = false; status.Text = "Support stopped. Automatic restart is off.";
            UpdateControls();
            Restore();
        }));
        // allowExit is set before Close so FormClosing lets the window close after the session has
        // stopped.
        menu.Items.Add("Stop support and exit", null, async (_, _) => await RunAction(async () => {
            await session.StopAsync();
            allowExit = true;
            Close();
        }));
        tray.Icon = SystemIcons.Application; tray.ContextMenuStrip = menu; tray.Text = "SupportApp";
        tray.DoubleClick += (_, _) => Restore();
        UpdateControls();

        if (!preview) {
            // Kept disabled until the Shown handler finishes startup, so no input arrives before
            // the session state is known.
            Enabled = false;
            updater = new CustomerUpdate(this, UpdateBlockingReason, () => { allowExit = true; Close(); });
            updatesPanel.Bind(updater.Controller);
            // The banner is visible only during a countdown; the window is restored only when the
            // banner first appears while the window is hidden or minimized.
            updater.Controller.Changed += () => { var countingDown = updater.Controller.Status.State == UpdateState.Countdown; var showBanner = countingDown && !updateBanner.Visible; countdownText.Text = updater.Controller.Status.Message; updateBanner.Visible = countingDown; if (showBanner && (!Visible || WindowState == FormWindowState.Minimized)) Restore(); };
            updatesPanel.Bootstrap = async () => {
                // Bootstrap refuses to start while anything UpdateBlockingReason reports is still
                // in progress.
                if (UpdateBlockingReason() is { } blocked) throw new UpdateError("UPDATE_BUSY", blocked, "Finish the indicated work before setting up updates.", null);
                Enabled = false;
                // A successful bootstrap closes the app; on failure the form is re-enabled and the
                // error rethrown to the caller.
                try { await UpdateWorker.StartBootstrapAsync(CustomerUpdate.Context); allowExit = true; Close(); } catch { Enabled = true; throw; }
            };
            diagnostics.UpdateReport = () => updater.Controller.Report() + (CustomerUpdate.Startup?.DeferredReason is { } d ? "\nInstallation: " + d : "");
            Shown += async (_, _) => {
                // Only reduce oversized windows so normal placement and multi-monitor
                // choices remain untouched.
                var screen = Screen.FromControl(this).WorkingArea;
                // Example: a 1366×728 working area and an 840×770 window give 840×728, placed at
                // Left = 263 and Top = screen top.
                if (Width > screen.Width || Height > screen.Height) {
                    Size = new Size(Math.Min(Width, screen.Width), Math.Min(Height, screen.Height));
                    Location = new Point(screen.Left + Math.Max(0, (screen.Width - Width) / 2), screen.Top + Math.Max(0, (screen.Height - Height) / 2));
                }
                try {
                // When machine maintenance is required, no session is attached and the timer is
                // not started; the Updates tab is selected and only the updater runs.
                if (CustomerUpdate.Startup is { MaintenanceRequired: true }) { initialized = true; Enabled = true; status.Text = "Finish machine update setup before starting support."; UpdateControls(); ConfigureDiagnostics(); tabs.SelectedIndex = 2; updater.Start(); return; }
                // An attached persistent session may not report its ID yet; "Reading ID…" is shown
                // until a timer tick fills it in.
                if (preferences.Persistent && await rustDesk.AttachPersistentAsync()) { session.Attach(preferences); var value = await rustDesk.ReadIdAsync(); id.Text = value.Length > 0 ? value : "Reading ID…"; copy.Enabled = value.Length > 0; status.Text = "Persistent support is running. Stop support turns off access and automatic restart."; }
                else if (rustDesk.AdoptPendingCleanup()) { diagnosticCleanupPending = true; session.Attach(new SupportPreferences(preferences.EnableSsh, false)); id.Text = "Cleanup needed"; copy.Enabled = false; status.Text = "A previous session needs cleanup. Use Stop support to retry. Administrator recovery is available below."; }
                UpdateControls(); ConfigureDiagnostics(); refresh.Start();
                // Health is acknowledged only after the session state and controls are set up
                // without throwing.
                if (CustomerUpdate.Startup is not null) await CustomerUpdate.Startup.AcknowledgeHealthyAsync();
                initialized = true; Enabled = true; UpdateControls();
                updater.Start();
                // Hiding is limited to an active session because the tray icon is only visible
                // then; otherwise the window would vanish with no way back.
                if (startInTray && session.Active) Hide();
                if (session.Active) await diagnostics.RunChecksAsync();
                } catch (Exception exception) {
                    // When this launch is an update startup, any startup failure closes the app
                    // instead of leaving it half initialised.
                    if (CustomerUpdate.Startup?.IsUpdateStartup ?? false) { allowExit = true; Close(); return; }
                    initialized = true; Enabled = true; diagnosticOperationError = exception; status.Text = exception.Message; id.Text = "Server offline"; copy.Enabled = false; UpdateControls(); ConfigureDiagnostics(); await diagnostics.RunChecksAsync(); refresh.Start(); updater.Start();
                }
            };
            // Each tick expires diagnostics even when idle; reading the ID only happens for an
            // active session with no action running.
            refresh.Tick += async (_, _) => {
                diagnostics.Expire();
                if (busy || !session.Active) return;
                // The timer stops during the await so slow reads never overlap; finally restarts
                // it unless the form is disposed.
                refresh.Stop();
                try {
                var current = await rustDesk.ReadIdAsync();
                // Re-checked after the await because the user may have stopped support or started
                // an action meanwhile.
                if (busy || !session.Active) return;
                id.Text = current.Length > 0 ? current : "Server offline";
                copy.Enabled = current.Length > 0;
                // lastObservedId is null after startup and after each action, so the first read
                // afterwards never counts as a change.
                if (lastObservedId is not null && lastObservedId != current) diagnostics.Invalidate("The support server identity or availability changed. Run checks again.");
                lastObservedId = current;
                if (current.Length == 0) status.Text = "The support server is unavailable. Use Stop support, then Start support to retry.";
                } catch (Exception exception) { if (busy || !session.Active) return; status.Text = exception.Message; id.Text = "Server offline"; copy.Enabled = false; diagnostics.Invalidate("The support server could not be verified. Run checks again."); } finally { if (!IsDisposed) refresh.Start(); }
            };
            // These static events fire on other threads; the handlers marshal to the UI thread and
            // are removed in FormClosed.
            NetworkChange.NetworkAddressChanged += NetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
        }
        // The handler is async, so e.Cancel must be set before its first await for the cancel to
        // take effect.
        FormClosing += async (_, e) => {
            if (allowExit || preview) return;
            if (busy) { e.Cancel = true; status.Text = "Please wait for the current operation to finish."; return; }
            if (!session.Active) return;
            if (session.Options.Persistent) {
                // Windows shutdown or Task Manager is allowed to close the app while persistent
                // support keeps running.
                if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing) return;
                e.Cancel = true;
                Hide();
                tray.ShowBalloonTip(3000, "Support remains available", "Persistent support continues in the background. Use this tray icon to stop it.", ToolTipIcon.Info);
            } else {
                e.Cancel = true;
                // A non-persistent session is closed first, then Close is called again with
                // allowExit set.
                await RunAction(async () => { await session.CloseAsync(); allowExit = true; Close(); });
            }
        };
        FormClosed += (_, _) => { updater?.Dispose();
            // Unsubscribing matters because the static NetworkChange events would otherwise keep
            // calling into this closed form.
            NetworkChange.NetworkAddressChanged -= NetworkChanged; NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
            diagnostics.Invalidate("Application closed."); refresh.Stop(); refresh.Dispose(); tray.Visible = false; tray.Dispose(); menu.Dispose(); };
    }


    private void SaveChoices() {
        // Skipped while a session is active, since the checkboxes are then locked, and during
        // machine maintenance.
        if (preview || session.Active || CustomerUpdate.Startup is { MaintenanceRequired: true }) return;
        ConfigureDiagnostics();
        try { new SupportPreferences(ssh.Checked, persistent.Checked).Save(Resources.PreferencesFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { status.Text = "Your choices could not be saved. " + e.Message; }
    }
    private async Task RunAction(Func<Task> action) {
        // Requests are dropped silently while busy, in preview, before startup finishes, during
        // maintenance or while an update installs.
        if (busy || preview || !initialized || CustomerUpdate.Startup is { MaintenanceRequired: true } || updater?.Controller.Status.State == UpdateState.Installing) return;
        updater?.Controller.Interacted();
        // Clearing lastObservedId keeps the next timer read from reporting a change caused by this
        // action itself.
        var wasActive = session.Active; busy = true; diagnosticOperationError = null; lastObservedId = null; diagnostics.Invalidate("Support state is changing. Earlier results are no longer current.");
        diagnostics.SetLifecycleBusy(true); UpdateControls(); progress.Visible = true;
        // The pending-cleanup flag is cleared only when the action succeeds, so a failed retry
        // still blocks updates.
        try { await action(); diagnosticCleanupPending = false; }
        catch (Exception e) { diagnosticOperationError = e; status.Text = e.Message; if (!session.Active) { id.Text = "Support stopped"; copy.Enabled = false; } }
        finally { busy = false; if (!IsDisposed) { progress.Visible = false; UpdateControls(); diagnostics.SetLifecycleBusy(false); ConfigureDiagnostics(); } }
        // Checks are skipped only after a successful stop: stopping cleanly returns here, while a
        // start or any failure reruns checks.
        if (IsDisposed || wasActive && !session.Active && diagnosticOperationError is null) return;
        await diagnostics.RunChecksAsync();
    }
    private void ConfigureDiagnostics() {
        // While active, diagnostics use the options the session was started with; otherwise the
        // current checkbox values.
        var options = session.Active ? session.Options : new SupportPreferences(ssh.Checked, persistent.Checked);
        // The first timestamp is kept for the whole active session and reset to null once it ends.
        sessionStartedAt = session.Active ? sessionStartedAt ?? DateTimeOffset.UtcNow : null;
        var probes = new CustomerDiagnostics(session.Active, rustDesk, diagnosticOperationError, diagnosticCleanupPending, sessionStartedAt);
        diagnostics.Configure(options, probes.ProbeAsync);
    }
    private void NetworkChanged(object? sender, EventArgs e) => PostNetworkChange();
    private void NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => PostNetworkChange();
    private void PostNetworkChange() {
        // BeginInvoke needs a window handle, so events before the handle exists or after disposal
        // are ignored.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(() => { if (!IsDisposed) diagnostics.Invalidate("The network changed. Run checks to verify the new connection."); }); }
        catch (InvalidOperationException) { /* Form lifetime won the race */ }
    }
    internal void ShowDiagnosticsPreview() {
        // The preview probe throws, so running checks in preview reports an error instead of
        // touching the machine.
        diagnostics.Configure(new SupportPreferences(true, false), (_, _) => throw new InvalidOperationException("Preview cannot run checks."));
        tabs.SelectedTab = diagnosticsTab; diagnostics.ShowPreview();
    }
    internal void ShowUpdatesPreview() => tabs.SelectedIndex = 2;
    /// <summary>
    /// The first matching condition is returned; null means nothing blocks an update.
    /// </summary>
    private string? UpdateBlockingReason() {
        if (!initialized) return "Update waiting for app startup to finish.";
        if (session.Active) return "Update downloaded — waiting for support to stop.";
        if (busy || diagnosticCleanupPending || diagnosticOperationError is not null) return "Update waiting for support setup or cleanup to finish successfully.";
        if (diagnostics.IsBusy) return "Update waiting for diagnostic checks to finish.";
        // A disabled form also counts, which covers startup and a running Bootstrap.
        if (OwnedForms.Any(form => form.Visible) || !Enabled) return "Update waiting for the open dialog to close.";
        return null;
    }

    private void Restore() { Show(); WindowState = FormWindowState.Normal; Activate(); }
    private void UpdateControls() {
        // Machine maintenance is never reported in preview.
        var machineMaintenance = !preview && CustomerUpdate.Startup?.MaintenanceRequired == true;
        start.Text = session.Active ? "Stop support" : "Start support";
        start.Enabled = !busy && !machineMaintenance;
        // Options are locked while a session is active, since a running session keeps the options
        // it started with.
        ssh.Enabled = persistent.Enabled = !busy && !session.Active && !machineMaintenance;
        availability.Text = session.Active
            ? (session.Options.Persistent ? "Available after reboot. Closing keeps support in the tray." : "Support ends when you close this window. RustDesk runs in the background.")
            : (persistent.Checked ? "Starts after reboot. Stop support turns off automatic restart." : "For this session only. Your support password is already preset.");
        // The tray icon exists only while support is active, which is what the persistent
        // close-to-tray path relies on.
        if (!preview) { tray.Visible = session.Active; tray.Text = session.Active ? "SupportApp — support active" : "SupportApp"; }
    }
    /// <summary>
    /// Gives every button the same 44-pixel height and flat look; primary buttons are filled blue,
    /// others light with blue text.
    /// </summary>
    private static void StyleButton(Button button, string text, int x, int y, int width, bool primary) {
        button.SetBounds(x, y, width, 44); button.Text = text; button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0;
        button.BackColor = primary ? Blue : Color.FromArgb(239, 244, 252); button.ForeColor = primary ? Color.White : Blue;
        button.Font = new Font("Segoe UI", 11, FontStyle.Bold); button.Cursor = Cursors.Hand;
    }
    private static void LabelAt(Control parent, string text, int x, int y, int width, int height, float size, FontStyle style, Color color) => parent.Controls.Add(new Label { Text = text, Bounds = new Rectangle(x, y, width, height), Font = new Font("Segoe UI", size, style), ForeColor = color });
}
