using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace AppUpdates;

/// <summary>
/// The update worker: a copy of the running executable that waits for the app to exit, replaces it under the
/// exclusive hold, starts the new version and commits on its healthy acknowledgement or rolls back.
/// </summary>
public static class UpdateWorker
{
    /// <summary>
    /// These switches are the worker's command-line protocol. HandleStartup recognises WorkerSwitch
    /// only as the first argument, followed by the target path and the token; BootstrapSwitch may
    /// appear anywhere after them.
    /// </summary>
    private const string WorkerSwitch = "--update-worker", TokenSwitch = "--update-token", BootstrapSwitch = "--update-bootstrap";
    /// <summary>
    /// ExitWait limits both the wait for the launching app to exit and the wait for the exclusive
    /// hold. HealthWait limits how long the new version has to write its healthy record.
    /// </summary>
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(60), HealthWait = TimeSpan.FromSeconds(40);

    internal static string DownloadPath(UpdateContext context) => Path.Combine(UpdatePaths.StateDirectory(context.ExecutablePath), "download");
    internal static string EnvelopePath(UpdateContext context) => Path.Combine(UpdatePaths.StateDirectory(context.ExecutablePath), "download.json");
    // Where there is no Program Files folder (Linux), there is no machine-installed copy.
    private static string? MachineExecutable(UpdateContext context) => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) is not { Length: > 0 } programs ? null
        : Path.Combine(programs, Path.GetFileNameWithoutExtension(context.ExecutablePath), Path.GetFileName(context.ExecutablePath));
    private static bool IsMachineCopy(UpdateContext context) => MachineExecutable(context) is { } machine && UpdatePaths.Same(context.ExecutablePath, machine);
    private static string MachineDirectory(UpdateContext context) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Path.GetFileNameWithoutExtension(context.ExecutablePath), "Updates");
    private static MachineReplacement Machine(UpdateContext context)
        => new(MachineDirectory(context), [MachineExecutable(context) ?? throw new IOException("This system has no machine-installed copy.")], context);

    /// <summary>Whether an administrator-installed copy of this app exists on the machine.</summary>
    public static bool HasMachineInstallation(UpdateContext context) => File.Exists(MachineExecutable(context));

    /// <summary>Starts the elevated one-time setup that installs the downloaded release into the machine-installed copies.</summary>
    public static async Task StartBootstrapAsync(UpdateContext context)
    {
        // This is checked before verifying, so a missing download gives the user a hint instead of
        // a file error.
        if (!File.Exists(EnvelopePath(context)))
            throw new UpdateError("UPDATE_NOT_READY", "No verified update is downloaded yet.", "Choose Check now on the Updates tab, then set up machine updates again.");
        // The envelope and then the payload are verified again here, so the elevated worker starts
        // only for a release that still passes both checks.
        var release = UpdateManifest.Verify(File.ReadAllText(EnvelopePath(context)), context.PublicKeyPem, context.App, context.Platform);
        UpdateTransaction.VerifyPayload(context, release, DownloadPath(context), true);
        await Task.Run(() => Launch(context, release, [], bootstrap: true));
    }

    /// <summary>Writes the transaction journal, copies this executable as the worker and starts it.</summary>
    internal static void Launch(UpdateContext context, VerifiedRelease release, string[] arguments, bool bootstrap)
    {
        var state = UpdatePaths.StateDirectory(context.ExecutablePath);
        UpdatePaths.CreatePrivateDirectory(state);
        // Only one transaction may run at a time. Any journal not yet committed or rolled back
        // blocks a new launch, while having no journal at all is allowed.
        if (UpdateTransaction.Read(context) is { Status: not ("committed" or "rolled-back") })
            throw new UpdateError("UPDATE_RECOVERY_PENDING", "An earlier update has not finished.", "Close every copy of the app and start it again to recover it.");
        // The raw token travels only on the worker's command line. RunAsync compares TokenHash of
        // that argument with the journal's TokenHash.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var worker = Path.Combine(state, "worker.exe");
        var self = Environment.ProcessPath ?? throw new IOException("The running executable is unknown.");
        // The worker runs from this copy in the state folder, so the target executable is not the
        // running file when it gets replaced.
        UpdateTransaction.CopyDurably(self, worker, OperatingSystem.IsWindows() ? null : self);   // the worker must stay executable on Linux
        // The hash is taken after copying. RunAsync refuses to run if its own executable hashes
        // differently.
        var journal = UpdateTransaction.NewJournal(context, release, arguments, token) with { WorkerHash = UpdatePaths.Hash(worker) };
        // The journal is saved before the start, so the worker finds it in the "prepared" state.
        UpdateTransaction.Save(context, journal);
        var machine = bootstrap || IsMachineCopy(context);
        // The process handle is disposed at once and the worker is not awaited. This process is
        // expected to exit so the worker can proceed.
        try { using var _ = Start(worker, new[] { WorkerSwitch, context.ExecutablePath, token }.Concat(bootstrap ? [BootstrapSwitch] : []), elevated: machine); }
        catch
        {
            // If the start fails, for example because elevation was declined, the journal is
            // marked rolled back. Otherwise every later Launch would stop with
            // UPDATE_RECOVERY_PENDING.
            journal.Status = "rolled-back";
            UpdateTransaction.Save(context, journal);
            throw;
        }
    }

    /// <summary>
    /// The first call of the program, with its arguments. Runs the worker when this process is one, recovers an
    /// interrupted update, and takes the shared hold that keeps replacement away while this copy runs.
    /// </summary>
    public static UpdateStartup HandleStartup(UpdateContext context, string[] arguments)
    {
        if (arguments is [WorkerSwitch, var target, var workerToken, ..])
        {
            // The worker runs from the state-folder copy, so its context is pointed back at the
            // executable it replaces.
            var targetContext = context with { ExecutablePath = target };
            try { RunAsync(targetContext, workerToken, arguments.Contains(BootstrapSwitch)).GetAwaiter().GetResult(); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // The app has exited: record why, and start the installed version again; its start recovers the journal.
                var error = UpdateError.From(exception);
                // Errors while recording or restarting are swallowed, because a worker has no
                // window or caller left to report them to.
                try { UpdateTransaction.Record(targetContext, new("failed", "", error.Message) { Code = error.Code, Hint = error.Hint }); StartApp(target, []); }
                catch (Exception ignored) when (ignored is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { }
            }
            // A worker process always asks to exit and never continues into the app.
            return new(context, [], null, null) { ExitRequested = true };
        }
        // A new version started by the worker receives TokenSwitch and its token. Both arguments
        // are removed and the token is returned for the healthy acknowledgement. A switch in last
        // position, with no value after it, is left as it is.
        var index = Array.IndexOf(arguments, TokenSwitch);
        if (index >= 0 && index + 1 < arguments.Length)
            return new(context, [.. arguments[..index], .. arguments[(index + 2)..]], arguments[index + 1], null);
        // While a machine replacement is pending, user-copy recovery is skipped and the caller is
        // told that maintenance is required.
        var maintenance = MachineReplacement.Pending(ReadMachine(context));
        string? reason = null;
        if (!maintenance)
        {
            // A recovery failure does not stop startup; its message is passed on as the reason.
            try { reason = Recover(context); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { reason = UpdateError.From(exception).Message; }
        }
        IDisposable activity;
        // If the shared hold cannot be taken, the app exits rather than run without it.
        try { activity = UpdateActivity.Acquire(context); }
        catch (IOException) { return new(context, arguments, null, null) { ExitRequested = true }; }
        return new(context, arguments, null, activity, reason) { MaintenanceRequired = maintenance };
    }

    private static MachineUpdateJournal? ReadMachine(UpdateContext context)
    {
        try { return HasMachineInstallation(context) ? Machine(context).Read() : null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or UpdateError or JsonException) { return null; }
    }

    /// <summary>Finishes or rolls back a user-copy transaction whose worker is gone.</summary>
    private static string? Recover(UpdateContext context)
    {
        var journal = UpdateTransaction.Read(context);
        if (journal is null || journal.Status is "committed" or "rolled-back") return null;
        // A live owner means the same pid and the same start identity, so a reused pid does not
        // count. Such a journal is left to its owner.
        if (Alive(journal.OwnerPid, journal.OwnerCreated)) return "An update is being installed by another SupportApp process.";
        // Recovery needs the exclusive hold, so no other copy is running while files are restored.
        using var gate = UpdateActivity.TryAcquireExclusive(context);
        if (gate is null) return "An interrupted update will be recovered when every copy of the app is closed.";
        // The version that gets recorded comes from the re-verified signed envelope.
        var version = UpdateManifest.Verify(journal.Envelope, context.PublicKeyPem, context.App, context.Platform).Release.Version;
        // "commit-decided" means the new version was already accepted, so only the status is
        // finished. Any other unfinished status besides "prepared" goes to RestoreLocked.
        if (journal.Status is "commit-decided")
        {
            journal.Status = "committed";
            UpdateTransaction.Save(context, journal);
            UpdateTransaction.Record(context, new("committed", version, "The update started successfully."));
        }
        else if (journal.Status is "prepared")
        {
            // A journal still "prepared" has not moved past the state the worker requires before
            // replacing anything, so rolling back is only a status change.
            journal.Status = "rolled-back";
            UpdateTransaction.Save(context, journal);
            UpdateTransaction.Record(context, UpdateTransaction.JournalOutcome(journal, "rolled-back", version, "An interrupted update did not start. The installed version was kept."));
        }
        else UpdateTransaction.RestoreLocked(context, journal, "An interrupted update was rolled back to the previous version.");
        return null;
    }

    private static async Task RunAsync(UpdateContext context, string token, bool bootstrap)
    {
        var journal = UpdateTransaction.Read(context) ?? throw new IOException("The update transaction is missing.");
        // The worker proceeds only for a prepared journal, a matching token and the exact worker
        // binary recorded at launch.
        if (journal.Status != "prepared" || journal.TokenHash != UpdateTransaction.TokenHash(token)
            || Environment.ProcessPath is not { } self || journal.WorkerHash != UpdatePaths.Hash(self))
            throw new IOException("The update worker request is not authenticated.");
        // This polls every 200 ms for up to ExitWait. When the time runs out it carries on, and
        // the exclusive hold below decides instead.
        for (var waited = Stopwatch.StartNew(); Alive(journal.ParentPid, journal.ParentCreated) && waited.Elapsed < ExitWait;) await Task.Delay(200);
        using (var current = Process.GetCurrentProcess())
        {
            // Ownership is saved before waiting for the hold, so a starting copy's Recover sees a
            // live owner and leaves the journal alone.
            journal.OwnerPid = current.Id;
            journal.OwnerCreated = UpdateProcessIdentity.GetStartIdentity(current);
        }
        UpdateTransaction.Save(context, journal);
        var gate = UpdateActivity.TryAcquireExclusive(context);
        for (var waited = Stopwatch.StartNew(); gate is null && waited.Elapsed < ExitWait; gate = UpdateActivity.TryAcquireExclusive(context)) await Task.Delay(250);
        // The release is verified before the busy branch because that outcome record also needs
        // the version.
        var verified = UpdateManifest.Verify(journal.Envelope, context.PublicKeyPem, context.App, context.Platform);
        if (gate is null)
        {
            // Without the hold nothing was replaced, so the journal is rolled back and the
            // installed app is restarted with its saved arguments.
            journal.Status = "rolled-back";
            (journal.FailureCode, journal.FailureMessage, journal.FailureHint) = ("UPDATE_BUSY", "Another copy of the app stayed open.", "Close every copy of the app, then choose Retry failed update.");
            UpdateTransaction.Save(context, journal);
            UpdateTransaction.Record(context, UpdateTransaction.JournalOutcome(journal, "rolled-back", verified.Release.Version, "The update was not installed."));
            StartApp(context.ExecutablePath, journal.Arguments);
            return;
        }
        UpdateOutcome outcome;
        using (gate)
        {
            var payload = DownloadPath(context);
            var machine = bootstrap || IsMachineCopy(context);
            Func<bool, CancellationToken, Task>? finalize = null;
            if (machine)
            {
                Directory.CreateDirectory(MachineDirectory(context));
                var replacement = Machine(context);
                // For bootstrap, a still-pending earlier machine replacement is resolved before
                // the new one is prepared.
                if (replacement.Read() is { } pending && MachineReplacement.Pending(pending) && bootstrap) replacement.ResolveBootstrap(pending);
                replacement.Prepare(journal.Id, token, journal.TargetPath, verified, payload, bootstrap);
                // The finalizer passes the health result on to the machine replacement.
                finalize = (healthy, _) => { replacement.Resolve(journal.Id, token, healthy); return Task.CompletedTask; };
            }
            outcome = await UpdateTransaction.ApplyLockedAsync(context, verified, payload, journal,
                (executable, cancellation) => StartCandidateAsync(context, journal, executable, token, cancellation), CancellationToken.None, finalize, machine);
        }
        // After a commit the new version is already running; in every other case the installed
        // version is started again.
        if (outcome.Status != "committed") StartApp(context.ExecutablePath, journal.Arguments);
    }

    /// <summary>Starts the new version with the saved arguments and the token, and waits for its healthy record.</summary>
    private static async Task<bool> StartCandidateAsync(UpdateContext context, UpdateJournal journal, string executable, string token, CancellationToken cancellation)
    {
        var health = Path.Combine(UpdatePaths.StateDirectory(context.ExecutablePath), "healthy.json");
        // The old healthy record is deleted so that only a record written by this candidate can
        // count. RejectLinks runs on the path first.
        UpdatePaths.RejectLinks(health);
        File.Delete(health);
        using var candidate = Start(executable, journal.Arguments.Append(TokenSwitch).Append(token));
        // The candidate's pid and start identity are saved before waiting. Its record must match
        // them, and a later recovery can find the process by them.
        journal.CandidatePid = candidate.Id;
        journal.CandidateCreated = UpdateProcessIdentity.GetStartIdentity(candidate);
        UpdateTransaction.Save(context, journal);
        // This polls every 200 ms until HealthWait elapses or the candidate exits.
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < HealthWait && !candidate.HasExited; await Task.Delay(200, cancellation))
        {
            if (!File.Exists(health)) continue;
            try
            {
                var record = JsonSerializer.Deserialize<UpdateStartup.HealthRecord>(File.ReadAllText(health));
                // Record equality requires the journal id, token, pid and start identity to all
                // match.
                if (record == new UpdateStartup.HealthRecord(journal.Id, token, candidate.Id, journal.CandidateCreated)) return true;
            }
            catch (Exception exception) when (exception is IOException or JsonException) { }
        }
        // The candidate and its process tree are killed and awaited, so a rollback does not run
        // while the new version is still running.
        if (!candidate.HasExited) { candidate.Kill(true); await candidate.WaitForExitAsync(cancellation); }
        return false;
    }

    private static void StartApp(string executable, string[] arguments)
    {
        using var _ = Start(executable, arguments);
    }

    private static Process Start(string executable, IEnumerable<string> arguments, bool elevated = false)
    {
        // The "runas" verb works only through the shell, so elevated starts set UseShellExecute.
        var start = new ProcessStartInfo(executable) { UseShellExecute = elevated, Verb = elevated ? "runas" : "" };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start) ?? throw new IOException("The process could not be started: " + executable);
    }

    private static bool Alive(int pid, long created)
    {
        // This process is never the recorded one, so its own pid counts as gone, as does any pid
        // of zero or less.
        if (pid <= 0 || pid == Environment.ProcessId) return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            // Comparing start identities stops a reused pid from passing for the recorded process.
            return !process.HasExited && UpdateProcessIdentity.GetStartIdentity(process) == created;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or IOException) { return false; }
    }
}
