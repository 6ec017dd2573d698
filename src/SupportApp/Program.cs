/*
 * Lets the update worker handle startup first, which can end the process or return new arguments.
 * Five helper actions run without UI and answer only through the exit code. Any other start opens
 * the main form, where the preview flags add a diagnostics or updates view once the form is shown.
 */
using AppUpdates;
using SupportApp.Core;

namespace SupportApp;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        CustomerUpdate.Startup = UpdateWorker.HandleStartup(CustomerUpdate.Context, args);
        using var startup = CustomerUpdate.Startup;
        if (startup.ExitRequested) return 0;
        args = startup.Arguments;
        if (args.Length > 0 && args[0] is "--enable-ssh-support" or "--disable-ssh-support" or "--start-service-support" or "--stop-service-support" or "--accept-cleanup-baseline")
            return RunHelper(args);
        ApplicationConfiguration.Initialize();
        var diagnosticsPreview = args.Contains("--preview-diagnostics");
        var updatesPreview = args.Contains("--preview-updates");
        using var form = new MainForm(diagnosticsPreview || updatesPreview, args.Contains("--tray"));
        if (diagnosticsPreview) form.Shown += (_, _) => form.ShowDiagnosticsPreview();
        if (updatesPreview) form.Shown += (_, _) => form.ShowUpdatesPreview();
        Application.Run(form);
        return 0;
    }

    /// <summary>The elevated helper: 0 done, 3010 restart needed, 10 preflight refused, else 1 with helper-error.log.</summary>
    private static int RunHelper(string[] args)
    {
        try
        {
            // Runs before any action; if it throws, no action runs and the error is logged.
            SshInstaller.SecureAdminDirectory();
            // Each pattern must match the whole array, so extra or unknown arguments throw and
            // give exit 1, as does bad Base64 in the folder argument. The enable arm returns
            // EnableAsync's own code, while the others go through Done and give 0.
            return (args switch
            {
                ["--enable-ssh-support", "session" or "persistent"] => SshInstaller.EnableAsync(args[1] == "persistent"),
                ["--disable-ssh-support"] => Done(SshInstaller.DisableManagedAsync()),
                ["--start-service-support", "persistent" or "session", "ssh" or "desktop", var folder] => Done(ServiceSupport.StartAsync(
                    args[1] == "persistent", args[2] == "ssh", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(folder)))),
                ["--stop-service-support"] => Done(ServiceSupport.StopAsync()),
                ["--accept-cleanup-baseline"] => Done(SshInstaller.AcceptRepairedStateAsync()),
                _ => throw new ArgumentException("Unknown helper action: " + string.Join(' ', args))
            }).GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            // A log that can't be written is skipped, so the exit code below is still returned.
            try
            {
                Directory.CreateDirectory(Resources.AdminDirectory);
                // args[0] is always present here, because Main only calls RunHelper after matching
                // it.
                File.AppendAllText(Path.Combine(Resources.AdminDirectory, "helper-error.log"), $"{DateTimeOffset.Now:O} {args[0]}\r\n{exception}\r\n\r\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return exception is SupportPreflightException ? 10 : 1;
        }
    }

    private static async Task<int> Done(Task action)
    {
        await action;
        return 0;
    }
}
