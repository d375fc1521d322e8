/*
 * Drives a self-replacement of the updater executable through state files kept in a directory
 * under the root. Prepare checks a signed release and the staged candidate, then writes a request
 * record. Read reloads and rechecks that record in later runs. Swap and StageHelper move staged
 * files into place and keep backups. ConfirmRunning lets the new copy write a startup marker tied
 * to the request token, and Complete or Rollback then record an outcome and clear the request
 * through Finish. Separate process runs share the request, result, proof and backup files, so the
 * order is Prepare, Swap, confirmation, then Complete or Rollback.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace DayZUpdater.Core;

/// <summary>
/// Every path resolves against root, and every release check passes key, channel and policy to
/// UpdaterTrust. Under Ed25519Required the installed binary is trusted through a stored signed proof,
/// and under the default policy through its platform signature.
/// </summary>
public sealed class SelfUpdateTransaction(string root, byte[] key, string channel = "stable", UpdaterTrustPolicy policy = UpdaterTrustPolicy.Ed25519AndAuthenticodeRequired)
{
    public const string DirectoryName = ".zos-selfupdate";
    private const string RequestName = "request.json";
    public string App => SafePath.Resolve(root, "Updater.exe");
    public string Helper => SafePath.Resolve(root, "UpdaterHelper.exe");
    /// <summary>
    /// An empty name gives the state directory itself, which Lock and the directory leases use.
    /// </summary>
    public string StatePath(string name) => SafePath.Resolve(root, name.Length == 0 ? DirectoryName : DirectoryName + "/" + name);
    /// <summary>
    /// The token must be 32 hex digits (Guid "N" format), so the built file name cannot contain
    /// path separators.
    /// </summary>
    public string HelperLaunchPath(string token)
    {
        if (!Guid.TryParseExact(token, "N", out _))
        {
            throw new InvalidDataException("Invalid Helper transaction token.");
        }
        return StatePath("helper-" + token + ".json");
    }
    /// <summary>
    /// Returns null when no record exists. It throws when the stored token differs from the
    /// requested one, when the process id or start ticks are not positive, when the identity or
    /// hash is missing, or when the hash fails the SHA-256 pattern.
    /// </summary>
    public HelperLaunch? ReadHelperLaunch(string token)
    {
        string path = HelperLaunchPath(token);
        if (!File.Exists(path))
        {
            return null;
        }
        HelperLaunch launch = Format.Read<HelperLaunch>(File.ReadAllBytes(path));
        if (launch.Token != token || launch.ProcessId <= 0 || launch.StartUtcTicks <= 0 || launch.Identity is null || launch.Sha256 is null || !Format.Sha256().IsMatch(launch.Sha256))
        {
            throw new InvalidDataException("Invalid Helper launch record.");
        }
        return launch;
    }
    /// <summary>
    /// The state directory is created first, through the private-directory helper on Windows, so
    /// the lock file can be opened inside it. The caller disposes the returned stream, as
    /// ImportInstalledProof does with a using.
    /// </summary>
    public FileStream Lock(string name)
    {
        if (OperatingSystem.IsWindows())
        {
            SelfUpdateStorage.EnsurePrivateDirectory(StatePath(""));
        }
        else
        {
            Directory.CreateDirectory(StatePath(""));
        }

        return LocalFiles.Lock(StatePath(name));
    }
    public static string FileVersion(string executable)
    {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(executable);
        Version version = new(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        return version.ToString(4);
    }
    /// <summary>
    /// Parse rejects bad arguments before any start info is built. Each argument goes into
    /// ArgumentList separately, so no quoting by hand is needed.
    /// </summary>
    public ProcessStartInfo RestartInfo(string[] arguments)
    {
        UpdaterCommand.Parse(arguments);
        ProcessStartInfo startInfo = new(App)
        {
            WorkingDirectory = Path.GetFullPath(root),
            UseShellExecute = false
        };

        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }
        return startInfo;
    }
    /// <summary>
    /// Returns null when no request is pending. The manifest signature is checked before the token,
    /// the hash patterns and the re-parse of the stored args, so a tampered manifest throws from
    /// verification. A null previous Helper hash is allowed.
    /// </summary>
    public (UpdateRequest Request, UpdaterRelease Release)? Read()
    {
        string path = StatePath(RequestName);
        if (!File.Exists(path))
        {
            return null;
        }
        UpdateRequest request = Format.Read<UpdateRequest>(File.ReadAllBytes(path));
        UpdaterRelease release = VerifyRelease(request.SignedManifest);
        if (!Guid.TryParseExact(request.Token, "N", out _) || !Format.Sha256().IsMatch(request.PreviousHash) || (request.PreviousHelperHash is not null && !Format.Sha256().IsMatch(request.PreviousHelperHash)))
        {
            throw new InvalidDataException("Invalid update transaction.");
        }
        UpdaterCommand.Parse(request.Args);
        return (request, release);
    }
    public UpdateRequest Prepare(byte[] signed, string[] args)
    {
        // A pending request blocks a new one. A corrupt pending request also throws here through
        // Read instead of being overwritten.
        if (Read().HasValue)
        {
            throw new IOException("Предыдущее самообновление ещё не завершено.");
        }
        UpdaterRelease release = VerifyRelease(signed);
        // Refuses a generation that result.json records as rolled back.
        RequireUnfailedGeneration(release);
        UpdaterCommand.Parse(args);
        if (!release.IsNewer(FileVersion(App)))
        {
            throw new InvalidDataException("Updater version is not newer.");
        }
        // The current binary must pass the trust check before its hash and identity are recorded
        // as the state to return to.
        VerifyPrevious(App, release);
        using Process currentProcess = Process.GetCurrentProcess();
        UpdateRequest request = new(
            Guid.NewGuid().ToString("N"),
            signed,
            UpdaterRelease.HashFile(App),
            release.Helper is not null ? UpdaterRelease.HashFile(Helper) : null,
            args,
            SelfUpdateFileIdentity.Read(App),
            currentProcess.StartTime.ToUniversalTime().Ticks);
        // The candidate must already be staged as Updater_new.exe. It is checked before the atomic
        // write, so a failed check leaves no request behind.
        CheckCandidate(release);
        LocalFiles.WriteAtomic(StatePath(RequestName), Format.Write(request));
        return request;
    }
    public UpdaterRelease VerifyRelease(byte[] signed) => UpdaterTrust.VerifyRelease(signed, key, channel, policy);
    public void VerifyPayload(string path, UpdaterFile payload) => UpdaterTrust.VerifyExecutable(path, payload, policy);
    public void VerifyEmbeddedHelper(string path) => UpdaterTrust.VerifyPlatformSignature(path, policy);
    /// <summary>
    /// Under any policy other than Ed25519Required this does nothing.
    /// </summary>
    public void RequireInstalledProofForDownload(UpdaterRelease next)
    {
        if (policy == UpdaterTrustPolicy.Ed25519Required)
        {
            VerifyPrevious(App, next);
        }
    }
    /// <summary>
    /// Seeds the installed-release proof once. It refuses when a request or known.json exists. An
    /// existing proof is accepted only with allowIdentical and byte-identical content; then the
    /// checks run again and nothing is written.
    /// </summary>
    public void ImportInstalledProof(byte[] signed, bool allowIdentical = false)
    {
        using FileStream transactionLock = Lock("transaction.lock");
        using IDisposable? importDirectoryLease = OperatingSystem.IsWindows() ? LockDirectories() : null;
        string proofPath = StatePath("installed-release.json");
        if (Read().HasValue || File.Exists(StatePath("known.json")))
        {
            throw new InvalidDataException("An updater trust history already exists.");
        }
        bool proofAlreadyExists = File.Exists(proofPath);
        if (proofAlreadyExists && (!allowIdentical || !File.ReadAllBytes(proofPath).AsSpan().SequenceEqual(signed)))
        {
            throw new InvalidDataException("An updater trust history already exists.");
        }
        UpdaterRelease release = VerifyRelease(signed);
        string app = App;
        using SafeFileHandle? appLease = OperatingSystem.IsWindows()
            ? SelfUpdateFileIdentity.OpenReadLease(app)
            : null;
        // On Windows, App stays open through a read lease while it is checked against the proof
        // and its identity is read.
        if (appLease is not null)
        {
            SelfUpdateFileIdentity.Read(appLease);
        }
        VerifyPayload(app, release.Updater);
        if (UpdaterRelease.NumericVersion(FileVersion(app)) != UpdaterRelease.NumericVersion(release.Version))
        {
            throw new InvalidDataException("Installed binary version differs from the signed proof.");
        }
        if (!proofAlreadyExists)
        {
            LocalFiles.WriteAtomic(proofPath, signed);
        }
    }
    /// <summary>
    /// Under Ed25519AndAuthenticodeRequired only the platform signature of path is checked.
    /// Otherwise the stored proof must exist, next must be newer than it with a strictly higher
    /// generation, and the proof's version must reach next's minimum supported version. For
    /// example, proof generation 5 and next generation 5 is refused. Finally path must match the
    /// proof's updater payload.
    /// </summary>
    public void VerifyPrevious(string path, UpdaterRelease next)
    {
        if (policy == UpdaterTrustPolicy.Ed25519AndAuthenticodeRequired)
        {
            WindowsAuthenticode.Verify(path);
            return;
        }
        string proofPath = StatePath("installed-release.json");
        if (!File.Exists(proofPath))
        {
            throw new InvalidDataException("A signed installed release is required before replacing this updater.");
        }
        UpdaterRelease installed = VerifyRelease(File.ReadAllBytes(proofPath));
        if (!next.IsNewer(installed.Version) ||
            installed.PublicationGeneration >= next.PublicationGeneration ||
            UpdaterRelease.NumericVersion(installed.Version) < UpdaterRelease.NumericVersion(next.MinimumSupportedVersion))
        {
            throw new InvalidDataException("Installed updater does not satisfy the signed upgrade or fallback policy.");
        }
        VerifyPayload(path, installed.Updater);
    }
    /// <summary>
    /// Only a rolled-back outcome blocks, and a missing file or null outcome passes. For example, a
    /// rollback recorded at generation 7 refuses releases of generation 7 or lower, while
    /// generation 8 passes.
    /// </summary>
    public void RequireUnfailedGeneration(UpdaterRelease release)
    {
        string resultPath = StatePath("result.json");
        if (!File.Exists(resultPath))
        {
            return;
        }
        UpdateOutcome? outcome = Format.Read<UpdateOutcome>(File.ReadAllBytes(resultPath));
        if (outcome?.RolledBack == true && release.PublicationGeneration <= outcome.Generation)
        {
            throw new InvalidDataException("This updater generation already failed. A higher signed generation is required.");
        }
    }
    /// <summary>
    /// Checks the staged file both against the signed payload and by its own version resource. This
    /// catches a signed file whose embedded version differs from the manifest.
    /// </summary>
    public void CheckCandidate(UpdaterRelease release)
    {
        VerifyPayload(StatePath("Updater_new.exe"), release.Updater);
        if (UpdaterRelease.NumericVersion(FileVersion(StatePath("Updater_new.exe"))) !=
            UpdaterRelease.NumericVersion(release.Version))
        {
            throw new InvalidDataException("Version resource and signed manifest disagree.");
        }
    }
    /// <summary>
    /// Does nothing when the release has no Helper. Otherwise Prepare stored PreviousHelperHash,
    /// which Replace compares against the current Helper.
    /// </summary>
    public void StageHelper(UpdateRequest request, UpdaterRelease release)
    {
        if (release.Helper is null)
        {
            return;
        }
        string path = StatePath("UpdaterHelper_new.exe");
        UpdaterRelease.CheckExecutable(path, release.Helper, requireAuthenticode: true);
        Replace(path, Helper, StatePath("UpdaterHelper_old.exe"), request.PreviousHelperHash!);
    }
    public void Swap(UpdateRequest request, UpdaterRelease release)
    {
        using SelfUpdateDirectoryLease directoryLease = new(StatePath(""));
        string known = StatePath("known.json");
        // When a known.json history exists, the new manifest is checked against it before anything
        // moves.
        if (File.Exists(known))
        {
            byte[] knownSigned = File.ReadAllBytes(known);
            UpdaterRelease.CheckHistory(release, request.SignedManifest, VerifyRelease(knownSigned), knownSigned);
        }
        string app = App;
        string candidate = StatePath("Updater_new.exe");
        string backup = StatePath("Updater_old.exe");
        SelfUpdateFileIdentity candidateIdentity;
        // Both files stay open while the checks run. App must keep the identity and hash recorded
        // by Prepare, and the candidate must be on the same volume as the original.
        using (SafeFileHandle appLease = SelfUpdateFileIdentity.OpenReadLease(app))
        using (SafeFileHandle candidateLease = SelfUpdateFileIdentity.OpenReadLease(candidate))
        {
            candidateIdentity = SelfUpdateFileIdentity.Read(candidateLease);
            if (request.OriginalIdentity is null ||
                SelfUpdateFileIdentity.Read(appLease) != request.OriginalIdentity ||
                candidateIdentity.Volume != request.OriginalIdentity.Volume ||
                !Matches(app, request.PreviousHash))
            {
                throw new InvalidDataException("Self-update destination or staging volume changed.");
            }
            if (!release.IsNewer(FileVersion(app)))
            {
                throw new InvalidDataException("Downgrade refused.");
            }
            VerifyPrevious(app, release);
            CheckCandidate(release);
            // A leftover backup means an earlier swap was not cleaned up, so the swap refuses
            // instead of overwriting it.
            if (File.Exists(backup))
            {
                throw new IOException("Self-update backup already exists.");
            }
        }
        // The candidate takes App's path and the old App becomes Updater_old.exe.
        LocalFiles.Replace(candidate, app, backup, "apply verified self-update");
        using SafeFileHandle replacedLease = OpenVerifiedCandidate(release);
        // After the move, App must have the candidate's identity captured before it, and the
        // backup must have the original identity and hash.
        if (SelfUpdateFileIdentity.Read(replacedLease) != candidateIdentity ||
            SelfUpdateFileIdentity.Read(backup) != request.OriginalIdentity ||
            !Matches(backup, request.PreviousHash))
        {
            throw new InvalidDataException("Unexpected file identities after replacement. Recovery is required.");
        }
    }
    /// <summary>
    /// On success the caller owns the returned handle. On any failure the handle is disposed before
    /// the exception is rethrown.
    /// </summary>
    public SafeFileHandle OpenVerifiedCandidate(UpdaterRelease release)
    {
        string app = App;
        SafeFileHandle lease = SelfUpdateFileIdentity.OpenReadLease(app);
        try
        {
            SelfUpdateFileIdentity.Read(lease);
            VerifyPayload(app, release.Updater);
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }
    public IDisposable LockDirectories() => new SelfUpdateDirectoryLease(StatePath(""));
    /// <summary>
    /// Returns false when no startup marker exists. The marker's token must match the request, and
    /// its process id must match too when one is given.
    /// </summary>
    public bool Confirmed(UpdateRequest request, int? processId = null)
    {
        string path = StatePath("started");
        if (!File.Exists(path))
        {
            return false;
        }
        StartupConfirmation confirmation = Format.Read<StartupConfirmation>(File.ReadAllBytes(path));
        return confirmation.Token == request.Token && (!processId.HasValue || confirmation.ProcessId == processId.Value);
    }
    /// <summary>
    /// Returns quietly unless a request is pending, App already has the new release's hash, and
    /// this process was started from App (full path compared without regard to case). Only the new
    /// copy, after a swap, writes the marker with its token and process id.
    /// </summary>
    public void ConfirmRunning()
    {
        (UpdateRequest Request, UpdaterRelease Release)? transaction = Read();
        if (transaction is null || !Matches(App, transaction.Value.Release.Sha256))
        {
            return;
        }
        (UpdateRequest request, UpdaterRelease release) = transaction.Value;
        string? currentProcessPath = Environment.ProcessPath;
        if (currentProcessPath is null || !Path.GetFullPath(currentProcessPath).Equals(App, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        VerifyPayload(App, release.Updater);
        LocalFiles.WriteAtomic(StatePath("started"), Format.Write(new StartupConfirmation(request.Token, Environment.ProcessId)));
    }
    /// <summary>
    /// Under Ed25519Required the new manifest becomes the installed proof before Finish. A later
    /// VerifyPrevious then trusts this version as the base.
    /// </summary>
    public void Complete(UpdateRequest request, UpdaterRelease release, Process? helper = null)
    {
        if (!Confirmed(request) || !Matches(App, release.Sha256))
        {
            throw new IOException("The new updater did not confirm startup.");
        }
        if (policy == UpdaterTrustPolicy.Ed25519Required)
        {
            LocalFiles.WriteAtomic(StatePath("installed-release.json"), request.SignedManifest);
        }
        Finish(request, release, false, helper);
    }
    /// <summary>
    /// The Helper is restored only when the release has one and a previous Helper hash was
    /// recorded. Its platform signature is checked on the backup if one exists, or else on the
    /// current Helper. Finish with rolledBack true is what RequireUnfailedGeneration reads later.
    /// </summary>
    public void Rollback(UpdateRequest request, UpdaterRelease release)
    {
        RestoreApp(request, release);
        if (release.Helper is not null && request.PreviousHelperHash is not null)
        {
            string helperBackup = StatePath("UpdaterHelper_old.exe");
            WindowsAuthenticode.Verify(File.Exists(helperBackup) ? helperBackup : Helper);
            Restore(Helper, StatePath("UpdaterHelper_old.exe"), request.PreviousHelperHash, release.Helper.Sha256);
        }
        Finish(request, release, true);
    }
    /// <summary>
    /// The backup, or App when no backup exists, must pass the trust check. A backup below the
    /// signed minimum version is refused.
    /// </summary>
    public void RestoreApp(UpdateRequest request, UpdaterRelease release)
    {
        string backup = StatePath("Updater_old.exe");
        string restoredExecutablePath = File.Exists(backup) ? backup : App;
        VerifyPrevious(restoredExecutablePath, release);
        if (File.Exists(backup) && UpdaterRelease.NumericVersion(FileVersion(backup)) < UpdaterRelease.NumericVersion(release.MinimumSupportedVersion))
        {
            throw new InvalidDataException("Backup version is below the signed minimum.");
        }
        Restore(App, backup, request.PreviousHash, release.Sha256);
    }
    /// <summary>
    /// Missing or unreadable Helper launch records of the listed error kinds leave launch null. A
    /// Helper process passed in takes priority over the record for the id and start time.
    /// </summary>
    private void Finish(UpdateRequest request, UpdaterRelease release, bool rolledBack, Process? helper = null)
    {
        HelperLaunch? launch = null;
        try
        {
            launch = ReadHelperLaunch(request.Token);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            // The Helper launch record is optional here.
        }
        string resultPath = StatePath("result.json");
        LocalFiles.WriteAtomic(resultPath, Format.Write(new UpdateOutcome(release.Version, release.PublicationGeneration, rolledBack, request.Token, helper?.Id ?? launch?.ProcessId, helper is null ? launch?.StartUtcTicks : helper.StartTime.ToUniversalTime().Ticks)));
        // The outcome is intentionally recorded before optional cleanup.
        if (!rolledBack)
        {
            if (File.Exists(StatePath("Updater_old.exe")))
            {
                LocalFiles.Delete(StatePath("Updater_old.exe"), "clean up completed self-update");
            }
            if (File.Exists(StatePath("UpdaterHelper_old.exe")))
            {
                LocalFiles.Delete(StatePath("UpdaterHelper_old.exe"), "clean up completed self-update");
            }
            if (File.Exists(StatePath("Updater_new.exe")))
            {
                LocalFiles.Delete(StatePath("Updater_new.exe"), "clean up completed self-update");
            }
            if (File.Exists(StatePath("UpdaterHelper_new.exe")))
            {
                LocalFiles.Delete(StatePath("UpdaterHelper_new.exe"), "clean up completed self-update");
            }
        }
        // Removing the request last makes Read return null, so Prepare can start a new
        // transaction.
        LocalFiles.Delete(StatePath(RequestName), "clear self-update request");
        if (File.Exists(StatePath("started")))
        {
            LocalFiles.Delete(StatePath("started"), "clean up completed self-update");
        }
    }
    /// <summary>
    /// Refuses when a backup already exists or the destination no longer has the expected original
    /// hash.
    /// </summary>
    public static void Replace(string candidate, string destination, string backup, string expectedOriginalHash)
    {
        if (File.Exists(backup) || !Matches(destination, expectedOriginalHash))
        {
            throw new IOException("Исходный файл изменился или существует резервная копия.");
        }
        LocalFiles.Replace(candidate, destination, backup, "apply verified self-update");
    }
    /// <summary>
    /// With no backup the swap never happened, so the destination must still be the original. With
    /// a backup, the backup must be the original and any destination must be the candidate before
    /// the backup is moved over it. For example, a destination holding a third, unrelated file
    /// throws instead of being overwritten.
    /// </summary>
    public static void Restore(string destination, string backup, string expectedOriginalHash, string candidateHash)
    {
        if (!File.Exists(backup))
        {
            if (!Matches(destination, expectedOriginalHash))
            {
                throw new IOException("Резервная копия отсутствует или текущий файл изменился.");
            }
            return;
        }
        if (!Matches(backup, expectedOriginalHash) || (File.Exists(destination) && !Matches(destination, candidateHash)))
        {
            throw new InvalidDataException("Не совпадает хэш откатываемого файла или резервной копии.");
        }
        LocalFiles.Move(backup, destination, "restore verified self-update backup", overwrite: true);
    }
    /// <summary>
    /// A missing file never matches. An existing one is compared by ordinal string equality with
    /// HashFile's output.
    /// </summary>
    public static bool Matches(string path, string? hash) => File.Exists(path) && UpdaterRelease.HashFile(path) == hash;
}
