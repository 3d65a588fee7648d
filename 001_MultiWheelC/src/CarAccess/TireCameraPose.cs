/*
 * Reads a tire line from a camera by restricting detection to a rectangle around a guessed
 * position. It then reduces the detected segment to a midpoint and an angle, tagged with the frame
 * counter and time. The simpler overloads derive or discard inputs and delegate to the full Read.
 * Null means no line was detected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Threading;
using ClumsyCore.Land;
using ClumsyCore.Utilities;
using ClumsyDance.ClumsyWalk.Detectors;
using MDCSToolBox.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC.CarAccess;

public static class TireCameraPose
{
    public static (float X, float Y, float Th, long FrameCounter, long TimeMs)? Read(
        string cameraName, float carDirectionDeg)
    {
        var c = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf
            ?? throw new InvalidOperationException("C层配置尚未加载。");
        // A car direction with a non-negative cosine searches at +GuessX; otherwise the search is
        // at -GuessX. In both cases Y is guessed as 0.
        var guessX = Math.Cos(carDirectionDeg * Math.PI / 180d) >= 0
            ? c.TireFollowingStage1GuessX
            : -c.TireFollowingStage1GuessX;
        return Read(cameraName, guessX, 0f);
    }

    public static (float X, float Y, float Th, long FrameCounter, long TimeMs)? Read(
        string cameraName, float guessXMm, float guessYMm)
        => Read(cameraName, guessXMm, guessYMm, out _);

    internal static (float X, float Y, float Th, long FrameCounter, long TimeMs)? Read(
        string cameraName, float guessXMm, float guessYMm, out SingleTireObservation? single,
        CancellationToken cancellationToken = default)
    {
        var c = MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf
            ?? throw new InvalidOperationException("C层配置尚未加载。");
        var halfLength = c.TireFilterLength / 2f;
        var halfWidth = TireCameraDetect.RoiHalfWidth;
        // The rectangle spans TireFilterLength along X and twice RoiHalfWidth along Y, centred on
        // the guess. The filter keeps only points inside it in camera coordinates.
        var polygon =
            new PointF[]
            {
                new(guessXMm - halfLength, guessYMm - halfWidth),
                new(guessXMm + halfLength, guessYMm - halfWidth),
                new(guessXMm + halfLength, guessYMm + halfWidth),
                new(guessXMm - halfLength, guessYMm + halfWidth),
            };
        var filters = new List<DetectFilter>
        {
            new(
                CoordinateSystem.Camera,
                p => LessMath.IsPointInPolygon4(polygon, new PointF(p.X, p.Y))),
        };
        var l = TireCameraDetect.Detect(
            guessXMm, filters, cameraName, out var tagFrameCounter, out var tagFrameTimeMs, out single, cancellationToken);
        if (l is null)
            return null;
        // The endpoint with the larger Y is taken as upper (Src on a tie), so the two ends stay
        // distinct and the segment direction is fixed.
        var upper = l.Src.Y >= l.Dst.Y ? l.Src : l.Dst;
        var lower = l.Src.Y < l.Dst.Y ? l.Src : l.Dst;
        var center = (upper + lower) / 2f;
        // This is the angle from +Y with a leaning toward +X counted as negative; since dy ≥ 0 it
        // lies in [-90, 90]. For example, dx = 10 and dy = 10 give atan2(-10, 10) = -45.
        var th = (float)(Math.Atan2(-(upper.X - lower.X), upper.Y - lower.Y) * 180.0 / Math.PI);
        return (center.X, center.Y, th, tagFrameCounter, tagFrameTimeMs);
    }
}
