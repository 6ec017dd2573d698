/*
 * Declares the asynchronous calls a support session uses to switch SSH and the remote desktop on
 * or off.
 */
namespace SupportApp.Core;

public interface ISupportBackend
{
    Task EnableSshAsync(bool persistent);
    Task DisableManagedSshAsync();
    Task<string> StartDesktopAsync(SupportPreferences options);
    Task StopDesktopAsync();
}
