namespace SupportApp.Core;

/// <summary>Protects displayed support state while waiting for RustDesk to publish an identity.</summary>
public static class LiveSession
{
    /// <summary>Reads an identity only while remaining the current live support session, then rechecks liveness.</summary>
    /// <param name="isAlive">Whether the captured session is still current and active.</param>
    /// <param name="readId">Caller-owned operation that obtains the current RustDesk identity.</param>
    /// <param name="expectedId">Identity captured before awaiting; a different published identity is rejected.</param>
    public static async Task<string> ReadIdAsync(Func<bool> isAlive, Func<Task<string>> readId, string expectedId = "")
    {
        // No read starts for a session that is already gone.
        if (!isAlive()) return "";
        var id = await readId().ConfigureAwait(false);
        // The session may have ended during the await, so a late identity is discarded as empty.
        if (!isAlive()) return "";
        // The comparison is skipped when either ID is empty, so a first session or an empty read
        // is never rejected.
        if (id.Length > 0 && expectedId.Length > 0 && id != expectedId)
            throw new InvalidDataException("RustDesk returned a different ID from the last support session. Use Stop support and ask your administrator to review the preserved identity files.");
        return id;
    }
}
