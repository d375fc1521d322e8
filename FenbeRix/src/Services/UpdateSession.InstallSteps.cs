/*
 * Extends the update session with the steps around an install. It estimates how many chunk bytes
 * each planned component still has to transfer, seeds the chunk cache from files already on disk,
 * and checks the installed version file before the launcher may start. It also waits for a
 * launcher from this install to exit and moves obsolete files, verified by hash, into a quarantine
 * slot. Both launch checks take the installation state lock and read the pending marker and
 * handoff record kept in the state folder. InspectObsolete can fill a cleanup list of mod
 * directories paired with the quarantined paths, which matches the inputs
 * CleanEmptyObsoleteDirectories takes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using DayZUpdater.Core;

namespace FenbeRix.Services;

internal sealed partial class UpdateSession
{
    /// <summary>
    /// Builds a per-component transfer estimate and writes it as transfer-estimate.json. Components
    /// are handled in plan order, so a chunk needed by an earlier component counts as carried for
    /// later ones and is not charged twice.
    /// </summary>
    private async Task EstimateTransferAsync(
        FileCheckReport report,
        List<(Project Project, Manifest Manifest)> plan,
        Dictionary<string, PreviousComponent> previous,
        IProgress<string> progress,
        CancellationToken ct)
    {
        // Holds the chunk hashes already required by earlier components in the plan.
        var known = new HashSet<string>(StringComparer.Ordinal);
        var results = new List<ComponentTransfer>();
        var scan = new UpdateMetrics();
        // Only files that the check report lists as different need chunks. The path match ignores
        // case, like the other path sets here.
        var different = report.Differences.Select(difference => difference.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (project, manifest) in plan)
        {
            progress.Report($"Оценка передачи · поиск локальных чанков · {project.DisplayName}");
            var files = manifest.Files.Where(file => different.Contains(file.Path)).ToList();
            // Chunks are deduplicated by hash, so a chunk repeated inside one component is counted
            // once.
            var required = files.SelectMany(file => file.Chunks).DistinctBy(chunk => chunk.Hash).ToArray();
            // Example: component A needs h1 and h2, and B needs h2 and h3. For B, h2 is already in
            // known, so missing starts as {h3} and carried is 1.
            var missing = required.Select(chunk => chunk.Hash).Where(hash => !known.Contains(hash)).ToHashSet(StringComparer.Ordinal);
            var carried = required.Length - missing.Count;
            // The count before the scan is kept, so the local-chunk figure can be derived as the
            // drop in missing once the scan has run.
            var missingBeforeScan = missing.Count;
            // The previous manifest's entries are searched alongside the current manifest's entries
            // as possible local sources.
            var oldFiles = previous.TryGetValue(project.Id, out var before) ? before.Manifest.Files : [];
            // The callback does nothing, so this pass only counts chunks and stores none.
            await FindReusableChunksAsync(report.Root, files, oldFiles.Concat(manifest.Files), missing, scan,
                (_, _, _) => Task.CompletedTask, ct);
            // Only chunks still in missing after the scan add to the bytes to transfer.
            var transferBytes = required.Where(chunk => missing.Contains(chunk.Hash)).Sum(chunk => chunk.Size);
            // The constructor arguments are, in order: total size of the differing files, distinct
            // chunks, chunks found locally (the drop in missing during the scan), carried chunks,
            // chunks to transfer and bytes to transfer.
            var item = new ComponentTransfer(project.Id, files.Sum(file => file.Size), required.Length, missingBeforeScan - missing.Count,
                carried, missing.Count, transferBytes);
            results.Add(item);
            // All of this component's chunks become known, including the ones still to be
            // transferred, so later components do not count them again.
            known.UnionWith(required.Select(chunk => chunk.Hash));
            progress.Report($"{project.DisplayName} · требуется чанков {item.RequiredChunks:N0} · найдено локально {item.LocalChunks:N0} · " +
                $"передача {item.TransferChunks:N0} чанков ({DisplayFormat.Size(item.TransferBytes)})");
        }

        // Cancellation is checked once more, so a cancelled estimate never writes a report.
        ct.ThrowIfCancellationRequested();
        var path = ReportPath("transfer-estimate.json");
        var total = results.Sum(item => item.TransferBytes);
        LocalFiles.WriteAtomic(path, Format.Write(new TransferEstimate(report.Publication, report.Root, total, scan.Hashed, results)), requireMetadataPath);
        progress.Report($"Оценка передачи завершена · {DisplayFormat.Size(total)} · отчёт {path}");
    }

    /// <summary>
    /// Returns false when an update is pending or the version file is absent or larger than 16 KiB.
    /// If Validate throws on a mismatch, that exception leaves this method instead of becoming
    /// false.
    /// </summary>
    internal bool CheckLaunchReady(string root, VerifiedMetadata metadata)
    {
        var state = new InstallationState(root, trustedKey, null);
        using var gate = state.Lock();
        if (state.PendingExists) { return false; }
        var version = SafePath.Resolve(root, GameVersionXml.InstallPath);
        if (!File.Exists(version) || new FileInfo(version).Length > 16384) { return false; }
        GameVersionXml.Validate(File.ReadAllBytes(version), metadata.Index.GameVersion, metadata.Index.VersionXmlHash);
        return true;
    }

    /// <summary>
    /// Returns null when the launcher may start and records the handoff. Otherwise it returns a
    /// blocking message that shows the installed and published versions.
    /// </summary>
    internal string? PrepareLauncherHandoff(string root, VerifiedMetadata metadata, DateTimeOffset now)
    {
        var state = new InstallationState(root, trustedKey, null);
        using var gate = state.Lock();
        // This stays "unavailable" unless the file parses, so the message still has a value to
        // show.
        var local = "недоступна";
        var published = metadata.Index.GameVersion ?? "недоступна";
        string? Blocked(string reason) =>
            $"Запуск лаунчера заблокирован: {reason}. Установленная версия: {local}. Опубликованная версия: {published}.";

        var version = SafePath.Resolve(root, GameVersionXml.InstallPath);
        try
        {
            if (File.Exists(version) && new FileInfo(version).Length <= 16 * 1024)
            {
                var bytes = File.ReadAllBytes(version);
                // Parsing comes before Validate, so a mismatch message can still show the
                // installed version.
                local = GameVersionXml.Parse(bytes).ToString(4);
                GameVersionXml.Validate(bytes, metadata.Index.GameVersion, metadata.Index.VersionXmlHash);
            }
            else
            {
                return Blocked("локальный version.xml отсутствует или повреждён");
            }
        }
        catch (InvalidDataException)
        {
            return Blocked("локальный version.xml не совпадает с подписанной публикацией");
        }

        // The pending check comes after the version check, so the message can show the local
        // version when one was read.
        if (File.Exists(state.PathInState("pending.json")))
        {
            return Blocked("обновление файлов ещё не завершено");
        }

        var handoffPath = state.PathInState("launcher-handoff.json");
        var previous = File.Exists(handoffPath)
            ? Format.Read<LauncherHandoff>(File.ReadAllBytes(handoffPath))
            : null;
        // Blocks a second handoff for the same activation and game version within two minutes.
        // Example: started at T, so T+90s is blocked and T+120s is allowed because the comparison
        // is strict. A StartedAt later than now never blocks.
        if (previous is not null && previous.Activation == metadata.Activation &&
            previous.GameVersion == metadata.Index.GameVersion && now >= previous.StartedAt &&
            now - previous.StartedAt < TimeSpan.FromMinutes(2))
        {
            return Blocked("повторная передача управления той же публикации за две минуты");
        }

        // The new record's time is what the next call measures its two-minute window from.
        LocalFiles.WriteAtomic(handoffPath, Format.Write(new LauncherHandoff(
            metadata.Activation, metadata.Index.GameVersion, now)), null);
        return null;
    }

    /// <summary>
    /// Used by InspectObsolete so the version file is never quarantined.
    /// </summary>
    private static bool IsVersionFile(string path) => path.Equals(GameVersionXml.InstallPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These two launcher files are protected from obsolete handling in the same way.
    /// </summary>
    private static bool IsLauncherFile(string path) =>
        path.Equals("ElveRiaLauncher.exe", StringComparison.OrdinalIgnoreCase) ||
        path.Equals("Newtonsoft.Json.dll", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Waits, one after another, for each running launcher process whose executable is this
    /// install's launcher. Launchers started from other folders are ignored.
    /// </summary>
    internal static async Task WaitForLauncherAsync(string root, CancellationToken ct)
    {
        var expected = SafePath.Resolve(root, "ElveRiaLauncher.exe");
        foreach (var process in Process.GetProcessesByName("ElveRiaLauncher"))
        {
            using (process)
            {
                string? path;
                // Processes that exit or deny access to their main module are skipped instead of
                // failing the wait.
                try { path = process.MainModule?.FileName; }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { continue; }
                if (string.Equals(path, expected, StringComparison.OrdinalIgnoreCase)) { await process.WaitForExitAsync(ct); }
            }
        }
    }

    /// <summary>
    /// Makes sure the cache holds every distinct chunk of the target manifest. Chunks already
    /// cached are counted as reused: shared if an earlier component needed them, cache-only
    /// otherwise. The rest are looked for in local sources, and each one found is stored in the
    /// cache and counted as local reuse.
    /// </summary>
    private static async Task ReuseChunksAsync(string root, DeduplicationCache cache, Manifest target,
        IEnumerable<FileEntry> sources, UpdateMetrics metrics, IReadOnlySet<string> earlier, CancellationToken ct,
        FileActivity? activity)
    {
        var missing = new HashSet<string>(StringComparer.Ordinal);
        foreach (var chunk in target.Files.SelectMany(file => file.Chunks).DistinctBy(chunk => chunk.Hash))
        {
            if (await cache.GetChunkAsync(chunk.Hash, ct) is null) { missing.Add(chunk.Hash); continue; }
            metrics.Reused += chunk.Size;
            // Example: a 4 MiB cached chunk whose hash is in earlier adds 4 MiB to both Reused and
            // SharedReused.
            if (earlier.Contains(chunk.Hash)) { metrics.SharedReused += chunk.Size; }
            else { metrics.CacheReused += chunk.Size; }
        }
        await FindReusableChunksAsync(root, target.Files, sources, missing, metrics,
            (hash, bytes, token) => { metrics.LocalReused += bytes.Length; return cache.StoreChunkAsync(hash, bytes, token); }, ct, activity);
    }

    /// <summary>
    /// Looks for each missing chunk in the local files of the sources, at the offset a source entry
    /// gives it; a chunk whose SHA-256 holds is handed to found and leaves missing. An unreadable
    /// source is skipped.
    /// </summary>
    private static async Task FindReusableChunksAsync(string root, IEnumerable<FileEntry> targets,
        IEnumerable<FileEntry> sources, HashSet<string> missing, UpdateMetrics metrics,
        Func<string, byte[], CancellationToken, Task> found, CancellationToken ct, FileActivity? activity = null)
    {
        missing.IntersectWith(targets.SelectMany(file => file.Chunks).Select(chunk => chunk.Hash));
        foreach (var source in sources.DistinctBy(file => file.Path, StringComparer.OrdinalIgnoreCase))
        {
            var chunks = source.Chunks.Where(chunk => missing.Contains(chunk.Hash)).ToArray();
            var path = SafePath.Resolve(root, source.Path);
            if (chunks.Length == 0 || !File.Exists(path)) continue;
            activity?.Begin(FileStage.Searching, source.Path);
            try
            {
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                foreach (var chunk in chunks.Where(chunk => chunk.Offset + chunk.Size <= stream.Length))
                {
                    ct.ThrowIfCancellationRequested();
                    if (!missing.Contains(chunk.Hash)) continue;
                    var bytes = new byte[chunk.Size];
                    stream.Position = chunk.Offset;
                    await stream.ReadExactlyAsync(bytes, ct);
                    metrics.Read += bytes.Length;
                    metrics.Hashed += bytes.Length;
                    activity?.FileIo(bytes.Length);
                    if (Format.Hash(bytes) != chunk.Hash) continue;
                    await found(chunk.Hash, bytes, ct);
                    missing.Remove(chunk.Hash);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Removes only directories that are empty, deepest first, and adds each removal to removed.
    /// Returns true if any directory was kept because it still had entries or could not be deleted.
    /// </summary>
    private bool CleanEmptyObsoleteDirectories(string root, string oldDirectory,
        IEnumerable<string> authorised, ref int removed)
    {
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only paths under oldDirectory are used. This keeps the climb below ending at
        // oldDirectory itself. Paths use '/' separators.
        foreach (var path in authorised.Where(path => ManagedRemovalList.Under(path, oldDirectory)))
        {
            // Example: oldDirectory "mods/@A" and path "mods/@A/addons/x.pbo" add "mods/@A/addons"
            // and then "mods/@A".
            var parent = path[..path.LastIndexOf('/')];
            while (true)
            {
                directories.Add(parent);
                if (parent.Equals(oldDirectory, StringComparison.OrdinalIgnoreCase)) { break; }
                parent = parent[..parent.LastIndexOf('/')];
            }
        }

        var preserved = false;
        // Longer paths go first, so a child is deleted before its parent is checked. A parent
        // emptied by that deletion is then removed too.
        foreach (var directory in directories.OrderByDescending(directory => directory.Length))
        {
            try
            {
                var local = SafePath.Resolve(root, directory);
                if (Directory.Exists(local) && !Directory.EnumerateFileSystemEntries(local).Any())
                {
                    LocalFiles.RequireWritePath(local);
                    // The delete is not recursive, so it cannot remove files that appear after the
                    // emptiness check.
                    Directory.Delete(local, false);
                    removed++;
                    _log($"Удалён пустой устаревший каталог · {directory}");
                }
                else if (Directory.Exists(local))
                {
                    preserved = true;
                    _log($"Предупреждение: непустой каталог сохранён · {directory}");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                preserved = true;
                _log($"Предупреждение: каталог сохранён · {directory} · {ex.Message}");
            }
        }
        return preserved;
    }

    /// <summary>
    /// Goes through the signed obsolete list for the selected components. Each present file is
    /// hashed against its signed versions. It is moved to the quarantine slot when quarantineId is
    /// given, and only confirmed otherwise. It then scans selected game roots for files in neither
    /// the current manifests nor the obsolete list and keeps them. Results go to ObsoleteRows, and
    /// the summary line is returned.
    /// </summary>
    private string InspectObsolete(InstallationState state, VerifiedMetadata metadata, string[] selected,
        Guid? quarantineId, CancellationToken ct,
        List<(string Directory, string[] Paths)>? cleanup = null)
    {
        var obsolete = metadata.Removals?.Obsolete?.Files ?? [];
        var rows = new List<ObsoleteRow>();
        var reviewed = 0;
        var quarantined = 0;
        var preserved = 0;
        var mismatched = 0;
        long bytes = 0;
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var trialBoundary = new TrialInstallBoundary(state.Root);
        // Target paths of every available project's current files, whether selected or not. These
        // keep directories from being treated as unused and separate user files from published
        // ones.
        var currentPaths = metadata.Projects.Where(project => project.Available)
            .SelectMany(project => metadata.Manifests[project.ManifestId].Files
                .Select(file => InstallationState.Target(project, file, metadata.Projects)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var removableFiles = obsolete.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var file in obsolete)
        {
            ct.ThrowIfCancellationRequested();
            if (!selected.Contains(file.Component, StringComparer.Ordinal))
            {
                _log($"Пропуск устаревшего пути · компонент не выбран · {file.Path}");
            }
            else if (IsLauncherFile(file.Path) || IsVersionFile(file.Path))
            {
                _log($"Защищённый путь сохранён · {file.Path}");
            }
            else
            {
                // Climbs from the file's folder toward the project's install directory. It stops
                // below the first ancestor that leaves it or holds a current file. Example: for
                // "mods/@Old/addons/a.pbo" with no current files under "mods/@Old", the result is
                // "mods/@Old" when "mods" fails either test.
                var modDirectory = file.Path[..file.Path.LastIndexOf('/')];
                var project = metadata.Projects.Single(item => item.Id == file.Component);
                while (ManagedRemovalList.Under(modDirectory, project.InstallDirectory))
                {
                    var parent = modDirectory[..modDirectory.LastIndexOf('/')];
                    if (!ManagedRemovalList.Under(parent, project.InstallDirectory) ||
                        currentPaths.Any(path => ManagedRemovalList.Under(path, parent))) { break; }
                    modDirectory = parent;
                }
                var wholeModUnused = ManagedRemovalList.Under(modDirectory, project.InstallDirectory) &&
                    !currentPaths.Any(path => ManagedRemovalList.Under(path, modDirectory));
                var foundObsolete = false;
                long? rowBytes = null;
                try
                {
                    var local = SafePath.Resolve(state.Root, file.Path);
                    trialBoundary.RequirePath(local);
                    FileAttributes attributes;
                    // A file that is already gone but sits in this quarantine slot is still queued
                    // for cleanup, so directories left from an earlier run with the same id are
                    // handled.
                    try { attributes = File.GetAttributes(local); }
                    catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
                    {
                        if (wholeModUnused && quarantineId is Guid missingId &&
                            File.Exists(state.PathInState($"obsolete-{missingId:N}/{file.Path}")))
                        {
                            cleanup?.Add((modDirectory, [file.Path]));
                        }
                        continue;
                    }
                    // A file that is found counts as reviewed here. The catch adds it only for
                    // failures that happen before this point, so each entry is counted once.
                    reviewed++;
                    foundObsolete = true;
                    directories.Add(modDirectory);
                    _log($"Найден устаревший файл из подписанного реестра · {file.Path}");
                    // Directories and reparse points are refused, so nothing outside a plain file
                    // is hashed or moved.
                    if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    {
                        throw new InvalidDataException("Путь не является обычным файлом.");
                    }

                    var length = new FileInfo(local).Length;
                    bytes += length;
                    rowBytes = length;
                    string hash;
                    // FileShare.Read keeps writers out while the file is being hashed.
                    using (var stream = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        if (OperatingSystem.IsWindows()) { SelfUpdateFileIdentity.Read(local); }
                        hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
                    }
                    // Size and hash must match the same signed version. A hash that matches no
                    // version at all is also counted as a SHA-256 mismatch. A known hash with the
                    // wrong size is only kept.
                    if (!file.Versions.Any(stamp => stamp.Size == length && stamp.Sha256 == hash))
                    {
                        if (!file.Versions.Any(stamp => stamp.Sha256 == hash)) { mismatched++; }
                        throw new InvalidDataException("Размер или SHA-256 отличается от подписанного реестра.");
                    }
                    _log($"SHA-256 совпадает · {file.Path}");

                    // Без подтверждённого слота файлы не переносятся вслепую.
                    if (quarantineId is not { } id)
                    {
                        rows.Add(new ObsoleteRow(file.Path, length, "Подтверждён · перенос при восстановлении"));
                        continue;
                    }
                    // The ":N" format gives 32 hex digits without hyphens as the slot folder name.
                    var destination = state.PathInState($"obsolete-{id:N}/{file.Path}");
                    trialBoundary.RequirePath(destination);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    ct.ThrowIfCancellationRequested();
                    // The move passes the measured length and hash. A false result means the file
                    // changed after it was checked, and it is kept.
                    if (!SelfUpdateFileIdentity.MoveVerified(local, destination, length, hash))
                    {
                        throw new IOException("Файл изменился перед переносом.");
                    }
                    quarantined++;
                    rows.Add(new ObsoleteRow(file.Path, length, "Перенесён в карантин"));
                    _log($"Файл помещён в карантин · {id:N} · {file.Path}");
                    // Only files whose whole mod directory is unused are queued for
                    // empty-directory cleanup.
                    if (wholeModUnused) { cleanup?.Add((modDirectory, [file.Path])); }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or Win32Exception)
                {
                    // rowBytes stays null when the failure happened before the size was read.
                    if (!foundObsolete) { reviewed++; }
                    preserved++;
                    rows.Add(new ObsoleteRow(file.Path, rowBytes, $"Сохранён · {ex.Message}"));
                    _log($"Устаревший путь сохранён · {file.Path} · {ex.Message}");
                }
            }
        }

        var unknownFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Reparse points are skipped. Access errors are not ignored, so they reach the catch and
        // mark that root's check as incomplete. Rows added before the error remain.
        var scan = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = false,
        };
        // Only the three named game and mod projects that are selected and available are scanned
        // for user files.
        var gameRoots = metadata.Projects
            .Where(project => project.Available && project.Id is "dayz-game" or "mods-elveria" or "mods-deerisle" &&
                selected.Contains(project.Id, StringComparer.Ordinal))
            .Select(project => project.InstallDirectory).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // A root nested under another listed root is skipped, because the enclosing root's
        // recursive scan already covers it.
        foreach (var root in gameRoots.Where(directory =>
                 !gameRoots.Any(parent => ManagedRemovalList.Under(directory, parent))))
        {
            try
            {
                var local = SafePath.Resolve(state.Root, root);
                if (!Directory.Exists(local)) { continue; }
                foreach (var fullName in Directory.EnumerateFiles(local, "*", scan))
                {
                    ct.ThrowIfCancellationRequested();
                    var relative = Path.GetRelativePath(state.Root, fullName).Replace(Path.DirectorySeparatorChar, '/');
                    // Paths are compared in '/' form, ignoring case, like the manifest paths. Add
                    // also removes duplicates.
                    if (currentPaths.Contains(relative) || removableFiles.Contains(relative) || !unknownFiles.Add(relative)) { continue; }
                    var extension = Path.GetExtension(relative);
                    // Files with .pbo, .bisign or .bikey extensions are flagged as possible
                    // conflicts, but they are still kept.
                    var note = extension.Equals(".pbo", StringComparison.OrdinalIgnoreCase) ||
                        extension.Equals(".bisign", StringComparison.OrdinalIgnoreCase) ||
                        extension.Equals(".bikey", StringComparison.OrdinalIgnoreCase)
                        ? "Сохранён · возможный конфликт, файл отсутствует в подписанном реестре"
                        : "Сохранён · отсутствует в подписанном реестре";
                    rows.Add(new ObsoleteRow(relative, new FileInfo(fullName).Length, note));
                    _log($"Файл вне манифеста сохранён · {relative}");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                rows.Add(new ObsoleteRow(root, null, $"Сверка каталога неполная · {ex.Message}"));
                _log($"Сверка каталога неполная · {root} · {ex.Message}");
            }
        }
        var summary = $"Устаревшие файлы: {reviewed:N0} · размер {DisplayFormat.Size(bytes)} · нельзя безопасно перенести: {preserved:N0} · " +
            $"несовпадение SHA-256: {mismatched:N0} · " +
            $"каталоги с устаревшими файлами: {directories.Count:N0} · перенесено в карантин: {quarantined:N0} · " +
            $"сохранено пользовательских файлов: {unknownFiles.Count:N0}";
        // Rows are sorted by path, ignoring case, so quarantined, kept and user files appear
        // together in path order.
        ObsoleteRows = rows.OrderBy(row => row.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        _log(summary);
        return summary;
    }
}
