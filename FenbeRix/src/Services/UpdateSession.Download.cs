/*
 * Keeps a game install current from mirrors. QuarantineObsolete moves old files into a
 * per-transaction quarantine folder, but only files named by a signed removal list whose contents
 * still match the previous manifest. It blocks bulk removal unless an authorized directory scope
 * proves safe. DownloadAsync tries mirrors in order: it verifies each one's index, downloads the
 * manifest from it, and records a health status on failure. The static helpers check chunk-cache
 * completeness and the consistency of file entries.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using DayZUpdater.Core;

namespace FenbeRix.Services;

internal sealed partial class UpdateSession
{
    /// <summary>
    /// Returns the scope's old directory and the authorized paths only when a directory scope was
    /// proven safe, otherwise null. Files may still be quarantined when null is returned.
    /// </summary>
    private (string OldDirectory, string[] Paths)? QuarantineObsolete(
        InstallationState state,
        Guid transactionId,
        Project project,
        VerifiedMetadata target,
        PreviousComponent previous,
        IEnumerable<PreviousComponent> allPrevious,
        UpdateMetrics metrics,
        CancellationToken ct)
    {
        // Nothing is removed when the project moved to another install directory (compared
        // case-insensitively) or when the version is unchanged.
        if (!string.Equals(project.InstallDirectory, previous.Project.InstallDirectory, StringComparison.OrdinalIgnoreCase) ||
            target.Index.Version == previous.Metadata.Index.Version)
            return null;
        var authorized = target.Removals?.For(previous.Metadata.Index.Version);
        if (authorized == null ||
            !authorized.Components.TryGetValue(project.Id, out var removedPaths) ||
            removedPaths.Length == 0)
        {
            _log($"Нет подписанного разрешения удаления · {project.Id} · {previous.Metadata.Index.Version} → {target.Index.Version}");
            return null;
        }
        var installRoot = state.Root;
        var boundary = new TrialInstallBoundary(installRoot);
        // Collects every target path that must survive: files of available target projects, plus
        // files of the other previously installed components. This way a path shared with another
        // component is never treated as obsolete.
        var retained = target.Projects.Where(other => other.Available)
            .SelectMany(other => target.Manifests[other.ManifestId].Files.Select(file => InstallationState.Target(other, file, target.Projects)))
            .Concat(allPrevious.Where(other => other.Project.Id != project.Id)
                .SelectMany(other => other.Manifest.Files.Select(file => InstallationState.Target(other.Project, file, other.Metadata.Projects))))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Version files are excluded, so they count neither toward removal nor toward the
        // bulk-removal limits below.
        var oldTargets = previous.Manifest.Files
            .Select(file => (File: file, Target: InstallationState.Target(previous.Project, file, previous.Metadata.Projects)))
            .Where(item => !retained.Contains(item.Target) && !IsVersionFile(item.Target))
            .ToArray();
        var authorizedTargets = removedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only files whose recorded size and SHA-256 in the previous state equal the old manifest
        // entry qualify, so locally changed files are left alone.
        var actual = oldTargets.Where(item => !IsLauncherFile(item.Target) &&
            previous.State.Files.TryGetValue(item.Target, out var old) &&
            old.Size == item.File.Size && old.Sha256 == item.File.Hash).ToArray();
        var scope = authorized.Scopes?.GetValueOrDefault(project.Id);
        bool directorySafe;
        if (scope != null)
        {
            // A scope is safe only when all of these hold. The old directory passes Under against
            // the install directory, unless the install directory is ".". No retained path falls
            // under the old directory. Every authorized path falls under it and is also one of the
            // actual matching files. If a new directory is named, at least one target file lands
            // under it.
            directorySafe = (project.InstallDirectory == "." ||
                ManagedRemovalList.Under(scope.OldDirectory, project.InstallDirectory)) &&
                !retained.Any(path => ManagedRemovalList.Under(path, scope.OldDirectory)) &&
                authorizedTargets.All(path => ManagedRemovalList.Under(path, scope.OldDirectory)) &&
                authorizedTargets.IsSubsetOf(actual.Select(item => item.Target)) &&
                (scope.NewDirectory == null || target.Manifests[project.ManifestId].Files.Any(file =>
                    ManagedRemovalList.Under(InstallationState.Target(project, file, target.Projects), scope.NewDirectory)));
        }
        else
        {
            directorySafe = false;
        }
        // Without a proven scope, removal is refused when more than 100 files, or more than a
        // tenth of the old manifest, would go. For example, 60 old targets out of 500 files gives
        // 600 > 500, so it is blocked. 40 out of 500 gives 400 ≤ 500, so it proceeds. A failed
        // scope is always blocked.
        if ((scope != null && !directorySafe) || (!directorySafe && (oldTargets.Length > 100 ||
            (long)oldTargets.Length * 10 > previous.Manifest.Files.Count)))
        {
            _log($"Массовое удаление заблокировано · {project.Id} · {previous.Metadata.Index.Version}");
            return null;
        }
        foreach (var (file, relative) in actual)
        {
            ct.ThrowIfCancellationRequested();
            if (!authorizedTargets.Contains(relative) || IsLauncherFile(relative)) continue;
            // The boundary is checked for both the live path and the quarantine path, so neither
            // can resolve outside the trial install root.
            var path = SafePath.Resolve(installRoot, relative);
            boundary.RequirePath(path);
            if (!File.Exists(path))
                continue;
            var quarantine = state.PathInState($"obsolete-{transactionId:N}/{relative}");
            boundary.RequirePath(quarantine);
            // An existing entry at the quarantine path aborts the whole pass instead of
            // overwriting it.
            if (File.Exists(quarantine) || Directory.Exists(quarantine))
                throw new IOException("Путь карантина уже занят: " + relative);
            Directory.CreateDirectory(Path.GetDirectoryName(quarantine)!);
            // The boundary is checked again once the parent directories exist on disk.
            boundary.RequirePath(quarantine);
            ct.ThrowIfCancellationRequested();
            // The move succeeds only when the file still matches the expected size and hash.
            // Otherwise the file stays in place and is logged as modified.
            if (SelfUpdateFileIdentity.MoveVerified(path, quarantine, file.Size, file.Hash))
            {
                metrics.Read += file.Size;
                metrics.Hashed += file.Size;
                _log($"Файл помещён в карантин · {transactionId:N} · {relative}");
                metrics.FilesChanged = true;
            }
            else
            {
                _log("Изменённый файл сохранён · " + relative);
            }
        }
        // The null-forgiving operator holds because directorySafe can only be true when a scope
        // was found.
        return directorySafe ? (scope!.OldDirectory, removedPaths) : null;
    }

    private async Task<string?> DownloadAsync(
        MirrorDefinition[] mirrors, Manifest manifest,
        ChunkDownloader downloader, IProgress<string> progress, IProgress<string> selected,
        CancellationToken ct, IProgress<(MirrorDefinition, MirrorObservation)>? observations,
        VerifiedMetadata metadata, Topology topology)
    {
        // The health-check deadline only bounds index verification. The download itself runs on
        // the caller's token alone.
        var verifier = new Mirrors(http, trustedKey);
        var expected = metadata.Index;
        string? failure = null;
        foreach (var mirror in mirrors)
        {
            var label = MirrorLabel(topology.Mirrors, mirror.Id);
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                deadline.CancelAfter(TimeSpan.FromSeconds(topology.Settings.HealthCheckTimeoutSeconds));
                await verifier.ReadIndexAsync(
                    mirror.BaseUrl,
                    deadline.Token,
                    expected,
                    metadata.Activation.IndexHash);
                _log($"Топология {topology.Revision} · публикация {expected.Version} · зеркало {mirror.Id} · {mirror.BaseUrl} · HTTP 200 · индекс проверен");
                selected.Report(mirror.Id);
                // After an earlier mirror failed, the message names both the failure and the
                // switch to this mirror.
                progress.Report(failure == null
                    ? $"Загрузка с {label}"
                    : $"{failure}. Переключение на {label}.");
                var result = await downloader.DownloadManifestAsync(manifest, mirror.BaseUrl, ct);
                ct.ThrowIfCancellationRequested();
                if (result.Success) return mirror.Id;
                foreach (var detail in result.FailedChunkDetails ?? [])
                    _log($"Топология {topology.Revision} · публикация {expected.Version} · зеркало {mirror.Id} · {mirror.BaseUrl} · чанк {detail.ChunkHash}: {detail.Error}");
                // Failed chunks become an exception, so the catch below can classify this mirror
                // and move on to the next.
                throw new InvalidDataException($"Failed chunks: {result.FailedChunks}");
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && Mirrors.IsEndpointFailure(ex))
            {
                LogEndpointFailure(topology.Revision, expected.Version, mirror.Id, mirror.BaseUrl, ex);
                // A 404 or an "Incompatible publication" message marks the mirror as out of sync.
                // Other HTTP errors or timeouts are Unknown, and anything else is Degraded.
                var status = ex is HttpRequestException { StatusCode: HttpStatusCode.NotFound } || ex.Message.StartsWith("Incompatible publication", StringComparison.Ordinal)
                    ? MirrorStatus.OutOfSync
                    : ex is HttpRequestException or OperationCanceledException ? MirrorStatus.Unknown : MirrorStatus.Degraded;
                failure = label + " не прошёл проверку или не завершил скачивание";
                var state = _states.GetOrAdd(Endpoint(mirror), _ => new MirrorHealthState());
                // The lock on the per-endpoint state makes the timestamp, status and observation
                // update together for that endpoint.
                lock (state)
                {
                    var when = DateTimeOffset.UtcNow;
                    _transferFailedAt[Endpoint(mirror)] = when;
                    state.ObserveTransferFailure(status);
                    _statuses[Endpoint(mirror)] = status;
                    observations?.Report((mirror, new MirrorObservation(status, null, null, failure, when)));
                }
                progress.Report(failure);
            }
        }
        // Reached when every mirror failed, or when the array is empty.
        return null;
    }

    internal static string FormatSpeed(double bytesPerSecond) => DisplayFormat.Speed(bytesPerSecond, false);

    /// <summary>
    /// Labels mirrors by 1-based position in the topology list, so the first mirror becomes
    /// "ElveRia Updater 1". An id not in the list gets the unnumbered label.
    /// </summary>
    internal static string MirrorLabel(IReadOnlyList<MirrorDefinition> mirrors, string id)
    {
        for (var i = 0; i < mirrors.Count; i++)
            if (mirrors[i].Id == id)
                return $"ElveRia Updater {i + 1}";
        return "ElveRia Updater";
    }

    private static async Task<bool> HasAllChunksAsync(
        DeduplicationCache cache, Manifest manifest, CancellationToken ct)
    {
        // Chunks are deduplicated by hash, so shared chunks are looked up once. The check stops at
        // the first miss, and an empty manifest counts as complete.
        var required = manifest.Files.SelectMany(file => file.Chunks).DistinctBy(chunk => chunk.Hash);
        foreach (var chunk in required)
        {
            if (await cache.GetChunkAsync(chunk.Hash, ct) == null)
                return false;
        }
        return true;
    }

    private static void ValidateFile(FileEntry file)
    {
        if (file.Size < 0 || !Format.Sha256().IsMatch(file.Hash))
            throw new InvalidDataException("Invalid file entry: " + file.Path);
        long offset = 0;
        foreach (var chunk in file.Chunks)
        {
            // Chunks must be contiguous from offset 0, with the uncompressed size at 1 byte to 64
            // MiB and the compressed size at 1 byte to 65 MiB. For example, chunks of 4096 and 100
            // bytes need offsets 0 and 4096 and a file size of 4196.
            if (chunk.Offset != offset || chunk.Size <= 0 || chunk.Size > 67108864 ||
                chunk.CompressedSize <= 0 || chunk.CompressedSize > 68157440 ||
                chunk.Compression != CompressionType.Zstd || !Format.Sha256().IsMatch(chunk.Hash))
                throw new InvalidDataException("Invalid chunk: " + file.Path);
            // The checked sum turns an overflowing total into an OverflowException instead of a
            // wrapped offset.
            offset = checked(offset + chunk.Size);
        }
        // A file with no chunks passes only when its size is 0.
        if (offset != file.Size)
            throw new InvalidDataException("Invalid file size: " + file.Path);
    }

    internal sealed record ObsoleteRow(string Path, long? Bytes, string Status);
    /// <summary>
    /// Holds per-component verification counts, plus byte totals for the missing and differing
    /// files.
    /// </summary>
    internal sealed record ComponentCheck(string Component, int Total, int Checked, int Matches, int Missing, int Different, int Unreadable,
        long MissingBytes, long DifferentBytes);
}
