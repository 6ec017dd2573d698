/*
 * Records an update's status, version and message, stamped with UTC creation time.
 */
namespace AppUpdates;

public sealed record UpdateOutcome(string Status, string Version, string Message)
{
    public DateTimeOffset RecordedUtc { get; init; } = DateTimeOffset.UtcNow;
    public string? Code { get; init; }
    public string? Hint { get; init; }
}
