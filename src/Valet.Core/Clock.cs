using System;

namespace Valet.Core;

/// <summary>
/// Valet's own reading of the time.
/// </summary>
/// <remarks>
/// Ages — how long ago something happened — are measured here, at a scale a test can
/// speed up, so that "that was an hour ago" can be checked without waiting an hour.
/// A date that <em>is</em> the present stays on the wall clock.
/// </remarks>
public static class Clock
{
    /// <summary>
    /// How many seconds valet's age arithmetic perceives per real second. 1 (the default)
    /// is real time; 3600 makes an hour age per second.
    /// </summary>
    public static double Scale { get; set; } = 1;

    /// <summary>How long ago a UTC instant was, as Valet sees it.</summary>
    public static TimeSpan Age(DateTime utc) => TimeSpan.FromSeconds(
        Math.Clamp((DateTime.UtcNow - utc).TotalSeconds * Scale, -3e9, 3e9));

    /// <summary>
    /// A span of Valet's time, as the real wall-clock time it takes to elapse at the
    /// current scale. At Scale = 1 this is the identity.
    /// </summary>
    public static TimeSpan Real(TimeSpan span) => TimeSpan.FromSeconds(span.TotalSeconds / Scale);
}
