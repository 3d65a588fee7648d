/*
 * Values start at 1, so a default zero matches no named kind.
 */
namespace GallaZa.Shared;

public enum FleetCommandKind
{
    PrepareRolling = 1,
    PrepareSpin = 2,
    Activate = 3,
    Motion = 4,
    Stop = 5
}
