/*
 * Turns byte counts, byte rates and second counts into display text, with a flag that defaults to
 * Russian and picks the unit words and the number culture. Sizes step down by 1024 through a unit
 * table, rates divide by one million, and durations leave out hours and minutes that are zero.
 */
using System.Globalization;

namespace FenbeRix.Services;

/// <summary>Единый формат объёмов, скорости и длительности во всём клиенте (GUI и консоль).</summary>
internal static class DisplayFormat
{
    /// <summary>
    /// The cached cultures set the decimal separator, so ru-RU prints a comma and en-US a point.
    /// </summary>
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");
    /// <summary>
    /// Both unit tables must keep the same length and order, because Size indexes whichever one is
    /// chosen with the same counter.
    /// </summary>
    private static readonly string[] RussianUnits = ["Б", "КБ", "МБ", "ГБ", "ТБ"];
    private static readonly string[] EnglishUnits = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>
    /// 1024-based (Windows' own convention for every dialog and gauge); letter
    /// suffix rolls at 1024 too.
    /// </summary>
    internal static string Size(long bytes, bool english = false)
    {
        decimal value = bytes;
        string[] units = english ? EnglishUnits : RussianUnits;
        var index = 0;
        // The loop stops at the last unit, so petabyte counts stay in TB with a larger number, and
        // Abs lets negative values scale too. Example: 1536 divides once to 1.5 and prints "1,5
        // КБ" in Russian.
        while (Math.Abs(value) >= 1024m && index < units.Length - 1) { value /= 1024m; index++; }
        return value.ToString("0.##", english ? English : Russian) + " " + units[index];
    }

    /// <summary>
    /// Any-size form for time-remaining: "1 ч 23 мин 5 сек" — hours only appear when
    /// hours exist (not a fixed HH:MM:SS that wastes width on placeholders).
    /// </summary>
    internal static string Duration(double? seconds, bool english = false)
    {
        if (seconds is not { } value || !double.IsFinite(value) || value < 0 || value >= long.MaxValue)
            return english ? "Calculating time…" : "Расчёт времени…";
        // Ceiling rounds partial seconds up, so 0.2 shows as "1 сек", and the bound checked above
        // keeps the cast within long range. Example: 3725.4 becomes 3726, which gives 1 h 2 min 6
        // sec.
        long total = (long)Math.Ceiling(value);
        long h = total / 3600, m = total % 3600 / 60, s = total % 60;
        var parts = new List<string>(3);
        if (h > 0) parts.Add($"{h} {(english ? "h" : "ч")}");
        if (m > 0) parts.Add($"{m} {(english ? "min" : "мин")}");
        // Seconds show unless the duration is straight hours/minutes — "1 ч 0 мин"
        // is pure noise, "23 мин 5 сек" is real information.
        if (s > 0 || parts.Count == 0) parts.Add($"{s} {(english ? "sec" : "сек")}");
        return string.Join(" ", parts);
    }

    /// <summary>Network rate shown both in Mbit/s (×8) and in MB/s.</summary>
    internal static string Speed(double bytesPerSecond, bool english = false)
    {
        CultureInfo culture = english ? English : Russian;
        // These are decimal megabytes, unlike the 1024 steps in Size: 1,250,000 B/s prints 1.25
        // MB/s and 10.00 Mbit/s.
        string megabytes = (bytesPerSecond / 1_000_000).ToString("F2", culture);
        string megabits = (bytesPerSecond * 8 / 1_000_000).ToString("F2", culture);
        return english ? megabits + " Mbps · " + megabytes + " MB/s" : megabits + " Мбит/с · " + megabytes + " МБ/с";
    }

    /// <summary>Disk rate in MB/s only.</summary>
    internal static string DiskSpeed(double bytesPerSecond, bool english = false)
    {
        double megabytes = bytesPerSecond / 1_000_000;
        return megabytes.ToString("F2", english ? English : Russian) + (english ? " MB/s" : " МБ/с");
    }
}
