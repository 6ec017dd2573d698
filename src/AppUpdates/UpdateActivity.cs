using System.Diagnostics;

namespace AppUpdates;

/// <summary>Holds that tell the updater whether any copy of the app or a helper is running.</summary>
public static class UpdateActivity
{
    private static string LockPath(UpdateContext context)
    {
        var state = UpdatePaths.StateDirectory(context.ExecutablePath);
        UpdatePaths.CreatePrivateDirectory(state);
        return Path.Combine(state, "activity.lock");
    }

    /// <summary>The shared hold every running copy keeps until it exits.</summary>
    /// <exception cref="IOException">An update holds the exclusive hold.</exception>
    public static IDisposable Acquire(UpdateContext context)
        => new FileStream(LockPath(context), FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);

    /// <summary>The hold that replaces the executable, or null while any copy or helper holds it.</summary>
    public static IDisposable? TryAcquireExclusive(UpdateContext context)
    {
        try { return new FileStream(LockPath(context), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
    }
}

/// <summary>Tells a process from a later one that reuses its id.</summary>
public static class UpdateProcessIdentity
{
    /// <remarks>
    /// On Linux .NET derives StartTime from a boot time each process computes anew, so two processes disagree on it:
    /// there the identity is the starttime field of /proc/&lt;pid&gt;/stat (field 22, clock ticks since boot).
    /// </remarks>
    public static long GetStartIdentity(Process process) => OperatingSystem.IsLinux()
        ? long.Parse(File.ReadAllText($"/proc/{process.Id}/stat").Split(')')[^1].Split(' ', StringSplitOptions.RemoveEmptyEntries)[19])
        : process.StartTime.ToUniversalTime().Ticks;
}
