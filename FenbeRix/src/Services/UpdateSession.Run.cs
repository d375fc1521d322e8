/*
 * Checks, estimates or repairs a set of installed components. With repair off it only compares
 * files against the signed manifests, optionally estimating the transfer or summarising obsolete
 * files, and returns early. With repair on it scans each file, reuses chunks from the cache and
 * from local files, downloads the rest from health-ordered mirrors, assembles and re-stamps
 * changed files, and saves installation state inside a journaled transaction that can be resumed.
 * The installation lock, the pending transaction record, the deduplication cache and the optional
 * FastDelta verifier are shared across these stages, and the final commit order is fixed: state
 * save, deferred version file, cleanup preparation, completion, and only then directory and cache
 * cleanup.
 */
using System.Diagnostics;
using System.IO;
using DayZUpdater.Core;

namespace FenbeRix.Services;

internal sealed partial class UpdateSession
{
    public async Task Run(string root, FileActivity? activity, IProgress<string>? transfer, IProgress<string> progress, CancellationToken ct,
        bool estimate = false, bool repair = false, bool full = false, string[]? selected = null, bool fastDelta = false,
        bool incremental = false, string? preferred = null, IProgress<string>? selectedMirror = null,
        IProgress<(MirrorDefinition Mirror, MirrorObservation Observation)>? observations = null, bool obsoleteCleanupConfirmed = false)
    {
        // An estimate is allowed only as a full, read-only check, so it needs full set and repair
        // clear.
        if (estimate && (repair || !full))
            throw new ArgumentException("Оценка загрузки допускается только при полной проверке без установки.");
        _log($"Вход в UpdateSession · PID={Environment.ProcessId} · full={full} · repair={repair} · " +
             $"root={root} · components={string.Join(",", selected!)}");
        // Reset on every call so obsolete rows from an earlier run are not reported again.
        ObsoleteRows = [];
        // Captured once for the set-up and planning steps; the download loop reads Connection
        // again so that a refreshed topology takes effect.
        var connection = Connection;
        // For repair or estimate runs under a trial boundary, the root must be one the boundary
        // accepts before any state is read.
        if (repair || estimate)
            _trial?.RequireRoot(root);
        var state = new InstallationState(root, trustedKey, _trial);
        // With a trial boundary, the resolved dependency set of the caller's selection is checked
        // first, and the selection is then replaced with a fixed two-component list.
        if ((repair || estimate) && _trial != null)
        {
            _trial.RequireComponents(Format.ResolveDependencies(connection.Metadata.Projects, selected!).Select(project => project.Id));
            selected = ["dayz-game", "mods-elveria"];
        }
        // The installation lock is held until the method returns or throws, so every later read
        // and write of state happens under it.
        using var install = state.Lock();
        // A pending record exists only when an earlier repair started a transaction and did not
        // complete it.
        var pending = repair ? state.ReadPending() : null;
        // A resumed transaction must use exactly the same component set, compared as an ordinal
        // set, so order and duplicates in the selection do not matter.
        if (pending != null && !pending.Components.ToHashSet(StringComparer.Ordinal).SetEquals(selected!))
            throw new InvalidOperationException("Сначала завершите начатое обновление с теми же компонентами.");
        // Without the API a repair can only continue a pending transaction, because a fresh one
        // would have no current publication to install.
        if (repair && connection.Api == null && pending == null)
            throw new InvalidOperationException("API недоступен. Можно проверить файлы или продолжить ранее начатую загрузку.");
        // A resumed transaction keeps the publication bundle it was started with; otherwise the
        // cached bundle of the current connection is used.
        var installBundle = pending?.Metadata ?? connection.Cached.Bundle;
        var installMetadata = pending == null ? connection.Metadata : new VerifiedMetadata(installBundle, trustedKey);
        // Only repair runs pin the publication they install.
        _activePublication = repair ? installMetadata : null;
        // Mirror topology is refreshed for the pinned publication so that downloads on resume use
        // mirrors valid for that version.
        if (pending != null)
            await RefreshTopologyAsync(installBundle, installMetadata.Index.Version, ct);
        // previousDigest is the digest of the saved state, which FastDelta uses to decide whether
        // its earlier results still apply.
        var previous = state.Load(out var previousDigest);
        // FastDelta is used only when fastDelta, repair and full are all set; it is disposed in
        // the finally block.
        FastDelta? quickVerifier = fastDelta && repair && full ? new FastDelta(state, previousDigest, pending != null) : null;
        try
        {
            var order = Format.ResolveDependencies(installMetadata.Projects, selected!);
            if (repair) _trial?.RequireComponents(order.Select(project => project.Id));
            var installTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var plans = new List<(Project Project, Manifest Manifest)>();
            progress.Report("Сравнение подписанных манифестов");
            foreach (var item in order)
            {
                // When checking offline without repair, each component is compared against the
                // project and metadata it was installed from rather than the current publication.
                var prior = !repair && connection.Api == null ? previous.GetValueOrDefault(item.Id) : null;
                var project = prior?.Project ?? item;
                var metadata = prior?.Metadata ?? installMetadata;
                // Refuses to go backwards: if any installed component came from a later activation
                // generation than the publication being installed, the run stops.
                if (previous.TryGetValue(project.Id, out var installed) &&
                    installed.Metadata.Activation.Generation > installMetadata.Activation.Generation)
                    throw new InvalidOperationException("Закреплённая публикация старше уже установленной.");
                var manifest = metadata.Manifests[project.ManifestId];
                var files = new List<FileEntry>();
                foreach (var source in manifest.Files)
                {
                    ct.ThrowIfCancellationRequested();
                    // Every manifest entry is validated and mapped to its install target before
                    // any file is read.
                    ValidateFile(source);
                    var target = InstallationState.Target(project, source, metadata.Projects);
                    // Targets are compared ignoring case, so "Data/a.pbo" and "data/A.pbo" from
                    // any two components count as duplicates.
                    if (!installTargets.Add(target))
                        throw new InvalidDataException($"Duplicate install target: {target}");
                    // Called for its path checks against the root; the resolved path itself is not
                    // kept.
                    SafePath.Resolve(root, target);
                    files.Add(source with { Path = target });
                }
                // Each plan holds the manifest with its file paths rewritten to install targets,
                // so all later steps work with target paths.
                plans.Add((project, manifest with { Files = files }));
            }
            // Rejects a target that is also a parent folder of another target. For "a/b/c" the
            // loop tests "a" and then "a/b"; if "a/b" is itself a file target, the method throws.
            foreach (var target in installTargets)
            {
                var ancestor = target.IndexOf('/');
                while (ancestor >= 0)
                {
                    if (installTargets.Contains(target[..ancestor]))
                        throw new InvalidDataException($"Conflicting install target: {target}");
                    ancestor = target.IndexOf('/', ancestor + 1);
                }
            }
            // The total covers every target of every component, including files that later turn
            // out to be unchanged.
            activity?.SetTotal(installTargets.Count);
            // Without repair, nothing is written: the method checks files, then estimates or
            // summarises, records the metadata and returns.
            if (!repair)
            {
                var report = await CheckFilesAsync(plans, progress, ct, activity, root, full, installMetadata.Index.Version);
                if (estimate)
                    await EstimateTransferAsync(report, plans, previous, progress, ct);
                else if (full && connection.Api != null)
                {
                    // Passing a null cache id and null transfers only inspects obsolete files for
                    // the summary; nothing is moved.
                    var obsoleteSummary = InspectObsolete(state, installMetadata, selected!, null, ct, null);
                    progress.Report($"{obsoleteSummary} · файлов требуют восстановления: " +
                        $"{report.Totals.Missing + report.Totals.Different:N0}");
                }
                LastCompletedMetadata = installMetadata;
                return;
            }

            var metrics = new UpdateMetrics();
            var clock = Stopwatch.StartNew();
            var filePlans = new List<(Project Project, Manifest Manifest, List<FileEntry> Changed, Dictionary<string, FileStamp> Stamps,
                PreviousComponent? Prior, Dictionary<string, FileEntry> OldFiles)>();
            var scannedFiles = 0;
            foreach (var plan in plans)
            {
                var (project, manifest) = plan;
                var changed = new List<FileEntry>();
                var stamps = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
                // priorItem is the saved record of this component, or null on a first install, in
                // which case oldFiles is empty.
                var priorItem = previous.GetValueOrDefault(project.Id);
                // Old manifest entries are keyed by their install target under the prior project
                // and metadata, matching the keys used for the new entries.
                var oldFiles = priorItem?.Manifest.Files.ToDictionary(
                        item => InstallationState.Target(priorItem!.Project, item, priorItem.Metadata.Projects), StringComparer.OrdinalIgnoreCase)
                    ?? new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
                progress.Report(incremental
                    ? priorItem == null ? $"Первичная проверка · {project.DisplayName}" : $"Проверка изменённых файлов · {project.DisplayName}"
                    : $"Проверка · {project.DisplayName}");
                foreach (var entry in manifest.Files)
                {
                    ct.ThrowIfCancellationRequested();
                    activity?.Begin(FileStage.Checking, entry.Path);
                    activity?.FileStageProgress(scannedFiles, installTargets.Count);
                    var path = SafePath.Resolve(root, entry.Path);
                    // A null stamp means the file is absent or does not match the entry, so such a
                    // file is marked changed without hashing.
                    var before = InstallationState.Stamp(path, entry);
                    var valid = before != null;
                    // If neither incremental nor full is set, a present stamp is enough and the
                    // content is not read.
                    if (valid && (incremental || full))
                    {
                        if (quickVerifier != null)
                        {
                            // The prior manifest entry is passed to FastDelta only if the saved
                            // state recorded a stamp for this path.
                            var modified = priorItem?.State.Files.ContainsKey(entry.Path) == true
                                ? oldFiles.GetValueOrDefault(entry.Path)
                                : null;
                            var quick = await quickVerifier.VerifyAsync(path, entry, modified, ct, activity);
                            metrics.Read += quick.BytesRead;
                            metrics.Hashed += quick.BytesRead;
                            activity?.FileIo(quick.BytesRead);
                            if (quick.Deferred) metrics.DeltaSkipped++;
                            valid = quick.Valid;
                            // The stamp is taken again after verifying; if it differs, the file
                            // was written during the check, and the run stops instead of trusting
                            // the result.
                            if (valid && before != InstallationState.Stamp(path, entry))
                                throw new IOException("Файл изменился после проверки. Повторите обновление.");
                        }
                        else
                        {
                            // Skipping by stamp is allowed only in incremental mode, and never for
                            // the version file when resuming a transaction.
                            var fastSkip = incremental && !(pending != null && IsVersionFile(entry.Path)) &&
                                InstallationState.IsUnchanged(
                                    entry,
                                    oldFiles.GetValueOrDefault(entry.Path),
                                    priorItem?.State.Files.GetValueOrDefault(entry.Path),
                                    before);
                            if (!fastSkip)
                            {
                                metrics.Read += entry.Size;
                                metrics.Hashed += entry.Size;
                                activity?.Begin(FileStage.Hashing, entry.Path);
                                valid = await FileAssembler.IsFileValidAsync(entry, path, ct);
                                activity?.FileIo(entry.Size);
                                // A file that changed while it was hashed is treated as invalid
                                // and will be rebuilt.
                                valid &= before == InstallationState.Stamp(path, entry);
                            }
                        }
                    }
                    if (!valid)
                    {
                        metrics.FilesChanged = true;
                        changed.Add(entry);
                    }
                    else
                    {
                        // Only valid files get a stamp here; changed files get theirs after
                        // assembly. Duplicate keys cannot occur because targets were made unique
                        // earlier.
                        stamps.Add(entry.Path, before!);
                        activity?.CompleteFile(entry.Size);
                    }
                    scannedFiles++;
                }
                filePlans.Add((project, manifest, changed, stamps, priorItem, oldFiles));
            }

            var storage = new InstallCache(state, chunkCachePath, availableSpace);
            var boundary = _trial ?? new TrialInstallBoundary(state.Root);
            // A fresh repair always gets a new cache id; a resumed one reuses the recorded id,
            // which may be null.
            Guid? cacheId = pending == null ? Guid.NewGuid() : pending.CacheId;
            var publicationFingerprint = Format.Hash(Format.Write(installBundle));
            // If the id is null, the identity comes from the first 32 hex characters of the
            // publication fingerprint, which give the 16 bytes a Guid needs.
            var identity = cacheId ?? new Guid(Convert.FromHexString(publicationFingerprint[..32]));
            // The journal covers every planned target path, not only changed ones, and is tied to
            // the publication fingerprint.
            var journal = new AssemblyJournal(state, storage.Identity(identity), publicationFingerprint,
                plans.SelectMany(item => item.Manifest.Files).Select(file => file.Path).ToHashSet(StringComparer.Ordinal));
            // A null cache id uses the configured or legacy shared cache path with its own path
            // boundary; otherwise the managed per-transaction storage and the install boundary are
            // used.
            var cachePath = cacheId == null ? chunkCachePath ?? DeduplicationCache.LegacyPath : storage.Path;
            var cacheBoundary = cacheId == null ? new TrialInstallBoundary(Path.GetFullPath(cachePath)) : boundary;
            SafePath.Resolve(cachePath, "index.json");
            if (pending == null)
            {
                // Before a fresh transaction, leftover chunks from an earlier cleanup marker are
                // removed; a managed cache folder that still exists afterwards stops the run.
                if (File.Exists(state.PathInState("cleanup-chunks-v1.json"))) storage.Clean(trustedKey);
                if (Directory.Exists(storage.Path)) throw new InvalidDataException("Существующий управляемый кэш требует проверки.");
            }
            else if (cacheId is { } resumedId)
                storage.Open(resumedId);
            // Recovery runs only on resume, after the cache is opened, so interrupted assembly
            // steps from the journal can be settled first.
            if (pending != null) journal.Recover();

            var allFiles = filePlans.SelectMany(item => item.Changed).ToArray();
            var cachedChunks = new HashSet<string>(StringComparer.Ordinal);
            if (Directory.Exists(cachePath))
            {
                using var checker = new DeduplicationCache(cachePath, cacheBoundary.RequirePath, null, null);
                // Each distinct chunk hash of the changed files is looked up once; chunks already
                // cached are passed to the space plan.
                foreach (var chunk in allFiles.SelectMany(file => file.Chunks).DistinctBy(chunk => chunk.Hash))
                    if (await checker.GetChunkAsync(chunk.Hash, ct) != null)
                        cachedChunks.Add(chunk.Hash);
                metrics.CacheRead += checker.ReadBytes;
            }
            var driveRootInfo = storage.Drive;
            var cacheDrive = new DriveInfo(Path.GetPathRoot(cachePath)!);
            var sameSystemVolume = cacheDrive.Name.Equals(driveRootInfo.Name, StringComparison.OrdinalIgnoreCase);
            // 256 MiB, that is 268,435,456 bytes, kept in reserve on each drive check.
            const long publicationReserve = 256L * 1024 * 1024;
            // The current size of each changed file is passed along, with 0 for a missing file.
            var space = SpacePlan.Calculate(driveRootInfo.Name, storage.Available(driveRootInfo),
                allFiles.Select(file => (file, new FileInfo(SafePath.Resolve(root, file.Path)) is { Exists: true } existing ? existing.Length : 0L)),
                cachedChunks, publicationReserve, sameSystemVolume);
            _log($"Место · {space.Volume} · свободно {DisplayFormat.Size(space.Available)} · " +
                 $"нужно {DisplayFormat.Size(space.Required)} · кэш {DisplayFormat.Size(space.Cache)} · " +
                 $"загрузка до {DisplayFormat.Size(space.Download)}");
            SpaceEstimated?.Invoke(space);
            space.Require();
            // When the cache is on another volume, that volume must hold the cache plus two
            // reserves, such as 1 GiB + 512 MiB for a 1 GiB cache; checked arithmetic throws
            // instead of wrapping.
            if (!sameSystemVolume)
                new SpacePlan(cacheDrive.Name, storage.Available(cacheDrive), checked(space.Cache + publicationReserve + publicationReserve),
                    0L, space.Cache)
                    .Require();
            ct.ThrowIfCancellationRequested();
            // The transaction begins only after every space check has passed, so a run that fails
            // for lack of space leaves no pending record.
            if (pending == null)
            {
                _log("Начало транзакции восстановления · PID=" + Environment.ProcessId +
                     " · publication=" + installMetadata.Index.Version +
                     " · components=" + string.Join(",", selected!));
                state.Begin(selected!, installBundle, cacheId);
                storage.Open(cacheId!.Value);
            }
            // The publication proof is saved on both fresh and resumed runs; its digest is written
            // into each component's new state.
            var proofDigest = state.SaveProof(installBundle);
            // Starts from the saved state of every component, so components outside this run keep
            // their records, and each processed one is replaced below.
            var preserved = previous.ToDictionary(item => item.Key, item => item.Value.State, StringComparer.Ordinal);
            Directory.CreateDirectory(cachePath);
            // For managed storage the cache is limited to chunks referenced by the planned
            // manifests; the shared legacy cache gets no such set.
            var requiredChunks = cacheId == null
                ? null
                : plans.SelectMany(item => item.Manifest.Files).SelectMany(file => file.Chunks).Select(chunk => chunk.Hash).ToHashSet(StringComparer.Ordinal);
            // The shared cache checks free space on its own drive; managed storage uses its own
            // check.
            Action<long> requireCacheSpace = cacheId == null
                ? required => new SpacePlan(cacheDrive.Name, storage.Available(cacheDrive), required, 0L, 0L).Require()
                : storage.RequireFree;
            using var cache = new DeduplicationCache(cachePath, cacheBoundary.RequirePath, requireCacheSpace, requiredChunks);
            var assembler = new FileAssembler(cache, boundary, storage.RequireFree, journal) { Activity = activity };
            await using var downloader = new ChunkDownloader(http, cache, 4, 2) { Activity = activity };
            // Starts at -1000 so the first event always reports, since TickCount64 is never
            // negative.
            var lastReport = -1000L;
            downloader.ProgressChanged += p =>
            {
                if (p.IsRefresh) return;
                var now = Environment.TickCount64;
                // Reports at most every 250 ms, except that the last byte or chunk always reports.
                if (now - lastReport < 250 && p.BytesDone < p.BytesTotalExpected && p.ChunksDone < p.ChunksTotal) return;
                lastReport = now;
                progress.Report($"Загрузка · файлы {p.FilesDone:N0} из {p.FilesTotal:N0} · " +
                       $"чанки {p.ChunkEvents:N0} из {p.ChunkEventsTotal:N0} · " +
                       $"получено {DisplayFormat.Size(p.BytesDone)} из {DisplayFormat.Size(p.BytesTotalExpected)} · " +
                       $"завершено {p.BytesPercent:0.0}% · {FormatSpeed(p.BytesPerSecond)}");
            };
            string? preferredMirror = preferred;
            FileEntry? deferredVersionFile = null;
            Dictionary<string, FileStamp>? deferredVersionStamps = null;
            var availableChunks = new HashSet<string>(StringComparer.Ordinal);
            var obsoleteDirectories = new List<(string Directory, string[] Paths)>();
            foreach (var (project, manifest, changed, stamps, priorComponent, oldFiles) in filePlans)
            {
                // The total accumulates over components, so each progress line shows the running
                // sum.
                metrics.Changed += changed.Sum(file => file.Size);
                if (changed.Count != 0)
                {
                    var changedManifest = manifest with { Files = changed };
                    progress.Report($"Переиспользование чанков · {project.DisplayName} · изменено {DisplayFormat.Size(metrics.Changed)}");
                    activity?.Begin(FileStage.Searching);
                    // Both the old and new file lists of this component are offered as local
                    // sources; availableChunks carries chunks already handled by earlier
                    // components.
                    await ReuseChunksAsync(root, cache, changedManifest,
                        oldFiles.Values.Concat(manifest.Files), metrics, availableChunks, ct, activity);
                    // Loops until the cache holds every chunk of the changed files; a null
                    // mirror id means every mirror failed.
                    while (!await HasAllChunksAsync(cache, changedManifest, ct))
                    {
                        ct.ThrowIfCancellationRequested();
                        var topology = Connection.Metadata.Topology;
                        var endpoints = topology.Mirrors.ToDictionary(mirror => mirror.Id, Endpoint);
                        // Mirrors are ordered by their recorded status and speed, with the
                        // preferred mirror passed in.
                        var orderedMirrors = MirrorHealthState.Order(topology.Mirrors, preferredMirror,
                            key => _statuses.GetValueOrDefault(endpoints[key]),
                            key => _speeds.GetValueOrDefault(endpoints[key])).ToArray();
                        activity?.Begin(FileStage.Downloading);
                        var mirrorId = await DownloadAsync(orderedMirrors, changedManifest, downloader, progress, selectedMirror, ct, observations, installMetadata, topology);
                        metrics.Downloaded = downloader.BytesDownloaded;
                        transfer?.Report($"Скачано {DisplayFormat.Size(metrics.Downloaded)} · " +
                               $"{FormatSpeed(metrics.Downloaded / Math.Max(0.001, clock.Elapsed.TotalSeconds))}");
                        if (mirrorId != null)
                        {
                            // The successful mirror becomes preferred for the next component.
                            preferredMirror = mirrorId;
                            break;
                        }
                        progress.Report("Все зеркала скачивания недоступны. Загрузка приостановлена; прогресс сохранён.");
                        // After a wait of the configured health interval, topology is refreshed
                        // and the preference is reset to the caller's choice before retrying.
                        await Task.Delay(TimeSpan.FromSeconds(topology.Settings.HealthCheckIntervalSeconds), ct);
                        await RefreshTopologyAsync(installBundle, installMetadata.Index.Version, ct);
                        preferredMirror = preferred;
                    }
                    // The version file is held back here and written only after the new
                    // state is saved.
                    var assembledFiles = changed.Where(file => !string.Equals(file.Path, GameVersionXml.InstallPath, StringComparison.Ordinal)).ToList();
                    // On Windows, assembly waits while the launcher executable would be replaced.
                    if (assembledFiles.Any(file => OperatingSystem.IsWindows() &&
                            file.Path.EndsWith("/dayz_launcher.exe", StringComparison.OrdinalIgnoreCase)))
                        await WaitForLauncherAsync(root, ct);
                    progress.Report($"Сборка и проверка · {project.DisplayName}");
                    await assembler.AssembleManifestAsync(changedManifest with { Files = assembledFiles }, root, ct);
                    foreach (var file in assembledFiles)
                    {
                        metrics.Read += file.Size;
                        metrics.Hashed += file.Size;
                        // Each assembled file gets a fresh stamp; a null stamp means it no longer
                        // matches and the run stops.
                        stamps[file.Path] = InstallationState.Stamp(SafePath.Resolve(root, file.Path), file)
                            ?? throw new IOException($"Файл изменился после проверки: {file.Path}");
                    }
                    // SingleOrDefault is safe because targets are unique; the file and this
                    // component's stamps are kept for the deferred commit.
                    var versionFile = changed.SingleOrDefault(file => string.Equals(file.Path, GameVersionXml.InstallPath, StringComparison.Ordinal));
                    if (versionFile != null)
                    {
                        deferredVersionFile = versionFile;
                        deferredVersionStamps = stamps;
                    }
                }
                preserved[project.Id] = new InstalledComponent(proofDigest, stamps,
                    installMetadata.Index.Version,
                    installMetadata.Activation.Generation,
                    manifest.ComponentVersion);
                // Obsolete files of a prior component are moved only inside a transaction with a
                // cache id; each move returns its old directory and paths for later folder cleanup.
                if (priorComponent != null && cacheId is { } transactionId)
                {
                    var moved = QuarantineObsolete(state, transactionId, project, installMetadata, priorComponent, previous.Values, metrics, ct);
                    if (moved is { } movedDirectory) obsoleteDirectories.Add(movedDirectory);
                }
                progress.Report($"Обработано {DisplayFormat.Size(metrics.Changed)} · получено {DisplayFormat.Size(metrics.Downloaded)} · повторно использовано {DisplayFormat.Size(metrics.Reused)}");
                availableChunks.UnionWith(changed.SelectMany(file => file.Chunks).Select(chunk => chunk.Hash));
            }
            string? obsoleteDescription = null;
            // Removing obsolete files needs explicit user confirmation and a cache id; otherwise
            // it is only logged as skipped.
            if (repair && obsoleteCleanupConfirmed && cacheId is { } confirmedCacheId)
                obsoleteDescription = InspectObsolete(state, installMetadata, selected!, confirmedCacheId, ct, obsoleteDirectories);
            else if (repair)
                _log("Накопительная очистка пропущена: отсутствует подтверждение пользователя или транзакция.");
            var protectedPathPresent = false;
            var emptyDirectoriesRemoved = 0;
            if (repair)
            {
                ct.ThrowIfCancellationRequested();
                progress.Report("Завершение обновления");
                activity?.Begin(FileStage.Committing);
                // The verifier's inputs must still be unchanged before state is written, and again
                // before completion.
                quickVerifier?.RequireUnchanged();
                // State is saved before the version file is written, so it is in place before the
                // version file records the new version.
                var digest = state.Save(preserved);
                if (deferredVersionFile != null)
                {
                    progress.Report("Состояние файлов сохранено · фиксация version.xml");
                    ct.ThrowIfCancellationRequested();
                    await assembler.AssembleManifestAsync(new Manifest
                    {
                        ManifestId = "dayz-game",
                        Version = installMetadata.Index.Version,
                        CreatedAt = DateTimeOffset.UtcNow,
                        TotalSize = deferredVersionFile.Size,
                        TotalCompressedSize = deferredVersionFile.Chunks.Sum(chunk => chunk.CompressedSize),
                        Files = [deferredVersionFile],
                        FormatVersion = 1
                    }, root, ct);
                    var version = SafePath.Resolve(root, GameVersionXml.InstallPath);
                    // The written file is read back and must match the publication's game version
                    // and the expected hash before its stamp is recorded and state is saved again.
                    GameVersionXml.Validate(await File.ReadAllBytesAsync(version, CancellationToken.None), installMetadata.Index.GameVersion, deferredVersionFile.Hash);
                    deferredVersionStamps![deferredVersionFile.Path] = InstallationState.Stamp(version, deferredVersionFile)!;
                    progress.Report("version.xml установлен · сохранение отметки");
                    digest = state.Save(preserved);
                }
                progress.Report("Состояние завершённого обновления сохранено · закрытие журнала");
                activity?.Begin(FileStage.Committing);
                // Cleanup must be prepared against the proof digest and the ordered component ids;
                // if that fails, the transaction stays pending rather than completing.
                if (cacheId is { } completedCacheId && !storage.PrepareCleanup(completedCacheId, proofDigest,
                        order.Select(project => project.Id).ToArray(), installMetadata))
                    throw new InvalidDataException("Итоговое состояние установки не подтверждено.");
                quickVerifier?.RequireUnchanged();
                quickVerifier?.Save(digest);
                // The transaction is completed before any folder or cache cleanup, so a failure
                // during cleanup does not reopen it.
                state.Complete();
                // Moves are grouped by directory ignoring case; a protected or non-empty folder in
                // any group sets the flag shown in the final message.
                foreach (var directory in obsoleteDirectories.GroupBy(item => item.Directory, StringComparer.OrdinalIgnoreCase))
                    protectedPathPresent |= CleanEmptyObsoleteDirectories(
                        root,
                        directory.Key,
                        directory.SelectMany(item => item.Paths),
                        ref emptyDirectoriesRemoved);
                if (obsoleteDirectories.Count > 0)
                    _log($"Удалено пустых устаревших каталогов: {emptyDirectoriesRemoved:N0}");
                if (cacheId.HasValue)
                {
                    // The cache is released before TryCleanup tries to remove the managed storage.
                    cache.Dispose();
                    activity?.Begin(FileStage.Cleaning);
                    TryCleanup(storage);
                }
            }
            var transferSeconds = clock.Elapsed.TotalSeconds;
            // The rate is 0 when no time has passed, avoiding a division by zero.
            var rate = transferSeconds > 0 ? metrics.Downloaded / transferSeconds : 0;
            LastMetrics = metrics;
            LastCompletedMetadata = installMetadata;
            _log($"Кэш · сохранённый {DisplayFormat.Size(metrics.CacheReused)} · " +
                 $"локальные файлы {DisplayFormat.Size(metrics.LocalReused)} · " +
                 $"общие чанки {DisplayFormat.Size(metrics.SharedReused)} · " +
                 $"чтение и SHA-256 кэша {DisplayFormat.Size(metrics.CacheRead + cache.ReadBytes)} · " +
                 $"максимум кэша {DisplayFormat.Size(cache.PeakBytes)} · " +
                 $"максимум временного файла {DisplayFormat.Size(assembler.PeakTemporaryBytes)}");
            progress.Report($"Обновление завершено · " +
                   $"прочитано {DisplayFormat.Size(metrics.Read)} · " +
                   $"SHA‑256 {DisplayFormat.Size(metrics.Hashed)} · " +
                   $"загружено {DisplayFormat.Size(metrics.Downloaded)} · " +
                   $"повторно использовано {DisplayFormat.Size(metrics.Reused)} · " +
                   $"{FormatSpeed(rate)}" +
                   (quickVerifier == null ? "" : $" · Fast Delta: {metrics.DeltaSkipped:N0} файлов без повторного хеширования") +
                   (obsoleteDescription == null ? "" : $" · {obsoleteDescription}") +
                   (obsoleteDescription == null ? "" : $" · удалено пустых каталогов: {emptyDirectoriesRemoved:N0}") +
                   (protectedPathPresent ? " · В старых папках остались файлы или недоступные каталоги. См. журнал." : ""));
        }
        finally
        {
            // Runs on success, failure and cancellation, so the verifier is always released.
            quickVerifier?.Dispose();
        }
    }

    /// <summary>Removes a completed run's managed chunk cache that its cleanup marker confirms;
    /// interactive callers see the error, the start-up pass only logs it.</summary>
    internal bool CleanCompletedCache(string root, bool interactive)
    {
        var state = new InstallationState(root, trustedKey, _trial);
        if (!File.Exists(state.PathInState("cleanup-chunks-v1.json"))) return false;
        try
        {
            using var installLock = state.Lock();
            return !state.PendingExists && new InstallCache(state, chunkCachePath, availableSpace).Clean(trustedKey);
        }
        catch (Exception exception) when (!interactive && exception is IOException or UnauthorizedAccessException)
        {
            _log("Кэш не очищен: " + exception.Message);
            return false;
        }
    }

    /// <summary>The transaction is already complete, so a failed cleanup is only logged.</summary>
    private void TryCleanup(InstallCache storage)
    {
        try { storage.Clean(trustedKey); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _log("Кэш не очищен: " + exception.Message);
        }
    }
}
