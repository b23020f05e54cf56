/*
 * Tests the maintenance lock. A lock file taken by path stays exclusive until it is disposed. A
 * lease from RuntimeMaintenance holds both an in-process gate and the default lock file, and a
 * cancelled acquire leaves the gate free.
 */
using Garrobex.Runtime;

namespace VallaNix.Tests;

// Every test that takes the default lock file stands in this class, so that xunit runs them one at a time.
public class RuntimeMaintenanceTests
{
    [Fact]
    public void TryAcquireIsExclusiveUntilDisposed()
    {
        // A fresh per-test path keeps this test away from the default lock file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "test.lock");
        using (var first = RuntimeMaintenanceFile.TryAcquire(path))
        {
            Assert.NotNull(first);
            Assert.Null(RuntimeMaintenanceFile.TryAcquire(path));
        }
        using var again = RuntimeMaintenanceFile.TryAcquire(path);
        Assert.NotNull(again);
    }

    [Fact]
    public async Task LeaseHoldsGateAndFileUntilDisposed()
    {
        var maintenance = new RuntimeMaintenance();
        using (await maintenance.AcquireAsync(CancellationToken.None))
        {
            Assert.False(await maintenance.TryEnterAsync(CancellationToken.None));
            // Besides the gate, the lease holds the default lock file, so opening that file again
            // in the same process fails.
            Assert.Null(RuntimeMaintenanceFile.TryAcquire());
        }
        using (var file = RuntimeMaintenanceFile.TryAcquire()) Assert.NotNull(file);
        Assert.True(await maintenance.TryEnterAsync(CancellationToken.None));
    }

    [Fact]
    public async Task CancelledAcquireLeavesGateFree()
    {
        var maintenance = new RuntimeMaintenance();
        using (var other = RuntimeMaintenanceFile.TryAcquire())
        {
            Assert.NotNull(other);
            using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
            // While another handle holds the default file, AcquireAsync keeps waiting until the
            // 300 ms token cancels it.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => maintenance.AcquireAsync(cancel.Token));
        }
        // Returning true shows that cancellation released whatever gate the waiting acquire had
        // taken.
        Assert.True(await maintenance.TryEnterAsync(CancellationToken.None));
    }
}
