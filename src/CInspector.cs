using System;
using UnityEngine;

/// <summary>
/// Mark function in a script for a visible field button (not the per-frame Inspector refresh)
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class ButtonAttribute : PropertyAttribute {}


public class DebugAssert
{
	/// <summary>
	/// Assert handler: logs a warning with the caller's file, method and line on failure
	/// </summary>
	/// <param name="cond">Condition</param>
	/// <param name="scError">Text to display on failure</param>
	public static void Assert(bool cond, string scError = "")
	{
		if (!cond)
		{
			// Frame 1 is the caller of Assert; file and line need debug symbols, otherwise the
			// file is null.
			System.Diagnostics.StackTrace ste = new System.Diagnostics.StackTrace(true);
			System.Diagnostics.StackFrame sf = ste.GetFrame(1);
			string scFrameFile = sf.GetFileName();
			if (scFrameFile != null)
			{
				// Path is trimmed to start after the Assets folder.
				int iProjDir = scFrameFile.IndexOf("Assets");
				if (iProjDir >= 0)
					scFrameFile = scFrameFile.Substring(iProjDir + "Assets".Length);
			}
			string sc = scFrameFile + " -> " + sf.GetMethod() + " @ Line # " + sf.GetFileLineNumber();
			Debug.LogWarning("Failed Assert: " + scError + "\n" + sc);

			m_iAssertFailures++;
		}
	}

	static int m_iAssertFailures = 0;
}
