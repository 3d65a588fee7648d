/*
 * Wraps a BlueDiagnosticLogger for one cart. The cart's state becomes snapshot rows, while alarms,
 * the red light, faults, CAN frames and motion inhibits become events and packets in that writer.
 * Start, Stop, Toggle and ObserveMotionReady take one lock; the record and observe methods call
 * the writer directly without taking it. After a state change, an alarm or a snapshot, Publish
 * copies the writer's status back onto the cart's diagnostic fields. Only the first Start opens
 * the writer; later calls only turn it back on.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;

namespace MedullaAdapter
{
    /// <summary>
    /// 本车轮速诊断记录：按车取快照、报警、红灯、故障及CAN帧，交给BlueDiagnosticLogger分段限额写盘。
    /// The MCU-era WheelSpeedDiagnosticLogger.cs (Start(dir, carNum)) is the older form of this class.
    /// </summary>
    internal sealed class WheelSpeedDiagnosticLogger
    {
        private readonly BlueDiagnosticLogger _writer;
        private readonly object _sync = new();
        /// <summary>
        /// Once set, this stays true even after Stop with drain has shut the writer down, so a
        /// later Start only toggles the writer.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Null until the first ObserveMotionReady call. Null counts like true, so a first call
        /// with false reports a loss.
        /// </summary>
        private bool? _motionReady;

        internal WheelSpeedDiagnosticLogger(long segmentBytes, long quotaBytes)
        {
            _writer = new BlueDiagnosticLogger(segmentBytes, quotaBytes);
        }

        /// <summary>Detailed rows (CAN frames, motion inhibits) are taken while recording is on.</summary>
        internal bool Detailed => _writer.Enabled;

        /// <summary>
        /// Starts the writer in WheelSpeedDiagnosticDirectory under the program folder. A later Start re-enables a
        /// writer that was toggled off; fromOperator only marks who asked in the event log.
        /// </summary>
        internal void Start(ParkingCartDefinition cart, bool fromOperator)
        {
            lock (_sync)
            {
                if (!_started)
                {
                    _started = true;
                    // Path.Combine returns the second path when it is rooted, so an absolute
                    // directory is used as it stands.
                    _writer.Start(Path.Combine(AppContext.BaseDirectory, cart.WheelSpeedDiagnosticDirectory), cart.CarNum);
                }
                else if (!_writer.Enabled) _writer.Toggle();
                _writer.RecordEvent("Start", fromOperator ? "Operator" : "Startup", Stopwatch.GetTimestamp());
                Publish(cart);
            }
        }

        /// <summary>Stops recording; drain also ends the writer after it has saved what was collected.</summary>
        internal void Stop(ParkingCartDefinition cart, bool drain)
        {
            lock (_sync)
            {
                // Toggling only while enabled keeps Stop on a stopped writer from turning
                // recording back on.
                if (_writer.Enabled) _writer.Toggle();
                if (drain) _writer.Shutdown();
                Publish(cart);
            }
        }

        internal void Toggle(ParkingCartDefinition cart)
        {
            lock (_sync)
            {
                // Turning recording on goes through Start, which logs it as operator-requested and
                // opens the writer if needed. C# lock is re-entrant for the same thread, so the
                // nested Start does not deadlock.
                if (!_started || !_writer.Enabled) { Start(cart, true); return; }
                _writer.Toggle();
                Publish(cart);
            }
        }

        internal void ObserveAlarm(ParkingCartDefinition cart)
        {
            _writer.ObserveAlarm(cart.AlarmLevel, cart.EmergencyPressed, false, cart.AlarmInfo, cart.CarStatu, Stopwatch.GetTimestamp());
            Publish(cart);
        }

        /// <summary>Light mode 2 is the red light.</summary>
        internal void ObserveLight(ParkingCartDefinition cart) =>
            _writer.ObserveRedLight(cart.LightMode == 2, cart.LightControlStatus, Stopwatch.GetTimestamp());

        internal void RecordSnapshot(ParkingCartDefinition cart, int iteration, string source, string preparation,
            bool fleetRearmRequired, bool fleetSaOffObserved, ControlCycleTiming? timing)
        {
            long ticks = Stopwatch.GetTimestamp();
            // When the writer declines this tick, nothing is recorded and the cart status is not
            // republished.
            if (!_writer.TryBeginSnapshot(ticks)) return;
            // The row is positional, so each entry's place fixes its column and the nulls hold
            // places left empty. The packet age is measured at the same tick as the row.
            _writer.RecordSnapshot(ticks, new object[]
            {
                iteration, source, preparation, cart.ClumsyControl, cart.FleetFormationActive, cart.AlarmLevel, cart.LightMode,
                cart.EmergencyPressed, cart.WaitStart, cart.PreparaStart, cart.DisableFromM, cart.DisableFromC, cart.SendThresSpeed,
                cart.SpeedLeftFrontLeft, cart.SpeedLeftFrontRight, cart.SpeedLeftRearLeft, cart.SpeedLeftRearRight,
                cart.SpeedRightFrontLeft, cart.SpeedRightFrontRight, cart.SpeedRightRearLeft, cart.SpeedRightRearRight,
                cart.SpeedLFL, cart.SpeedLFR, cart.SpeedLRL, cart.SpeedLRR, cart.SpeedRFL, cart.SpeedRFR, cart.SpeedRRL, cart.SpeedRRR,
                cart.ActualSpeedLeftFrontLeft, cart.ActualSpeedLeftFrontRight, cart.ActualSpeedLeftRearLeft, cart.ActualSpeedLeftRearRight,
                cart.ActualSpeedRightFrontLeft, cart.ActualSpeedRightFrontRight, cart.ActualSpeedRightRearLeft, cart.ActualSpeedRightRearRight,
                cart.ThLeftFront, cart.ThLeftRear, cart.ThRightFront, cart.ThRightRear,
                cart.ActualThLeftFront, cart.ActualThLeftRear, cart.ActualThRightFront, cart.ActualThRightRear,
                cart.ActualBodyVx, cart.ActualBodyVy, cart.ActualBodyOmega, cart.ActualBodyVelocityValid, cart.ClampMotionAllowedFromC,
                null, cart.WheelArmInterlockStage, null, cart.SpeedLArm, cart.SpeedRArm, null, null,
                cart.LeftArmActualPos, cart.RightArmActualPos, cart.LeftArmActualRpm, cart.RightArmActualRpm,
                null, null, null, null, null, null, _writer.PacketAgeMilliseconds(ticks),
                cart.LeftArmStateCode, cart.RightArmStateCode, cart.LeftArmErrorCode, cart.RightArmErrorCode,
            });
            // Only a measured control time above 50 ms adds a SlowCycle event; a null timing or
            // ControlMs adds none. The event shares the snapshot's timestamp.
            if (timing?.ControlMs is double controlMs && controlMs > 50)
                _writer.RecordEvent("SlowCycle", $"ControlMs={controlMs:0.0}; Source={source}; FleetRearm={fleetRearmRequired}; FleetSaOff={fleetSaOffObserved}", ticks);
            Publish(cart);
        }

        internal void RecordFault(ParkingCartDefinition cart, string source, string reason) =>
            _writer.RecordEvent("Fault:" + source, reason, Stopwatch.GetTimestamp(), fault: true);

        /// <summary>One CAN frame as a packet: channel, id (LE), flags (1 tx, 2 discarded, 4 remote), dlc, data.</summary>
        internal void RecordCanFrame(ParkingCartDefinition cart, int channel, uint id, byte[] data, bool transmit,
            bool discarded, long feedbackTimestamp, int? nativeResult, string? sendError, bool remoteFrame, int? dlc)
        {
            data ??= Array.Empty<byte>();
            // Seven header bytes come before the data; for example, an 8-byte frame gives a
            // 15-byte payload. Channel and dlc are cast to byte, so they keep only their low 8
            // bits.
            var payload = new byte[7 + data.Length];
            payload[0] = (byte)channel;
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(1), id);
            payload[5] = (byte)((transmit ? 1 : 0) | (discarded ? 2 : 0) | (remoteFrame ? 4 : 0));
            // Without a dlc the data length is used; a given dlc is stored even when it differs
            // from the bytes copied.
            payload[6] = (byte)(dlc ?? data.Length);
            data.CopyTo(payload, 7);
            // An explicit send error takes precedence. Otherwise a native result other than 1 is
            // recorded as Native=<value>, and a result of 1 or no result records no error.
            string? error = sendError ?? (nativeResult is int result && result != 1 ? $"Native={result}" : null);
            // A timestamp of zero or less is replaced by the current Stopwatch tick.
            _writer.RecordPacket(feedbackTimestamp > 0 ? feedbackTimestamp : Stopwatch.GetTimestamp(), payload, error);
        }

        /// <summary>True when motion readiness has just been lost, so the inhibit reason is logged once per loss.</summary>
        internal bool ObserveMotionReady(bool ready)
        {
            lock (_sync)
            {
                // For example, the inputs true, false, false, true, false report a loss only on
                // the second and fifth calls.
                bool lost = _motionReady != false && !ready;
                _motionReady = ready;
                return lost;
            }
        }

        internal void RecordMotionInhibit(string reason) =>
            _writer.RecordEvent("MotionInhibit", reason, Stopwatch.GetTimestamp());

        private void Publish(ParkingCartDefinition cart)
        {
            // All four status values are read in one call and written onto the cart.
            var (enabled, status, path, dropped) = _writer.ReadStatus();
            cart.WheelSpeedDiagnosticEnabled = enabled;
            cart.WheelSpeedDiagnosticStatus = status;
            cart.WheelSpeedDiagnosticPath = path;
            cart.WheelSpeedDiagnosticDroppedRecords = dropped;
        }
    }
}
