/*
 * Selects the feedback source for in-place rotation; the default zero value is
 * DetourAbsoluteHeading.
 */
namespace MultiWheelC;

public enum InPlaceRotationFeedbackMode
{
    DetourAbsoluteHeading,
    RelativeWheelOdometry
}
