/*
 * Tests manifest signing and verification, the apply-then-health-check transaction, and the
 * process start identity. Release is also used by the controller tests; it builds a release whose
 * length and uppercase hex SHA-256 match the given payload. The fixture's context points at an
 * executable path inside a fresh temp folder. Dispose removes that folder, removes any state
 * directory for the path, and disposes the key.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AppUpdates;

namespace SupportApp.Tests;

public sealed class UpdateTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("supportapp-update-").FullName;
    readonly RSA key = RSA.Create(2048);

    public void Dispose()
    {
        Directory.Delete(folder, true);
        var state = UpdatePaths.StateDirectory(Path.Combine(folder, "SupportApp.exe"));
        if (Directory.Exists(state)) Directory.Delete(state, true);
        key.Dispose();
    }

    internal UpdateContext Context => new("customer", "win-x64", key.ExportSubjectPublicKeyInfoPem(), Path.Combine(folder, "SupportApp.exe"));

    /// <summary>
    /// For example, Release("2.0.0", payload) gives the path
    /// "/updates/customer/2.0.0/win-x64/SupportApp.exe" and a length equal to the payload's byte
    /// count.
    /// </summary>
    internal static UpdateRelease Release(string version, byte[] payload) => new(1, "customer", "win-x64", version, payload.Length,
        Convert.ToHexString(SHA256.HashData(payload)), $"/updates/customer/{version}/win-x64/SupportApp.exe", "support-runtime-1", false);

    [Fact]
    public void SignThenVerifyAndRefuseTamperedPayload()
    {
        var release = Release("2.0.0", "new"u8.ToArray());
        var envelope = UpdateManifest.Sign(release, key);
        Assert.Equal(release, UpdateManifest.Verify(envelope, Context.PublicKeyPem, "customer", "win-x64").Release);

        using var document = JsonDocument.Parse(envelope);
        // Keeps the original signature but replaces the payload with camelCase JSON for a release
        // changed to 3.0.0, so verification must fail with the "signature" code.
        var tampered = JsonSerializer.Serialize(new
        {
            payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(release with { Version = "3.0.0", PayloadPath = "/updates/customer/3.0.0/win-x64/SupportApp.exe" },
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })),
            signature = document.RootElement.GetProperty("signature").GetString()
        });
        Assert.Equal("signature", Assert.Throws<UpdateError>(() => UpdateManifest.Verify(tampered, Context.PublicKeyPem, "customer", "win-x64")).Code);
    }

    /// <summary>
    /// A health callback that returns true leaves status "committed" with "new" installed. One that
    /// returns false leaves "rolled-back" with "old" restored.
    /// </summary>
    [Theory]
    [InlineData(true, "committed", "new")]
    [InlineData(false, "rolled-back", "old")]
    public async Task ApplyCommitsOnAcknowledgedStartupAndRestoresOtherwise(bool healthy, string status, string installed)
    {
        File.WriteAllText(Context.ExecutablePath, "old");
        var payload = Path.Combine(folder, "download");
        File.WriteAllText(payload, "new");
        var release = Release("2.0.0", File.ReadAllBytes(payload));
        var verified = UpdateManifest.Verify(UpdateManifest.Sign(release, key), Context.PublicKeyPem, "customer", "win-x64");

        // The callback ignores both of its arguments and reports only the case's health result.
        var outcome = await UpdateTransaction.ApplyAsync(Context, verified, payload, (_, _) => Task.FromResult(healthy));

        Assert.Equal(status, outcome.Status);
        Assert.Equal(installed, File.ReadAllText(Context.ExecutablePath));
    }

    [Fact]
    public void StartIdentityIsWhatAnotherProcessReads()
    {
        // The worker records the candidate's identity and the candidate checks its own: both must read the same value.
        if (!OperatingSystem.IsLinux()) return;
        // sed strips everything through the last ") " so spaces in the command name cannot shift
        // fields. Field 20 of the remainder is field 22 of the stat line, the process start time.
        using var reader = Process.Start(new ProcessStartInfo("sh", ["-c", $"sed 's/.*) //' /proc/{Environment.ProcessId}/stat | cut -d' ' -f20"]) { RedirectStandardOutput = true })!;
        using var current = Process.GetCurrentProcess();
        Assert.Equal(reader.StandardOutput.ReadToEnd().Trim(), UpdateProcessIdentity.GetStartIdentity(current).ToString());
    }
}
