/*
 * Guards six named game loops against re-entry. Enter marks a loop as running and Exit clears it.
 * AbortActiveLoop ends a loop still marked running, counts the event and stores the count and time
 * under the Intern section of GameUtils.Config. Only the first abort not caused by running out of
 * memory sets the exit mode, and it blocks later ones through ExitAllowed.
 */
using System;
using UnityEngine;

public static partial class LoopGuard
{

    /// <summary>
    /// Indexed by (int)LoopId together with the three arrays below, so LoopId values must stay
    /// within 0 to 5.
    /// </summary>
    private static readonly string[] m_LoopNames = new string[6]
	{
		"LoopGame",
		"LoopGuiRender",
		"LoopGuiProcess",
		"LoopInit",
		"LoopTour",
		"LoopNetwork"
	};

    private static readonly bool[] m_InLoop = new bool[6];

    private static readonly int[] m_LoopCount = new int[6];

    private static readonly double[] m_LoopTime = new double[6];

    /// <summary>
    /// Takes the scaled time of each recorded abort.
    /// </summary>
    public static double LastTimestamp = -99999.0;

    public static bool ExitAllowed = true;

    private static LoopExitMode m_ExitMode;

    private static LoopId m_AbortedLoop;

    /// <summary>
    /// How many guarded loops are running now.
    /// </summary>
    public static int ActiveLoop
    {
        get
        {
            int count = 0;
            foreach (bool inLoop in m_InLoop)
            {
                if (inLoop)
                    count++;
            }
            return count;
        }
    }

    /// <summary>
    /// Entering a loop that is still marked aborts it first, so a missing Exit counts as an abort
    /// and may set the exit mode.
    /// </summary>
    public static void Enter(LoopId loop)
    {
        if (!AbortActiveLoop(loop))
        {
            Debug.LogError("CLoop.Enter() called while still in loop ! Forgot to call CLoop.Exit() ?");
        }

        m_InLoop[(int)loop] = true;
    }

    public static void Exit(LoopId loop)
    {
        DebugAssert.Assert(m_InLoop[(int)loop], string.Empty);
        m_InLoop[(int)loop] = false;
    }

    /// <summary>
    /// Returns true when the loop was not running and nothing happened, and false after it records
    /// an abort.
    /// </summary>
    public static bool AbortActiveLoop(LoopId loop, Exception exception = null)
    {
        int index = (int)loop;
        if (m_InLoop[index])
        {
            LastTimestamp = (m_LoopTime[index] = GameUtils.ScaledTime);
            m_LoopCount[index]++;
            if (GameUtils.Config != null)
            {
                GameUtils.Config.SetDouble("Intern", m_LoopNames[index], m_LoopCount[index]);
                GameUtils.Config.SetDouble("Intern", m_LoopNames[index] + "Time", m_LoopTime[index]);
            }

            m_InLoop[(int)loop] = false;
            // Out of memory sets its own mode directly, with no screenshot, and leaves ExitAllowed
            // unchanged.
            if (exception is OutOfMemoryException)
            {
                m_ExitMode = LoopExitMode.OutOfMemory;
            }
            else if (ExitAllowed)
            {
                ExitAllowed = false;
                m_AbortedLoop = loop;
                SetExitMode();
            }

            return false;
        }

        return true;
    }

    public static void SetExitMode(LoopExitMode mode = LoopExitMode.Abort)
    {
        m_ExitMode = mode;
        // Any mode other than the zero value captures a crash screenshot.
        if (mode != 0)
        {
            CGameSys.m_pCurrent.CaptureCrashScreenshot();
        }
    }

    public static void Log(string message, Exception exception, string separator)
    {
        // The separator is put before the first line break of the exception text, and a fixed
        // absolute source path prefix is shortened to Assets/Plugins/LibBase/.
        Debug.LogError(message + " : " + GameUtils.ReplaceFirst(exception.ToString(), "\n", separator + "\n").Replace("D:\\Unity - All Versions\\Projects\\Tennis Elbow 4\\Assets\\Plugins\\LibBase\\", "Assets/Plugins/LibBase/"));
    }
}
