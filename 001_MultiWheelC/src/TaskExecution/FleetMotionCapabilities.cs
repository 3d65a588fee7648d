/*
 * Holds one vehicle's id, its wheel modules and its linear acceleration and deceleration limits.
 * It is built only through Create, which checks the inputs and freezes the wheel list.
 */
namespace MultiWheelC.TaskExecution;

/// <summary>One vehicle's frozen motion capabilities for FleetGo planning.</summary>
public sealed class FleetMotionCapabilities
{
    /// <summary>
    /// Private so that every instance passes the checks in Create.
    /// </summary>
    private FleetMotionCapabilities(int vehicleId, IReadOnlyList<FleetWheelCapabilities> wheels,
        double maximumLinearAccelerationMetersPerSecondSquared, double maximumLinearDecelerationMetersPerSecondSquared)
    {
        VehicleId = vehicleId;
        Wheels = wheels;
        MaximumLinearAccelerationMetersPerSecondSquared = maximumLinearAccelerationMetersPerSecondSquared;
        MaximumLinearDecelerationMetersPerSecondSquared = maximumLinearDecelerationMetersPerSecondSquared;
    }

    public int VehicleId { get; }
    public IReadOnlyList<FleetWheelCapabilities> Wheels { get; }
    public double MaximumLinearAccelerationMetersPerSecondSquared { get; }
    public double MaximumLinearDecelerationMetersPerSecondSquared { get; }

    /// <summary>Copies the wheel list, so later changes to the caller's list do not leak in.</summary>
    public static FleetMotionCapabilities Create(int vehicleId, IEnumerable<FleetWheelCapabilities> wheels,
        double maximumLinearAccelerationMetersPerSecondSquared, double maximumLinearDecelerationMetersPerSecondSquared)
    {
        if (vehicleId <= 0) throw new ArgumentOutOfRangeException(nameof(vehicleId));
        // A null sequence throws; the sequence is enumerated exactly once, into the copy.
        var copy = (wheels ?? throw new ArgumentNullException(nameof(wheels))).ToArray();
        // An empty list and a list with a null entry are rejected with the same error.
        if (copy.Length == 0 || copy.Any(w => w == null)) throw new ArgumentException("至少需要一个轮组。", nameof(wheels));
        // NaN, infinity, zero and negative values are rejected for both limits.
        if (!double.IsFinite(maximumLinearAccelerationMetersPerSecondSquared) || maximumLinearAccelerationMetersPerSecondSquared <= 0
            || !double.IsFinite(maximumLinearDecelerationMetersPerSecondSquared) || maximumLinearDecelerationMetersPerSecondSquared <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumLinearAccelerationMetersPerSecondSquared), "加减速度须为正有限值。");
        // The read-only wrapper means callers cannot change the frozen array through Wheels.
        return new FleetMotionCapabilities(vehicleId, Array.AsReadOnly(copy),
            maximumLinearAccelerationMetersPerSecondSquared, maximumLinearDecelerationMetersPerSecondSquared);
    }
}
