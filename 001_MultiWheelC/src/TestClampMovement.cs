/*
 * Runs clamp arm movement tests. Each test reads both arm limit positions, builds a ClampToTarget
 * movement and blocks while a DriveTask runs it. ClampToTarget makes one PID controller per arm,
 * with the arm's actual position as feedback. Every cycle it writes the PID outputs into the
 * shared arm speed fields, and it stops when both arms arrive or the timeout passes. The test
 * class and the movement share the speed fields through Self, and both set them to 0 on every exit
 * path. The two sealed classes differ only in whether they target the upper or lower limits.
 */
using System;
using System.Collections.Generic;
using ClumsyCore;
using ClumsyCore.Pilot;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC;
/// <summary>
/// 通用夹臂运动测试基类：仅需配置 Close 是「夹紧 / 打开」即可派生两个独立用例
/// 测试运动参数：开始后停止 夹具夹紧/打开
/// </summary>
public abstract class ClampMovementTestBase : MovementTest
{
    /// <summary>
    /// Copied into ClampToTarget.TimeoutSeconds. A value of 0 or less turns the timeout off there.
    /// </summary>
    public float TimeoutSeconds = 30.0f;
    /// <summary>要测试的夹臂动作：true=夹紧，false=打开</summary>
    protected abstract bool Close { get; }

    /// <summary>
    /// Holds the task currently being waited on, so TestStop can reach and stop it.
    /// </summary>
    private DriveTask? _task;

    /// <summary>
    /// The flow is: pick the targets, stop anything still running, start a new DriveTask over
    /// ClampToTarget.Get(), and wait for it. Whatever the outcome, the arm speeds end at 0.
    /// </summary>
    public override void Test()
    {
        // Closing targets the upper limit positions and opening targets the lower ones.
        int leftTarget = Close ? MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LeftArmUpperPos : MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.LeftArmLowerPos;
        int rightTarget = Close ? MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RightArmUpperPos : MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.RightArmLowerPos;

        if (float.IsNaN(leftTarget) || float.IsInfinity(leftTarget) || float.IsNaN(rightTarget) || float.IsInfinity(rightTarget))
        {
            Console.WriteLine("夹臂目标位置无效，取消夹臂运动测试。");
            return;
        }

        // Stops any task left from an earlier run and zeroes both speeds before the new movement
        // starts, so two loops never write the speeds at once.
        TestStop();

        Console.WriteLine("开始夹臂" + (Close ? "夹紧" : "打开") + "测试：" + $"左目标={leftTarget}，右目标={rightTarget}");

        var moveTo = new ClampToTarget
        {
            LeftClampTarget = leftTarget,
            RightClampTarget = rightTarget,
            TimeoutSeconds = TimeoutSeconds,
        };

        // The task is stored in _task before Wait, so TestStop can stop it while this call is
        // still blocked.
        var task = new DriveTask(moveTo.Get());
        _task = task;
        try
        {
            task.Wait();
        }
        finally
        {
            // Zeroes the speeds even if Wait throws.
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedLeftArm = 0.0f;
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedRightArm = 0.0f;
            // Clears _task only if it still points to this run's task. If TestStop has already
            // cleared it, or a later run has stored its own task, that value is left alone.
            if (ReferenceEquals(_task, task))
                _task = null;
        }
    }

    /// <summary>
    /// Stops the running task if there is one, then zeroes both arm speeds directly. The speeds are
    /// zeroed even when no task is running.
    /// </summary>
    public override void TestStop()
    {
        _task?.Stop();
        _task = null;
        MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedLeftArm = 0.0f;
        MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedRightArm = 0.0f;
    }
}

/// <summary>夹臂关闭测试</summary>
[MovementTest(name = "夹臂关闭测试")]
public sealed class TestClampCloseMovement : ClampMovementTestBase
{
    /// <summary>
    /// Closing targets LeftArmUpperPos and RightArmUpperPos.
    /// </summary>
    protected override bool Close => true;
}

/// <summary>夹臂启动测试</summary>
[MovementTest(name = "夹臂启动测试")]
public sealed class TestClampOpenMovement : ClampMovementTestBase
{
    /// <summary>
    /// Opening targets LeftArmLowerPos and RightArmLowerPos.
    /// </summary>
    protected override bool Close => false;
}

/// <summary>
/// 驱动夹臂运动到目标位置运动的实现
/// 测试运动参数：目标位置和超时时间
/// 开始后停止 夹具夹紧/打开
/// </summary>
public class ClampToTarget : MovementDefinition
{
    /// <summary>
    /// These defaults are read from Conf when the object is created, so a later change to the
    /// config does not affect an existing instance.
    /// </summary>
    public float MaxClampSpeed = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.MaxClampSpeed;
    public float LeftClampTarget = 0.0f;      // 左夹臂目标位置
    public float RightClampTarget = 0.0f;     // 右夹臂目标位置
    public float TimeoutSeconds = 30.0f;

    // 左右夹臂 PID 参数
    public float ClampKp = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.ClampControlKp;
    public float ClampKi = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.ClampControlKi;
    public float ClampKd = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.ClampControlKd;
    public float ClampMaxI = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.ClampControlMaxI;
    public float ClampSpeedAcc = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.ClampControlSpeedAcc;
    public float ClampDeadZone = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf.ClampControlDeadZone;  //死区
    private MDCSToolBox.Commons.Controllers.PIDController? leftpid;
    private MDCSToolBox.Commons.Controllers.PIDController? rightpid;

    /// <summary>
    /// Each enumeration step runs one control cycle and yields true. The sequence ends when both
    /// arms report arrival or the timeout passes. The finally block zeroes both speeds on arrival,
    /// on timeout, on an exception, and when the enumerator is disposed early.
    /// </summary>
    public override IEnumerable<bool> Get()
    {
        try
        {
            // The lambda reads ActualPosLeftArm each time the controller evaluates it, so every
            // GetResponse call sees the latest position.
            leftpid = new MDCSToolBox.Commons.Controllers.PIDController(() => MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.ActualPosLeftArm, ClampKp, ClampKi, ClampKd, ClampMaxI, ClampDeadZone, MaxClampSpeed, -1)
            {
                SpeedAccPerSec = ClampSpeedAcc
            };
            rightpid = new MDCSToolBox.Commons.Controllers.PIDController(() => MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.ActualPosRightArm, ClampKp, ClampKi, ClampKd, ClampMaxI, ClampDeadZone, MaxClampSpeed, -1)
            {
                SpeedAccPerSec = ClampSpeedAcc
            };

            // PID 循环
            var startTime = DateTime.UtcNow;

            while (true)
            {
                // For example, with TimeoutSeconds = 30, the loop quits on the first cycle that
                // starts more than 30 s after startTime. With 0 it never times out.
                if (TimeoutSeconds > 0.0f
                    && (DateTime.UtcNow - startTime).TotalSeconds > TimeoutSeconds)
                {
                    Console.WriteLine($"夹臂运动超时({TimeoutSeconds:F1}s)，" +
                        "停止左右夹臂。");
                    // Timing out ends the sequence the same way arrival does, with no exception.
                    // The only difference is that the arrival message is not printed.
                    yield break;
                }

                float leftspeed = leftpid.GetResponse(LeftClampTarget);
                float rightspeed = rightpid.GetResponse(RightClampTarget);
                Console.WriteLine($"left arm speed:{leftspeed}  " + $"right arm speed:{rightspeed}");

                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedLeftArm = leftspeed;
                MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedRightArm = rightspeed;
                // Arrival is checked after the speeds are written. An arm that has arrived is
                // forced to 0 while the other arm keeps its PID speed.
                bool leftArrived = leftpid.IsArrived();
                bool rightArrived = rightpid.IsArrived();
                if (leftArrived) MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedLeftArm = 0.0f;
                if (rightArrived) MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedRightArm = 0.0f;
                if (leftArrived && rightArrived)
                    break;

                // Yielding true hands control back to the DriveTask between cycles.
                yield return true;
            }

            Console.WriteLine($"left clamp to target:{LeftClampTarget}  " + $"right clamp to target:{RightClampTarget}");
        }
        finally
        {
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedLeftArm = 0.0f;
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Self.SpeedRightArm = 0.0f;
        }
        yield break;
    }
}
