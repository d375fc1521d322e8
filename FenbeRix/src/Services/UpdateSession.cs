/*
 * Keeps a signed catalogue connection for one updater session, stores it in an on-disk cache,
 * tracks download-mirror health, chooses components and counts or clears quarantined obsolete
 * files. LoadAsync must run first, because Connection and every member built on it throw until a
 * connection is stored. Saves take a lock file, re-read the active cache and refuse to replace it
 * with an older or conflicting catalogue. They then commit through a uniquely named temporary
 * file. Mirror checks run in parallel and fold each result into per-endpoint state that is shared
 * with transfer-failure timestamps and speed samples.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DayZUpdater.Core;

namespace FenbeRix.Services;
internal sealed partial class UpdateSession(HttpClient http, byte[] trustedKey, string cachePath, string? chunkCachePath = null,
    Action<string>? log = null, TrialInstallBoundary? trialBoundary = null, Func<DriveInfo, long>? availableSpace = null,
    Action<string>? requireMetadataPath = null)
{
    /// <summary>
    /// Falls back to TrialInstallBoundary.Current when the constructor is given no boundary.
    /// </summary>
    private readonly TrialInstallBoundary _trial = trialBoundary ?? TrialInstallBoundary.Current;
    private MetadataConnection? _connection;
    private readonly Action<string> _log = log ?? FileLogger.Log;
    /// <summary>
    /// These four maps are keyed by Endpoint, so a mirror that keeps its Id but changes its BaseUrl
    /// gets separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, MirrorStatus> _statuses = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, MirrorHealthState> _states = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DateTimeOffset> _transferFailedAt = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, double> _speeds = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the URLs last given to LoadAsync, which RefreshTopologyAsync reuses for topology
    /// refreshes.
    /// </summary>
    private string[] _bootstrap = [];
    /// <summary>
    /// When set, mirror checks sample this publication instead of Connection.Metadata, and any
    /// result gathered while it changes is dropped.
    /// </summary>
    private VerifiedMetadata? _activePublication;

    /// <summary>
    /// Joins the Id and BaseUrl with one space; Id "m1" with BaseUrl "x" gives "m1 x".
    /// </summary>
    private static string Endpoint(MirrorDefinition mirror) => mirror.Id + " " + mirror.BaseUrl;
    public void RecordSpeed(MirrorDefinition mirror, double speed) => _speeds[Endpoint(mirror)] = speed;
    /// <summary>
    /// Stays null until LoadAsync finishes a connection, so every catalogue accessor fails before
    /// then.
    /// </summary>
    public MetadataConnection Connection => _connection ?? throw new InvalidOperationException("Сначала загрузите каталог");
    public Project[] Projects => Connection.Metadata.Projects;
    public MirrorDefinition[] DownloadMirrors => Connection.Metadata.Topology.Mirrors;
    public HealthSettings HealthSettings => Connection.Metadata.Topology.Settings;

    internal static HttpClient CreateHttpClient()
    {
        // Redirects are not followed automatically, and pooled connections are recycled every two
        // minutes.
        var client = new HttpClient(new DistributionTransport(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        }, ClientProfile.IsolatedTrial, false))
        {
            // 64L << 20 is 67,108,864 bytes (64 MiB), the cap on a buffered response body; each
            // request also times out after 15 seconds.
            MaxResponseContentBufferSize = 64L << 20,
            Timeout = TimeSpan.FromSeconds(15)
        };
        return client;
    }

    public async Task LoadAsync(string[] urls, CancellationToken ct)
    {
        _bootstrap = urls;
        // Lets the caller check the cache path before anything is read from it.
        requireMetadataPath?.Invoke(cachePath);
        CachedMetadata? cached = File.Exists(cachePath) ? Format.Read<CachedMetadata>(await File.ReadAllBytesAsync(cachePath, ct)) : null;
        var connection = await new MetadataClient(http, trustedKey).ConnectAsync(urls, cached, ct, error => _log(error.ToString()));
        _connection = connection;
        // The cache file is rewritten only when the connection carries an Api; otherwise it is
        // left as it was.
        if (connection.Api != null)
            await SaveAsync(connection, ct);
    }

    private async Task SaveAsync(MetadataConnection candidate, CancellationToken ct)
    {
        var cache = candidate.Cached;
        requireMetadataPath?.Invoke(cachePath);
        LocalFiles.RequireWritePath(cachePath);
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        requireMetadataPath?.Invoke(cachePath + ".lock");
        // The lock file serialises writers, including other processes, while the active cache is
        // compared and replaced.
        using var mutex = LocalFiles.Lock(cachePath + ".lock");
        if (File.Exists(cachePath))
        {
            var active = Format.Read<CachedMetadata>(await File.ReadAllBytesAsync(cachePath, ct));
            var activeActivation = VerifiedMetadata.ReadActivation(active.Bundle.SignedActivation, trustedKey);
            var candidateActivation = candidate.Metadata.Activation;
            var activeRevision = Topology.Verify(active.Bundle.Topology, trustedKey).Revision;
            var candidateRevision = candidate.Metadata.Topology.Revision;
            // Rejects a candidate with an older activation generation, or the same generation with
            // a different activation. It also rejects an older topology revision, or the same
            // revision with different topology bytes. For example, active generation 7 and
            // candidate generation 6 throws.
            if (candidateActivation.Generation < activeActivation.Generation
                || (candidateActivation.Generation == activeActivation.Generation && candidateActivation != activeActivation)
                || candidateRevision < activeRevision
                || (candidateRevision == activeRevision && Format.Hash(active.Bundle.Topology) != Format.Hash(cache.Bundle.Topology)))
                throw new InvalidOperationException("Каталог уже обновлён в другом экземпляре приложения. Обновите каталог.");
        }
        // The GUID in "N" form adds 32 hex digits, so concurrent saves never share a staging file.
        var temporary = $"{cachePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            requireMetadataPath?.Invoke(temporary);
            LocalFiles.RequireWritePath(temporary);
            await File.WriteAllBytesAsync(temporary, Format.Write(cache), ct);
            // Checked after the write so that a cancelled save never reaches the move.
            ct.ThrowIfCancellationRequested();
            // The path checks are repeated just before the move, because the target is what gets
            // replaced.
            requireMetadataPath?.Invoke(temporary);
            requireMetadataPath?.Invoke(cachePath);
            LocalFiles.Move(temporary, cachePath, "commit verified metadata cache", overwrite: true);
        }
        finally
        {
            // Removes the staging file whenever the move did not happen, for example after a write
            // error or a cancellation.
            if (File.Exists(temporary))
                LocalFiles.Delete(temporary, "clean up metadata staging");
        }
        // The in-memory connection changes only after the disk commit succeeds.
        _connection = candidate;
    }

    private async Task RefreshTopologyAsync(MetadataBundle pinned, string publication, CancellationToken ct)
    {
        var connection = Connection;
        var current = connection.Cached.Bundle.Topology;
        var revision = connection.Metadata.Topology.Revision;
        var pinnedRevision = Topology.Verify(pinned.Topology, trustedKey).Revision;
        // A pinned topology with the same revision but different bytes cannot be reconciled, so
        // the operation stops.
        if (pinnedRevision == revision && !pinned.Topology.AsSpan().SequenceEqual(current))
            throw new InvalidDataException("Conflicting signed topology for pending operation");
        // Starts the refresh from the newer revision; a pinned revision of 12 against a current
        // revision of 10 seeds with the pinned topology.
        var seed = pinnedRevision > revision ? pinned.Topology : current;
        var refreshed = await new MetadataClient(http, trustedKey).RefreshTopologyAsync(_bootstrap, seed, ct, (url, error) =>
            LogEndpointFailure(revision, publication, "API", url, error));
        // Nothing is saved when the refreshed topology compares equal (==) to the current one.
        if (refreshed == current) return;
        var bundle = connection.Cached.Bundle with { Topology = refreshed };
        var metadata = new VerifiedMetadata(bundle, trustedKey);
        await SaveAsync(connection with { Cached = connection.Cached with { Bundle = bundle }, Metadata = metadata }, ct);
        // Runs after SaveAsync has replaced _connection, so DownloadMirrors is already the new
        // list. Endpoints that appear only in the old topology lose all their tracked state.
        foreach (var mirror in connection.Metadata.Topology.Mirrors.ExceptBy(DownloadMirrors.Select(Endpoint), Endpoint))
        {
            _states.TryRemove(Endpoint(mirror), out _);
            _statuses.TryRemove(Endpoint(mirror), out _);
            _transferFailedAt.TryRemove(Endpoint(mirror), out _);
            _speeds.TryRemove(Endpoint(mirror), out _);
        }
    }

    private void LogEndpointFailure(long revision, string publication, string id, string url, Exception error)
    {
        // Shows the numeric HTTP status when the error is an HttpRequestException carrying one,
        // and a dash otherwise.
        var status = (error as HttpRequestException)?.StatusCode is { } code ? ((int)code).ToString() : "—";
        _log($"Топология {revision} · публикация {publication} · {id} · {url} · HTTP {status} · {error.GetType().Name}: {error.Message} · {error.InnerException?.Message}");
    }

    public async Task CheckMirrorsAsync(IProgress<(MirrorDefinition Mirror, MirrorObservation Observation)> progress, CancellationToken ct, bool latencyOnly = false)
    {
        // Takes a snapshot of the publication so that the check at the end can tell whether it
        // changed during the run.
        var metadata = _activePublication ?? Connection.Metadata;
        var index = metadata.Index;
        // Latency-only runs fetch no chunk samples.
        var samples = latencyOnly ? [] : MirrorHealth.SampleChunks(metadata.Manifests.Values);
        var settings = HealthSettings;
        var health = new MirrorHealth(http, trustedKey);
        // The number of mirrors probed at once is capped by MaxConcurrentHealthChecks from the
        // topology settings.
        await Parallel.ForEachAsync(DownloadMirrors, new ParallelOptions { MaxDegreeOfParallelism = settings.MaxConcurrentHealthChecks, CancellationToken = ct }, async (mirror, token) =>
        {
            var startedAt = DateTimeOffset.UtcNow;
            var observation = latencyOnly ? null : await health.CheckAsync(mirror, index, samples, settings, token, metadata.Activation.IndexHash);
            // Latency is measured only for enabled mirrors, and in a full run only when the health
            // check reported Online. The check's own latency is passed in.
            var latency = mirror.Enabled && (observation is null || observation.Status == MirrorStatus.Online)
                ? await health.MeasureLatencyAsync(mirror, settings, token, observation?.LatencyMs)
                : null;
            if (latency is { } latencyReport)
                _log($"Задержка · {mirror.Id} · режим={(latencyOnly ? "periodic" : "full")} · " +
                    $"первый={latencyReport.FirstMs} мс · " +
                    $"повторы={latencyReport.FirstWarmMs}/{latencyReport.SecondWarmMs}/{latencyReport.ThirdWarmMs} мс · " +
                    $"медиана={latencyReport.MedianMs} мс");
            else if (mirror.Enabled)
                _log($"Задержка · {mirror.Id} · замер недоступен");
            // A latency-only run has no health observation, so it reports a Checking status
            // stamped with this probe's start time.
            observation = (observation ?? new(MirrorStatus.Checking, null, null, null, startedAt)) with { LatencyMs = latency?.MedianMs };
            var expected = _activePublication ?? Connection.Metadata;
            // Drops the result if the publication or the mirror list changed while this probe ran.
            if (!ReferenceEquals(metadata, expected) || !DownloadMirrors.Contains(mirror))
                return;
            // Latency-only results are reported without touching the stored health state.
            if (latencyOnly)
            {
                progress.Report((mirror, observation));
                return;
            }
            var state = _states.GetOrAdd(Endpoint(mirror), static _ => new());
            // Observations for one endpoint are applied one at a time under that endpoint's state
            // object.
            lock (state)
            {
                // A transfer failure recorded after this probe began makes the probe stale, so it
                // is ignored. The default timestamp, when no failure exists, never blocks.
                if (_transferFailedAt.GetValueOrDefault(Endpoint(mirror)) > startedAt)
                    return;
                state.Observe(observation, settings);
                _statuses[Endpoint(mirror)] = state.Status;
                // Reports the aggregated status from the state rather than the raw probe status.
                progress.Report((mirror, observation with { Status = state.Status }));
            }
        });
    }
    /// <summary>
    /// Only available projects qualify: those selected by default, plus, in Interface mode, three
    /// fixed project ids.
    /// </summary>
    internal static bool IsInitiallySelected(Project project, UpdaterCommand command) =>
        project.Available &&
        (project.SelectedByDefault ||
         (command.Mode == UpdaterMode.Interface &&
          project.Id is "dayz-game" or "mods-elveria" or "launcher"));

    /// <summary>
    /// The order of precedence is: an explicit project, then a trial boundary or Install or default
    /// mode (defaults), then a pending Update or Repair, then the installed state. Any empty result
    /// falls back to defaults.
    /// </summary>
    public string[] SelectProjects(UpdaterCommand command, string root, string[] defaults)
    {
        if (command.Project != null)
        {
            if (!Projects.Any(p => p.Id == command.Project && p.Available))
                throw new InvalidOperationException($"Компонент {command.Project} отсутствует или недоступен.");
            return [command.Project];
        }
        if (_trial != null)
            return defaults;
        if (command.Mode == UpdaterMode.Install || command.Mode == default)
            return defaults;
        var install = new InstallationState(root, trustedKey);
        // The installation lock covers both the pending read and the state load, so they agree.
        using var _ = install.Lock();
        var pending = install.ReadPending();
        if (pending != null && command.Mode is UpdaterMode.Update or UpdaterMode.Repair)
            return pending.Components;
        var previous = install.Load();
        // A project is kept if it was installed before, or if nothing was installed and it is
        // selected by default, or if any file from its manifest already exists under root.
        var selected = Projects.Where(project => project.Available &&
            (previous.ContainsKey(project.Id) ||
             (previous.Count == 0 && project.SelectedByDefault) ||
             Connection.Metadata.Manifests[project.ManifestId].Files.Any(file => File.Exists(SafePath.Resolve(root, InstallationState.Target(project, file, Projects)))))).Select(p => p.Id).ToArray();
        return selected.Length == 0 ? defaults : selected;
    }

    internal ObsoleteRow[] ObsoleteRows { get; private set; } = [];
    internal string? LatestQuarantineDirectory(string root)
    {
        (_trial ?? new TrialInstallBoundary(root)).RequireRoot(root);
        // Each path is resolved again through SafePath, and the newest is chosen by last write
        // time; the result is null when none exist.
        return QuarantineDirectories(root)
            .Select(path => SafePath.Resolve(root, Path.GetRelativePath(root, path)))
            .OrderByDescending(Directory.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    private static IEnumerable<string> QuarantineDirectories(string root)
    {
        var parent = SafePath.Resolve(root, ".elveria-updater");
        // Only "obsolete-" directories followed by a 32-hex-digit GUID match, so "obsolete-old" is
        // skipped.
        return !Directory.Exists(parent)
            ? Array.Empty<string>()
            : Directory.EnumerateDirectories(parent, "obsolete-*")
                .Where(path => Guid.TryParseExact(Path.GetFileName(path).AsSpan("obsolete-".Length), "N", out _));
    }

    /// <summary>
    /// Counts quarantined files and their bytes, and deletes them only when the caller passes the
    /// totals it was shown.
    /// </summary>
    internal (int Files, long Bytes) QuarantineStorage(string root, bool delete, CancellationToken ct,
        (int Files, long Bytes)? expected = null)
    {
        TrialInstallBoundary boundary = _trial ?? new TrialInstallBoundary(root);
        boundary.RequireRoot(root);

        var install = new InstallationState(root, trustedKey, boundary);
        using var _ = install.Lock();
        // Refuses while an update is pending, because that update may still depend on the
        // quarantine.
        if (install.PendingExists)
            throw new InvalidOperationException("Сначала завершите незавершённое обновление.");
        var files = new List<string>();
        var directories = new List<string>();
        long bytes = 0;
        foreach (var quarantine in QuarantineDirectories(root))
            Collect(quarantine);
        if (delete)
        {
            // Deletes only when a fresh count matches the expected one; expected (3, 1200) against
            // four files now found throws.
            if (expected is not ({ } expectedFiles, { } expectedBytes) || expectedFiles != files.Count || expectedBytes != bytes)
                throw new InvalidOperationException("Карантин изменился. Повторите проверку.");
            // Files are removed first; the directory list is in post-order, so each non-recursive
            // Directory.Delete meets an emptied child before its parent.
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                boundary.RequirePath(file);
                File.Delete(file);
                _log($"Удалён файл карантина · {file}");
            }
            foreach (var directory in directories)
            {
                ct.ThrowIfCancellationRequested();
                boundary.RequirePath(directory);
                Directory.Delete(directory);
            }
        }

        // Files counts files only; directories are not included.
        return (files.Count, bytes);


        void Collect(string path)
        {
            ct.ThrowIfCancellationRequested();
            boundary.RequirePath(path);
            foreach (var entry in Directory.EnumerateFileSystemEntries(path)) {
                ct.ThrowIfCancellationRequested();
                boundary.RequirePath(entry);
                if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0) Collect(entry);
                else {
                    bytes += new FileInfo(entry).Length;
                    files.Add(entry);
                }
            }
            // Added after its contents, which gives the child-before-parent order that deletion
            // relies on.
            directories.Add(path);
        }
    }

    internal UpdateMetrics? LastMetrics { get; private set; }
    internal Action<SpacePlan>? SpaceEstimated { get; set; }
    internal VerifiedMetadata? LastCompletedMetadata { get; private set; }
    private string ReportPath(string name)
    {
        // Reports live in the same directory as the metadata cache.
        var path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(cachePath))!, name);
        requireMetadataPath?.Invoke(path);
        return path;
    }

    internal FileCheckReport? ReadMatchingFileCheck(string root, IReadOnlyList<Project> projects)
    {
        try
        {
            var path = ReportPath("file-check.json");
            // Only a full report that has both totals and components can be reused.
            if (!File.Exists(path) || Format.Read<FileCheckReport>(File.ReadAllBytes(path)) is not { Full: true, Totals: not null, Components: not null } report)
                return null;
            // The report must match the current publication version and the same root, compared
            // case-insensitively without a trailing separator. It must also cover exactly the same
            // set of components; components {a, b} against projects {a} yield null.
            if (report.Publication != Connection.Metadata.Index.Version || !string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(report.Root)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)), StringComparison.OrdinalIgnoreCase) ||
                !report.Components.Select(component => component.Component).ToHashSet().SetEquals(projects.Select(project => project.Id)))
                return null;
            return report;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            _log($"Предыдущий отчёт проверки недоступен: {e.Message}");
            return null;
        }
    }
}
