/*
 * Immutable positional records for the self-update exchange; each carries a Token, and the
 * nullable trailing parameters default to null so callers may omit them.
 */
namespace DayZUpdater.Core;

/// <summary>
/// Record equality compares SignedManifest and Args by array reference, not contents, so two
/// requests holding equal bytes are still unequal.
/// </summary>
public sealed record UpdateRequest(
    string Token,
    byte[] SignedManifest,
    string PreviousHash,
    string PreviousHelperHash,
    string[] Args,
    SelfUpdateFileIdentity? OriginalIdentity = null,
    long? ParentStartUtcTicks = null);

public sealed record UpdateOutcome(
    string Version,
    long Generation,
    bool RolledBack,
    string? Token = null,
    int? HelperProcessId = null,
    long? HelperStartUtcTicks = null);

public sealed record StartupConfirmation(string Token, int ProcessId);

public sealed record HelperLaunch(
    string Token,
    int ProcessId,
    long StartUtcTicks,
    SelfUpdateFileIdentity Identity,
    string Sha256);
