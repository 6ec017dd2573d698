// STAND-IN packer: writes files into the package format that SupportApp.Core's RustDeskPayload.Extract reads
// (the `rustdesk` marker; per file a big-endian length and a name starting with `.`, a big-endian length and the
// Brotli data, the MD5 as 32 hex characters; a closing marker), and prints the package's SHA-256.
// Usage: RustDeskPacker <package> <file>...  (each file is stored as ./<its name>)
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: RustDeskPacker <package> <file>...");
    return 2;
}
using (var package = File.Create(args[0]))
{
    void Part(byte[] bytes)
    {
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length);
        package.Write(length);
        package.Write(bytes);
    }
    package.Write("rustdesk"u8);
    foreach (var file in args[1..])
    {
        var content = File.ReadAllBytes(file);
        using var compressed = new MemoryStream();
        using (var brotli = new BrotliStream(compressed, CompressionLevel.Fastest, true)) brotli.Write(content);
        Part(Encoding.UTF8.GetBytes("./" + Path.GetFileName(file)));
        Part(compressed.ToArray());
        package.Write(Encoding.ASCII.GetBytes(Convert.ToHexString(MD5.HashData(content))));
    }
    package.Write("rustdesk"u8);
}
using var stream = File.OpenRead(args[0]);
Console.WriteLine(Convert.ToHexString(SHA256.HashData(stream)));
return 0;
