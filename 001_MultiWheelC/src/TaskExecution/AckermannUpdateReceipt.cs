/*
 * Lets one requester wait on the outcome of a controller update identified by a positive request
 * ID. Observe ignores other IDs, non-terminal reports and anything after completion. A terminal
 * report resolves the task to false when not applied; otherwise it runs commit and resolves to
 * true, or carries commit's exception if it throws.
 */
using System;
using System.Threading.Tasks;

namespace MultiWheelC.TaskExecution;

/// <summary>
/// Single-owner, one-shot observation of a bounded controller coordination operation.
/// </summary>
internal sealed class AckermannUpdateReceipt
{
    private readonly long requestId;
    private readonly Action commit;

    /// <summary>
    /// Continuations run asynchronously, so awaiters do not run on the thread that calls Observe or
    /// Reject.
    /// </summary>
    private readonly TaskCompletionSource<bool> completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    internal AckermannUpdateReceipt(long requestId, Action commit)
    {
        if (requestId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requestId));
        }

        this.requestId = requestId;
        this.commit = commit ?? throw new ArgumentNullException(nameof(commit));
    }

    internal Task<bool> Completion => completion.Task;

    /// <summary>
    /// Applies exactly one terminal observation and resolves the receipt from that same observation.
    /// </summary>
    internal void Observe(long observedId, bool applied, bool terminal)
    {
        if (completion.Task.IsCompleted || observedId != requestId || !terminal)
        {
            return;
        }

        if (!applied)
        {
            Reject();
            return;
        }

        try
        {
            commit();
            completion.TrySetResult(true);
        }
        catch (Exception ex)
        {
            completion.TrySetException(ex);
        }
    }

    internal void Reject() => completion.TrySetResult(false);
}
