/*
 * Wraps a Stopwatch to time spans in milliseconds, either restarting from zero or resuming the
 * accumulated time.
 */
using System.Diagnostics;

public class ElapsedTimer
{
    Stopwatch stopwatch;

    public ElapsedTimer()
    {
        stopwatch = new Stopwatch();
    }

    public void Start(bool reset = true) 
    {
        if (reset)
            stopwatch.Reset();
        stopwatch.Start();
    }

    /// <summary>
    /// Works on GameUtils.Data's timer, not this instance's stopwatch; returns true only when that
    /// timer was not running and Start was called on it.
    /// </summary>
    public bool StartIfStopped()
    {
        bool running = GameUtils.Data.IsTimerRunning();
        if (!running)
        {
            GameUtils.Data.Start();
            return true;
        }
        return false;
    }

    public void Reset() 
    {
        stopwatch.Reset();
    }

    public void Stop()
    {
        stopwatch.Stop();
    }

    public double ElapsedMilliseconds()
    {
        return stopwatch.Elapsed.TotalMilliseconds;
    }

    public bool IsTimerRunning()
    {
        return stopwatch.IsRunning;
    }
}
