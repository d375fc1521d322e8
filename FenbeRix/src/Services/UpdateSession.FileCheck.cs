/*
 * Verifies installed files against each component's manifest, then records the results.
 * CheckFilesAsync opens every manifest file under root and compares its length. When full is set,
 * it also compares a lowercase hex SHA-256 and requires a stamp taken before hashing to equal one
 * taken after. It tallies outcomes per component, sums them into a total, writes file-check.json
 * atomically and stores the read and hash byte counts in LastMetrics. RunAsync wraps Run
 * and clears _activePublication on every exit.
 */
using System.IO;
using System.Security.Cryptography;
using DayZUpdater.Core;

namespace FenbeRix.Services;

internal sealed partial class UpdateSession
{
	private async Task<FileCheckReport> CheckFilesAsync(List<(Project Project, Manifest Manifest)> plan,
		IProgress<string> progress, CancellationToken ct, FileActivity? activity = null, string? root = null, bool full = true,
		string? publication = null)
	{
		var metrics = new UpdateMetrics();
		// Counts files across all components so stage progress runs over the whole plan, not per
		// component.
		var filesTotal = plan.Sum(item => item.Manifest.Files.Count);
		var fileStageChecked = 0;
		var checks = new List<ComponentCheck>();
		var mismatches = new List<FileDifference>();

		foreach (var (project, manifest) in plan)
		{
			progress.Report("Проверка · " + project.DisplayName);
			var matches = 0;
			var missing = 0;
			var different = 0;
			var unreadable = 0;
			long missingBytes = 0;
			long differentBytes = 0;
			foreach (var file in manifest.Files)
			{
				ct.ThrowIfCancellationRequested();
				activity?.Begin(FileStage.Checking, file.Path);
				activity?.FileStageProgress(fileStageChecked, filesTotal);
				var destination = SafePath.Resolve(root!, file.Path);
				// The missing filter must come before the IOException filter, because
				// FileNotFoundException and DirectoryNotFoundException derive from IOException and
				// would otherwise be counted as unreadable.
				try
				{
					await using var stream = File.OpenRead(destination);
					// Without full, a size match alone counts as a match and no bytes are read.
					var ok = stream.Length == file.Size;
					if (ok && full)
					{
						FileStamp? before = InstallationState.Stamp(destination, file);
						activity?.Begin(FileStage.Hashing, file.Path);
						activity?.FileStageProgress(fileStageChecked, filesTotal);
						var hash = await SHA256.HashDataAsync(stream, ct);
						activity?.FileIo(stream.Position);
						metrics.Read += stream.Position;
						metrics.Hashed += stream.Position;
						// A null stamp, or a stamp that changed while hashing, counts as different
						// even when the hash matches.
						ok = Convert.ToHexStringLower(hash) == file.Hash &&
							before is not null && before == InstallationState.Stamp(destination, file);
					}
					if (ok)
						matches++;
					else
					{
						different++; differentBytes += file.Size;
						mismatches.Add(new(project.Id, file.Path, "different", file.Size, null));
					}
				}
				catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
				{ missing++; missingBytes += file.Size; mismatches.Add(new(project.Id, file.Path, "missing", file.Size, null)); }
				catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
				{ unreadable++; mismatches.Add(new(project.Id, file.Path, "unreadable", file.Size, exception.Message)); }
				finally
				{
					// After cancellation the file is neither completed nor counted, so progress
					// stops at the last file finished.
					if (!ct.IsCancellationRequested)
					{
						activity?.CompleteFile(file.Size);
						activity?.FileStageProgress(++fileStageChecked, filesTotal);
					}
				}
			}

			// Checked excludes missing and unreadable files: 10 files with 7 matching, 1
			// different, 1 missing and 1 unreadable give 8 checked.
			var projectTotal = manifest.Files.Count; var projectChecked = matches + different;
			checks.Add(new(project.Id, projectTotal, projectChecked, matches, missing, different, unreadable,
				missingBytes, differentBytes));
			progress.Report($"{project.DisplayName} · всего {projectTotal:N0} · проверено {projectChecked:N0} · " +
				$"совпадает {matches:N0} · отсутствует {missing:N0} ({DisplayFormat.Size(missingBytes)}) · " +
				$"отличается {different:N0} ({DisplayFormat.Size(differentBytes)}) · недоступно {unreadable:N0}");
		}
		// Cancellation after the last file still throws here, so no report is written and
		// LastMetrics is not set.
		ct.ThrowIfCancellationRequested();
		var report = ReportPath("file-check.json");
		// The total row has a null id and sums each column over all components.
		var total = new ComponentCheck(
			null,
			checks.Sum(static item => item.Total),
			checks.Sum(static item => item.Checked),
			checks.Sum(static item => item.Matches),
			checks.Sum(static item => item.Missing),
			checks.Sum(static item => item.Different),
			checks.Sum(static item => item.Unreadable),
			checks.Sum(static item => item.MissingBytes),
			checks.Sum(static item => item.DifferentBytes));
		var checkReport = new FileCheckReport(publication, root!, full, total, checks, mismatches);
		LocalFiles.WriteAtomic(report, Format.Write(checkReport), requireMetadataPath);
		LastMetrics = metrics;
		// The download figure is fixed at zero because checking only reads local files.
		progress.Report($"Файлов требуют восстановления: {mismatches.Count:N0} · прочитано {DisplayFormat.Size(metrics.Read)} · " +
			$"SHA‑256 {DisplayFormat.Size(metrics.Hashed)} · загружено {DisplayFormat.Size(0)} · отчёт {report}");
		return checkReport;
	}

	public async Task RunAsync(string? preferred, string root, string[] selected, bool full, bool repair,
		IProgress<string> progress, IProgress<string> selectedMirror, CancellationToken ct,
		IProgress<(MirrorDefinition Mirror, MirrorObservation Observation)>? observations = null, bool incremental = false,
		IProgress<string>? transfer = null, bool estimate = false, FileActivity? activity = null, bool fastDelta = false,
		bool obsoleteCleanupConfirmed = false)
	{
		try
		{
			await Run(root, activity, transfer, progress, ct, estimate, repair, full, selected, fastDelta,
				incremental, preferred, selectedMirror, observations, obsoleteCleanupConfirmed);
			// Completed is signalled only when Run returns without throwing.
			activity?.Begin(FileStage.Completed, null);
		}
		finally
		{
			// Runs on success, failure and cancellation alike.
			_activePublication = null;
		}
	}
}
