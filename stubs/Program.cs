/*
 * Stand-in distribution server: serves the routes of a PublishedFolder built from a folder, on
 * 127.0.0.1 at the port given as the second argument (default 8787). Usage: Stubs <folder> [port].
 */
using System.Net;
using Stubs;

var folder = args.Length > 0 ? args[0] : throw new ArgumentException("Usage: Stubs <folder> [port]");
var port = args.Length > 1 ? int.Parse(args[1]) : 8787;
using var server = Server.Start(new PublishedFolder(folder, $"http://127.0.0.1:{port}/"), port);
Console.WriteLine($"Serving {folder} on http://127.0.0.1:{port}/");
await Task.Delay(Timeout.Infinite);
