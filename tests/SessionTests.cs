/*
 * End-to-end tests of the app's update session (FenbeRix, compiled by link) against the stand-in
 * server from stubs/, inside an isolated trial root: check, estimate, install, verify and repair,
 * the space plan, quarantine, the completed run's chunk cache and the self-update release check.
 */
using DayZUpdater.Core;
using FenbeRix.Services;
using Stubs;
using Xunit;

namespace Tests;

public sealed class SessionTests : IDisposable
{
    /// <summary>
    /// The components every run is limited to. The first test expects the loaded project ids to
    /// equal these in sorted order.
    /// </summary>
    static readonly string[] Trial = ["dayz-game", "mods-elveria"];
    readonly string _trial = Directory.CreateTempSubdirectory("updater-trial-").FullName;
    readonly Server _server;
    readonly PublishedFolder _published;
    readonly string _url;
    readonly List<string> _log = [];
    /// <summary>
    /// One full chunk plus 100 bytes, so elveria/data/b.bin spans two chunks: a full one and a
    /// 100-byte tail.
    /// </summary>
    readonly byte[] _big = new byte[PublishedFolder.ChunkSize + 100];
    readonly string _folder;

    public SessionTests()
    {
        Random.Shared.NextBytes(_big);
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _url = $"http://127.0.0.1:{port}/";
        _folder = CoreTests.Folder(("dayz/a.txt", "game"u8.ToArray()), ("dayz/version.xml", "<launcher><version>1.27.0.159</version></launcher>"u8.ToArray()),
            ("elveria/data/b.bin", _big));
        _published = new PublishedFolder(_folder, _url);
        _server = Server.Start(_published, port);
        // Replaces the static current boundary with one rooted at this test's trial folder.
        TrialInstallBoundary.Current = new TrialInstallBoundary(_trial);
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// The catalog and the chunk cache live under the trial's profile folder. When space is given,
    /// it stands in for the free-space figure of each drive.
    /// </summary>
    UpdateSession Session(Func<DriveInfo, long>? space = null) => new(UpdateSession.CreateHttpClient(), _published.PublicKey,
        Path.Combine(_trial, "profile", "catalog.json"), Path.Combine(_trial, "profile", "chunks"), _log.Add, availableSpace: space);

    /// <summary>
    /// full selects the full check over the quick one, and repair lets the run change files. Both
    /// progress sinks are discarded.
    /// </summary>
    static Task Run(UpdateSession session, string root, bool full, bool repair, bool fastDelta = false) =>
        session.RunAsync(null, root, Trial, full, repair, new Progress<string>(), new Progress<string>(), CancellationToken.None, fastDelta: fastDelta);

    [Fact]
    public async Task ChecksInstallsVerifiesAndRepairsAFolder()
    {
        var session = Session();
        await session.LoadAsync([_url], CancellationToken.None);
        Assert.Equal(Trial, session.Projects.Select(project => project.Id).Order());
        var root = Path.Combine(_trial, "game");
        Directory.CreateDirectory(root);

        await Run(session, root, true, false);
        // A check without repair on an empty root reports all three published files as missing.
        Assert.Equal(3, session.ReadMatchingFileCheck(root, session.Projects)!.Totals.Missing);
        await Run(session, root, true, true);
        Assert.Equal("game", File.ReadAllText(Path.Combine(root, "dayz/a.txt")));
        await Run(session, root, true, false);
        Assert.Empty(session.ReadMatchingFileCheck(root, session.Projects)!.Differences);

        File.WriteAllText(Path.Combine(root, "elveria/data/b.bin"), "changed");
        // The snapshot taken here checks that the check and estimate runs below leave the tree
        // unchanged.
        var before = Snapshot(root);
        await Run(session, root, true, false);
        Assert.Single(session.ReadMatchingFileCheck(root, session.Projects)!.Differences);
        // The estimate run writes transfer-estimate.json. "changed" shares no chunk with the
        // original binary, so both chunks must be fetched: ChunkSize + 100 bytes.
        await session.RunAsync(null, root, Trial, true, false, new Progress<string>(), new Progress<string>(), CancellationToken.None, estimate: true);
        var estimate = Format.Read<UpdateSession.TransferEstimate>(File.ReadAllBytes(Path.Combine(_trial, "profile", "transfer-estimate.json")));
        Assert.Equal(PublishedFolder.ChunkSize + 100, estimate!.TransferBytes);
        Assert.Equal(before, Snapshot(root));
        // MainWindow.xaml.cs turns a repair's FilesChanged into the exit code: 0 when true, 3 when false.
        await Run(session, root, true, true);
        Assert.True(session.LastMetrics!.FilesChanged);
        await Run(session, root, true, true);
        // A second repair right after the first finds nothing to change.
        Assert.False(session.LastMetrics!.FilesChanged);
        await Run(session, root, true, false);
        Assert.Empty(session.ReadMatchingFileCheck(root, session.Projects)!.Differences);
    }

    /// <summary>
    /// Lists every entry under root in sorted order, adding a content hash to each file, so any
    /// added, removed or rewritten entry changes the string.
    /// </summary>
    static string Snapshot(string root) => string.Join("\n", Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Order()
        .Select(path => path + (File.Exists(path) ? " " + Format.Hash(File.ReadAllBytes(path)) : "")));

    [Fact]
    public async Task SelfUpdateCheckAcceptsANewerSignedReleaseAndRefusesATamperedOne()
    {
        var signed = _published.PublishUpdater(SelfUpdateTests.Executable("2.0.0.0"), "2.0.0.0", 2);
        // Each client gets its own state folder, so the installed Updater.exe and version of one
        // client do not affect another.
        SelfUpdateClient Client(string name) => new(UpdateSession.CreateHttpClient(),
            Directory.CreateDirectory(Path.Combine(_trial, name)).FullName, _published.PublicKey, _log.Add);
        var offer = await Client("accepted").CheckAsync([_url], CancellationToken.None);
        Assert.True(offer!.Release.IsNewer("1.0.0.0"));
        var current = Client("current");
        File.WriteAllBytes(current.Transaction.App, SelfUpdateTests.Executable("2.0.0.0"));
        Assert.False((await current.CheckAsync([_url], CancellationToken.None))!.Release.IsNewer(current.CurrentVersion));
        _published.PublishUpdater(SelfUpdateTests.Executable("3.0.0.0"), "3.0.0.0", 3);
        Assert.Equal("3.0.0.0", (await current.CheckAsync([_url], CancellationToken.None))!.Release.Version);

        var envelope = Format.Read<SignedIndex>(signed)!;
        // Mandatory is flipped inside the payload while the original signature stays, so the
        // signature no longer matches the payload bytes.
        var release = Format.Read<UpdaterRelease>(envelope.Payload)! with { Mandatory = true };
        _published.Routes["updater/updater.json"] = Format.Write(envelope with { Payload = Format.Write(release) });
        var refused = Client("tampered");
        // A failed signature check yields no offer and a warning instead of an exception.
        Assert.Null(await refused.CheckAsync([_url], CancellationToken.None));
        Assert.NotNull(refused.CheckWarning);
    }

    [Fact]
    public async Task QuickCheckComparesSizesAndFastDeltaRepairHashesWithoutAJournal()
    {
        var session = Session();
        await session.LoadAsync([_url], CancellationToken.None);
        var root = Directory.CreateDirectory(Path.Combine(_trial, "game")).FullName;
        await Run(session, root, true, true);
        var file = Path.Combine(root, "dayz/a.txt");
        // "fame" has the same length as "game", so a comparison of sizes cannot see the edit.
        File.WriteAllText(file, "fame");

        await Run(session, root, false, false);
        var quick = Format.Read<UpdateSession.FileCheckReport>(File.ReadAllBytes(Path.Combine(_trial, "profile", "file-check.json")));
        // The quick run writes file-check.json with Full false and finds no differing file.
        Assert.Equal((false, 0), (quick.Full, quick.Totals.Different));
        await Run(session, root, true, true, fastDelta: true);
        Assert.Equal("game", File.ReadAllText(file));
    }

    [Fact]
    public async Task UpdateModeEndsLaunchReadyAfterTheStandInRestarts()
    {
        var session = Session();
        await session.LoadAsync([_url], CancellationToken.None);
        // Rebuilding the publication of the same folder and copying its routes in before the
        // second load stands in for the server's restart.
        foreach (var (key, value) in new PublishedFolder(_folder, _url).Routes) _published.Routes[key] = value;
        await session.LoadAsync([_url], CancellationToken.None);
        var root = Directory.CreateDirectory(Path.Combine(_trial, "game")).FullName;
        // The parsed -update command chooses the projects and whether the legacy incremental check
        // is used.
        var command = UpdaterCommand.Parse(["-update", "-root", root]);
        await session.RunAsync(null, root, session.SelectProjects(command, root, Trial), true, true, new Progress<string>(),
            new Progress<string>(), CancellationToken.None, incremental: command.UsesLegacyIncrementalCheck);
        Assert.True(session.CheckLaunchReady(root, session.LastCompletedMetadata!));
    }

    [Fact]
    public async Task DownloadProgressReachesItsPlanWithCachedChunks()
    {
        var session = Session();
        await session.LoadAsync([_url], CancellationToken.None);
        var manifest = session.Connection.Metadata.Manifests["mods-elveria"];
        using var cache = new DeduplicationCache(Path.Combine(_trial, "cache"), _ => { }, null, null);
        // elveria holds only b.bin. Its first chunk is stored in the cache beforehand, so only the
        // 100-byte tail must come from the server.
        await cache.StoreChunkAsync(manifest.Files[0].Chunks[0].Hash, _big[..PublishedFolder.ChunkSize], CancellationToken.None);
        var activity = new FileActivity();
        await using var downloader = new ChunkDownloader(UpdateSession.CreateHttpClient(), cache, 2, 1) { Activity = activity };
        Assert.True((await downloader.DownloadManifestAsync(manifest, _url, CancellationToken.None)).Success);
        var done = activity.Snapshot();
        // The stage's total and done bytes both reach the whole file's length, so the cached chunk
        // counts toward progress too.
        Assert.Equal((_big.Length, _big.Length), (done.StageTotal, done.StageBytes));
    }

    [Fact]
    public async Task RepairRefusesAPlanThatDoesNotFit()
    {
        // Reporting zero free bytes on every drive must stop the repair before any file is
        // written.
        var session = Session(_ => 0);
        await session.LoadAsync([_url], CancellationToken.None);
        var root = Directory.CreateDirectory(Path.Combine(_trial, "game")).FullName;
        await Assert.ThrowsAsync<InsufficientSpaceException>(() => Run(session, root, true, true));
        Assert.False(File.Exists(Path.Combine(root, "dayz/a.txt")));
    }

    [Fact]
    public async Task UpgradeQuarantinesRemovedFilesAndCleansTheChunkCache()
    {
        // Ten one-byte files under elveria, plus dayz/a.txt.
        var files = Enumerable.Range(0, 10).Select(i => ($"elveria/f{i}.txt", new[] { (byte)i })).Append(("dayz/a.txt", "game"u8.ToArray())).ToArray();
        var folder = CoreTests.Folder(files);
        var session = Session();
        var root = Directory.CreateDirectory(Path.Combine(_trial, "game")).FullName;
        foreach (var (key, value) in new PublishedFolder(folder, _url).Routes) _published.Routes[key] = value;
        await session.LoadAsync([_url], CancellationToken.None);
        await Run(session, root, true, true);

        File.Delete(Path.Combine(folder, "elveria/f9.txt"));
        // Release 1.0.1 at revision 2 names a rebuild of the original file set as its previous
        // release. f9.txt is the only file missing from it.
        foreach (var (key, value) in new PublishedFolder(folder, _url, "1.0.1", 2, previous: new PublishedFolder(CoreTests.Folder(files), _url)).Routes)
            _published.Routes[key] = value;
        await session.LoadAsync([_url], CancellationToken.None);
        await Run(session, root, true, true);
        Assert.False(File.Exists(Path.Combine(root, "elveria/f9.txt")));
        Assert.False(Directory.Exists(Path.Combine(_trial, "profile", "chunks", "managed")));
        // The upgrade already removed the managed chunk folder, so no completed cache is left to
        // clean.
        Assert.False(session.CleanCompletedCache(root, true));

        // false only counts the quarantine: one entry of one byte, which is f9.txt.
        var counted = session.QuarantineStorage(root, false, CancellationToken.None);
        Assert.Equal((1, 1L), counted);
        // A deletion whose expected counts differ from the current ones is refused, so deleting
        // needs the figures of a prior count.
        Assert.Throws<InvalidOperationException>(() => session.QuarantineStorage(root, true, CancellationToken.None, (2, 1)));
        session.QuarantineStorage(root, true, CancellationToken.None, counted);
        Assert.Equal((0, 0L), session.QuarantineStorage(root, false, CancellationToken.None));
    }
}
