/*
 * Detour localization quality grades; the default zero value is Unknown, not Normal.
 */
namespace MultiWheelC.StateEstimation;

/// <summary>迂回模式定位质量分级。</summary>
public enum DetourLocalizationQuality
{
    Unknown,
    Normal,
    Degraded,
    Poor,
    Lost
}
