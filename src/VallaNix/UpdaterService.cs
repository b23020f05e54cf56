/*
 * Restarts a stopped engine Windows service with a growing delay between tries, and keeps the try
 * count in a JSON file under the cache directory. The worker polls every 30 seconds. On each pass
 * it takes an in-process maintenance lease and a file lease, then reads the service state under a
 * 75-second timeout. After ten minutes of running it clears the backoff; otherwise, if the policy
 * allows and no setup process is running, it records a try, starts the service and sends
 * telemetry. If the saved state can't be read or is out of bounds, the worker stops for the rest
 * of the process's life.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace VallaNix;

public sealed record EngineRecoveryState(int Attempts, DateTimeOffset NextAttemptAt);

public static class EngineRecoveryPolicy
{
    /// <summary>
    /// A start is allowed only when the state is exactly "stopped", the start type is automatic,
    /// activation holds, no activation-required marker exists, and the backoff time has passed.
    /// </summary>
    public static bool CanStart(string state, bool automatic, bool activated, bool activationRequired, EngineRecoveryState recovery, DateTimeOffset now) => string.Equals(state, "stopped") && automatic && activated && !activationRequired && now >= recovery.NextAttemptAt;

    public static EngineRecoveryState RecordAttempt(EngineRecoveryState state, DateTimeOffset now)
    {
        // Tries cap at 7. Tries 1 to 6 wait 2^(n-1) minutes, so try 3 waits 4 minutes. Try 7 and
        // later wait a flat 60 minutes.
        var attempts = Math.Min(state.Attempts + 1, 7);
        var delay = attempts >= 7 ? 60d : Math.Pow(2d, attempts - 1);
        return new EngineRecoveryState(attempts, now.AddMinutes(delay));
    }
}

public sealed class EngineRecoveryWorker : BackgroundService
{
    private readonly UpdaterOptions options;
    private readonly ServiceControl services;
    private readonly RuntimeMaintenance maintenance;
    private readonly UpdateTelemetryClient telemetry;
    private readonly ILogger<EngineRecoveryWorker> logger;

    public EngineRecoveryWorker(UpdaterOptions options, ServiceControl services, RuntimeMaintenance maintenance, UpdateTelemetryClient telemetry, ILogger<EngineRecoveryWorker> logger)
    {
        this.options = options; this.services = services; this.maintenance = maintenance; this.telemetry = telemetry; this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows() || options.TunnelOnly || !options.EngineRecoveryEnabled) return;
        var path = Path.Combine(options.CacheDir, "engine-recovery.json");
        // MinValue as the next-try time lets the first stopped reading start the service at once.
        var recovery = new EngineRecoveryState(0, DateTimeOffset.MinValue);
        try
        {
            if (File.Exists(path)) recovery = JsonSerializer.Deserialize<EngineRecoveryState>(File.ReadAllText(path)) ?? throw new InvalidDataException("Estado de recuperacao invalido.");
            // Tries can't exceed 7 from RecordAttempt. A next-try time more than two hours ahead
            // can't come from the 60-minute maximum delay, so it is rejected.
            if (recovery.Attempts < 0 || recovery.Attempts > 7 || recovery.NextAttemptAt > DateTimeOffset.UtcNow.AddHours(2)) throw new InvalidDataException("Estado de recuperacao fora dos limites.");
        }
        catch (Exception error) { logger.LogWarning("Recuperacao suspensa: estado local ilegivel ({ErrorType}).", error.GetType().Name); return; }
        // Marks when the current unbroken run of "running" readings began. It is cleared on any
        // other state.
        DateTimeOffset? runningSince = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            var leased = await maintenance.TryEnterAsync(stoppingToken);
            if (leased)
            {
                try
                {
                    // A null lease means the file is held elsewhere. The pass is skipped, but the
                    // finally block still releases the in-process lease.
                    using var fileLease = Garrobex.Runtime.RuntimeMaintenanceFile.TryAcquire();
                    if (fileLease is not null)
                    {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    // A single 75-second limit covers the status read, the start and the telemetry
                    // together.
                    timeout.CancelAfter(TimeSpan.FromSeconds(75));
                    var (state, automatic) = await services.ReadRecoveryStatusAsync(options.ServiceName, timeout.Token);
                    var now = DateTimeOffset.UtcNow;
                    if (state == "running")
                    {
                        runningSince ??= now;
                        // Saving the reset means a later restart of this worker doesn't resume an
                        // old backoff.
                        if (recovery.Attempts > 0 && now - runningSince >= TimeSpan.FromMinutes(10)) { recovery = new EngineRecoveryState(0, DateTimeOffset.MinValue); Save(path, recovery); }
                    }
                    else
                    {
                    runningSince = null;
                    if (!SetupRunning() && EngineRecoveryPolicy.CanStart(state, automatic, HasActivation(options.InstallDir), File.Exists(Path.Combine(options.InstallDir, "activation-required.json")), recovery, now))
                    {
                        // The try is recorded and saved before StartAsync, so a start that throws
                        // still pushes the next try back.
                        recovery = EngineRecoveryPolicy.RecordAttempt(recovery, now); Save(path, recovery);
                        logger.LogInformation("Recuperacao local: iniciando Engine parado. Tentativa {Attempt}.", recovery.Attempts);
                        await services.StartAsync(options.ServiceName, timeout.Token);
                        await telemetry.SendAsync("engine_recovery_started", "success", "service_start", options.ServiceName, errorMessage: "Servico iniciado; heartbeat remoto ainda deve ser confirmado.", cancellationToken: timeout.Token);
                    }
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { throw; }
            catch (Exception error) { logger.LogWarning("Recuperacao local adiada ({ErrorType}); configuracao e ativacao preservadas.", error.GetType().Name); }
            finally { maintenance.Exit(); }
            }
            // The wait runs whether or not the leases were taken. On shutdown, cancellation ends
            // the loop here.
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
        }
    }

    private static bool HasActivation(string directory)
    {
        var path = Path.Combine(directory, "activation-state.json");
        if (!File.Exists(path)) return false;
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        // Both fields are needed: IsActivated must be the JSON literal true and EngineToken must
        // not be blank. Parse or type errors throw into the loop's catch, which postpones the
        // pass.
        return document.RootElement.TryGetProperty("IsActivated", out var active) && active.ValueKind == JsonValueKind.True && document.RootElement.TryGetProperty("EngineToken", out var token) && !string.IsNullOrWhiteSpace(token.GetString());
    }

    private static bool SetupRunning()
    {
        foreach (var name in new[] { "GarrobexSetupHelper", "GarrobexSetupBootstrapper" })
        {
            var processes = Process.GetProcessesByName(name);
            // The finally disposes every Process object, even on the early return.
            try { if (processes.Length > 0) return true; }
            finally { foreach (var item in processes) item.Dispose(); }
        }
        return false;
    }

    private static void Save(string path, EngineRecoveryState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state));
        // The state is written to a temp file and then moved over the target with overwrite, so
        // the JSON read at startup is never a half-written file.
        File.Move(temp, path, true);
    }
}
