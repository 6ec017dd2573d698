/*
 * Builds a WinForms panel that shows the app's update state and offers buttons to check for,
 * install, postpone and retry updates, and to set up machine updates. The constructor lays out the
 * controls and wires the buttons to an optional UpdateController, so clicks do nothing until Bind
 * supplies one. Bind subscribes Render to the controller's Changed event and renders once. Render
 * then copies the controller's status into the labels, checkbox, buttons and progress bar. In
 * preview mode the panel shows fixed text and disables the actions that would reach the system.
 */
using System.Diagnostics;
using AppUpdates;

namespace SupportApp;

internal sealed class UpdatesPanel : UserControl
{
    private UpdateController? controller;
    /// <summary>
    /// Set while Render assigns automatic.Checked, so the CheckedChanged handler does not send the
    /// controller's own value back through SetEnabled.
    /// </summary>
    private bool rendering;
    private readonly Label versions = new() { AutoSize = true };
    private readonly Label status = new() { AutoSize = true };
    private readonly Label hint = new() { AutoSize = true };
    private readonly CheckBox automatic = new() { Text = "Install updates automatically when the app can safely restart", AutoSize = true, Checked = true };
    private readonly Button check = new() { Text = "Check now", AutoSize = true };
    private readonly Button update = new() { Text = "Update when safe", AutoSize = true };
    private readonly Button later = new() { Text = "Later", AutoSize = true };
    private readonly Button retry = new() { Text = "Retry failed update", AutoSize = true };
    private readonly ProgressBar progress = new() { Width = 540, Height = 8, Visible = false };
    /// <summary>
    /// Supplied by the owner to run machine setup; if left null, the setup button does nothing.
    /// </summary>
    internal Func<Task>? Bootstrap;

    internal UpdatesPanel(bool preview)
    {
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(243, 246, 251);
        Padding = new Padding(24);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        Controls.Add(panel);
        panel.Controls.Add(new Label { Text = "App updates", AutoSize = true, Font = new Font("Segoe UI", 21, FontStyle.Bold), Margin = new Padding(0, 0, 0, 16) });
        // In preview this shows the running assembly's version in three parts, such as 2.4.1;
        // otherwise it shows "not checked" until Render replaces it.
        versions.Text = $"{Resources.AppTitle}\nLatest version: {(preview ? typeof(Program).Assembly.GetName().Version!.ToString(3) : "not checked")}";
        versions.Margin = new Padding(0, 0, 0, 20);
        panel.Controls.Add(versions);
        panel.Controls.Add(automatic);
        panel.Controls.Add(new Label { Text = "Updates wait until support is stopped and the app is idle. You can postpone the restart countdown.", AutoSize = true, MaximumSize = new Size(630, 0), Margin = new Padding(0, 12, 0, 20) });
        status.Text = preview ? "You have the latest version." : "Updates have not been checked yet.";
        status.MaximumSize = new Size(630, 0);
        status.Margin = new Padding(0, 0, 0, 12);
        panel.Controls.Add(status);
        panel.Controls.Add(progress);
        hint.MaximumSize = new Size(630, 0);
        hint.Margin = new Padding(0, 12, 0, 16);
        panel.Controls.Add(hint);
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(650, 0) };
        foreach (var button in new[] { check, update, later, retry })
        {
            button.MinimumSize = new Size(110, 36);
            actions.Controls.Add(button);
        }
        panel.Controls.Add(actions);
        var portal = new LinkLabel { Text = "Open customer download portal", AutoSize = true, Margin = new Padding(0, 20, 0, 8) };
        // The portal opens only outside preview; UseShellExecute makes the shell open the address
        // with its default handler.
        portal.LinkClicked += (_, _) => { if (!preview) Process.Start(new ProcessStartInfo("https://support.vendor.example/customer") { UseShellExecute = true }); };
        panel.Controls.Add(portal);
        var setup = new Button { Text = "Set up machine updates", AutoSize = true, MinimumSize = new Size(190, 36), Margin = new Padding(0, 12, 0, 8), Enabled = !preview };
        var setupHint = new Label { Text = "One-time administrator setup is needed for installed support copies. Setup closes this app; reopen it normally afterward. It does not start support.", AutoSize = true, MaximumSize = new Size(630, 0) };
        // Startup may be null, and comparing with true treats null as "not required".
        if (!preview && CustomerUpdate.Startup?.MaintenanceRequired == true)
            setupHint.Text = "Machine update setup was interrupted. Finish Set up machine updates before starting support. Setup closes this app; reopen it normally afterward.";
        panel.Controls.Add(setup);
        panel.Controls.Add(setupHint);
        // The setup controls show in preview or when a machine installation is detected; if
        // detection throws, they stay visible so setup remains reachable. This runs again each
        // time the panel becomes visible.
        void RefreshSetup()
        {
            try { setup.Visible = setupHint.Visible = preview || UpdateWorker.HasMachineInstallation(CustomerUpdate.Context); }
            catch { setup.Visible = setupHint.Visible = true; }
        }
        VisibleChanged += (_, _) => { if (Visible) RefreshSetup(); };
        RefreshSetup();
        automatic.CheckedChanged += (_, _) => { if (!rendering) controller?.SetEnabled(automatic.Checked); };
        check.Click += async (_, _) => { if (controller is not null) await controller.CheckAsync(); };
        update.Click += (_, _) => controller?.RequestInstall();
        later.Click += (_, _) => controller?.Later();
        // Retry passes true to CheckAsync, unlike the plain check.
        retry.Click += async (_, _) => { if (controller is not null) await controller.CheckAsync(true); };
        // Install and postpone stay disabled and retry stays hidden until Render, after Bind,
        // decides otherwise.
        update.Enabled = later.Enabled = false;
        retry.Visible = false;
        if (preview) automatic.Enabled = check.Enabled = false;
        setup.Click += async (_, _) =>
        {
            if (Bootstrap is null) return;
            // Native error 1223 is reported with the cancelled-setup text. An UpdateError shows
            // its own code, message and hint, and any other exception is converted by
            // UpdateError.From into the same format.
            try { await Bootstrap(); }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223) { hint.Text = "UPDATE_ADMIN_CANCELLED: Administrator setup was cancelled. You can try again when ready."; }
            catch (UpdateError e) { hint.Text = e.Code + ": " + e.Message + "\n" + e.Hint; }
            catch (Exception e) { var error = UpdateError.From(e); hint.Text = error.Code + ": " + error.Message + "\n" + error.Hint; }
        };
    }

    internal void Bind(UpdateController value)
    {
        controller = value;
        value.Changed += Render;
        Render();
    }

    private void Render()
    {
        // Changed may fire after disposal, so Render returns without touching the controls.
        if (controller is null || IsDisposed) return;
        rendering = true;
        var value = controller.Status;
        versions.Text = $"{Resources.AppTitle}\nLatest version: {value.LatestVersion ?? "not checked"}{(controller.LastCheck is { } last ? "\nLast checked: " + last.ToLocalTime().ToString("g") : "")}";
        automatic.Checked = controller.Enabled;
        status.Text = value.Message;
        hint.Text = (value.Code is null ? "" : "Code: " + value.Code + "\n") + value.Hint;
        check.Enabled = !controller.IsWorking;
        update.Enabled = controller.CanInstall && !controller.IsWorking;
        // Later stays disabled once the state is Ready, even while installing is allowed.
        later.Enabled = controller.CanInstall && value.State != UpdateState.Ready;
        // Only the rolled-back code offers a retry; every other code hides the button.
        retry.Visible = value.Code == "UPDATE_ROLLED_BACK";
        retry.Enabled = !controller.IsWorking;
        progress.Visible = value.State == UpdateState.Downloading;
        // Progress is treated as a fraction: 0.425 becomes 42.5 and is cast to 42. Null counts as
        // 0, and results outside 0 to 100 are clamped.
        progress.Value = (int)Math.Clamp((value.Progress ?? 0) * 100, 0, 100);
        rendering = false;
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribing keeps the controller from holding and calling this panel after it is
        // disposed.
        if (disposing && controller is not null) controller.Changed -= Render;
        base.Dispose(disposing);
    }
}
