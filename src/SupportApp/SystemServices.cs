using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace SupportApp;

internal sealed record ServiceState(bool Exists, bool Running);

internal sealed record ProcessResult(int ExitCode, string Output);

/// <summary>Read-only views of Windows services and RustDesk processes.</summary>
internal static class SystemServices
{
    /// <summary>
    /// Constructing a ServiceController does not check the name; reading Status throws
    /// InvalidOperationException for an unregistered service. Any InvalidOperationException from
    /// Status is reported as (false, false).
    /// </summary>
    internal static ServiceState Query(string name)
    {
        using var service = new ServiceController(name);
        try { return new(true, service.Status == ServiceControllerStatus.Running); }
        catch (InvalidOperationException) { return new(false, false); }
    }

    /// <summary>The executable of the RustDesk Windows service, or null when the service is not registered.</summary>
    internal static string? InstalledRustDesk()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\RustDesk");
        // A missing key, a non-string value or a blank ImagePath all count as not registered.
        if (key?.GetValue("ImagePath") is not string image || image.Trim().Length == 0) return null;
        image = image.Trim();
        // ImagePath may carry arguments. For example, `"C:\Program Files\RustDesk\rustdesk.exe"
        // --service` gives the quoted part. An unquoted value is cut at its first space.
        var path = image.StartsWith('"') ? image[1..image.IndexOf('"', 1)] : image.Split(' ')[0];
        // A registration whose executable is no longer on disk also gives null.
        return File.Exists(path) ? path : null;
    }

    /// <summary>Whether any RustDesk server runs: the RustDesk service or a rustdesk process.</summary>
    /// <param name="diagnostic">Whether a failure to inspect processes is reported instead of read as "not running".</param>
    internal static bool RustDeskServerAvailable(bool diagnostic)
    {
        try
        {
            // A running service answers without listing processes.
            if (Query("RustDesk").Running) return true;
            var processes = Process.GetProcessesByName("rustdesk");
            // Only the count is needed, so each Process handle is released at once.
            foreach (var process in processes) process.Dispose();
            return processes.Length > 0;
        }
        catch (Exception exception) when (!diagnostic && exception is Win32Exception or InvalidOperationException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>A digest of the RustDesk service's registration and executable, or empty when there is none.</summary>
    internal static string RustDeskServiceFingerprint()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\RustDesk");
        // Empty when the key is gone or the executable is missing, the same case as
        // InstalledRustDesk's null.
        if (key is null || InstalledRustDesk() is not { } executable) return "";
        using var stream = File.OpenRead(executable);
        // The digest covers the command line, the account the service runs under (ObjectName) and
        // the executable's SHA-256, so changing any of them changes the result. Absent values join
        // as empty text.
        var text = key.GetValue("ImagePath") + "\n" + key.GetValue("ObjectName") + "\n" + Convert.ToHexString(SHA256.HashData(stream));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}

/// <summary>Changes to Windows services made by the elevated helper.</summary>
internal static class CustomerServices
{
    internal static async Task SetStateAsync(string service, string state)
    {
        // The names map to sc.exe start types. Any other name throws before sc.exe runs.
        var start = state switch { "Automatic" => "auto", "Manual" => "demand", "Disabled" => "disabled", _ => throw new ArgumentException("Invalid service state.") };
        // sc.exe expects `start=` and its value as separate tokens. The full System32 path avoids
        // a PATH search.
        var result = await ProcessRunner.RunAsync(Path.Combine(Environment.SystemDirectory, "sc.exe"), ["config", service, "start=", start], TimeSpan.FromSeconds(30));
        if (result.ExitCode != 0) throw new IOException($"The {service} service could not be set to {state} (sc.exe {result.ExitCode}).");
    }
}

/// <summary>Child processes: plain, elevated helper, and Windows PowerShell.</summary>
internal static class ProcessRunner
{
    /// <summary>Runs a program and returns its exit code and output; TimeoutException after ending it on timeout.</summary>
    internal static async Task<ProcessResult> RunAsync(string file, IEnumerable<string> arguments, TimeSpan timeout, string? input = null)
    {
        var start = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = input is not null };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("The process could not be started: " + file);
        // Both streams are read before waiting, so a child that fills one pipe cannot block on it
        // while this method waits for exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (input is not null)
        {
            await process.StandardInput.WriteAsync(input);
            // Closing standard input gives the child end-of-input, so a child that reads until the
            // end can finish.
            process.StandardInput.Close();
        }
        // WaitAsync only stops waiting on timeout; the child keeps running until it is killed
        // below.
        try { await process.WaitForExitAsync().WaitAsync(timeout); }
        catch (System.TimeoutException)
        {
            // Kill(true) ends the child's descendants too. InvalidOperationException means it
            // exited in the meantime.
            try { process.Kill(true); } catch (InvalidOperationException) { }
            throw new System.TimeoutException($"{Path.GetFileName(file)} did not finish within {timeout.TotalSeconds:0} seconds.");
        }
        // Standard output is followed by standard error, not interleaved.
        return new(process.ExitCode, await output + await error);
    }

    /// <summary>Runs this executable elevated with a helper action; 1223 when the prompt is declined.</summary>
    internal static async Task<int> ElevateAsync(string action, params string[] arguments)
    {
        // The runas verb needs shell execution, so output cannot be redirected; only the exit code
        // comes back.
        var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        start.ArgumentList.Add(action);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start) ?? throw new IOException("The administrator helper could not be started.");
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223) { return 1223; }
    }

    /// <summary>Runs a script in Windows PowerShell, with optional standard input.</summary>
    internal static Task<ProcessResult> PowerShellAsync(string script, TimeSpan? timeout = null, string? input = null) =>
        RunAsync(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            ["-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script))],
            timeout ?? TimeSpan.FromMinutes(5), input);
}
