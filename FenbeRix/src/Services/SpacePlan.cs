/*
 * Estimates the free space an install needs on a volume and throws InsufficientSpaceException when
 * it does not fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DayZUpdater.Core;

namespace FenbeRix.Services;

internal sealed record SpacePlan(string Volume, long Available, long Required, long Download, long Cache)
{
    internal bool Fits => Available >= Required;

    internal void Require()
    {
        if (!Fits) throw new InsufficientSpaceException($"Недостаточно места на {Volume}. Нужно {DisplayFormat.Size(Required)}, доступно {DisplayFormat.Size(Available)}.");
    }

    internal static SpacePlan Calculate(
        string volume,
        long available,
        IEnumerable<(FileEntry File, long PrefixBytes)> files,
        IReadOnlySet<string> cached,
        long reserve,
        bool cacheOnVolume = true)
    {
        var present = files.ToArray();
        // Chunks are deduplicated by hash across all files, and chunks already cached are
        // excluded.
        var downloadable = present.SelectMany(item => item.File.Chunks).DistinctBy(chunk => chunk.Hash)
            .Where(chunk => !cached.Contains(chunk.Hash)).ToArray();
        var cache = downloadable.Sum(chunk => (long)chunk.Size);
        var download = downloadable.Sum(chunk => chunk.CompressedSize);
        // The four largest uncompressed chunk sizes among the chunks still to download.
        var markedPeak = downloadable.OrderByDescending(chunk => chunk.Size)
            .Take(4).Sum(chunk => (long)chunk.Size);
        // Bytes still to stage per file, beyond the prefix already present, clamped at zero. For
        // example, size 100 with prefix 30 gives 70, and prefix 120 gives 0.
        var stage = present.Sum(item => Math.Max(0, checked(item.File.Size - item.PrefixBytes)));
        // Size of the largest file, or 0 when there are no files.
        var simultaneous = present.Select(item => item.File.Size).DefaultIfEmpty().Max();
        // For example, cache 500, peak 200, stage 70, largest 100 and reserve 50 give 920, or 220
        // when the cache is elsewhere. Overflow throws.
        var required = checked((cacheOnVolume ? cache + markedPeak : 0L) + stage + simultaneous + reserve);
        return new SpacePlan(volume, available, required, download, cache);
    }
}
