/*
 * The helper's part of a prepared self-update (DayZUpdater.Core/src/SelfUpdateTransaction.cs):
 * it echoes the token, waits for the parent to exit, swaps Updater.exe, restarts it with the saved
 * arguments, and completes once the new copy confirms its start, or rolls back.
 */
using System.Diagnostics;
using DayZUpdater.Core;

namespace FenbeRix;

internal static class UpdaterHelper
{
    /// <summary>
    /// Returns 0 when the new copy confirmed and the transaction completed, 1 after a rollback and
    /// 2 when no request for this token is pending.
    /// </summary>
    internal static int Apply(SelfUpdateTransaction transaction, int parentId, string token, TextWriter output)
    {
        output.WriteLine(token);
        output.Flush();
        if (transaction.Read() is not { } pending || pending.Request.Token != token) return 2;
        // The parent is matched by its start time as well, so a reused PID is not waited for; a
        // parent that is already gone counts as exited.
        try
        {
            using var parent = Process.GetProcessById(parentId);
            if (parent.StartTime.ToUniversalTime().Ticks == pending.Request.ParentStartUtcTicks) parent.WaitForExit();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { }
        using var transactionLock = transaction.Lock("transaction.lock");
        if (transaction.Read() is not ({ } request, { } release) || request.Token != token) return 2;
        Process? restarted = null;
        try
        {
            transaction.Swap(request, release);
            transaction.StageHelper(request, release);
            restarted = Process.Start(transaction.RestartInfo(request.Args)) ?? throw new IOException("The new updater did not start.");
            var clock = Stopwatch.StartNew();
            while (!transaction.Confirmed(request, restarted.Id))
            {
                if (restarted.HasExited || clock.Elapsed > TimeSpan.FromSeconds(60)) throw new IOException("The new updater did not confirm its start.");
                Thread.Sleep(500);
            }
            transaction.Complete(request, release);
            return 0;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // The new copy is stopped first, so its file can be moved back.
            if (restarted is { HasExited: false }) restarted.Kill();
            transaction.Rollback(request, release);
            return 1;
        }
        finally { restarted?.Dispose(); }
    }
}
