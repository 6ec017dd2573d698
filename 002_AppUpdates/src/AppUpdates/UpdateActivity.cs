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
    public static long GetStartIdentity(Process process) => process.StartTime.ToUniversalTime().Ticks;
}
