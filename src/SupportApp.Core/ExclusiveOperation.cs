namespace SupportApp.Core;

/// <summary>Cross-process exclusion using one shared file lock for the entire operation.</summary>
public static class ExclusiveOperation
{
    /// <summary>
    /// Holds a non-shared lock on one canonical path for the operation, not merely one file transfer.
    /// The lock is advisory: every cooperating process must claim the agreed lock file.
    /// </summary>
    /// <typeparam name="T">Result returned by the lock-holding operation.</typeparam>
    /// <param name="file">Canonical lock-file path shared by all cooperating processes.</param>
    /// <param name="operation">Operation to run while exclusive access is held.</param>
    /// <returns>The value produced after the lock has been released.</returns>
    /// <exception cref="IOException">Another process already holds the lock.</exception>
    public static async Task<T> RunAsync<T>(string file, Func<Task<T>> operation)
    {
        // Non-shared FileShare.None keeps the whole operation exclusive, not merely one file transfer.
        using var handle = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Awaiting inside the using scope keeps the handle, and so the lock, held until the
        // operation completes.
        return await operation().ConfigureAwait(false);
    }
}
