/*
 * Records of installation state kept under the game root's state folder: installed.json (the
 * root and each installed component), pending.json (an install that has not finished), and the
 * stamp of one installed file.
 */
using DayZUpdater.Core;

namespace FenbeRix.Services;

internal sealed record InstalledState(string Root, Dictionary<string, InstalledComponent> Components);

/// <summary>
/// Proof is the SHA-256 of the metadata bundle the component was installed from; the optional
/// fields pin the publication, activation and component version it came with.
/// </summary>
internal sealed record InstalledComponent(string Proof, Dictionary<string, FileStamp> Files, string? PublicationId = null,
    long? ActivationGeneration = null, string? ComponentVersion = null);

/// <summary>Size and last-write ticks of a file that was verified to have this SHA-256.</summary>
internal sealed record FileStamp(long Size, long Ticks, string Sha256);

internal sealed record PendingInstall(string Root, string[] Components, MetadataBundle Metadata, Guid? CacheId = null);

/// <summary>An installed component with the verified metadata it was installed from.</summary>
internal sealed record PreviousComponent(Project Project, VerifiedMetadata Metadata, InstalledComponent State)
{
    public Manifest Manifest => Metadata.Manifests[Project.ManifestId];
}
