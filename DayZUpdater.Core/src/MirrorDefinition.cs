/*
 * Immutable mirror record; only Id, Name and BaseUrl lack defaults, and ToString returns Name.
 */
namespace DayZUpdater.Core;

public sealed record MirrorDefinition(
    string Id,
    string Name,
    string BaseUrl,
    bool Enabled = true,
    int Priority = 0,
    int Weight = 1,
    string? Region = null,
    string? Description = null)
{
    public override string ToString() => Name;
}
