using UnityEngine;

/// <summary>
/// Stand-in for the analytics service: usage reports are an outside service that is not rebuilt. It keeps
/// whether the player allows them ([Game] Analytics) and writes to the log what would be reported.
/// </summary>
public static class Analytics
{
	public static bool Enabled;

	public static void cmh(bool enabled)
	{
		Enabled = enabled;
		Debug.Log("Analytics " + (enabled ? "on" : "off"));
	}

	public static void OnApplicationFocus()
	{
		if (Enabled)
			Debug.Log("Analytics: session resumed");
	}
}
