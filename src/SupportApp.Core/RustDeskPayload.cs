/*
 * Unpacks a RustDesk native bundle into a directory and returns the path of its rustdesk.exe. The
 * whole stream is buffered and checked against a SHA-256 hex digest. Then a "rustdesk" marker is
 * located, and entries are read from just after it until the marker appears again. Each entry is a
 * name, a Brotli-compressed body and an MD5 hex sum, and it is written only after its path, length
 * and sum checks pass. Files already holding identical content are left untouched.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace SupportApp.Core;

public static class RustDeskPayload
{
    public static string Extract(Stream source, string directory, string sha256)
    {
        using MemoryStream memory = new();
        source.CopyTo(memory);
        byte[] bytes = memory.ToArray();
        // Convert.FromHexString throws on malformed hex. FixedTimeEquals returns false when the
        // lengths differ, so a digest of the wrong size fails here.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes), Convert.FromHexString(sha256)))
            throw new InvalidDataException("RustDesk package integrity check failed.");
        ReadOnlySpan<byte> marker = "rustdesk"u8;
        int cursor = -1;
        // The scan stops 12 bytes before the end, so the 8 marker bytes and the 4-byte length
        // after them can always be read.
        for (int index = 0; index < bytes.Length - 12; index++)
        {
            if (bytes.AsSpan(index, 8).SequenceEqual(marker))
            {
                int length = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(index + 8, 4));
                // The marker is accepted only if the length is 1 to 511, the name fits inside the
                // buffer and the name starts with '.'. The cursor is then left on that length
                // field, so the first entry's name begins with '.'.
                if (length is > 0 and < 512 && index + 12 + length < bytes.Length && bytes[index + 12] == '.')
                {
                    cursor = index + 8;
                    break;
                }
            }
        }
        if (cursor < 0) throw new InvalidDataException("RustDesk native package was not found.");
        Directory.CreateDirectory(directory);
        PayloadStore.RejectReparsePoints(directory);
        // The trailing separator stops a sibling directory such as "payload2" from passing the
        // prefix test for "payload".
        string root = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        int count = 0;
        while (true)
        {
            // Each pass needs 8 readable bytes to test for the closing marker. Reading stops with
            // an error after 10,001 entries.
            if (cursor + 8 > bytes.Length || count > 10_000) throw new InvalidDataException("RustDesk native package is malformed.");
            if (bytes.AsSpan(cursor, 8).SequenceEqual(marker)) break;
            int nameLength = ReadLength(bytes, ref cursor, 512);
            string relativePath = Encoding.UTF8.GetString(bytes, cursor, nameLength).Replace('\\', Path.DirectorySeparatorChar);
            cursor += nameLength;
            // Rooted names, names with a colon and any ".." segment are refused before the path is
            // combined.
            if (Path.IsPathRooted(relativePath) || relativePath.Contains(':')
                || relativePath.Split(Path.DirectorySeparatorChar).Contains(".."))
                throw new InvalidDataException("RustDesk package contains an invalid relative path.");
            string destination = Path.GetFullPath(Path.Combine(directory, relativePath));
            // Paths are compared without regard to case, so two entries that differ only in case
            // count as duplicates.
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !paths.Add(destination))
                throw new InvalidDataException("RustDesk package contains an invalid path.");
            int compressedLength = ReadLength(bytes, ref cursor, bytes.Length);
            // The body and its 32-character checksum must both fit. The long arithmetic keeps a
            // large length from overflowing.
            if ((long)cursor + compressedLength + 32 > bytes.Length) throw new InvalidDataException("RustDesk package is truncated.");
            using MemoryStream compressed = new(bytes, cursor, compressedLength, false);
            cursor += compressedLength;
            string fileSum = Encoding.ASCII.GetString(bytes, cursor, 32);
            cursor += 32;
            using BrotliStream decoder = new(compressed, CompressionMode.Decompress);
            using MemoryStream output = new();
            decoder.CopyTo(output);
            byte[] content = output.ToArray();
            // The checksum is the MD5 of the decompressed content, written as 32 hex characters in
            // either case.
            if (!Convert.ToHexString(MD5.HashData(content)).Equals(fileSum, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("RustDesk native file integrity check failed.");
            string? parent = Path.GetDirectoryName(destination);
            PayloadStore.RejectReparsePoints(parent);
            if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("RustDesk native file is a link.");
            // Identical files still count toward the entry total, so a repeated extraction reaches
            // the same final checks.
            if (File.Exists(destination) && File.ReadAllBytes(destination).AsSpan().SequenceEqual(content)) { count++; continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Content goes to a uniquely named sibling file and is moved over the destination. The
            // finally block deletes the staging file if the move did not happen.
            string staging = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllBytes(staging, content); File.Move(staging, destination, true); }
            finally { if (File.Exists(staging)) File.Delete(staging); }
            count++;
        }
        string executable = Path.Combine(directory, "rustdesk.exe");
        // Extraction succeeds only if rustdesk.exe was one of the entries and there were at least
        // three entries.
        if (!paths.Contains(Path.GetFullPath(executable)) || count < 3) throw new InvalidDataException("RustDesk native executable is missing.");
        return executable;
    }

    /// <summary>
    /// Reads a 4-byte big-endian length at offset and advances the offset past it. The value must
    /// be 1 to maximum and must fit in the remaining bytes. For example, at offset 100 in a
    /// 200-byte buffer a value of 97 is accepted, while 97 at offset 101 is rejected because 105 +
    /// 97 exceeds 200.
    /// </summary>
    private static int ReadLength(byte[] bytes, ref int offset, int maximum)
    {
        if (offset + 4 > bytes.Length) throw new InvalidDataException("RustDesk package is truncated.");
        int value = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(offset, 4));
        offset += 4;
        if (value <= 0 || value > maximum || (long)offset + value > bytes.Length)
            throw new InvalidDataException("RustDesk package length is invalid.");
        return value;
    }
}
