// Stand-in for the lower "cart" host's MDCSToolBox.Medulla.Chassis.MultiWheel.MultiWheelAlarmRoutine<T> (see README.md,
// "Stand-ins"): raises level-2 alarms for the base fields it owns (EmergencyPressed, the wheel drives' *ErrorCode) and
// collects them with the alarms SetOtherAlarms registers into AlarmLevel and AlarmInfo.
using CartActivator;

namespace MDCSToolBox.Medulla.Chassis.MultiWheel;

public abstract class MultiWheelAlarmRoutine<T> : LadderLogic<T> where T : MultiWheelCartDefinition
{
    private readonly List<(string Text, int Level, Func<bool> Condition)> _alarms = new();
    private bool _initialized;

    /// <summary>Registers an alarm: while condition holds, the cart is at least at level (1 warning, 2 stop).</summary>
    public void AddAlarm(string text, int level, Func<bool> condition) => _alarms.Add((text, level, condition));

    public virtual void SetOtherAlarms() { }

    public override void Operation(int iteration)
    {
        if (!_initialized)
        {
            _initialized = true;
            AddAlarm("急停", 2, () => cart.EmergencyPressed != 0);
            AddAlarm("左前左轮驱动报警", 2, () => cart.LeftFrontLeftErrorCode != 0);
            AddAlarm("左前右轮驱动报警", 2, () => cart.LeftFrontRightErrorCode != 0);
            AddAlarm("左后左轮驱动报警", 2, () => cart.LeftRearLeftErrorCode != 0);
            AddAlarm("左后右轮驱动报警", 2, () => cart.LeftRearRightErrorCode != 0);
            AddAlarm("右前左轮驱动报警", 2, () => cart.RightFrontLeftErrorCode != 0);
            AddAlarm("右前右轮驱动报警", 2, () => cart.RightFrontRightErrorCode != 0);
            AddAlarm("右后左轮驱动报警", 2, () => cart.RightRearLeftErrorCode != 0);
            AddAlarm("右后右轮驱动报警", 2, () => cart.RightRearRightErrorCode != 0);
            SetOtherAlarms();
        }
        int level = 0;
        var texts = new List<string>();
        foreach (var alarm in _alarms)
        {
            bool active;
            try { active = alarm.Condition(); }
            catch (Exception ex) { active = true; texts.Add(alarm.Text + "：" + ex.Message); level = Math.Max(level, alarm.Level); continue; }
            if (!active) continue;
            level = Math.Max(level, alarm.Level);
            texts.Add(alarm.Text);
        }
        cart.AlarmLevel = level;
        cart.AlarmInfo = string.Join("；", texts);
    }
}
