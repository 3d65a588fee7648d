/*
 * Derives camera-dependent search direction, initial X guess, pose bias and far-limit clamping
 * from the camera name and the loaded pilot configuration. "maincam" looks along -X and every
 * other name looks along +X.
 */
using ClumsyCore.Land;
using System;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC.CarAccess;

internal static class PoseSearchDirection
{
    /// <summary>
    /// Camera names are compared case-insensitively; "maincam" gives 180 and any other name gives
    /// 0.
    /// </summary>
    public static float DegForCamera(string cameraName)
        => string.Equals(cameraName, "maincam", StringComparison.OrdinalIgnoreCase) ? 180f : 0f;

    public static float InitialGuessXMm(string cameraName)
    {
        var c = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf
            ?? throw new InvalidOperationException("C层配置尚未加载。");
        var d = c.TireFollowingStage1GuessX;
        if (!float.IsFinite(d) || d <= 0f)
            throw new InvalidOperationException("TireFollowingStage1GuessX 无效。");
        // Requires a finite, positive configured guess and flips its sign for cameras facing 180,
        // e.g. 800 becomes -800 for "maincam".
        return Math.Abs(DegForCamera(cameraName)) < 1e-3f ? d : -d;
    }

    public static float LookAxisX(string cameraName)
        => Math.Abs(DegForCamera(cameraName)) < 1e-3f ? 1f : -1f;

    public static (float X, float Y, float Th) ResolvePoseBias(
        PilotConfig conf, string cameraName, bool isCarIn)
    {
        if (conf is null)
            throw new ArgumentNullException(nameof(conf));
        // Only "tirecam" selects the Tf bias set; every other camera uses the Bb set.
        var tf = string.Equals(cameraName, "tirecam", StringComparison.OrdinalIgnoreCase);
        float x, y, th;
        // When CarAccBiasDiff is off, the in/out direction is ignored; otherwise isCarIn picks the
        // In or Out variant.
        if (!conf.CarAccBiasDiff)
        {
            if (tf)
            {
                x = conf.CarAccTfPoseBiasX;
                y = conf.CarAccTfPoseBiasY;
                th = conf.CarAccTfPoseBiasTh;
            }
            else
            {
                x = conf.CarAccBbPoseBiasX;
                y = conf.CarAccBbPoseBiasY;
                th = conf.CarAccBbPoseBiasTh;
            }
        }
        else if (tf)
        {
            (x, y, th) = isCarIn
                ? (conf.CarAccTfInPoseBiasX, conf.CarAccTfInPoseBiasY, conf.CarAccTfInPoseBiasTh)
                : (conf.CarAccTfOutPoseBiasX, conf.CarAccTfOutPoseBiasY, conf.CarAccTfOutPoseBiasTh);
        }
        else
        {
            (x, y, th) = isCarIn
                ? (conf.CarAccBbInPoseBiasX, conf.CarAccBbInPoseBiasY, conf.CarAccBbInPoseBiasTh)
                : (conf.CarAccBbOutPoseBiasX, conf.CarAccBbOutPoseBiasY, conf.CarAccBbOutPoseBiasTh);
        }
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(th))
            throw new InvalidOperationException("CarAccPoseBias 无效。");
        return (x, y, th);
    }

    public static float ClampSearchNotFarther(
        float searchXMm, float farLimitXMm, string cameraName)
    {
        var axis = LookAxisX(cameraName);
        var searchOnAxis = searchXMm * axis;
        var farLimitOnAxis = farLimitXMm * axis;
        // Compares the values along the look axis. For "maincam" (axis -1), a search of -800 and a
        // limit of -600 give 800 > 600, so -600 is returned; otherwise the search is returned
        // unchanged.
        return searchOnAxis > farLimitOnAxis ? farLimitXMm : searchXMm;
    }
}
