// STAND-IN for RustDesk's rustdesk.exe, so that SupportApp's portable support can run where RustDesk can't be had.
// It is not RustDesk: it serves no remote desktop. It does only what SupportApp calls:
//   --server   writes a nine-digit `id` into RustDesk.toml in %APPDATA%\RustDesk\config when none is there,
//              then stays running until it is ended.
//   --get-id   prints that id.
// It changes nothing else in the RustDesk files.
using System.Security.Cryptography;
using System.Text.RegularExpressions;

var config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk", "config");
var identity = Path.Combine(config, "RustDesk.toml");

string? ReadId()
{
    if (!File.Exists(identity)) return null;
    var root = Regex.Split(File.ReadAllText(identity), @"(?m)^\s*\[")[0];
    var match = Regex.Match(root, @"(?m)^\s*id\s*=\s*['""](\d+)['""]\s*$");
    return match.Success ? match.Groups[1].Value : null;
}

switch (args)
{
    case ["--server"]:
        if (ReadId() is null)
        {
            Directory.CreateDirectory(config);
            var id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
            var existing = File.Exists(identity) ? File.ReadAllText(identity) : "";
            File.WriteAllText(identity, $"id = '{id}'\n" + existing);
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    case ["--get-id"]:
        Console.WriteLine(ReadId() ?? "");
        return 0;
    default:
        Console.Error.WriteLine("RustDesk stand-in: only --server and --get-id are supported.");
        return 2;
}
