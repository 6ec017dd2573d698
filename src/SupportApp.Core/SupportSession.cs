/*
 * Tracks one support session over a backend. Starting applies the SSH choice and then launches the
 * desktop. Stopping undoes both, and closing stops only sessions that are not persistent.
 */
namespace SupportApp.Core;

public sealed class SupportSession(ISupportBackend backend)
{
    public bool Active { get; private set; }
    public SupportPreferences Options { get; private set; } = new();

    public void Attach(SupportPreferences options)
    {
        Options = options;
        Active = true;
    }

    public async Task<string> StartAsync(SupportPreferences options)
    {
        if (Active) throw new InvalidOperationException("Stop support before changing its options.");
        Options = options;
        // Active is set before any backend call, so a failed start whose cleanup also fails leaves
        // the session active and stoppable.
        Active = true;
        try
        {
            if (options.EnableSsh) await backend.EnableSshAsync(options.Persistent);
            else await backend.DisableManagedSshAsync();
            return await backend.StartDesktopAsync(options);
        }
        catch (Exception ex)
        {
            // A failed start is undone. If the undo also fails, both errors are raised together.
            // Otherwise the original error is rethrown.
            try { await StopAsync(); }
            catch (Exception cleanup) { throw new AggregateException("Support setup failed and cleanup needs attention. Use Stop support again.", ex, cleanup); }
            throw;
        }
    }

    public async Task StopAsync()
    {
        Exception? failure = null;
        try { await backend.StopDesktopAsync(); } catch (Exception ex) { failure = ex; }
        // Both steps always run. Their errors are combined, and Active stays true unless both
        // succeed.
        try { await backend.DisableManagedSshAsync(); } catch (Exception ex) { failure = failure is null ? ex : new AggregateException(failure, ex); }
        if (failure is not null) throw failure;
        Active = false;
    }

    /// <summary>
    /// Persistent sessions are left running when the app closes.
    /// </summary>
    public Task CloseAsync() => Active && !Options.Persistent ? StopAsync() : Task.CompletedTask;
}
