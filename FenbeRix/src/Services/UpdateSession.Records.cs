/*
 * Declares the immutable records an update session produces: a file check report with overall and
 * per-component totals and each differing file, a chunk transfer estimate split by component, and
 * the launcher hand-off.
 */
using System.IO;
using System.Net.Http;
using DayZUpdater.Core;

namespace FenbeRix.Services;

internal sealed partial class UpdateSession
{
    internal sealed record FileDifference(string Component, string Path, string Status, long ExpectedSize, string? Reason);

    internal sealed record FileCheckReport(
        string Publication,
        string Root,
        bool Full,
        ComponentCheck Totals,
        List<ComponentCheck> Components,
        List<FileDifference> Differences);

    internal sealed record ComponentTransfer(
        string Component,
        long DifferentFileBytes,
        int RequiredChunks,
        int LocalChunks,
        int PriorComponentChunks,
        int TransferChunks,
        long TransferBytes);

    internal sealed record TransferEstimate(
        string Publication,
        string Root,
        long TransferBytes,
        long LocalHashedBytes,
        List<ComponentTransfer> Components);

    /// <summary>
    /// Unlike the internal report records, this one is private, so only UpdateSession's own members
    /// can create or read it.
    /// </summary>
    private sealed record LauncherHandoff(Activation Activation, string GameVersion, DateTimeOffset StartedAt);
}
