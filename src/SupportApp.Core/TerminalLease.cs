/*
 * Stores a terminal lease as JSON: a generation id, an active flag and a format version.
 * Activation writes a fresh random generation, so generations from earlier activations no longer
 * pass Allows. Revocation keeps the generation but clears the flag. Reading treats a missing file
 * as no lease and any malformed content as InvalidDataException.
 */
using System.Text.Json;

namespace SupportApp.Core;

public sealed record TerminalLease(string Generation, bool Active, int Version = 1)
{
    /// <summary>
    /// The generation must equal the stored one and be a 32-digit hex Guid with no separators.
    /// </summary>
    public bool Allows(string generation) =>
        Active && generation == Generation && Guid.TryParseExact(generation, "N", out _);

    public static TerminalLease? Read(string file)
    {
        if (!File.Exists(file)) return null;
        try
        {
            var lease = JsonSerializer.Deserialize<TerminalLease>(File.ReadAllText(file));
            // Only version 1 with a well-formed generation is accepted. JSON syntax errors are
            // turned into the same exception.
            if (lease is null || lease.Version != 1 || !Guid.TryParseExact(lease.Generation, "N", out _))
                throw new InvalidDataException("Invalid terminal state.");
            return lease;
        }
        catch (JsonException)
        {
            throw new InvalidDataException("Invalid terminal state.");
        }
    }

    public static bool IsActive(Func<TerminalLease?> readLease, Func<bool> recordedActive)
    {
        // If reading the lease is denied, the recorded flag decides. When that flag is false or
        // cannot be read, the filter fails and the access error propagates.
        try { return readLease()?.Active == true; }
        catch (UnauthorizedAccessException) when (TryRead(recordedActive)) { return true; }
    }

    private static bool TryRead(Func<bool> recordedActive)
    {
        try { return recordedActive(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
    }

    public static TerminalLease Activate(string file)
    {
        TerminalLease lease = new(Guid.NewGuid().ToString("N"), true);
        ConfigurationJournal.AtomicWrite(file, JsonSerializer.Serialize(lease));
        return lease;
    }

    public static void Revoke(string file)
    {
        TerminalLease? lease;
        try { lease = Read(file); }
        catch (InvalidDataException) { lease = new(Guid.NewGuid().ToString("N"), false); }
        if (lease is not null) ConfigurationJournal.AtomicWrite(file, JsonSerializer.Serialize(lease with { Active = false }));
    }
}
