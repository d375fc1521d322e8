/*
 * Tests of the app's services (FenbeRix, compiled by link): the trial install boundary, the
 * operation gate and the start's command-line parse.
 */
using FenbeRix;
using FenbeRix.Services;
using Xunit;

namespace Tests;

public sealed class ServiceTests
{
    [Fact]
    public void TrialBoundaryRefusesPathsOutsideItsRootAndOtherComponents()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // Each test gets its own new temporary folder as the boundary root, so nothing outside it
        // is admitted.
        var boundary = new TrialInstallBoundary(root);
        boundary.RequirePath(Path.Combine(root, "dayz", "a.pbo"));
        boundary.RequireRoot(root);
        // The combined path still contains "..", which points at the root's parent, so the
        // boundary must resolve the path before it compares it.
        Assert.Throws<UnauthorizedAccessException>(() => boundary.RequirePath(Path.Combine(root, "..", "outside.txt")));
        // A sibling whose name starts with the root's full text must be refused, so a plain
        // string-prefix test on the path is not enough.
        Assert.Throws<UnauthorizedAccessException>(() => boundary.RequirePath(root + "-sibling/x"));
        // CreateTempSubdirectory makes the root inside the temp path, so this asks the boundary to
        // accept the root's own parent.
        Assert.Throws<UnauthorizedAccessException>(() => boundary.RequireRoot(Path.GetTempPath()));
        boundary.RequireComponents(["dayz-game", "mods-elveria"]);
        Assert.Throws<UnauthorizedAccessException>(() => boundary.RequireComponents(["mods-zos"]));
    }

    [Fact]
    public async Task OperationGateCancelsRunningWorkAndRefusesASecond()
    {
        var gate = new OperationGate();
        var busy = new List<bool>();
        var started = new TaskCompletionSource();
        // The first run signals once it has started and then waits until its token is cancelled;
        // busy.Add records each busy change the gate reports.
        var run = gate.RunAsync(CancellationToken.None, async ct => { started.SetResult(); await Task.Delay(Timeout.Infinite, ct); }, busy.Add);
        await started.Task;
        Assert.True(gate.IsActive);
        // A second run is made while the first is active. Its delegate would throw, yet the
        // awaited call ends without error, and busy is later shown to hold only the first run's
        // true and false.
        await gate.RunAsync(CancellationToken.None, _ => throw new InvalidOperationException("second run"), busy.Add);
        gate.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.False(gate.IsActive);
        Assert.Equal([true, false], busy);
        // With an uncancelled token and true, the reported source is "lifetime".
        Assert.Equal("lifetime", OperationGate.CancellationSource(CancellationToken.None, true));
    }

    [Fact]
    public void StartKeepsAGoodCommandLineAndRejectsABadOne()
    {
        // A good command line returns null and also sets the static Command and OriginalArguments
        // that the next lines read.
        Assert.Null(App.ParseArguments(["-estimate", "-root", "/games/x"]));
        Assert.Equal("/games/x", App.Command.EstimateRoot);
        Assert.Equal(["-estimate", "-root", "/games/x"], App.OriginalArguments);
        // An unknown switch returns a non-null result, and BadArguments is expected to equal 2
        // afterwards.
        Assert.NotNull(App.ParseArguments(["-verify", "-bogus"]));
        Assert.Equal(2, App.BadArguments);
    }
}
