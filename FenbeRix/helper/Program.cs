/*
 * The self-update helper's start: "UpdaterHelper --apply <parent pid> <token>", run in the folder
 * that holds Updater.exe. It builds the transaction with the embedded publisher key and this
 * build's channel and trust policy, and hands it to UpdaterHelper.Apply.
 */
using System.Reflection;
using DayZUpdater.Core;
using FenbeRix;

if (args is not ["--apply", var parent, var token] || !int.TryParse(parent, out var parentId)) return 2;
var assembly = Assembly.GetExecutingAssembly();
using var resource = assembly.GetManifestResourceStream("ElveRia.Distribution.publisher.pub")!;
var key = new byte[32];
resource.ReadExactly(key);
var channel = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().SingleOrDefault(attribute => attribute.Key == "UpdaterChannel")?.Value ?? "stable";
return UpdaterHelper.Apply(new SelfUpdateTransaction(Environment.CurrentDirectory, key, channel, UpdaterTrust.FromBuild(assembly)), parentId, token, Console.Out);
