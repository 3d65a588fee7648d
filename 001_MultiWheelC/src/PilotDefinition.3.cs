/*
 * Factory methods on nested classes of `PilotDefinition` that wrap one movement step in a new nav
 * object and return it. They cover switching to track or energy navigation and in-place rotation
 * under energy or parking navigation. Optional float parameters use NaN to mean "not given": a NaN
 * leaves the step's own default, which may itself fall back to the pilot config. Alignment
 * tolerance is converted to radians for the nav-switch steps but passed in degrees to
 * `MultiWheelRotateInPlace`. No overload sets `FeedbackMode` or `StateProvider`, so rotations
 * built here use the default absolute-heading mode.
 */
using System;
using ClumsyCore.CoreUtility.Planners;
using ClumsyCore.Pilot;
using MDCSToolBox.Commons.Controllers;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;
using MDCSToolBox.Clumsy.Pilot.MultiWheel.Core;
using MDCSToolBox.Clumsy.Pilot;
using MDCSToolBox.Core.ModuleManager;
using MDCSToolBox.Core.Config;
using CommonUsage.Chassis;
using CommonUsage.Chassis.Chassis;
using CommonUsage.Chassis.Segment;
using MDCSToolBox;
using CommonUsage.Chassis.MultiWheel;
using CommonUsage.Chassis.MultiWheel.Core;
using FundamentalLib.CoordSystem;
using FundamentalLib.MessageProcess;
using FundamentalLib.Utilities.Geometry;
using FundamentalLib.Utilities.TimeProcess;
using ClumsyCore.CoreUtility;
using ClumsyCore.Pilot.MultiWheel;

namespace MultiWheelC
{
    /// <summary>
    /// MultiWheel系列机的交接代码
    /// </summary>
    public static partial class PilotDefinition
    {
        public partial class TrackNav
        {
            /// <summary>
            /// The chassis argument, possibly null, goes straight to the step's constructor.
            /// </summary>
            public MultiWheelC.MultiWheelTrackNav ChangeTrackingNav(CommonUsage.Chassis.MultiWheelChassis chassis = null, float wheelAlignmentToleranceDegrees = float.NaN)
            {
                MultiWheelTrackNav re = new();
                MultiWheelC.ChangeTrackingNav change = new(chassis);
                re.MovementDefinitions.Add(change);
                if (!float.IsNaN(wheelAlignmentToleranceDegrees))
                {
                    // Degrees to radians, so 5° becomes 5 / 180 × π ≈ 0.0873 rad.
                    change.WheelAlignmentTolerance = wheelAlignmentToleranceDegrees / 180f * (float)Math.PI;
                }
                return re;
            }
        }

        public partial class EnergyNav
        {
            /// <summary>
            /// A null `setSelfAsNextNav` is treated as true, so only an explicit false passes
            /// anything different to the step.
            /// </summary>
            public MultiWheelC.MultiWheelEnergyNav ChangeEnergyNav(bool? setSelfAsNextNav = true, float wheelAlignmentToleranceDegrees = float.NaN)
            {
                MultiWheelEnergyNav re = new();
                if (!setSelfAsNextNav.HasValue)
                {
                    setSelfAsNextNav = true;
                }
                MultiWheelC.ChangeEnergyNav change = new(setSelfAsNextNav);
                re.MovementDefinitions.Add(change);
                if (!float.IsNaN(wheelAlignmentToleranceDegrees))
                {
                    change.WheelAlignmentTolerance = wheelAlignmentToleranceDegrees / 180f * (float)Math.PI;
                }
                return re;
            }

            /// <summary>
            /// Without `ThetaReader`, heading comes from the step's state provider. An unset
            /// tolerance stays null, so the config value is used.
            /// </summary>
            public MultiWheelC.MultiWheelEnergyNav RotateInPlace(float angleTarget, float wheelAlignmentToleranceDegrees = float.NaN, float wheelAlignmentStableSeconds = float.NaN, float wheelAlignmentTimeoutSeconds = float.NaN, float minimumAngularSpeedDegreesPerSecond = float.NaN, float rotationTimeoutSeconds = float.NaN)
            {
                MultiWheelEnergyNav re = new();
                MultiWheelRotateInPlace change = new()
                {
                    AngleTarget = angleTarget
                };
                if (!float.IsNaN(wheelAlignmentToleranceDegrees))
                {
                    change.WheelAlignmentToleranceDegrees = wheelAlignmentToleranceDegrees;
                }
                // NaN keeps the field defaults of 0.3 s stable time and 10 s alignment timeout.
                if (!float.IsNaN(wheelAlignmentStableSeconds)) change.WheelAlignmentStableSeconds = wheelAlignmentStableSeconds;
                if (!float.IsNaN(wheelAlignmentTimeoutSeconds)) change.WheelAlignmentTimeoutSeconds = wheelAlignmentTimeoutSeconds;
                if (!float.IsNaN(minimumAngularSpeedDegreesPerSecond)) change.MinimumAngularSpeedDegreesPerSecond = minimumAngularSpeedDegreesPerSecond;
                if (!float.IsNaN(rotationTimeoutSeconds)) change.RotationTimeoutSeconds = rotationTimeoutSeconds;
                re.MovementDefinitions.Add(change);
                return re;
            }

            /// <summary>
            /// `thetaRead` must return degrees; if it is null, heading falls back to the state
            /// provider.
            /// </summary>
            public MultiWheelC.MultiWheelEnergyNav RotateInPlace(Func<float> thetaRead, float angleTarget, float wheelAlignmentToleranceDegrees = float.NaN, PilotConfig conf = null, float wheelAlignmentStableSeconds = float.NaN, float wheelAlignmentTimeoutSeconds = float.NaN, float minimumAngularSpeedDegreesPerSecond = float.NaN, float rotationTimeoutSeconds = float.NaN)
            {
                MultiWheelEnergyNav re = new();
                MultiWheelRotateInPlace change = new()
                {
                    AngleTarget = angleTarget,
                    ThetaReader = thetaRead,
                };
                if (!float.IsNaN(wheelAlignmentToleranceDegrees))
                {
                    change.WheelAlignmentToleranceDegrees = wheelAlignmentToleranceDegrees;
                }
                if (!float.IsNaN(wheelAlignmentStableSeconds)) change.WheelAlignmentStableSeconds = wheelAlignmentStableSeconds;
                if (!float.IsNaN(wheelAlignmentTimeoutSeconds)) change.WheelAlignmentTimeoutSeconds = wheelAlignmentTimeoutSeconds;
                if (!float.IsNaN(minimumAngularSpeedDegreesPerSecond)) change.MinimumAngularSpeedDegreesPerSecond = minimumAngularSpeedDegreesPerSecond;
                if (!float.IsNaN(rotationTimeoutSeconds)) change.RotationTimeoutSeconds = rotationTimeoutSeconds;
                // 赋值参数
                if (conf != null)
                {
                    // The lambda reads `conf` when `Get` calls it, so values current at rotation
                    // start are used, not those at build time. The mapping matches the default
                    // `Get` builds from the global config, with `InPlaceRotateArriveDeg` used as
                    // the dead zone.
                    change.PidparamsRead = () => new PIDParams()
                    {
                        DeadZone = conf.InPlaceRotateArriveDeg,
                        Kp = conf.InPlaceRotateKp,
                        Ki = conf.InPlaceRotateKi,
                        Kd = conf.InPlaceRotateKd,
                        MaxI = conf.InPlaceRotateMaxI,
                        OutputUpperThreshold = conf.InPlaceRotateMaxSpeed,
                        SpeedAccPerSec = conf.InPlaceRotateAcc,
                    };
                }
                re.MovementDefinitions.Add(change);
                return re;
            }
        }

        public partial class ParkingNav
        {
            /// <summary>
            /// Same as the energy-nav overload except for the wrapper type returned.
            /// </summary>
            public MultiWheelC.MultiWheelParkingNav RotateInPlace(float angleTarget, float wheelAlignmentToleranceDegrees = float.NaN, float wheelAlignmentStableSeconds = float.NaN, float wheelAlignmentTimeoutSeconds = float.NaN, float minimumAngularSpeedDegreesPerSecond = float.NaN, float rotationTimeoutSeconds = float.NaN)
            {
                MultiWheelParkingNav re = new();
                MultiWheelRotateInPlace change = new()
                {
                    AngleTarget = angleTarget
                };
                if (!float.IsNaN(wheelAlignmentToleranceDegrees))
                {
                    change.WheelAlignmentToleranceDegrees = wheelAlignmentToleranceDegrees;
                }
                if (!float.IsNaN(wheelAlignmentStableSeconds)) change.WheelAlignmentStableSeconds = wheelAlignmentStableSeconds;
                if (!float.IsNaN(wheelAlignmentTimeoutSeconds)) change.WheelAlignmentTimeoutSeconds = wheelAlignmentTimeoutSeconds;
                if (!float.IsNaN(minimumAngularSpeedDegreesPerSecond)) change.MinimumAngularSpeedDegreesPerSecond = minimumAngularSpeedDegreesPerSecond;
                if (!float.IsNaN(rotationTimeoutSeconds)) change.RotationTimeoutSeconds = rotationTimeoutSeconds;
                re.MovementDefinitions.Add(change);
                return re;
            }

            /// <summary>
            /// Same as the energy-nav `thetaRead` overload; a null `conf` leaves `PidparamsRead`
            /// unset, so the global config is used.
            /// </summary>
            public MultiWheelC.MultiWheelParkingNav RotateInPlace(Func<float> thetaRead, float angleTarget, float wheelAlignmentToleranceDegrees = float.NaN, PilotConfig conf = null, float wheelAlignmentStableSeconds = float.NaN, float wheelAlignmentTimeoutSeconds = float.NaN, float minimumAngularSpeedDegreesPerSecond = float.NaN, float rotationTimeoutSeconds = float.NaN)
            {
                MultiWheelParkingNav re = new();
                MultiWheelRotateInPlace change = new()
                {
                    AngleTarget = angleTarget,
                    ThetaReader = thetaRead
                };
                if (!float.IsNaN(wheelAlignmentToleranceDegrees))
                {
                    change.WheelAlignmentToleranceDegrees = wheelAlignmentToleranceDegrees;
                }
                if (!float.IsNaN(wheelAlignmentStableSeconds)) change.WheelAlignmentStableSeconds = wheelAlignmentStableSeconds;
                if (!float.IsNaN(wheelAlignmentTimeoutSeconds)) change.WheelAlignmentTimeoutSeconds = wheelAlignmentTimeoutSeconds;
                if (!float.IsNaN(minimumAngularSpeedDegreesPerSecond)) change.MinimumAngularSpeedDegreesPerSecond = minimumAngularSpeedDegreesPerSecond;
                if (!float.IsNaN(rotationTimeoutSeconds)) change.RotationTimeoutSeconds = rotationTimeoutSeconds;
                // 赋值参数
                if (conf != null)
                {
                    // Evaluated lazily at rotation start, like the energy-nav version.
                    change.PidparamsRead = () => new PIDParams()
                    {
                        DeadZone = conf.InPlaceRotateArriveDeg,
                        Kp = conf.InPlaceRotateKp,
                        Ki = conf.InPlaceRotateKi,
                        Kd = conf.InPlaceRotateKd,
                        MaxI = conf.InPlaceRotateMaxI,
                        OutputUpperThreshold = conf.InPlaceRotateMaxSpeed,
                        SpeedAccPerSec = conf.InPlaceRotateAcc,
                    };
                }
                re.MovementDefinitions.Add(change);
                return re;
            }
        }
    }
}
