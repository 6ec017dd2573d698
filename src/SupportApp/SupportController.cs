/*
 * Runs remote support sessions and their cleanup. RustDeskController starts a RustDesk server in
 * one of two ways: through an elevated helper in service mode, or as an extracted portable process
 * whose user configuration is journaled. It then polls the server for a live ID and stops
 * everything in ordered cleanup steps. SshInstaller installs or reuses an sshd service and
 * configures a support account and default shell through PowerShell. Registry values under
 * HKLM\SOFTWARE\SupportApp record pending cleanup so a later run can adopt it or accept a repaired
 * state. StartupRegistration adds or removes a per-user Run entry that follows persistent
 * activation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SupportApp.Core;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Text.Json;
using System.Security.AccessControl;

namespace SupportApp
{
    /// <summary>
    /// Carries the helper's exit code. Because it derives from IOException, any caller that catches
    /// IOException also catches these helper failures.
    /// </summary>
    internal sealed class SupportHelperException : IOException
    {
        public SupportHelperException(int exitCode, string message) : base(message) { ExitCode = exitCode; }
        internal int ExitCode { get; }
    }

    /// <summary>
    /// Owns one support session, in service mode (tracked by the lease) or portable mode (tracked
    /// by server and configuredPortable). Each Stop step clears its own state only after it
    /// succeeds, so calling Stop again retries whatever is left.
    /// </summary>
    internal sealed class RustDeskController : ISupportBackend
    {
        /// <summary>
        /// MayStop on this lease decides whether the elevated stop step runs and whether the
        /// service counts toward Started. Adopt sets it after a restart and Release clears it.
        /// </summary>
        private readonly SupportServiceLease service = new();
        /// <summary>
        /// Filled from last-support-id.txt when the object is built and passed to LiveSession as
        /// the expected ID. It is empty when the file is missing, unreadable or malformed.
        /// </summary>
        private string expectedId = LoadExpectedId();
        private string executable;
        private Process server;
        /// <summary>
        /// Set as soon as portable extraction succeeds, before the configuration is prepared. A
        /// failure partway through preparation therefore still leads Stop to restore the user
        /// configuration.
        /// </summary>
        private bool configuredPortable;
        /// <summary>
        /// Sticky flag. Once any session state is seen it stays true until the last Stop step runs,
        /// so a retry after a failed step still removes the activation record and the tray entry.
        /// </summary>
        private bool revokingActivation;
        // The ID reads still running: their `--get-id` is a rustdesk process too, so Stop support lets them end before it looks for a running server.
        private Task idQuery = Task.CompletedTask;
        private static string LastIdFile => Path.Combine(Resources.DataDirectory, "last-support-id.txt");
        private static string ActivationFile => Path.Combine(Resources.DataDirectory, "persistent-activation.json");
        private static string UserConfig => Resources.UserConfigDirectory;
        /// <summary>
        /// RustDesk configuration directory of the LocalService profile, which the service-mode
        /// server uses. SshInstaller accepts its repaired baseline from here.
        /// </summary>
        internal static string ServiceConfig => Path.Combine(
            [Environment.GetFolderPath(Environment.SpecialFolder.Windows), "ServiceProfiles", "LocalService", "AppData", "Roaming", "RustDesk", "config"]);
        /// <summary>
        /// True only when this controller owns a server (the service lease or a live portable
        /// process) and a server also answers. DiagnosticStarted differs only in passing true to
        /// the availability check.
        /// </summary>
        internal bool Started => (service.MayStop || server is { HasExited: false }) && SystemServices.RustDeskServerAvailable(false);
        internal bool DiagnosticStarted => (service.MayStop || server is { HasExited: false }) && SystemServices.RustDeskServerAvailable(true);
        internal string DiagnosticConfigDirectory => service.MayStop ? ServiceConfig : UserConfig;
        internal bool DiagnosticUsesServiceConfig => service.MayStop;

        /// <summary>
        /// Journal is called first so the user configuration journal exists before the process
        /// record is opened. The process record lives inside the config directory under
        /// SupportApp-state, so its state persists in that JSON file rather than in this object.
        /// </summary>
        private static OwnedProcessJournal PortableProcess()
        {
            ConfigurationLifecycle.Journal(UserConfig);
            return new OwnedProcessJournal(Path.Combine(UserConfig, "SupportApp-state", "portable-server.json"));
        }

        /// <summary>
        /// Reconnects to a persistent service left by an earlier run. It returns false when there
        /// is no activation record, no installed RustDesk or no running service. It throws when the
        /// record no longer matches the executable, the service fingerprint and the live ID, and
        /// leaves the service untouched.
        /// </summary>
        internal async Task<bool> AttachPersistentAsync()
        {
            var activation = PersistentSupportActivation.Load(ActivationFile);
            if (activation == null) return false;
            var installed = SystemServices.InstalledRustDesk();
            if (installed == null || !SystemServices.Query("RustDesk").Running) return false;
            // Must be set before the ID read, because ReadNativeIdAsync returns "" while
            // executable is null.
            executable = installed;
            var id = await LiveSession.ReadIdAsync(
                () => SystemServices.Query("RustDesk").Running && SystemServices.RustDeskServerAvailable(false),
                ReadNativeIdAsync, "");
            if (!activation.Matches(installed, SystemServices.RustDeskServiceFingerprint(), id))
                throw new InvalidDataException("The running RustDesk service no longer matches the last successful persistent activation. It was left unchanged. Ask your administrator to review it.");
            expectedId = activation.Id;
            // From here on, Stop support will stop this service.
            service.Adopt();
            return true;
        }

        public async Task EnableSshAsync(bool persistent)
        {
            await ElevateChecked("--enable-ssh-support", persistent ? "persistent" : "session");
        }

        /// <summary>
        /// Elevates only when one of the three markers shows SSH state left by this app. With none
        /// set, no administrator prompt appears.
        /// </summary>
        public async Task DisableManagedSshAsync()
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SupportApp");
            var managed = key?.GetValue("ManagedSshService") is int owned && owned == 1;
            var recorded = key?.GetValue("SupportAccountSid") is string;
            var cleanup = key?.GetValue("SshCleanupPending") is int pending && pending == 1;
            if (managed || recorded || cleanup)
                await ElevateChecked("--disable-ssh-support");
        }

        /// <summary>
        /// Uses service mode when RustDesk is installed or persistence is requested, and portable
        /// mode otherwise. Either way it then polls for a live ID and, on success, records the ID,
        /// the activation state and the tray startup entry.
        /// </summary>
        public async Task<string> StartDesktopAsync(SupportPreferences options)
        {
            var installed = SystemServices.InstalledRustDesk();
            // A server that answers with no installed copy belongs to something this controller
            // cannot own, so starting is refused.
            if (installed == null && SystemServices.RustDeskServerAvailable(false))
                throw new InvalidOperationException("RustDesk already has a background support server. Stop it from its tray, then start SupportApp. Existing viewer sessions have been left open.");
            if (installed != null || options.Persistent)
            {
                // The user config path goes to the helper as Base64 of its UTF-8 bytes; for
                // example, "C:\a" becomes "QzpcYQ==".
                await service.StartAsync(() => ElevateChecked("--start-service-support",
                    options.Persistent ? "persistent" : "session",
                    options.EnableSsh ? "ssh" : "desktop",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(UserConfig))));
                // Queried again because the helper may have just installed RustDesk.
                executable = SystemServices.InstalledRustDesk()
                    ?? throw new IOException("RustDesk service was not registered.");
            }
            else
            {
                executable = await Task.Run(Resources.ExtractRustDesk);
                configuredPortable = true;
                await Task.Run(() => PrepareConfiguration(UserConfig, options.EnableSsh));
                var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(executable) };
                startInfo.ArgumentList.Add("--server");
                server = PortableProcess().Start(startInfo);
            }
            // Up to 20 polls, each after a 750 ms delay: at least 15 s in total, plus up to 4 s
            // per --get-id call.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                await Task.Delay(750);
                var id = await ReadIdAsync();
                if (id.Length > 0)
                {
                    if (configuredPortable) ConfigurationLifecycle.Journal(UserConfig).ObserveNative();
                    Directory.CreateDirectory(Resources.DataDirectory);
                    File.WriteAllText(LastIdFile, id);
                    expectedId = id;
                    // A persistent start binds the executable, service fingerprint and ID for
                    // AttachPersistentAsync. A session start deletes any old record so it cannot
                    // be reattached.
                    if (options.Persistent)
                        new PersistentSupportActivation(executable, SystemServices.RustDeskServiceFingerprint(), id).Save(ActivationFile);
                    else if (File.Exists(ActivationFile)) File.Delete(ActivationFile);
                    SetTrayStartup(options.Persistent);
                    return id;
                }
            }
            throw new IOException("The background server did not return a live RustDesk ID. Support has been stopped; try Start support again.");
        }

        /// <summary>
        /// Task.WhenAny waits for the outstanding --get-id reads without rethrowing their
        /// exceptions. Those reads are rustdesk processes too, so they must end before the server
        /// checks run. The steps run in order: service, portable process, portable configuration,
        /// activation.
        /// </summary>
        public async Task StopDesktopAsync()
        {
            await Task.WhenAny(idQuery);
            revokingActivation |= service.MayStop || server != null || configuredPortable;
            await CleanupSteps.RunAsync(
                async () =>
                {
                    if (!service.MayStop) return;
                    await ElevateChecked("--stop-service-support");
                    // Release is skipped while the service still runs, so MayStop stays true and
                    // the next Stop repeats this step.
                    if (SystemServices.Query("RustDesk").Running)
                        throw new IOException("RustDesk is still running. Use Stop support again.");
                    service.Release();
                },
                async () =>
                {
                    if (server == null) return;
                    // Kill(true) ends the whole process tree. If exit takes longer than 15 s,
                    // WaitAsync throws and server stays set for a retry.
                    if (!server.HasExited) { server.Kill(true); await server.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15)); }
                    server.Dispose(); server = null;
                },
                async () =>
                {
                    if (!configuredPortable) return;
                    await PortableProcess().StopAsync();
                    // User settings are restored only once no server answers at all.
                    if (SystemServices.RustDeskServerAvailable(false))
                        throw new IOException("A RustDesk server is still available. Stop it before restoring portable settings.");
                    StopConfiguration(UserConfig);
                    configuredPortable = false;
                },
                () =>
                {
                    if (revokingActivation)
                    {
                        SetTrayStartup(false);
                        if (File.Exists(ActivationFile)) File.Delete(ActivationFile);
                        revokingActivation = false;
                    }
                    return Task.CompletedTask;
                });
        }

        /// <summary>
        /// Runs when the app starts. It takes ownership of cleanup recorded by an earlier run and
        /// returns true when the service flag, the portable journal or process record, or the SSH
        /// cleanup flag still needs work.
        /// </summary>
        internal bool AdoptPendingCleanup()
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SupportApp");
            if (key?.GetValue("DesktopCleanupPending") is int desktop && desktop == 1) service.Adopt();
            // The directory is checked first, so no journal is opened for a user config that does
            // not exist.
            configuredPortable = Directory.Exists(UserConfig) && (ConfigurationLifecycle.Journal(UserConfig).Pending || PortableProcess().Pending);
            return service.MayStop || configuredPortable || (key?.GetValue("SshCleanupPending") is int pending && pending == 1);
        }

        /// <summary>
        /// Makes the current repaired state the new baseline. It requires everything to be stopped,
        /// asks the helper to accept, checks again that nothing restarted, then accepts the
        /// portable journal and process record and clears all local session state.
        /// </summary>
        internal async Task AcceptRepairedStateAsync()
        {
            if ((server is { HasExited: false }) || SystemServices.RustDeskServerAvailable(false))
                throw new InvalidOperationException("Stop support before accepting repaired settings. Portable access is still running.");
            if (Directory.Exists(UserConfig)) PortableProcess().RequireStopped(true);
            await ElevateChecked("--accept-cleanup-baseline");
            if (SystemServices.RustDeskServerAvailable(false))
                throw new InvalidOperationException("Support restarted during recovery. Stop it and retry.");
            if (Directory.Exists(UserConfig))
            {
                PortableProcess().RequireStopped(true);
                ConfigurationLifecycle.Journal(UserConfig).AcceptRepairedBaseline();
                PortableProcess().AcceptStopped();
            }
            service.Release(); configuredPortable = false; SetTrayStartup(false);
            if (File.Exists(ActivationFile)) File.Delete(ActivationFile);
        }

        /// <summary>
        /// Each read is chained into idQuery so Stop can wait for every one. A finished chain is
        /// replaced; a running one is joined with Task.WhenAll.
        /// </summary>
        internal async Task<string> ReadIdAsync()
        {
            var read = LiveSession.ReadIdAsync(() => Started, ReadNativeIdAsync, expectedId);
            idQuery = idQuery.IsCompleted ? read : Task.WhenAll(idQuery, read);
            return await read;
        }

        /// <summary>
        /// Keeps the last output line made of 6 to 16 digits. For example, "log\r\n 123456789 \r\n"
        /// gives "123456789", while a lone "12345" gives "". A timeout also gives "".
        /// </summary>
        private async Task<string> ReadNativeIdAsync()
        {
            if (executable == null) return "";
            try
            {
                return (await ProcessRunner.RunAsync(executable, ["--get-id"], TimeSpan.FromSeconds(4)))
                    .Output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).LastOrDefault(s => Regex.IsMatch(s, @"^\d{6,16}$")) ?? "";
            }
            catch (TimeoutException) { return ""; }
        }

        private static string LoadExpectedId()
        {
            try
            {
                var id = File.ReadAllText(LastIdFile).Trim();
                return Regex.IsMatch(id, @"^\d{6,16}$") ? id : "";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
        }

        /// <summary>
        /// Only exit code 0 returns normally. 1223 becomes a cancellation, 3010 a restart-required
        /// helper exception, 10 a wrapped preflight exception, and any other code a generic helper
        /// exception that keeps the code.
        /// </summary>
        private static async Task ElevateChecked(string action, params string[] arguments)
        {
            var code = await ProcessRunner.ElevateAsync(action, arguments);
            if (code == 1223) throw new OperationCanceledException("Administrator permission was cancelled. Any support already started will be stopped where possible.");
            if (code == 3010) throw new SupportHelperException(code, "Windows needs a restart to finish installing SSH. Support was not started. Restart when convenient, then try again.");
            if (code == 10) throw new SupportPreflightException(new SupportHelperException(code, "An administrator can inspect Program Files\\SupportApp\\Setup\\helper-error.log."));
            if (code != 0) throw new SupportHelperException(code, "Support setup or shutdown could not finish. An administrator can inspect Program Files\\SupportApp\\Setup\\helper-error.log. Use Stop support again if needed.");
        }

        private static void SetTrayStartup(bool enabled) => StartupRegistration.Set(enabled);

        /// <summary>
        /// Refuses linked directories and files, then prepares both TOML files with the permanent
        /// password and the SSH choice. The initial texts, when given, replace what is on disk. The
        /// result goes to the directory journal's Begin; StopConfiguration later calls Restore on
        /// the same journal.
        /// </summary>
        internal static void PrepareConfiguration(string directory, bool enableSsh, string initialIdentity = null, string initialOptions = null)
        {
            Directory.CreateDirectory(directory);
            PayloadStore.RejectReparsePoints(directory);
            var identity = Path.Combine(directory, "RustDesk.toml");
            var options = Path.Combine(directory, "RustDesk2.toml");
            foreach (var file in new[] { identity, options })
                if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("RustDesk configuration cannot be a filesystem link.");
            var identityText = Read(identity);
            var optionText = Read(options);
            var prepared = RustDeskConfiguration.Prepare(initialIdentity ?? identityText,
                initialOptions ?? optionText, Resources.Settings().PermanentPassword, enableSsh);
            ConfigurationLifecycle.Journal(directory).Begin(prepared);
        }

        internal static void StopConfiguration(string directory)
        {
            // A missing directory has nothing to restore, so this returns without error.
            if (!Directory.Exists(directory)) return;
            PayloadStore.RejectReparsePoints(directory);
            var options = Path.Combine(directory, "RustDesk2.toml");
            if (File.Exists(options) && (File.GetAttributes(options) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("RustDesk configuration cannot be a filesystem link.");
            ConfigurationLifecycle.Journal(directory).Restore();
        }
        /// <summary>
        /// A missing file reads as "", so Prepare sees an empty configuration.
        /// </summary>
        internal static string Read(string file) => File.Exists(file) ? File.ReadAllText(file) : "";
        /// <summary>
        /// Writes UTF-8 without a BOM to a unique sibling such as "RustDesk2.toml.&lt;32
        /// hex&gt;.tmp", then moves it over the target. The finally block removes the temp file
        /// when the write or move fails.
        /// </summary>
        internal static void AtomicWrite(string file, string content)
        {
            var next = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(next, content, new UTF8Encoding(false)); File.Move(next, file, true); }
            finally { if (File.Exists(next)) File.Delete(next); }
        }
    }

    /// <summary>
    /// Machine-wide SSH setup, working on HKLM and the admin directory. Install and managed disable
    /// share the ssh-install.lock, so they never overlap.
    /// </summary>
    internal static class SshInstaller
    {
        /// <summary>
        /// Points the OpenSSH DefaultShell at Windows PowerShell with "-c" as the command option,
        /// then reads the value back and fails if it differs.
        /// </summary>
        internal const string ConfigureDefaultShellScript = "$ErrorActionPreference = 'Stop'\r\n" +
            "$supportShell = Join-Path ([Environment]::SystemDirectory) 'WindowsPowerShell\\v1.0\\powershell.exe'\r\n" +
            "if (!(Test-Path -LiteralPath $supportShell -PathType Leaf)) { throw 'Windows PowerShell executable missing' }\r\n" +
            "$supportOpenSshRegistry = 'HKLM:\\SOFTWARE\\OpenSSH'\r\n" +
            "if (!(Test-Path -LiteralPath $supportOpenSshRegistry)) { New-Item -Path $supportOpenSshRegistry -Force | Out-Null }\r\n" +
            "New-ItemProperty -LiteralPath $supportOpenSshRegistry -Name DefaultShell -Value $supportShell -PropertyType String -Force | Out-Null\r\n" +
            "New-ItemProperty -LiteralPath $supportOpenSshRegistry -Name DefaultShellCommandOption -Value '-c' -PropertyType String -Force | Out-Null\r\n" +
            "if ((Get-ItemProperty -LiteralPath $supportOpenSshRegistry -Name DefaultShell).DefaultShell -ne $supportShell) { throw 'SSH shell verification failed' }";
        /// <summary>
        /// For a freshly installed sshd: generates host keys, validates the config with "sshd -t",
        /// sets Manual startup, starts the service and waits up to 30 s for Running.
        /// </summary>
        internal const string ConfigureNewServiceScript = "$ErrorActionPreference = 'Stop'\r\n" +
            "$supportSshDirectory = Join-Path $env:ProgramFiles 'OpenSSH'\r\n" +
            "$supportSshd = Join-Path $supportSshDirectory 'sshd.exe'\r\n" +
            "$supportKeygen = Join-Path $supportSshDirectory 'ssh-keygen.exe'\r\n" +
            "if (!(Test-Path -LiteralPath $supportSshd)) { throw 'OpenSSH executable missing' }\r\n" +
            "& $supportKeygen -A\r\n" +
            "if ($LASTEXITCODE -ne 0) { throw 'Host key generation failed' }\r\n" +
            "& $supportSshd -t\r\n" +
            "if ($LASTEXITCODE -ne 0) { throw 'SSH configuration validation failed' }\r\n" +
            "Set-Service -Name sshd -StartupType Manual\r\n" +
            "Start-Service -Name sshd\r\n" +
            "(Get-Service sshd).WaitForStatus('Running', [TimeSpan]::FromSeconds(30))";

        /// <summary>
        /// ManagedSshService is set to 1 by InstallAsync after its own installer succeeds. Services
        /// the app found already present stay unmarked.
        /// </summary>
        internal static bool OwnsService()
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SupportApp");
            return key?.GetValue("ManagedSshService") is int owned && owned == 1;
        }
        /// <summary>
        /// A 3010 or other non-zero install code is returned before the terminal is enabled.
        /// Startup type is changed only for a service this app installed.
        /// </summary>
        internal static async Task<int> EnableAsync(bool persistent)
        {
            var code = await InstallAsync();
            if (code != 0) return code;
            if (OwnsService())
                await CustomerServices.SetStateAsync("sshd", persistent ? "Automatic" : "Manual");
            await TerminalSupport.EnableAsync();
            RecordTerminalActive(true);
            return 0;
        }
        /// <summary>
        /// Best-effort flag: registry and permission errors are ignored, so terminal start and stop
        /// never fail because of it.
        /// </summary>
        private static void RecordTerminalActive(bool active)
        {
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SupportApp");
                key.SetValue("TerminalLeaseActive", active ? 1 : 0, RegistryValueKind.DWord);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
            }
        }
        /// <summary>
        /// Stops the terminal, disables the account, disables an owned sshd and restores the shell.
        /// SshCleanupPending is cleared only after CleanupSteps.RunAsync returns.
        /// </summary>
        internal static async Task DisableManagedAsync()
        {
            await ExclusiveOperation.RunAsync(Path.Combine(Resources.AdminDirectory, "ssh-install.lock"), async () =>
            {
                await CleanupSteps.RunAsync(
                    () => { RecordTerminalActive(false); return TerminalSupport.StopAsync(); },
                    () => ConfigureAccountAsync("Disable"),
                    async () => { if (OwnsService() && SystemServices.Query("sshd").Exists) await CustomerServices.SetStateAsync("sshd", "Disabled"); },
                    () => ConfigureShellAsync("Restore"));
                using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SupportApp");
                key.SetValue("SshCleanupPending", 0, RegistryValueKind.DWord);
                return 0;
            });
        }
        /// <summary>
        /// SetAccessRuleProtection(true, false) turns off inheritance and drops the inherited
        /// rules. Only Administrators and SYSTEM get full control, and it flows to child files and
        /// folders. Reparse points are refused before the directory is created or secured.
        /// </summary>
        internal static void SecureAdminDirectory()
        {
            var path = Resources.AdminDirectory;
            PayloadStore.RejectReparsePoints(path);
            Directory.CreateDirectory(path);
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(path).SetAccessControl(security);
        }

        /// <summary>
        /// SshCleanupPending is set before any change, so an interrupted install still leaves a
        /// cleanup marker. An existing sshd is reused and its configuration is kept; otherwise the
        /// bundled installer runs.
        /// </summary>
        internal static async Task<int> InstallAsync()
        {
            return await ExclusiveOperation.RunAsync(Path.Combine(Resources.AdminDirectory, "ssh-install.lock"), async () =>
            {
                using (var pending = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SupportApp"))
                    pending.SetValue("SshCleanupPending", 1, RegistryValueKind.DWord);
                await ConfigureShellAsync("Enable");
                if (SystemServices.Query("sshd").Exists)
                {
                    await ConfigureAccountAsync();
                    if (OwnsService())
                        await CustomerServices.SetStateAsync("sshd", "Manual");
                    const string scriptStart = "$ErrorActionPreference='Stop'; Start-Service -Name sshd; " +
                        "(Get-Service sshd).WaitForStatus('Running', [TimeSpan]::FromSeconds(30))";
                    if ((await ProcessRunner.PowerShellAsync(scriptStart)).ExitCode != 0 || !SystemServices.Query("sshd").Running)
                        throw new IOException("The existing SSH service could not be started. Its configuration was preserved.");
                    return 0;
                }
                var msi = Resources.ExtractSsh();
                // The ProgramData ssh directory is validated first, and a default config is
                // written only when none exists. That default listens on loopback port 22.
                var dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ssh");
                PrivateDirectory.CreateOrValidate(dataRoot);
                var config = Path.Combine(dataRoot, "sshd_config");
                if (!File.Exists(config))
                    File.WriteAllText(config, "# Created by SupportApp. Reach this server through RustDesk TCP tunneling.\r\n" +
                        "Port 22\r\nListenAddress 127.0.0.1\r\nPubkeyAuthentication yes\r\nPasswordAuthentication yes\r\n" +
                        "Subsystem sftp sftp-server.exe\r\nMatch Group administrators\r\n    AuthorizedKeysFile __PROGRAMDATA__/ssh/administrators_authorized_keys\r\n", new UTF8Encoding(false));
                var install = await ProcessRunner.RunAsync(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                    InstallerCommand.Arguments(msi, Path.Combine(Resources.AdminDirectory, "openssh-install.log")),
                    TimeSpan.FromMinutes(15));
                var outcome = InstallerOutcome.FromExitCode(install.ExitCode);
                if (!outcome.Success)
                    throw new IOException($"OpenSSH installer returned code {install.ExitCode}. See openssh-install.log.");
                // The service is marked as owned before account setup and startup. A later failure
                // therefore still lets the disable path turn this service off.
                using (var owned = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SupportApp"))
                    owned.SetValue("ManagedSshService", 1, RegistryValueKind.DWord);
                await ConfigureAccountAsync();
                // Restart required: the service is not started, and EnableAsync passes 3010 back
                // unchanged.
                if (outcome.RestartRequired) return 3010;
                if ((await ProcessRunner.PowerShellAsync(ConfigureNewServiceScript)).ExitCode != 0 || !SystemServices.Query("sshd").Running)
                    throw new IOException("OpenSSH installed, but its configuration check or service startup failed.");
                return 0;
            });
        }
        /// <summary>
        /// The action must be one of three listed values. Username and password travel as JSON on
        /// standard input, so the password is not in the command text. Only Enable sends a password
        /// and adds -Password; for example, "Disable" ends the command with "-Action Disable".
        /// </summary>
        internal static async Task ConfigureAccountAsync(string action = "Enable")
        {
            if (action is not ("Enable" or "Disable" or "AssertDisabled")) throw new ArgumentException("Invalid account action.");
            using var reader = new StreamReader(Resources.Open("SupportAccountScript"));
            var script = reader.ReadToEnd();
            var command = "$ErrorActionPreference='Stop'; $supportSettings = [Console]::In.ReadToEnd() | ConvertFrom-Json; & {\n" + script +
                $"\n}} -Username $supportSettings.SshUsername -Action {action}" + (action == "Enable" ? " -Password (ConvertTo-SecureString $supportSettings.SshPassword -AsPlainText -Force)" : "");
            var settings = Resources.Settings();
            var input = JsonSerializer.Serialize(new { settings.SshUsername, SshPassword = action == "Enable" ? settings.SshPassword : null });
            if ((await ProcessRunner.PowerShellAsync(command, null, input)).ExitCode != 0)
                throw new IOException("The support administrator account could not be configured. Check for an existing unrelated account with the same name, domain restrictions, or Windows password policy. No unrelated account is overwritten.");
        }

        /// <summary>
        /// The shell script's state files live in the admin directory. Single quotes are doubled
        /// for a PowerShell literal, so C:\Admin's becomes 'C:\Admin''s'. LegacyInstalled is added
        /// when either ownership marker exists.
        /// </summary>
        internal static async Task ConfigureShellAsync(string action)
        {
            if (action is not ("Enable" or "Restore" or "Accept")) throw new ArgumentException("Invalid shell action.");
            using var reader = new StreamReader(Resources.Open("SshShellScript"));
            using var registry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SupportApp");
            var legacy = registry?.GetValue("SupportAccountSid") is string ||
                registry?.GetValue("ManagedSshService") is int managed && managed == 1;
            var command = reader.ReadToEnd() + "\nInvoke-SupportShellState -Action " + action +
                " -StateDirectory '" + Resources.AdminDirectory.Replace("'", "''") + "'" +
                (legacy ? " -LegacyInstalled" : "");
            if ((await ProcessRunner.PowerShellAsync(command)).ExitCode != 0)
                throw new IOException("SSH shell settings need cleanup or administrator recovery. Their restoration record was retained.");
        }

        /// <summary>
        /// Refuses while RustDesk or an owned sshd runs. It checks that the account is disabled,
        /// stops the terminal, accepts the shell state and the service config baseline, and only
        /// then clears both pending flags.
        /// </summary>
        internal static async Task AcceptRepairedStateAsync()
        {
            if (SystemServices.Query("RustDesk").Running || (OwnsService() && SystemServices.Query("sshd").Running))
                throw new IOException("Stop support services before accepting repaired settings.");
            await ConfigureAccountAsync("AssertDisabled");
            RecordTerminalActive(false);
            await TerminalSupport.StopAsync();
            await ConfigureShellAsync("Accept");
            if (Directory.Exists(RustDeskController.ServiceConfig))
                ConfigurationLifecycle.Journal(RustDeskController.ServiceConfig).AcceptRepairedBaseline();
            using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SupportApp");
            key.SetValue("SshCleanupPending", 0, RegistryValueKind.DWord);
            key.SetValue("DesktopCleanupPending", 0, RegistryValueKind.DWord);
        }
    }

    internal static class StartupRegistration
    {
        /// <summary>
        /// Enabled writes the quoted launcher path plus "--tray" under the per-user Run key.
        /// Disabling passes false to DeleteValue, so a missing value raises no error.
        /// </summary>
        internal static void Set(bool enabled)
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            if (enabled) key.SetValue("SupportApp", "\"" + Resources.InstalledLauncher + "\" --tray");
            else key.DeleteValue("SupportApp", false);
        }
    }
}
