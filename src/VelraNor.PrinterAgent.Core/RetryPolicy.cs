/*
 * Computes retry waits after failures: a capped exponential backoff that a longer retry-after hint
 * can stretch up to one hour, and a shorter schedule for when no answer came.
 */
using System;

namespace VelraNor.PrinterAgent.Core;

public static class RetryPolicy
{
    public static readonly TimeSpan Longest = TimeSpan.FromHours(1);
    public static readonly TimeSpan NoAnswerLongest = TimeSpan.FromSeconds(5);

    public static TimeSpan Delay(int failures, TimeSpan? retryAfter = null, double jitter = 0)
    {
        if (failures < 1 || jitter is < 0 or >= 1) throw new ArgumentOutOfRangeException(nameof(failures));
        // One failure gives 4s and three give 16s; five or more give 60s, because 64 is capped.
        // Jitter is added afterwards.
        var backoff = TimeSpan.FromSeconds(Math.Min(60, 2 * Math.Pow(2, Math.Min(failures, 5))) + jitter);
        return retryAfter is { } wait && wait > backoff ? wait < Longest ? wait : Longest : backoff;
    }

    public static TimeSpan NoAnswerDelay(int failures, double jitter = 0)
    {
        if (failures < 1 || jitter is < 0 or >= 1) throw new ArgumentOutOfRangeException(nameof(failures));
        return TimeSpan.FromSeconds(Math.Min(NoAnswerLongest.TotalSeconds, Math.Pow(2, Math.Min(failures, 3))) + jitter);
    }
}
