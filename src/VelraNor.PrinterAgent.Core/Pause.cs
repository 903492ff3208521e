/*
 * Tracks how much of a wait remains since the latest Begin, read through an injectable clock; Left
 * returns zero before any Begin and once the time has run out.
 */
using System;

namespace VelraNor.PrinterAgent.Core;

public sealed class Pause(TimeProvider? time = null)
{
    private readonly TimeProvider clock = time ?? TimeProvider.System;
    private long? started;

    public void Begin() => started = clock.GetTimestamp();

    public TimeSpan Left(TimeSpan length)
    {
        if (started is not { } since) return TimeSpan.Zero;
        var left = length - clock.GetElapsedTime(since);
        return left > TimeSpan.Zero ? left : TimeSpan.Zero;
    }
}
