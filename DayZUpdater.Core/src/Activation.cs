/*
 * Immutable record of generation, version and index hash, compared by value.
 */
namespace DayZUpdater.Core;

public sealed record Activation(long Generation, string Version, string IndexHash);
