/*
 * Replaces a fixed list of owned executables in one journaled transaction kept in a directory, so
 * a crash at any step can be finished forward or rolled back. Prepare backs up and stages each
 * existing target, saves the journal, moves the candidates in, and leaves the transaction awaiting
 * a decision. Resolve or ResolveBootstrap then commits or rolls back. Each status is saved
 * atomically before the file operations it allows, and the decision is saved before any file is
 * touched, so running resolution again after a failure repeats the same decision. Indices in the
 * journal are positions in the constructor's targets array, so that array must keep its order
 * between calls.
 */
using System.Text.Json;

namespace AppUpdates;

internal sealed class MachineReplacement(string directory, string[] targets, UpdateContext context)
{
    private string JournalPath => Path.Combine(directory, "machine-transaction.json");
    private string OwnedPath => Path.Combine(directory, "owned.json");
    /// <summary>
    /// Per-target files are keyed by index into targets; for example, target 2 is backed up to
    /// previous-2 and staged at candidate-2.
    /// </summary>
    private string Backup(int index) => Path.Combine(directory, "previous-" + index);
    private string Candidate(int index) => Path.Combine(directory, "candidate-" + index);

    /// <summary>
    /// True for every non-final status; committed, rolled-back, a null journal and any unknown
    /// status all count as not pending.
    /// </summary>
    internal static bool Pending(MachineUpdateJournal? journal)
        => journal?.Status is "prepared" or "applying" or "awaiting-decision" or "commit-decided" or "rollback-decided";

    internal MachineUpdateJournal? Read()
    {
        UpdatePaths.RejectLinks(JournalPath);
        if (!File.Exists(JournalPath)) return null;
        // The size is capped at 100,000 bytes before the whole file is read into memory.
        if (new FileInfo(JournalPath).Length > 100_000) throw new IOException("The protected transaction is oversized.");
        var journal = JsonSerializer.Deserialize<MachineUpdateJournal>(File.ReadAllText(JournalPath))
            ?? throw new IOException("Invalid protected transaction.");
        // Id must be a 32-digit hex GUID and the token hash 64 characters. Every PreviousHashes
        // index must lie inside targets, because later code uses it to index that array.
        if (journal.Schema != 1
            || !Guid.TryParseExact(journal.Id, "N", out _)
            || journal.TokenHash.Length != 64
            || !Path.IsPathFullyQualified(journal.CoordinatorTarget)
            || journal.PreviousHashes.Keys.Any(index => index < 0 || index >= targets.Length)
            || journal.PreviousHashes.Values.Any(hash => hash.Length != 64)
            || journal.Status is not "prepared" and not "applying" and not "awaiting-decision"
                and not "commit-decided" and not "rollback-decided" and not "committed" and not "rolled-back")
            throw new IOException("The protected transaction has invalid fields.");
        // The signed envelope is checked again against the context key, app and platform; the
        // returned release is not used here.
        UpdateManifest.Verify(journal.Envelope, context.PublicKeyPem, context.App, context.Platform);
        return journal;
    }

    internal MachineUpdateJournal Prepare(string id, string token, string coordinatorTarget, VerifiedRelease release, string payload, bool bootstrap = false)
    {
        if (!Guid.TryParseExact(id, "N", out _) || token.Length != 64 || !Path.IsPathFullyQualified(coordinatorTarget))
            throw new IOException("Invalid machine transaction identity.");
        // A non-final transaction blocks a new one, because Prepare overwrites the per-index
        // backup and candidate files that its recovery depends on.
        if (Pending(Read())) throw new IOException("A protected transaction must be recovered before another update.");
        UpdateTransaction.VerifyPayload(context, release, payload, bootstrap);
        var previous = new Dictionary<int, string>();
        for (var index = 0; index < targets.Length; index++)
        {
            UpdatePaths.RejectLinks(targets[index]);
            UpdatePaths.RejectLinks(Backup(index));
            UpdatePaths.RejectLinks(Candidate(index));
            // Missing targets are skipped and never enter the journal, so they are neither
            // replaced nor rolled back.
            if (!File.Exists(targets[index])) continue;
            previous.Add(index, UpdatePaths.Hash(targets[index]));
            UpdateTransaction.CopyDurably(targets[index], Backup(index), targets[index]);
            // Hashing the backup again catches a target that changed during the copy, so the
            // stored hash always describes the backup file exactly.
            if (UpdatePaths.Hash(Backup(index)) != previous[index]) throw new IOException("The previous owned executable changed during backup.");
            // The candidate takes the target's permissions and is verified after copying, so the
            // file later moved in is exactly the signed release.
            UpdateTransaction.CopyDurably(payload, Candidate(index), targets[index]);
            UpdateTransaction.VerifyPayload(context, release, Candidate(index), bootstrap);
        }
        // The journal is written only after every backup and candidate exists, so any journal read
        // later has a verified backup for each recorded index.
        var journal = new MachineUpdateJournal(id, UpdateTransaction.TokenHash(token), release.Envelope, coordinatorTarget, previous, bootstrap);
        Save(journal);
        // Applying is saved before the first move. A crash between moves then leaves a status that
        // can only be rolled back, since ResolveAuthenticated refuses to commit it.
        journal.Status = "applying";
        Save(journal);
        foreach (var index in previous.Keys)
        {
            // Each target is hashed again just before its move, so a change made after the backup
            // is refused rather than overwritten.
            if (UpdatePaths.Hash(targets[index]) != previous[index]) throw new IOException("An owned target changed before replacement.");
            File.Move(Candidate(index), targets[index], true);
        }
        journal.Status = "awaiting-decision";
        Save(journal);
        return journal;
    }

    internal void Resolve(string id, string token, bool commit)
    {
        var journal = Read() ?? throw new IOException("There is no protected transaction to resolve.");
        // Only the token's hash is stored, so the caller's token is hashed and compared, together
        // with the id.
        if (journal.Id != id || journal.TokenHash != UpdateTransaction.TokenHash(token))
            throw new IOException("The protected recovery request is not authenticated.");
        ResolveAuthenticated(journal, commit);
    }

    internal void ResolveBootstrap(MachineUpdateJournal journal)
    {
        if (!journal.Bootstrap) throw new IOException("The existing transaction belongs to a normal coordinator. Reopen that application to recover it.");
        // No token is checked here. A bootstrap journal commits only if a commit was already
        // decided; any other status is rolled back.
        ResolveAuthenticated(journal, journal.Status is "commit-decided" or "committed");
    }

    private void ResolveAuthenticated(MachineUpdateJournal journal, bool commit)
    {
        // A saved decision is final: commit cannot follow a rollback decision, and rollback cannot
        // follow a commit decision. Repeating the same decision is allowed and redoes the work.
        if (commit && journal.Status is "rollback-decided" or "rolled-back"
            || !commit && journal.Status is "commit-decided" or "committed")
            throw new IOException("The durable protected transaction decision cannot be changed.");
        if (commit && journal.Status is "prepared" or "applying")
            throw new IOException("An incompletely staged protected transaction cannot commit.");
        var release = UpdateManifest.Verify(journal.Envelope, context.PublicKeyPem, context.App, context.Platform);
        // The decision is saved before any file is touched, so an interrupted resolution resumes
        // in the same direction.
        journal.Status = commit ? "commit-decided" : "rollback-decided";
        Save(journal);
        var owned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (index, previousHash) in journal.PreviousHashes)
        {
            UpdatePaths.RejectLinks(targets[index]);
            UpdatePaths.RejectLinks(Backup(index));
            var current = File.Exists(targets[index]) ? UpdatePaths.Hash(targets[index]) : "";
            if (commit)
            {
                // Commit requires each target to already hold the signed release; owned.json then
                // records the release hash in upper case.
                UpdateTransaction.VerifyPayload(context, release, targets[index], journal.Bootstrap);
                owned.Add(targets[index], release.Release.Sha256.ToUpperInvariant());
                continue;
            }
            if (!File.Exists(Backup(index)) || UpdatePaths.Hash(Backup(index)) != previousHash)
                throw new IOException("A protected rollback backup failed verification.");
            // A target still at its previous hash needs no copy. Otherwise it may only be missing
            // or hold the release; any other content is refused rather than overwritten.
            if (current != previousHash)
            {
                if (current.Length > 0 && !current.Equals(release.Release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("An owned machine executable changed outside this transaction.");
                var candidate = Candidate(index);
                UpdatePaths.RejectLinks(candidate);
                // The backup is copied into the candidate slot and that copy is moved, so the
                // backup itself remains if this step must be repeated.
                UpdateTransaction.CopyDurably(Backup(index), candidate, Backup(index));
                File.Move(candidate, targets[index], true);
            }
            owned.Add(targets[index], previousHash);
        }
        // owned.json is written before the final status, so a final status implies the owned
        // hashes already match it. Its keys compare case-insensitively.
        UpdatePaths.AtomicWrite(OwnedPath, JsonSerializer.Serialize(owned));
        journal.Status = commit ? "committed" : "rolled-back";
        Save(journal);
    }

    private void Save(MachineUpdateJournal journal) => UpdatePaths.AtomicWrite(JournalPath, JsonSerializer.Serialize(journal));
}
