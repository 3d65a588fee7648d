/*
 * Lets a caller block until the frame returned by a reader differs, by reference, from the last
 * observed one, or until a 20 ms timeout. Observe must be called first to set the lock object, the
 * reader and the seen frame.
 */
using System;
using System.Threading;

namespace MultiWheelC
{
    /// <summary>
    /// Waiter bridge between capture notification and tire processing.
    /// Waiter 在采集通知和 tire 处理之间的桥接器。
    /// </summary>
    internal sealed class TireCameraFrameWaiter
    {
        private object? _notification;
        private Func<object?>? _readFrame;
        private object? _observedFrame;

        internal const int MaintenanceIntervalMs = 20;

        internal void Observe(object notification, Func<object?> readFrame, object? observedFrame)
        {
            _notification = notification;
            _readFrame = readFrame;
            _observedFrame = observedFrame;
        }

        internal bool WaitForNextFrame()
        {
            // Before Observe, a private object is used, so the wait simply times out.
            object notification = _notification ?? _idleNotification;
            lock (notification)
            {
                if (_readFrame != null && !ReferenceEquals(_readFrame(), _observedFrame))
                    return true;

                // This releases the lock while waiting; a producer pulsing the same object ends
                // the wait early.
                Monitor.Wait(notification, MaintenanceIntervalMs);
                // Without a reader, this reports true.
                return _readFrame == null || !ReferenceEquals(_readFrame(), _observedFrame);
            }
        }

        private readonly object _idleNotification = new object();
    }
}
