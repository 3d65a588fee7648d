/*
 * Collects startup status for ten drive nodes as bitmasks, with bit n for node n, from named field
 * values passed to Add. Guard codes and error codes update separate masks, and three flags
 * summarize the rest. Because this is a struct, updates made through a copy are lost.
 */
namespace MedullaAdapter;

internal struct StartupDriverFeedback {
    internal int Guards, OperationalGuards, Errors, NodeGuardFaults, HealthyDrivers;
    internal bool? EmergencyReleased;
    internal bool OtherFault;
    internal bool MotionObserved;

    internal void AddGuard(int node, int code) {
        int bit = 1 << node;
        Guards |= bit;
        // The node's bit is cleared and then set only for code 0x5 or 0x85, so the latest report
        // decides; & binds tighter than |.
        OperationalGuards = OperationalGuards & ~bit | (code is 0x5 or 0x85 ? bit : 0);
    }

    internal void AddError(int node, int code) {
        int bit = 1 << node;
        Errors |= bit;
        NodeGuardFaults = NodeGuardFaults & ~bit | (code == 0x0E20 ? bit : 0);
        HealthyDrivers = HealthyDrivers & ~bit | (code == 0 ? bit : 0);
        // OtherFault stays true once any code other than 0 or 0x0E20 has been seen.
        OtherFault |= code != 0 && code != 0x0E20;
    }

    internal void Add(string field, object value) {
        float number;
        if (value is float) {
            number = (float)value;
            // For example, 20 (0x14) sets the flag, while a value outside 0–255 or one without bit
            // 0x10 clears it.
            if (field == "test") EmergencyReleased = number is >= 0 and <= 255 && ((int)number & 0x10) != 0;
            else if (field is "ActualSpeedLeftFrontLeft" or "ActualSpeedLeftFrontRight" or "ActualSpeedRightFrontLeft"
                or "ActualSpeedRightFrontRight" or "ActualSpeedLeftRearLeft" or "ActualSpeedLeftRearRight"
                or "ActualSpeedRightRearLeft" or "ActualSpeedRightRearRight")
                MotionObserved |= !float.IsFinite(number) || Math.Abs(number) > 0.02F;
            return;
        }
        int node = field switch {
            "LFLRemoteCode" or "LeftFrontLeftErrorCode" => 0,
            "LFRRemoteCode" or "LeftFrontRightErrorCode" => 1,
            "RFLRemoteCode" or "RightFrontLeftErrorCode" => 2,
            "RFRRemoteCode" or "RightFrontRightErrorCode" => 3,
            "LRLRemoteCode" or "LeftRearLeftErrorCode" => 4,
            "LRRRemoteCode" or "LeftRearRightErrorCode" => 5,
            "RRLRemoteCode" or "RightRearLeftErrorCode" => 6,
            "RRRRemoteCode" or "RightRearRightErrorCode" => 7,
            "LArmRemoteCode" or "LeftArmErrorCode" => 8,
            "RArmRemoteCode" or "RightArmErrorCode" => 9,
            _ => -1,
        };
        if (node < 0) return;
        // Only a byte value counts as a guard code and only an int as an error code; other types
        // are ignored.
        if (value is byte guard) AddGuard(node, guard);
        else if (value is int error) AddError(node, error);
    }
}
