/*
 * Keeps the durable state behind support: the configuration journal of a RustDesk config folder, a
 * record of the one RustDesk process the app started, the last persistent activation, the terminal
 * lease, and the elevated helper's start and stop of the RustDesk Windows service. Process and
 * activation records are JSON files written through ConfigurationJournal.AtomicWrite and read back
 * later to decide what may be stopped or re-attached. Service start reads and prepares
 * configuration before it touches the service, and a registry flag marks cleanup as pending until
 * stop has finished.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using SupportApp.Core;

namespace SupportApp;

/// <summary>The configuration journal of a RustDesk config folder, with RustDesk's machine key for its sealed passwords.</summary>
internal static class ConfigurationLifecycle
{
    internal static ConfigurationJournal Journal(string directory)
    {
        // A linked state folder is refused before it is created.
        var state = Path.Combine(directory, "SupportApp-state");
        PayloadStore.RejectReparsePoints(state);
        Directory.CreateDirectory(state);
        // The machine key is read from the registry again each time a stored password is compared.
        return new ConfigurationJournal(directory, state, (stored, salt, expected) => RustDeskCredential.Matches(stored, salt, expected, MachineKey()));
    }

    /// <summary>RustDesk's machine key: the UTF-8 MachineGuid, cut or zero-padded to 32 bytes.</summary>
    private static byte[] MachineKey()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var guid = Encoding.UTF8.GetBytes(key?.GetValue("MachineGuid") as string ?? "");
        var result = new byte[32];
        // Copies at most 32 bytes. A 36-byte value keeps its first 32, and a 20-byte value is
        // followed by 12 zero bytes.
        guid.AsSpan(0, Math.Min(32, guid.Length)).CopyTo(result);
        return result;
    }
}

/// <summary>A durable record of one process this app started, so that only that process is ever ended.</summary>
internal sealed class OwnedProcessJournal(string path)
{
    private sealed record Entry(int Pid, long Started, string Executable);

    internal bool Pending => File.Exists(path);

    internal Process Start(ProcessStartInfo start)
    {
        // An unreadable record counts as running, so it blocks a new start rather than being
        // overwritten.
        RequireStopped(true);
        var process = Process.Start(start) ?? throw new IOException("The process could not be started: " + start.FileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        ConfigurationJournal.AtomicWrite(path, JsonSerializer.Serialize(new Entry(process.Id, process.StartTime.ToUniversalTime().Ticks, start.FileName)));
        return process;
    }

    internal async Task StopAsync()
    {
        if (!Pending) return;
        // Throws on an unreadable record, leaving the file in place for administrator recovery.
        using (var process = Recorded(true))
        {
            if (process is not null)
            {
                // Ends the whole process tree. If the wait passes 15 seconds, a TimeoutException
                // escapes and the record stays.
                process.Kill(true);
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
            }
        }
        // Also reached when the recorded process is gone or its PID was reused, so a stale record
        // is cleared.
        File.Delete(path);
    }

    /// <summary>Throws while the recorded process still runs.</summary>
    /// <param name="unreadableIsRunning">Whether a record that cannot be read counts as a running process.</param>
    internal void RequireStopped(bool unreadableIsRunning)
    {
        using var process = Recorded(unreadableIsRunning);
        if (process is not null) throw new InvalidOperationException("The RustDesk server started by SupportApp is still running. Use Stop support first.");
    }

    internal void AcceptStopped()
    {
        // The record is deleted only after confirming its process is not running.
        RequireStopped(true);
        if (Pending) File.Delete(path);
    }

    /// <summary>The recorded process when it is still the same one, else null.</summary>
    private Process? Recorded(bool unreadableThrows)
    {
        if (!Pending) return null;
        Entry entry;
        try { entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(path)) ?? throw new JsonException(); }
        catch (JsonException)
        {
            if (unreadableThrows) throw new InvalidDataException("The record of the RustDesk server started by SupportApp is invalid. Administrator recovery is required.");
            return null;
        }
        try
        {
            // ArgumentException means no process has that PID, and InvalidOperationException means
            // it exited meanwhile; both return null.
            var process = Process.GetProcessById(entry.Pid);
            // PID and start time must both match. If PID 4120 was recorded with ticks T and PID
            // 4120 now started at other ticks, it is a different process.
            if (!process.HasExited && process.StartTime.ToUniversalTime().Ticks == entry.Started) return process;
            process.Dispose();
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        return null;
    }
}

/// <summary>The last successful persistent support start, used to re-attach at launch.</summary>
internal sealed record PersistentSupportActivation(string Executable, string Fingerprint, string Id)
{
    internal static PersistentSupportActivation? Load(string path)
    {
        if (!File.Exists(path)) return null;
        // A file holding JSON null also gives null.
        try { return JsonSerializer.Deserialize<PersistentSupportActivation>(File.ReadAllText(path)); }
        catch (JsonException) { throw new InvalidDataException("The persistent support record is invalid. Use Stop support, then start support again."); }
    }

    internal void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        ConfigurationJournal.AtomicWrite(path, JsonSerializer.Serialize(this));
    }

    /// <summary>
    /// Executables compare as full paths ignoring case; fingerprint and id must match exactly.
    /// </summary>
    internal bool Matches(string executable, string fingerprint, string id) =>
        string.Equals(Path.GetFullPath(executable), Path.GetFullPath(Executable), StringComparison.OrdinalIgnoreCase)
        && fingerprint == Fingerprint && id == Id;
}

/// <summary>The technician's saved terminal sessions (psmux), allowed only while the lease is active.</summary>
internal static class TerminalSupport
{
    internal static string HostPath => Path.Combine(Resources.InstallDirectory, "Terminal", "psmux.exe");
    internal static string LeasePath => Path.Combine(Resources.AdminDirectory, "terminal-lease.json");

    internal static Task EnableAsync()
    {
        Resources.Extract("Psmux", HostPath);
        TerminalLease.Activate(LeasePath);
        return Task.CompletedTask;
    }

    internal static async Task StopAsync()
    {
        // The lease is revoked first, so access ends even if ending the psmux server then fails.
        // The server's exit code is not checked.
        TerminalLease.Revoke(LeasePath);
        if (File.Exists(HostPath)) await ProcessRunner.RunAsync(HostPath, ["kill-server"], TimeSpan.FromSeconds(15));
    }
}

/// <summary>The elevated helper's RustDesk Windows service support.</summary>
internal static class ServiceSupport
{
    private const string Key = @"SOFTWARE\SupportApp";

    internal static async Task StartAsync(bool persistent, bool enableSsh, string userConfig)
    {
        var executable = SystemServices.InstalledRustDesk();
        try
        {
            // Both ids are read before any change, so Select can refuse two different ids while
            // nothing has been touched.
            var userIdentity = RustDeskController.Read(Path.Combine(userConfig, "RustDesk.toml"));
            var serviceIdentity = RustDeskController.Read(Path.Combine(RustDeskController.ServiceConfig, "RustDesk.toml"));
            var identity = IdentityMigration.Select(userIdentity, serviceIdentity);
            // Set before any change and cleared only at the end of StopAsync, so it stays 1 after
            // a failure in between.
            SetCleanupPending(1);
            var serviceOptions = Path.Combine(RustDeskController.ServiceConfig, "RustDesk2.toml");
            // The user's options are copied only when the service has no options file of its own.
            var options = File.Exists(serviceOptions) ? null : RustDeskController.Read(Path.Combine(userConfig, "RustDesk2.toml"));
            if (executable is not null && SystemServices.Query("RustDesk").Running) await StopServiceAsync();
            RustDeskController.PrepareConfiguration(RustDeskController.ServiceConfig, enableSsh, identity, options);
            Directory.CreateDirectory(Path.GetDirectoryName(Resources.DiagnosticEndpointsFile)!);
            ConfigurationJournal.AtomicWrite(Resources.DiagnosticEndpointsFile, DiagnosticEndpointCopy.Create(RustDeskController.Read(serviceOptions), DateTimeOffset.UtcNow));
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Failures up to here give helper exit code 10; later ones give 1.
            throw new SupportPreflightException(exception);
        }
        if (executable is null)
        {
            executable = Resources.ExtractRustDesk(Path.Combine(Resources.InstallDirectory, "RustDesk"));
            // Uses config when a RustDesk service entry exists without a usable executable, and
            // create otherwise. sc.exe takes each name= option and its value as separate
            // arguments.
            var create = await ProcessRunner.RunAsync(Path.Combine(Environment.SystemDirectory, "sc.exe"),
                [SystemServices.Query("RustDesk").Exists ? "config" : "create", "RustDesk", "binPath=", "\"" + executable + "\" --service", "DisplayName=", "RustDesk Service"], TimeSpan.FromSeconds(30));
            if (create.ExitCode != 0) throw new IOException($"The RustDesk service could not be registered (sc.exe {create.ExitCode}).");
        }
        // Automatic for persistent support, Manual for a session.
        await CustomerServices.SetStateAsync("RustDesk", persistent ? "Automatic" : "Manual");
        using var service = new System.ServiceProcess.ServiceController("RustDesk");
        service.Start();
        service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
    }

    internal static async Task StopAsync()
    {
        if (SystemServices.Query("RustDesk").Exists)
        {
            await StopServiceAsync();
            await CustomerServices.SetStateAsync("RustDesk", "Manual");
        }
        RustDeskController.StopConfiguration(RustDeskController.ServiceConfig);
        if (File.Exists(Resources.DiagnosticEndpointsFile)) File.Delete(Resources.DiagnosticEndpointsFile);
        // Cleared last, so an earlier failure leaves cleanup pending.
        SetCleanupPending(0);
    }

    private static async Task StopServiceAsync()
    {
        using var service = new System.ServiceProcess.ServiceController("RustDesk");
        if (service.Status != System.ServiceProcess.ServiceControllerStatus.Stopped) service.Stop();
        // Waits off the calling thread; a service that has not stopped within 30 seconds throws.
        await Task.Run(() => service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)));
    }

    private static void SetCleanupPending(int value)
    {
        using var key = Registry.LocalMachine.CreateSubKey(Key);
        key.SetValue("DesktopCleanupPending", value, RegistryValueKind.DWord);
    }
}
