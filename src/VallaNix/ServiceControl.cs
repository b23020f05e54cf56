using System.Runtime.Versioning;
using System.ServiceProcess;

namespace VallaNix;

/// <summary>
/// Reads and starts Windows services through the Service Control Manager.
/// </summary>
public sealed class ServiceControl
{
    /// <summary>
    /// The state is the status name in lower case ("running", "stopped", "startpending", ...).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public Task<(string State, bool Automatic)> ReadRecoveryStatusAsync(string serviceName, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var service = new ServiceController(serviceName);
        return Task.FromResult((service.Status.ToString().ToLowerInvariant(), service.StartType == ServiceStartMode.Automatic));
    }

    /// <summary>
    /// Waits until the service runs; cancellation of the token ends the wait.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task StartAsync(string serviceName, CancellationToken token)
    {
        using var service = new ServiceController(serviceName);
        service.Start();
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), token);
            service.Refresh();
            if (service.Status == ServiceControllerStatus.Running) return;
        }
    }
}
