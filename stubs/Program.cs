/*
 * Stand-in distribution server: serves the routes of a PublishedFolder built from a folder, on
 * 127.0.0.1 at the port given as the second argument (default 8787), and given an executable and
 * its version, that as the current updater release too.
 * Usage: Stubs <folder> [port] [Updater.exe version].
 */
using System.Net;
using Stubs;

var folder = args.Length > 0 ? args[0] : throw new ArgumentException("Usage: Stubs <folder> [port] [Updater.exe version]");
var port = args.Length > 1 ? int.Parse(args[1]) : 8787;
var published = new PublishedFolder(folder, $"http://127.0.0.1:{port}/");
if (args.Length > 3) published.PublishUpdater(File.ReadAllBytes(args[2]), args[3], 1);
using var server = Server.Start(published, port);
Console.WriteLine($"Serving {folder} on http://127.0.0.1:{port}/");
await Task.Delay(Timeout.Infinite);
