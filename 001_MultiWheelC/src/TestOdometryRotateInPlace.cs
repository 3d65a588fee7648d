/*
 * Yaw comes from integrating pilot.ActualBodyOmega with the trapezoid rule over stopwatch time
 * between calls, and the first call only starts the clock and returns 0. For example, ω readings
 * of 0.1 and then 0.3 rad/s taken 0.5 s apart add 0.1 rad.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC;

/// <summary>Rotates using the integrated actual body angular velocity.</summary>
public sealed class TestOdometryRotateInPlace : RotateInPlaceTestBase
{
	protected override Func<double> CreateYawReader()
	{
		var pilot = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self;
		var clock = new System.Diagnostics.Stopwatch();
		double accumulatedYaw = 0;
		double previousOmega = 0;
		return () =>
		{
			var omega = (double)pilot.ActualBodyOmega;
			if (clock.IsRunning)
				accumulatedYaw += 0.5 * (previousOmega + omega) * clock.Elapsed.TotalSeconds;
			previousOmega = omega;
			clock.Restart();
			return accumulatedYaw;
		};
	}
}
