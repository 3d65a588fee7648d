/*
 * Damps sudden jumps in the measured lateral offset (mm) and heading (deg) of the body during the
 * under-car phase, and scales the lateral and yaw parts of a velocity command to match. Apply
 * limits one value: while the remaining distance is above the free distance, it clamps the value
 * to a step around the previous output and then to a total limit. FilterBodyCommand runs Apply
 * separately for Y and heading, each with its own caller-held state. It then multiplies vy and
 * omega by the ratio of the limited value to the raw value and leaves vx unchanged.
 */
using VehicleMotionControl.Primitives;

namespace MultiWheelC.CarAccess
{
    /// <summary>
    /// 钻车阶段车身 y 轴(mm)与角度(deg)命令单次差分限位(防抓取感知瞬时跳变)。
    /// Y/TH 两次调用各用一份滤波状态(hasLast 依赖 remain 门控)。
    /// </summary>
    internal static class UnderCarYLimit
    {
        public static float Apply(
            float cmdValue, float remainMm, float freeRemainMm,
            float totalLimit, float stepLimit,
            ref float lastLimited, ref bool hasLastLimited)
        {
            // Non-finite inputs pass through unchanged and leave the state as it was.
            if (!float.IsFinite(cmdValue) || !float.IsFinite(remainMm)) return cmdValue;
            // At or inside the free distance the limiter is off, and the state is cleared so the
            // next active cycle starts without a step constraint.
            if (!(remainMm > freeRemainMm))
            {
                hasLastLimited = false;
                return cmdValue;
            }
            float v = cmdValue;
            // Negative limits are treated as zero.
            float step = System.Math.Max(0f, stepLimit);
            if (hasLastLimited)
                v = System.Math.Clamp(v, lastLimited - step, lastLimited + step);
            float total = System.Math.Max(0f, totalLimit);
            v = System.Math.Clamp(v, -total, total);
            lastLimited = v;
            hasLastLimited = true;
            return v;
        }

        /// <summary>
        /// 钻车末端跟线过滤：对车身 y/角度施加单次差分限位，
        /// 并按「限位后需求 / 原始需求」比例分别缩放速度命令 command 的 vy/omega 分量；
        /// 限位量越大缩放越小、vy/omega->0，压制横摆/横移。
        /// vx(前进) 分量原样不动。
        /// </summary>
        public static Twist2D FilterBodyCommand(
            Twist2D command,
            float bodyYMm, float bodyThDeg, float remainMm, float freeRemainMm,
            float yTotalLimitMm, float yStepLimitMm,
            float thTotalLimitDeg, float thStepLimitDeg,
            ref float lastLimitedY, ref bool hasLastLimitedY,
            ref float lastLimitedTh, ref bool hasLastLimitedTh)
        {
            float allowedY = Apply(bodyYMm, remainMm, freeRemainMm, yTotalLimitMm, yStepLimitMm, ref lastLimitedY, ref hasLastLimitedY);
            float allowedTh = Apply(bodyThDeg, remainMm, freeRemainMm, thTotalLimitDeg, thStepLimitDeg, ref lastLimitedTh, ref hasLastLimitedTh);

            // 按「限位后需求 / 原始需求」比例缩放 vy/omega，限位越大缩放越小，绝不反向。
            float scaleY = ScaleToward(allowedY, bodyYMm);
            // For example, bodyY = 20 mm limited to 12 mm gives a scale of 0.6, so vy = 0.1 m/s
            // becomes 0.06 m/s.
            float scaleTh = ScaleToward(allowedTh, bodyThDeg);
            double vyCmd = command.VyMetersPerSecond * scaleY;
            double omegaCmd = command.OmegaRadiansPerSecond * scaleTh;

            return new Twist2D(command.VxMetersPerSecond, vyCmd, omegaCmd);
        }

        // 限位后需求幅值相对原始需求幅值的比例。非有限值取 1；原始≈0 时允许≈0 取 0、否则取 1；
        // 符号不一致取 0(绝不反向注入)；比例大于 1 截为 1。
        private static float ScaleToward(float allowed, float desired)
        {
            if (!float.IsFinite(allowed) || !float.IsFinite(desired)) return 1f;
            // If the raw value is within 0.001 of zero, the ratio cannot be used. The scale is
            // then 0 if the limited value is also near zero, and 1 otherwise.
            if (System.Math.Abs(desired) <= 0.001f)
                return System.Math.Abs(allowed) <= 0.001f ? 0f : 1f;
            float k = allowed / desired;
            // A zero or negative ratio means the limited value is zero or has the opposite sign,
            // so the component is removed entirely.
            if (!(k > 0f)) return 0f;
            return k > 1f ? 1f : k;
        }
    }
}
