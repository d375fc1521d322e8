/*
 * Reads resources embedded under one name prefix and checks them before use. The publisher key
 * must be 32 bytes, and outside the isolated trial its SHA-256 must match the pinned hash. Every
 * bootstrap API endpoint must pass the transport rule. Licence texts are copied into the profile.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using DayZUpdater.Core;

namespace FenbeRix.Services;

internal static class BundledTrust
{
    private static readonly Assembly Assembly = typeof(BundledTrust).Assembly;
    private const string Prefix = "ElveRia.Distribution.";
    private const string ProductionKeySha256 =
        "94C4D196E0C61EBC329BBB348B6A8834C4A7B640135870D924265300DD9CEE27";
    internal static byte[] Key()
    {
        var key = Read("publisher.pub");
        // && binds tighter than ||, so a wrong length always fails, while the hash check applies
        // only outside the isolated trial.
        if (key.Length != 32 || !ClientProfile.IsolatedTrial &&
            Convert.ToHexString(SHA256.HashData(key)) != ProductionKeySha256)
            throw new InvalidDataException("Invalid bundled publisher key.");
        return key;
    }

    internal static ClientBootstrap Bootstrap()
    {
        var bootstrap = Format.Read<ClientBootstrap>(Read("bootstrap.json"));
        // A null or empty endpoint list fails, as does any entry that is not absolute or not
        // allowed; loopback HTTP passes only in the isolated trial.
        if (bootstrap.ApiEndpoints is not { Length: > 0 } ||
            bootstrap.ApiEndpoints.Any(url => !Uri.TryCreate(url, UriKind.Absolute, out var endpoint) ||
                !DistributionTransport.Allows(endpoint, ClientProfile.IsolatedTrial)))
            throw new InvalidDataException("Invalid bundled API endpoint.");

        return bootstrap;
    }

    internal static void ExportLicenses(ProfileStorage profile)
    {
        foreach (var resource in Assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(Prefix + "licenses.", StringComparison.Ordinal)))
        {
            var file = resource[(Prefix + "licenses.").Length..];
            var path = profile.PathFor("licenses/" + file);
            profile.RequirePath(path);
            var desired = Read("licenses." + file);
            // Files whose length and bytes already match are skipped, so a repeated export writes
            // only changed or missing licences.
            if (File.Exists(path) && new FileInfo(path).Length == desired.Length &&
                File.ReadAllBytes(path).AsSpan().SequenceEqual(desired)) continue;
            profile.Write(path, desired);
        }
    }

    private static byte[] Read(string name)
    {
        using var stream = Assembly.GetManifestResourceStream(Prefix + name)
            ?? throw new InvalidDataException("Missing bundled resource: " + name);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
