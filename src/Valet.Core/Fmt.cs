/*
 * Converts between Unix milliseconds and DateTime, and writes sizes, counts, timestamps and spans
 * as short text using the invariant culture, apart from Count's number grouping.
 */
using System;
using System.Globalization;

namespace Valet.Core;

/// <summary>Sizes, dates and spans the way Windows shows them — binary, relative, plain.</summary>
public static class Fmt
{
    /// <summary>UTC milliseconds, as the database keeps dates. The wall clock: a date
    /// that IS the present, not an age of something.</summary>
    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Relabels the value as UTC without shifting it, so a Local or Unspecified kind is not read as
    /// local time.
    /// </summary>
    public static long    Ms(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
    public static DateTime Utc(long ms)    => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
    public static DateTime Local(long ms)  => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

    public static string Size(double bytes)
    {
        if (double.IsNaN(bytes) || bytes < 0) return "";
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        // Divides by 1024 until the value is under 1024 or the unit is TB.
        while (bytes >= 1024 && i < u.Length - 1) { bytes /= 1024; i++; }
        // Bytes show no decimals; 1536 becomes 1.5 KB shown as "1.50 KB", 15360 gives "15.0 KB",
        // 153600 gives "150 KB".
        string n = bytes.ToString(i == 0 || bytes >= 100 ? "0" : bytes >= 10 ? "0.0" : "0.00", CultureInfo.InvariantCulture);
        return $"{n} {u[i]}";
    }

    /// <summary>
    /// Only exactly 1 takes the singular word; 0 gives "0 days". Other numbers are grouped by the
    /// current culture.
    /// </summary>
    public static string Count(long n, string one, string many) => n == 1 ? "1 " + one : $"{n:N0} {many}";

    /// <summary>"09:14" for today, "Yesterday 21:40", else "12 Mar 2026, 15:14".</summary>
    public static string When(long ms)
    {
        DateTime local = Local(ms), today = DateTime.Now.Date;
        if (local.Date == today)              return local.ToString("HH:mm",                   CultureInfo.InvariantCulture);
        if (local.Date == today.AddDays(-1))  return "Yesterday " + local.ToString("HH:mm",     CultureInfo.InvariantCulture);
        return local.ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture);
    }

    public static string Span(TimeSpan t)
    {
        double s = Math.Max(0, t.TotalSeconds);
        // A unit is used once there are two of it or an exact whole one: 3600 s gives "1 hour",
        // 5400 s gives "90 minutes", 7200 s gives "2 hours". Negative spans read as "0 seconds".
        if (s >= 2 * 86400 || (s % 86400 == 0 && s >= 86400)) return Count((long)Math.Round(s / 86400), "day", "days");
        if (s >= 2 * 3600 || (s % 3600 == 0 && s >= 3600))    return Count((long)Math.Round(s / 3600), "hour", "hours");
        if (s >= 2 * 60 || (s % 60 == 0 && s >= 60))          return Count((long)Math.Round(s / 60), "minute", "minutes");
        return Count((long)Math.Round(s), "second", "seconds");
    }
}
