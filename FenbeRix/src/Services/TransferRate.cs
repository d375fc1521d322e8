/*
 * Network rate for the progress display: bytes per second between two samples, smoothed, and
 * zero while nothing is being received.
 */
using System.Diagnostics;

namespace FenbeRix.Services;

internal sealed class TransferRate
{
    private long _time, _bytes;
    private double _rate;

    internal void Reset() { _time = 0; _bytes = 0; _rate = 0; }

    internal double Sample(long timestamp, long bytes, bool receiving)
    {
        if (_time != 0 && receiving)
        {
            double seconds = Math.Max(0.001, Stopwatch.GetElapsedTime(_time, timestamp).TotalSeconds);
            _rate = _rate == 0 ? (bytes - _bytes) / seconds : _rate * 0.7 + (bytes - _bytes) / seconds * 0.3;
        }
        else if (!receiving) _rate = 0;
        (_time, _bytes) = (timestamp, bytes);
        return _rate;
    }
}
