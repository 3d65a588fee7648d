/*
 * Checks the cart rules the jobs depend on by driving ParkingCartDefinition and CartDefinition
 * directly and asserting on the results. The tests share CartDefinition's static priority fields,
 * so the first test puts them back to zero and an empty description before it ends. The "CartHost"
 * collection keeps these tests from running in parallel with other tests in that collection.
 */
using System.Diagnostics;
using System.Reflection;
using CartActivator;
using MedullaAdapter;

namespace Robotics.Tests.MedullaAdapter;

/// <summary>The rules the cart's jobs rest on: control-source priority, reset handover, alarm levels.</summary>
[Collection("CartHost")]
public class CartRuleTests
{
    [Fact]
    public void VirtualCommandIsCurrentOnlyWhileItsPriorityHoldsTheCart()
    {
        // The check is private, so the test reaches it by reflection and passes the latest command
        // together with the current timestamp.
        var isCurrent = typeof(MotorRoutine).GetMethod("IsVirtualCommandCurrent", BindingFlags.NonPublic | BindingFlags.Static);
        bool Current(ParkingCartDefinition cart) => (bool)isCurrent.Invoke(null, new object[] { cart.LatestVirtualManualCommand, Stopwatch.GetTimestamp() });
        var cart = new ParkingCartDefinition();
        // Priority 3 is taken while nothing holds the cart, so a command submitted next counts as
        // current.
        Assert.True(CartDefinition.testPriority(3, "ManualController"));
        cart.SubmitVirtualManualCommand(ParkingCartDefinition.ManualControlMode.Normal, 0, 0.5f, 0.2f, 0);
        Assert.True(Current(cart));
        // A higher priority (5) takes over the cart, and the earlier command stops being current.
        Assert.True(CartDefinition.testPriority(5, "TransmitterMode"));
        Assert.False(Current(cart));
        cart.SubmitVirtualManualCommand(ParkingCartDefinition.ManualControlMode.Normal, 0, 0.5f, 0.2f, 0);
        // With 5 still holding, a request at 3 is refused.
        Assert.False(CartDefinition.testPriority(3, "ManualController"));
        // This puts the shared static priority back to none. It also shows that a command
        // submitted while no priority holds is not current.
        CartDefinition.currentPriority = 0;
        CartDefinition.currentPriorityDesc = "";
        cart.SubmitVirtualManualCommand(ParkingCartDefinition.ManualControlMode.Normal, 0, 0.5f, 0.2f, 0);
        Assert.False(Current(cart));
    }

    [Fact]
    public void ResetHandoverNeedsCOnlineThroughoutAMatchingAckAndNoClampMotion()
    {
        var cart = new ParkingCartDefinition { MotionResetSupported = true };
        cart.BeginMotionReset();
        Assert.False(cart.ObserveMotionResetAcknowledgement());
        cart.MotionResetAcknowledgedSequence = cart.MotionResetSequence;
        cart.ClampMotionAllowedFromC = true;
        // A matching acknowledgement still fails while C allows clamp motion.
        Assert.False(cart.ObserveMotionResetAcknowledgement());
        cart.ClampMotionAllowedFromC = false;
        Assert.True(cart.ObserveMotionResetAcknowledgement());

        // Here support turns on only after the reset has begun. Even a matching acknowledgement is
        // then refused, and the sequence ends at 2.
        var late = new ParkingCartDefinition();
        late.BeginMotionReset();
        late.MotionResetSupported = true;
        late.MotionResetAcknowledgedSequence = late.MotionResetSequence;
        Assert.False(late.ObserveMotionResetAcknowledgement());
        Assert.Equal(2, late.MotionResetSequence);
    }

    [Fact]
    public void OnlyEmergencyInterlockFaultOrAlarmLevelTwoIsAFault()
    {
        var cart = new ParkingCartDefinition { AlarmInfo = "左夹臂驱动报警" };
        // The e-stop reason wins over a level-2 alarm.
        Assert.Equal("急停", cart.ReadOperatorFaultReason(true, 2));
        Assert.Equal("二级报警：左夹臂驱动报警", cart.ReadOperatorFaultReason(false, 2));
        Assert.Null(cart.ReadOperatorFaultReason(false, 1));
        cart.WaitStart = true;
        cart.WheelArmInterlockStage = 2;
        // With WaitStart set, Starting takes precedence over the interlock stage.
        Assert.Equal(OperatorCondition.Starting, cart.ReadOperatorStatus().Condition);
        cart.WaitStart = false;
        Assert.Equal(OperatorCondition.ArmInterlock, cart.ReadOperatorStatus().Condition);
    }
}
