/*
 * Provides a machine-wide exclusive lock by holding a file open with no sharing. Only one holder
 * at a time can have it open, and disposing the returned stream releases it.
 */
namespace Garrobex.Runtime;

public static class RuntimeMaintenanceFile
{
    public static IDisposable? TryAcquire(string? path = null)
    {
        path ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garrobex", "runtime-maintenance.lock");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // FileShare.None makes a second open fail with IOException while this stream is alive.
            // That failure is the "already locked" signal, which is mapped to null below.
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public static async Task<IDisposable> AcquireAsync(CancellationToken token)
    {
        // This polls TryAcquire once per second for up to five minutes. Cancellation is checked
        // before each attempt and also interrupts the delay.
        var deadline = DateTimeOffset.UtcNow.AddMinutes(5);
        while (DateTimeOffset.UtcNow < deadline)
        {
            token.ThrowIfCancellationRequested();
            var owned = TryAcquire();
            if (owned != null) return owned;
            await Task.Delay(TimeSpan.FromSeconds(1), token);
        }
        throw new TimeoutException("Outra manutencao local esta em andamento ou o bloqueio nao esta acessivel.");
    }
}
