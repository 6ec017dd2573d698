/*
 * Unit tests for the core parts of the support app, each using its own temporary folder that is
 * deleted afterwards. They cover configuration begin and restore, diagnostic running, state,
 * reports and the SSH banner probe, identity and credential checks, installer exit codes, package
 * extraction, SSH login parsing, session failure handling, the terminal lease and the exclusive
 * operation lock. The Package helper builds packages in the layout RustDeskPayload.Extract reads,
 * so extraction is tested without real RustDesk files.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using NaCl;
using SupportApp.Core;

namespace SupportApp.Tests;

public sealed class CoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("supportapp-core-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Writes known RustDesk files, prepares them with a preset password and SSH on, and begins a
    /// journal over them. Tests therefore start from an active support configuration.
    /// </summary>
    ConfigurationJournal BeginSupport()
    {
        File.WriteAllText(Path.Combine(folder, "RustDesk.toml"), "id = '123456789'\npassword = 'before'\nsalt = 'pepper'\n");
        File.WriteAllText(Path.Combine(folder, "RustDesk2.toml"), "[options]\napprove-mode = 'click'\ncustom-rendezvous-server = 'id.example.com'\n");
        var prepared = RustDeskConfiguration.Prepare(File.ReadAllText(Path.Combine(folder, "RustDesk.toml")),
            File.ReadAllText(Path.Combine(folder, "RustDesk2.toml")), "preset-password", enableSsh: true);
        var journal = new ConfigurationJournal(folder, Path.Combine(folder, "SupportApp-state"));
        journal.Begin(prepared);
        return journal;
    }

    string Value(string file, string section, string key) =>
        ConfigurationRestore.ReadValue(File.ReadAllText(Path.Combine(folder, file)), section, key) ?? "(none)";

    [Fact]
    public void BeginThenRestorePutsManagedValuesBackAndKeepsOthers()
    {
        var journal = BeginSupport();
        Assert.Equal("preset-password", Value("RustDesk.toml", "", "password"));
        Assert.Equal("Y", Value("RustDesk2.toml", "options", "enable-tunnel"));
        Assert.True(journal.Pending);

        journal.Restore();

        Assert.Equal("before", Value("RustDesk.toml", "", "password"));
        Assert.Equal("pepper", Value("RustDesk.toml", "", "salt"));
        Assert.Equal("123456789", Value("RustDesk.toml", "", "id"));
        Assert.Equal("click", Value("RustDesk2.toml", "options", "approve-mode"));
        // Keys absent before support are removed, not left at their support values.
        Assert.Equal("(none)", Value("RustDesk2.toml", "options", "verification-method"));
        Assert.Equal("(none)", Value("RustDesk2.toml", "options", "enable-tunnel"));
        Assert.Equal("id.example.com", Value("RustDesk2.toml", "options", "custom-rendezvous-server"));
        Assert.False(journal.Pending);
    }

    [Fact]
    public void RestoreRefusesPasswordChangedBySomeoneElse()
    {
        var journal = BeginSupport();
        // Changes the password after Begin.
        File.WriteAllText(Path.Combine(folder, "RustDesk.toml"), "id = '123456789'\npassword = 'someone-else'\nsalt = 'pepper'\n");
        // Restore must refuse rather than put 'before' back over a password it did not set.
        Assert.Throws<InvalidDataException>(journal.Restore);
        Assert.True(journal.Pending);
    }

    [Fact]
    public async Task RunnerBlocksCheckWhosePrerequisiteFailed()
    {
        // Check b names check a as its prerequisite.
        DiagnosticCheck first = new("a", "A", "F"), second = new("b", "B", "F", true, ["a"]);
        var published = new List<DiagnosticResult>();
        var probed = new List<string>();
        await DiagnosticRunner.RunAsync([first, second], (check, _) =>
        {
            probed.Add(check.Id);
            throw new InvalidDataException();
        }, published.Add, CancellationToken.None);
        // The failed probe of a keeps b from being probed at all, and b is published as Blocked.
        Assert.Equal(["a"], probed);
        // An InvalidDataException from a probe is reported with the CHECK-CONFIGURATION code.
        Assert.Equal("CHECK-CONFIGURATION", published.Last(r => r.Check.Id == "a").Code);
        Assert.Equal(DiagnosticStatus.Blocked, published.Last().Status);
    }

    [Fact]
    public void StateDropsStaleGeneration()
    {
        DiagnosticCheck check = new("a", "A", "F");
        var state = new DiagnosticState([check]);
        // Each Begin starts a new generation, and results tagged with an earlier one are refused.
        var stale = state.Begin();
        var current = state.Begin();
        Assert.False(state.Apply(stale, check.Result(DiagnosticStatus.Passed, "OK", "old")));
        Assert.True(state.Apply(current, check.Result(DiagnosticStatus.Failed, "NO", "new")));
        Assert.Equal("NO", state.Results.Single().Code);
        // One failed result leaves the title at 0 of 1.
        Assert.Equal("Diagnostics (0/1)", state.Title);
    }

    [Fact]
    public void ReportRedactsSecrets()
    {
        var result = new DiagnosticCheck("a", "A", "F").Result(DiagnosticStatus.Failed, "X", "saw hunter2 and token: abc");
        // hunter2 is a listed secret. abc is not listed and is removed only because it follows
        // 'token:'.
        var text = DiagnosticReport.Text([result], "1.0.0", ["hunter2"]);
        Assert.DoesNotContain("hunter2", text);
        Assert.DoesNotContain("abc", text);
        Assert.Contains("[redacted]", text);
    }

    [Fact]
    public async Task SshProbeReadsBannerFromLoopbackListener()
    {
        // Port 0 lets the system pick a free loopback port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            await client.GetStream().WriteAsync("SSH-2.0-OpenSSH_for_Windows\r\n"u8.ToArray());
        });
        var result = await DiagnosticNetwork.SshAsync(new("ssh.listener", "SSH", "F"), ((IPEndPoint)listener.LocalEndpoint).Port, TimeSpan.FromSeconds(5), CancellationToken.None);
        await serve;
        Assert.Equal("SSH-LISTENER-OK", result.Code);
    }

    [Fact]
    public void IdentityMigrationRefusesTwoDifferentIds() =>
        Assert.Throws<InvalidDataException>(() => IdentityMigration.Select("id = '111111111'", "id = '222222222'"));

    [Fact]
    public void InstallerRestartCodeSucceedsWithRestart() =>
        Assert.Equal(new InstallerOutcome(true, true), InstallerOutcome.FromExitCode(3010));

    [Fact]
    public void CredentialAcceptsValueSealedWithKeyAndRejectsWrongKey()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var message = Encoding.UTF8.GetBytes("preset-password");
        var cipher = new byte[message.Length + 16];
        // Sealed with a random 32-byte key; the extra 16 bytes hold the Poly1305 tag.
        using (var box = new XSalsa20Poly1305(key)) box.Encrypt(cipher, message, new byte[24]);
        // The stored form is the "00" prefix followed by the Base64 of the sealed bytes.
        var stored = "00" + Convert.ToBase64String(cipher);
        Assert.True(RustDeskCredential.Matches(stored, "", "preset-password", key));
        // The same stored text fails with any other key.
        Assert.False(RustDeskCredential.Matches(stored, "", "preset-password", RandomNumberGenerator.GetBytes(32)));
    }

    [Fact]
    public async Task LiveSessionRejectsDifferentId() =>
        await Assert.ThrowsAsync<InvalidDataException>(() => LiveSession.ReadIdAsync(() => true, () => Task.FromResult("222222222"), "111111111"));

    /// <summary>
    /// Per file, the layout is a 4-byte big-endian length and the name, a 4-byte length and the
    /// Brotli data, then the MD5 as 32 hex characters, all between two 'rustdesk' markers. For
    /// example, './a.dll' is 7 bytes, so its length prefix is 00 00 00 07.
    /// </summary>
    static byte[] Package(params (string Name, string Content)[] files)
    {
        using var package = new MemoryStream();
        package.Write("rustdesk"u8);
        foreach (var (name, content) in files)
        {
            using var compressed = new MemoryStream();
            using (var brotli = new BrotliStream(compressed, CompressionLevel.Fastest, true)) brotli.Write(Encoding.UTF8.GetBytes(content));
            foreach (var part in new[] { Encoding.UTF8.GetBytes(name), compressed.ToArray() })
            {
                var length = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(length, part.Length);
                package.Write(length);
                package.Write(part);
            }
            package.Write(Encoding.ASCII.GetBytes(Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(content)))));
        }
        package.Write("rustdesk"u8);
        return package.ToArray();
    }

    [Fact]
    public void PayloadExtractsBuiltPackageAndRejectsParentPath()
    {
        var good = Package(("./rustdesk.exe", "server"), ("./a.dll", "a"), ("./b.dll", "b"));
        // The expected hash is the hex SHA-256 of the whole package.
        var executable = RustDeskPayload.Extract(new MemoryStream(good), Path.Combine(folder, "out"), Convert.ToHexString(SHA256.HashData(good)));
        Assert.Equal("server", File.ReadAllText(executable));
        var bad = Package(("./rustdesk.exe", "server"), ("./../escape.dll", "x"), ("./b.dll", "b"));
        // The bad package carries its own correct hash, so the refusal comes from the parent path
        // in the name.
        Assert.Throws<InvalidDataException>(() => RustDeskPayload.Extract(new MemoryStream(bad), Path.Combine(folder, "bad"), Convert.ToHexString(SHA256.HashData(bad))));
        // Nothing may be written outside the target folder.
        Assert.False(File.Exists(Path.Combine(folder, "escape.dll")));
        Directory.CreateSymbolicLink(Path.Combine(folder, "link"), Path.Combine(folder, "out"));
        // A target reached through a symbolic link is refused with IOException.
        Assert.Throws<IOException>(() => RustDeskPayload.Extract(new MemoryStream(good), Path.Combine(folder, "link", "inner"), Convert.ToHexString(SHA256.HashData(good))));
    }

    [Fact]
    public void SshLoginLogIgnoresNonLoopbackLogins()
    {
        var since = DateTimeOffset.UtcNow.AddMinutes(-5);
        var at = since.AddMinutes(1);
        Assert.Null(SshLoginLog.LatestLogin([new(at, "sshd: Accepted password for support from 10.0.0.5 port 5000 ssh2")], "support", since));
        Assert.Equal(at, SshLoginLog.LatestLogin([new(at, "sshd: Accepted password for support from 127.0.0.1 port 5000 ssh2")], "support", since));
    }

    /// <summary>
    /// Desktop start always fails, and each stop is counted.
    /// </summary>
    sealed class FailingBackend : ISupportBackend
    {
        public int Stops;
        public Task EnableSshAsync(bool persistent) => Task.CompletedTask;
        public Task DisableManagedSshAsync() => Task.CompletedTask;
        public Task<string> StartDesktopAsync(SupportPreferences options) => throw new IOException("no server");
        public Task StopDesktopAsync() { Stops++; return Task.CompletedTask; }
    }

    [Fact]
    public async Task SessionStopsWhenStartFails()
    {
        var backend = new FailingBackend();
        var session = new SupportSession(backend);
        await Assert.ThrowsAsync<IOException>(() => session.StartAsync(new(false, false)));
        // The failed start must be followed by exactly one stop, leaving the session inactive.
        Assert.Equal(1, backend.Stops);
        Assert.False(session.Active);
    }

    [Fact]
    public void TerminalLeaseRevokeEndsAccess()
    {
        var file = Path.Combine(folder, "lease.json");
        var lease = TerminalLease.Activate(file);
        Assert.True(TerminalLease.Read(file)!.Allows(lease.Generation));
        TerminalLease.Revoke(file);
        // Read still finds a lease after Revoke, but it no longer allows the old generation.
        Assert.False(TerminalLease.Read(file)!.Allows(lease.Generation));
    }

    [Fact]
    public async Task ExclusiveOperationExcludesSecondHolder()
    {
        var file = Path.Combine(folder, "operation.lock");
        // The inner RunAsync runs while the outer one holds the lock on the same file. GetResult
        // rethrows its exception unwrapped, so Record.Exception captures it as the outer result.
        var inner = await ExclusiveOperation.RunAsync(file, () =>
            Task.FromResult(Record.Exception(() => ExclusiveOperation.RunAsync(file, () => Task.FromResult(0)).GetAwaiter().GetResult())));
        Assert.IsAssignableFrom<IOException>(inner);
    }
}
