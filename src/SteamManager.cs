using System;
using System.Text;
using UnityEngine;
using Steamworks;
using AOT;

/// <summary>
/// Owns the Steamworks API lifetime: Init in Awake, callbacks each Update, Shutdown in OnDestroy.
/// </summary>
[DisallowMultipleComponent]
public class SteamManager : MonoBehaviour {
	// ############################
	// Members
	// ############################
	protected static SteamManager instance;
	protected static bool initializedOnce = false;

	private static bool s_bInitialized = false;
	public static bool m_ThisFileNeedToBeUpdatedByCheckingForTooDoubleDotInThePreviousVersion;

	protected static SteamManager Instance {
		get {
			// With no live instance this creates a new GameObject, whose Awake runs the full
			// start-up.
			if (instance == null) {
				return new GameObject("SteamManager").AddComponent<SteamManager>();
			} else {
				return instance;
			}
		}
	}

	public static bool Initialized {
		get {
			return s_bInitialized;
		}
	}

	protected SteamAPIWarningMessageHook_t warningHook;

	// ############################
	// Functions
	// ############################
	[MonoPInvokeCallback(typeof(SteamAPIWarningMessageHook_t))]
	protected static void OnSteamWarning(int nSeverity, StringBuilder pchDebugText) {
		// Severity is ignored. Every Steam warning is logged as a Unity warning.
		Debug.LogWarning(pchDebugText);
	}

	// ############################
	// Unity Functions
	// ############################
	protected virtual void Awake()
	{
		// Only one instance of SteamManager at a time!
		if (instance != null)
		{
			// A duplicate is destroyed; the existing instance keeps ownership of the API.
			Destroy(gameObject);
			return;
		}
		instance = this;

		if (initializedOnce)
		{
			// This is almost always an error.
			// The most common case where this happens is when SteamManager gets destroyed because of Application.Quit(),
			// and then some Steamworks code in some other OnDestroy gets called afterwards, creating a new SteamManager.
			// You should never call Steamworks functions in OnDestroy, always prefer OnDisable if possible.
			throw new System.Exception("Tried to Initialize the SteamAPI twice in one session!");
		}

		// We want our SteamManager Instance to persist across scenes.
		DontDestroyOnLoad(gameObject);

		// These version checks only log; start-up continues either way.
		if (!Packsize.Test())
		{
			Debug.LogError("[Steamworks.NET] Packsize Test returned false, the wrong version of Steamworks.NET is being run in this platform.", this);
		}

		if (!DllCheck.Test())
		{
			Debug.LogError("[Steamworks.NET] DllCheck Test returned false, One or more of the Steamworks binaries seems to be the wrong version.", this);
		}

		try
		{
			// If Steam is not running or the game wasn't started through Steam, SteamAPI_RestartAppIfNecessary starts the 
			// Steam client and also launches this game again if the User owns it. This can act as a rudimentary form of DRM.
			// See the Valve documentation for more information: https://partner.steamgames.com/doc/sdk/api#initialization_and_shutdown
			if (SteamAPI.RestartAppIfNecessary(CGameSys.m_SteamAppID))
			{
				// Steam relaunches the game, so this copy quits without calling Init.
				GameUtils.QuitApplication();
				return;
			}
		}
		catch (System.DllNotFoundException e)
		{
			// We catch this exception here, as it will be the first occurrence of it.
			Debug.LogError("[Steamworks.NET] Could not load [lib]steam_api.dll/so/dylib. It's likely not in the correct location. Refer to the README for more details.\n" + e, this);

			GameUtils.QuitApplication();
			return;
		}

		// Initializes the Steamworks API.
		// If this returns false then this indicates one of the following conditions:
		// [*] The Steam client isn't running. A running Steam client is required to provide implementations of the various Steamworks interfaces.
		// [*] The Steam client couldn't determine the App ID of game. If you're running your application from the executable or debugger directly then you must have a [code-inline]steam_appid.txt[/code-inline] in your game directory next to the executable, with your app ID in it and nothing else. Steam will look for this file in the current working directory. If you are running your executable from a different directory you may need to relocate the [code-inline]steam_appid.txt[/code-inline] file.
		// [*] Your application is not running under the same OS user context as the Steam client, such as a different user or administration access level.
		// [*] Ensure that you own a license for the App ID on the currently active Steam account. Your game must show up in your Steam library.
		// [*] Your App ID is not completely set up, i.e. in Release State: Unavailable, or it's missing default packages.
		// Valve's documentation for this is located here:
		// https://partner.steamgames.com/doc/sdk/api#initialization_and_shutdown
		s_bInitialized = SteamAPI.Init();
		// On failure s_bInitialized stays false, so OnEnable, Update and OnDestroy skip every
		// Steam call, and initializedOnce stays unset.
		if (!s_bInitialized)
		{
			Debug.LogError("[Steamworks.NET] SteamAPI_Init() failed. Refer to Valve's documentation or the comment above this line for more information.", this);

			return;
		}
		// Set only after a successful Init. Any later SteamManager in this session then throws in
		// Awake, even after Shutdown.
		initializedOnce = true;
	}

	// This should only ever get called on first load and after an Assembly reload, You should never Disable the Steamworks Manager yourself.
	protected virtual void OnEnable()
	{
		// Restores the static reference if it was cleared while this component survived.
		if (instance == null)
		{
			instance = this;
		}

		if (!s_bInitialized)
		{
			return;
		}

		// Registered once. The delegate is kept in a field so it is not collected while native
		// code still holds it.
		if (warningHook == null)
		{
			// Set up our callback to receive warning messages from Steam.
			// You must launch with "-debug_steamapi" in the launch args to receive warnings.
			warningHook = new SteamAPIWarningMessageHook_t(OnSteamWarning);
			SteamClient.SetWarningMessageHook(warningHook);
		}
	}

	// OnApplicationQuit gets called too early to shutdown the SteamAPI.
	// Because the SteamManager should be persistent and never disabled or destroyed we can shutdown the SteamAPI here.
	// Thus it is not recommended to perform any Steamworks work in other OnDestroy functions as the order of execution can not be garenteed upon Shutdown. Prefer OnDisable().
	protected virtual void OnDestroy()
	{
		// Only the owning instance shuts the API down; destroyed duplicates stop here.
		if (instance != this)
		{
			return;
		}

		instance = null;

		if (!s_bInitialized)
		{
			return;
		}

		SteamAPI.Shutdown();
	}

	protected virtual void Update()
	{
		if (!s_bInitialized)
		{
			return;
		}

		// Run Steam client callbacks
		SteamAPI.RunCallbacks();
	}
}
