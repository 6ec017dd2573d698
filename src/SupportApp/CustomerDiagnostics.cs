/*
 * Runs the local health checks for a support session and turns each one into a DiagnosticResult
 * with a status, a code, and cause and remedy text. Checks builds the list of check definitions.
 * ProbeAsync maps each check id to a probe that reads launcher state, the RustDesk controller,
 * registry values, Windows services, the local account database, files, the OpenSSH event log or
 * network endpoints. The endpoints field is the one piece of state shared between probes: the
 * desktop.config probe fills it and the id/relay DNS and TCP probes read it, so those probes must
 * run after it on the same instance. Checks that only a technician's real connection could confirm
 * are reported as not verified rather than passed.
 */
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using SupportApp.Core;

namespace SupportApp;

/// <summary>
/// Holds a snapshot of the launcher's session state taken at construction, so results describe that
/// moment even if support starts or stops afterwards.
/// </summary>
internal sealed class CustomerDiagnostics
{
    /// <summary>
    /// True while a support session is running in this launcher. Several probes refuse to report
    /// success without it.
    /// </summary>
    private readonly bool active;
    private readonly RustDeskController desktop;
    /// <summary>
    /// The exception from the last support setup or cleanup, or null when none was recorded. Setup
    /// classifies it into a specific failure code.
    /// </summary>
    private readonly Exception? operationError;
    private readonly bool cleanupPending;
    private readonly DateTimeOffset? sessionStartedAt;
    /// <summary>
    /// Source of OpenSSH log entries newer than a given time. It can be replaced for testing and
    /// defaults to the static event-log reader.
    /// </summary>
    private readonly Func<DateTimeOffset, IEnumerable<SshLogEntry>> readSshLog;
    /// <summary>
    /// Empty until ReadConfigurationEndpoints runs. While it is null, Network reports every
    /// id/relay endpoint as unknown instead of probing.
    /// </summary>
    private DiagnosticEndpoints endpoints;

    public CustomerDiagnostics(
        bool active,
        RustDeskController desktop,
        Exception? operationError,
        bool cleanupPending = false,
        DateTimeOffset? sessionStartedAt = null,
        Func<DateTimeOffset, IEnumerable<SshLogEntry>>? readSshLog = null)
    {
        this.active = active;
        this.desktop = desktop;
        this.operationError = operationError;
        this.cleanupPending = cleanupPending;
        this.sessionStartedAt = sessionStartedAt;
        // A null delegate falls back to ReadSshLog, so RecordedSshLogin always has a reader to
        // call.
        this.readSshLog = readSshLog ?? ReadSshLog;
    }

    /// <summary>
    /// The fourth argument is true for the support and desktop rows and follows options.EnableSsh
    /// for the SSH and technician terminal/command rows. The optional last array lists ids of other
    /// checks each row builds on, such as id.tcp on id.dns and id.dns on desktop.config.
    /// </summary>
    internal static DiagnosticCheck[] Checks(SupportPreferences options) =>
    [
        new("support.state", "Support session", "All support", true),
        new("support.setup", "Last support operation", "All support", true),
        new("desktop.process", "RustDesk background server", "Desktop and tunnel", true),
        new("desktop.id", "Live support ID", "Desktop and tunnel", true, ["desktop.process"]),
        new("desktop.config", "RustDesk network settings", "Desktop and tunnel", true),
        new("id.dns", "ID server DNS", "Desktop and tunnel", true, ["desktop.config"]),
        new("id.tcp", "ID server TCP connection", "Desktop and tunnel", true, ["id.dns"]),
        new("relay.dns", "Relay server DNS", "Desktop and tunnel", true, ["desktop.config"]),
        new("relay.tcp", "Relay server TCP connection", "Desktop and tunnel", true, ["relay.dns"]),
        new("desktop.registration", "RustDesk registration / relay session", "Desktop and tunnel", true),
        new("ssh.service", "SSH service", "Terminal and Codex", options.EnableSsh),
        new("ssh.listener", "Local SSH response", "Terminal and Codex", options.EnableSsh, ["ssh.service"]),
        new("ssh.account", "Support account enabled", "Terminal and Codex", options.EnableSsh),
        new("ssh.shell", "PowerShell configuration", "Terminal and Codex", options.EnableSsh),
        new("ssh.terminal", "Saved terminal prerequisites", "Terminal", options.EnableSsh),
        new("technician.desktop", "Technician desktop / control", "Desktop", true),
        new("technician.ssh", "Technician SSH login", "Terminal and Codex", options.EnableSsh),
        new("technician.command", "Technician remote command", "Terminal and Codex", options.EnableSsh)
    ];

    /// <summary>
    /// Cancellation is checked once on entry. After that, only the awaited probes (support ID,
    /// network and SSH listener) observe the token.
    /// </summary>
    internal async Task<DiagnosticResult> ProbeAsync(DiagnosticCheck check, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Each branch returns a ready result. Exceptions thrown by a probe, such as a missing file
        // or a SID mismatch, are not caught here and reach the caller.
        return check.Id switch
        {
            "support.state" => active
                ? Pass(check, "SUPPORT-ACTIVE", "A support session is active in this launcher.")
                : check.Result(DiagnosticStatus.NotVerified, "SUPPORT-STOPPED", "Support is stopped.",
                    "Support access has not been enabled or was stopped.",
                    "Start support on the Support tab, then run checks again."),
            "support.setup" => Setup(check),
            "desktop.process" => desktop.DiagnosticStarted
                ? Pass(check, "DESKTOP-RUNNING", "The launcher's RustDesk background server responds locally.")
                : check.Result(DiagnosticStatus.Failed, "DESKTOP-NOT-RUNNING",
                    "No active RustDesk server owned by this support session was verified.",
                    "Support may be stopped, startup may have failed, or the server may have exited.",
                    "Start support. If startup fails, review Last support operation and approved endpoint-security logs. Do not disable security controls."),
            "desktop.id" => (await desktop.ReadIdAsync().WaitAsync(cancellation).ConfigureAwait(false)).Length > 0
                ? Pass(check, "DESKTOP-ID-OK", "The running server returned the expected support ID. An ID alone does not prove network access.")
                : check.Result(DiagnosticStatus.Failed, "DESKTOP-ID-MISSING", "The running server did not return a support ID.",
                    "The server may still be initializing or its identity/configuration may be unavailable.",
                    "Retry after initialization. If it persists, review RustDesk logs and identity/configuration permissions."),
            "desktop.config" => ReadConfigurationEndpoints(check),
            "id.dns" or "id.tcp" or "relay.dns" or "relay.tcp" => await Network(check, cancellation).ConfigureAwait(false),
            "desktop.registration" => check.Result(DiagnosticStatus.NotVerified, "DESKTOP-SESSION-UNVERIFIED",
                "A RustDesk registration and relay session have not been verified by these local probes.",
                "DNS/TCP success does not prove UDP registration, server-key compatibility, or an authenticated RustDesk session.",
                "Have the technician connect using the same ID-server settings. Inspect RustDesk connectivity and server logs; verify configured registration and relay destinations under IT policy."),
            "ssh.service" => WindowsSsh(check),
            "ssh.listener" => await DiagnosticNetwork.SshAsync(check, 22, TimeSpan.FromSeconds(5), cancellation).ConfigureAwait(false),
            "ssh.account" => Account(check),
            "ssh.shell" => ShellConfig(check),
            "ssh.terminal" => TerminalPrerequisite(check),
            "technician.ssh" when RecordedSshLogin() is { } login => Pass(check, "SSH-LOGIN-RECORDED",
                $"An SSH login for {Resources.Settings().SshUsername} through the local tunnel was recorded at {login.ToLocalTime():g} during this support session. A login made on this PC looks the same, and this does not prove remote commands or desktop access."),
            _ => check.Result(DiagnosticStatus.NotVerified, "TECHNICIAN-UNVERIFIED",
                "This check requires a real connection from the technician; it has not been confirmed by this app.",
                "Local checks cannot confirm the technician's network, credentials, desktop permissions, or command access.",
                check.Id == "technician.desktop"
                    ? "Ask the technician to connect with Desktop and verify the screen and control permissions. Check RustDesk's session error if connection fails."
                    : "Ask the technician to use Terminal or --check-ssh and verify login and a read-only PowerShell command. Review authentication/host-key errors before changing account or trust settings.")
        };
    }

    /// <summary>
    /// Decides in a fixed order: pending cleanup, then no error, then cancellation, then helper
    /// exit codes 3010 and 10, then a generic failure.
    /// </summary>
    private DiagnosticResult Setup(DiagnosticCheck check)
    {
        // Pending cleanup is reported only when no operation error exists. A recorded error takes
        // precedence, and cleanup is still mentioned in its remedy text.
        if (cleanupPending && operationError is null)
        {
            return check.Result(DiagnosticStatus.Failed, "SUPPORT-CLEANUP-PENDING",
                "A previous support session has unfinished cleanup.",
                "Support state was retained so access can be revoked and original settings restored; it is not successful setup.",
                "Use Stop support to retry cleanup. If it fails, ask an administrator to resolve the reported conflict and inspect Program Files\\SupportApp\\Setup logs. Do not remove restoration records to bypass this check.");
        }

        if (operationError is null)
        {
            return active
                ? Pass(check, "SUPPORT-SETUP-OK", "No failure was recorded for the active support operation.")
                : check.Result(DiagnosticStatus.NotVerified, "SUPPORT-NO-OPERATION", "There is no active successful support setup to verify.",
                    "Support has not started in this session, or it has stopped.", "Start support and inspect this row if setup fails.");
        }

        // GetBaseException unwraps nested inner exceptions, so a cancellation or native error
        // wrapped by an async or helper layer is still recognised below.
        var error = operationError.GetBaseException();
        // Native code 1223 is treated, like an OperationCanceledException, as the elevation prompt
        // being cancelled, and NativeCode is set to match.
        if (error is OperationCanceledException || error is Win32Exception { NativeErrorCode: 1223 })
        {
            return check.Result(DiagnosticStatus.Failed, "SETUP-UAC-CANCELLED", "Administrator permission was cancelled.",
                "The Windows elevation prompt was declined or closed.", "Have an authorized administrator approve the setup prompt and retry Start support.") with { NativeCode = "1223" };
        }

        if (error is SupportHelperException { ExitCode: 3010 })
        {
            return check.Result(DiagnosticStatus.Failed, "SETUP-RESTART-REQUIRED", "Windows reported that SSH installation requires a restart.",
                "Installation has not become available without a restart.", "Arrange a restart with the customer IT team, then Start support again. Diagnostics will not restart the computer.") with
            {
                NativeCode = "3010"
            };
        }

        if (error is SupportHelperException { ExitCode: 10 })
        {
            return check.Result(DiagnosticStatus.Failed, "SETUP-PREFLIGHT-FAILED", "Administrator setup refused an existing configuration or permission state.",
                "A preserved identity, custom service account, unsafe file permissions, or pending cleanup may require review.",
                "Ask an administrator to inspect Program Files\\SupportApp\\Setup\\helper-error.log and resolve the stated conflict. Do not delete identity or cleanup records to suppress the error.") with
            {
                NativeCode = "10"
            };
        }

        return check.Result(DiagnosticStatus.Failed, "SUPPORT-OPERATION-FAILED", "The last support setup or cleanup operation failed.",
            "Installation, service permissions, account policy, or preserved-configuration conflicts are possible causes.",
            "Ask an administrator to review Program Files\\SupportApp\\Setup\\helper-error.log and openssh-install.log, plus the Support tab message. Resolve any pending cleanup before starting again.") with
        {
            NativeCode = error is SupportHelperException helper ? helper.ExitCode.ToString(CultureInfo.InvariantCulture) : error is Win32Exception native ? native.NativeErrorCode.ToString(CultureInfo.InvariantCulture) : error.GetType().Name
        };
    }

    /// <summary>
    /// Reads RustDesk's endpoints either from its own settings file or from the copy saved when
    /// support started. The second reader is used only when the controller reports a service-owned
    /// configuration, and otherwise yields null.
    /// </summary>
    private DiagnosticResult ReadConfigurationEndpoints(DiagnosticCheck check)
    {
        string configurationPath = Path.Combine(desktop.DiagnosticConfigDirectory, "RustDesk2.toml");
        var loaded = DiagnosticEndpointCopy.Load(
            () => ReadRegularConfiguration(configurationPath),
            () => desktop.DiagnosticUsesServiceConfig ? ReadEndpointCopy() : null);
        // Stored for the later id/relay probes. The stored value comes from whichever source Load
        // accepted.
        endpoints = loaded.Endpoints;
        // A SavedAt time means the saved copy was used, so the message names that time instead of
        // the settings file path.
        if (loaded.SavedAt is { } saved)
        {
            return Pass(check, "DESKTOP-CONFIG-COPY", "RustDesk's settings file is protected, so the server addresses saved when support started (" +
                saved.ToLocalTime().ToString("g") + ") were used. Endpoint checks separately report whether each destination is known.");
        }

        return Pass(check, "DESKTOP-CONFIG-READ", "Network settings were read. Endpoint checks separately report whether each destination is known. Configuration: " + configurationPath);
    }

    /// <summary>
    /// Probes the destination for one endpoint row using the addresses stored by the configuration
    /// probe.
    /// </summary>
    private async Task<DiagnosticResult> Network(DiagnosticCheck check, CancellationToken cancellation)
    {
        // The proxy check comes before endpoint selection, so no direct connection is attempted
        // when RustDesk is configured to use a proxy.
        if (endpoints?.UsesProxy == true)
        {
            return check.Result(DiagnosticStatus.NotVerified, "NET-PROXY", "RustDesk has proxy settings; a direct socket probe would not verify its configured route.",
                "Proxy-aware protocol verification is required.", "Have IT verify the configured proxy, its authentication, and RustDesk traffic in proxy logs. No direct connection was attempted by this check.");
        }

        // Ids starting with "id." use the ID server and all other rows use the relay server.
        // Either one can be null when the configuration did not name it.
        var endpoint = check.Id.StartsWith("id.", StringComparison.Ordinal) ? endpoints?.IdServer : endpoints?.RelayServer;
        if (endpoint is null)
        {
            return check.Result(DiagnosticStatus.NotVerified, "NET-ENDPOINT-UNKNOWN", "The destination was not established from the readable RustDesk configuration.",
                "RustDesk may choose public or relay destinations dynamically; the app will not guess a server.", "Review RustDesk network settings and connection logs for the actual destination. For an allowlist, IT needs that hostname, port, protocol, and direction.");
        }

        // Ids ending in ".dns" only resolve the name, and the rest open a TCP connection. Both use
        // a five second limit.
        return check.Id.EndsWith(".dns", StringComparison.Ordinal)
            ? await DiagnosticNetwork.ResolveAsync(check, endpoint, TimeSpan.FromSeconds(5), cancellation).ConfigureAwait(false)
            : await DiagnosticNetwork.TcpAsync(check, endpoint, TimeSpan.FromSeconds(5), cancellation).ConfigureAwait(false);
    }

    private DiagnosticResult WindowsSsh(DiagnosticCheck check)
    {
        ServiceState service = SystemServices.Query("sshd");
        // A stopped service and an absent one share the same status and remedy but get distinct
        // codes and summaries, chosen from service.Exists.
        return service.Running
            ? Pass(check, "SSH-SERVICE-OK", "The Windows sshd service is running.")
            : check.Result(DiagnosticStatus.Failed, service.Exists ? "SSH-SERVICE-STOPPED" : "SSH-SERVICE-MISSING",
                service.Exists ? "The SSH service is stopped." : "The SSH service was not found.",
                "SSH setup may not have completed, or the service may have been stopped by policy or an administrator.",
                "Enable SSH support and Start support. Review the setup result, OpenSSH event logs, and Program Files\\SupportApp\\Setup logs with an administrator.");
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserGetInfo(string? server, string user, int level, out IntPtr buffer);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    /// <summary>
    /// Sequential Unicode layout for the level-1 record returned by NetUserGetInfo. Field order and
    /// sizes must stay in this order for PtrToStructure to read Flags correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserInfo
    {
        internal IntPtr Name;
        internal IntPtr Password;
        internal uint PasswordAge;
        internal uint Privilege;
        internal IntPtr HomeDirectory;
        internal IntPtr Comment;
        internal uint Flags;
        internal IntPtr ScriptPath;
    }

    /// <summary>
    /// Verifies the account recorded by SID rather than by name, so an unrelated account with the
    /// same name is not treated as the support account.
    /// </summary>
    private static DiagnosticResult Account(DiagnosticCheck check)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SupportApp");
        // A missing key or a value that is not a string gives the same unowned failure.
        if (key?.GetValue("SupportAccountSid") is not string sidText)
        {
            return check.Result(DiagnosticStatus.Failed, "SSH-ACCOUNT-UNOWNED", "No app-owned support account SID is recorded.",
                "SSH account setup may not have completed.", "Review the support account setup error with IT. Do not reset or promote an unrelated account with the same name.");
        }

        // Translates the SID to DOMAIN\name and keeps the part after the last backslash. For
        // example, "PC\support" yields "support".
        string name = ((NTAccount)new SecurityIdentifier(sidText).Translate(typeof(NTAccount))).Value.Split('\\')[^1];
        // Level 1 selects the UserInfo layout. A nonzero return is raised as a Win32Exception
        // before the buffer is owned by the try/finally.
        int error = NetUserGetInfo(null, name, 1, out IntPtr buffer);
        if (error != 0) throw new Win32Exception(error);
        try
        {
            var info = Marshal.PtrToStructure<UserInfo>(buffer);
            // Translates the name back to a SID qualified by this machine's name. If the result
            // differs, the looked-up name does not belong to the recorded account, and the
            // mismatch throws instead of reporting.
            string resolvedSid = ((SecurityIdentifier)new NTAccount(Environment.MachineName, name).Translate(typeof(SecurityIdentifier))).Value;
            if (resolvedSid != sidText)
            {
                throw new InvalidDataException();
            }
            // The result message treats any of the bits in 0x12 as the account being disabled or
            // locked out.
            if ((info.Flags & 0x12) != 0)
            {
                return check.Result(DiagnosticStatus.Failed, "SSH-ACCOUNT-DISABLED", "The owned support account is disabled or locked out.",
                    "Support may be stopped, or account security policy may have locked the account.", "Start support if it is stopped. If locked out, IT should review account/security logs and resolve the cause before retrying authentication.");
            }

            return Pass(check, "SSH-ACCOUNT-OK", "The recorded app-owned account exists and is not disabled or locked out. SSH login policy and credentials still need verification.");
        }
        finally
        {
            // The buffer is released after every path that reaches the try, including the mismatch
            // throw.
            _ = NetApiBufferFree(buffer);
        }
    }

    /// <summary>
    /// Passes only when HKLM\SOFTWARE\OpenSSH DefaultShell names the system Windows PowerShell
    /// path, compared without regard to case.
    /// </summary>
    private DiagnosticResult ShellConfig(DiagnosticCheck check)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OpenSSH");
        string shell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        // A missing key or value compares as null, so it fails the same way as a different shell.
        if (!string.Equals(key?.GetValue("DefaultShell") as string, shell, StringComparison.OrdinalIgnoreCase))
        {
            return check.Result(DiagnosticStatus.Failed, "SSH-SHELL-CONFIG", "The SSH default shell is not the expected Windows PowerShell executable.",
                "The registry configuration may be missing or changed by another administrator.", "Review HKLM\\SOFTWARE\\OpenSSH\\DefaultShell and support cleanup state. Stop/start support only after resolving configuration conflicts.");
        }

        // Reading attributes throws if the PowerShell executable is missing, so a configured but
        // absent shell surfaces as an exception rather than a pass.
        _ = File.GetAttributes(shell);
        return Pass(check, "SSH-SHELL-OK", "The SSH default shell points to the available Windows PowerShell executable. Execution policy and remote command access still need technician verification.");
    }

    private DiagnosticResult TerminalPrerequisite(DiagnosticCheck check)
    {
        // Throws if the terminal host file is missing.
        _ = File.GetAttributes(TerminalSupport.HostPath);
        const string Digest = "bbe825a30f7cddc91b043084049143a381aba5f7e9e36e4d0bb587e296d262ca";
        using (FileStream payload = File.OpenRead(Path.Combine(Resources.InstallDirectory, "Terminal", "psmux.exe")))
        {
            // Convert.ToHexString produces uppercase hex, so the comparison ignores case. Any
            // mismatch throws rather than returning a failed result.
            if (!Convert.ToHexString(SHA256.HashData(payload)).Equals(Digest, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException();
            }
        }

        // The lease reader checks that the lease file exists before reading it.
        // TerminalRecordedActive supplies the launcher's own registry record to IsActive alongside
        // it.
        return TerminalLease.IsActive(() =>
        {
            _ = File.GetAttributes(TerminalSupport.LeasePath);
            return TerminalLease.Read(TerminalSupport.LeasePath);
        }, TerminalRecordedActive)
            ? Pass(check, "TERMINAL-READY", "The terminal host exists, the psmux payload matches, and the support terminal lease is active. Attachment still needs technician verification.")
            : check.Result(DiagnosticStatus.Failed, "TERMINAL-INACTIVE", "No active saved-terminal support lease was found.",
                "SSH support may be stopped or terminal setup may not have completed.", "Review the support setup result. Start support with SSH enabled, then retry the Terminal action from TechnicianApp.");
    }

    /// <summary>
    /// Reports false while support is inactive, regardless of the registry. Otherwise
    /// TerminalLeaseActive must be an integer value equal to 1, and a string "1" does not count.
    /// </summary>
    private bool TerminalRecordedActive()
    {
        if (!active)
        {
            return false;
        }

        using RegistryKey? state = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SupportApp");
        return state?.GetValue("TerminalLeaseActive") is int value && value == 1;
    }

    /// <summary>
    /// Needs both an active session and a known start time, so logins made before this session are
    /// never reported.
    /// </summary>
    private DateTimeOffset? RecordedSshLogin()
    {
        if (!active || sessionStartedAt is not { } since)
        {
            return null;
        }

        try
        {
            // The reader is called only with the session start time. LatestLogin also filters by
            // the configured SSH username and that same time.
            return SshLoginLog.LatestLogin(readSshLog(since), Resources.Settings().SshUsername, since);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 1 MiB, which is 1,048,576 bytes. Larger RustDesk settings files are refused by
    /// ReadRegularConfiguration.
    /// </summary>
    private const int MaximumConfigBytes = 1024 * 1024;
    /// <summary>
    /// Iterator method: the event log is opened only when the result is enumerated, so its
    /// exceptions surface in the consumer.
    /// </summary>
    internal static IEnumerable<SshLogEntry> ReadSshLog(DateTimeOffset since)
    {
        // Formats the start time in UTC with milliseconds and a trailing Z, the form compared
        // against SystemTime in the XPath filter.
        string timestamp = since.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        var query = new EventLogQuery("OpenSSH/Operational", PathType.LogName, $"*[System[TimeCreated[@SystemTime>='{timestamp}']]]")
        {
            ReverseDirection = true
        };
        using var reader = new EventLogReader(query);
        // At most 500 records are examined, counting ones skipped for having no time or
        // description.
        for (int examined = 0; examined < 500; examined++)
        {
            using EventRecord? record = reader.ReadEvent();
            if (record is null)
            {
                break;
            }
            if (record.TimeCreated is { } time && record.FormatDescription() is { } text)
            {
                // TimeCreated is a DateTime. The DateTimeOffset constructor takes its offset from
                // the DateTime's kind.
                yield return new SshLogEntry(new DateTimeOffset(time), text);
            }
        }
    }

    /// <summary>
    /// Returns null when no saved copy exists, which lets Load fall back. An oversized copy throws
    /// instead of being read.
    /// </summary>
    private static string? ReadEndpointCopy()
    {
        var info = new FileInfo(Resources.DiagnosticEndpointsFile);
        if (!info.Exists)
        {
            return null;
        }
        if (info.Length > DiagnosticEndpointCopy.MaxLength)
        {
            throw new InvalidDataException();
        }
        return File.ReadAllText(info.FullName);
    }

    /// <summary>
    /// Unlike ReadEndpointCopy, a missing file is not checked here, so FileInfo.Length throws when
    /// the settings file does not exist.
    /// </summary>
    private static string? ReadRegularConfiguration(string path)
    {
        if (new FileInfo(path).Length > MaximumConfigBytes)
        {
            throw new InvalidDataException();
        }
        return File.ReadAllText(path);
    }

    /// <summary>
    /// Passed results carry empty cause and remedy strings, since only failures and unverified rows
    /// need guidance.
    /// </summary>
    private static DiagnosticResult Pass(DiagnosticCheck check, string code, string text) => check.Result(DiagnosticStatus.Passed, code, text, string.Empty, string.Empty);
}
