/*
 * Runs one window operation at a time: RunAsync links the work's token to the window's lifetime,
 * reports busy before and after, and Cancel stops the running work. Confirm asks for consent and
 * logs the answer; CancellationSource names which token ended an operation, for the audit log.
 */
namespace FenbeRix.Services;

internal sealed class OperationGate
{
    private CancellationTokenSource? _current;

    internal bool IsActive => _current != null;

    internal void Cancel() => _current?.Cancel();

    /// <summary>A second call while one operation runs is ignored.</summary>
    internal async Task RunAsync(CancellationToken lifetime, Func<CancellationToken, Task> work, Action<bool> busy)
    {
        if (_current != null) return;
        using var source = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        _current = source;
        busy(true);
        try { await work(source.Token); }
        finally { _current = null; busy(false); }
    }

    /// <summary>Consent counts only when given before the operation was cancelled.</summary>
    internal static bool Confirm(Func<bool> ask, Action<bool> log, CancellationToken ct)
    {
        bool agreed = ask() && !ct.IsCancellationRequested;
        log(agreed);
        return agreed;
    }

    internal static string CancellationSource(CancellationToken operation, bool lifetimeCancelled) =>
        lifetimeCancelled ? "lifetime" : operation.IsCancellationRequested ? "operation" : "other";
}
