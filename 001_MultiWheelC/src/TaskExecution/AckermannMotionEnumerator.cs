/*
 * Wraps a movement body so that its outcome is reported once through the finished callback. Run
 * advances the body one cycle per MoveNext: cancellation is checked on both sides of the
 * beforeCycle hook, and the body's enumerator is created lazily on the first cycle. A false or
 * missing value ends the movement normally, after which Run yields one final false.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MultiWheelC.TaskExecution;

/// <summary>
/// Owns an unfinished movement body and disposes it exactly once.
/// </summary>
internal sealed class AckermannMotionEnumerator(
    IEnumerable<bool> motion,
    CancellationToken cancellation,
    Action<Exception?> finished,
    Action beforeCycle)
{
    private readonly IEnumerable<bool> motion = motion ?? throw new ArgumentNullException(nameof(motion));
    private readonly CancellationToken cancellation = cancellation;
    private readonly Action<Exception?> finished = finished ?? throw new ArgumentNullException(nameof(finished));
    private readonly Action beforeCycle = beforeCycle ?? throw new ArgumentNullException(nameof(beforeCycle));

    internal IEnumerable<bool> Run()
    {
        IEnumerator<bool>? iterator = null;
        Exception? failure = null;
        bool exhausted = false;
        try
        {
            while (true)
            {
                bool continuing;
                try
                {
                    cancellation.ThrowIfCancellationRequested();
                    beforeCycle();
                    cancellation.ThrowIfCancellationRequested();
                    iterator ??= motion.GetEnumerator();
                    // A body that yields false ends the movement the same way as one that runs out
                    // of items.
                    continuing = iterator.MoveNext() && iterator.Current;
                }
                catch (Exception ex)
                {
                    failure = ex;
                    throw;
                }

                if (!continuing)
                {
                    exhausted = true;
                    break;
                }

                yield return true;
            }
        }
        finally
        {
            // Reaching here without exhaustion or a caught exception means the consumer disposed
            // Run early, which is recorded as cancellation.
            if (!exhausted && failure == null)
            {
                failure = new OperationCanceledException("The host disposed an unfinished movement.");
            }

            try
            {
                iterator?.Dispose();
            }
            catch (Exception ex)
            {
                // finished still runs after a Dispose failure, and any earlier failure is kept in
                // preference to it.
                failure ??= ex;
                throw;
            }
            finally
            {
                finished(failure);
            }
        }

        yield return false;
    }
}
