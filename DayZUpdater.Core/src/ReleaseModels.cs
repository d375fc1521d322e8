/*
 * Verifies a metadata bundle as a chain of trust. The activation's signature is checked first, and
 * it pins the hash of the release index. The index then pins the hashes of the project list, each
 * manifest, the optional removal list and the game version file. Topology has its own signature
 * check, range limits and a positive revision. Each stage throws InvalidDataException on its first
 * failed check, so a VerifiedMetadata exists only after every check has passed.
 */
namespace DayZUpdater.Core;

using MessagePack;
public sealed record HealthSettings
(int HealthCheckIntervalSeconds = 30, int HealthCheckTimeoutSeconds = 5, int MaxConcurrentHealthChecks = 4, int FailureThreshold = 2, int RecoveryThreshold = 1);
public sealed record Topology
(string[] ApiEndpoints, MirrorDefinition[] Mirrors, HealthSettings? Health = null, long Revision = 0)
{
  /// <summary>Gets the health settings or the defaults.</summary>
  public HealthSettings Settings => Health ?? new();

  /// <summary>Reads validated topology bytes.</summary>
  public static Topology Read(byte[] bytes)
  {
    Topology value = Format.Read<Topology>(bytes);
    // Deserialized records can hold null arrays even though the types are non-nullable, so they
    // are checked before they are enumerated.
    if (value.ApiEndpoints == null || value.Mirrors == null) throw new InvalidDataException("Incomplete topology");
    // The returned Uri is discarded, so this call matters only for any exception it raises.
    foreach (string url in value.ApiEndpoints) MirrorsUrl(url);
    HashSet<string> ids = [];
    HashSet<Uri> urls = [];
    foreach (MirrorDefinition mirror in value.Mirrors)
    {
      // Each mirror needs an id matching Format.Id and not yet seen, a non-blank name, and a
      // weight from 1 to 10000. Its base URL must also differ from the others' as a Uri. Two
      // mirrors with equal base Uris are rejected even when their ids differ.
      if (mirror == null || mirror.Id == null || !Format.Id().IsMatch(mirror.Id) || !ids.Add(mirror.Id)
        || string.IsNullOrWhiteSpace(mirror.Name) || mirror.Weight is < 1 or > 10000 || !urls.Add(MirrorsUrl(mirror.BaseUrl))) throw new InvalidDataException("Invalid or duplicate download mirror");
    }
    // A missing Health block falls back to the defaults (30, 5, 4, 2, 1), which all lie inside
    // these ranges, so leaving it out always passes.
    HealthSettings health = value.Settings;
    if (health.HealthCheckIntervalSeconds is < 1 or > 3600 || health.HealthCheckTimeoutSeconds is < 1 or > 60
      || health.MaxConcurrentHealthChecks is < 1 or > 64 || health.FailureThreshold is < 1 or > 100 || health.RecoveryThreshold is < 1 or > 100) throw new InvalidDataException("Invalid health check limits");
    return value;
  }
  /// <summary>Verifies exact signed topology bytes.</summary>
  public static Topology Verify(byte[] signed, byte[] key)
  {
    // The signature is checked over the exact payload bytes before they are parsed. A revision of
    // 0, the default, is rejected, so a signed topology must set one explicitly.
    Topology result = Read(Format.Read<SignedIndex>(signed).VerifyPayload(key));
    if (result.Revision <= 0) throw new InvalidDataException("Invalid topology revision");
    return result;
  }
  static Uri MirrorsUrl(string url) => DayZUpdater.Core.Mirrors.Url(url, "");
}
public sealed record ServerHealth(int ProtocolVersion, bool MetadataApi, bool DownloadMirror);
public sealed record MetadataBundle(byte[] SignedActivation, byte[] Index, byte[] Projects, byte[] Topology,
  Dictionary<string, byte[]> Manifests, byte[]? Removals = null, byte[]? VersionXml = null);
/// <summary>Fully trusted metadata and its derived indexes.</summary>
public sealed class VerifiedMetadata
{
  /// <summary>Activation.</summary>
  public Activation Activation { get; }
  /// <summary>Index.</summary>
  public Publication Index { get; }
  /// <summary>Projects.</summary>
  public Project[] Projects { get; }
  /// <summary>Topology.</summary>
  public Topology Topology { get; }
  /// <summary>Topology identity.</summary>
  public string TopologyIdentity { get; }
  /// <summary>Manifests.</summary>
  public IReadOnlyDictionary<string, Manifest> Manifests { get; }
  /// <summary>Removal list.</summary>
  public ManagedRemovalList? Removals { get; }
  /// <summary>
  /// Used for the manifests, which are deserialized here directly rather than through Format.
  /// </summary>
  static readonly MessagePackSerializerOptions Serialization = MessagePackSerializerOptions.Standard.WithResolver(MessagePack.Resolvers.CompositeResolver.Create(GeneratedMessagePackResolver.Instance, MessagePack.Resolvers.StandardResolver.Instance)).WithSecurity(MessagePackSecurity.UntrustedData);
  /// <summary>Reads one trustworthy activation.</summary>
  public static Activation ReadActivation(byte[] signed, byte[] trustedKey)
  {
    Activation result = Format.Read<Activation>(Format.Read<SignedIndex>(signed).VerifyPayload(trustedKey));
    // IndexHash must match the Format.Sha256 pattern, because it is later compared as a string
    // with Format.Hash output.
    if (result.Generation <= 0 || !Format.Id().IsMatch(result.Version) || !Format.Sha256().IsMatch(result.IndexHash)) throw new InvalidDataException("Invalid activation");
    return result;
  }
  /// <summary>Verifies all cryptographic and structural invariants.</summary>
  public VerifiedMetadata(MetadataBundle bundle, byte[] key)
  {
    Activation = ReadActivation(bundle.SignedActivation, key);
    // Each hash is checked before the bytes it covers are parsed, so this order must stay. The
    // index is read only after it matches the activation.
    RequireHash(bundle.Index, Activation.IndexHash);
    Index = Format.Read<SignedIndex>(bundle.Index).Verify(key);
    // Ties the activation to this exact release, so an activation for one version can't approve
    // another version's index.
    if (Index.Version != Activation.Version) throw new InvalidDataException("Activation and release disagree");
    RequireHash(bundle.Projects, Index.ProjectsHash);
    Projects = Format.ReadProjects(bundle.Projects);
    Topology = DayZUpdater.Core.Topology.Verify(bundle.Topology, key);
    // The hash covers the full signed bytes, not just the payload.
    TopologyIdentity = Format.Hash(bundle.Topology);
    var manifests = new Dictionary<string, Manifest>();
    var algorithm = NSec.Cryptography.SignatureAlgorithm.Ed25519;
    var trusted = NSec.Cryptography.PublicKey.Import(algorithm, key, NSec.Cryptography.KeyBlobFormat.RawPublicKey);
    // Only available projects must supply manifests. Unavailable ones are skipped even when the
    // bundle carries bytes for them.
    foreach (Project project in Projects.Where(project => project.Available))
    {
      string id = project.ManifestId;
      byte[]? bytes = bundle.Manifests.GetValueOrDefault(id);
      if (bytes == null) throw new InvalidDataException($"Missing manifest: {id}");
      RequireHash(bytes, Index.Manifests.GetValueOrDefault(id)!);
      var signed = MessagePackSerializer.Deserialize<SignedManifest>(bytes, Serialization);
      // The signature is verified over the raw ManifestData bytes before they are deserialized.
      if (!algorithm.Verify(trusted, signed.ManifestData, signed.Signature)) throw new InvalidDataException($"Invalid manifest signature: {id}");
      Manifest manifest = MessagePackSerializer.Deserialize<Manifest>(signed.ManifestData, Serialization);
      if (manifest.Version != Index.Version || manifest.ManifestId != id || manifest.FormatVersion != 1) throw new InvalidDataException($"Invalid manifest identity: {id}");
      manifests.Add(id, manifest);
    }
    // The count must equal the index's count, so every manifest the index lists must belong to an
    // available project. For example, 3 index entries and 2 available projects fail here. An empty
    // set is also rejected.
    if (manifests.Count != Index.Manifests.Count || manifests.Count == 0) throw new InvalidDataException("Incorrect manifest set");
    Manifests = manifests;
    if (Index.RemovalsHash != null)
    {
        if (bundle.Removals == null) throw new InvalidDataException("Missing signed removal list.");
        RequireHash(bundle.Removals, Index.RemovalsHash);
        Removals = Format.Read<ManagedRemovalList>(bundle.Removals);
        // Collects the install path of every current file, ignoring case, so that Validate can
        // check the removal list against files that are still shipped.
        var current = Projects.Where(project => project.Available)
            .SelectMany(project => manifests[project.ManifestId].Files.Select(file => Format.InstallPath(project, file.Path, Projects)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Removals.Validate(Index.Version, Projects, current);
    }
    if (Index.GameVersion != null || Index.VersionXmlHash != null)
    {
        // SingleOrDefault throws if two available projects share this id.
        Project? game = Projects.SingleOrDefault(project => project.Id == "dayz-game" && project.Available);
        // The bundled version file is accepted only when the game manifest lists version.xml with
        // exactly the hash the index signs.
        if (game == null || bundle.VersionXml == null || manifests[game.ManifestId].Files
            .SingleOrDefault(file => file.Path == "version.xml")?.Hash != Index.VersionXmlHash) throw new InvalidDataException("Missing signed game version.");
        GameVersionXml.Validate(bundle.VersionXml, Index.GameVersion!, Index.VersionXmlHash!);
    }
  }
  /// <summary>Requires one exact hash.</summary>
  public static void RequireHash(byte[] bytes, string expected)
  { if (Format.Hash(bytes) != expected) throw new InvalidDataException("Metadata hash mismatch"); }
}
