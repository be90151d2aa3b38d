/*
 * Stops a worker with a time limit. If the worker finishes within the grace period, release runs,
 * the call waits for it and returns true; otherwise release is left to run when the worker ends
 * and false returns at once.
 */
namespace QuaveRel.Core;

public static class WorkerLifetime
{
    public static async Task<bool> StopAsync(Task worker, Action release, TimeSpan grace)
    {
        if (await Task.WhenAny(worker, Task.Delay(grace)).ConfigureAwait(false) != worker)
        {
            ReleaseAfter(worker, release);
            return false;
        }
        await ReleaseAfter(worker, release).ConfigureAwait(false);
        return true;
    }

    private static async Task ReleaseAfter(Task worker, Action release)
    {
        // Worker faults are swallowed here.
        try { await worker.ConfigureAwait(false); }
        catch (Exception) { }
        finally { release(); }
    }
}
