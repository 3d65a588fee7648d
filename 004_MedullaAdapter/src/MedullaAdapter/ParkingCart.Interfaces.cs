/*
 * Runs a parking cart's periodic work: alarm registration, per-cycle timing, differential
 * steering, and battery polling over a Modbus RTU serial link. DiffSteerController turns each
 * steering module's target and measured angle into a speed correction. It first asks
 * DiffSteerSettlingHysteresis whether the module is close enough to stop, then passes that answer
 * to DiffSteerInverseFeedforward and to the module's PID, and finally splits the correction with
 * opposite signs across the module's left and right wheels. ControlCycleTiming expects Begin and
 * then End once per cycle, and each Begin clears its stage fields. BatteryCommunication shares one
 * lock between its polling Operation and Dispose, and polls station 1 at most once per second.
 */
using CartActivator;
using MDCSToolBox.Medulla.Chassis.MultiWheel;
using MDCSToolBox.Medulla.IO;
using ParkingRobot.IO;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text.Json;
using System.Runtime.CompilerServices;
using MDCSToolBox.Medulla.Chassis;

namespace MedullaAdapter
{
    /// <summary>
    /// Extends the multi-wheel alarm routine with the cart's wheel-speed observation and three
    /// arm-related alarm conditions.
    /// </summary>
    public class AlarmRoutine : MultiWheelAlarmRoutine<ParkingCartDefinition>
    {
        public override void Operation(int iteration)
        {
            // The base routine runs first, so the wheel-speed observation follows the inherited
            // alarm work of the same iteration.
            base.Operation(iteration);
            cart.ObserveWheelSpeedAlarm();
        }

        public override void SetOtherAlarms()
        {
            // Each condition is a lambda over cart, so it reads the property's value when it is
            // invoked, not when it is registered; all three pass the same argument 2.
            AddAlarm("夹臂行走使能联锁故障", 2, () => cart.DriveArmInterlockFaulted);
            AddAlarm("左夹臂驱动报警", 2, () => cart.LeftArmErrorCode != 0);
            AddAlarm("右夹臂驱动报警", 2, () => cart.RightArmErrorCode != 0);
        }
    }

    /// <summary>
    /// Holds Stopwatch timestamps and millisecond durations for one control cycle, plus figures
    /// carried over from the previous cycle; other code fills the stage fields between Begin and
    /// End.
    /// </summary>
    internal sealed class ControlCycleTiming
    {
        /// <summary>
        /// Timestamp of the last End; it stays zero until End is first called, which makes the
        /// carried-over gap and total null.
        /// </summary>
        private long _endedAt;
        public long StartTicks;
        public long BeforeSnapshotTicks;
        public long RemoteReadStartTicks;
        public long CanFeedbackStartTicks;
        public long ControlStartTicks;
        public long TargetSendStartTicks;
        public double? EntryIntervalMs;
        public double? OutsideGapMs;
        public double? PreviousTotalMs;
        public double? PreviousSnapshotMs;
        public double? ReadFeedbackMs;
        public double? HardwareLockWaitMs;
        public double? RemoteReadMs;
        public double? CanFeedbackMs;
        public double? ControlMs;
        public double? FeedbackPublishMs;
        public double? TargetSendMs;
        public double? BeforeSnapshotMs;
        public double? SnapshotMs;

        internal void Begin(long timestamp)
        {
            // These are derived before StartTicks is overwritten. Example: a previous start at 0
            // ms, a previous End at 8 ms and this Begin at 10 ms give EntryIntervalMs 10,
            // OutsideGapMs 2 and PreviousTotalMs 8; on the first Begin all three are null.
            EntryIntervalMs = StartTicks == 0 ? null
                : Elapsed(StartTicks, timestamp);
            OutsideGapMs = _endedAt == 0 ? null
                : Elapsed(_endedAt, timestamp);
            PreviousTotalMs = _endedAt == 0 ? null
                : Elapsed(StartTicks, _endedAt);
            // Saves the last cycle's snapshot time before it is cleared below.
            PreviousSnapshotMs = SnapshotMs;
            StartTicks = timestamp;
            // Zeroed tick markers and nulled durations make a stage that did not run this cycle
            // read as absent, instead of keeping last cycle's value.
            BeforeSnapshotTicks = 0;
            RemoteReadStartTicks = 0;
            CanFeedbackStartTicks = 0;
            ControlStartTicks = 0;
            TargetSendStartTicks = 0;
            BeforeSnapshotMs = null;
            ReadFeedbackMs = null;
            HardwareLockWaitMs = null;
            RemoteReadMs = null;
            CanFeedbackMs = null;
            ControlMs = null;
            FeedbackPublishMs = null;
            TargetSendMs = null;
            SnapshotMs = null;
        }

        internal void End(long timestamp) => _endedAt = timestamp;

        /// <summary>
        /// Stopwatch.GetElapsedTime treats both arguments as Stopwatch timestamps, so callers must
        /// pass Stopwatch.GetTimestamp values, not DateTime or TimeSpan ticks.
        /// </summary>
        internal static double Elapsed(long start, long end) =>
            Stopwatch.GetElapsedTime(start, end).TotalMilliseconds;
    }

    /// <summary>
    /// Holds one feedforward filter and one settling tracker for each of the four modules, kept
    /// across cycles so rate history and settling counts can build up; the PID controllers
    /// themselves live on the cart.
    /// </summary>
    internal sealed class DiffSteerController
    {
        private readonly DiffSteerInverseFeedforward _leftFrontFeedforward = new(),
            _leftRearFeedforward = new(),
            _rightFrontFeedforward = new(),
            _rightRearFeedforward = new();
        private readonly DiffSteerSettlingHysteresis _leftFrontSettling = new(),
            _leftRearSettling = new(),
            _rightFrontSettling = new(),
            _rightRearSettling = new();
        /// <summary>
        /// The out arguments write each module's feedforward speed straight into the cart's
        /// diagnostic fields.
        /// </summary>
        internal void Update(ParkingCartDefinition cart, double elapsedSeconds)
        {
            // Checked before the four corrections are computed.
            cart.RequireFreshSteeringFeedback();
            var lf = CalculateSteeringCorrection(cart, cart.LeftFrontPid!,
                _leftFrontFeedforward, _leftFrontSettling,
                cart.ThLeftFront, cart.ActualThLeftFront,
                elapsedSeconds, out cart.DiffSteerRateFeedforwardLeftFront);
            var lr = CalculateSteeringCorrection(cart, cart.LeftRearPid!,
                _leftRearFeedforward, _leftRearSettling,
                cart.ThLeftRear, cart.ActualThLeftRear,
                elapsedSeconds, out cart.DiffSteerRateFeedforwardLeftRear);
            var rf = CalculateSteeringCorrection(cart, cart.RightFrontPid!,
                _rightFrontFeedforward, _rightFrontSettling,
                cart.ThRightFront, cart.ActualThRightFront,
                elapsedSeconds, out cart.DiffSteerRateFeedforwardRightFront);
            var rr = CalculateSteeringCorrection(cart, cart.RightRearPid!,
                _rightRearFeedforward, _rightRearSettling,
                cart.ThRightRear, cart.ActualThRightRear,
                elapsedSeconds, out cart.DiffSteerRateFeedforwardRightRear);
            PublishSettlingDiagnostics(cart);

            // A positive correction slows the module's left wheel and speeds up its right wheel by
            // the same amount, so the module turns without changing its mean speed. Example: base
            // speeds of 0.5 and 0.5 with lf 0.1 give 0.4 and 0.6.
            var lfl = cart.SpeedLeftFrontLeft - lf;
            var lfr = cart.SpeedLeftFrontRight + lf;
            var lrl = cart.SpeedLeftRearLeft - lr;
            var lrr = cart.SpeedLeftRearRight + lr;
            var rfl = cart.SpeedRightFrontLeft - rf;
            var rfr = cart.SpeedRightFrontRight + rf;
            var rrl = cart.SpeedRightRearLeft - rr;
            var rrr = cart.SpeedRightRearRight + rr;

            // All eight results are validated before any is stored, so the cart's speed outputs
            // are either replaced together or left as they were.
            if (!Finite(lfl) || !Finite(lfr) || !Finite(lrl) || !Finite(lrr) ||
                !Finite(rfl) || !Finite(rfr) || !Finite(rrl) || !Finite(rrr))
                throw new InvalidOperationException("最终电机速度无效。");
            // Repeated after the corrections are computed and just before the speeds are written,
            // so feedback that aged during the computation is checked again.
            cart.RequireFreshSteeringFeedback();

            cart.SpeedLFL = lfl;
            cart.SpeedLFR = lfr;
            cart.SpeedLRL = lrl;
            cart.SpeedLRR = lrr;
            cart.SpeedRFL = rfl;
            cart.SpeedRFR = rfr;
            cart.SpeedRRL = rrl;
            cart.SpeedRRR = rrr;
        }

        /// <summary>
        /// Suppression is decided first because its result both clears the feedforward filter and
        /// skips the PID; the target drives the PID, while the measured angle only feeds the
        /// settling check.
        /// </summary>
        private static float CalculateSteeringCorrection(
            ParkingCartDefinition cart,
            MDCSToolBox.Commons.Controllers.PIDController controller,
            DiffSteerInverseFeedforward feedforward,
            DiffSteerSettlingHysteresis settling,
            float target,
            float actual,
            double elapsedSeconds,
            out float feedforwardSpeed)
        {
            bool suppressOutput = settling.ShouldSuppress(
                target, actual, elapsedSeconds,
                cart.EnableDiffSteerSettlingHysteresis,
                cart.DiffSteerStopErrorDegrees,
                cart.DiffSteerRestartErrorDegrees,
                cart.DiffSteerSettlingCycles);
            feedforwardSpeed = feedforward.Calculate(
                target, elapsedSeconds,
                cart.EnableDiffSteerInverseFeedforward,
                cart.DiffSteerPlantGain,
                cart.DiffSteerInverseFeedforwardTimeConstantSeconds,
                cart.DiffSteerRateFeedforwardMaximumSpeed,
                suppressOutput);

            // While suppressed, the PID is reset and the module gets zero correction; the
            // feedforward has already returned zero in this case.
            if (suppressOutput)
            {
                controller.Reset();
                return 0f;
            }

            // Gains and limits are copied from the cart on every unsuppressed call, so changed
            // settings take effect on the next cycle.
            controller.ChangeParameters(cart.DiffSteerKp, cart.DiffSteerKi,
                cart.DiffSteerKd, cart.DiffSteerMaxI, cart.DiffSteerDeadZone,
                cart.DiffSteerThresh, cart.DiffSteerSpeedAcc);
            // The correction is the PID response plus the clamped feedforward speed.
            return controller.GetResponse(
                target, ActPrism: false, Print: false, "") + feedforwardSpeed;
        }

        /// <summary>
        /// Copies each settling tracker's state into the cart's diagnostic fields; it runs after
        /// every update and after Reset, so the cart shows the trackers' latest state.
        /// </summary>
        private void PublishSettlingDiagnostics(ParkingCartDefinition cart)
        {
            cart.DiffSteerInStopZoneLeftFront = _leftFrontSettling.IsInStopZone;
            cart.DiffSteerInStopZoneLeftRear = _leftRearSettling.IsInStopZone;
            cart.DiffSteerInStopZoneRightFront = _rightFrontSettling.IsInStopZone;
            cart.DiffSteerInStopZoneRightRear = _rightRearSettling.IsInStopZone;
            cart.DiffSteerSettlingCountLeftFront = _leftFrontSettling.SettlingCycleCount;
            cart.DiffSteerSettlingCountLeftRear = _leftRearSettling.SettlingCycleCount;
            cart.DiffSteerSettlingCountRightFront = _rightFrontSettling.SettlingCycleCount;
            cart.DiffSteerSettlingCountRightRear = _rightRearSettling.SettlingCycleCount;
            cart.DiffSteerSettledLeftFront = _leftFrontSettling.IsSettled;
            cart.DiffSteerSettledLeftRear = _leftRearSettling.IsSettled;
            cart.DiffSteerSettledRightFront = _rightFrontSettling.IsSettled;
            cart.DiffSteerSettledRightRear = _rightRearSettling.IsSettled;
        }

        /// <summary>
        /// Clears all PIDs, filters and trackers and zeroes the published feedforward speeds; the
        /// PIDs are null-checked because the cart's PID properties are nullable.
        /// </summary>
        internal void Reset(ParkingCartDefinition cart)
        {
            cart.LeftFrontPid?.Reset();
            cart.LeftRearPid?.Reset();
            cart.RightFrontPid?.Reset();
            cart.RightRearPid?.Reset();
            _leftFrontFeedforward.Reset();
            _leftRearFeedforward.Reset();
            _rightFrontFeedforward.Reset();
            _rightRearFeedforward.Reset();
            _leftFrontSettling.Reset(); _leftRearSettling.Reset();
            _rightFrontSettling.Reset(); _rightRearSettling.Reset();
            PublishSettlingDiagnostics(cart);
            cart.DiffSteerRateFeedforwardLeftFront =
                cart.DiffSteerRateFeedforwardLeftRear =
                    cart.DiffSteerRateFeedforwardRightFront =
                        cart.DiffSteerRateFeedforwardRightRear = 0f;
        }

        private static bool Finite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Converts the rate of change of a module's target angle into a wheel speed that anticipates
    /// the turn: the rate is divided by the plant gain, smoothed by a first-order low-pass filter
    /// and clamped to ±maximum.
    /// </summary>
    internal sealed class DiffSteerInverseFeedforward
    {
        /// <summary>
        /// An interval longer than this restarts the filter, instead of treating the whole angle
        /// change as one fast step.
        /// </summary>
        private const double MaximumIntervalSeconds = 0.2;
        private bool _initialized;
        private double _previousTargetDegrees;
        private double _filteredSpeedMetersPerSecond;

        internal float Calculate(
            float targetAngleDegrees,
            double elapsedSeconds,
            bool enabled,
            float plantGain,
            float timeConstantSeconds,
            float maximumSpeedMetersPerSecond,
            bool suppressOutput = false)
        {
            // Disabling clears the history, so re-enabling starts from a fresh baseline instead of
            // differencing against an old target.
            if (!enabled)
            {
                Reset();
                return 0f;
            }

            // Parameters are validated before the initialization branch, so even the first call or
            // a suppressed call rejects bad settings.
            if (!Finite(targetAngleDegrees))
                return Reject("目标机械舵角必须是有限数值。");
            if (!Positive(plantGain))
                return Reject("DiffSteerPlantGain必须为有限正数。");
            if (!Positive(timeConstantSeconds))
                return Reject("DiffSteerInverseFeedforwardTimeConstantSeconds必须为有限正数。");
            if (!Positive(maximumSpeedMetersPerSecond))
                return Reject("DiffSteerRateFeedforwardMaximumSpeed必须为有限正数。");

            // On the first call, under suppression, or for an interval outside (0, 0.2] s, the
            // target is only recorded as the new baseline and the output is zero.
            if (suppressOutput || !_initialized || !Positive(elapsedSeconds) ||
                elapsedSeconds > MaximumIntervalSeconds)
            {
                _previousTargetDegrees = targetAngleDegrees;
                _filteredSpeedMetersPerSecond = 0d;
                _initialized = true;
                return 0f;
            }

            // Example: a target moving from 10 to 11 degrees over 0.02 s is 50 deg/s. With plant
            // gain 100 the raw speed is 0.5 m/s. With a 0.1 s time constant, alpha is 1 - e^-0.2 ≈
            // 0.181, so from a filtered value of 0 the output is about 0.091 m/s, inside a 0.3 m/s
            // limit.
            double rawRate = (targetAngleDegrees - _previousTargetDegrees) / elapsedSeconds;
            _previousTargetDegrees = targetAngleDegrees;
            double rawSpeed = rawRate / plantGain;
            double alpha = 1d - Math.Exp(-elapsedSeconds / timeConstantSeconds);
            double filtered = _filteredSpeedMetersPerSecond +
                alpha * (rawSpeed - _filteredSpeedMetersPerSecond);
            // A non-finite filter value is rejected before it is stored, so it cannot carry into
            // later cycles.
            if (!Finite(filtered))
                return Reject("逆前馈计算结果不是有限数值。");
            _filteredSpeedMetersPerSecond = filtered;
            // Only the returned value is clamped; the stored filter state keeps the unclamped
            // speed.
            return (float)Math.Max(-maximumSpeedMetersPerSecond,
                Math.Min(maximumSpeedMetersPerSecond, filtered));
        }

        internal void Reset()
        {
            _initialized = false;
            _previousTargetDegrees = 0d;
            _filteredSpeedMetersPerSecond = 0d;
        }

        private float Reject(string reason)
        {
            // 参数错误绝不伪装成合法的零前馈响应。
            Reset();
            throw new ArgumentException(reason);
        }

        private static bool Finite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);
        private static bool Positive(double value) => Finite(value) && value > 0d;
    }

    /// <summary>
    /// Decides when a module's angle error is small enough to stop correcting, and uses a wider
    /// band for restarting so the output does not toggle around one threshold.
    /// </summary>
    internal sealed class DiffSteerSettlingHysteresis
    {
        internal bool IsInStopZone { get; private set; }
        internal int SettlingCycleCount { get; private set; }
        internal bool IsSettled { get; private set; }

        internal bool ShouldSuppress(
            float targetDegrees,
            float actualDegrees,
            double elapsedSeconds,
            bool enabled,
            float stopErrorDegrees,
            float restartErrorDegrees,
            int settlingCycles)
        {
            // Invalid angles throw even when the feature is disabled, because this check comes
            // first.
            if (!Finite(targetDegrees) || !Finite(actualDegrees))
            {
                Reset();
                throw new ArgumentException("到位迟滞的目标或实际舵角无效。");
            }

            if (!enabled)
            {
                Reset();
                return false;
            }

            // Requires 0 <= stop < restart and at least one confirmation cycle.
            if (!Finite(stopErrorDegrees) || stopErrorDegrees < 0f ||
                !Finite(restartErrorDegrees) ||
                restartErrorDegrees <= stopErrorDegrees || settlingCycles <= 0)
            {
                Reset();
                throw new ArgumentException(
                    "到位迟滞参数无效：停止误差须>=0，重启误差须大于停止误差，确认周期数须>0。");
            }

            double error = Math.Abs(targetDegrees - actualDegrees);
            // Example with stop 0.5, restart 1.5 and 3 cycles: errors of 0.4 on three valid cycles
            // make IsSettled true. An error of 1.2 then still returns true, although IsInStopZone
            // is false. An error of 1.6 clears IsSettled, resets the count and returns false, so
            // correction resumes.
            IsInStopZone = error <= stopErrorDegrees;
            if (IsSettled)
            {
                if (error <= restartErrorDegrees) return true;
                IsSettled = false;
                SettlingCycleCount = 0;
            }

            // Output is suppressed as soon as the error is inside the stop zone; the cycle count
            // only decides when the wider restart band applies.
            if (!IsInStopZone)
            {
                SettlingCycleCount = 0;
                return false;
            }

            // Only intervals in (0, 0.2] s count toward settling; any other interval restarts the
            // count but still suppresses this cycle.
            if (Finite(elapsedSeconds) && elapsedSeconds > 0d &&
                elapsedSeconds <= 0.2d)
            {
                // The count is capped at settlingCycles.
                if (SettlingCycleCount < settlingCycles) SettlingCycleCount++;
                IsSettled = SettlingCycleCount >= settlingCycles;
            }
            else
            {
                SettlingCycleCount = 0;
            }
            return true;
        }

        internal void Reset()
        {
            IsInStopZone = IsSettled = false;
            SettlingCycleCount = 0;
        }

        private static bool Finite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Polls the battery over a serial Modbus link from the cart's logic cycle and publishes
    /// Voltage, Soc, SOH and ElectricCurrent on the cart, or a status text when polling is off or
    /// fails.
    /// </summary>
    public sealed class BatteryCommunication : LadderLogic<ParkingCartDefinition>, IDisposable
    {
        /// <summary>
        /// Guards serial and the flags, so Operation and Dispose never touch the port at the same
        /// time.
        /// </summary>
        private readonly object sync = new();
        private SerialCommunication? serial;
        private long lastPollTimestamp;
        private bool disposed, attached;

        public override void Operation(int iteration)
        {
            lock (sync)
            {
                if (disposed) return;
                // The hardware object is given this instance once, on the first Operation.
                if (!attached)
                {
                    cart.Hardware.AttachBattery(this);
                    attached = true;
                }
                // A shutdown request disposes the poller from inside the lock; C# locks are
                // re-entrant for the same thread, so Dispose does not block here.
                if (cart.Hardware.HardwareShutdownRequested)
                {
                    Dispose();
                    return;
                }
                try
                {
                    // Simulation mode or an empty port name closes any open port and clears the
                    // cadence, so polling starts immediately once a port is configured.
                    if (cart.GhostMode || string.IsNullOrWhiteSpace(cart.BatteryPortName))
                    {
                        Disconnect();
                        lastPollTimestamp = 0;
                        cart.BatteryCommunicationStatus = cart.GhostMode
                            ? "仿真模式，未连接电池"
                            : "未配置电池串口";
                        return;
                    }

                    // Polls at most once per second; the timestamp is taken before the read, so a
                    // failed attempt also waits a full second before retrying.
                    if (lastPollTimestamp != 0 &&
                        Stopwatch.GetElapsedTime(lastPollTimestamp).TotalSeconds < 1)
                        return;
                    lastPollTimestamp = Stopwatch.GetTimestamp();

                    // Throws for a non-positive timeout; ArgumentOutOfRangeException is an
                    // ArgumentException, so the catch below turns it into a status message.
                    ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
                        cart.BatteryCommunicationTimeoutMilliseconds);

                    EnsureConnected();
                    var sample = ReadBattery();
                    // The four values are written only after the whole frame has passed its
                    // checks.
                    cart.Voltage = sample.Voltage;
                    cart.Soc = sample.Soc;
                    cart.SOH = sample.SOH;
                    cart.ElectricCurrent = sample.ElectricCurrent;
                    cart.BatteryLastFeedbackTimestamp =
                        Stopwatch.GetTimestamp();
                    cart.BatteryReadSucceeded = true;
                    cart.BatteryCommunicationStatus = "正常";
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException
                    or TimeoutException or UnauthorizedAccessException
                    or ArgumentException or InvalidOperationException)
                {
                    // This diagnostic poll is not an actuator command. A read or
                    // assembly failure invalidates the current battery reading,
                    // closes the queried port, and retries after the next cadence.
                    var message = ex is TimeoutException ? "电池通信超时" : "电池通信失败：" + ex.Message;
                    // Disconnect also clears BatteryReadSucceeded, while the last Voltage and
                    // other values stay on the cart; a close failure is added to the status text
                    // instead of being thrown. Exception types outside the filter propagate to the
                    // caller.
                    try
                    {
                        Disconnect();
                    }
                    catch (IOException closeException)
                    {
                        message += "；串口关闭失败：" + closeException.Message;
                    }
                    cart.BatteryCommunicationStatus = message;
                }
            }
        }

        /// <summary>
        /// Idempotent. disposed is set before the port is closed, so a close that throws still
        /// leaves the instance disposed, and the IOException is rethrown after its status is
        /// recorded.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                try
                {
                    Disconnect();
                }
                catch (IOException ex)
                {
                    if (cart is not null)
                        cart.BatteryCommunicationStatus = "电池串口关闭失败：" + ex.Message;
                    throw;
                }
                if (cart is not null) cart.BatteryCommunicationStatus = "已停止";
            }
        }

        private void EnsureConnected()
        {
            // Keep an existing idle link for the next cadence instead of reopening
            // the same RS-485 participant on every poll.
            if (serial?.IsOpen == true) return;
            // Drops a port object that exists but is no longer open, then creates a new one with 8
            // data bits.
            Disconnect();
            serial = new SerialCommunication(cart.BatteryPortName, cart.BatteryBaudRate,
                cart.BatteryParity, 8, cart.BatteryStopBits);
            serial.Open();
        }

        private BatterySample ReadBattery()
        {
            // Discards bytes left from an earlier exchange, such as a reply that arrived after a
            // timeout, so they are not read as this reply's header.
            serial!.DiscardInBuffer();
            // One deadline covers the send and every receive, and each call gets only the time
            // still left.
            long started = Stopwatch.GetTimestamp();
            int timeoutMilliseconds = cart.BatteryCommunicationTimeoutMilliseconds;
            var request = CreateReadRequest();
            serial.Send(request, 0, request.Length,
                RemainingMilliseconds(started, timeoutMilliseconds));

            // A Modbus ADU has a fixed length for each function, so varied EMI
            // cannot split a reading into a short accepted frame.
            var header = new byte[3];
            ReceiveExactly(header, 0, header.Length, started, timeoutMilliseconds);
            // Accepts station 1 with function 3, or its exception reply 0x83, which is the
            // function code with the high bit set.
            if (header[0] != 1 || (header[1] != 3 && header[1] != 0x83))
                throw new InvalidDataException("电池应答站号或功能码不正确。");
            if (header[1] == 3 && header[2] != 8)
                throw new InvalidDataException("电池应答应包含4个寄存器。");

            // A normal reply is 13 bytes: 3 header, 8 data and 2 CRC. An exception reply is 5
            // bytes: 3 header, with the exception code in the third, plus 2 CRC.
            var response = new byte[header[1] == 0x83 ? 5 : 13];
            Buffer.BlockCopy(header, 0, response, 0, header.Length);
            ReceiveExactly(response, 3, response.Length - 3,
                started, timeoutMilliseconds);
            return ParseResponse(response);
        }

        /// <summary>
        /// Loops because a serial read may return fewer bytes than requested; a read of zero or
        /// fewer bytes is treated as failure.
        /// </summary>
        private void ReceiveExactly(
            byte[] buffer,
            int offset,
            int count,
            long started,
            int timeoutMilliseconds)
        {
            while (count > 0)
            {
                int read = serial!.Receive(buffer, offset, count,
                    RemainingMilliseconds(started, timeoutMilliseconds));
                if (read <= 0) throw new IOException("电池串口未返回数据。");
                offset += read;
                count -= read;
            }
            // Throws if the deadline passed while the last bytes arrived, so a late frame counts
            // as a timeout.
            RemainingMilliseconds(started, timeoutMilliseconds);
        }

        /// <summary>
        /// Rounds up so a positive remainder never becomes 0: with a 200 ms timeout and 150.4 ms
        /// elapsed, it returns 50.
        /// </summary>
        private static int RemainingMilliseconds(long started, int timeoutMilliseconds)
        {
            double remaining = timeoutMilliseconds -
                Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            if (remaining <= 0) throw new TimeoutException();
            return (int)Math.Ceiling(remaining);
        }

        /// <summary>
        /// Clears the field before disposing the old port, so a Dispose that throws still leaves no
        /// port stored; it also marks the reading as not succeeded.
        /// </summary>
        private void Disconnect()
        {
            if (cart is not null) cart.BatteryReadSucceeded = false;
            var oldPort = serial;
            serial = null;
            oldPort?.Dispose();
        }

        internal static byte[] CreateReadRequest()
        {
            // 站号1，读保持寄存器起始地址3，共4项。
            var request = new byte[] { 1, 3, 0x00, 0x03, 0x00, 0x04, 0, 0 };
            // The Modbus RTU CRC goes in the last two bytes, low byte first.
            BinaryPrimitives.WriteUInt16LittleEndian(request.AsSpan(6, 2), CalculateCrc(request.AsSpan(0, 6)));
            return request;
        }

        internal static BatterySample ParseResponse(byte[] response)
        {
            // Repeats the length checks, so the method can also parse frames that were not read
            // through ReadBattery.
            if (response is null || response.Length != 13 && response.Length != 5)
                throw new InvalidDataException("电池应答长度不正确。");
            var frame = response.AsSpan();
            // The CRC is checked over every byte except the last two before any field is trusted.
            if (CalculateCrc(frame[..^2]) != BinaryPrimitives.ReadUInt16LittleEndian(frame[^2..]))
                throw new InvalidDataException("电池应答CRC校验失败。");
            if (frame[0] != 1) throw new InvalidDataException("电池应答站号不正确。");
            // A valid exception reply is raised as an IOException carrying the exception code,
            // which the poll's catch turns into a status message.
            if (frame[1] == 0x83 && frame.Length == 5)
                throw new IOException($"电池Modbus异常，应答码0x{frame[2]:X2}。");
            if (frame[1] != 3 || frame.Length != 13 || frame[2] != 8)
                throw new InvalidDataException("电池应答功能码或寄存器数量不正确。");

            // Registers are big-endian. Example: data bytes 01 F4 give 500, so Voltage is 50.0.
            // Current bytes FF 9C give -100, which is negated and scaled to an ElectricCurrent of
            // 10.0. Soc and SOH are taken unscaled.
            return new BatterySample(
                BinaryPrimitives.ReadInt16BigEndian(frame[3..5]) * 0.1f,
                BinaryPrimitives.ReadUInt16BigEndian(frame[5..7]),
                BinaryPrimitives.ReadUInt16BigEndian(frame[7..9]),
                -BinaryPrimitives.ReadInt16BigEndian(frame[9..11]) * 0.1f);
        }

        /// <summary>
        /// Modbus CRC-16: start at 0xFFFF, XOR each byte in, then shift right eight times, XORing
        /// 0xA001 whenever the bit shifted out is 1.
        /// </summary>
        private static ushort CalculateCrc(ReadOnlySpan<byte> bytes)
        {
            ushort crc = 0xFFFF;
            foreach (var item in bytes)
            {
                crc ^= item;
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0
                        ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// Immutable holder for one parsed reading.
        /// </summary>
        internal readonly struct BatterySample(
            float voltage, float soc, float soh, float electricCurrent)
        {
            public float Voltage { get; } = voltage;
            public float Soc { get; } = soc;
            public float SOH { get; } = soh;
            public float ElectricCurrent { get; } = electricCurrent;
        }
    }
}
