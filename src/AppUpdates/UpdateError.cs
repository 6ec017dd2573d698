namespace AppUpdates;

/// <summary>An update failure with a stable code and a hint for the person who sees it.</summary>
public sealed class UpdateError(string code, string message, string hint, Exception? inner = null) : Exception(message, inner)
{
    private const string Portal = "If this persists, use the official download portal at https://support.vendor.example (TCP 443) and contact support.";

    public string Code { get; } = code;
    public string Hint { get; } = hint;

    /// <summary>Keeps an <see cref="UpdateError"/>; maps any other failure to a code and hint.</summary>
    public static UpdateError From(Exception exception) => exception switch
    {
        UpdateError error => error,
        HttpRequestException => new("UPDATE_NETWORK", "The update server could not be reached.", "Check the internet connection, then retry. " + Portal, exception),
        TimeoutException or OperationCanceledException => new("UPDATE_TIMEOUT", "The update operation did not finish in time.", "Retry when the connection is stable. " + Portal, exception),
        InvalidDataException => new("UPDATE_INVALID", exception.Message, "The installed version was kept. " + Portal, exception),
        UnauthorizedAccessException or IOException => new("UPDATE_IO", exception.Message, "Close other copies of the app and retry. " + Portal, exception),
        System.ComponentModel.Win32Exception { NativeErrorCode: 1223 } => new("UPDATE_ADMIN_CANCELLED", "Administrator permission was cancelled.", "Try again when an administrator can approve the prompt.", exception),
        _ => new("UPDATE_FAILED", exception.Message, "Retry the update. " + Portal, exception)
    };
}
