/*
 * Measures a download mirror's throughput by reading its speed-test file for at most ten seconds.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using DayZUpdater.Core;

namespace FenbeRix.Services;

/// <summary>
/// The ten-second limit bounds only the body reads, because the header request uses the caller's
/// token directly.
/// </summary>
internal sealed class SpeedTestService(HttpClient http)
{
    internal async Task<(long Downloaded, double BytesPerSecond)> MeasureAsync(string baseUrl, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        var clock = Stopwatch.StartNew();
        using var response = await http.GetAsync(Mirrors.Url(baseUrl, "speedtest"), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[81920];
        long downloaded = 0;
        try
        {
            // When the deadline fires but the caller has not cancelled, the read loop stops and
            // the bytes counted so far are kept; a caller cancellation still propagates.
            for (int read; (read = await stream.ReadAsync(buffer, deadline.Token)) > 0;) downloaded += read;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        // The rate counts all time since the request began, header wait included: 16,777,216 bytes
        // over 4 s gives 4,194,304 bytes per second, and the 0.001 floor keeps an instant finish
        // from dividing by zero.
        return (downloaded, downloaded / Math.Max(0.001, clock.Elapsed.TotalSeconds));
    }
}
