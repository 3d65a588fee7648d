/*
 * Supervises periodic guard exchanges with each motor slot's CAN node and records a failure in
 * Failure. SendDue sends a request to each slot at most once per period through the callback and
 * opens a reply window. Observe accepts one-byte replies inside that window. Check fails the guard
 * when SendDue stops being called or a slot stays silent for the timeout. IsReady is true only
 * after every slot has two accepted replies and no failure is set, and Reset clears all state.
 */
using System.Diagnostics;

namespace MedullaAdapter;

sealed class CanNodeGuard
{
    private readonly long[] _attempt = new long[MotorSlots.Count];
    private readonly long[] _sent = new long[MotorSlots.Count];
    private readonly long[] _firstSent = new long[MotorSlots.Count];
    private readonly long[] _reply = new long[MotorSlots.Count];
    private readonly long[] _boundary = new long[MotorSlots.Count];
    private readonly byte[] _samples = new byte[MotorSlots.Count];
    private readonly byte[] _lastValue = new byte[MotorSlots.Count];
    private readonly bool[] _pending = new bool[MotorSlots.Count];
    private long _lastCycle;

    public CanNodeGuard(int period, int timeout)
    {
        // The timeout must exceed two periods; for example, a period of 100 allows a timeout from
        // 201 to 10000.
        if (period is < 50 or > 1000 || timeout <= period * 2 || timeout > 10000)
            throw new InvalidOperationException("CAN守护周期须为50~1000ms，M应答超时须大于两倍周期且不超过10000ms。");
        PeriodMilliseconds = period;
        TimeoutMilliseconds = timeout;
    }
    public int PeriodMilliseconds { get; }
    public int TimeoutMilliseconds { get; }
    public bool Faulted => Failure is not null;
    public string? Failure { get; private set; }

    public void Reset()
    {
        Array.Clear(_attempt);
        Array.Clear(_sent);
        Array.Clear(_firstSent);
        Array.Clear(_reply);
        Array.Clear(_boundary);
        Array.Clear(_samples);
        Array.Clear(_lastValue);
        Array.Clear(_pending);
        _lastCycle = 0;
        Failure = null;
    }

    public void Fail(string reason) => Failure = reason;

    public void Check(long now)
    {
        // The loop stall test runs before the faulted check, so its message replaces any earlier
        // Failure.
        if ((_lastCycle > 0 && Expired(_lastCycle, now)))
        {
            Fail("控制循环中断");
            return;
        }

        if (Faulted) return;
        for (var i = 0; i < _sent.Length; ++i)
        {
            // A slot is timed from its last accepted reply, or from its first send until a reply
            // arrives.
            if (_firstSent[i] <= 0 || !Expired(_reply[i] > 0 ? _reply[i] : _firstSent[i], now))
                continue;

            Failure = $"节点0x{MotorSlots.NodeId(i):X2}守护应答超时";
            return;
        }
    }

    public bool IsReady(long now)
    {
        Check(now);
        if (Faulted) return false;
        foreach (var sample in _samples)
            if (sample < 2) return false;
        return true;
    }

    public void Observe(int index, byte[] data, long receiveBoundary, long now)
    {
        Check(now);
        // Replies received before the slot's current boundary, stamped in the future or older than
        // the timeout are dropped without effect.
        if (index is < 0 or >= MotorSlots.Count || data is null || data.Length != 1 || _sent[index] == 0
            || receiveBoundary <= 0 || receiveBoundary < _boundary[index] || receiveBoundary > now
            || Expired(receiveBoundary, now))
            return;

        if ((data[0] & 127) != 5)
        {
            // Any byte whose low seven bits are not 5 fails the guard, but the first recorded
            // failure message is kept.
            Failure ??= $"节点0x{MotorSlots.NodeId(index):X2}非Operational状态：0x{data[0]:X2}";
            return;
        }

        // A reply counts only while a request is pending and, after the first, only if its byte
        // differs from the previously accepted one; the count stops at two.
        if (!_pending[index] || (_samples[index] > 0 && data[0] == _lastValue[index])) return;
        _lastValue[index] = data[0];
        _samples[index] = (byte)Math.Min(2, _samples[index] + 1);
        _reply[index] = receiveBoundary;
        _pending[index] = false;
    }

    public void SendDue(long now, long receiveBoundary, Action<int> send)
    {
        Check(now);
        for (var i = 0; i < MotorSlots.Count; ++i)
        {
            if (_attempt[i] > 0 && Stopwatch.GetElapsedTime(_attempt[i], now).TotalMilliseconds < PeriodMilliseconds)
                continue;
            _attempt[i] = now;
            _pending[i] = false;
            try { send(i); }
            catch (Exception error) { Fail(error.Message); continue; }
            _sent[i] = now;
            if (_firstSent[i] == 0) _firstSent[i] = now;
            var boundary = receiveBoundary > 0 && receiveBoundary <= now && !Expired(receiveBoundary, now)
                ? receiveBoundary
                : now;
            _boundary[i] = boundary;
            _pending[i] = true;
        }

        _lastCycle = now;
    }

    private bool Expired(long timestamp, long now)
        => timestamp > now || Stopwatch.GetElapsedTime(timestamp, now).TotalMilliseconds >= TimeoutMilliseconds;
}
