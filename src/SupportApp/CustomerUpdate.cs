/*
 * Holds the customer app's update controller and a six-hour WinForms timer that asks it to check
 * whenever updates are enabled. Start begins the timer and runs one check right away.
 */
using AppUpdates;

namespace SupportApp;

/// <summary>The customer app's updates: the startup hand-off, the controller and its periodic checks.</summary>
internal sealed class CustomerUpdate : IDisposable
{
    private readonly System.Windows.Forms.Timer periodic = new() { Interval = (int)TimeSpan.FromHours(6).TotalMilliseconds };

    internal static UpdateContext Context { get; } = new("customer", "win-x64", UpdateTrust.PublicKeyPem, Environment.ProcessPath!);
    internal static UpdateStartup? Startup { get; set; }
    internal UpdateController Controller { get; }

    internal CustomerUpdate(Form form, Func<string?> blockingReason, Action exit)
    {
        // Main sets Startup before it creates the form. When Startup has no --tray argument, the
        // relaunch gets no arguments.
        string[] restart = Startup?.Arguments.Contains("--tray") == true ? ["--tray"] : [];
        // BeginInvoke queues the exit onto the form's UI thread.
        Controller = new UpdateController(Context, new Uri(Resources.Settings().UpdateServer), blockingReason, () => form.BeginInvoke(exit), restart);
        periodic.Tick += async (_, _) => { if (Controller.Enabled) await Controller.CheckAsync(); };
    }

    internal void Start()
    {
        // Repeat calls do nothing.
        if (periodic.Enabled) return;
        periodic.Start();
        if (Controller.Enabled) _ = Controller.CheckAsync();
    }

    public void Dispose()
    {
        periodic.Dispose();
        Controller.Dispose();
    }
}
