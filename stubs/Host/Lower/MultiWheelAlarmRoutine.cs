// Stand-in for the lower "cart" host's MDCSToolBox.Medulla.Chassis.MultiWheel.MultiWheelAlarmRoutine<T> (see README.md,
// "Stand-ins"): collects the alarms SetOtherAlarms registers into AlarmLevel and AlarmInfo.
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
