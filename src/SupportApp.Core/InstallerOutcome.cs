namespace SupportApp.Core;

/// <summary>Interpretation of a Windows Installer exit code for support state.</summary>
/// <param name="Success">Whether the operation should continue as successful.</param>
/// <param name="RestartRequired">Whether callers must schedule a non-immediate restart before support is claimed present.</param>
public record InstallerOutcome(bool Success, bool RestartRequired)
{
    /// <summary>Interprets Windows Installer exit codes without reporting failures as support validation.</summary>
    /// <param name="code">Numeric exit code returned by msiexec.</param>
    public static InstallerOutcome FromExitCode(int code) => new(code == 0 || code == 3010, code == 3010);
}

/// <summary>Pure construction of RustDesk service-only msiexec arguments.</summary>
public static class InstallerCommand
{
    /// <summary>Builds the only RustDesk service-only install arguments, preserving one MSI path value.</summary>
    /// <param name="msi">Absolute path to the verified RustDesk MSI.</param>
    /// <param name="log">Absolute verbose MSI log file path.</param>
    public static string[] Arguments(string msi, string log) =>
    [
        "/i", msi,
        "ADDLOCAL=Server",
        "/qn",
        "/norestart",
        "REBOOT=ReallySuppress",
        "/L*v",
        log
    ];
}
