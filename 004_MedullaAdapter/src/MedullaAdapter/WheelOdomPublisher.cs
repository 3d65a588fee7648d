/*
 * Integrates the cart's measured body velocity into a planar pose in mm and degrees and publishes
 * each update as a binary record on the wheel_odom feed. Update checks the feedback, clamps the
 * time step, and restarts timing after any invalid cycle. It rejects heading jumps and non-finite
 * poses, then calls Post. Post serialises into a reused 256-byte buffer, posts an exact-length
 * copy, and mirrors the pose and counter onto the cart. Invalid cycles keep the accumulated pose;
 * they only force the next valid cycle to start with dt = 0.
 */
using System;
using System.IO;
using CommonUsage.Mathematics;
using FundamentalLib;

namespace MedullaAdapter
{
    /// <summary>同旧 WheelOdom：发布万向轮真实聚合位姿，而不是虚拟期望位姿。</summary>
    internal sealed class WheelOdomPublisher
    {
        internal const string FeedName = "wheel_odom";
        private const double MaxStepSeconds = 0.100;
        private const float MaxHeadingStepDegrees = 5f;
        private readonly byte[] _buffer = new byte[256];
        private DObject? _feed;
        private float _x;
        private float _y;
        private float _th;
        private bool _haveValidMotion;
        /// <summary>
        /// UtcNow ticks taken whenever integration restarts, published as the start timestamp.
        /// </summary>
        private long _startingTick;
        /// <summary>
        /// The first message carries 0; it is incremented only after a successful post.
        /// </summary>
        private long _counter;

        internal void Update(ParkingCartDefinition cart, double elapsedSeconds)
        {
            try
            {
                if (!(cart.ActualBodyVelocityValid
                    && float.IsFinite(cart.ActualBodyVx)
                    && float.IsFinite(cart.ActualBodyVy)
                    && float.IsFinite(cart.ActualBodyOmega)))
                {
                    // Clearing the flag makes the next valid call restart with dt = 0 and a fresh
                    // start tick.
                    _haveValidMotion = false;
                    cart.WheelOdomStatus = "Wheel feedback velocity invalid";
                    return;
                }

                double dt = elapsedSeconds;
                // A first valid sample or a gap over 0.2 s restarts with no motion, so 0.25 s
                // reposts the unchanged pose. Steps between 0.1 and 0.2 s are clamped, so 0.15 s
                // becomes 0.1 s.
                if (!_haveValidMotion || !double.IsFinite(dt) || dt <= 0 || dt > 0.2)
                {
                    _startingTick = DateTime.UtcNow.Ticks;
                    _haveValidMotion = true;
                    dt = 0;
                }
                else if (dt > MaxStepSeconds) dt = MaxStepSeconds;

                // Converts rad/s over dt into degrees; at 1 rad/s and 0.1 s this is about 5.73°,
                // which exceeds the 5° limit and is rejected.
                float dth = (float)(cart.ActualBodyOmega * dt * 180 / Math.PI);
                if (Math.Abs(dth) > MaxHeadingStepDegrees)
                {
                    _haveValidMotion = false;
                    cart.WheelOdomStatus = "Wheel heading step too large";
                    return;
                }
                // Metres become millimetres: 0.5 m/s over 0.05 s gives 25 mm.
                float dx = cart.ActualBodyVx * (float)dt * 1000f;
                float dy = cart.ActualBodyVy * (float)dt * 1000f;
                // Combines the step with the current pose through CommonMath.Transform2D.
                var pose = CommonMath.Transform2D(Tuple.Create(_x, _y, _th), Tuple.Create(dx, dy, dth));
                if (!float.IsFinite(pose.Item1) || !float.IsFinite(pose.Item2) || !float.IsFinite(pose.Item3))
                {
                    _haveValidMotion = false;
                    cart.WheelOdomStatus = "Wheel odometry pose invalid";
                    return;
                }
                _x = pose.Item1; _y = pose.Item2; _th = CommonMath.RoundTh(pose.Item3);
                Post(cart);
            }
            catch (Exception ex)
            {
                // Failures in Post, including overflow of the fixed buffer, end up here and force
                // a restart.
                _haveValidMotion = false;
                cart.WheelOdomStatus = "Wheel odometry publish failed: " + ex.Message;
            }
        }

        private void Post(ParkingCartDefinition cart)
        {
            _feed ??= new DObject(FeedName, 1024);
            int count;
            using (var stream = new MemoryStream(_buffer))
            using (var writer = new BinaryWriter(stream))
            {
                // MedullaCore 序列约定：扫描名、counter、各项有效标志、新鲜度、起始时戳、x/y/z/th/v/w。
                writer.Write(FeedName);
                writer.Write(_counter);
                writer.Write(true);             // x 有效
                writer.Write(true);             // y 有效
                writer.Write(false);            // z 无效
                writer.Write(true);             // th 有效
                writer.Write(true);             // 速度有效
                writer.Write(false);            // 逐项时戳列表为空
                writer.Write(_startingTick);
                writer.Write(_x);
                writer.Write(_y);
                writer.Write(0f);
                writer.Write(_th);
                // v、w 与位姿同单位：mm/s、°/s。
                writer.Write(cart.ActualBodyVx * 1000f);
                writer.Write((float)(cart.ActualBodyOmega * 180 / Math.PI));
                // The stream position gives the bytes written; the MemoryStream over the fixed
                // array cannot grow, so an oversized record throws.
                count = (int)stream.Position;
            }
            // A fresh array per message lets the shared buffer be overwritten on the next call.
            var message = new byte[count];
            Buffer.BlockCopy(_buffer, 0, message, 0, count);
            _feed!.Post(message, false);
            cart.WheelOdomX = _x; cart.WheelOdomY = _y; cart.WheelOdomTh = _th;
            // The counter is mirrored before it is incremented, so the cart shows the value just
            // sent.
            cart.WheelOdomCounter = _counter; cart.WheelOdomStatus = "已发送";
            _counter++;
        }
    }
}
