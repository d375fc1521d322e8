/*
 * A verified updater release offered to the user: the release, its signed bytes and the verified
 * topology whose mirrors serve it, with whether it came from the verified cache, and the stages
 * the self-update window shows.
 */
using DayZUpdater.Core;

namespace FenbeRix.Services;

internal sealed record SelfUpdateOffer(UpdaterRelease Release, byte[] Signed, Topology Topology, bool Cached);

internal enum SelfUpdateStage { Downloading, Verifying, PreparingRestart }
