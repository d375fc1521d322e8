/*
 * The managed chunk storage of one repair transaction, beside the installation state (or under the
 * configured chunk folder). Identity ties an assembly journal to the transaction's cache id and
 * root. PrepareCleanup writes the cleanup marker once the saved state proves every component, and
 * Clean removes the storage only while that marker still agrees with the verified state.
 */
using System.IO;
using DayZUpdater.Core;

namespace FenbeRix.Services;

internal sealed class InstallCache(InstallationState state, string? chunkCachePath, Func<DriveInfo, long>? availableSpace = null)
{
    private const string MarkerName = "cleanup-chunks-v1.json";
    private Guid? _id;

    internal sealed record Owner(Guid Id, string Root);

    private sealed record Marker(Guid Id, string Proof, string[] Components);

    internal string Path => chunkCachePath is null ? state.PathInState("chunks") : SafePath.Resolve(chunkCachePath, "managed");

    internal DriveInfo Drive => new(System.IO.Path.GetPathRoot(state.Root)!);

    internal long Available(DriveInfo drive) => availableSpace?.Invoke(drive) ?? drive.AvailableFreeSpace;

    internal void RequireFree(long bytes) => new SpacePlan(Drive.Name, Available(Drive), bytes, 0L, 0L).Require();

    internal Owner Identity(Guid id) => new(id, state.Root);

    internal void Open(Guid id) => _id = id;

    /// <summary>False when the storage belongs to another transaction or the saved state does not
    /// prove each component with this proof.</summary>
    internal bool PrepareCleanup(Guid id, string proof, string[] components, VerifiedMetadata metadata)
    {
        if (_id != id || !Proven(state, proof, components, metadata.Index.Version)) return false;
        state.WriteState(MarkerName, Format.Write(new Marker(id, proof, components)));
        return true;
    }

    /// <summary>Removes the storage a cleanup marker names; true when a folder was removed.</summary>
    internal bool Clean(byte[] trustedKey)
    {
        var marker = state.PathInState(MarkerName);
        if (!File.Exists(marker)) return false;
        var entry = Format.Read<Marker>(File.ReadAllBytes(marker));
        if (!Proven(new InstallationState(state.Root, trustedKey), entry.Proof, entry.Components, null)) return false;
        var boundary = TrialInstallBoundary.Current ?? new TrialInstallBoundary(state.Root);
        var removed = Directory.Exists(Path);
        if (removed)
        {
            boundary.RequirePath(Path);
            Directory.Delete(Path, true);
        }
        boundary.RequirePath(marker);
        LocalFiles.Delete(marker, "complete chunk cache cleanup");
        return removed;
    }

    private static bool Proven(InstallationState state, string proof, string[] components, string? publication)
    {
        var installed = state.Load();
        return components.Length > 0 && components.All(id => installed.TryGetValue(id, out var item) &&
            item.State.Proof == proof && (publication is null || item.State.PublicationId == publication));
    }
}
