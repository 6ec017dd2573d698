/*
 * Replaces one installed executable with a verified release, keeping a recovery journal beside it
 * so the swap can be committed or undone. VerifyPayload checks a file against the signed release
 * metadata. ApplyAsync takes an exclusive activity gate and runs ApplyLockedAsync, which stages a
 * candidate and a backup, swaps the executable, and waits for startup to be acknowledged. It then
 * commits, or restores the backup through RestoreLocked. Each status is saved by an atomic journal
 * write before the file operation it permits, and results are also written to an outcome file by
 * Record. UpdateStartup is the candidate side of the handshake: it proves its identity, writes a
 * health record and waits for the commit.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AppUpdates;

public static class UpdateTransaction
{
    public static void VerifyPayload(UpdateContext context, VerifiedRelease verified, string payload)
        => VerifyPayload(context, verified, payload, false);

    /// <summary>
    /// allowMaintenance lets callers accept a release flagged RequiresMaintenance; the public
    /// overload always passes false.
    /// </summary>
    internal static void VerifyPayload(UpdateContext context, VerifiedRelease verified, string payload, bool allowMaintenance)
    {
        // The envelope is verified again, and its release must equal the one the caller holds, so
        // a VerifiedRelease that differs from its own envelope is refused.
        var current = UpdateManifest.Verify(verified.Envelope, context.PublicKeyPem, context.App, context.Platform);
        if (current.Release != verified.Release) throw new InvalidDataException("The release does not match its signed metadata.");
        if (current.Release.RequiresMaintenance && !allowMaintenance) throw new IOException("This release requires a manual maintenance upgrade.");
        UpdatePaths.RejectLinks(payload);
        // The payload is opened with read-only sharing while it is hashed, so no other handle can
        // open it for writing during the check. Length and SHA-256 must both match, with hex case
        // ignored.
        using var stream = new FileStream(payload, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length != current.Release.Length || !Convert.ToHexString(SHA256.HashData(stream)).Equals(current.Release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update executable failed its size or SHA-256 verification.");
    }

    public static async Task<UpdateOutcome> ApplyAsync(
        UpdateContext context,
        VerifiedRelease verified,
        string payload,
        Func<string, CancellationToken, Task<bool>> acknowledgeStartup,
        CancellationToken cancellationToken = default)
    {
        // The exclusive gate is held for the whole apply, including the health wait, and is
        // released when the method returns.
        using var gate = UpdateActivity.TryAcquireExclusive(context)
            ?? throw new IOException("Another app or helper is active; replacement is deferred.");
        VerifyPayload(context, verified, payload);
        // A direct apply uses no restart arguments and an empty token; the empty token's hash is
        // still 64 characters and passes Read's checks.
        var journal = NewJournal(context, verified, [], "");
        return await ApplyLockedAsync(context, verified, payload, journal, acknowledgeStartup, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<UpdateOutcome> ApplyLockedAsync(
        UpdateContext context,
        VerifiedRelease verified,
        string payload,
        UpdateJournal journal,
        Func<string, CancellationToken, Task<bool>> acknowledgeStartup,
        CancellationToken cancellationToken,
        Func<bool, CancellationToken, Task>? finalizeMachine = null,
        bool machineTarget = false)
    {
        // Verification is repeated because callers can reach this method without going through
        // ApplyAsync.
        VerifyPayload(context, verified, payload);
        UpdatePaths.RejectLinks(context.ExecutablePath);
        var state = UpdatePaths.StateDirectory(context.ExecutablePath);
        UpdatePaths.CreatePrivateDirectory(state);
        var candidate = Path.Combine(state, "replacement");
        var backup = UpdatePaths.BackupPath(context.ExecutablePath);
        UpdatePaths.RejectLinks(candidate);
        UpdatePaths.RejectLinks(backup);
        // For a machine target, the local executable is neither staged nor swapped here; only the
        // health handshake and the decision steps run.
        if (!machineTarget)
        {
            CopyDurably(payload, candidate, context.ExecutablePath);
            VerifyPayload(context, verified, candidate);
            var newBackup = Path.Combine(state, "backup-new");
            UpdatePaths.RejectLinks(newBackup);
            // The backup is first written as backup-new and is moved over the real backup only
            // after its hash matches PreviousHash, which was taken when the journal was created.
            // An existing backup is therefore never replaced by a partial or changed copy.
            CopyDurably(context.ExecutablePath, newBackup, context.ExecutablePath);
            if (!UpdatePaths.Hash(newBackup).Equals(journal.PreviousHash, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The installed executable changed during update preparation.");
            File.Move(newBackup, backup, true);
            // Applying is saved before the swap, so after a crash the journal shows that the
            // executable may already be replaced.
            journal.Status = "applying";
            Save(context, journal);
            File.Move(candidate, context.ExecutablePath, true);
        }
        journal.Status = "awaiting-health";
        Save(context, journal);
        var healthy = false;
        UpdateError? startupFailure = null;
        // The callback gets 45 seconds. A timeout, cancellation or any exception other than
        // OutOfMemoryException counts as unhealthy, and its error is kept for the outcome.
        try { healthy = await acknowledgeStartup(context.ExecutablePath, cancellationToken).WaitAsync(TimeSpan.FromSeconds(45), cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { startupFailure = UpdateError.From(exception); }
        if (!healthy)
        {
            // A plain false result gets the generic UPDATE_STARTUP error. The failure fields are
            // stored on the journal so JournalOutcome can report them later.
            startupFailure ??= new("UPDATE_STARTUP", "The new application did not report healthy startup.", "The previous verified executable will be restored. Choose Update to retry or use the official download.");
            journal.FailureCode = startupFailure.Code;
            journal.FailureMessage = startupFailure.Message;
            journal.FailureHint = startupFailure.Hint;
        }
        // Persist the outcome before protecting owned machine-helper replacements.
        journal.Status = healthy ? "commit-decided" : "rollback-decided";
        Save(context, journal);
        if (finalizeMachine is not null)
        {
            // If machine finalization throws, the decided status stays in the journal and a
            // recovery-pending outcome is recorded instead of finishing here.
            try { await finalizeMachine(healthy, cancellationToken).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                var error = UpdateError.From(exception);
                return Record(context, new("recovery-pending", verified.Release.Version, $"The update decision is saved. Restart to finish the protected transaction safely. {error.Message}") { Code = error.Code, Hint = error.Hint });
            }
        }
        if (!healthy)
        {
            // A local failure restores the backup. For a machine target, the journal is only
            // marked rolled back, since no local file was swapped here.
            if (!machineTarget)
                return RestoreLocked(context, journal, "The new application did not acknowledge healthy startup. The previous version was restored.");
            journal.Status = "rolled-back";
            Save(context, journal);
            return Record(context, JournalOutcome(journal, "rolled-back", verified.Release.Version,
                "The previous verified protected version was restored."));
        }
        journal.Status = "committed";
        Save(context, journal);
        return Record(context, new("committed", verified.Release.Version, "The update started successfully."));
    }

    internal static UpdateJournal NewJournal(UpdateContext context, VerifiedRelease verified, string[] arguments, string token)
    {
        // Parent and owner both start as the current process, identified by id and start identity
        // so that a reused process id does not match. PreviousHash is the installed executable's
        // hash at this moment; the backup is later checked against it.
        using var current = Process.GetCurrentProcess();
        return new()
        {
            Id = Guid.NewGuid().ToString("N"),
            TargetName = Path.GetFileName(context.ExecutablePath),
            TargetPath = Path.GetFullPath(context.ExecutablePath),
            Envelope = verified.Envelope,
            PreviousHash = UpdatePaths.Hash(context.ExecutablePath),
            TokenHash = TokenHash(token),
            Arguments = arguments,
            ParentPid = current.Id,
            ParentCreated = UpdateProcessIdentity.GetStartIdentity(current),
            OwnerPid = current.Id,
            OwnerCreated = UpdateProcessIdentity.GetStartIdentity(current)
        };
    }

    internal static UpdateJournal? Read(UpdateContext context)
    {
        var path = UpdatePaths.JournalPath(context.ExecutablePath);
        UpdatePaths.RejectLinks(path);
        if (!File.Exists(path)) return null;
        // The size is capped at 100,000 bytes before the file is read.
        if (new FileInfo(path).Length > 100_000) throw new InvalidDataException("The update recovery journal is too large.");
        var journal = JsonSerializer.Deserialize<UpdateJournal>(File.ReadAllText(path))
                      ?? throw new InvalidDataException("The update recovery journal is missing.");
        // The journal must name this executable both by file name and by path and carry
        // 64-character hashes. Restart arguments are limited to none or exactly --tray.
        if (journal.Schema != 1 || !Guid.TryParseExact(journal.Id, "N", out _)
            || journal.TargetName != Path.GetFileName(context.ExecutablePath) || journal.PreviousHash.Length != 64
            || journal.TokenHash.Length != 64 || journal.Arguments is not ([] or ["--tray"])
            || !UpdatePaths.Same(journal.TargetPath, context.ExecutablePath)
            || journal.Status is not "prepared" and not "applying" and not "awaiting-health"
                and not "commit-decided" and not "rollback-decided" and not "rollback-pending" and not "committed" and not "rolled-back")
            throw new InvalidDataException("The update recovery journal is invalid.");
        UpdateManifest.Verify(journal.Envelope, context.PublicKeyPem, context.App, context.Platform);
        return journal;
    }

    internal static void Save(UpdateContext context, UpdateJournal journal)
        => UpdatePaths.AtomicWrite(UpdatePaths.JournalPath(context.ExecutablePath), JsonSerializer.Serialize(journal));

    internal static UpdateOutcome Record(UpdateContext context, UpdateOutcome outcome)
    {
        // The outcome file is replaced atomically and the same outcome is returned, so callers can
        // record and return in one expression.
        UpdatePaths.AtomicWrite(UpdatePaths.OutcomePath(context.ExecutablePath), JsonSerializer.Serialize(outcome));
        return outcome;
    }

    /// <summary>
    /// Convert.ToHexString yields upper-case hex, so every token, even an empty one, maps to the 64
    /// characters both journal readers require.
    /// </summary>
    internal static string TokenHash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// A stored failure message is put before the caller's message with one space: failure "A." and
    /// message "B." give "A. B.". Code and hint come from the journal.
    /// </summary>
    internal static UpdateOutcome JournalOutcome(UpdateJournal journal, string status, string version, string message)
        => new(status, version, (journal.FailureMessage is null ? "" : journal.FailureMessage + " ") + message)
        { Code = journal.FailureCode, Hint = journal.FailureHint };

    internal static UpdateOutcome RestoreLocked(UpdateContext context, UpdateJournal journal, string message)
    {
        // The release is verified here only to report its version.
        var release = UpdateManifest.Verify(journal.Envelope, context.PublicKeyPem, context.App, context.Platform).Release;
        var backup = UpdatePaths.BackupPath(context.ExecutablePath);
        UpdatePaths.RejectLinks(backup);
        UpdatePaths.RejectLinks(context.ExecutablePath);
        // Without a backup matching PreviousHash, nothing is restored and the journal is left
        // unchanged.
        if (!File.Exists(backup) || !UpdatePaths.Hash(backup).Equals(journal.PreviousHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The previous executable could not be verified. Administrator recovery is required.");
        // If the executable already has the previous hash, it needs no copy, so running this
        // method again only records the result.
        if (File.Exists(context.ExecutablePath) && UpdatePaths.Hash(context.ExecutablePath).Equals(journal.PreviousHash, StringComparison.OrdinalIgnoreCase))
        {
            journal.Status = "rolled-back";
            Save(context, journal);
            return Record(context, JournalOutcome(journal, "rolled-back", release.Version, message));
        }
        try
        {
            var copy = Path.Combine(UpdatePaths.StateDirectory(context.ExecutablePath), "restore");
            UpdatePaths.RejectLinks(copy);
            // The backup is copied and the copy is moved in, so the backup remains for another
            // attempt.
            CopyDurably(backup, copy, backup);
            File.Move(copy, context.ExecutablePath, true);
            journal.Status = "rolled-back";
            Save(context, journal);
            return Record(context, JournalOutcome(journal, "rolled-back", release.Version, message));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An I/O or access error during the restore does not escape: the journal becomes
            // rollback-pending, and the message asks the user to close the new application.
            journal.Status = "rollback-pending";
            Save(context, journal);
            return Record(context, JournalOutcome(journal, "rollback-pending", release.Version, "Close the new application. Its previous version will be restored on the next launch."));
        }
    }

    internal static void CopyDurably(string source, string destination, string? permissionsFrom = null)
    {
        UpdatePaths.RejectLinks(source);
        UpdatePaths.RejectLinks(destination);
        // The temporary file sits next to the destination under a unique name and is opened with
        // CreateNew, so no existing file is reused.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".copy";
        // After a failure the finally block deletes the temporary file, so no partial copy is
        // left; after success it has already been moved away.
        try
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
                // Permissions are applied and the data is flushed to disk with Flush(true) before
                // the rename, so the destination appears only as a complete file.
                if (permissionsFrom is not null) PreservePermissions(permissionsFrom, temporary);
                output.Flush(true);
            }
            File.Move(temporary, destination, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    internal static void PreservePermissions(string source, string target)
    {
        // On Windows the source's access section is copied onto the target; elsewhere the Unix
        // mode bits are copied.
        if (OperatingSystem.IsWindows())
        {
            var security = new FileInfo(source).GetAccessControl();
            security.SetSecurityDescriptorBinaryForm(security.GetSecurityDescriptorBinaryForm(), AccessControlSections.Access);
            new FileInfo(target).SetAccessControl(security);
        }
        else File.SetUnixFileMode(target, File.GetUnixFileMode(source));
    }

    internal static void RequireNewer(UpdateContext context, VerifiedRelease release)
    {
        Version current;
        // On Linux, the running process must be the installed executable, shown by equal hashes,
        // before the entry assembly's version is used as the installed version.
        if (OperatingSystem.IsLinux())
        {
            var process = Environment.ProcessPath;
            if (process is null || UpdatePaths.Hash(context.ExecutablePath) != UpdatePaths.Hash(process)
                || Assembly.GetEntryAssembly()?.GetName().Version is not { } assemblyVersion)
                throw new InvalidDataException("The installed application version cannot be identified safely.");
            // Both paths keep only major.minor.build for comparison.
            current = new Version(assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build);
        }
        else
        {
            var info = FileVersionInfo.GetVersionInfo(context.ExecutablePath);
            if (info.FileMajorPart < 0 || string.IsNullOrWhiteSpace(info.FileVersion))
                throw new InvalidDataException("The installed application version cannot be identified safely.");
            current = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
        }
        // The release must be strictly newer: installed 1.4.2 with release 1.4.2 is refused, while
        // 1.5.0 passes.
        if (!Version.TryParse(release.Release.Version, out var candidate) || candidate <= current)
            throw new InvalidDataException("The update is not newer than the installed application.");
        // A committed journal also sets a floor: after committing 2.0.0, a candidate of 1.9.0 is
        // refused even if the installed file reports a lower version. Other statuses are ignored.
        var journal = Read(context);
        if (journal?.Status == "committed"
            && Version.Parse(UpdateManifest.Verify(journal.Envelope, context.PublicKeyPem, context.App, context.Platform).Release.Version) > candidate)
            throw new InvalidDataException("The update is below the highest committed release.");
    }
}

public sealed class UpdateStartup : IDisposable
{
    private readonly UpdateContext context;
    /// <summary>
    /// A non-null token marks an update startup and is what the journal's token hash is checked
    /// against.
    /// </summary>
    private readonly string? token;
    /// <summary>
    /// Holds the activity lease taken after commit; Dispose releases it.
    /// </summary>
    private IDisposable? activity;
    public string[] Arguments { get; }
    public bool IsUpdateStartup => token is not null;
    public bool ExitRequested { get; internal init; }
    public bool MaintenanceRequired { get; internal init; }
    public string? DeferredReason { get; }

    internal UpdateStartup(UpdateContext context, string[] arguments, string? token, IDisposable? activity, string? reason = null)
    {
        this.context = context;
        Arguments = arguments;
        this.token = token;
        this.activity = activity;
        DeferredReason = reason;
    }

    public async Task AcknowledgeHealthyAsync(CancellationToken cancellationToken = default)
    {
        // Returns at once for a normal startup, or once the lease is already held, so later calls
        // do nothing.
        if (token is null || activity is not null) return;
        var journal = UpdateTransaction.Read(context) ?? throw new IOException("The update startup handshake is missing.");
        using var current = Process.GetCurrentProcess();
        // Status, token hash, process id and start identity must all match, so only the candidate
        // process the journal records can acknowledge.
        if (journal.Status != "awaiting-health" || journal.TokenHash != UpdateTransaction.TokenHash(token)
            || journal.CandidatePid != current.Id || journal.CandidateCreated != UpdateProcessIdentity.GetStartIdentity(current))
            throw new IOException("The update startup handshake does not identify this process.");
        // healthy.json carries the journal id, the plain token, the process id and the start
        // identity.
        UpdatePaths.AtomicWrite(
            Path.Combine(UpdatePaths.StateDirectory(context.ExecutablePath), "healthy.json"),
            JsonSerializer.Serialize(new HealthRecord(journal.Id, token, current.Id, journal.CandidateCreated)));
        // The wait lasts 50 seconds, longer than the coordinator's 45-second health timeout.
        var deadline = DateTime.UtcNow.AddSeconds(50);
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            journal = UpdateTransaction.Read(context) ?? throw new IOException("The update transaction disappeared.");
            if (journal.Status == "committed")
            {
                // After commit the activity lease is taken. An IOException means it cannot be
                // taken yet, so polling goes on until the deadline.
                try { activity = UpdateActivity.Acquire(context); return; }
                catch (IOException) { }
            }
            // Any status other than awaiting-health, commit-decided or committed means a rollback
            // path was taken, so startup fails.
            if (journal.Status is not ("awaiting-health" or "commit-decided" or "committed"))
                throw new IOException("The update was rolled back before startup could commit.");
            // Polls every 100 ms.
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
        throw new TimeoutException("The update coordinator did not commit startup. Close this application and start it again to recover.");
    }

    public void Dispose()
    {
        activity?.Dispose();
        // Clearing the field makes a second Dispose do nothing.
        activity = null;
    }

    /// <summary>
    /// The shape of healthy.json; Created is the start identity copied from the journal.
    /// </summary>
    internal sealed record HealthRecord(string Id, string Token, int Pid, long Created);
}
