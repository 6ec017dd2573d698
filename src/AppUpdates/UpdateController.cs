using System.Text.Json;

namespace AppUpdates;

/// <summary>What the Updates tab and banner show.</summary>
public sealed record UpdateStatus(UpdateState State, string Message, string? LatestVersion = null, string? Code = null, string? Hint = null, double? Progress = null);

/// <summary>Checks the update server, downloads a verified release and hands it to the worker when the app is idle.</summary>
public sealed class UpdateController : IDisposable
{
    private static readonly TimeSpan CountdownLength = TimeSpan.FromSeconds(30), LaterDelay = TimeSpan.FromHours(1), ActivityDelay = TimeSpan.FromMinutes(2);
    private readonly UpdateContext context;
    private readonly Uri server;
    private readonly Func<string?> blockingReason;
    private readonly Action exit;
    private readonly string[] restartArguments;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly SynchronizationContext? synchronization = SynchronizationContext.Current;
    private readonly CancellationTokenSource lifetime = new();
    private VerifiedRelease? verified;
    private string? rolledBackVersion;
    private bool requested, pumping;
    private DateTimeOffset postponedUntil = DateTimeOffset.MinValue;
    private DateTimeOffset? countdownEnd;

    public UpdateController(UpdateContext context, Uri server, Func<string?> blockingReason, Action exit, string[] restartArguments)
    {
        this.context = context;
        this.server = server;
        this.blockingReason = blockingReason;
        this.exit = exit;
        this.restartArguments = restartArguments;
        Status = new(UpdateState.Idle, "Updates have not been checked yet.");
        try
        {
            var path = UpdatePaths.OutcomePath(context.ExecutablePath);
            if (File.Exists(path) && JsonSerializer.Deserialize<UpdateOutcome>(File.ReadAllText(path)) is { } outcome)
            {
                if (outcome.Status == "committed") Status = new(UpdateState.Current, $"Updated to version {outcome.Version}. {outcome.Message}", outcome.Version);
                else if (outcome.Status == "rolled-back")
                {
                    rolledBackVersion = outcome.Version;
                    Status = new(UpdateState.Error, outcome.Message, outcome.Version, "UPDATE_ROLLED_BACK",
                        (outcome.Code is null ? "" : outcome.Code + ": ") + (outcome.Hint ?? "Choose Retry failed update to install it again."));
                }
                else Status = new(UpdateState.Error, outcome.Message, outcome.Version, outcome.Code ?? "UPDATE_" + outcome.Status.ToUpperInvariant().Replace('-', '_'), outcome.Hint);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
    }

    public event Action? Changed;
    public UpdateStatus Status { get; private set; }
    public DateTimeOffset? LastCheck { get; private set; }
    public bool Enabled => !File.Exists(DisabledPath);
    public bool IsWorking => Status.State is UpdateState.Checking or UpdateState.Downloading or UpdateState.Installing;
    public bool CanInstall => verified is not null && Status.State is UpdateState.Ready or UpdateState.Waiting or UpdateState.Countdown;
    private string DisabledPath => Path.Combine(UpdatePaths.StateDirectory(context.ExecutablePath), "automatic-disabled");

    public void SetEnabled(bool enabled)
    {
        UpdatePaths.CreatePrivateDirectory(UpdatePaths.StateDirectory(context.ExecutablePath));
        if (enabled) File.Delete(DisabledPath);
        else UpdatePaths.AtomicWrite(DisabledPath, "1");
        Evaluate();
        Raise();
    }

    public async Task CheckAsync(bool retry = false)
    {
        if (IsWorking) return;
        requested |= retry;
        countdownEnd = null;
        Set(new(UpdateState.Checking, "Checking for updates…", Status.LatestVersion));
        try
        {
            var envelope = await http.GetStringAsync(new Uri(server, $"/updates/{context.App}/{context.Platform}/latest.json"), lifetime.Token);
            var release = UpdateManifest.Verify(envelope, context.PublicKeyPem, context.App, context.Platform);
            var version = release.Release.Version;
            LastCheck = DateTimeOffset.UtcNow;
            try { UpdateTransaction.RequireNewer(context, release); }
            catch (InvalidDataException exception)
            {
                verified = null;
                Set(new(UpdateState.Current, exception.Message, version));
                return;
            }
            if (release.Release.RequiresMaintenance)
            {
                Set(new(UpdateState.Manual, $"Version {version} needs a manual maintenance upgrade.", version, "UPDATE_MAINTENANCE",
                    "Use the official download portal at https://support.vendor.example (TCP 443) or ask your administrator."));
                return;
            }
            await DownloadAsync(release);
            verified = release;
            Set(new(UpdateState.Ready, $"Version {version} is downloaded. Choose Update when safe to install it.", version));
            Evaluate();
            if (!pumping) _ = PumpAsync();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            verified = null;
            var error = UpdateError.From(exception);
            Set(new(UpdateState.Error, error.Message, Status.LatestVersion, error.Code, error.Hint));
        }
    }

    private async Task DownloadAsync(VerifiedRelease release)
    {
        var payload = UpdateWorker.DownloadPath(context);
        UpdatePaths.CreatePrivateDirectory(Path.GetDirectoryName(payload)!);
        try { UpdateTransaction.VerifyPayload(context, release, payload); return; }
        catch (Exception exception) when (exception is IOException or InvalidDataException) { }
        var temporary = payload + ".part";
        UpdatePaths.RejectLinks(temporary);
        using (var response = await http.GetAsync(new Uri(server, release.Release.PayloadPath), HttpCompletionOption.ResponseHeadersRead, lifetime.Token))
        {
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(lifetime.Token);
            await using var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long received = 0;
            for (int read; (read = await input.ReadAsync(buffer, lifetime.Token)) > 0;)
            {
                received += read;
                if (received > release.Release.Length) throw new InvalidDataException("The update download is larger than its signed size.");
                await output.WriteAsync(buffer.AsMemory(0, read), lifetime.Token);
                Set(new(UpdateState.Downloading, $"Downloading version {release.Release.Version}…", release.Release.Version, Progress: (double)received / release.Release.Length));
            }
        }
        File.Move(temporary, payload, true);
        UpdateTransaction.VerifyPayload(context, release, payload);
        UpdatePaths.AtomicWrite(UpdateWorker.EnvelopePath(context), release.Envelope);
    }

    public void RequestInstall()
    {
        if (!CanInstall) return;
        requested = true;
        postponedUntil = DateTimeOffset.MinValue;
        Evaluate();
    }

    public void Later()
    {
        if (!CanInstall) return;
        requested = false;
        countdownEnd = null;
        postponedUntil = DateTimeOffset.UtcNow + LaterDelay;
        Evaluate();
    }

    public void Interacted()
    {
        if (Status.State != UpdateState.Countdown) return;
        countdownEnd = null;
        if (postponedUntil < DateTimeOffset.UtcNow + ActivityDelay) postponedUntil = DateTimeOffset.UtcNow + ActivityDelay;
        Evaluate();
    }

    public string Report() =>
        $"App updates: {Status.State} — {Status.Message}" +
        (Status.LatestVersion is null ? "" : "\nLatest version: " + Status.LatestVersion) +
        (LastCheck is { } last ? "\nLast checked: " + last.ToString("O") : "") +
        (Status.Code is null ? "" : "\nCode: " + Status.Code) +
        "\nAutomatic: " + (Enabled ? "on" : "off");

    private async Task PumpAsync()
    {
        pumping = true;
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                await Task.Delay(1000, lifetime.Token);
                Evaluate();
            }
        }
        catch (OperationCanceledException) { }
        finally { pumping = false; }
    }

    private void Evaluate()
    {
        if (verified is not { } release || IsWorking || Status.State is UpdateState.Error or UpdateState.Current) return;
        var version = release.Release.Version;
        if (!requested && !(Enabled && version != rolledBackVersion))
        {
            countdownEnd = null;
            Set(new(UpdateState.Ready, $"Version {version} is downloaded. Choose Update when safe to install it.", version));
            return;
        }
        var now = DateTimeOffset.UtcNow;
        if (blockingReason() is { } reason)
        {
            countdownEnd = null;
            Set(new(UpdateState.Waiting, reason, version));
            return;
        }
        if (now < postponedUntil)
        {
            Set(new(UpdateState.Waiting, $"Update to version {version} postponed until {postponedUntil.ToLocalTime():t}.", version));
            return;
        }
        countdownEnd ??= now + CountdownLength;
        var left = (int)Math.Ceiling((countdownEnd.Value - now).TotalSeconds);
        if (left > 0)
        {
            Set(new(UpdateState.Countdown, $"SupportApp restarts in {left} s to install version {version}. Choose Later to postpone.", version));
            return;
        }
        countdownEnd = null;
        _ = InstallAsync(release);
    }

    private async Task InstallAsync(VerifiedRelease release)
    {
        Set(new(UpdateState.Installing, $"Installing version {release.Release.Version}. SupportApp restarts by itself.", release.Release.Version));
        try
        {
            await Task.Run(() => UpdateWorker.Launch(context, release, restartArguments, bootstrap: false));
            exit();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            requested = false;
            var error = UpdateError.From(exception);
            Set(new(UpdateState.Error, error.Message, release.Release.Version, error.Code, error.Hint));
        }
    }

    private void Set(UpdateStatus status)
    {
        if (status == Status) return;
        Status = status;
        Raise();
    }

    private void Raise()
    {
        if (synchronization is null || SynchronizationContext.Current == synchronization) Changed?.Invoke();
        else synchronization.Post(_ => Changed?.Invoke(), null);
    }

    public void Dispose()
    {
        lifetime.Cancel();
        http.Dispose();
    }
}
