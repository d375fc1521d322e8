/*
 * Tests of the self-update transaction (DayZUpdater.Core) on a folder: prepare, swap and
 * complete, and the rollback of a swap whose restart fails, run by the helper of FenbeRix/helper
 * (compiled by link). The releases are signed by the stand-in's PublishUpdater.
 */
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using DayZUpdater.Core;
using FenbeRix;
using Stubs;
using Xunit;

namespace Tests;

public sealed class SelfUpdateTests
{
    readonly string _root = Directory.CreateTempSubdirectory("updater-self-").FullName;
    readonly PublishedFolder _published = new(CoreTests.Folder(), "http://127.0.0.1:1/");
    readonly byte[] _current = Executable("1.0.0.0"), _next = Executable("2.0.0.0");

    /// <summary>
    /// A minimal PE32+ AMD64 image with an entry point and a file version that FileVersionInfo
    /// reads on any system: what the transaction's checks ask of Updater.exe.
    /// </summary>
    internal static byte[] Executable(string version)
    {
        var metadata = new MetadataBuilder();
        metadata.AddModule(0, metadata.GetOrAddString("Updater.exe"), metadata.GetOrAddGuid(Guid.NewGuid()), default, default);
        var assembly = metadata.AddAssembly(metadata.GetOrAddString("Updater"), new Version(version), default, default, 0, AssemblyHashAlgorithm.None);
        var runtime = metadata.AddAssemblyReference(metadata.GetOrAddString("System.Runtime"), new Version(10, 0, 0, 0), default, default, 0, default);
        var type = metadata.AddTypeReference(runtime, metadata.GetOrAddString("System.Reflection"), metadata.GetOrAddString("AssemblyFileVersionAttribute"));
        var signature = new BlobBuilder();
        new BlobEncoder(signature).MethodSignature(isInstanceMethod: true).Parameters(1, result => result.Void(), parameters => parameters.AddParameter().Type().String());
        var constructor = metadata.AddMemberReference(type, metadata.GetOrAddString(".ctor"), metadata.GetOrAddBlob(signature));
        var value = new BlobBuilder();
        value.WriteUInt16(1);
        value.WriteSerializedString(version);
        value.WriteUInt16(0);
        metadata.AddCustomAttribute(assembly, constructor, metadata.GetOrAddBlob(value));
        metadata.AddTypeDefinition(0, default, metadata.GetOrAddString("<Module>"), default, MetadataTokens.FieldDefinitionHandle(1), MetadataTokens.MethodDefinitionHandle(1));
        var image = new BlobBuilder();
        new ManagedPEBuilder(new PEHeaderBuilder(Machine.Amd64, imageCharacteristics: Characteristics.ExecutableImage | Characteristics.LargeAddressAware),
            new MetadataRootBuilder(metadata), new BlobBuilder()).Serialize(image);
        var bytes = image.ToArray();
        // AddressOfEntryPoint lies 16 bytes into the optional header, after the signature and the COFF header.
        BitConverter.TryWriteBytes(bytes.AsSpan(BitConverter.ToInt32(bytes, 0x3C) + 24 + 16), 0x1000);
        return bytes;
    }

    (SelfUpdateTransaction Transaction, UpdateRequest Request, UpdaterRelease Release) Prepare()
    {
        var transaction = new SelfUpdateTransaction(_root, _published.PublicKey, "stable", UpdaterTrustPolicy.Ed25519Required);
        File.WriteAllBytes(transaction.App, _current);
        transaction.ImportInstalledProof(_published.PublishUpdater(_current, "1.0.0.0", 1));
        var signed = _published.PublishUpdater(_next, "2.0.0.0", 2);
        File.WriteAllBytes(transaction.StatePath("Updater_new.exe"), _next);
        return (transaction, transaction.Prepare(signed, ["-check"]), transaction.VerifyRelease(signed));
    }

    UpdateOutcome Outcome(SelfUpdateTransaction transaction) => Format.Read<UpdateOutcome>(File.ReadAllBytes(transaction.StatePath("result.json")))!;

    [Fact]
    public void PreparesSwapsAndCompletesOnAFolder()
    {
        var (transaction, request, release) = Prepare();
        transaction.Swap(request, release);
        Assert.Equal(_current, File.ReadAllBytes(transaction.StatePath("Updater_old.exe")));
        // The confirmation that ConfirmRunning writes from the restarted Updater.exe.
        LocalFiles.WriteAtomic(transaction.StatePath("started"), Format.Write(new StartupConfirmation(request.Token, Environment.ProcessId)));
        transaction.Complete(request, release);

        Assert.Equal(_next, File.ReadAllBytes(transaction.App));
        Assert.False(Outcome(transaction).RolledBack);
        Assert.Null(transaction.Read());
        Assert.False(File.Exists(transaction.StatePath("Updater_old.exe")));
        Assert.Throws<InvalidDataException>(() => transaction.Prepare(_published.PublishUpdater(_next, "2.0.0.0", 2), ["-check"]));
    }

    [Fact]
    public void HelperRollsBackASwapWhoseRestartFails()
    {
        var (transaction, request, _) = Prepare();
        var output = new StringWriter();
        // Updater.exe is a Windows image, so its restart fails here after the swap.
        Assert.Equal(1, UpdaterHelper.Apply(transaction, int.MaxValue, request.Token, output));
        Assert.Equal(request.Token, output.ToString().Trim());
        Assert.Equal(_current, File.ReadAllBytes(transaction.App));
        Assert.True(Outcome(transaction).RolledBack);
        Assert.Null(transaction.Read());
        Assert.Equal(2, UpdaterHelper.Apply(transaction, int.MaxValue, request.Token, output));
    }
}
