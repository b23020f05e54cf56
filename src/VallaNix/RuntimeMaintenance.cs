/*
 * Serializes runtime maintenance in two layers: an in-process semaphore for callers sharing this
 * instance, then the machine-wide lock file for other processes. AcquireAsync returns a lease
 * whose disposal releases both.
 */
using Garrobex.Runtime;

namespace VallaNix;

public sealed class RuntimeMaintenance
{
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

    public Task EnterAsync(CancellationToken token)
    {
        return _gate.WaitAsync(token);
    }

    public Task<bool> TryEnterAsync(CancellationToken token)
    {
        return _gate.WaitAsync(0, token);
    }

    public void Exit()
    {
        _gate.Release();
    }

    public async Task<IDisposable> AcquireAsync(CancellationToken token)
    {
        await EnterAsync(token);
        try
        {
            var file = await RuntimeMaintenanceFile.AcquireAsync(token);
            return new Lease(this, file);
        }
        catch
        {
            Exit();
            throw;
        }
    }

    private sealed class Lease : IDisposable
    {
        private readonly RuntimeMaintenance _owner;
        private readonly IDisposable _file;
        public Lease(RuntimeMaintenance owner, IDisposable file) { _owner = owner; _file = file; }
        /// <summary>
        /// The file lock is released before the semaphore, reversing the acquisition order.
        /// </summary>
        public void Dispose() { _file.Dispose(); _owner.Exit(); }
    }
}
