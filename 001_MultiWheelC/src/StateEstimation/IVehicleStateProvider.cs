/*
 * Exposes vehicle state through TryGetState, which returns a bool and an out state.
 */
namespace MultiWheelC.StateEstimation;

/// <summary>控制层依赖的车辆状态入口。</summary>
public interface IVehicleStateProvider
{
    bool TryGetState(out VehicleState state);
}
