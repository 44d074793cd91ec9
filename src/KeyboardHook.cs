using System;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// A system keyboard hook for the game's lifetime: it keeps the Windows keys from switching away from the game
/// while it has the focus. Only Windows has such a hook; elsewhere the game runs without one.
/// </summary>
public class KeyboardHook : IDisposable
{
	delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

	const int WH_KEYBOARD_LL = 13;
	const int VK_LWIN = 0x5B;
	const int VK_RWIN = 0x5C;

	[DllImport("user32.dll")]
	static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

	[DllImport("user32.dll")]
	static extern bool UnhookWindowsHookEx(IntPtr hhk);

	[DllImport("user32.dll")]
	static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

	[DllImport("kernel32.dll")]
	static extern IntPtr GetModuleHandle(string lpModuleName);

	readonly KeyboardHookMode m_Mode;
	readonly HookProc m_Proc;
	IntPtr m_Hook;

	public KeyboardHook(KeyboardHookMode mode)
	{
		m_Mode = mode;
		if (!OperatingSystem.IsWindows())
		{
			Debug.Log("KeyboardHook: no system keyboard hook on this platform\n");
			return;
		}
		m_Proc = OnKey;
		m_Hook = SetWindowsHookEx(WH_KEYBOARD_LL, m_Proc, GetModuleHandle(null), 0);
	}

	IntPtr OnKey(int nCode, IntPtr wParam, IntPtr lParam)
	{
		int key = Marshal.ReadInt32(lParam);
		if (nCode >= 0 && m_Mode == KeyboardHookMode.hjp && (key == VK_LWIN || key == VK_RWIN))
			return (IntPtr)1;
		return CallNextHookEx(m_Hook, nCode, wParam, lParam);
	}

	public void Dispose()
	{
		if (m_Hook != IntPtr.Zero)
		{
			UnhookWindowsHookEx(m_Hook);
			m_Hook = IntPtr.Zero;
		}
	}
}
