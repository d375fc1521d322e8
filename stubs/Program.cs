/*
 * Stand-in distribution server: serves the routes of a PublishedFolder built from a folder, on
 * 127.0.0.1 at the port given as the second argument (default 8787), and given an executable and
 * its version, that as the current updater release too. -version and -generation set the
 * publication's (default 1.0.0 and 1); -previous names the previous publication's folder and
 * version, whose files this one no longer ships go into its removal list.
 * Usage: Stubs <folder> [port] [Updater.exe version] [-version V] [-generation N]
 *        [-previous <folder> <version>].
 */
using Stubs;

const string usage = "Usage: Stubs <folder> [port] [Updater.exe version] [-version V] [-generation N] [-previous <folder> <version>]";
var positional = new List<string>();
string version = "1.0.0";
long generation = 1;
PublishedFolder? previous = null;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "-version" && i + 1 < args.Length) version = args[++i];
    else if (args[i] == "-generation" && i + 1 < args.Length) generation = long.Parse(args[++i]);
    else if (args[i] == "-previous" && i + 2 < args.Length) previous = new PublishedFolder(args[++i], "http://127.0.0.1/", args[++i]);
    else if (args[i].StartsWith('-')) throw new ArgumentException(usage);
    else positional.Add(args[i]);
}
var folder = positional.Count > 0 ? positional[0] : throw new ArgumentException(usage);
var port = positional.Count > 1 ? int.Parse(positional[1]) : 8787;
var published = new PublishedFolder(folder, $"http://127.0.0.1:{port}/", version, generation, previous: previous);
if (positional.Count > 3) published.PublishUpdater(File.ReadAllBytes(positional[2]), positional[3], 1);
using var server = Server.Start(published, port);
Console.WriteLine($"Serving {folder} as {version} (generation {generation}) on http://127.0.0.1:{port}/");
await Task.Delay(Timeout.Infinite);
