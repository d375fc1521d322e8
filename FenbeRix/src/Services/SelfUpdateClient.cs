/*
 * Updates the installed updater executable in place and recovers from an update that was cut
 * short. CheckAsync finds a signed release, either from the verified cache.json or from the API
 * endpoints. InstallAsync downloads and verifies the new executable, then prepares a transaction.
 * It extracts the embedded helper and launches it with this process's PID and the transaction
 * token. On the next start, RecoverAtStartupAsync rolls back an unconfirmed transaction or
 * completes a confirmed one, and WaitForCommittedHandoffAsync waits for the helper's result. Every
 * step that changes state first takes the shared transaction.lock, and each step re-reads the
 * transaction state after taking it.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using DayZUpdater.Core;
namespace FenbeRix.Services;

internal sealed partial class SelfUpdateClient
{
    private readonly HttpClient http;
    private readonly string root;
    private readonly byte[] distributionKey;
    private readonly Action<string> _log;
    /// <summary>
    /// The value comes from the assembly's "UpdaterChannel" metadata attribute, or is "stable" if
    /// there is none; SingleOrDefault throws if that key appears more than once.
    /// </summary>
    internal static readonly string Channel =
        typeof(SelfUpdateClient).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .SingleOrDefault(attribute => attribute.Key == "UpdaterChannel")?.Value ?? "stable";
    /// <summary>
    /// A null log falls back to FileLogger.Log. The transaction is built once, from the root, the
    /// key, the channel and the build's trust data.
    /// </summary>
    public SelfUpdateClient(HttpClient http, string root, byte[] key, Action<string>? log = null)
    { this.http = http; this.root = root; distributionKey = key; _log = log ?? FileLogger.Log; Transaction = new(this.root, distributionKey, Channel, UpdaterTrust.FromBuild(typeof(SelfUpdateClient).Assembly)); }
    internal SelfUpdateTransaction Transaction { get; }
    /// <summary>
    /// This is computed on each access from the installed App file, so after a swap it reports the
    /// version on disk.
    /// </summary>
    internal string CurrentVersion => SelfUpdateTransaction.FileVersion(Transaction.App);
    /// <summary>
    /// CheckAsync clears this at its start and sets it only when a check fails for a reason other
    /// than "not published".
    /// </summary>
    internal string? CheckWarning { get; private set; }
    /// <summary>
    /// Runs only from the installed single-file executable. It downloads the signed updater.json
    /// for the running version over HTTPS and checks that its release directory equals that
    /// version. It then imports the manifest as the installed proof.
    /// </summary>
    internal async Task RegisterRunningReleaseAsync(string[] bootstrap, CancellationToken ct)
    {
        if (!IsBundled() || !string.Equals(Environment.ProcessPath, Transaction.App, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Для регистрации запустите установленный Updater.exe.");
        var version = CurrentVersion;
        var path = $"{UpdaterRelease.ChannelPath(Channel)}/releases/{version}/updater.json";
        await Mirrors.TryAsync(bootstrap, async (endpoint, token) =>
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Each endpoint gets 8 seconds, linked to the caller's token so that cancelling the
            // caller still stops it.
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            var uri = Mirrors.Url(endpoint, path);
            if (uri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException("Для регистрации выпуска требуется HTTPS.");
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            // The buffer is one byte over the 64 KiB limit. A 65536-byte manifest reads count
            // 65536 and passes, while anything longer fills all 65537 bytes and is rejected
            // without reading the rest.
            var buffer = new byte[65537];
            var count = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, timeout.Token);
            if (count == buffer.Length) throw new InvalidDataException("Слишком большой манифест установленного Updater.");
            var bytes = buffer.AsSpan(0, count).ToArray();
            if (Transaction.VerifyRelease(bytes).ReleaseDirectory != version)
                throw new InvalidDataException("Манифест не соответствует версии установленного Updater.");
            Transaction.ImportInstalledProof(bytes, true);
            _log($"Зарегистрирован подписанный выпуск установленного Updater {version}.");
            return true;
        }, ct);
    }
    private sealed class UpdaterNotPublishedException : IOException;
    /// <summary>
    /// The cache (signed release plus topology) is verified before it is used. Endpoints are tried
    /// in order: bootstrap first, then the cached topology's API endpoints.
    /// </summary>
    internal async Task<SelfUpdateOffer?> CheckAsync(string[] bootstrap, CancellationToken ct)
    {
        CheckWarning = null;
        var path = Transaction.StatePath("cache.json");
        var cached = File.Exists(path) ? Format.Read<UpdaterCache>(await File.ReadAllBytesAsync(path, ct)) : null;
        var known = cached is null ? null : Transaction.VerifyRelease(cached.Signed);
        var knownTopology = cached is null ? null : Topology.Verify(cached.Topology, distributionKey);
        try { return await Mirrors.TryAsync(bootstrap.Concat(knownTopology?.ApiEndpoints ?? []), async (endpoint, token) =>
               {
                    // Skips the network when this endpoint, once normalized, equals the first
                    // cached API endpoint and IsNewer(CurrentVersion, known.Version) is true. In
                    // that case the cached offer is returned with its last flag set.
                    if (known is not null && cached is not null && knownTopology is not null
                        && string.Equals(AuthenticatedApi.NormalizeEndpoint(endpoint), knownTopology.ApiEndpoints[0], StringComparison.OrdinalIgnoreCase)
                        && UpdaterIdentity.IsNewer(CurrentVersion, known.Version))
                        return new SelfUpdateOffer(known, cached.Signed, knownTopology, true);
                    return await AuthenticatedApi.LoadReleaseAsync(http, endpoint, root, await UpdaterIdentity.ReadAsync(token), distributionKey, token);
               }, ct, null); }
        catch (IOException exception) when (!ct.IsCancellationRequested)
        {
            // Only an IOException wrapping an AggregateException is handled. If every collected
            // error is UpdaterNotPublishedException, the failure is only logged. Otherwise the
            // warning tells network failures apart from signature or metadata failures. An empty
            // aggregate goes to the warning branch.
            if (exception.InnerException is AggregateException aggregate)
            {
                var errors = aggregate.InnerExceptions.Where(error => error is not UpdaterNotPublishedException).ToArray();
                if (aggregate.InnerExceptions.Count > 0 && errors.Length == 0) _log("Обновление Updater пока не опубликовано");
                else { CheckWarning = errors.Any(error => error is HttpRequestException or OperationCanceledException) ? "Сетевая ошибка при проверке обновления Updater." : "Не удалось проверить подпись или метаданные обновления Updater."; _log(CheckWarning + " " + string.Join(" | ", errors.Select(error => error.Message))); }
                // Whatever the errors were, the fully verified cached offer is still returned if
                // all three cache pieces exist.
                return cached is null || known is null || knownTopology is null ? null
                    : new SelfUpdateOffer(known, cached.Signed, knownTopology, true);
            }
            // Other IOExceptions, and any failure after the caller cancels, propagate unchanged.
            throw; }
    }
    /// <summary>
    /// The checks run in order: newer version, single-file build, started from the installed path,
    /// no external helper. transaction.lock is held from then on until the helper has confirmed.
    /// </summary>
    internal async Task InstallAsync(SelfUpdateOffer offer, string[] arguments, IProgress<double> progress, CancellationToken ct, Func<SelfUpdateStage, Task>? showStage = null)
    {
        if (!offer.Release.IsNewer(CurrentVersion)) throw new InvalidOperationException("Новая версия апдейтера отсутствует.");
        if (!IsBundled()) throw new InvalidOperationException("Заменять только Updater.exe можно в single-file сборке.");
        if (!string.Equals(Environment.ProcessPath, Transaction.App, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Самообновление доступно при запуске Updater.exe из установки.");
        if (offer.Release.Helper is not null) throw new InvalidDataException("This client only supports its embedded helper.");
        using var transactionLock = Transaction.Lock("transaction.lock");
        Transaction.RequireUnfailedGeneration(offer.Release);
        // An existing transaction record blocks a new install until recovery clears it.
        if (Transaction.Read() is not null) throw new IOException("Сначала завершите предыдущее самообновление.");
        Transaction.RequireInstalledProofForDownload(offer.Release);
        // Mirrors are ordered by MirrorHealthState with every one treated as Checking. Before
        // downloading, each mirror must serve an updater.json whose hash equals the signed bytes
        // in the offer. This keeps the download from coming from a mirror that serves a different
        // release.
        await Mirrors.TryAsync(MirrorHealthState.Order(offer.Topology.Mirrors, null, _ => MirrorStatus.Checking, null).Select(item => item.BaseUrl), async (mirror, token) =>
        {
            VerifiedMetadata.RequireHash(await http.GetByteArrayAsync(Mirrors.Url(mirror, $"{offer.Release.ReleasePath}/updater.json"), token), Format.Hash(offer.Signed));
            if (showStage is not null) await showStage(SelfUpdateStage.Downloading);
            await DownloadAsync(mirror, offer.Release.Updater, Transaction.StatePath("Updater_new.exe"), progress, token, showStage);
            return true;
        }, ct, url => _log($"Не удалось получить подписанный апдейтер с {url}"));
        if (showStage is not null) await showStage(SelfUpdateStage.PreparingRestart);
        var request = Transaction.Prepare(offer.Signed, arguments);
        // Once Prepare has created the request, any failure up to the helper's confirmation rolls
        // the transaction back and rethrows.
        try
        {
            var (helperPath, helperHash) = ExtractHelper(request.Token);
            var start = new ProcessStartInfo(helperPath)
            { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            // The helper receives "--apply", this process's PID and the transaction token.
            start.ArgumentList.Add("--apply");
            start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            start.ArgumentList.Add(request.Token);
            SelfUpdateFileIdentity helperIdentity;
            // The helper is held open with FileShare.Read, so no other handle can write it between
            // the hash check and the launch.
            using (File.Open(helperPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                helperIdentity = SelfUpdateFileIdentity.Read(helperPath);
                // The file is compared against the hash of the in-memory payload taken in
                // ExtractHelper, so any change on disk after writing is caught.
                if (UpdaterRelease.HashFile(helperPath) != helperHash)
                    throw new InvalidDataException("Embedded helper SHA-256 mismatch before launch.");
                Transaction.VerifyEmbeddedHelper(helperPath);
                using var child = Process.Start(start) ?? throw new IOException("Не удалось запустить помощник обновления.");
                // Include the process start time: PID alone can name a different process after PID reuse.
                LocalFiles.WriteAtomic(Transaction.HelperLaunchPath(request.Token), Format.Write(new HelperLaunch(request.Token, child.Id, child.StartTime.ToUniversalTime().Ticks, helperIdentity, helperHash)));
                // The helper must echo the token as its first stdout line within 60 seconds. A
                // wrong line or a timeout becomes an IOException, which triggers the rollback.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                try { if (await child.StandardOutput.ReadLineAsync(timeout.Token) != request.Token) throw new IOException("Помощник не подтвердил транзакцию."); }
                catch (OperationCanceledException exception) when (timeout.IsCancellationRequested) { throw new IOException("Истекло время ожидания подтверждения помощника обновления.", exception); }
            }
        }
        catch { Transaction.Rollback(request, offer.Release); throw; }
    }

    /// <summary>
    /// Extracts the helper into its own per-token directory under the profile storage. It returns
    /// the path and the SHA-256 of the bytes it wrote.
    /// </summary>
    private static (string Path, string Sha256) ExtractHelper(string token)
    {
        using var resource = typeof(SelfUpdateClient).Assembly.GetManifestResourceStream("ElveRia.Distribution.UpdaterHelper.exe")
            ?? throw new InvalidDataException("Embedded updater helper is missing.");
        using var bytes = new MemoryStream();
        resource.CopyTo(bytes);
        var payload = bytes.ToArray();
        var profileStorage = ClientProfile.Storage;
        var path = profileStorage.PathFor("selfupdate/" + token + "/UpdaterHelper.exe");
        profileStorage.RequirePath(path);
        SelfUpdateStorage.EnsurePrivateDirectory(Path.GetDirectoryName(path)!);
        // CreateNew throws if the file already exists, so an existing helper is never reused or
        // overwritten.
        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            output.Write(payload);
            output.Flush(flushToDisk: true);
        }
        return (path, Format.Hash(payload));
    }

    /// <summary>
    /// Downloads into a uniquely named .part file within a 10-minute overall deadline. Only a file
    /// that passes VerifyPayload is moved to the destination.
    /// </summary>
    private async Task DownloadAsync(string mirror, UpdaterFile wanted, string destination, IProgress<double> progress, CancellationToken ct, Func<SelfUpdateStage, Task>? showStage = null)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMinutes(10));
        var token = deadline.Token;
        var temporary = $"{destination}.{Guid.NewGuid():N}.part";
        try
        {
            using var response = await http.GetAsync(Mirrors.Url(mirror, wanted.DownloadPath), HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // The check applies only when Content-Length is present. For example, a header of 999
            // for a wanted Size of 1000 is rejected before the body is read.
            if (response.Content.Headers.ContentLength is { } length && length != wanted.Size) throw new InvalidDataException("Зеркало вернуло неверный размер файла.");
            await using var input = await response.Content.ReadAsStreamAsync(token);
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await UpdaterPayload.CopyAsync(input, output, wanted, progress, token);
                output.Flush(flushToDisk: true);
            }
            if (showStage is not null) await showStage(SelfUpdateStage.Verifying);
            Transaction.VerifyPayload(temporary, wanted);
            // A cancellation that arrives after verification still stops the move, so a cancelled
            // download is never committed.
            token.ThrowIfCancellationRequested();
            LocalFiles.Move(temporary, destination, "commit verified self-update payload", true);
        }
        finally { if (File.Exists(temporary)) LocalFiles.Delete(temporary, "clean up self-update download"); }
    }
    /// <summary>
    /// Possible results are null (no result.json), a synthetic outcome for a live confirmed
    /// transaction, or the stored outcome.
    /// </summary>
    internal async Task<UpdateOutcome?> RecoverAtStartupAsync(CancellationToken ct)
    {
        if (IsBundled()) Transaction.ConfirmRunning();
        var recovered = false;
        // For an unconfirmed transaction, the code polls for the lock every 500 ms for up to 60
        // seconds. An IOException from Lock counts as "held elsewhere".
        if (Transaction.Read() is { } attempt && !Transaction.Confirmed(attempt.Request))
        {
            var wait = Stopwatch.StartNew();
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                FileStream? recoveryLock = null;
                try { recoveryLock = Transaction.Lock("transaction.lock"); } catch (IOException) { }
                if (recoveryLock is not null)
                {
                    using (recoveryLock)
                    {
                        // Under the lock the state is re-read. Rollback happens only while App
                        // still matches the previous hash. Either way, recovered is then set and
                        // the completion branch is skipped.
                        if (Transaction.Read() is { } pending && SelfUpdateTransaction.Matches(Transaction.App, pending.Request.PreviousHash)) Transaction.Rollback(pending.Request, pending.Release);
                    }
                    recovered = true;
                    break;
                }
                if (wait.Elapsed >= TimeSpan.FromSeconds(60))
                    throw new IOException($"Self-update timeout stage=recovery-lock pid={Environment.ProcessId} token={attempt.Request.Token} elapsedMs={wait.ElapsedMilliseconds}.");
                await Task.Delay(500, ct);
            }
        }
        // A transaction that is still live here is completed under the lock. If the lock cannot be
        // taken, completion is skipped, but the outcome is still returned.
        if (!recovered && Transaction.Read() is { } startupLive)
        {
            try
            {
                using var completionLock = Transaction.Lock("transaction.lock");
                if (Transaction.Read() is not null)
                    Transaction.Complete(startupLive.Request, startupLive.Release, null);
            }
            catch (IOException) { }
            return new(startupLive.Release.Version, startupLive.Release.PublicationGeneration, false, null, null, null);
        }
        var resultPath = Transaction.StatePath("result.json");
        if (!File.Exists(resultPath)) return null;
        var outcome = Format.Read<UpdateOutcome>(await File.ReadAllBytesAsync(resultPath, ct));
        // The helper is cleaned up only for a committed outcome with no live transaction.
        if (!outcome.RolledBack && Transaction.Read() is null) CleanupExtractedHelper(outcome);
        return outcome;
    }
    /// <summary>
    /// Polls every 500 ms for up to 60 seconds. It finishes once request.json is gone and
    /// result.json exists. A result with another token, or one that was rolled back, throws at once
    /// instead of waiting.
    /// </summary>
    internal async Task WaitForCommittedHandoffAsync(UpdateRequest request, CancellationToken ct)
    {
        var timer = Stopwatch.StartNew();
        while (timer.Elapsed < TimeSpan.FromSeconds(60))
        {
            ct.ThrowIfCancellationRequested();
            var resultPath = Transaction.StatePath("result.json");
            if (!File.Exists(Transaction.StatePath("request.json")) && File.Exists(resultPath))
            {
                var outcome = Format.Read<UpdateOutcome>(await File.ReadAllBytesAsync(resultPath, ct));
                if (outcome.Token == request.Token && !outcome.RolledBack)
                {
                    CleanupExtractedHelper(outcome);
                    return;
                }
                throw new InvalidDataException("Self-update handoff did not commit.");
            }
            await Task.Delay(500, ct);
        }
        var message = $"Self-update timeout stage=finalization pid={Environment.ProcessId} token={request.Token} elapsedMs={timer.ElapsedMilliseconds}.";
        _log(message);
        throw new IOException(message);
    }

    /// <summary>
    /// Deletes the extracted helper only when every check passes. The token must be a 32-hex-digit
    /// "N" GUID, so a value like "../x" returns early. There must be no live transaction, and the
    /// launch record must match the outcome's PID and start ticks. No process may still hold that
    /// PID.
    /// </summary>
    private void CleanupExtractedHelper(UpdateOutcome outcome)
    {
        var token = outcome.Token;
        if (!Guid.TryParseExact(token, "N", out _)) return;
        try
        {
            using var lockedState = Transaction.Lock("transaction.lock"); if (Transaction.Read() is not null || Transaction.ReadHelperLaunch(token) is not { } launch || outcome.HelperProcessId != launch.ProcessId || outcome.HelperStartUtcTicks != launch.StartUtcTicks) return;
            // GetProcessById throws ArgumentException when no process has that PID. Any process
            // found with that PID blocks deletion.
            try { using var running = Process.GetProcessById(launch.ProcessId); return; } catch (ArgumentException) { }
            var profileStorage = ClientProfile.Storage;
            var helperPath = profileStorage.PathFor("selfupdate/" + token + "/UpdaterHelper.exe");
            if (File.Exists(helperPath)) { profileStorage.RequirePath(helperPath); SelfUpdateStorage.EnsurePrivateDirectory(Path.GetDirectoryName(helperPath)!); SelfUpdateFileIdentity.DeleteVerified(helperPath, launch.Identity, launch.Sha256); _log($"Удалён проверенный Helper завершённой транзакции {token}."); }
            // The launch record is removed even when the helper file is already gone.
            LocalFiles.Delete(Transaction.HelperLaunchPath(token), "clear completed Helper launch record");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or System.Text.Json.JsonException or System.ComponentModel.Win32Exception) { _log("Не удалось удалить завершившийся Helper: " + exception.Message); }
    }

    /// <summary>
    /// In a single-file bundle Assembly.Location is empty, so zero length is the bundled check.
    /// </summary>
    [UnconditionalSuppressMessage("SingleFile", "IL3000", Justification = "An empty Location is used as the bundle guard, not as the installation path.")]
    private static bool IsBundled() => typeof(SelfUpdateClient).Assembly.Location.Length == 0;
}
