/*
 * Keeps one axle identity stable across a stream of line-segment measurements, and uses a lidar
 * scan to tell whether the previously tracked target is still there. Update first screens out
 * repeated, out-of-order and discontinuous frames. It then either matches the measurement against
 * a constant-velocity prediction, keeps the old identity while its endpoints still have scan
 * support, or counts consecutive candidate frames before switching or reacquiring. Accept is the
 * one place that commits a measurement, issues identities from an increasing counter and smooths
 * velocity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ClumsyCore.Sensors.Lidar;
using ClumsyCore.Utilities;

namespace MultiWheelC;

internal sealed class TireCameraAxleTracker
{
    /// <summary>
    /// Outcome of one frame: Line is set only by Accept, AxleId is null while no identity is
    /// active, and PendingFrames is filled only on the pending statuses.
    /// </summary>
    internal sealed class Decision
    {
        internal LineSegment Line;
        internal long? AxleId;
        internal string Status;
        internal bool PreviousAxleVisible;
        internal int PendingFrames;
    }

    private long _counter;
    private long _sourceTime;
    private long _nextId;
    private bool _seen;
    private bool _active;
    private bool _restarting;
    /// <summary>
    /// Newest frame time, time of the last committed measurement, and time of the last candidate
    /// frame; prediction and pending timeouts are measured from these.
    /// </summary>
    private double _observationMs;
    private double _acceptedMs;
    private double _pendingMs;
    private long _id;
    private Vector2 _center;
    /// <summary>
    /// Endpoints of the last accepted segment, ordered by Y, later projected with the velocity to
    /// check scan support.
    /// </summary>
    private Vector2 _left;
    private Vector2 _right;
    private Vector2 _velocity;
    private Vector2 _pendingCenter;
    private int _pendingFrames;
    private Decision _last;

    /// <summary>
    /// _id and _nextId survive a reset, so the next frame acquires with a new, larger identity.
    /// </summary>
    internal void Reset()
    {
        _restarting = _active = _seen = false;
        _pendingFrames = 0;
        _velocity = Vector2.Zero;
        _last = null;
    }

    internal Decision Update(
        long counter,
        long sourceTime,
        double observationMs,
        LineSegment measurement,
        IReadOnlyList<LidarPoint2D> fullScan)
    {
        // Same counter and source time means the same frame arrived again; the cached decision is
        // returned and no state changes.
        if (_seen && counter == _counter && sourceTime == _sourceTime)
        {
            return _last;
        }
        // An older observation is answered but neither stored nor cached, so it cannot move the
        // tracker back in time.
        if (_seen && observationMs < _observationMs)
        {
            return new Decision { AxleId = _active ? _id : null, Status = "out_of_order" };
        }
        // A counter or source time running backwards, or a gap over 1500 ms, drops the identity;
        // _restarting then demands three consistent frames instead of an immediate acquire.
        if (_seen && (counter < _counter || sourceTime < _sourceTime || observationMs - _observationMs > 1500.0))
        {
            _active = false;
            _pendingFrames = 0;
            _velocity = Vector2.Zero;
            _restarting = true;
        }

        _seen = true;
        _counter = counter;
        _sourceTime = sourceTime;
        _observationMs = observationMs;

        if (measurement == null)
        {
            // A missing measurement breaks any candidate run but keeps the current identity.
            _pendingFrames = 0;
            return _last = new Decision { AxleId = _active ? _id : null, Status = "target_missing" };
        }

        var center = 0.5f * (measurement.Src + measurement.Dst);
        if (!_active && !_restarting)
        {
            return Accept(measurement, center, observationMs, "acquired", true);
        }

        var elapsed = Math.Max(0.0, observationMs - _acceptedMs);
        // Extrapolation is capped at one second and the gate grows with time up to 600 ms: 100 ms
        // since the last accept gives a gate of 260, and 600 ms or more gives 560.
        var predicted = _center + _velocity * (float)(Math.Min(elapsed, 1000.0) / 1000.0);
        var gate = 200.0 + Math.Min(elapsed, 600.0) * 0.6;
        if (_active && Vector2.Distance(center, predicted) <= gate)
        {
            return Accept(measurement, center, observationMs, "matched", false);
        }

        // While active, a segment outside the gate is refused if both old endpoints, moved by the
        // velocity, still have scan support, so the identity does not jump to another axle.
        var previousVisible = _active && HasSupport(fullScan, _left + _velocity * (float)(Math.Min(elapsed, 1000.0) / 1000.0)) &&
                              HasSupport(fullScan, _right + _velocity * (float)(Math.Min(elapsed, 1000.0) / 1000.0));
        if (previousVisible)
        {
            _pendingFrames = 0;
            return _last = new Decision
            {
                AxleId = _id,
                Status = "other_axle_while_target_visible",
                PreviousAxleVisible = true
            };
        }

        // The run restarts when it is new, older than 500 ms, or when its center moved more than
        // 250 from the last candidate.
        if (_pendingFrames == 0 || observationMs - _pendingMs > 500.0 ||
            Vector2.Distance(center, _pendingCenter) > 250f)
        {
            _pendingFrames = 1;
        }
        else
        {
            _pendingFrames++;
        }
        _pendingCenter = center;
        _pendingMs = observationMs;
        // The third consecutive consistent frame commits with a new identity.
        if (_pendingFrames < 3)
        {
            return _last = new Decision
            {
                AxleId = _active ? _id : null,
                Status = _restarting ? "reacquire_pending" : "switch_pending",
                PendingFrames = _pendingFrames
            };
        }
        return Accept(measurement, center, observationMs, _restarting ? "reacquired" : "switched", true);
    }

    private Decision Accept(LineSegment measurement, Vector2 center, double time, string status, bool newIdentity)
    {
        if (newIdentity) { _id = ++_nextId; _velocity = Vector2.Zero; }
        else if (time > _acceptedMs && time - _acceptedMs <= 500.0)
        {
            // Displacement is scaled to a per-second rate: moving 20 in 100 ms gives 200, which
            // averaged with a previous 100 gives 150; a measured speed above 1000 zeroes the
            // velocity.
            var measured = (center - _center) * (float)(1000.0 / (time - _acceptedMs));
            _velocity = measured.Length() <= 1000.0 ? 0.5f * _velocity + 0.5f * measured : Vector2.Zero;
        }
        else _velocity = Vector2.Zero;

        _center = center;
        _acceptedMs = time;
        _active = true;
        _restarting = false;
        _pendingFrames = 0;
        // With equal Y, Src becomes _left and Dst becomes _right.
        _left = measurement.Src.Y >= measurement.Dst.Y ? measurement.Src : measurement.Dst;
        _right = measurement.Src.Y < measurement.Dst.Y ? measurement.Src : measurement.Dst;
        return _last = new Decision { Line = measurement, AxleId = _id, Status = status };
    }

    private static bool HasSupport(IReadOnlyList<LidarPoint2D> scan, Vector2 expected)
    {
        // Support points lie within 250 in X and 150 in Y of the expected endpoint, with d above
        // 10.
        var nearby = scan.Where(p => Math.Abs(p.x - expected.X) <= 250.0 &&
                                     Math.Abs(p.y - expected.Y) <= 150.0 && p.d > 10.0).ToArray();
        // At least five points are needed, and they must spread 40 or more along X or Y.
        return nearby.Length >= 5 && (nearby.Max(p => p.x) - nearby.Min(p => p.x) >= 40.0 ||
                                       nearby.Max(p => p.y) - nearby.Min(p => p.y) >= 40.0);
    }
}
