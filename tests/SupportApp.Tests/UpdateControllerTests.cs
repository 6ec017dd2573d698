/*
 * Exercises UpdateController and startup recovery against a local HttpListener that answers each
 * request with the bytes stored in files under the request's absolute path, or 404 when no entry
 * exists. Each test stores a signed manifest and its payload in that dictionary, builds a
 * controller from the fixture's context, and asserts the controller's status after a check, an
 * install request or a startup. The constructor copies the running executable into the temp folder
 * so the context's executable path holds a real file. Dispose closes the server, then deletes the
 * update state directory, the temp folder and the RSA key.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using AppUpdates;

namespace SupportApp.Tests;

public sealed class UpdateControllerTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("supportapp-controller-").FullName;
    readonly RSA key = RSA.Create(2048);
    readonly HttpListener server = new();
    readonly Dictionary<string, byte[]> files = [];
    readonly Uri address;

    public UpdateControllerTests()
    {
        // Binding to port 0 lets the OS choose a free loopback port. The probe is stopped so the
        // HttpListener can register the same port as its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        address = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        server.Prefixes.Add(address.ToString());
        server.Start();
        // Serves requests in the background while the listener is open. Tests write their entries
        // into files before the controller makes any request.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var request = await server.GetContextAsync();
                if (files.TryGetValue(request.Request.Url!.AbsolutePath, out var body)) await request.Response.OutputStream.WriteAsync(body);
                else request.Response.StatusCode = 404;
                request.Response.Close();
            }
        });
        // RequireNewer on Linux compares the installed file with the running process.
        File.Copy(Environment.ProcessPath!, Context.ExecutablePath);
    }

    public void Dispose()
    {
        server.Close();
        var state = UpdatePaths.StateDirectory(Context.ExecutablePath);
        if (Directory.Exists(state)) Directory.Delete(state, true);
        Directory.Delete(folder, true);
        key.Dispose();
    }

    /// <summary>
    /// Every read builds a new UpdateContext from the same key and executable path, so the
    /// constructor, the tests and Dispose all refer to the same file and state directory.
    /// </summary>
    UpdateContext Context => new("customer", "win-x64", key.ExportSubjectPublicKeyInfoPem(), Path.Combine(folder, "SupportApp.exe"));

    /// <summary>
    /// Cases: a manifest signed with the fixture key and one major version above the entry assembly
    /// ends Ready. The same manifest signed with another key ends Error with code "signature". A
    /// version of "0.0.0" ends Current. For an entry assembly at 1.4.2, the newer version is
    /// "2.0.0".
    /// </summary>
    [Theory]
    [InlineData(true, 1, UpdateState.Ready, null)]
    [InlineData(false, 1, UpdateState.Error, "signature")]
    [InlineData(true, -1, UpdateState.Current, null)]
    public async Task CheckVerifiesManifestVersionAndPayload(bool ownKey, int newer, UpdateState state, string? code)
    {
        var current = Assembly.GetEntryAssembly()!.GetName().Version!;
        var version = newer > 0 ? $"{current.Major + 1}.0.0" : "0.0.0";
        var payload = "new version"u8.ToArray();
        var release = UpdateTests.Release(version, payload);
        using var other = RSA.Create(2048);
        files[$"/updates/customer/win-x64/latest.json"] = System.Text.Encoding.UTF8.GetBytes(UpdateManifest.Sign(release, ownKey ? key : other));
        files[release.PayloadPath] = payload;
        using var controller = new UpdateController(Context, address, () => "busy", () => { }, []);
        controller.SetEnabled(false);

        await controller.CheckAsync();

        Assert.Equal(state, controller.Status.State);
        Assert.Equal(code, controller.Status.Code);
        // On an error the latest version is not checked, because the manifest was refused.
        if (state != UpdateState.Error) Assert.Equal(version, controller.Status.LatestVersion);
        Assert.Equal(state == UpdateState.Ready, controller.CanInstall);
    }

    [Fact]
    public async Task InstallWaitsForBlockingReasonCountsDownAndLaterPostpones()
    {
        var version = $"{Assembly.GetEntryAssembly()!.GetName().Version!.Major + 1}.0.0";
        var payload = "new version"u8.ToArray();
        var release = UpdateTests.Release(version, payload);
        files[$"/updates/customer/win-x64/latest.json"] = System.Text.Encoding.UTF8.GetBytes(UpdateManifest.Sign(release, key));
        files[release.PayloadPath] = payload;
        // The lambda captures this local, so changing it later changes what the controller's
        // callback returns.
        string? blocking = "Update downloaded — waiting for support to stop.";
        using var controller = new UpdateController(Context, address, () => blocking, () => { }, []);

        await controller.CheckAsync();
        Assert.Equal((UpdateState.Waiting, blocking), (controller.Status.State, controller.Status.Message));

        // Clearing the blocking reason before RequestInstall lets the request move on to Countdown
        // instead of staying in Waiting.
        blocking = null;
        controller.RequestInstall();
        Assert.Equal(UpdateState.Countdown, controller.Status.State);

        // Calling Later during the countdown returns the controller to Waiting with a message that
        // mentions postponing.
        controller.Later();
        Assert.Equal(UpdateState.Waiting, controller.Status.State);
        Assert.Contains("postponed", controller.Status.Message);
    }

    /// <summary>
    /// Sets up an update that stopped after the new executable was written. The backup holds the
    /// old bytes, the executable holds "new", and the journal status is "awaiting-health".
    /// </summary>
    [Fact]
    public void StartupRecoversInterruptedUpdateAndOffersRetry()
    {
        var context = Context;
        var previous = File.ReadAllBytes(context.ExecutablePath);
        var release = UpdateTests.Release("9.0.0", "new"u8.ToArray());
        var verified = UpdateManifest.Verify(UpdateManifest.Sign(release, key), context.PublicKeyPem, "customer", "win-x64");
        var journal = UpdateTransaction.NewJournal(context, verified, [], "token");
        UpdatePaths.CreatePrivateDirectory(UpdatePaths.StateDirectory(context.ExecutablePath));
        File.Copy(context.ExecutablePath, UpdatePaths.BackupPath(context.ExecutablePath));
        File.WriteAllText(context.ExecutablePath, "new");
        journal.Status = "awaiting-health";
        UpdateTransaction.Save(context, journal);

        // While the startup handle is alive, an exclusive activity lock cannot be acquired. The
        // original arguments are passed through and no exit is requested.
        using (var startup = UpdateWorker.HandleStartup(context, ["--tray"]))
        {
            Assert.False(startup.ExitRequested);
            Assert.Equal(["--tray"], startup.Arguments);
            Assert.Null(UpdateActivity.TryAcquireExclusive(context));
        }

        // After the handle is disposed, the old executable has been restored and a new controller
        // reports the rollback code.
        Assert.Equal(previous, File.ReadAllBytes(context.ExecutablePath));
        using var controller = new UpdateController(context, address, () => null, () => { }, []);
        Assert.Equal("UPDATE_ROLLED_BACK", controller.Status.Code);
    }
}
