/*
 * Records the original contents of the two settings files before support writes prepared settings
 * over them, keeps that record current while support runs, and puts the originals back afterwards.
 * Begin saves a snapshot and a trusted marker before overwriting the settings. ObserveNative
 * rewrites the record when the current files change the snapshot, and Restore writes back the
 * computed originals, checks them, then deletes the record. While a record exists, or a backups
 * folder exists with no trusted marker, Pending blocks a new Begin. CleanupSteps runs cleanup
 * actions so that one failure does not skip the rest.
 */
using System.Text.Json;

namespace SupportApp.Core;

/// <summary>Cleanup steps continue after a failure and aggregate failures.</summary>
public static class CleanupSteps
{
    /// <summary>
    /// Each step runs in order even after earlier ones throw, and all caught exceptions are
    /// reported together; with zero steps or no failures nothing is thrown.
    /// </summary>
    public static async Task RunAsync(params Func<Task>[] steps)
    {
        var failures = new List<Exception>();
        foreach (var step in steps)
        {
            try { await step().ConfigureAwait(false); }
            catch (Exception ex) { failures.Add(ex); }
        }
        if (failures.Count > 0) throw new AggregateException("Support access was stopped where possible, but cleanup needs attention. Retry Stop support or use cleanup recovery.", failures);
    }
}

/// <summary>A durable, tamper-aware original-configuration record.</summary>
public sealed class ConfigurationJournal(
    string directory,
    string stateDirectory,
    Func<string, string, string, bool>? equivalent = null)
{
    private string RecordPath => Path.Combine(stateDirectory, "restore.json");
    private string TrustedPath => Path.Combine(stateDirectory, "baseline-trusted");
    private string IdentityPath => Path.Combine(directory, "RustDesk.toml");
    private string OptionsPath => Path.Combine(directory, "RustDesk2.toml");

    /// <summary>
    /// True when a restore record is left over, or when a backups folder sits in the settings
    /// directory but no trusted marker exists; Restore throws in the second case.
    /// </summary>
    public bool Pending => File.Exists(RecordPath)
        || (!File.Exists(TrustedPath) && Directory.Exists(Path.Combine(directory, "SupportApp-backups")));

    public void Begin(PreparedConfiguration applied)
    {
        CheckPaths();
        if (Pending) throw new InvalidDataException("Previous support settings need cleanup or administrator recovery before Start support.");
        var snapshot = ConfigurationRestore.Capture(Read(IdentityPath), Read(OptionsPath), applied);
        Directory.CreateDirectory(stateDirectory);
        // The record and marker are written before either settings file, so a crash midway still
        // leaves a record for Restore to find.
        AtomicWrite(RecordPath, JsonSerializer.Serialize(snapshot));
        AtomicWrite(TrustedPath, "1");
        AtomicWrite(OptionsPath, applied.Options);
        AtomicWrite(IdentityPath, applied.Identity);
    }

    public void ObserveNative()
    {
        CheckPaths();
        if (!File.Exists(RecordPath)) return;
        var snapshot = Load();
        var observed = ConfigurationRestore.ObserveNative(snapshot, Read(IdentityPath), Read(OptionsPath), equivalent);
        if (observed != snapshot) AtomicWrite(RecordPath, JsonSerializer.Serialize(observed));
    }

    public void Restore()
    {
        CheckPaths();
        if (!File.Exists(RecordPath))
        {
            if (Pending) throw new InvalidDataException("Original RustDesk settings were not recorded by the older app. Access is stopped; administrator recovery is required.");
            return;
        }
        var snapshot = Load();
        var beforeIdentity = Read(IdentityPath);
        var beforeOptions = Read(OptionsPath);
        // The restored contents are computed from what was read, then both files are read again;
        // if either changed meanwhile, nothing is written and the record stays for a retry.
        var restore = ConfigurationRestore.Restore(snapshot, beforeIdentity, beforeOptions, equivalent);
        if (beforeIdentity != Read(IdentityPath) || beforeOptions != Read(OptionsPath)) throw new IOException("Configuration changed during cleanup. Retry Stop support.");
        AtomicWrite(IdentityPath, restore.Identity);
        AtomicWrite(OptionsPath, restore.Options);
        // Running the restore again on the newly written files, without the equivalence check,
        // must give the same result, or the record is kept and an error is raised.
        if (ConfigurationRestore.Restore(snapshot, Read(IdentityPath), Read(OptionsPath), null) != restore)
            throw new IOException("Configuration restoration could not be verified.");
        // The record is deleted only as the last step, so any earlier failure leaves Restore able
        // to run again.
        File.Delete(RecordPath);
    }

    public void AcceptRepairedBaseline()
    {
        CheckPaths();
        // The current files are passed as both the originals and the applied settings, and the
        // result is discarded, so only an exception from Capture stops the acceptance.
        _ = ConfigurationRestore.Capture(Read(IdentityPath), Read(OptionsPath), new PreparedConfiguration(Read(IdentityPath), Read(OptionsPath)));
        Directory.CreateDirectory(stateDirectory);
        // An existing record is copied into the history folder under a random name before it is
        // deleted, so the recorded originals are kept.
        if (File.Exists(RecordPath))
        {
            var history = Path.Combine(stateDirectory, "history");
            PayloadStore.RejectReparsePoints(history);
            Directory.CreateDirectory(history);
            File.Copy(RecordPath, Path.Combine(history, Guid.NewGuid().ToString("N") + ".json"));
        }
        AtomicWrite(TrustedPath, "1");
        if (File.Exists(RecordPath)) File.Delete(RecordPath);
    }

    private RestorationSnapshot Load()
    {
        // A record that fails JSON parsing or deserializes to null surfaces as
        // InvalidDataException.
        try { return JsonSerializer.Deserialize<RestorationSnapshot>(File.ReadAllText(RecordPath)) ?? throw new InvalidDataException(); }
        catch (JsonException) { throw new InvalidDataException("Configuration restoration record is invalid; administrator recovery is required."); }
    }

    /// <summary>
    /// Both directories go through RejectReparsePoints, and each of the four files that exists must
    /// not carry the reparse-point attribute.
    /// </summary>
    private void CheckPaths()
    {
        PayloadStore.RejectReparsePoints(directory);
        PayloadStore.RejectReparsePoints(stateDirectory);
        foreach (var file in new[] { RecordPath, TrustedPath, IdentityPath, OptionsPath })
            if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Support settings cannot be filesystem links.");
    }

    /// <summary>
    /// A missing file reads as empty text, so an absent file and an empty one look the same to
    /// callers.
    /// </summary>
    private static string Read(string file) => File.Exists(file) ? File.ReadAllText(file) : "";

    public static void AtomicWrite(string file, string value)
    {
        // The value goes as UTF-8 without a byte order mark into a uniquely named temporary file
        // beside the target, which is then moved over the target; the finally block removes the
        // temporary file if the write or the move failed.
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, value, new System.Text.UTF8Encoding(false));
            File.Move(temporary, file, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
