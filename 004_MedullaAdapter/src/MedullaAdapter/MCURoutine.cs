/*
 * Drives a cart's motor nodes and digital I/O through an MCU serial bridge, one step per
 * ladder-logic cycle. Operation reads the input byte, writes the light and status outputs, and
 * averages wheel feedback. It then runs one step of a startup sequence (power-up, error resets,
 * three enable codes) or, once started, sends clamped speed commands as 8-byte CAN frames to node
 * IDs 0x201–0x20A. Feedback arrives through a CAN callback whose dispatch table writes speeds,
 * positions, error codes, steering angles and node codes into the shared cart object, and the next
 * Operation call reads them back. A battery on serial port 3 is polled on every iteration
 * divisible by 20 with a Modbus read request, and a reply that passes its CRC check updates
 * voltage, charge and current.
 */
using MCUSerialBridgeCLR;
using MDCSToolBox.Medulla.Chassis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;
using CartActivator;
using FundamentalLib;

namespace MedullaAdapter
{
    /// <summary>
    /// Operation is the only public member; everything else is reached from it or from the CAN
    /// dispatch lambdas, and all shared state lives in cart plus the private fields below.
    /// </summary>
    public class MCURoutine : LadderLogic<DiverCartDefinition>
    {
        /// <summary>
        /// _lastIteration and _count form a stall watchdog: _count counts consecutive Operation
        /// calls that see the same iteration number and is zeroed when the number changes or on a
        /// reset.
        /// </summary>
        private int _lastIteration = 0;
        private int _count = 0;

        /// <summary>
        /// Startup step: 0 powers up, 1 resets faulted nodes, 2 waits one cycle, 3 checks errors,
        /// 4–6 send the three enable codes, and any value above 6 falls into the running branch.
        /// </summary>
        private int _operationTime = 0;

        /// <summary>
        /// Second byte of every command frame sent to a motor node; the first byte is always 0xfd.
        /// _enableCode3 is also the code carried by speed frames while running.
        /// </summary>
        private byte _resetCode = 0x86;
        private byte _enableCode1 = 0x06;
        private byte _enableCode2 = 0x07;
        private byte _enableCode3 = 0x0F;//15
        /// <summary>
        /// Scratch bits for the output byte, recomputed every cycle before outArray[0] is packed;
        /// bit n maps to mask 1 &lt;&lt; n.
        /// </summary>
        bool io_bit0 = false;
        bool io_bit1 = false;
        bool io_bit2 = false;
        bool io_bit3 = false;
        bool io_bit4 = false;
        /// <summary>
        /// Set by a disable request while running; wheel nodes then get enable1 frames instead of
        /// speed frames, the arms keep getting speeds, and only a reset clears it.
        /// </summary>
        private bool _driversDisabled;
        /// <summary>
        /// Both registration flags stay false after a failed attempt, so the Ensure methods retry
        /// on the next Operation call.
        /// </summary>
        private bool _canCallbackRegistered;
        private bool _serialCallbackRegistered;
        /// <summary>
        /// Bridge serial port index that PollBatterySerial writes the battery request to and reads
        /// the reply from.
        /// </summary>
        private const byte BatteryPortIndex = 3;
        /// <summary>
        /// Created once and shared by Operation, the diagnostic toggle and the CAN handler lambdas,
        /// which all record into it.
        /// </summary>
        private readonly WheelSpeedDiagnosticLogger _wheelSpeedLogger = new WheelSpeedDiagnosticLogger();

        /// <summary>
        /// Reads the Int32 at offset (default 4, the second half of an 8-byte feedback payload) and
        /// scales it by 1875/512/10000, so 2,867,200 decodes to 1050. Operation encodes speeds with
        /// the inverse factor, so the two must change together.
        /// </summary>
        private static float DecodeRpmFromPayload(byte[] payload, int offset = 4)
        {
            return System.BitConverter.ToInt32(payload, offset) * 1875f / 512f / 10000f;
        }

        /// <summary>
        /// Divides rpm by 10.5 and by 60, then multiplies by π·85/1000: 1050 rpm gives 100, then
        /// about 1.667, then about 5.236 before the 85/1000 factor brings it to about 0.445.
        /// </summary>
        private static float ConvertRpm2Mps(float rpm)
        {
            return (float)(((rpm / 10.5f / 60f) * System.Math.PI) * 85 / 1000);
        }

        /// <summary>
        /// Inverse of ConvertRpm2Mps: 267.0353… equals 85·π, and 10.5·60·1000 undoes the other
        /// divisors, so 0.445 returns about 1050.
        /// </summary>
        private static float ConvertMps2Rpm(float mps)
        {
            return (float)((mps / 267.0353755551324) * 10.5 * 60 * 1000);
        }

        /// <summary>
        /// Uses the same 10.5 and π·85 factors as ConvertRpm2Mps but without the /60 and /1000
        /// terms. The handlers pass the Int32 at offset 0 divided by 10000, so a raw 105000 becomes
        /// 10.5, which gives 1·π·85 ≈ 267.0.
        /// </summary>
        private float ConvertR2MM(float r)
        {
            return (float)((r / 10.5f * System.Math.PI) * 85);
        }

        /// <summary>
        /// Both writes are atomic, and the timestamp is stored before the sequence is incremented.
        /// </summary>
        private static void MarkFeedbackReceived(ref long timestamp, ref long sequence)
        {
            Interlocked.Exchange(ref timestamp, Stopwatch.GetTimestamp());
            Interlocked.Increment(ref sequence);
        }

        /// <summary>
        /// Runs in a fixed order: diagnostics toggle, stall watchdog, callback registration,
        /// battery poll, input read, output write, feedback averaging, then one startup step or the
        /// speed commands. Each startup step advances at most once per call, so speed frames go out
        /// no earlier than the eighth call.
        /// </summary>
        public override void Operation(int iteration)
        {
            // Runs before the watchdog, so the logger can still be started or stopped when the
            // early return below skips the rest of the cycle.
            UpdateWheelSpeedDiagnosticState();

            // A changed iteration number clears the counter; a repeated number increments it.
            if (_lastIteration != iteration)
            {
                _lastIteration = iteration;
                _count = 0;
            }
            else
            {
                _count++;
            }

            // At 15 repeated calls the alarm is forced to Emergency, which zeroes the speed
            // commands in the running branch; it stays set until a reset sets it back to Clean.
            if (_count >= 15)
            {
                cart.AlarmLevel = (int)AlarmLevelEnum.Emergency;
                Console.WriteLine("mcu lost connection \n");

            }
            // At 30 the method stops here, so no I/O or CAN traffic happens until the iteration
            // number changes, because the reset branch that also clears _count is never reached.
            if (_count >= 30)
            {
                return;
            }
            // Everything below needs the bridge; with no cart or no bridge the cycle ends here.
            if (cart?.Bridge == null) return;
            // Each Ensure call does nothing once its flag is set, so calling them every cycle
            // costs little.
            EnsureCanCallbacksRegistered();
            EnsureSerialCallbacksRegistered();
            PollBatterySerial(iteration);

            // ReadInput assigns inArray through its out parameter, and only byte 0 is decoded.
            // Example: 0x19 sets Start and BrakeEnable, leaves ResetPressed false and ChassisMode
            // 0, and because bit 0x10 is set, EmergencyPressed is left untouched.
            byte[] inArray = new byte[4];
            var err = cart.Bridge.ReadInput(out inArray, 20);
            if (err == MCUSerialBridgeError.OK)
            {
                cart.test = inArray[0];
                cart.Start = (inArray[0] & 0x01) != 0;
                cart.ResetPressed = (inArray[0] & 0x02) != 0;
                cart.ChassisMode = ((inArray[0] & 0x04) == 0) ? 0 : 1;
                cart.BrakeEnable = (inArray[0] & 0x08) != 0;
                // A clear bit 0x10 latches EmergencyPressed to 1. A set bit never clears it; only
                // the reset branch does.
                if ((inArray[0] & 0x10) == 0) {
                    cart.EmergencyPressed = 1;
                }
            }
            else
            {
                // On a failed read, the cart keeps its previous input values.
                Console.WriteLine("IO Read FAILED");
            }
            // Output bits: 0x01 follows the charge port, 0x02 is set while no emergency is
            // latched, and 0x04–0x10 carry the light pattern chosen below.
            byte[] outArray = new byte[4];
            io_bit0 = cart.ChargePort ? true: false;
            io_bit1 = cart.EmergencyPressed == 1 ? false : true;
            
            // MultiVehicleLightSync 0 clears all three light bits and 1 forces 0x08; any other
            // value lets LightMode pick: 2 gives 0x04, 3 gives 0x10, 1 gives 0x08, and anything
            // else gives none. Example: sync 2, mode 3, charge off and no emergency give 0x02 |
            // 0x10 = 0x12.
            if (cart.MultiVehicleLightSync == 0) { io_bit2 = false; io_bit3 = false; io_bit4 = false; }
            else if (cart.MultiVehicleLightSync == 1) { io_bit2 = false; io_bit3 = true; io_bit4 = false; }
            else
            {
                if (cart.LightMode == 2) { io_bit2 = true; io_bit3 = false; io_bit4 = false; }
                else if (cart.LightMode == 3) { io_bit2 = false; io_bit3 = false; io_bit4 = true; }
                else if (cart.LightMode == 1) { io_bit2 = false; io_bit3 = true; io_bit4 = false; }
                else { io_bit2 = false; io_bit3 = false; io_bit4 = false; }
            }
            
            outArray[0] = (byte)
            ((io_bit0 ? 0x01 : 0) |
             (io_bit1 ? 0x02 : 0) |
             (io_bit2 ? 0x04 : 0) |
             (io_bit3 ? 0x08 : 0) |
             (io_bit4 ? 0x10 : 0));
            // A write failure is only logged, and the cycle continues to the CAN steps.
            if (cart.Bridge.WriteOutput(outArray, 20) != MCUSerialBridgeError.OK)
            {

                Console.WriteLine("IO Write FAILED");
            }

            

            // Each corner gets two wheel speeds from the CAN handlers, and the corner speed is
            // their mean; for example, 0.4 and 0.6 give 0.5.
            cart.ActualSpeedLeftFront = (cart.ActualSpeedLeftFrontLeft + cart.ActualSpeedLeftFrontRight) / 2.0f;
            cart.ActualSpeedLeftRear = (cart.ActualSpeedLeftRearLeft + cart.ActualSpeedLeftRearRight) / 2.0f;
            cart.ActualSpeedRightFront = (cart.ActualSpeedRightFrontLeft + cart.ActualSpeedRightFrontRight) / 2.0f;
            cart.ActualSpeedRightRear = (cart.ActualSpeedRightRearLeft + cart.ActualSpeedRightRearRight) / 2.0f;
            // The snapshot is taken after the averages, so the log holds this cycle's corner
            // speeds.
            _wheelSpeedLogger.RecordSnapshot(cart);

            // Command frames are eight bytes: 0xfd, the code, then zeros. The running branch
            // reuses this layout with a speed in bytes 3–6.
            var reset_cmd = new byte[] { 0xfd, _resetCode, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            var enable1_cmd = new byte[] { 0xfd, _enableCode1, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            var enable2_cmd = new byte[] { 0xfd, _enableCode2, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            var enable3_cmd = new byte[] { 0xfd, _enableCode3, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            Hedingben.ToastText($"_operationTime:{_operationTime}", "OperationTime");
            // Step 0 sends one frame to CAN ID 0 with first byte 0x01 and moves on without waiting
            // for any reply.
            if (_operationTime == 0)
            {//帮各轮子上电
                SendCanFrame(0, 0x0000, new byte[] { 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, false, 2);
                _operationTime++;
            }
            else if (_operationTime == 1)
            {//检查运行状态
                // Error codes are written by the 0x181–0x18A handlers, so they hold the last
                // status each node sent. A node with a nonzero code gets enable1 and then the
                // reset code; command IDs 0x201–0x20A share the low nibble of the matching status
                // ID.
                if (cart.LeftFrontLeftErrorCode != 0)//检查状态码
                {
                    SendCanFrame(0, 0x0201, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x0201, reset_cmd, false, 2);
                }
                if (cart.LeftFrontRightErrorCode != 0)//检查状态码
                {
                    SendCanFrame(0, 0x0202, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x0202, reset_cmd, false, 2);
                }
                if (cart.RightFrontLeftErrorCode != 0)//检查状态码
                {
                    SendCanFrame(0, 0x0203, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x0203, reset_cmd, false, 2);
                }
                if (cart.RightFrontRightErrorCode != 0)//检查状态码
                {
                    SendCanFrame(0, 0x204, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x204, reset_cmd, false, 2);
                }
                if (cart.LeftRearLeftErrorCode != 0)//检查状态码
                {
                    SendCanFrame(0, 0x0205, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x0205, reset_cmd, false, 2);
                }
                if (cart.LeftRearRightErrorCode != 0)//检查状态码
                {
                    SendCanFrame(0, 0x0206, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x0206, reset_cmd, false, 2);
                }
                if (cart.RightRearLeftErrorCode != 0)//检查状态码
                {
                    SendCanFrame(0, 0x0207, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x0207, reset_cmd, false, 2);
                }
                if (cart.RightRearRightErrorCode != 0)//检查状态码
                {
                    SendCanFrame(0, 0x0208, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x0208, reset_cmd, false, 2);
                }
                if (cart.LeftArmErrorCode != 0)//检查状态码
                {
                    SendCanFrame(0, 0x0209, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x0209, reset_cmd, false, 2);
                }
                if (cart.RightArmErrorCode != 0)//检查状态码
                {
                    SendCanFrame(0, 0x020A, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x020A, reset_cmd, false, 2);
                }
                // Advances even when resets were sent; step 3 decides whether they took effect.
                _operationTime++;
            }
            else if (_operationTime == 2)
            {//开机等待所有节点进入稳态

                // Idle step that gives the nodes one more cycle to send fresh status frames before
                // the check.
                _operationTime++;
            }
            else if (_operationTime == 3)
            {//检查所有节点运行状态

                // All ten error codes must be zero to go on. Any nonzero code sends the sequence
                // back to step 1 for another reset round, with no limit on retries.
                if (cart.LeftFrontLeftErrorCode == 0 &&
                     cart.LeftFrontRightErrorCode == 0 &&
                     cart.LeftRearLeftErrorCode == 0 &&
                     cart.LeftRearRightErrorCode == 0 &&
                     cart.RightFrontLeftErrorCode == 0 &&
                     cart.RightFrontRightErrorCode == 0 &&
                     cart.RightRearLeftErrorCode == 0 &&
                     cart.RightRearRightErrorCode == 0 &&
                    cart.LeftArmErrorCode == 0 &&
                    cart.RightArmErrorCode == 0
                    )
                { _operationTime++; }
                else
                {
                    _operationTime = 1;
                }
            }
            else if (_operationTime == 4) {
                // Steps 4, 5 and 6 send enable1, enable2 and enable3 to all ten nodes on
                // successive calls, so the step counter keeps the three codes in order.
                SendCanFrame(0, 0x0201, enable1_cmd, false, 2);
                SendCanFrame(0, 0x0202, enable1_cmd, false, 2);
                SendCanFrame(0, 0x0203, enable1_cmd, false, 2);
                SendCanFrame(0, 0x0204, enable1_cmd, false, 2);

                SendCanFrame(0, 0x0205, enable1_cmd, false, 2);
                SendCanFrame(0, 0x0206, enable1_cmd, false, 2);
                SendCanFrame(0, 0x0207, enable1_cmd, false, 2);
                SendCanFrame(0, 0x0208, enable1_cmd, false, 2);

                SendCanFrame(0, 0x0209, enable1_cmd, false, 2);
                SendCanFrame(0, 0x020A, enable1_cmd, false, 2);

                _operationTime++;

            }
            else if (_operationTime == 5)
            {
                SendCanFrame(0, 0x0201, enable2_cmd, false, 2);
                SendCanFrame(0, 0x0202, enable2_cmd, false, 2);
                SendCanFrame(0, 0x0203, enable2_cmd, false, 2);
                SendCanFrame(0, 0x0204, enable2_cmd, false, 2);

                SendCanFrame(0, 0x0205, enable2_cmd, false, 2);
                SendCanFrame(0, 0x0206, enable2_cmd, false, 2);
                SendCanFrame(0, 0x0207, enable2_cmd, false, 2);
                SendCanFrame(0, 0x0208, enable2_cmd, false, 2);

                SendCanFrame(0, 0x0209, enable2_cmd, false, 2);
                SendCanFrame(0, 0x020A, enable2_cmd, false, 2);

                _operationTime++;

            }
            else if (_operationTime == 6)
            {
                SendCanFrame(0, 0x0201, enable3_cmd, false, 2);
                SendCanFrame(0, 0x0202, enable3_cmd, false, 2);
                SendCanFrame(0, 0x0203, enable3_cmd, false, 2);
                SendCanFrame(0, 0x0204, enable3_cmd, false, 2);

                SendCanFrame(0, 0x0205, enable3_cmd, false, 2);
                SendCanFrame(0, 0x0206, enable3_cmd, false, 2);
                SendCanFrame(0, 0x0207, enable3_cmd, false, 2);
                SendCanFrame(0, 0x0208, enable3_cmd, false, 2);

                SendCanFrame(0, 0x0209, enable3_cmd, false, 2);
                SendCanFrame(0, 0x020A, enable3_cmd, false, 2);

                // After enable3 the error codes are checked again, using status received before
                // this call's frames. A fault returns to step 1; otherwise the next call runs the
                // speed branch.
                if (!(cart.LeftFrontLeftErrorCode == 0 &&
                     cart.LeftFrontRightErrorCode == 0 &&
                     cart.LeftRearLeftErrorCode == 0 &&
                     cart.LeftRearRightErrorCode == 0 &&
                     cart.RightFrontLeftErrorCode == 0 &&
                     cart.RightFrontRightErrorCode == 0 &&
                     cart.RightRearLeftErrorCode == 0 &&
                     cart.RightRearRightErrorCode == 0 &&
                     cart.LeftArmErrorCode == 0 &&
                     cart.RightArmErrorCode == 0
                     ))
                    _operationTime = 1;
                else {
                    _operationTime++;
                }


            }
            else
            {
                // Any reset source clears the alarm, the latched emergency, the watchdog and the
                // disable, and sets _operationTime to 0 so the next call restarts power-up. This
                // call still goes on to send speed frames below.
                if (cart.ResetPressed || cart.ResetFromM || cart.ResetFromC)
                {
                    cart.AlarmLevel = (int)AlarmLevelEnum.Clean;
                    cart.EmergencyPressed = 0;
                    _count = 0;
                    _operationTime = 0;
                    _driversDisabled = false;
                    cart.WheelAbleState = true;
                    cart.ResetFromM = false;
                }
                // A disable request is latched into _driversDisabled, and DisableFromM is consumed
                // here.
                if (cart.DisableFromM || cart.DisableFromC)
                {
                    _driversDisabled = true;
                    cart.WheelAbleState = false;
                    cart.DisableFromM = false;
                }
                // Clamps each wheel's magnitude to SendThresSpeed while keeping its sign; a
                // negative threshold clamps to 0. Example: threshold 1.2 and SpeedLFL -2.0 give
                // -1.2, while 0.5 stays 0.5.
                float preSpeedLFL = Math.Sign(cart.SpeedLFL) * Math.Min(Math.Max(0f, cart.SendThresSpeed), Math.Abs(cart.SpeedLFL));
                float preSpeedLFR = Math.Sign(cart.SpeedLFR) * Math.Min(Math.Max(0f, cart.SendThresSpeed), Math.Abs(cart.SpeedLFR));
                float preSpeedRFL = Math.Sign(cart.SpeedRFL) * Math.Min(Math.Max(0f, cart.SendThresSpeed), Math.Abs(cart.SpeedRFL));
                float preSpeedRFR = Math.Sign(cart.SpeedRFR) * Math.Min(Math.Max(0f, cart.SendThresSpeed), Math.Abs(cart.SpeedRFR));
                float preSpeedLRL = Math.Sign(cart.SpeedLRL) * Math.Min(Math.Max(0f, cart.SendThresSpeed), Math.Abs(cart.SpeedLRL));
                float preSpeedLRR = Math.Sign(cart.SpeedLRR) * Math.Min(Math.Max(0f, cart.SendThresSpeed), Math.Abs(cart.SpeedLRR));
                float preSpeedRRL = Math.Sign(cart.SpeedRRL) * Math.Min(Math.Max(0f, cart.SendThresSpeed), Math.Abs(cart.SpeedRRL));
                float preSpeedRRR = Math.Sign(cart.SpeedRRR) * Math.Min(Math.Max(0f, cart.SendThresSpeed), Math.Abs(cart.SpeedRRR));

                // Wheels whose names end in R are negated before conversion, matching the negation
                // in the 0x282/0x284/0x286/0x288 feedback handlers, so commanded and reported
                // speeds share a sign. Arm speeds skip the threshold clamp.
                float speedLFL = ConvertMps2Rpm(preSpeedLFL);
                float speedLFR = ConvertMps2Rpm(-preSpeedLFR);
                float speedRFL = ConvertMps2Rpm(preSpeedRFL);
                float speedRFR = ConvertMps2Rpm(-preSpeedRFR);
                float speedLRL = ConvertMps2Rpm(preSpeedLRL);
                float speedLRR = ConvertMps2Rpm(-preSpeedLRR);
                float speedRRL = ConvertMps2Rpm(preSpeedRRL);
                float speedRRR = ConvertMps2Rpm(-preSpeedRRR);
                float speedLeftArm = ConvertMps2Rpm(cart.SpeedLeftArm);
                float speedRightArm = ConvertMps2Rpm(cart.SpeedRightArm);
                // Emergency, WaitStart or PreparaStart zero every rpm, arms included, but frames
                // are still sent below, carrying zero.
                if (
                    (cart.AlarmLevel == (int)AlarmLevelEnum.Emergency || cart.WaitStart) ||
                    cart.PreparaStart)
                {
                    speedLeftArm = speedRightArm = speedLFL = speedLFR = speedRFL = speedRFR = speedLRL = speedLRR = speedRRL = speedRRR = 0;
                }
                // An arm at or past a limit may only move away from it. A left arm at or below its
                // lower position with a negative command, or at or above its upper position with a
                // positive one, gets 0.
                if ((cart.ActualPosLeftArm <= cart.LeftArmLowerPos && cart.SpeedLeftArm < 0)
                 || (cart.ActualPosLeftArm >= cart.LeftArmUpperPos && cart.SpeedLeftArm > 0)
                    ) speedLeftArm = 0;
                if ((cart.ActualPosRightArm <= cart.RightArmLowerPos && cart.SpeedRightArm < 0)
                 || (cart.ActualPosRightArm >= cart.RightArmUpperPos && cart.SpeedRightArm > 0))
                {
                    speedRightArm = 0;
                }
                // Inverse of DecodeRpmFromPayload: rpm·512·10000/1875, rounded, so 1050 rpm
                // becomes 2,867,200. GetBytes uses machine byte order, which is the same order the
                // decoder reads.
                var s0 = BitConverter.GetBytes((int)Math.Round(speedLFL * 512.0f * 10000.0f / 1875.0f));
                var s1 = BitConverter.GetBytes((int)Math.Round(speedLFR * 512.0f * 10000.0f / 1875.0f));
                var s2 = BitConverter.GetBytes((int)Math.Round(speedRFL * 512.0f * 10000.0f / 1875.0f));
                var s3 = BitConverter.GetBytes((int)Math.Round(speedRFR * 512.0f * 10000.0f / 1875.0f));
                var s4 = BitConverter.GetBytes((int)Math.Round(speedLRL * 512.0f * 10000.0f / 1875.0f));
                var s5 = BitConverter.GetBytes((int)Math.Round(speedLRR * 512.0f * 10000.0f / 1875.0f));
                var s6 = BitConverter.GetBytes((int)Math.Round(speedRRL * 512.0f * 10000.0f / 1875.0f));
                var s7 = BitConverter.GetBytes((int)Math.Round(speedRRR * 512.0f * 10000.0f / 1875.0f));
                var s8 = BitConverter.GetBytes((int)Math.Round(speedLeftArm * 512.0f * 10000.0f / 1875.0f));
                var s9 = BitConverter.GetBytes((int)Math.Round(speedRightArm * 512.0f * 10000.0f / 1875.0f));

                // Unlike the zeroing above, this includes _driversDisabled, so the reported wheel
                // speeds read 0 while the wheels only receive enable1.
                bool wheelCommandSuppressed = cart.AlarmLevel == (int)AlarmLevelEnum.Emergency ||
                    cart.WaitStart ||
                    cart.PreparaStart ||
                    _driversDisabled;
                float thresholdMagnitude = Math.Max(0f, cart.SendThresSpeed);
                // Reported in the same units as the request, after clamping but before the R-side
                // negation, so each keeps the sign of its request.
                cart.SentSpeedLFL = wheelCommandSuppressed ? 0f : preSpeedLFL;
                cart.SentSpeedLFR = wheelCommandSuppressed ? 0f : preSpeedLFR;
                cart.SentSpeedLRL = wheelCommandSuppressed ? 0f : preSpeedLRL;
                cart.SentSpeedLRR = wheelCommandSuppressed ? 0f : preSpeedLRR;
                cart.SentSpeedRFL = wheelCommandSuppressed ? 0f : preSpeedRFL;
                cart.SentSpeedRFR = wheelCommandSuppressed ? 0f : preSpeedRFR;
                cart.SentSpeedRRL = wheelCommandSuppressed ? 0f : preSpeedRRL;
                cart.SentSpeedRRR = wheelCommandSuppressed ? 0f : preSpeedRRR;
                // True when the request was cut by the clamp (for example |-2.0| > 1.2). It is set
                // even while commands are suppressed.
                cart.WheelCommandLimitedLFL = Math.Abs(cart.SpeedLFL) > thresholdMagnitude;
                cart.WheelCommandLimitedLFR = Math.Abs(cart.SpeedLFR) > thresholdMagnitude;
                cart.WheelCommandLimitedLRL = Math.Abs(cart.SpeedLRL) > thresholdMagnitude;
                cart.WheelCommandLimitedLRR = Math.Abs(cart.SpeedLRR) > thresholdMagnitude;
                cart.WheelCommandLimitedRFL = Math.Abs(cart.SpeedRFL) > thresholdMagnitude;
                cart.WheelCommandLimitedRFR = Math.Abs(cart.SpeedRFR) > thresholdMagnitude;
                cart.WheelCommandLimitedRRL = Math.Abs(cart.SpeedRRL) > thresholdMagnitude;
                cart.WheelCommandLimitedRRR = Math.Abs(cart.SpeedRRR) > thresholdMagnitude;
                cart.WheelCommandSuppressed = wheelCommandSuppressed;
                // The timestamp is written before the sequence increments, the same order
                // MarkFeedbackReceived uses.
                Interlocked.Exchange(ref cart.WheelCommandTimestamp, Stopwatch.GetTimestamp());
                Interlocked.Increment(ref cart.WheelCommandSequence);

                // Disabled wheels get the enable1 code with no speed instead of a speed frame; the
                // arms below get their speed frames either way.
                if (_driversDisabled)
                {
                    SendCanFrame(0, 0x0201, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x0202, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x0203, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x0204, enable1_cmd, false, 2);

                    SendCanFrame(0, 0x0205, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x0206, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x0207, enable1_cmd, false, 2);
                    SendCanFrame(0, 0x0208, enable1_cmd, false, 2);
                }
                else
                {
                    // Speed frame layout: 0xfd, the enable3 code, 0x00, four speed bytes, then
                    // 0x00.
                    SendCanFrame(0, 0x0201, new byte[] { 0xfd, _enableCode3, 0x00, s0[0], s0[1], s0[2], s0[3], 0x00 }, false, 2);
                    SendCanFrame(0, 0x0202, new byte[] { 0xfd, _enableCode3, 0x00, s1[0], s1[1], s1[2], s1[3], 0x00 }, false, 2);
                    SendCanFrame(0, 0x0203, new byte[] { 0xfd, _enableCode3, 0x00, s2[0], s2[1], s2[2], s2[3], 0x00 }, false, 2);
                    SendCanFrame(0, 0x0204, new byte[] { 0xfd, _enableCode3, 0x00, s3[0], s3[1], s3[2], s3[3], 0x00 }, false, 2);

                    SendCanFrame(0, 0x0205, new byte[] { 0xfd, _enableCode3, 0x00, s4[0], s4[1], s4[2], s4[3], 0x00 }, false, 2);
                    SendCanFrame(0, 0x0206, new byte[] { 0xfd, _enableCode3, 0x00, s5[0], s5[1], s5[2], s5[3], 0x00 }, false, 2);
                    SendCanFrame(0, 0x0207, new byte[] { 0xfd, _enableCode3, 0x00, s6[0], s6[1], s6[2], s6[3], 0x00 }, false, 2);
                    SendCanFrame(0, 0x0208, new byte[] { 0xfd, _enableCode3, 0x00, s7[0], s7[1], s7[2], s7[3], 0x00 }, false, 2);
                }
                SendCanFrame(0, 0x0209, new byte[] { 0xfd, _enableCode3, 0x00, s8[0], s8[1], s8[2], s8[3], 0x00 }, false, 2);
                SendCanFrame(0, 0x020A, new byte[] { 0xfd, _enableCode3, 0x00, s9[0], s9[1], s9[2], s9[3], 0x00 }, false, 2);
            }
        }

        /// <summary>
        /// Starts or stops the diagnostic logger to match cart.WheelSpeedDiagnosticEnabled, and
        /// does work only when the flag and the logger's running state disagree.
        /// </summary>
        private void UpdateWheelSpeedDiagnosticState()
        {
            if (cart == null) return;

            if (cart.WheelSpeedDiagnosticEnabled)
            {
                if (_wheelSpeedLogger.IsRunning) return;
                try
                {
                    // A blank directory falls back to logs\wheel-speed; a relative path is
                    // resolved under AppContext.BaseDirectory rather than the working directory.
                    string basePath = string.IsNullOrWhiteSpace(cart.WheelSpeedDiagnosticDirectory)
                        ? "logs\\wheel-speed"
                        : cart.WheelSpeedDiagnosticDirectory;
                    string resolvedPath = Path.IsPathRooted(basePath)
                        ? basePath
                        : Path.Combine(AppContext.BaseDirectory, basePath);
                    _wheelSpeedLogger.Start(resolvedPath, cart.CarNum);
                    // Status prefixes mean recording (followed by the file path), start failed,
                    // saved, and stop failed.
                    cart.WheelSpeedDiagnosticStatus = "记录中：" + _wheelSpeedLogger.SnapshotLogPath;
                }
                catch (Exception ex)
                {
                    // Clearing the flag on failure stops the start from being retried every cycle.
                    cart.WheelSpeedDiagnosticEnabled = false;
                    cart.WheelSpeedDiagnosticStatus = "启动失败：" + ex.Message;
                    Console.WriteLine("轮速诊断启动失败：" + ex.Message);
                }
                return;
            }

            if (!_wheelSpeedLogger.IsRunning) return;
            try
            {
                // The path is read before Stop and is reported only after a successful stop.
                string path = _wheelSpeedLogger.SnapshotLogPath;
                _wheelSpeedLogger.Stop();
                cart.WheelSpeedDiagnosticStatus = "已保存：" + path;
            }
            catch (Exception ex)
            {
                cart.WheelSpeedDiagnosticStatus = "停止失败：" + ex.Message;
                Console.WriteLine("轮速诊断停止失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Accepts exactly 5 or 133; 133 is 0x85, which is 5 with bit 7 set.
        /// </summary>
        private static bool IsNodeOperational(byte remoteCode)
        {
            return remoteCode == 5 || remoteCode == 133;
        }

        /// <summary>
        /// True only when the latest code stored for all ten nodes passes IsNodeOperational, and
        /// the check stops at the first node that fails.
        /// </summary>
        private bool AreAllNodesOperational()
        {
            return IsNodeOperational(cart.LFLRemoteCode) &&
                   IsNodeOperational(cart.LFRRemoteCode) &&
                   IsNodeOperational(cart.RFLRemoteCode) &&
                   IsNodeOperational(cart.RFRRemoteCode) &&
                   IsNodeOperational(cart.LRLRemoteCode) &&
                   IsNodeOperational(cart.LRRRemoteCode) &&
                   IsNodeOperational(cart.RRLRemoteCode) &&
                   IsNodeOperational(cart.RRRRemoteCode) &&
                   IsNodeOperational(cart.LArmRemoteCode) &&
                   IsNodeOperational(cart.RArmRemoteCode);
        }

        /// <summary>
        /// Sends remote frames with no payload to 0x709 and 0x70A, then to 0x701–0x708. Frames
        /// arriving on these IDs are stored by the dispatch table into the RemoteCode fields. The
        /// delegate's parameters match SendCanFrame.
        /// </summary>
        private static void SendNodeGuardRequests(Func<byte, ushort, byte[], bool, uint, MCUSerialBridgeError> sendCan)
        {
            sendCan(0, 0x0709, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x070A, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0701, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0702, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0703, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0704, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0705, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0706, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0707, Array.Empty<byte>(), true, 2);
            sendCan(0, 0x0708, Array.Empty<byte>(),true, 2);
        }
        /// <summary>
        /// Builds the dispatch table and registers a single port-0 callback that looks up each
        /// message's ID; IDs not in the table are dropped. The handlers capture this instance, so
        /// they write into whatever cart refers to when they run.
        /// </summary>
        private void EnsureCanCallbacksRegistered()
        {
            if (_canCallbackRegistered) return;
            if (cart?.Bridge == null) return;

            Dictionary<ushort,Action<CANMessage>> dispatch = BuildCanDispatchTable();

            var result = cart.Bridge.RegisterCANPortCallback(0, msg =>
            {
                if (msg == null) return;
                if (dispatch.TryGetValue(msg.ID, out var handler))
                {
                    handler(msg);
                }
            });

            // On a failed registration the flag stays false, and the whole setup, table included,
            // is rebuilt on the next cycle.
            _canCallbackRegistered = result == MCUSerialBridgeError.OK;
        }

        /// <summary>
        /// Registers a port-1 callback that shows each received message as hex. The registration
        /// result is shown on every attempt until one succeeds.
        /// </summary>
        private void EnsureSerialCallbacksRegistered()
        {
            if (_serialCallbackRegistered) return;
            if (cart?.Bridge == null) return;

            var registerSerialResult = cart.Bridge.RegisterSerialPortCallback(1, msg =>
            {
                if (msg == null) return;
                Hedingben.ToastText("Callback Serial 1 Callback Received: " + BitConverter.ToString(msg), "Serial 1");
            });
            Hedingben.ToastText($"Register Serial 1: {registerSerialResult}", "Register Serial");
            _serialCallbackRegistered = registerSerialResult == MCUSerialBridgeError.OK;
        }

        /// <summary>
        /// Runs only on iterations divisible by 20 (0, 20, 40, …): it writes the request with a
        /// timeout of 60, then makes one read with 40. NoData is silent, other errors are shown,
        /// and only an OK read with bytes reaches parsing.
        /// </summary>
        private void PollBatterySerial(int iteration)
        {
            if (cart?.Bridge == null) return;
            if (iteration % 20 != 0) return;

            var writeErr = cart.Bridge.WriteSerial(BatteryPortIndex, BatteryRequest, 60);
            if (writeErr != MCUSerialBridgeError.OK)
            {
                Hedingben.ToastText($"Battery write err: {writeErr}", "Serial 2");
                return;
            }

            var readErr = cart.Bridge.ReadSerial(BatteryPortIndex, out byte[] resp, 40);
            if (readErr == MCUSerialBridgeError.NoData)
            {
                return;
            }
            if (readErr != MCUSerialBridgeError.OK)
            {
                Hedingben.ToastText($"Battery read err: {readErr}", "Serial 2");
                return;
            }
            if (resp == null || resp.Length == 0) return;

            Hedingben.ToastText("Serial 2 RX: " + BitConverter.ToString(resp), "Serial 2");
            TryUpdateBatteryData(resp);
        }

        /// <summary>
        /// Expects a Modbus function-3 reply from address 1: address, function, byte count, eight
        /// data bytes and two CRC bytes, so at least 13 bytes. Any failed check leaves the battery
        /// fields unchanged.
        /// </summary>
        private void TryUpdateBatteryData(byte[] msg)
        {
            if (msg.Length < 13) return;
            if (msg[0] != 0x01 || msg[1] != 0x03) return;
            if (msg[2] < 8) return;

            // The CRC covers every byte except the last two, which hold it low byte first.
            ushort computedCrc = ComputeModbusCrc(msg, msg.Length - 2);
            ushort receivedCrc = (ushort)(msg[msg.Length - 2] | (msg[msg.Length - 1] << 8));
            if (computedCrc != receivedCrc) return;

            // Values are big-endian pairs starting at byte 3: voltage and current are signed
            // tenths, and charge and health are raw. Example: 0x02 0x0D gives 525, so 52.5;
            // current bytes 0xFF 0x9C give -100, which is negated to 10.0.
            cart.Voltage = ReadInt16BE(msg, 3) * 0.1f;
            cart.Soc = ReadUInt16BE(msg, 5);
            cart.SOH = ReadUInt16BE(msg, 7);
            cart.ElectricCurrent = -ReadInt16BE(msg, 9) * 0.1f;
        }

        /// <summary>
        /// Computed once, and the same array is sent on every poll.
        /// </summary>
        private static readonly byte[] BatteryRequest = BuildBatteryRequest();

        /// <summary>
        /// Modbus request to address 1, function 3, start register 3, count 4. Four registers make
        /// the eight data bytes that TryUpdateBatteryData requires. The CRC over the first six
        /// bytes fills the last two, low byte first.
        /// </summary>
        private static byte[] BuildBatteryRequest()
        {
            var req = new byte[] { 0x01, 0x03, 0x00, 0x03, 0x00, 0x04, 0x00, 0x00 };
            ushort crc = ComputeModbusCrc(req, 6);
            req[6] = (byte)(crc & 0xFF);
            req[7] = (byte)((crc >> 8) & 0xFF);
            return req;
        }

        /// <summary>
        /// CRC-16 as Modbus uses it: start at 0xFFFF, XOR each byte into the low bits, then do
        /// eight right shifts, XORing 0xA001 whenever a 1 bit falls out. Only the first length
        /// bytes count, so callers can leave out a trailing CRC.
        /// </summary>
        private static ushort ComputeModbusCrc(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++)
                {
                    bool lsb = (crc & 0x0001) != 0;
                    crc >>= 1;
                    if (lsb) crc ^= 0xA001;
                }
            }
            return crc;
        }

        /// <summary>
        /// Big-endian read where the cast to short makes 0xFF 0x9C read as -100; ReadUInt16BE gives
        /// 65436 for the same bytes.
        /// </summary>
        private static short ReadInt16BE(byte[] data, int offset)
        {
            return (short)((data[offset] << 8) | data[offset + 1]);
        }

        private static ushort ReadUInt16BE(byte[] data, int offset)
        {
            return (ushort)((data[offset] << 8) | data[offset + 1]);
        }

        /// <summary>
        /// Maps each CAN ID to a handler that writes into cart. Frames 0x281–0x28A carry position
        /// (bytes 0–3) and speed (bytes 4–7), 0x181–0x18A carry state, error and current,
        /// 0x18B–0x18E carry steering angles, and 0x701–0x70A carry one code byte. Each handler
        /// returns with no change on a null or short payload.
        /// </summary>
        private Dictionary<ushort, Action<CANMessage>> BuildCanDispatchTable()
        {
            return new Dictionary<ushort, Action<CANMessage>>
            {
                [0x281] = msg =>
                {
                    // Both Int32 reads need eight bytes: position at offset 0 and speed at offset
                    // 4.
                    var p = msg.Payload;
                    if (p == null || p.Length < 8) return;
                    float rpm = DecodeRpmFromPayload(p);
                    float v = ConvertRpm2Mps(rpm);
                    float pos = ConvertR2MM(BitConverter.ToInt32(p, 0) / 10000f);
                    cart.ActualSpeedLeftFrontLeft = v;
                    cart.LFLActualPos= pos;
                    _wheelSpeedLogger.RecordCanFeedback(0x281, "LFL", rpm, v, pos);
                },
                [0x282] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 8) return;
                    float rpm = DecodeRpmFromPayload(p);
                    // Right-hand wheel of the pair: speed and position are negated, undoing the
                    // negation Operation applies to its commands.
                    float v = -ConvertRpm2Mps(rpm);
                    float pos = ConvertR2MM(-(BitConverter.ToInt32(p, 0)/ 10000f));
                    cart.ActualSpeedLeftFrontRight = v;
                    cart.LFRActualPos= pos;
                    _wheelSpeedLogger.RecordCanFeedback(0x282, "LFR", rpm, v, pos);
                },
                [0x283] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 8) return;
                    float rpm = DecodeRpmFromPayload(p);
                    float v = ConvertRpm2Mps(rpm);
                    float pos = ConvertR2MM(BitConverter.ToInt32(p, 0)/ 10000f);
                    cart.ActualSpeedRightFrontLeft = v;
                    cart.RFLActualPos= pos;
                    _wheelSpeedLogger.RecordCanFeedback(0x283, "RFL", rpm, v, pos);
                },
                [0x284] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 8) return;
                    float rpm = DecodeRpmFromPayload(p);
                    float v = -ConvertRpm2Mps(rpm);
                    float pos = ConvertR2MM(-(BitConverter.ToInt32(p, 0) / 10000f ));
                    cart.ActualSpeedRightFrontRight = v;
                    cart.RFRActualPos= pos;
                    _wheelSpeedLogger.RecordCanFeedback(0x284, "RFR", rpm, v, pos);
                },
                [0x285] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 8) return;
                    float rpm = DecodeRpmFromPayload(p);
                    float v = ConvertRpm2Mps(rpm);
                    float pos = ConvertR2MM(BitConverter.ToInt32(p, 0)/ 10000f);
                    cart.ActualSpeedLeftRearLeft = v;
                    cart.LRLActualPos= pos;
                    _wheelSpeedLogger.RecordCanFeedback(0x285, "LRL", rpm, v, pos);
                },
                [0x286] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 8) return;
                    float rpm = DecodeRpmFromPayload(p);
                    float v = -ConvertRpm2Mps(rpm);
                    float pos = ConvertR2MM(-(BitConverter.ToInt32(p, 0) / 10000f));
                    cart.ActualSpeedLeftRearRight = v;
                    cart.LRRActualPos= pos;
                    _wheelSpeedLogger.RecordCanFeedback(0x286, "LRR", rpm, v, pos);
                },
                [0x287] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 8) return;
                    float rpm = DecodeRpmFromPayload(p);
                    float v = ConvertRpm2Mps(rpm);
                    float pos = ConvertR2MM(BitConverter.ToInt32(p, 0) / 10000f);
                    cart.ActualSpeedRightRearLeft = v;
                    cart.RRLActualPos= pos;
                    _wheelSpeedLogger.RecordCanFeedback(0x287, "RRL", rpm, v, pos);
                },
                [0x288] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 8) return;
                    float rpm = DecodeRpmFromPayload(p);
                    float v = -ConvertRpm2Mps(rpm);
                    float pos = ConvertR2MM(-(BitConverter.ToInt32(p, 0) / 10000f));
                    cart.ActualSpeedRightRearRight = v;
                    cart.RRRActualPos= pos;
                    _wheelSpeedLogger.RecordCanFeedback(0x288, "RRR", rpm, v, pos);
                },
                [0x289] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 8) return;
                    float rpm = DecodeRpmFromPayload(p);
                    float v = ConvertRpm2Mps(rpm);
                    // Arm feedback sets the position that Operation checks against the arm limits;
                    // arm feedback is not logged.
                    float pos = ConvertR2MM(BitConverter.ToInt32(p, 0) / 10000f); 
                    cart.ActualSpeedLeftArm = v;
                    cart.ActualPosLeftArm = pos;
                },
                [0x28A] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 8) return;
                    float rpm = DecodeRpmFromPayload(p);
                    float v = ConvertRpm2Mps(rpm);
                    float pos = ConvertR2MM(BitConverter.ToInt32(p, 0) / 10000f);
                    cart.ActualSpeedRightArm = v;
                    cart.ActualPosRightArm = pos;
                },
                [0x181] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 4) return;
                    // State and error are read as Int16 at bytes 0 and 2, and current as Int16 at
                    // byte 5 in thousandths, so 1500 becomes 1.5.
                    cart.LeftFrontLeftStateCode = BitConverter.ToInt16(p, 0);
                    cart.LeftFrontLeftErrorCode = BitConverter.ToInt16(p, 2);
                    cart.LeftFrontLeftElectric = BitConverter.ToInt16(p, 5) * 0.001f;
                },
                [0x182] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 4) return;
                    cart.LeftFrontRightStateCode = BitConverter.ToInt16(p, 0);
                    cart.LeftFrontRightErrorCode = BitConverter.ToInt16(p, 2);
                    cart.LeftFrontRightElectric = BitConverter.ToInt16(p, 5) * 0.001f;
                },
                [0x183] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 4) return;
                    cart.RightFrontLeftStateCode = BitConverter.ToInt16(p, 0);
                    cart.RightFrontLeftErrorCode = BitConverter.ToInt16(p, 2);
                    cart.RightFrontLeftElectric = BitConverter.ToInt16(p, 5) * 0.001f;
                },

                [0x184] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 4) return;
                    cart.RightFrontRightStateCode = BitConverter.ToInt16(p, 0);
                    cart.RightFrontRightErrorCode = BitConverter.ToInt16(p, 2);
                    cart.RightFrontRightElectric = BitConverter.ToInt16(p, 5) * 0.001f;
                },
                [0x185] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 4) return;
                    cart.LeftRearLeftStateCode = BitConverter.ToInt16(p, 0);
                    cart.LeftRearLeftErrorCode = BitConverter.ToInt16(p, 2);
                    cart.LeftRearLeftElectric = BitConverter.ToInt16(p, 5) * 0.001f;
                },
                [0x186] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 4) return;
                    cart.LeftRearRightStateCode = BitConverter.ToInt16(p, 0);
                    cart.LeftRearRightErrorCode = BitConverter.ToInt16(p, 2);
                    cart.LeftRearRightElectric = BitConverter.ToInt16(p, 5) * 0.001f;
                },
                [0x187] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 4) return;
                    cart.RightRearLeftStateCode = BitConverter.ToInt16(p, 0);
                    cart.RightRearLeftErrorCode = BitConverter.ToInt16(p, 2);
                    cart.RightRearLeftElectric = BitConverter.ToInt16(p, 5) * 0.001f;
                },
                [0x188] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 4) return;
                    cart.RightRearRightStateCode = BitConverter.ToInt16(p, 0);
                    cart.RightRearRightErrorCode = BitConverter.ToInt16(p, 2);
                    cart.RightRearRightElectric = BitConverter.ToInt16(p, 5) * 0.001f;
                },
                [0x189] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 4) return;
                    cart.LeftArmStateCode = BitConverter.ToInt16(p, 0);
                    cart.LeftArmErrorCode = BitConverter.ToInt16(p, 2);
                    cart.LeftArmElectric = BitConverter.ToInt16(p, 5) * 0.001f;
                },
                [0x18A] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 4) return;
                    cart.RightArmStateCode = BitConverter.ToInt16(p, 0);
                    cart.RightArmErrorCode = BitConverter.ToInt16(p, 2);
                    cart.RightArmElectric = BitConverter.ToInt16(p, 5) * 0.001f;
                },
                [0x18B] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 4) return;
                    // Raw counts scale at 4096·5 = 20480 per 360, so 2048 gives 36. At 16384 or
                    // more, 98303 is subtracted first, so 96255 becomes -2048 and gives -36. The
                    // per-wheel bias is then subtracted.
                    int raw = BitConverter.ToInt32(p, 0);
                    if (raw >= 16384) {
                        cart.ActualThLeftFront = ((raw - 98303) / 4096.0f / 5f * 360f) - cart.ThBiasLeftFront;
                    }
                    else {
                        cart.ActualThLeftFront = (raw / 4096.0f / 5f * 360f) - cart.ThBiasLeftFront;
                    }

                    // Marked after the angle is stored, so the new sequence follows the new value.
                    MarkFeedbackReceived(ref cart.ActualThLeftFrontTimestamp, ref cart.ActualThLeftFrontSequence);
                    _wheelSpeedLogger.RecordSteeringAngleFeedback(0x18B, "LF", raw, cart.ActualThLeftFront);
                },
                [0x18C] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 4) return;
                    int raw = BitConverter.ToInt32(p, 0);
                    if (raw >= 16384) {
                        cart.ActualThRightFront = ((raw - 98303) / 4096.0f / 5f * 360f) - cart.ThBiasRightFront;
                    }
                    else {
                        cart.ActualThRightFront = (raw / 4096.0f / 5f * 360f) - cart.ThBiasRightFront;
                    }
                    MarkFeedbackReceived(ref cart.ActualThRightFrontTimestamp, ref cart.ActualThRightFrontSequence);
                    _wheelSpeedLogger.RecordSteeringAngleFeedback(0x18C, "RF", raw, cart.ActualThRightFront);
                },
                [0x18D] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 4) return;
                    int raw = BitConverter.ToInt32(p, 0);
                    if (raw >= 16384) {
                        cart.ActualThLeftRear = ((raw - 98303) / 4096.0f / 5f * 360f) - cart.ThBiasLeftRear;
                    }
                    else {
                        cart.ActualThLeftRear = (raw / 4096.0f / 5f * 360f) - cart.ThBiasLeftRear;
                    }
                    MarkFeedbackReceived(ref cart.ActualThLeftRearTimestamp, ref cart.ActualThLeftRearSequence);
                    _wheelSpeedLogger.RecordSteeringAngleFeedback(0x18D, "LR", raw, cart.ActualThLeftRear);
                },
                [0x18E] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 4) return;
                    int raw = BitConverter.ToInt32(p, 0);
                    if (raw >= 16384) {
                        cart.ActualThRightRear = ((raw - 98303) / 4096.0f / 5f * 360f) - cart.ThBiasRightRear;
                    }
                    else {
                        cart.ActualThRightRear = (raw / 4096.0f / 5f * 360f) - cart.ThBiasRightRear;
                    }
                    MarkFeedbackReceived(ref cart.ActualThRightRearTimestamp, ref cart.ActualThRightRearSequence);
                    _wheelSpeedLogger.RecordSteeringAngleFeedback(0x18E, "RR", raw, cart.ActualThRightRear);
                },
                [0x701] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 1) return;
                    // Only the first byte is kept; AreAllNodesOperational reads these fields.
                    cart.LFLRemoteCode = p[0];
                },
                [0x702] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 1) return;
                    cart.LFRRemoteCode = p[0];
                },
                [0x703] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 1) return;
                    cart.RFLRemoteCode = p[0];
                },
                [0x704] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 1) return;
                    cart.RFRRemoteCode = p[0];
                },
                [0x705] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 1) return;
                    cart.LRLRemoteCode = p[0];
                },
                [0x706] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 1) return;
                    cart.LRRRemoteCode = p[0];
                },
                [0x707] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 1) return;
                    cart.RRLRemoteCode = p[0];
                },
                [0x708] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 1) return;
                    cart.RRRRemoteCode = p[0];
                },
                [0x709] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 1) return;
                    cart.LArmRemoteCode = p[0];
                },
                [0x70a] = msg =>
                {
                    var p = msg.Payload;
                    if (p == null || p.Length < 1) return;
                    cart.RArmRemoteCode = p[0];
                },
            };
        }

        /// <summary>
        /// Builds a standard-ID frame: remote frames get DLC 0, and data frames get DLC 8 whatever
        /// the payload length; a null payload becomes empty. It returns the bridge result without
        /// checking it, and needs cart.Bridge to be non-null, which Operation checks first.
        /// </summary>
        MCUSerialBridgeError SendCanFrame(byte port,ushort standardId, byte[]payload, bool RTR = false, uint timeout = 2)
        {

            CANMessage msg = new CANMessage
            {
                ID = standardId,
                RTR = RTR,
                DLC = RTR ? (byte)0 : (byte)8,
                Payload = payload ?? Array.Empty<byte>()
            };

            return cart.Bridge.WriteCAN(port,msg, timeout);
        }
    }
}
