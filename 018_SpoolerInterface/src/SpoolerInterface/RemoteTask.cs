using System;
using System.Threading.Tasks;

namespace SpoolerInterface;

/// <summary>
/// Crosses the domain boundary by reference; SetCompleted may be called only once, a second call
/// throws.
/// </summary>
public class RemoteTask : MarshalByRefObject
{
    public Task<bool> Task => completionSource.Task;

    public void SetCompleted(bool successful = true)
        => completionSource.SetResult(successful);

    /// <summary>
    /// Returning null keeps the remote proxy alive indefinitely instead of expiring under a lease.
    /// </summary>
    public override object InitializeLifetimeService()
        => null;

    /// <summary>
    /// Continuations run apart from the completing call, which may come from a domain that the
    /// continuation unloads.
    /// </summary>
    private readonly TaskCompletionSource<bool> completionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
}
