/*
 * Defines the error thrown when setup is refused, and a flag recording whether this app may stop
 * the support service.
 */
namespace SupportApp.Core;

public sealed class SupportPreflightException(Exception cause) : IOException(
    "Existing RustDesk support was left unchanged because its service or identity could not be safely prepared. An administrator can inspect Program Files\\SupportApp\\Setup\\helper-error.log.", cause);

public sealed class SupportServiceLease
{
    public bool MayStop { get; private set; }
    public void Adopt() => MayStop = true;
    public void Release() => MayStop = false;

    /// <summary>
    /// MayStop is set before start runs. It is cleared only when start fails with a preflight or
    /// cancellation error. Any other failure leaves it set, so a later stop may still act.
    /// </summary>
    public async Task StartAsync(Func<Task> start)
    {
        MayStop = true;
        try
        {
            await start();
        }
        catch (Exception ex) when (ex is SupportPreflightException or OperationCanceledException)
        {
            MayStop = false;
            throw;
        }
    }
}
