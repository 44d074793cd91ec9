/*
 * Counts frames over unscaled time and, once Interval seconds pass, stores frames divided by
 * elapsed time as Fps and starts a new window; Update must run every frame.
 */
using UnityEngine;

public struct FpsCounter
{
    public float	Interval;	// how often fps is updated

    public float	Fps;

    // FPS accumulates an average until X time
    public float	Elapsed;
    public int		FrameCount;

    bool			m_bFpsReady;

    
    /// <summary>
    /// A default-constructed struct has Interval 0, so each of its Updates closes a window.
    /// </summary>
    public FpsCounter(float fUpdateFrequency = 1.5f)
    {
        this.Interval = fUpdateFrequency;
        Fps = this.Elapsed = 0f;
        FrameCount = 0;
        m_bFpsReady = false;
    }


    public float GetFps()
    {
        return Fps;
    }


    /// <summary>
    /// True only for the frame whose Update closed a window.
    /// </summary>
    public bool WasUpdated()
    {
        return m_bFpsReady;
    }


    public bool Update()
    {
        return Update(Time.unscaledDeltaTime);
    }


    public bool Update(float fElapsedRealTime)
    {
        Elapsed += fElapsedRealTime;
        FrameCount++;

        if (Elapsed >= Interval)
        {
            // E.g. 90 frames over 1.5 s gives 60.
            Fps = (float) FrameCount / Elapsed;

            // reset for next cycle
            Elapsed = 0f;
            FrameCount = 0;

            m_bFpsReady = true;

            return true;
        }
        else
            m_bFpsReady = false;

        return false;
    }
}
