using System;
using System.Threading.Tasks;

namespace SpoolerInterface;

/// <summary>
/// Crosses the domain boundary by reference. SetCompleted completes the task on a thread of the
/// domain that owns it, not on the calling thread, which may come from another domain (Mono fails
/// when a completion runs across domains); only the first call counts.
/// </summary>
public class RemoteTask : MarshalByRefObject
{
    public Task<bool> Task => completionSource.Task;

    public void SetCompleted(bool successful = true)
        => System.Threading.Tasks.Task.Run(() => completionSource.TrySetResult(successful));

    /// <summary>
    /// Returning null keeps the remote proxy alive indefinitely instead of expiring under a lease.
    /// </summary>
    public override object InitializeLifetimeService()
        => null;

    private readonly TaskCompletionSource<bool> completionSource = new();
}
