namespace SupportApp.Core;

/// <summary>Guards folders that support writes into against links placed by another user.</summary>
public static class PayloadStore
{
    /// <summary>Throws when the path, or any existing folder above it, is a link or junction.</summary>
    public static void RejectReparsePoints(string? path)
    {
        if (path is null) return;
        // This walks from the full path up to the root. Entries that do not exist yet are skipped,
        // so a path about to be created can be checked.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            // Directories are tested first, because FileInfo on a folder reports Exists as false.
            FileSystemInfo entry = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (entry.Exists && (entry.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Support files cannot be stored through a filesystem link: " + current);
        }
    }
}
