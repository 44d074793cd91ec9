/*
 * Starts and runs the game shell as one persistent Unity component. Start loads the player's INI
 * configuration and profile. StartGame then seeds the random sources, checks the licence key and
 * trial state, builds nine input slots, loads the music lists and frame settings, and opens the
 * first menus. Most state is static, so other code reads it through the class, while m_pCurrent
 * points at the live instance for the virtual hooks. Each frame, Update polls the inputs, replays
 * work buffered from other threads and drives menus, OnGUI renders them, and m_Menu records
 * whether menus or the game own the screen; focus, quit and destroy handlers freeze time, write
 * stats and save the configuration.
 */
using UnityEngine;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System;
using Rewired;
using n;

public class CGameSys : MonoBehaviour
{

    public const float es_NoMusic = -1f;

    public const string es_GameSysVersion = "2022.1.1";


    #region Public Fields

    public const int es_MaxPan = 64 * 4;

    // Initialization state used by the controller callbacks
    public enum InitState
    {
        Ready = 0,
        /// <summary>
        /// Set while StartGame builds the input slots. A controller event that arrives in this
        /// state returns at once, and RefreshControllerList only logs its summary line in this
        /// state.
        /// </summary>
        Initializing
    };

    // Value stored in [Controller] KeyboardHook
    public enum KeyboardHookState
    {
        None = 0,
        Running = 1,
        /// <summary>
        /// Crashed is written and saved before the hook is created, and it is replaced by Running
        /// only after creation returns. A launch that dies inside the hook therefore leaves Crashed
        /// behind, and the next launch skips the hook.
        /// </summary>
        Crashed = 2
    };

    // Resource sub-folder used to load 3D models
    public enum ModelSet
    {
        /// <summary>
        /// The enum's integer value indexes ModelFolders, so each new value needs a folder prefix
        /// at the same position there.
        /// </summary>
        Default,
        Menu,
        Courts
    };

    /// <summary>
    /// Folder name that InitMenus hands to MenuManager.LoadMenus through m_pCurrent.
    /// </summary>
    public string m_MenuPath = "Menu";

    /// <summary>
    /// StartGame keeps these objects across scene loads. The mesh of the first element becomes
    /// m_Quad, so when the array is non-empty that element needs a MeshFilter.
    /// </summary>
    public GameObject[] m_Background3D;

    public Camera m_CameraBackground;
    /// <summary>
    /// LoadConfiguration gives it a disabled CMenuObject3d, StartGame keeps it across scenes and
    /// then deactivates it. StartGame dereferences it directly, so it must be assigned.
    /// </summary>
    public Camera m_CameraMenu3D;
    public Light m_MenuLight;
    /// <summary>
    /// StartGame resets this to 0 and then reads Game/LogGamePlay into it.
    /// </summary>
    public int m_LogGameplay;
    /// <summary>
    /// Deactivated by LoadConfiguration when Controller/Rewired is false.
    /// </summary>
    public GameObject m_RewiredInputManager;
    #endregion


    #region Public / Protected Static Properties

    // *********** runtime
    public static InitState m_Initializing = InitState.Ready;
    // *** timer
    public static CGameSys m_pCurrent;
    public static double m_FixedTime;
    public static double m_ProcessTime;
    /// <summary>
    /// Derived from m_ProcessFps as 1000 / m_ProcessFps, so 33.3 at the default 30 processing
    /// frames per second.
    /// </summary>
    public static float m_TimeByFrame;              // set in ms
    /// <summary>
    /// Derived as 1 / m_ProcessFps, the same step that StartGame gives Time.fixedDeltaTime.
    /// </summary>
    public static float m_SecondByFrame;
    /// <summary>
    /// Read from Controller/MouseSensibility. Zero or a negative value becomes 1, and any other
    /// value is clamped to 0.001..30.
    /// </summary>
    public static float m_MouseSens;
    /// <summary>
    /// StartGame clamps Game/FrameBySecond to 10..2000 and stores it here. Time.fixedDeltaTime,
    /// m_TimeByFrame and m_SecondByFrame are all derived from this value, so they must be
    /// recomputed together when it changes.
    /// </summary>
    public static float m_ProcessFps = 1.0f;
    public static float m_LastFixedTime;

    // Display
    public static BigFontStyle m_DefaultFont;

    /// <summary>
    /// A WidgetStyle that copies m_DefaultFont's style, made once in LoadConfiguration.
    /// </summary>
    public static WidgetStyle m_DefaultFontParam;

    /// <summary>
    /// Mesh of the first background object, taken at the end of StartGame; it stays unset when that
    /// array is empty.
    /// </summary>
    public static Mesh m_Quad;
    /// <summary>
    /// The disabled CMenuObject3d that LoadConfiguration adds to the 3D menu camera.
    /// </summary>
    public static CMenuObject3d m_VisibilityCameraMenu3D;
    // *** stat
    public static FpsCounter m_Fps;
    /// <summary>
    /// StartGame calls Initialize(10) on it before creating the FPS counter.
    /// </summary>
    public static FloatRingBuffer m_SmoothFps;
    /// <summary>
    /// StartGame reseeds it from a draw of GameUtils' random source. OpenMenu saves its state
    /// whenever the game isn't paused.
    /// </summary>
    public static XorShiftRandom m_Random = new XorShiftRandom();
    /// <summary>
    /// Incremented once per Update while m_Active is true.
    /// </summary>
    public static long m_NbFrame = 0;
    // *** Inputs
    public static int m_NbPlayer = 1;
    /// <summary>
    /// Read from Controller/MouseFilter and clamped to 0..2, so no value above 2 is ever stored.
    /// </summary>
    public static int m_SmoothMouse;                // 0: none; 1: Fixed, >=2: fps-dependant
    /// <summary>
    /// Per-player view of the slots. Element c is whichever attached slot Controller/PlayerN
    /// selects, so two players can point at the same slot object.
    /// </summary>
    public static CTooInterface[] m_pInput;
    /// <summary>
    /// StartGame creates the slots once, in index order, because keyboard 2 and some joystick slots
    /// take an earlier slot as their alias.
    /// </summary>
    public static CTooInterface[] m_pAttachedInput = new CTooInterface[es_MaxAttachedInterface];    // one 'real' interface per controller available
    // *********** Init times constant
    public static int m_MaxPlayers;                 // Auto (->"Game/MaxPlayers")
    /// <summary>
    /// A value of -1 turns off the trial day countdown in InitMenus; StartGame fills it from
    /// Game/MaxDayTrial, default 10.
    /// </summary>
    public static int m_MaxDayTrial;                // Auto (->"Game/MaxDayTrial")

    // *********** internal game (user's) values

    public static int m_DevModeTest;
    /// <summary>
    /// Set by MarkFirstRun, which StartGame calls while 3dEngine/1stTime is still true. InitMenus
    /// checks it to decide whether existing profiles send the start to the profile screen.
    /// </summary>
    public static bool m_1stTimeRun;
    /// <summary>
    /// IsLocalPlayerActive returns false for DemoMode.gjv. InitMenus resets this to DemoMode.gjt
    /// when it opens the first menu.
    /// </summary>
    public static DemoMode m_DemoMode = DemoMode.gjt;
    /// <summary>
    /// Written by SetPause. OpenMenu skips saving the random state while this is true.
    /// </summary>
    public static bool m_Pause;
    /// <summary>
    /// Starts true. Only the registration paths of LoadKeyAndTrialState and SetRegistrationStatus
    /// set it to false.
    /// </summary>
    public static bool m_Trial = true;
    /// <summary>
    /// Set when the ForceT counter in UpdateForcedTrial reaches its limit.
    /// </summary>
    public static bool m_ForcedTrial = false;
    /// <summary>
    /// OnApplicationFocus recomputes it on every focus change, and InitMenus sets it once the first
    /// menu is open; Update does nothing while it is false.
    /// </summary>
    public static bool m_Active = false;            // Active means that update will be performed (Pause is different)
    /// <summary>
    /// Taken from Sound/SoundOn each time InitSound runs.
    /// </summary>
    public static bool m_SoundFx;
    public static bool m_LoadingScreen43 = true;
    /// <summary>
    /// While true, screenshot and sound requests are stored for Update instead of touching Unity
    /// objects, and PlayMusic returns true without playing anything.
    /// </summary>
    public static bool m_OnAnotherThread = false;
    /// <summary>
    /// Mirrors the last focus state passed to OnApplicationFocus.
    /// </summary>
    public static bool m_HasFocus = true;

    public static bool m_PausedFromSteamOverlay = false;

    /// <summary>
    /// When false, ApplyInputSettings returns at once, leaving the bindings and the player-to-slot
    /// mapping as they were.
    /// </summary>
    public static bool m_CanInitInterface = true;

    /// <summary>
    /// Fetched from SoundManager's INI right after SoundManager.Initialize in StartGame.
    /// </summary>
    public static IniFile.CSection m_pFxSection;
    /// <summary>
    /// Tracked 3dEngine/DevMode entry; OnApplicationFocus reads it when deciding whether the game
    /// keeps running without focus.
    /// </summary>
    public static CIniEntry m_pDevMode;
    /// <summary>
    /// Tracked Intern/Fps entry. Update writes the counter's value into it with one decimal.
    /// </summary>
    public static CIniEntry m_FpsEntry;

    /// <summary>
    /// Every entry made by CreateTrackedEntry is appended here, so RefreshIniEntries can rebind
    /// them all to the current config.
    /// </summary>
    public static NodeList m_pTrackEntryStack = new NodeList();

    // *********** Demo file
    public static ModFile m_pDemoFile = null;
    /// <summary>
    /// Built by InitMenus and installed as GuiHelper's font.
    /// </summary>
    public static BigFontStyle m_pBigFont;
    public static int m_DemoRename = -1;

    /// <summary>
    /// MenuScreen.None means menus are processed and rendered. Update and OnGUI switch to
    /// MenuScreen.gkg when menus report nothing left to do, OpenMenu switches back to None, and
    /// InitMenus uses MenuScreen.gkf while it runs.
    /// </summary>
    public static MenuScreen m_Menu;
    /// <summary>
    /// Remembered even while music is off, so InitSound can restart it when music is switched back
    /// on and ProcessInputs can resume it.
    /// </summary>
    public static MusicTrack m_CurrentMusic = MusicTrack.None;

    /// <summary>
    /// Created in StartGame unless the previous launch left Crashed behind; OnApplicationQuit
    /// disposes it and clears the field.
    /// </summary>
    public static KeyboardHook m_KeyboardHook;

    #endregion   

    #region Public / Protected Static Member Variables

    /// <summary>
    /// Loaded by InitMenus; its Mod/Name is copied to Intern/Mod, with -1 when the name is missing.
    /// </summary>
    public static IniFile m_ModIni;

    /// <summary>
    /// Pairs of action name and default binding: element 2n names action n and element 2n+1 holds
    /// its default, so ButtonId n reads the pair at 2n. ConfigureInterface reads the first
    /// m_NbInputButtons pairs, so the table must hold at least that many.
    /// </summary>
    public static string[] DftJoyIniString =
        {"Up"       ,"AnalogAxeNeg 2" ,"Down"      ,"AnalogAxePos 2",
         "Left"     ,"AnalogAxeNeg 1" ,"Right"     ,"AnalogAxePos 1",
         "MenuAction","Button 1"      ,"MenuBack"   ,"Button 2",
         "MenuLower","Button 3"       ,"Menu"       ,"Button 6"};
    /// <summary>
    /// Same pair layout as the joystick table, with Unity key names as defaults; a configured value
    /// may join several keys with '+'.
    /// </summary>
    public static string[] DftKeyIniString =
        {"Up"            ,"UpArrow"     ,"Down"       ,"DownArrow",
         "Left"          ,"LeftArrow"   ,"Right"      ,"RightArrow",
         "MenuAction"    ,"LeftAlt"     ,"MenuBack"   ,"LeftControl",
         "MenuLower"     ,"x"           ,"Menu"       ,"Return"};

    /// <summary>
    /// The tables actually used. They may point at longer tables, and ReplaceJoyBinding bounds its
    /// search by the length of the table it is given.
    /// </summary>
    public static string[] m_pJoyIniString = DftJoyIniString;
    public static string[] m_pKeyIniString = DftKeyIniString;

    /// <summary>
    /// Name of the base INI. LoadConfiguration starts from it, and OnApplicationQuit writes
    /// ProfileStartUp into it when a profile file is in use.
    /// </summary>
    public const string m_DefaultIni = "MyGame.ini";
    #endregion

    #region Public / Protected Static Member Functions

    /// <summary>
    /// Reads and writes Unity's Time.timeScale directly, so every change made here affects all
    /// scaled time at once.
    /// </summary>
    public static float m_TimeScale { get { return Time.timeScale; } set { Time.timeScale = value; } }

    #endregion


    #region Private Static Member Variables

    /// <summary>
    /// Created once in StartGame when it is null, and dropped by ReleaseMenus. InitMenus calls
    /// LoadMenus on it, so it has to exist before menus load.
    /// </summary>
    public static MenuManager m_pMenuManager;

    public GUISkin m_MyGuiSkin;
    /// <summary>
    /// Built from m_SteamAppIdNum in StartGame and SetSteamMode, and formatted into the review-page
    /// request.
    /// </summary>
    public static Steamworks.AppId_t m_SteamAppID;

	/// <summary>
	/// Numeric app id. SetSteamMode can replace it, and StartGame sets up the review check only
	/// when it is nonzero.
	/// </summary>
	public static uint m_SteamAppIdNum = 10;

    public static string m_TrialRegKey;
    public static string m_TrialOverMenu = "TrialOver.menu";

    public static string m_DemoName;

    // Information and accessor for Profiles
    public static string m_Profile;
    /// <summary>
    /// Persistent data path. m_Profile is this path plus Profiles/&lt;name&gt;, without an
    /// extension, and the profile's INI is that path plus .ini.
    /// </summary>
    public static string m_DataFolder;

    /// <summary>
    /// This field and the two after it hold the key file's first three lines: name, email and code.
    /// </summary>
    public static string m_UserName = null;
    public static string m_UserEmail = null;
    public static string m_UserCode = null;

    /// <summary>
    /// The INI file name LoadConfiguration was given. On quit it is compared with the config's file
    /// name to detect that a profile file is in use.
    /// </summary>
    public static string m_pIniDft;
    public static string m_pScreenshot = null;
    /// <summary>
    /// Days of trial left, computed by InitMenus; a negative value leads to the TrialOver menu.
    /// </summary>
    public static int m_DayLeft = 0;

    // Misc.
    public static bool m_Steam = false;
    /// <summary>
    /// True when any mods or mod folders are listed, or when the data folder has a Menu folder. It
    /// also clears Intern/PakAllSigned.
    /// </summary>
    public static bool m_Modded;

    public static int m_NbKeys;
    // Model quality
    public static int m_MeshLod;
    /// <summary>
    /// Number of bindings per slot that ConfigureInterface reads from the key and joystick tables;
    /// 8 matches the eight pairs of the default tables.
    /// </summary>
    public static int m_NbInputButtons = 8;

    // Music name and File
    public static string[] g_pDefaultMusicFolder = { "Game", "Win", "Lost", "Menu", "Menu_Ingame", };
    /// <summary>
    /// Music.ini section name for each music kind, defaulting to g_pDefaultMusicFolder. A
    /// MusicTrack's integer value selects both the section and its file list.
    /// </summary>
    public static string[] m_pMusicMask;
    /// <summary>
    /// One array of file paths per music kind, filled by LoadMusicFiles. An empty array makes
    /// PlayMusic stop the music for that kind.
    /// </summary>
    public static string[][] m_pMusicFile;

    public static int m_NbSound;
    public static int m_NbMusic;
    /// <summary>
    /// Both volumes are clamped to 0..1 in LoadVolumes; menu sounds are multiplied by both.
    /// </summary>
    public static float m_FxVolume, m_MenuVolume;
    public static bool m_MusicOn;
    /// <summary>
    /// Loop flag of the last PlayMusic call. ResumeMusic moves on to a new file only when it is
    /// false.
    /// </summary>
    public static bool m_MusicLoop;
    /// <summary>
    /// Read in groups of three strings; a null middle element changes how LoadKeyAndTrialState
    /// matches the group.
    /// </summary>
    public static string[] m_pKeyForbidList = null;
    /// <summary>
    /// When set, registration depends on whether ModFile.ReadSecureText can read this file, and the
    /// key checksum is not used.
    /// </summary>
    public static string m_TrialCheckFile = null;
    /// <summary>
    /// Written to Intern/GameVersion by InitMenus.
    /// </summary>
    public static string m_GameVersion = "0";
    /// <summary>
    /// Together with m_AlternateTextSection, names the config entry whose integer is passed to
    /// MenuManager.SetLanguage as the alternate text choice.
    /// </summary>
    public static string m_AlternateTextEntry = null;
    public static string m_AlternateTextSection = null;

    /// <summary>
    /// Null until StartGame assigns it, which also makes it StartGame's guard against running
    /// twice.
    /// </summary>
    public static string m_GameName = null;
    /// <summary>
    /// An empty value makes StartGame run InitMenus itself.
    /// </summary>
    public static string m_GameNameNoVersion = string.Empty;
    public static string m_GameNameShort = string.Empty;
    public static string m_GameUnityName = string.Empty;
    public static string m_pTrialAccount = null;
    public static string m_pInstallFolderFileCheck = null;
    /// <summary>
    /// GetBuildString prints this number first; InitMenus also writes it to
    /// NW_Intern/LocalGameBuild.
    /// </summary>
    public static uint m_GameBuild = 0;
    public static uint m_GameSubBuild = 0;
    public static string m_TrialCheckCode = "//";

    public const int es_NbJoyButton = 20;
    public const int es_NbJoystick = 6;
    public const int es_NbJoystickAxis = 10;
    /// <summary>
    /// Several loops bound the slot index with the literal 9 rather than this constant, so the two
    /// go together.
    /// </summary>
    public const int es_MaxAttachedInterface = 9;

    /// <summary>
    /// A digit is appended to these prefixes: KeysN1 and KeysN2 for the keyboards, JoyN1..JoyN6 for
    /// the joysticks.
    /// </summary>
    public static readonly string es_JoystickSection = "JoyN";
    public static readonly string es_KeyboardSection = "KeysN";

    /// <summary>
    /// ChangeScene empties it before a different scene starts loading.
    /// </summary>
    public static Dictionary<string, C3dMenuObject> m_StringToSceneGameObject = new Dictionary<string, C3dMenuObject>();

    /// <summary>
    /// DetectLanguage scans every row. The last row matching the system language gives the default
    /// game language, and the row matching Steam's language gives the Steam-driven one. Both
    /// Portuguese rows give the same game name, so either Steam code leads to it.
    /// </summary>
    private static readonly LanguageTag[] LanguageTags = {
        new LanguageTag{ SystemLanguage = SystemLanguage.English,    Game = "English",    Steam = "english" },
        new LanguageTag{ SystemLanguage = SystemLanguage.French,     Game = "Français",   Steam = "french" },
        new LanguageTag{ SystemLanguage = SystemLanguage.German,     Game = "Deutsch",    Steam = "german" },
        new LanguageTag{ SystemLanguage = SystemLanguage.Dutch,      Game = "Nederlands", Steam = "dutch" },
        new LanguageTag{ SystemLanguage = SystemLanguage.Polish,     Game = "Polski",     Steam = "polish" },
        new LanguageTag{ SystemLanguage = SystemLanguage.SerboCroatian, Game = "Croatian", Steam = null },
        new LanguageTag{ SystemLanguage = SystemLanguage.Spanish,    Game = "Español",    Steam = "spanish" },
        new LanguageTag{ SystemLanguage = SystemLanguage.Italian,    Game = "Italiano",   Steam = "italian" },
        new LanguageTag{ SystemLanguage = SystemLanguage.Hungarian,  Game = "Magyar",     Steam = "hungarian" },
        new LanguageTag{ SystemLanguage = SystemLanguage.Portuguese, Game = "Português-BR", Steam = "brazilian" },
        new LanguageTag{ SystemLanguage = SystemLanguage.Portuguese, Game = "Português-BR", Steam = "portuguese" },
        new LanguageTag{ SystemLanguage = SystemLanguage.Slovak,     Game = "Slovak",     Steam = null },
        new LanguageTag{ SystemLanguage = SystemLanguage.Romanian,   Game = "Romanian",   Steam = "romanian" },
        new LanguageTag{ SystemLanguage = SystemLanguage.Russian,    Game = "Русский",    Steam = "russian" },
        new LanguageTag{ SystemLanguage = SystemLanguage.ChineseSimplified, Game = "简体中文", Steam = "schinese" },
        new LanguageTag{ SystemLanguage = SystemLanguage.ChineseTraditional, Game = "繁體中文", Steam = "tchinese" },
    };

    /// <summary>
    /// These screenshot fields are filled by SaveScreenshot when it runs off the main thread;
    /// Update reads them on its next active frame.
    /// </summary>
    public static string m_ScreenShotFileName;
    public static bool m_DoScreenShot = false;
    public static bool m_ScreenShotForCrashLog;
    /// <summary>
    /// JPEG bytes, at quality 90, of the last crash screenshot, set when the coroutine finishes.
    /// </summary>
    public static byte[] m_CrashScreenshot = null;

    // Internal member variables
    float m_BeforeFocusLostTimeScale;
    /// <summary>
    /// Set when focus is lost while the game is active. Regaining focus then restores the scale
    /// saved at that moment instead of leaving time at 0.
    /// </summary>
    bool m_RestoreTimeScale;

    // Related to program end
    public static bool m_Quitted = false;

    /// <summary>
    /// -1 means unset. Quit and destroy write it to stats only when it is nonnegative;
    /// m_Difficulty3dLevel is written only on quit.
    /// </summary>
    public static int m_DifficultyLevel = -1;
    public static int m_Difficulty3dLevel = -1;
    /// <summary>
    /// Unscaled time from which ReportPlayTime counts. It is reset on each focus gain and after
    /// each report.
    /// </summary>
    private static float m_FocusRestoreTime = 0.0f;

    #endregion


    #region Private Static Member Variables

    /// <summary>
    /// A single slot: a second sound requested from another thread before Update runs replaces the
    /// first.
    /// </summary>
    public static string m_BufferedSound = null, m_BufferedSoundSubPath = null;
    public static CMenu[] m_BufferedMenu = new CMenu[5];
    /// <summary>
    /// Carries the isGlobal value of the buffered request back into PlaySoundInternal.
    /// </summary>
    public static bool m_BufferSoundAllowDuplicate;

    /// <summary>
    /// Section of SoundManager's INI that holds the effect sounds; PlaySoundInternal passes it with
    /// every effect.
    /// </summary>
    public const string es_FxSection = "SoundFxAc";
    /// <summary>
    /// PlaySoundEffect indexes this table with SoundEffect's integer value, so the order must
    /// follow that enum. The first four entries are menu sounds, which PlaySoundEffect also scales
    /// by m_MenuVolume.
    /// </summary>
    internal static string[] SoundNames = new string[]  // Sound File Name Table
	{
        "MenuIn",
        "MenuMove",
        "MenuOut",
        "MenuBuzz",

        "Hit_Soft",
        "Hit_Medium",
        "Hit_Strong",
        "Bounce",
        "Fault",
        "Service_Soft",
        "Service_Medium",
        "Service_Strong",
        "Net",
        "Applause0",
        "Applause1",
        "Applause2",
        "Applause3",
        "Skid",

        "Score_0_15",
        "Score_0_30",
        "Score_0_40",
        "Score_15_0",
        "Score_15_15",
        "Score_15_30",
        "Score_15_40",
        "Score_30_0",
        "Score_30_15",
        "Score_30_30",
        "Score_30_40",
        "Score_40_0",
        "Score_40_15",
        "Score_40_30",
        "Score_40_40",
        "Score_Adv1",
        "Score_Adv2",
        "Score_Game1",
        "Score_Game2",
        "Score_Set1",
        "Score_Set2",
        "Score_Match1",
        "Score_Match2",
        "Score_1stService",
        "Score_2ndService",

        "Warning",
        "Crowd_Woho",
        "Crowd_Disappoint",
        "Crowd_Waha",

        "Grunt",
    };

    // Registration process 'external' call :
    public static bool m_InvalidKey;
    /// <summary>
    /// True on Steam or when the key's email equals one of a fixed set of store strings.
    /// Forced-trial steps leave store copies alone.
    /// </summary>
    public static bool m_Store;
    /// <summary>
    /// Hash of the key's email and name, folded with a fixed constant and with the code's verifier;
    /// recomputed on each pass of the key check.
    /// </summary>
    public static ulong m_KeyCrypt = 0;
    /// <summary>
    /// Lets LoadKeyAndTrialState run its check once; later calls return the cached m_Trial unless
    /// abKeyCache is passed.
    /// </summary>
    static bool s_KeyChecked;
    #endregion

    /// <summary>
    /// Indexed by the integer value of ModelSet and prefixed to Models/ in LoadModel.
    /// </summary>
    private static readonly string[] ModelFolders = {
        string.Empty,   // Default
        "Menu/",        // Menu
        "Courts/"       // Courts
    };


    /// <summary>
    /// Hooks the static controller handlers to Rewired's connect and disconnect events before Start
    /// reads any configuration. The handlers skip events only while m_Initializing is Initializing.
    /// </summary>
    void Awake()
    {

        ReInput.ControllerConnectedEvent += OnControllerConnected;
        ReInput.ControllerDisconnectedEvent += OnControllerDisconnected;

    }
    /// <summary>
    /// Configuration has to be loaded first, because StartGame reads GameUtils.Config throughout.
    /// </summary>
    private void Start()
    {
        UnityEngine.Debug.Log("Start - CGameSys");

        LoadConfiguration(m_DefaultIni);

        StartGame("ProutoZor");

    }
    /// <summary>
    /// Builds GameUtils.Config for the chosen profile. It opens the base INI, takes the profile
    /// name from the mod config or Game/Profile, and lets a non-Default profile swap in its own
    /// INI, or only redirect saving to it when the file doesn't exist yet. It then merges missing
    /// defaults, attaches GameSys.ini as the parent, and applies language, quality and the Rewired
    /// options.
    /// </summary>
    public void LoadConfiguration(string iniFileName = m_DefaultIni)
    {
        // The result records whether this call started the data timer, so the timer is stopped
        // again further down only in that case.
        bool b = GameUtils.Data.StartIfStopped();

        // Inits
        DebugAssert.Assert(sizeof(int) == 4, "Int size isn't 4-byte ?!?" );

        // Only an unset m_pCurrent is claimed here; StartGame claims it unconditionally later.
        if ((UnityEngine.Object)m_pCurrent == (UnityEngine.Object)null)
            m_pCurrent = this;

        MenuManager.SetCursorVisibility(MenuManager.CursorMode.System, true);
        Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);

        GuiHelper.cph();

        // Set up the default font
        m_DefaultFont = new BigFontStyle("HugeChars")
        {
            BackgroundColor = Color.white,
            TextColor = GuiHelper.cqd(0f, 0f, 0f, 0.5f),
            Width = 8f,
            Height = 12f,
            LineHeight = 10.4f,
            HorizontalAlign = GuiHelper.Alignment.Near,
            ImageMode = WidgetStyle.FontPosition.jok
        };

        m_DefaultFontParam = new WidgetStyle();
        m_DefaultFontParam.CopyStyle(m_DefaultFont);

        bool b_StartOnDefaultProfile = false;
        string psProfileIni = iniFileName;
        m_pIniDft = iniFileName;
        // A profile name from the mod config wins over Game/Profile unless it is null or <None> in
        // any letter case.
        string dftProfile = ModFile.LoadModConfig("Steam->");

        // Images.ini is read once the mods are known, so their Images_Mod.ini can override it.
        MenuImage.Initialize();

        // Config first opens the base INI; the profile may replace it below.
        GameUtils.Config = CreateIni(psProfileIni);

        // Profile
        m_Profile = ModFile.GetPersistentPath();
        // The path becomes <persistent path>Profiles/ and then gets the profile name, so a profile
        // named Team ends up at <persistent path>Profiles/Team.
        m_Profile += "Profiles";
        ModFile.CreateDirectory(m_Profile);
        m_Profile += "/";

        if (dftProfile != null && !dftProfile.Equals("<None>", StringComparison.OrdinalIgnoreCase))
        {
            m_Profile += dftProfile;
        }
        else
        {
            m_Profile += GameUtils.Config.GetString2("Game", "Profile", "Default");
        }

        b_StartOnDefaultProfile = GameUtils.Config.GetBool("Game", "ProfileStartUp", false);

        // An empty profile name leaves the path ending in '/', which falls back to Default.
        if (m_Profile.EndsWith("/"))
        {
            m_Profile += "Default";
        }

        // The Default profile keeps the base INI; any other profile loads <profile>.ini.
        if (!string.Equals(ModFile.GetFileName(m_Profile), "Default", StringComparison.InvariantCultureIgnoreCase))
        {
            psProfileIni = m_Profile + ".ini";

            if (ModFile.FileExists(psProfileIni, true))
            {
                GameUtils.Config = new IniFile(psProfileIni, true, false);

                UnityEngine.Debug.LogFormat("\tLoading {0}\n", m_Profile);
            }
            else
            {
                UnityEngine.Debug.LogFormat("\tWarning: {0} doesn't exist\n", psProfileIni);

                // The file isn't created here. Config keeps the base values, but its path now
                // points at the profile file, so the next save creates that file.
                GameUtils.Config.FilePath = psProfileIni;
            }
        }

        // Runs after the profile file is chosen, so missing defaults land in that file, and before
        // the parent INI is attached below.
        SyncDefaultIni();

        // Force the good name and start
        GameUtils.Config.SetString("Game", "Profile", ModFile.GetFileName(m_Profile));
        GameUtils.Config.SetBool("Game", "ProfileStartUp", b_StartOnDefaultProfile);


        // Use 'Dev' mode
        m_pDevMode = CreateTrackedEntry("3dEngine", "DevMode", 0);
        m_DevModeTest = GameUtils.Config.GetInt("3dEngine", "DevModeTest", 0, true);

        // Attached after the merge; GetOrCreateIniEntry copies values from this parent for entries
        // the player file lacks.
        GameUtils.Config.Parent = new IniFile("Specifics/Ini/GameSys.ini", true, false);

        string language = DetectLanguage();
        UnityEngine.Debug.LogFormat("\tLanguage = {0}\n", language);


        // The alternate text choice comes from the entry named by m_AlternateTextSection and
        // m_AlternateTextEntry, defaulting to 0.
        int alternate = GameUtils.Config.GetInt(m_AlternateTextSection, m_AlternateTextEntry, 0, true);

        MenuManager.SetLanguage(language, alternate, "Text");

        // Camera
        if ( m_CameraMenu3D != null )
        {
            // The component is added disabled and kept in m_VisibilityCameraMenu3D.
            m_VisibilityCameraMenu3D = m_CameraMenu3D.gameObject.AddComponent<CMenuObject3d>();
            m_VisibilityCameraMenu3D.enabled = false;
        }

        // Apply Display Mode
        ApplyQuality( true, -1 );

        // Stops the timer only when StartIfStopped started it at the top of this method.
        if( b ) GameUtils.Data.Stop();

        {
            // Controller/Rewired (default true) turns Rewired joystick input on. When it is off,
            // the manager object is deactivated and RefreshControllerList counts joysticks from
            // Unity's name list.
            CTooInterface.JoystickEnabled = GameUtils.Config.GetBool("Controller", "Rewired", true);

            if (!CTooInterface.JoystickEnabled && m_RewiredInputManager != null)
                m_RewiredInputManager.SetActive(false);

            else if (CTooInterface.JoystickEnabled)
            {
                // RewiredX (default true) keeps XInput on; RewiredByUnity (default false) makes
                // Rewired always read through Unity input.
                bool starup_inputs_use_XInput = GameUtils.Config.GetBool("Controller", "RewiredX", true);
                bool starup_inputs_use_unity_input = GameUtils.Config.GetBool("Controller", "RewiredByUnity", false);

                Rewired.ReInput.configuration.alwaysUseUnityInput = starup_inputs_use_unity_input;

                if (!starup_inputs_use_XInput)
                {
                    ReInput.configuration.useXInput = false;
                }
            }
        }

    }
    // Return true (the game is only initialized once)
    public bool StartGame(string pGameInfo)
    {
        // The guard is m_GameName, which is assigned a little below; a second call returns before
        // touching anything.
        if (m_GameName != null)
            return true;

        // Unlike LoadConfiguration, this claims m_pCurrent even when another instance was set,
        // because later steps call virtual hooks and fields through it.
        m_pCurrent = this;
        // Controllers plugged in before the input slots exist are taken when the slots are built.
        m_Initializing = InitState.Initializing;

        // Unity
        DontDestroyOnLoad(this);
        // The background objects survive scene loads along with this component, and so do the
        // cameras and the light below.
        if(m_Background3D != null)
        {
            for(int i = 0; i < m_Background3D.Length; ++i)
                DontDestroyOnLoad(m_Background3D[i]);
        }
        DontDestroyOnLoad(m_CameraBackground);
        DontDestroyOnLoad(m_CameraMenu3D);
        if( m_MenuLight != null )
            DontDestroyOnLoad(m_MenuLight);

        bool bModdMenuFileExits = true;

        m_GameName = pGameInfo;
        m_NbKeys = 0;

		// Adding 256 MB before the integer division rounds up only values within 256 MB of a whole
		// gigabyte: 8000 MB logs 8 GB, while 7900 MB logs 7.
		UnityEngine.Debug.LogFormat("Device Model : {0}\nOS : {1}\nCPU : {2} @{3} x {4} ; RAM: {5}GB\nGPU : {6} - {7} - {8}MB ({9} / Shader Level {10} / Graphics {11})",
            SystemInfo.deviceModel,SystemInfo.operatingSystem,
			SystemInfo.processorType, SystemInfo.processorFrequency, SystemInfo.processorCount, (SystemInfo.systemMemorySize+256)/1024,
			SystemInfo.graphicsDeviceName, SystemInfo.graphicsDeviceType, SystemInfo.graphicsMemorySize, SystemInfo.graphicsDeviceVersion, SystemInfo.graphicsShaderLevel, UnityEngine.Graphics.activeTier);

        double fGameInit;

        // Starts as a placeholder so the log line below still prints when GetCurrentDirectory
        // throws; the empty catch keeps startup going.
        string cwd = "<GetCurrentDirectory() Crashed>";
        
        try
        {
            cwd = System.IO.Directory.GetCurrentDirectory();
        }
        catch
        {
        }

        UnityEngine.Debug.LogFormat("maxQueuedFrames = {0} ; Current Working Dir = {1}\n", QualitySettings.maxQueuedFrames, cwd);

        // When the working directory equals one of three fixed folder paths, it moves into that
        // folder's Build subfolder, so relative paths resolve there.
        if (cwd == @"D:\Unity - All Versions\Projects\Tennis Elbow 4" || cwd == @"D:\Unity - All Versions\Projects\TE4.Demo" || cwd == @"D:\Unity5\Project\Tennis Elbow Manager 2")
            System.IO.Directory.SetCurrentDirectory( cwd + "/Build" );

        // Debug Profiler Control
        if (!GameUtils.Data.IsTimerRunning())
        {
            // If the data timer wasn't running, it is started here and fGameInit = -1 tells
            // InitMenus to stop it and measure from 0. Otherwise the time elapsed so far becomes
            // the baseline.
            GameUtils.Data.Start(true);
            fGameInit = -1.0f;
        }
        else
            fGameInit = GameUtils.Data.ElapsedMilliseconds();

        GameUtils.CoroutineHost = this;

        // m_Random is seeded with a draw from GameUtils' generator, taken before that generator is
        // reseeded from the clock below.
        m_Random.Configure((uint)GameUtils.RandomUpTo(0xFFFFFFFFu), 0x249248EDu, 0x333332F9u);
        m_Random.SaveState(); // dummy primer

        // GameUtils' own source is seeded from the current time in milliseconds, and RandomSeed
        // then takes a draw from it.
        GameUtils.RandomSource.Configure((uint)GameUtils.NowMilliseconds(), 0x249248EDu, 0x333332F9u);
        GameUtils.RandomSeed = (uint)GameUtils.RandomUpTo(0xFFFFFFFFu);

        // Tracked so Update can write the measured frame rate into Intern/Fps.
        m_FpsEntry = CreateTrackedEntry("Intern", "Fps", 0);

        GameUtils.IsReady = GameUtils.Config.GetBool("3dEngine", "InBrowser", false);
        Analytics.cmh(GameUtils.Config.GetBool("Game", "Analytics", false));

        // Trial or Version
        LoadKeyAndTrialState(false);

        if (m_GameNameShort == null)
        {
            m_GameNameShort = m_GameNameNoVersion;
        }
        m_DataFolder = ModFile.GetPersistentPath();

        // These Intern entries publish the names and folders into the config and are rewritten on
        // every start.
        GameUtils.Config.SetString("Intern", "GameNameVersion", m_GameName);
        GameUtils.Config.SetString("Intern", "GameNameNoVersion", m_GameNameNoVersion);
        GameUtils.Config.SetString("Intern", "GameNameShort", m_GameNameShort);

        GameUtils.Config.SetString("Intern", "UserFolder", m_Profile);
        GameUtils.Config.SetString("Intern", "DataFolder", m_DataFolder);
        GameUtils.Config.SetString("Intern", "Log", GameUtils.GetLogFilePath());

        // The current screen size and mode are written back, so a later ApplyResolution reapplies
        // what is on screen unless these entries were changed.
        GameUtils.Config.SetDouble("Display", "Width", Screen.width);
        GameUtils.Config.SetDouble("Display", "Height", Screen.height);

        m_LogGameplay = 0;
        m_LogGameplay   = GameUtils.Config.GetInt("Game", "LogGamePlay", m_LogGameplay, true);

        GameUtils.Config.SetBool("Display", "Window", !Screen.fullScreen);

        // Check 1st time run
        if (GameUtils.Config.GetBool("3dEngine", "1stTime", true))
            MarkFirstRun();

        UnityEngine.Debug.LogFormat("===> GameSys Init <=== (core version: {0}; for: {1})\n", es_GameSysVersion, pGameInfo);

        m_MeshLod = GameUtils.Config.GetInt("3dEngine", "MeshLOD", 0, true);

        // Mod Download
        m_Modded = ModFile.ModList != null && ModFile.ModList.Count > 0 || ModFile.ModFolders != null && ModFile.ModFolders.Length > 0;

        // A Menu folder in the data folder also counts as modded, which clears Intern/PakAllSigned
        // below.
        if (ModFile.DirectoryExists(m_DataFolder + "Menu", true))
        {
            UnityEngine.Debug.Log("'Menu' folder exists");

            m_Modded = true;
        }

        InputState.cue(GameUtils.Config);

        // SoundManager must be initialised first, because the effects section is read from its INI
        // right after.
        SoundManager.Initialize(16);

        m_pFxSection = SoundManager.SoundIni.GetSection(es_FxSection, true, false);

        // Init Menu Manager
        if (m_pMenuManager == null)
            m_pMenuManager = new MenuManager();

        // Data linked to matches
        if (m_MaxPlayers == 0)
            m_MaxPlayers = GameUtils.Config.GetInt("Game", "MaxPlayers", 1, true);

        // Only the full-version log line below reads m_UserEmail, so a full version needs a
        // non-null email from the key.
        if (m_MaxDayTrial == 0)
            m_MaxDayTrial = GameUtils.Config.GetInt("Game", "MaxDayTrial", 10, true);

        GameUtils.Config.SetBool("Intern", "PakAllSigned", !m_Modded);

        if (m_Trial)
            UnityEngine.Debug.Log("\tTrial version\n");
        else
        {
            // The log shows the part of the email before '@', or the whole email when there is
            // none, plus the Steam ID when Steam is up.
            int iAt = m_UserEmail.IndexOf('@');

            string sShortEmail = iAt >= 0 ? m_UserEmail.Substring(0, iAt) : m_UserEmail;
            if(m_Steam && SteamManager.Initialized)
            {
                sShortEmail += " - " + Steamworks.SteamUser.GetSteamID();
            }

            UnityEngine.Debug.LogFormat("\tFull version ( {0} )\n", sShortEmail);
        }

        // Steam review
        if (m_SteamAppIdNum != 0)
        {
            CGameSys.m_SteamAppID = new Steamworks.AppId_t( m_SteamAppIdNum );

            if (m_Steam && SteamManager.Initialized)
            {
                // Intervals are measured in DayOfYear. The check repeats after 1 day, or after 5
                // days once a negative review was seen, and also whenever the stored day is later
                // than today, as after the year turns. For example, a stored day 360 and today's
                // day 3 give -357, which triggers a check, and the default -10 makes the first
                // check run.
                int iToday = DateTime.Now.DayOfYear;
                int iDiff = iToday - GameUtils.Config.GetInt("Menu", "LastSteamCheck", -10, true);
                bool bPrevDownRate = GameUtils.Config.GetBool("Menu", "SteamNegReview", false);

                // && binds tighter than ||, so a pending NeedSteamSupport triggers the check by
                // itself, while SteamSupport (default true) also needs the day rule.
                if (GameUtils.Config.GetBool("Menu", "NeedSteamSupport", false) || GameUtils.Config.GetBool("Menu", "SteamSupport", true) &&
                    (iDiff >= (bPrevDownRate ? 5 : 1) || iDiff < 0))
                {
                    RequestSteamReviewCheck();

                    // The day is stored before the reply arrives, so a failed request isn't
                    // retried until the interval passes again.
                    GameUtils.Config.SetDouble("Menu", "LastSteamCheck", iToday);
                }
            }
        }

        // Init interface states
        string[] xi = Input.GetJoystickNames();

        // The alias must already exist, so slots are built in order. Keyboard 2 aliases slot 1,
        // and joystick slots 4..8 alias slot 3 when Unity lists no more joysticks than the slot
        // number minus 4. For example, with two joysticks listed, slot 4 keeps its own device and
        // slots 5..8 alias slot 3.
        for (int t = 0; t < m_pAttachedInput.Length; t++)
        {
            CTooInterface aliasJoy = null;
            InputIndex tooInterfaceIndex = (InputIndex)t;

            if (tooInterfaceIndex == InputIndex.Keyboard2)
            {
                aliasJoy = m_pAttachedInput[1];
            }
            else if ((int)tooInterfaceIndex >= 4 && (int)tooInterfaceIndex < 9)
            {
                int index = (int)tooInterfaceIndex - 3;
                if (index >= xi.Length)
                    aliasJoy = m_pAttachedInput[3];
            }

            m_pAttachedInput[t] = new CTooInterface(tooInterfaceIndex, m_NbInputButtons, 2, aliasJoy);
        }

        // Slot 0 gets no dead zone at all.
        m_pAttachedInput[0].deadZone = 0.0f;


        // m_pInput starts as a one-to-one copy of the attached slots; ApplyInputSettings then
        // remaps each player.
        m_pInput = new CTooInterface[m_pAttachedInput.Length];

        for (int t = 0; t < m_pInput.Length; t++)
            m_pInput[t] = m_pAttachedInput[t];

        m_SmoothMouse = Mathf.Clamp(GameUtils.Config.GetInt("Controller", "MouseFilter", 1, true), 0, 2);

        ApplyInputSettings();

        // Init Audio
        if (m_NbMusic == 0)
            m_NbMusic = 5;

        // Sized before InitSound, which loads the lists only while the first entry is still null.
        m_pMusicFile = new string[m_NbMusic][];

        // Without a custom mask, m_NbMusic must equal the five default folders, which the assert
        // checks.
        if (m_pMusicMask == null)
        {
            DebugAssert.Assert(m_NbMusic == g_pDefaultMusicFolder.Length, string.Empty);
            m_pMusicMask = g_pDefaultMusicFolder;
        }

        InitSound();

        // Stat
        m_SmoothFps.Initialize(10);
        // Created with 0.5; Update asks it each frame whether a new value is ready before writing
        // Intern/Fps.
        m_Fps = new FpsCounter(0.5f);

        // Game/FrameBySecond defaults to 30 and is clamped to 10..2000. A value of 50, for
        // example, makes fixedDeltaTime 0.02 s, m_TimeByFrame 20 ms and m_SecondByFrame 0.02.
        m_ProcessFps = Mathf.Clamp(GameUtils.Config.GetFloat("Game", "FrameBySecond", 30f), 10f, 2000);
        Time.fixedDeltaTime = 1.0f / m_ProcessFps;

        // MaxFps defaults to 144 and is clamped to 5..2000. Below 60, vsync is switched off so
        // Unity honours the target rate, and ApplyQuality sets vsync from Display/VSync only at 60
        // or above.
        Application.targetFrameRate = Mathf.Clamp( GameUtils.Config.GetInt( "3dEngine", "MaxFps", 144, true ), 5, 2000 );

        if (Application.targetFrameRate < 60 && Application.targetFrameRate > 0)
            QualitySettings.vSyncCount = 0;

        m_TimeByFrame = 1000f / m_ProcessFps;
        m_SecondByFrame = 1f / m_ProcessFps;

        m_MouseSens = GameUtils.Config.GetFloat("Controller", "MouseSensibility", 1f);

        if (m_MouseSens <= 0f)
            m_MouseSens = 1f;
        else
            m_MouseSens = Mathf.Clamp(m_MouseSens, 0.001f, 30f);

        // Game/TimeScale is clamped to 0.001..1000 and goes straight into Time.timeScale.
        m_TimeScale = Mathf.Clamp(GameUtils.Config.GetFloat("Game", "TimeScale", 1f), 0.001f, 1000.0f);

        // Update stays idle until InitMenus or a focus event sets m_Active.
        m_Active = false;

        // An empty m_GameNameNoVersion runs InitMenus now with the measured init time and then
        // gives menus the screen with MenuScreen.None. Otherwise m_Menu gets a cast value and
        // menus aren't loaded here.
        if (m_GameNameNoVersion.Length == 0)
        {
            InitMenus(fGameInit, true);
            m_Menu = MenuScreen.None;
        }
        else
        {
            m_Menu = (MenuScreen)(bModdMenuFileExits ? -1 : -2);
        }

        // The platform name is stored both as Intern/OsTag and as a boolean Intern entry named
        // after the platform.
        GameUtils.Config.SetString("Intern", "OsTag", GameUtils.GetPlatformName());
        GameUtils.Config.SetDouble("Intern", "OsNum", GameUtils.GetZeroCode());
        GameUtils.Config.SetBool("Intern", GameUtils.GetPlatformName(), true);

        // Enable Menu
        ResetMenuTime();

        // Requires m_Background3D to be assigned; an empty array leaves m_Quad unset.
        if (m_Background3D.Length > 0)
            m_Quad = m_Background3D[0].GetComponent<MeshFilter>().mesh;

        // Crash guard: a stored 0 is rewritten as Crashed and saved before the hook exists, then
        // as Running once construction returns. A launch that dies inside the constructor leaves
        // 2, and later launches skip the hook until the value is set back to 0. A stored 1 is left
        // as it is.
        KeyboardHookState keyboardHook = (KeyboardHookState)GameUtils.Config.GetInt("Controller", "KeyboardHook", 0, true);
        if (keyboardHook == 0)
        {
            GameUtils.Config.SetULong("Controller", "KeyboardHook", 2);
            GameUtils.Config.Save(null);
        }

        if (keyboardHook != KeyboardHookState.Crashed)
            m_KeyboardHook = new KeyboardHook(KeyboardHookMode.hjp);
        else
            UnityEngine.Debug.Log("KeyboardHook crashed so skipping it this launch. Set [Controller] KeyboardHook to 0 in your " + m_DefaultIni + " to retry.\n");

        if (keyboardHook == 0)
        {
            GameUtils.Config.SetULong("Controller", "KeyboardHook", 1);
            GameUtils.Config.Save(null);
        }

        // Hide all initially visible objects
        m_CameraMenu3D.gameObject.SetActive(false);

        // From here on, controller connect events reconfigure the slots instead of being dropped.
        m_Initializing = InitState.Ready;
        return true;
    }
    /// <summary>
    /// Requests this user's public Steam review page for the app; OnSteamReviewPageLoaded receives
    /// the reply later.
    /// </summary>
    void RequestSteamReviewCheck()
    {
        string s = string.Format("https://steamcommunity.com/profiles/{0}/recommended/{1}/", Steamworks.SteamUser.GetSteamID(), m_SteamAppID);

        WebRequestHelper.Get(s, OnSteamReviewPageLoaded, null, false);
    }
    /// <summary>
    /// Reads the review page as plain text. The user counts as having a negative review when the
    /// page mentions this app's path and the thumbs-down icon but not one fixed marker, and
    /// bNegLast also needs a second fixed marker. Only then is the support page opened in the
    /// browser.
    /// </summary>
    void OnSteamReviewPageLoaded(UnityEngine.Networking.UnityWebRequest aWWW)
    {
        if (WebRequestHelper.HasError(aWWW) == false)
        {
            bool bNegLast = false;

            string pageContent = aWWW.downloadHandler.text;

            bool bOwnUser = pageContent.Contains(string.Format("/apps/{0}/", CGameSys.m_SteamAppID))
                            && pageContent.Contains("/icon_thumbsDown.png")
                            && pageContent.Contains("#--##") == false;
            if (bOwnUser)
            {
                bNegLast = pageContent.Contains("#---#") && pageContent.Contains("#--##") == false;

                string sUrl = string.Format("http://www.game-studio.example/SteamSupport.php?Game={0}&Id={1}", CGameSys.m_SteamAppID, Steamworks.SteamUser.GetSteamID());

                GameUtils.OpenPath(sUrl, true);
            }

            // SteamNegReview sets the 5-day interval in StartGame, and NeedSteamSupport forces the
            // next check. The config is saved here only when NeedSteamSupport goes from true to
            // false; otherwise the values wait for the next save.
            bool bPrevSupport = GameUtils.Config.GetBool("Menu", "NeedSteamSupport", false);

            GameUtils.Config.SetBool("Menu", "SteamNegReview", bOwnUser);
            GameUtils.Config.SetBool("Menu", "NeedSteamSupport", bNegLast);

            // 'dislike' status cleared, save it
            if (bPrevSupport && bNegLast == false)
                GameUtils.Config.Save(null);
        }
    }

    // Configurable entry key search for multi and single key entries
    public static bool ReplaceInputBinding(string section, string entry, string lookVal, string setVal, bool forceReset)
    {
        // The Keys0 section holds contextual keys, read through InputState's name table with
        // defaults at even positions. Only the first other entry bound to lookVal is rebound
        // before returning; any other section goes through ReplaceJoyBinding with the keyboard
        // table.
        if (section == "Keys0") // LOOP for all contextual keys
        {
            for (int k = 0; k < InputState.ContextualNames.Length; k++)
            {
                string tmpVal = GameUtils.Config.GetString2(section, InputState.ContextualNames[k], InputState.ContextualDefaults[k * 2]);

                if (tmpVal.Equals(lookVal, StringComparison.OrdinalIgnoreCase))
                {
                    if (forceReset || !InputState.ContextualNames[k].Equals(entry, StringComparison.OrdinalIgnoreCase)) // conflicting keys must be cleared
                    {
                        GameUtils.Config.SetString(section, InputState.ContextualNames[k], setVal);
                        return true;
                    }
                }
            }
            return false;
        }
        return ReplaceJoyBinding( section, entry, lookVal, setVal, m_pKeyIniString, forceReset );
    }
    // Configurable entry key search
    public static bool ReplaceJoyBinding(string section, string entry, string lookVal, string setVal, string[] aTable = null, bool forceReset = false)
    {
        // Stays Up when entry isn't found; otherwise it is the pair's position, so MenuAction at
        // element 8 gives action 4.
        ButtonId actionIndex = ButtonId.Up;

        if( aTable == null )
            aTable = m_pJoyIniString;

        for (int i = 0; i < aTable.Length; i += 2)
        {
            if (aTable[i] == entry)
            {
                actionIndex = (ButtonId)(i / 2);
                break;
            }
        }

        // The action index picks which pairs can conflict. Actions 4..6 are checked against pairs
        // 0..6, actions 8..11 against pairs 0..11, actions 21 and above against pair 21 to the
        // end, and all others against pairs 0..20.
        bool cIsJoystick = (int)actionIndex >= 4 && (int)actionIndex <= 6;
        bool cIsJoystickEx = (int)actionIndex > 6 && (int)actionIndex < 21;
        bool cIsJoystickExEx = (int)actionIndex >= 21;
        bool cIsOrientedButton = (int)actionIndex >= 8 && (int)actionIndex <= 11;

        // cBegin matches the pair index only when the scan starts at pair 0, which is the only
        // case where it is read.
        ButtonId cBegin = ButtonId.Up;
        bool changed = false;
        int tableIndex = cIsJoystickExEx ? 42 : 0;

        int stopIndex;
        if (cIsJoystick)
            stopIndex = 14;
        else if (cIsOrientedButton)
            stopIndex = 24;
        else if (cIsJoystickExEx)
            stopIndex = aTable.Length;
        else
            stopIndex = 42;
        // A shorter table (the base game's eight actions) ends the search at its end.
        stopIndex = Math.Min(stopIndex, aTable.Length);

        // With the default eight-pair tables and entry Menu (action 7), the scan stops at 16 and
        // skips pairs 4..6, so only Up, Down, Left, Right and Menu are compared. Every match other
        // than the entry itself is overwritten, unlike the Keys0 path, which stops at the first.
        for (int j = tableIndex; j < stopIndex; j += 2, ++cBegin)
        {
            // Actions 7..20 skip pairs 4..6, and also skip pairs 8..11 unless the action is one of
            // those.
            if (cIsJoystickEx)
            {
                if (((int)cBegin >= 4 && (int)cBegin <= 6) || (!cIsOrientedButton && (int)cBegin >= 8 && (int)cBegin <= 11))
                    continue;
            }

            // The current value is read with the table default, so an entry never written still
            // conflicts through its default.
            string tmpVal = GameUtils.Config.GetString2(section, aTable[j], aTable[j + 1]);

            if (tmpVal.Equals(lookVal, StringComparison.OrdinalIgnoreCase))
            {
                if (forceReset || !aTable[j].Equals(entry, StringComparison.OrdinalIgnoreCase)) // conflicting keys must be cleared
                {
                    GameUtils.Config.SetString(section, aTable[j], setVal);
                    changed = true;
                }
            }
        }

        return changed;
    }



    // Keyboard button configuration
    public virtual InputSlot.ButtonFlags GetButtonFlags(ButtonId aActionIndex)
    {
        // Base flags for an action: Left and Right are excluded from the device, and actions 0..3
        // carry the Mouse flag. The assert fails on every call of this base version.
        InputSlot.ButtonFlags value = (InputSlot.ButtonFlags)0;

        DebugAssert.Assert(false, "CGameTe. should be called instead !");

        if (aActionIndex == ButtonId.Left || aActionIndex == ButtonId.Right)
        {
            value |= InputSlot.ButtonFlags.ExcludedFromDevice;
        }

        if ((int)aActionIndex <= 3)    // Mouse stuff
        {
            value |= InputSlot.ButtonFlags.Mouse;
        }

        return value;
    }
    /// <summary>
    /// Base parameter for every action: the assert fails, then 0 is returned.
    /// </summary>
    public virtual int GetButtonParam(ButtonId aActionIndex)
    {
        DebugAssert.Assert(false, "CGameTe. should be called instead !");
        return (0);
    }
    /// <summary>
    /// ConfigureInterface places the three extra mouse buttons at this action index and the two
    /// after it.
    /// </summary>
    public virtual int GetButtonCount()
    {
        return 8;
    }

    //
    public static string GetSectionName(InputIndex aIndex)
    {
        // Keyboard slots get KeysN plus a digit counted from Keyboard1. Any other non-mouse slot
        // gets JoyN plus its slot index minus 3 as a 1-based digit, so slot 5 gives JoyN3.
        switch (aIndex)
        {
            case InputIndex.Mouse:  // Mouse
                {
                    return "Mouse";
                }
            case InputIndex.Keyboard1:
	        case InputIndex.Keyboard2:  // Keys
                {
                    return es_KeyboardSection + (char)('1' + (aIndex - InputIndex.Keyboard1));
                }
            default:
                {
                    int joyNum = ((int)aIndex - 3);
                    return es_JoystickSection + (char)('1' + joyNum);
                }
        }
    }

    // Config controls
    void ConfigureInterface(CTooInterface aCTI, InputIndex aInterfaceIndex)
    {
        // Rebuilds one slot's bindings from the config and calls BuildStates once all bindings are
        // set.
        string section = GetSectionName(aInterfaceIndex);

        switch (aInterfaceIndex)
        {
            case InputIndex.Mouse:      // Mouse
                {
                    // The mouse axes drive the four directions, Y for up and down and X for left
                    // and right, with the boolean choosing the side of the axis.
                    aCTI.SetAxisBinding(0, "Mouse Y",  true, GetButtonFlags(ButtonId.Up), 0);   // Up
                    aCTI.SetAxisBinding(1, "Mouse Y",  false, GetButtonFlags(ButtonId.Down), 0);   // Down
                    aCTI.SetAxisBinding(2, "Mouse X",  true, GetButtonFlags(ButtonId.Left), 0);   // Left
                    aCTI.SetAxisBinding(3, "Mouse X",  false, GetButtonFlags(ButtonId.Right), 0);   // Right

                    // Actions 4..7 take mouse buttons 0, 1, 3 and 4, because j steps over 2 when
                    // it reaches it.
                    for(int i = 0, j = 0; i < 4; ++i, ++j)
                    {
                        if (j == 2)
                            ++j;

                        ButtonId index = (ButtonId)(4 + i);
                        aCTI.SetBinding((int)index, new InputBinding(j), GetButtonFlags(index) | InputSlot.ButtonFlags.ExcludedFromDevice, 0);
                    }

                    // The three actions after GetButtonCount (8..10 with the base count) take
                    // mouse buttons 0..2. Every mouse button binding is excluded from the device.
                    for (int i = 0, bid = GetButtonCount(); i < 3; ++i)
                    {
                        ButtonId index = (ButtonId)(bid + i);
                        aCTI.SetBinding((int)index, new InputBinding(i), GetButtonFlags(index) | InputSlot.ButtonFlags.ExcludedFromDevice, 0);
                    }
                }
                break;
            case InputIndex.Keyboard1:
	        case InputIndex.Keyboard2:
                {
                    // Pass 0 counts the valid key names in the '+'-joined value, warns about the
                    // rest and sizes keyCodes; pass 1 fills it in the same order. LeftControl+x
                    // gives two key codes, while a value with no valid name falls back to the
                    // table default as a single key.
                    for (int tKi = 0; tKi < m_NbInputButtons; tKi++)
                    {
                        KeyCode tKc;

                        string tButton = GameUtils.Config.GetString2(section, m_pKeyIniString[tKi * 2], m_pKeyIniString[tKi * 2 + 1]);
                        string[] separateButton = GameUtils.SplitTokens(tButton, '+');

                        InputBinding kiz = new InputBinding();

                        for (int i = 0; i < 2; i++)
                        {
                            int c = 0;
                            for (int k = 0; k < separateButton.Length; k++)
                            {
                                string key = separateButton[k];
                                if (!InputState.KeyCodesByName.TryGetValue(key, out tKc))
                                {
                                    if (i == 0)
                                    {
                                        UnityEngine.Debug.LogWarningFormat("Warning: '{0}' isn't a key name (for [{1}]->{2})", key, section, m_pKeyIniString[tKi * 2]);
                                    }
                                    continue;
                                }
                                if (i == 1)
                                    kiz.keyCodes[c] = (int)tKc;

                                c++;
                            }

                            if (i == 0)
                            {
                                if (c > 0)
                                    kiz.keyCodes = new int[c];
                                else
                                {
                                    InputState.KeyCodesByName.TryGetValue(m_pKeyIniString[tKi * 2 + 1], out tKc);
                                    kiz.Set(tKc);
                                    break; // nothing else to setup
                                }
                            }
                        }

                        aCTI.SetBinding(tKi, kiz, GetButtonFlags((ButtonId)tKi), GetButtonParam((ButtonId)tKi));
                    }
                }
                break;
            default:          // Joysticks
                {
                    // Joystick slots are re-enabled here; RefreshControllerList may disable them
                    // again for device names on the ignore list.
                    aCTI.enabled = true;

                    for (int tKi = 0; tKi < m_NbInputButtons; tKi++)
                    {
                        string tTag = m_pJoyIniString[tKi * 2];
                        string tButton = GameUtils.Config.GetString2(section, tTag, m_pJoyIniString[tKi * 2 + 1]);

                        if (tButton == "0")     // In such a case allow fallback to core button
                            tButton = m_pJoyIniString[tKi * 2 + 1];

                        string[] separateButton = GameUtils.SplitTokens(tButton, '+');

                        InputBinding kiz = new InputBinding();

                        for (int i = 0; i < 2; i++)     // 1st pass counts, 2nd pass fills
                        {
                            int axis = 0;
                            int btn = 0;

                            for (int k = 0; k < separateButton.Length; k++)
                            {
                                string key = separateButton[k];
                                // Button numbers are 1-based in the INI and stored 0-based, so
                                // Button 3 is stored as 2.
                                if (GameUtils.StartsWithAt(key, "Button ", 0) == true)
                                {
                                    if (i == 1)
                                        kiz.keyCodes[btn] = GameUtils.ParseLeadingInt(key, "Button ".Length) - 1;

                                    btn++;
                                }
                                else
                                {
                                    // Axis tokens store the axis number signed by direction:
                                    // AnalogAxeNeg 2 gives -2 and AnalogAxePos 1 gives 1. Both
                                    // prefixes have 13 characters, so one length skips either.
                                    if (GameUtils.StartsWithAt(key, "AnalogAxeNeg ", 0) == true)
                                    {
                                        if (i == 1)
                                            kiz.axisIndices[axis] = -GameUtils.ParseLeadingInt(key, "AnalogAxeNeg ".Length);
                                    }
                                    else if (GameUtils.StartsWithAt(key, "AnalogAxePos ", 0) == true)
                                    {
                                        if (i == 1)
                                            kiz.axisIndices[axis] = GameUtils.ParseLeadingInt(key, "AnalogAxeNeg ".Length);
                                    }
                                    else
                                    {
                                        if (i == 0)
                                        {
                                            UnityEngine.Debug.LogWarningFormat("Warning: '{0}' in '{1}/{2}' is not a Type of axis", key, section, tTag);
                                        }

                                        // An unknown token cancels the increment below, so it
                                        // takes no axis slot; the warning is logged in pass 0
                                        // only.
                                        axis--;
                                    }

                                    axis++;
                                }
                            }

                            if (i == 0)
                            {
                                // A binding with no valid token falls back to the default one, as "0" does.
                                if (btn == 0 && axis == 0 && tButton != m_pJoyIniString[tKi * 2 + 1])
                                {
                                    tButton = m_pJoyIniString[tKi * 2 + 1];
                                    separateButton = GameUtils.SplitTokens(tButton, '+');
                                    i = -1;
                                    continue;
                                }
                                // Arrays are allocated only for the kinds that were counted, so
                                // Button 1+AnalogAxeNeg 2 gets one key code and one axis.
                                if (btn > 0)
                                    kiz.keyCodes = new int[btn];
                                if (axis > 0)
                                    kiz.axisIndices = new int[axis];
                            }
                        }

                        aCTI.SetBinding(tKi, kiz, GetButtonFlags((ButtonId)tKi), GetButtonParam((ButtonId)tKi));
                    }
                }
                break;
        }

        aCTI.BuildStates();
    }

    // Configure deadZone etc.
    public static void ApplyDeadZones(float deadZone = -1f)
    {
        // A negative argument reads each joystick's JoyNX section, where values are percentages:
        // DeadZone 35 becomes 0.35 and AimDeadZone 50 becomes a sensitivity of 0.5. Any other
        // argument sets every joystick's dead zone directly and leaves sensitivity alone.
        for (InputIndex gki = InputIndex.Joystick1; (int)gki < 9; gki = (InputIndex)((int)gki + 1))
        {
            if (deadZone < 0f)
            {
                string cIniGroup = "Joy" + ((int)gki - (int)InputIndex.Joystick1 + 1) + "X";

                m_pAttachedInput[(int)gki].deadZone = GameUtils.Config.GetFloat(cIniGroup, "DeadZone", 35.0f) * 0.01f;
                m_pAttachedInput[(int)gki].sensitivity = GameUtils.Config.GetFloat(cIniGroup, "AimDeadZone", 50.0f) * 0.01f;
            }
            else
                m_pAttachedInput[(int)gki].deadZone = deadZone;
        }
    }
    // Called when a Joystick is plugged in
    public static void OnControllerConnected(ControllerStatusChangedEventArgs a)
    {
        UnityEngine.Debug.LogFormat( "Info: the controller '{0}' was just connected (Id = {1} ; Type = {2})", a.name, a.controllerId, a.controllerType );

        // Events during StartGame are dropped, because StartGame's own slot setup takes those
        // controllers.
        if( m_Initializing != InitState.Ready )
            return;

        string[] xi = Input.GetJoystickNames();

        // Every joystick slot is reconfigured, not just the new one, because which slots alias
        // slot 3 depends on how many joysticks Unity now lists.
        for (InputIndex i = InputIndex.Joystick1; (int)i < 9; i = (InputIndex)((int)i + 1))
        {
            CTooInterface aliasJoy = null;

            if ((int)i >= 4 && (int)i < 9 && (int)i - 3 >= xi.Length)       // Joy 1..5
                aliasJoy = m_pAttachedInput[3];

            m_pAttachedInput[(int)i].Configure(aliasJoy);
            m_pAttachedInput[(int)i].BuildStates();
        }

        RefreshControllerList();

        // When exactly one joystick is found, m_Menu is MenuScreen.None and no in-game menu is
        // open, the generic message menu opens with argument 5.
        if (m_Menu == MenuScreen.None
            && MenuManager.IsInGameMenu == false
            && CTooInterface.JoystickFallback == 1 )
        {
            MenuManager.OpenMenu( "MessageGeneric",5,0,0,0,0, MenuManager.OpenFlags.PlaySound);
        }
    }

    // Called when a Joystick is unplugged
    public static void OnControllerDisconnected(ControllerStatusChangedEventArgs a)
    {
        // Only logs; the slots keep their configuration until the next connect event or settings
        // refresh.
        UnityEngine.Debug.LogFormat( "Info: the controller '{0}' was just disconnected (Id = {1} ; Type = {2})", a.name, a.controllerId, a.controllerType );
    }

    // Refresh the names and types of the connected joysticks
    public static void RefreshControllerList()
    {
        string[] xi = Input.GetJoystickNames();

        string playerLabelList = "Controllers found: ";

        // JoystickFallback is the number of joysticks seen: Rewired's count when Rewired is
        // enabled, otherwise the length of Unity's name list.
        CTooInterface.JoystickFallback = CTooInterface.JoystickEnabled ? ReInput.controllers.Joysticks.Count : (xi != null ? xi.Length : 0);

        if (CTooInterface.JoystickFallback == 0)
        {
            playerLabelList += "None";
        }

        // Controller/Ignore holds space-separated name fragments, lowercased before use; a device
        // whose name contains one is disabled below.
        string[] terms = GameUtils.SplitTokens(GameUtils.Config.GetString2("Controller", "Ignore", "wheel pedal handbrake throttle").ToLowerInvariant(), ' ');
        string noControllerName = MenuManager.GetLocalizedString("NoController", true, false);
        // Covers the six joystick slots 3..8, with t as the joystick number minus one.
        for (int t = 0; t < 6; t++)
        {
            CTooInterface aliasJoy = m_pAttachedInput[t + 3];

            // The name comes from Rewired when the slot is bound to a Rewired joystick. Otherwise
            // it comes from Unity's list at the same index, or index 0 when the list is shorter,
            // and it is null when no joystick is seen.
            string s = CTooInterface.JoystickEnabled && aliasJoy.isJoystick ? ((Rewired.Controller)aliasJoy.joystickState.joystick).name : (CTooInterface.JoystickFallback > 0 ? xi[t < xi.Length ? t : 0] : null);

            if (s != null)
            {
                bool connected = CTooInterface.JoystickEnabled ? t < ReInput.controllers.Joysticks.Count : t < xi.Length;

                string name = s;

                // A bare generic XInput name shorter than 19 characters is replaced by Unity's
                // name at the same index when that is non-empty. On Steam, a missing or empty
                // Unity name shows the localized no-controller text instead. The ignore test uses
                // name, which keeps the device name even when s becomes that text.
                if (s.ToLowerInvariant().Contains("xinput gamepad") && s.Length < "xinput gamepad".Length + 5)
                {
                    if (xi.Length == 0)
                    {
                        if (m_Steam)
                            s = noControllerName;
                    }
                    else
                    {
                        string xis = xi[t < xi.Length ? t : 0];

                        if (xis.Length > 0)
                        {
                            name = s = xis;
                        }
                        else if (m_Steam)
                            s = noControllerName;
                    }
                }

                aliasJoy.DeviceName = s;

                // Only connected slots go into the log line, and the first one gets no separator.
                if (connected)
                {
                    if (t > 0)
                    {
                        playerLabelList += " - ";
                    }

                    playerLabelList += string.Format("#{0} {1}", t + 1, s);

                    if (CTooInterface.JoystickEnabled && t < xi.Length)
                    {
                        playerLabelList += string.Format(" ({0})", xi[t]);
                    }
                }

                string lowerName = name.ToLowerInvariant();

                // The slot is enabled unless its name contains an ignore term; with the default
                // list, a device named Racing Wheel is disabled.
                aliasJoy.enabled = true;

                for (int i = 0; i < terms.Length; ++i)
                {
                    if (lowerName.Contains(terms[i]))
                    {
                        aliasJoy.enabled = false;

                        if (connected)
                        {
                            playerLabelList += " [Ignored]";
                        }

                        break;
                    }
                }
            }
            else
                s = noControllerName;

            // Intern/JoyNameN and JoyN's TypeUsed are written for every slot, including empty
            // ones.
            char joynum = (char)('1' + t);
            GameUtils.Config.SetString("Intern", "JoyName" + joynum, s);

            int joyType = aliasJoy.DetectJoyType(GameUtils.Config.GetInt(es_JoystickSection + joynum, "Type", 0, true),
                                      "JoyTypeTag", "JoyTypeAuto");

            GameUtils.Config.SetDouble(es_JoystickSection + joynum, "TypeUsed", joyType);
        }

        // The summary is logged during StartGame's setup, not on later refreshes.
        if (m_Initializing != InitState.Ready)
            UnityEngine.Debug.Log(playerLabelList);
    }

    // Setup all input interfaces
    public void ApplyInputSettings()
    {
        if (!m_CanInitInterface)
            return;

        // All nine slots are rebuilt from the config first, so players switched below pick up
        // fresh bindings.
        for(InputIndex i = InputIndex.Mouse; (int)i < 9; i = (InputIndex)((int)i + 1))
            ConfigureInterface(m_pAttachedInput[(int)i], i);

        // Finally SWITCH controller
        for (int c = 0; c < m_pInput.Length; c++)
        {
            // Controller/Player1..Player9 name the slot each player uses, defaulting to c+1 and
            // clamped to 0..8, so player 1 defaults to slot 1 and player 2 to slot 2.
            string section = "Player" + (char)('1' + c);
            int useController = Mathf.Clamp(GameUtils.Config.GetInt("Controller", section, c + 1, true), 0, 8);

            m_pInput[c] = m_pAttachedInput[useController];
        }

        // Dead zones are read from the config only when m_Menu isn't MenuScreen.None.
        if (m_Menu != MenuScreen.None)
            ApplyDeadZones(-1f);

        RefreshControllerList();

        InputState.cuf(GameUtils.Config);
    }

    // Reload the tracked entries from the current config
    public static void RefreshIniEntries()
    {
        // Rebinds each tracked entry by section and key, so after the config is reloaded or
        // replaced it no longer points into the old file. A missing entry is created with 0,
        // whatever default it was first made with.
        CIniEntry c = m_pTrackEntryStack.First as CIniEntry;

        while ( c != null)
        {
            c.Entry2 = GetOrCreateIniEntry(c.SectionName, c.KeyName, 0);

            c = c.Next as CIniEntry;
        }
    }
    public static void InitSound()
    {
        UnityEngine.Debug.Log("\n=====> Sound init <=====\n");

        // Reads SoundOn and loads the music lists only on the first call, while list 0 is still
        // null. Volumes are then read through the live instance, so a derived LoadVolumes is used.
        m_SoundFx = false;
        m_NbSound = 0;

        m_SoundFx = GameUtils.Config.GetBool("Sound", "SoundOn", true);

        if (m_pMusicFile[0] == null)
        {
            int c;
            IniFile fob = new IniFile("Specifics/Ini/Music.ini", true, false);
            for (c = 0; c < m_NbMusic; c++)
            {
                LoadMusicFiles(c, fob);
            }
        }

        m_pCurrent.LoadVolumes();

        bool previewMusicOn = m_MusicOn;
        m_MusicOn = GameUtils.Config.GetBool("Sound", "MusicOn", true);

        // The XOR is true only when MusicOn changed since the last call. Turning music on replays
        // the remembered track with its loop flag, and turning it off stops playback. On the first
        // call m_MusicOn is still false, so an enabled config counts as a change.
        if (m_MusicOn ^ previewMusicOn)
        {
            if (m_MusicOn)
            {
                if (m_CurrentMusic != MusicTrack.None)
                    PlayMusic(m_CurrentMusic, m_MusicLoop);
            }
            else
            {
                StopMusic();
            }
        }
    }

    public virtual void OnBeforeInit()
    {
    }

    public virtual void LoadVolumes()
    {
        // Missing entries default to full volume.
        m_FxVolume = Mathf.Clamp01(GameUtils.Config.GetFloat("Sound", "FxVolume", 1f));
        m_MenuVolume = Mathf.Clamp01(GameUtils.Config.GetFloat("Sound", "MenuVolume", 1f));
    }

    public static void UpdateMusicVolume()
    {
        // With music off it only stops playback. Otherwise it stores MusicVolume (default 0.8),
        // and the playing channel's source takes SoundManager's current volume at once.
        if (!m_MusicOn)
        {
            SoundManager.StopMusic();
            return;
        }

        SoundManager.MusicVolume = GameUtils.Config.GetFloat("Sound", "MusicVolume", 0.8f);

        var samples = SoundManager.GetMusicChannel();
        samples.Source.volume = SoundManager.GetCurrentVolume();
    }

    public virtual bool ApplyScreenSettings()
    {
        return ApplyResolution(false);
    }

    // Set Resolution from the [Display] section
    public bool ApplyResolution(bool aStartingTime = false)
    {
        // Fullscreen is the inverse of Display/Window; the defaults are 1280×720, windowed, at 60
        // Hz.
        Screen.SetResolution(GameUtils.Config.GetInt("Display", "Width", 1280, true),
                             GameUtils.Config.GetInt("Display", "Height", 720, true),
                             !GameUtils.Config.GetBool("Display", "Window", true),
                             GameUtils.Config.GetInt("Display", "RefreshRate", 60, true));

        return true;
    }

    //
    public virtual bool ApplyQuality(bool aStartingTime = false, int aLevel = -1)
    {
        // At startup the level Unity already uses is stored in the config and not changed.
        if (aStartingTime)
        {
            GameUtils.Config.SetDouble("3dEngine", "Quality", QualitySettings.GetQualityLevel());
        }
        else
        {
            // SetQualityLevel brings the new level's own shadow distance, so the current distance
            // is saved and put back.
            float tSDistance = QualitySettings.shadowDistance;
            QualitySettings.SetQualityLevel(aLevel >= 0 ? aLevel : GameUtils.Config.GetInt("3dEngine", "Quality", 4, true));
            QualitySettings.shadowDistance = tSDistance;
        }

        // The anisotropic minimum grows with quality: level 4 gives 1 + 4/2 = 3, with 16 as the
        // maximum.
        Texture.SetGlobalAnisotropicFilteringLimits(1 + QualitySettings.GetQualityLevel() / 2, 16);

        // Vsync follows Display/VSync only when the frame cap is 60 or more, or negative, matching
        // StartGame, which turns vsync off below 60.
        if (Application.targetFrameRate >= 60 || Application.targetFrameRate < 0)
            QualitySettings.vSyncCount = GameUtils.Config.GetBool("Display", "VSync", true) ? 1 : 0;

        return true;
    }

    public virtual void OnGameReady()
    {
    }

    public virtual bool ChangeScene(string sceneName)
    {
        // Returns false and does nothing when the scene is already active. Otherwise the
        // name-to-object map is emptied before the load starts.
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != sceneName)
        {
            if (m_StringToSceneGameObject == null)
                m_StringToSceneGameObject = new Dictionary<string, C3dMenuObject>();
            else
                m_StringToSceneGameObject.Clear();
            StartCoroutine(LoadSceneCoroutine(sceneName));

            return true;
        }
        return false;
    }

    public virtual void OnSceneChanged(string sceneName)
    {
    }

    //
    public IEnumerator LoadSceneCoroutine(string Name)
    {
        // Yields one frame before loading, so the load starts on the next frame.
        yield return null;

        UnityEngine.SceneManagement.SceneManager.LoadScene(Name);
    }

    // Get & Update
    public static void ProcessInputs(bool aForceUpdate = false)
    {
        // Skipped while MenuManager is processing unless aForceUpdate is set.
        if (MenuManager.IsProcessing && !aForceUpdate)
            return;

        InputState.cuk();

        for(InputIndex i = InputIndex.Mouse; (int)i < 9; i = (InputIndex)((int)i + 1))
        {
            CTooInterface lAttachedController = m_pAttachedInput[(int)i];

            // Disabled slots, such as controllers on the ignore list, are not polled.
            if (lAttachedController.enabled)            // Update only what needed
                lAttachedController.Poll();
        }

        // Restarts music that stopped while a track is wanted; ResumeMusic picks a new file only
        // for non-looping music.
        if (m_MusicOn
            && m_CurrentMusic != MusicTrack.None
            && SoundManager.IsMusicPlaying() == false)
        {
            ResumeMusic(m_CurrentMusic);
        }
    }

    public static IniFile CreateIni( string profileName = m_DefaultIni )
    {
        return new IniFile(profileName, true, false);
    }

    public class MenuRule
    {
        /// <summary>
        /// Rules are read in order. A rule with a Section starts a group and sets the section and
        /// entry for the following rules whose Section is null. Priority is the highest stored
        /// version the rule still applies to.
        /// </summary>
        public int Priority;
        public string Section;
        public string Entry;
        public string DefaultValue;
        /// <summary>
        /// Takes the value from the parent INI, and only when the player file already has the
        /// entry.
        /// </summary>
        public bool FromSecondIni;
    }

    // Apply changes to current INI file config
    // Returning true means the config changed and that is should be serialized to disk immediately!
    public static bool ApplyMenuRules(IniFile fob, MenuRule[] pTable, uint aNew, string logEntry)
    {
        // The stored version in Menu/<logEntry> gates the update, so nothing runs when it is at or
        // above aNew. Otherwise aNew is stored at the end whether or not any rule changed a value.
        int iVersion = GameUtils.Config.GetInt("Menu", logEntry, 0, true);

        if (iVersion >= aNew)
            return false;

        bool result = false;

        string section = null;
        string entry = null;

        // Stored versions above 23450101 are divided by 10 before comparison, so 123456789 becomes
        // 12345678.
        if (iVersion > 23450101)
            iVersion /= 10;

        for (int t = 0; t < pTable.Length; t++)
        {
            MenuRule pValues = pTable[t];

            if (pValues.Section != null)
            {
                section = pValues.Section;
                entry = pValues.Entry;
            }

            // A rule is skipped when the next rule in its group also covers the stored version, so
            // only the last covering rule in a run applies. With stored 5 and priorities 10, 8, 3:
            // 10 is skipped because 8 covers 5, 8 applies, and 3 doesn't cover.
            if (iVersion <= pValues.Priority)
            {
                if (t < pTable.Length - 1 && pTable[t + 1].Priority >= 0
                        && pTable[t + 1].Section == null // new section header can't be an upper bound !
                        && iVersion <= pTable[t + 1].Priority)
                    continue;

                string cPrevious = GameUtils.Config.GetString2(section, entry, null);

                // Values the player changed are kept. A value is written only when the entry is
                // missing, the rule has no default, or the entry still equals the rule's default.
                if (cPrevious == null || pValues.DefaultValue == null || cPrevious.Equals(pValues.DefaultValue, StringComparison.OrdinalIgnoreCase))
                {
                    if (pValues.FromSecondIni)
                    {
                        // Ignore if not in our ini
                        if (cPrevious == null)
                            continue;

                        if (GameUtils.Config.Parent == null)
                            GameUtils.Config.Parent = new IniFile("Specifics/Ini/GameSys.ini", true, false);
                    }

                    // The new value comes from fob or the parent, and falls back to the rule's
                    // default when that source has none.
                    string val = (pValues.FromSecondIni ? GameUtils.Config.Parent : fob).GetString2(section, entry, null);

                    GameUtils.Config.SetString(section, entry, val != null ? val : pValues.DefaultValue);

                    result = true;
                }
            }
        }

        GameUtils.Config.SetULong("Menu", logEntry, aNew);

        return result;
    }

    public virtual bool ApplyDefaultOverrides(IniFile fob)
    {
        return false; // if true then game will serialize the new setup
    }

    // Fill the player config with the missing default values
    public static void SyncDefaultIni()
    {
        if( GameUtils.Config.SectionList.Count == 0 )   // The player INI file had never been written to before.
        {
            // The file on disk is seeded with Default.ini's raw text and reloaded, so no
            // entry-by-entry merge is needed.
            ModFile file = ModFile.CreateTextFile(ModFile.ResolvePath(GameUtils.Config.FilePath, true), true);

            file.WriteString(ModFile.ReadTextFile("Specifics/Ini/Default.ini", false));

            ModFile.Close(ref file);

            GameUtils.Config.Load(GameUtils.Config.FilePath, true, false, false);

            return;
        }

        // Otherwise each entry missing from the player file is added from Default.ini, walking the
        // sections from last to first and the entries in file order.
        IniFile dfob = new IniFile("Specifics/Ini/Default.ini", true, false);

        bool default_value_was_added = false;

        IniFile.CSection ki = dfob.LastSection();

        while (ki != null)
        {
            IniFile.CSection iniSection = GameUtils.Config.GetSection(ki.Name, false, true);
            IniFile.CEntry e = ki.FirstEntry;

            while (e != null)
            {
                IniFile.CEntry iniEntry = iniSection != null ? iniSection.FindEntry(e.Key, false) : null;

                if (iniEntry == null)
                {
                    if (e.Value != null)
                        GameUtils.Config.SetString(ki.Name, e.Key, e.Value);
                    else
                        GameUtils.Config.SetDouble(ki.Name, e.Key, e.NumericValue);

                    // Additions to a section marked IsReplaced don't cause a save by themselves.
                    if (iniSection == null || !iniSection.IsReplaced)
                        default_value_was_added = true;
                }
                e = (IniFile.CEntry)e.Next;
            }
            ki = ki.Previous as IniFile.CSection;
        }

        // The derived override also sees the default file; any change from either leads to a
        // single save and reload.
        default_value_was_added |= m_pCurrent.ApplyDefaultOverrides(dfob);

        if (default_value_was_added)
        {
            GameUtils.Config.Save(null);
            GameUtils.Config.Load(GameUtils.Config.FilePath, true, false, false);
        }
    }

    // Fill m_pMusicFile[aIndex] with the music files found, return their count
    public static int LoadMusicFiles(int aIndex, IniFile fob)
    {
        // Each entry in the kind's section holds a comma list of files, and a leading '+' item
        // puts the rest under <kind>/. In section Game, entries a.ogg,b.ogg and +,c.ogg count 2 +
        // 1 = 3 and give a.ogg, b.ogg and Game/c.ogg. Entries with empty values are skipped in
        // both passes, keeping the counts equal.
        IniFile.CSection section = fob.GetSection(m_pMusicMask[aIndex], false, false);

        m_pMusicFile[aIndex] = null;

        for (int i = 0; i < 2; i++) // 1st pass counts, 2nd pass fills
        {
            int nb = 0;

            if (section != null)
            {
                IniFile.CEntry ei = section.FirstEntry;
                while (ei != null)
                {
                    if (ei.Value != null && ei.Value.Length > 0)
                    {
                        string[] list = GameUtils.SplitTokens(ei.Value, ',');

                        if (i == 1)
                        {
                            string sub_path = string.Empty;
                            int start_i = 0;
                            if (list.Length > 0 && list[0] == "+")
                            {
                                start_i = 1;
                                sub_path = m_pMusicMask[aIndex] + '/';
                            }
                            for (; start_i < list.Length; start_i++)
                            {
                                m_pMusicFile[aIndex][nb++] = sub_path + list[start_i];
                            }
                        }
                        else
                        {
                            nb += list.Length;
                            if (list.Length > 0 && list[0] == "+") // '+' as first item means the files are in the music sub folder
                                nb--;
                        }
                    }
                    ei = (IniFile.CEntry)ei.Next;
                }
            }

            // End of 1st pass
            if (i == 0)
            {
                // Allocated after counting even when nothing was found, so a missing section gives
                // an empty array.
                m_pMusicFile[aIndex] = new string[nb];
            }
        }

        if (m_pMusicFile[aIndex] == null)
        {
            m_pMusicFile[aIndex] = new string[0];
        }

        return m_pMusicFile[aIndex].Length;
    }

    // Change this to your game logic
    public virtual bool IsLocalPlayerActive(int aCI = 0)
    {
        if (m_DemoMode == DemoMode.gjv)   // Auto-play: never show interfaces
            return false;

        // True when any active player's slot is slot 0.
        for (int i = 0; i < m_NbPlayer; i++)
            if (m_pInput[i] == m_pAttachedInput[0])
                return true;

        return false;
    }

    //
    public static bool OpenMenu(string menuTodo = "InGame", float aExtraLoadScreen = 0)
    {
        // If InitMenus left m_Menu at MenuScreen.gkf, menus are initialised again without the
        // first menu before the lookup.
        if (m_Menu == MenuScreen.gkf)
            InitMenus(0, false);

        CMenu m = MenuManager.FindMenu(menuTodo);
        if (m != null)
        {
            m_Menu = MenuScreen.None;
            // The random state is saved only while the game isn't paused.
            if (!m_Pause)
                m_Random.SaveState();

            m.AcquireSlot();

            // The menu's first entry gets aExtraLoadScreen through its slot.
            m.CurrentSlot.SetEntryNumber(0, aExtraLoadScreen);

            m.Flags |= CMenu.MenuFlags.InGame;

            MenuManager.SetActiveMenu(m, MenuManager.OpenFlags.PlaySound);

            // LastInputTime is set half a second ahead of now.
            MenuManager.LastInputTime = GameUtils.TotalTime + 0.5;

            ProcessInputs();

            // Inputs are polled once more and Unity's input axes are reset, so the new menu starts
            // with zeroed axes.
            Input.ResetInputAxes();

            return true;
        }

        return false;
    }

    public static void ResetMenuTime()
    {
        MenuManager.LastInputTime = GameUtils.TotalTime;
    }

    // 1st time run
    public virtual void MarkFirstRun()
    {
        // Clears 3dEngine/1stTime so later launches skip this, and sets Intern/1stLaunch for this
        // session.
        m_1stTimeRun = true;
        GameUtils.Config.SetBool("3dEngine", "1stTime", false);
        GameUtils.Config.SetBool("Intern", "1stLaunch", true);
    }

    public virtual void OnStart()
    {
    }

    public virtual bool CanQuit(string TypeOfMusic = null, string pPlayListFile = null, bool pPlayListIncluded = true)
    {
        return true;
    }

    public virtual bool Stop(string TypeOfMusic = null)
    {
        return true;
    }

    public virtual bool CanStart()
    {
        return true;
    }

    // Profile/SubFolder/FileBaseName
    public static string GetProfilePath(string pFileBaseName, string subFolder = null)
    {
        // Creates the profile folder and any subfolder on the way, so ("save.dat", "Replays")
        // gives <profile>/Replays/save.dat.
        string getPath = m_Profile;
        ModFile.CreateDirectory(getPath);
        getPath += "/";

        if (subFolder != null && subFolder.Length > 0)
        {
            getPath += subFolder;
            ModFile.CreateDirectory(getPath);
            getPath += "/";
        }

        getPath += pFileBaseName;

        return getPath;
    }

    public void ReleaseMenus()
    {
        // Restores MenuManager's backups and refreshes the manager before the reference is
        // dropped.
        MenuManager.RestoreBackups();

        m_pMenuManager?.Refresh();

        m_pMenuManager = null;
    }
    public virtual void OnExit()
    {
        // Override to save the game's custom configuration
    }
    public static string DetectLanguage()
    {
        // The stored Menu/Language is kept when it is set (neither null nor "0") and Steam's
        // language hasn't changed since it was stored. That holds when Steam reports the same
        // value as Menu/SteamLang, reports english with nothing stored, or isn't running.
        bool steam = (m_Steam && SteamManager.Initialized);

        string current_game_language = GameUtils.Config.GetString2("Menu", "Language", null);
        string current_steam_language = GameUtils.Config.GetString2("Menu", "SteamLang", null);

        string steam_language = steam ? Steamworks.SteamApps.GetCurrentGameLanguage() : null;
        bool defined = current_game_language != null && current_game_language != "0";
        if (defined)
        {
            if (steam_language == current_steam_language ||
                (steam_language == "english" && current_steam_language == null) ||
                steam_language == null)
                return current_game_language;
        }
        // Otherwise the language is rebuilt: English by default, replaced by the last LanguageTags
        // row that matches the system language.
        if (!defined) current_game_language = "English";

        UnityEngine.Debug.LogFormat("Application.systemLanguage = {0}\n", Application.systemLanguage);

        string localized_game_language = null;

        for (int i = 0; i < LanguageTags.Length; ++i)
        {
            if (LanguageTags[i].SystemLanguage == Application.systemLanguage)
            {
                current_game_language = LanguageTags[i].Game;
            }
            if (steam && LanguageTags[i].Steam == steam_language)
            {
                localized_game_language = LanguageTags[i].Game;
            }
        }

        // Steam's language wins when it maps to a row other than English, or to English after a
        // stored SteamLang has changed; it is then stored in SteamLang. Stored Deutsch with
        // SteamLang german, and Steam now french, returns Français.
        if (localized_game_language != null)
        {
            if (localized_game_language != "English" || (steam_language != current_steam_language && current_steam_language != null))
            {
                GameUtils.Config.SetString("Menu", "SteamLang", steam_language);
                current_game_language = localized_game_language;
            }
        }

        // Every path that gets here writes the result back to Menu/Language.
        GameUtils.Config.SetString("Menu", "Language", current_game_language);

        return current_game_language;
    }

    public static uint NormalizeBuild(uint version)
    {
        // To keep legacy behavior with old 8-digit version number
        if (version < 90001231)
            version *= 10;

        // For example, 1234567 becomes 12345670; values from 90001231 upward come back unchanged.
        return version;
    }

    // Build number and date as a string
    public static string GetBuildString()
    {
        // A sub-build above 90001231 that ends in 0 is divided by 10 first, which sends it to the
        // short format when it drops below the limit.
        uint subBuild = m_GameSubBuild;

        if (subBuild % 10 == 0 && subBuild > 90001231)
            subBuild /= 10;

        // Below 90001231 the sub-build splits as xxx.yy.zz, so 1234567 gives <build>-123.45.67.
        // From there on a last serial digit follows, so 123456789 gives <build>-1234.56.78-9.
        return (subBuild < 90001231) ? String.Format("{0:D}-{1:D}.{2:D}.{3:D}", m_GameBuild,
                                                                                subBuild / 10000,
                                                                                subBuild / 100 % 100,        // Month
                                                                                subBuild % 100               // Day
            )
        : String.Format("{0:D}-{1:D}.{2:D}.{3:D}-{4:D}", m_GameBuild,
                                                                                subBuild / 100000,           // Year 
                                                                                subBuild / 1000 % 100,       // Month
                                                                                subBuild / 10 % 100,         // Day
                                                                                subBuild % 10                // Serial of the day
            );
    }

    public static void InitMenus(double fFirstFrameTime = 0, bool withFirstMenu = true)
    {
        // MenuScreen.gkf marks menus as initialising; OpenMenu runs this again when it still finds
        // that value.
        m_Menu = MenuScreen.gkf;

        // Version and build details are published as Intern entries before the menus load.
        GameUtils.Config.SetString("Intern", "GameVersion", m_GameVersion);
        GameUtils.Config.SetString("Intern", "GameUnityName", m_GameUnityName);
        GameUtils.Config.SetString("Intern", "GameBuild", GetBuildString());
        GameUtils.Config.SetULong("NW_Intern", "LocalGameBuild", m_GameBuild);
        GameUtils.Config.SetBool("Intern", "Trial", m_Trial);


        // Mod.ini's Mod/Name becomes Intern/Mod, or -1 when missing.
        m_ModIni = new IniFile("Mod.ini", false, false);
        GameUtils.Config.SetString("Intern", "Mod", m_ModIni.GetString2("Mod", "Name", "-1"));

        UnityEngine.Debug.Log("\n=====> Menu init <=====\n");

        m_pBigFont = new BigFontStyle("HugeChars");
        m_pBigFont.ImageMode = WidgetStyle.FontPosition.jok;

        GuiHelper.SetFont(m_pBigFont);

        // Everything in this block needs LoadMenus to succeed. On failure m_Menu stays
        // MenuScreen.gkf and m_Active isn't set here.
        if (m_pMenuManager.LoadMenus(m_pCurrent.m_MenuPath, "None"))
        {
            if (withFirstMenu)
            {
                m_DemoMode = DemoMode.gjt;
                m_Menu = MenuScreen.None;
                MenuManager.ProcessMenus();
                // Inside a menu action (Restart) ProcessMenus returns at once; the main menu opens here as it would there.
                if (MenuManager.CurrentMenu == null)
                    MenuManager.SetActiveMenu(MenuManager.FindMenu(MenuManager.MainMenuName), MenuManager.OpenFlags.PlaySound | MenuManager.OpenFlags.Relink);
                // From here on, Update runs every frame.
                m_Active = true;
                bool startOnDefaultProfile = GameUtils.Config.GetBool("Game", "ProfileStartUp", false);

                // Create the INI file of each profile folder that has none
                if (m_Steam)
                {
                    // On Steam, every profile folder other than Default and Demos that has no INI
                    // gets a copy of the current config.
                    string[] files = ModFile.GetDirectories("Profiles", "*", true, false, false);
                    foreach (string name in files)
                    {
                        string profile_name = ModFile.GetFileName(name);
                        if (!(profile_name.Equals("Default", StringComparison.OrdinalIgnoreCase) || profile_name.Equals("Demos", StringComparison.OrdinalIgnoreCase))
                            && !ModFile.FileExists(name + ".ini", true))
                        {
                            GameUtils.Config.Save(name + ".ini");
                        }

                    }
                }

                // On a first run that already finds profile INI files, the start switches to the
                // profile screen and sets Menu/Adv to 1.
                if (!startOnDefaultProfile && m_1stTimeRun)
                {
                    bool hasProfiles = ModFile.FindFiles(m_DataFolder + "Profiles", "*.ini", true, false, null, ModFile.FindMode.Files, false, false).Length > 0;

                    if (hasProfiles)
                    {
                        startOnDefaultProfile = true;
                        GameUtils.Config.SetDouble("Menu", "Adv", 1);
                    }
                }

                if (startOnDefaultProfile)
                {
                    // Without a Profile menu, the Settings menu opens on tab 5.
                    CMenu m = MenuManager.FindMenu("Profile");
                    if (m == null)
                    {
                        m = MenuManager.FindMenu("Settings");

                        GameUtils.Config.SetULong("Menu", "SettingsTab", 5);
                    }

                    if (m != null)
                    {
                        MenuManager.SetActiveMenu(m, MenuManager.OpenFlags.PlaySound);
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarning("Warning: menu 'Profile' not found\n");
                    }
                }

                if (m_Trial && m_MaxDayTrial != -1)
                {
                    // Days are whole OLE Automation dates. With 10 trial days, 3 days after the
                    // first marked launch leaves 7 and shows NagDayLeft, while 11 days after
                    // leaves -1 and shows TrialOver.
                    int today = (int)DateTime.Today.ToOADate();
                    // The trial's days count from the first start that finds no mark on this machine, which no
                    // new profile starts again.
                    if (UnityEngine.PlayerPrefs.GetInt("FirstLaunchDay", -1) < 0)
                        UnityEngine.PlayerPrefs.SetInt("FirstLaunchDay", today);
                    m_DayLeft = m_MaxDayTrial - (today - UnityEngine.PlayerPrefs.GetInt("FirstLaunchDay", today));
                    if (m_DayLeft >= 0)
                    {
                        CMenu n = MenuManager.FindMenu("NagDayLeft");

                        if (n != null)
                            MenuManager.SetActiveMenu(n, MenuManager.OpenFlags.PlaySound);
                    }
                    else
                    {
                        CMenu n = MenuManager.FindMenu("TrialOver");

                        if (n != null)
                            MenuManager.SetActiveMenu(n, MenuManager.OpenFlags.PlaySound);
                    }
                }
            }
            else
            {
                CMenu m = MenuManager.FindMenu(MenuManager.MainMenuName);
                // Without the first menu, the game owns the screen and the main menu only gets
                // OnEnter(false).
                m_Menu = MenuScreen.gkg;
                if (m != null)
                    m.OnEnter(false);
            }

            // Loop on Mod(s) to find the ones that want to init menus
            //
            if (ModFile.ModList != null )
            {
                // Mods are visited from last to first, and each Mod.ini may name a menu item whose
                // OnEnter actions run once the menus are loaded.
                WorkshopItem2 ModDir = ModFile.ModList.Last() as WorkshopItem2;

                while (ModDir != null)
                {
                    string iniMAybe = ModDir.RootPath + @"/Mod.ini";

                    if (ModFile.FileExists(iniMAybe, false) == true)
                    {
                        IniFile modIni = new IniFile(iniMAybe, true, false);

                        string menuFunctionInitCall = modIni.GetString2("Mod", "MenuInitFunction", null);
                        if (menuFunctionInitCall != null)
                        {
                            MenuItem aFctn = MenuManager.FindItemByName(menuFunctionInitCall);

                            if (aFctn != null)
                                MenuManager.ProcessItemActions(aFctn, ItemSlot.None, 0, MenuItem.ItemFlag.OnEnter, null, 0);
                            else
                                UnityEngine.Debug.LogWarningFormat("Warning: cannot find item '{0}' to init menus of Mod '{1}'\n", menuFunctionInitCall, ModFile.GetFileName(ModDir.RootPath));
                        }
                    }

                    ModDir = ModDir.Previous as WorkshopItem2;
                }
            }
        }

        // A negative start time, passed by StartGame when it started the timer, stops the timer
        // before the log line and measures from 0.
        if (fFirstFrameTime < 0)
        {
            GameUtils.Data.Stop();   // So that frame time start always close to 0
            fFirstFrameTime = 0;
        }

        UnityEngine.Debug.Log("CGameInit = " + (GameUtils.Data.ElapsedMilliseconds() - fFirstFrameTime).ToString("f1") + "ms\n");
    }

    //
    public virtual void CaptureCrashScreenshot()
    {
        // Crash captures keep the JPEG bytes in memory instead of writing a file.
        SaveScreenshot(null, true);
    }
    public virtual string GetScreenshotName()
    {
        return string.Empty;
    }
    public void SaveScreenshot(string filename = null, bool isForCrashLog = false)
    {
        // Off the main thread the request is only recorded, and Update starts the coroutine on its
        // next active frame; a second request before then overwrites the first.
        if (m_OnAnotherThread)
        {
            m_DoScreenShot = true;
            m_ScreenShotFileName = filename;
            m_ScreenShotForCrashLog = isForCrashLog;
        }
        else
            StartCoroutine(SaveScreenshotCoroutine(filename, isForCrashLog));
    }

    // Writes the generated .jpg file somewhere on your disk
    public IEnumerator SaveScreenshotCoroutine(string filename = null, bool isForCrashLog = false)
    {
        // We should only read the screen after all rendering is complete
        yield return new WaitForEndOfFrame();

        // Create a texture the size of the screen, RGB24 format
        Texture2D tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);

        // Read screen contents into the texture
        tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);

        // One more frame passes between reading the pixels and encoding them.
        yield return null;

        // Encode texture into JPG
        if (!isForCrashLog)
        {
            // filename must be set on this path; only the crash path works without one.
            File.WriteAllBytes(filename, tex.EncodeToJPG());
        }
        else
        {
            m_CrashScreenshot = tex.EncodeToJPG(90);
        }

        // Unity textures aren't freed by garbage collection, so this one is destroyed explicitly.
        Destroy(tex);
    }

    // Override to pause more specific data unique to the game
    public virtual void SetPause(bool aPause, int aLine = 1)
    {
        // A nonzero scale is saved first, so pausing twice doesn't lose it: 1.5 is saved, the
        // pause sets 0, a second pause keeps 1.5, and unpausing restores 1.5. With nothing saved
        // and a zero scale, unpausing falls back to 1.
        m_Pause = aPause;

        if (m_TimeScale != 0)
            MenuManager.SavedTimeScale = m_TimeScale;

        if (aPause)
        {
            m_TimeScale = 0;
        }
        else if (MenuManager.SavedTimeScale != 0)
        {
            m_TimeScale = MenuManager.SavedTimeScale;
        }
        else if (m_TimeScale == 0)
        {
            m_TimeScale = 1;
        }

        // Sound is paused and resumed together with time.
        SoundManager.Pause(aPause);
    }

    public virtual void Update()
    {
        // Does nothing while m_Active is false, so nothing is polled before InitMenus, or while
        // unfocused unless something keeps the game active.
        if (m_Active == false)
            return;

        ++m_NbFrame;

        // Stat
        if (m_Fps.Update())
            m_FpsEntry.SetString(m_Fps.GetFps().ToString("f1"));

        ProcessInputs();

        // While the game runs, a player's Menu button opens the in-game menu.
        for (int i = 0; m_Menu == MenuScreen.gkg && i < m_NbPlayer; i++)
            if (m_pInput[i].GetButtonState((int)ButtonId.Select) == InputSlot.ControlState.Pressed)
                OpenMenu();

        // A screenshot or a sound asked for from another thread is taken here, on the main thread.
        if (m_DoScreenShot)
        {
            // The flag is cleared before the request runs; the screenshot then goes through
            // SaveScreenshot on the main thread.
            m_DoScreenShot = false;
            SaveScreenshot(m_ScreenShotFileName, m_ScreenShotForCrashLog);
        }
        if (m_BufferedSound != null)
        {
            // The buffered name is copied and the slot cleared before playing, with the default
            // device.
            string sound = m_BufferedSound;
            m_BufferedSound = null;
            PlaySoundInternal(sound, -1, m_BufferedSoundSubPath, m_BufferSoundAllowDuplicate);
        }

        GameUtils.UpdateTimers( m_Active );

        // When menu processing reports nothing more to do, the game takes over the screen.
        if (m_Menu == MenuScreen.None &&
            !MenuManager.ProcessMenus()
            )
        {
            m_Menu = MenuScreen.gkg;
        }
    }

    public virtual void OnPreRender()
    {
        GuiHelper.OnPreRender();
    }

    public void OnGUI()
    {
        // If rendering reports no menu drawn, the game takes over only when no menu is current or
        // MenuManager is in alternate mode.
        if( m_Menu == MenuScreen.None && !m_pMenuManager.RenderMenus() )
        {
            if( MenuManager.CurrentMenu == null || MenuManager.IsAlternateMode() )
            {
                m_Menu = MenuScreen.gkg;
            }
        }
    }

    public virtual void OnApplicationFocus(bool hasFocus)
    {
        // Unity's callback passes aRunInBackgroundNoMoreFocus as false, so losing focus also turns
        // off runInBackground.
        OnApplicationFocus(hasFocus, false);
    }

    public void OnApplicationFocus(bool hasFocus, bool aRunInBackgroundNoMoreFocus)
    {
        // Unity's lifecycle events still occur when the behaviour is disabled.
        if (!enabled) return;

        if (hasFocus)
        {
            // On focus gain the scale saved at the last loss is restored, and play time starts
            // counting again from now.
            MenuManager.PendingDevMenu = true;

            if (m_RestoreTimeScale)
                Time.timeScale = m_BeforeFocusLostTimeScale;

            m_FocusRestoreTime = Time.unscaledTime;

            Analytics.OnApplicationFocus();
        }
        else
        {
            // On loss, the scale is saved only when the game was active, and session stats,
            // including play time since focus was last gained, are written before time stops.
            if (m_Active)
            {
                m_BeforeFocusLostTimeScale = Time.timeScale;
                m_RestoreTimeScale = true;

                SaveSessionStats();
            }

            // Time stops on every focus loss. m_Active below then decides whether Update still
            // runs: it stays true with the background flag, or with DevMode on and a positive
            // DevModeTest.
            Time.timeScale = 0;
        }

        // Active means that update will be performed (Pause is different)
        //
        m_Active = aRunInBackgroundNoMoreFocus || (m_pDevMode != null && m_pDevMode.GetBool() && m_DevModeTest > 0) || hasFocus;

        m_HasFocus = hasFocus;

        Application.runInBackground = aRunInBackgroundNoMoreFocus;

        // Regaining focus restores the current menu cursor mode; losing it makes the system cursor
        // visible.
        if (hasFocus)
            MenuManager.SetCursorVisibility(MenuManager.CurrentCursorMode, true);
        else
            Cursor.visible = !hasFocus;
    }

    // Unity's lifecycle events still occur when the behaviour is disabled.
    public void OnApplicationQuit()
    {
        if( !enabled ) return;

        // The keyboard hook is released first and its reference cleared.
        if( m_KeyboardHook != null )
        {
            m_KeyboardHook.Dispose();

            m_KeyboardHook = null;
        }

        Application.runInBackground = true;

        // A running network session is closed as leaving it does, so the chat log keeps its lines.
        if (NetworkSession.Host != null)
            NetworkSession.CloseSession();

        // Difficulty stats are written only when set, then the session stats, and all stats are
        // stored in one call.
        if (m_DifficultyLevel >= 0)
            SteamStats.SetIntStat(EAchievementStat.goa, m_DifficultyLevel, true);

        if (m_Difficulty3dLevel >= 0)
            SteamStats.SetIntStat(EAchievementStat.gob, m_Difficulty3dLevel, true);

        SaveSessionStats();

        SteamStats.StoreStats();

        // Each mod's description is saved, first to last.
        WorkshopItem2 ModDir = ModFile.ModList != null ? ModFile.ModList.First as WorkshopItem2 : null;
        while (ModDir != null)
        {
            ModDir.SaveDescription();

            ModDir = ModDir.Next as WorkshopItem2;
        }

        // Marks the quit so OnDestroy doesn't write the stats a second time.
        m_Quitted = true;

        MenuManager.CloseAllMenus();

        UnityEngine.Debug.Log("\n=====> Exit GameSys <=====\n");

        // The flag is read before it is cleared, so the order page still opens at the end of this
        // exit.
        bool showTrialURLOnExit = GameUtils.Config.GetBool("Intern", "ShowPageOnExit", true);

        // The trial order page opens once: the flag is cleared before the save below.
        if (m_Trial && showTrialURLOnExit)
            GameUtils.Config.SetBool("Intern", "ShowPageOnExit", false);

        InputState.cug(GameUtils.Config);

        // Saved after InputState has written its values into the config.
        GameUtils.Config.Save(null);

        {
            if (m_pIniDft != null && !m_pIniDft.Equals(ModFile.GetFileName(GameUtils.Config.FilePath), StringComparison.OrdinalIgnoreCase))   // Profile different, save ONLY how profile start
            {
                IniFile file = CreateIni( m_DefaultIni );

                file.SetDouble("Game", "ProfileStartUp", GameUtils.Config.GetInt("Game", "ProfileStartUp", 0, true));
                file.Save( null );
            }
        }

        // The page is Doc/<localized Doc_Order>.html.
        if (m_Trial && showTrialURLOnExit == true)
        {
            string cTxtPage = string.Concat("Doc/", MenuManager.GetLocalizedString("Doc_Order", true, false), ".html");
            GameUtils.OpenPath(cTxtPage, true);
        }

        // The derived hook runs last, after the config is saved.
        OnExit();
    }

    void OnDestroy()
    {
        // When the object is destroyed without OnApplicationQuit, the stats are still written; the
        // difficulty stat only when it is set.
        if (!m_Quitted)
        {
            if (m_DifficultyLevel >= 0)
                SteamStats.SetIntStat( EAchievementStat.goa, m_DifficultyLevel, true );
			
            SaveSessionStats();
        }
    }

    public static void NotifyPlayerCountChanged( int seconds )
    {
        // Forwards to the live instance's virtual hook.
        m_pCurrent.OnPlayerCountChanged( seconds );
    }

    public virtual void OnPlayerCountChanged( int seconds )
    {
    }

    public void SaveSessionStats()
    {
        //Stat
        System.DateTime now = System.DateTime.UtcNow;
        // Packs the UTC time into one integer in mixed radix: 60 minutes per hour, 24 hours per
        // day, 32 day slots per month and 13 month slots per year. Each part stays below its
        // radix, so later times give larger values.
        int lastStatsDatePlusHours = now.Minute + 60 * (now.Hour + 24 * (now.Day + 32 * (now.Month + 13 * now.Year)));

        SteamStats.SetIntStat(EAchievementStat.gnz, lastStatsDatePlusHours, true);

        ReportPlayTime();
    }

    // Adds the seconds played since the last focus restoration to the stats
    private void ReportPlayTime()
    {
        EAchievementStat setstat = EAchievementStat.goc;

        // Adds the rounded seconds since m_FocusRestoreTime: focus at 100.2 s and a call at 160.9
        // s adds 61. Resetting the start afterwards keeps the next call from counting the same
        // time.
        SteamStats.AddIntStat(setstat, Mathf.RoundToInt(Time.unscaledTime - m_FocusRestoreTime), true);

        m_FocusRestoreTime = Time.unscaledTime;
    }

    public void ClearScreen( ClearMode a = ClearMode.iht )
    {
        // Quits the application whatever mode is passed.
        GameUtils.QuitApplication();
    }

    // **********
    public static int PlaySoundEffect(SoundEffect aSI, bool aGlobalPosition = true, int aAttach = 0, int aLeadTime = 0, int aVary = 0, float aVolume = 1.0f, int aDevDim = -1, string aSubSubPath = null)
    {
        // Effects below index 4 are menu sounds, scaled by the menu volume here and by the effects
        // volume in PlaySoundInternal; a menu volume of 0.5 and an effects volume of 0.8 give 0.4.
        if ((int)aSI < 4) aVolume *= m_MenuVolume;   // Menu sounds

        // The effect's integer value indexes SoundNames, so SoundEffect and the table must stay in
        // the same order.
        string infoName = SoundNames[(int)aSI];
        return PlaySoundInternal(infoName, aDevDim, aSubSubPath, aGlobalPosition, aAttach, aLeadTime, aVary, aVolume);
    }

    public static int PlaySoundInternal(string name, int device = -1, string subSubPath = null, bool isGlobal = true, int attach = 0, int leadTime = 0, int vary = 0, float volumeFactor = 1.0f)
    {
        // From another thread only the name, sub-path and isGlobal are kept for Update, which
        // replays them with the default device; the call returns -1 with no sound id.
        if (m_OnAnotherThread)
        {
            m_BufferedSound = name;
            m_BufferedSoundSubPath = subSubPath;
            m_BufferSoundAllowDuplicate = isGlobal;
            return -1;
        }

        volumeFactor *= m_FxVolume;

        // leadTime is divided by 256 before SoundManager gets it, so 128 becomes 0.5.
        return SoundManager.PlaySound(es_FxSection, name, null, subSubPath, volumeFactor, true, leadTime / 256f, device, isGlobal);
    }

    // Stop the current Music and play a random file of the given kind
    public static bool PlayMusic(MusicTrack aMusicID, bool aLoop = true)
    {
        // The track and loop flag are recorded before any check, so they survive while music is
        // off or the call comes from another thread.
        m_CurrentMusic = aMusicID;
        m_MusicLoop = aLoop;

        if (!m_MusicOn)
        {
            return false;
        }

        // A music kind with no files stops whatever is playing.
        if (m_pMusicFile[(int)aMusicID].Length == 0)
        {
            StopMusic();
            return false;
        }

        if (m_OnAnotherThread)
            return true;

        // Picks one of the kind's files at random.
        int pick = GameUtils.RandomInt(m_pMusicFile[(int)aMusicID].Length);

        SoundManager.PlayMusic( m_pMusicFile[(int)aMusicID][pick], SoundManager.SoundKind.Music, aLoop, false, false );
        
        return true;
    }
    public static void StopMusic()
    {
        SoundManager.StopMusic();
    }
    public static void ResumeMusic(MusicTrack curMusic)
    {
        // Only non-looping music moves on to a new random file; looping music isn't restarted
        // here.
        if (!m_MusicLoop)
        {
            PlayMusic(curMusic, false);         // after finishing the music, start another one
        }
    }

    public virtual void OnPointScored(int aPlayer, int aPoint, int aGame, bool aSound = false, bool aBuzz = false, bool aForce = false)
    {
    }

    // Data Logging
    public static IniFile.CEntry GetOrCreateIniEntry(string pSection, string entry, double aWrtDft = 0, bool readOnly = true)
    {
        // A missing entry is first created with aWrtDft. When readOnly is set and the parent has
        // the entry, the parent's value overwrites it, and the entry is then fetched again. If it
        // still can't be found, a detached CEntry is returned, so callers never receive null.
        IniFile.CEntry cent = GameUtils.Config.GetEntry(pSection, entry, readOnly);
        if (cent == null)
        {
            GameUtils.Config.SetDouble(pSection, entry, aWrtDft);

            if (GameUtils.Config.Parent != null)
            {
                cent = GameUtils.Config.Parent.GetEntry(pSection, entry, readOnly);

                if (cent != null && readOnly)
                {
                    if (cent.Value != null)
                    {
                        GameUtils.Config.SetString(pSection, entry, cent.Value);
                    }
                    else
                    {
                        GameUtils.Config.SetDouble(pSection, entry, cent.NumericValue);
                    }
                }
            }
            
            cent = GameUtils.Config.GetEntry(pSection, entry, readOnly);

            DebugAssert.Assert(cent != null, string.Empty);

            if (cent == null)
            {
                UnityEngine.Debug.LogError(string.Format("Error: can't create new entry '{0}/{1}' in {2} !?!?!\n", (object)pSection, (object)entry, (object)GameUtils.Config.FilePath));

                cent = new IniFile.CEntry();
            }
        }
        return cent;
    }

    // Create an entry that is tracked and refreshed with the config
    public static CIniEntry CreateTrackedEntry(string tagSection, string tagEntry, float aWrtDft = 0)
    {
        // Registered in m_pTrackEntryStack, so RefreshIniEntries can rebind it by section and key.
        CIniEntry ent = new CIniEntry();

        ent.Entry2 = GetOrCreateIniEntry(tagSection, tagEntry, aWrtDft);
        ent.SectionName = tagSection;
        ent.KeyName = tagEntry;

        m_pTrackEntryStack.Add(ent);

        return ent;
    }

    // Trial management
    public static void UpdateForcedTrial(bool pForceNag = false)
    {
        string cForce = "Ke";
        // Menu/ForceT is a counter. Without pForceNag it is only raised from 0 to 1. With
        // pForceNag, values below 7 are incremented; the step from 6 sets m_ForcedTrial and
        // rewinds the counter to 3, so the limit is reached again four calls later. Outside
        // stores, that step also turns the trial on and rewrites the key file with the current
        // name, email and code.
        int iForceLicenceCheck = GameUtils.Config.GetInt("Menu", "ForceT", 0, true);

        if (pForceNag == false)
        {
            if (iForceLicenceCheck == 0)
                GameUtils.Config.SetULong("Menu", "ForceT", 1);

            return;
        }
        if (iForceLicenceCheck < 7)
        {
            GameUtils.Config.SetDouble("Menu", "ForceT", iForceLicenceCheck + 1); // +1

            if (iForceLicenceCheck == 6)          // Forced trial
            {
                m_ForcedTrial = true;
                GameUtils.Config.SetULong("Menu", "ForceT", 3);

                if (!m_Store)
                {
                    GameUtils.Config.SetBool("Menu", "CheckNewVersion", true);
                    GameUtils.Config.SetBool("Intern", "Trial", true);

                    m_Trial = true;

                    cForce += "y.txt";

                    TextFileAccessor ForcedKeyFile = ModFile.CreateTextFile( cForce, true);

                    string lasetLine = "\r\n";

                    ForcedKeyFile.WriteString(m_UserName + lasetLine );
                    ForcedKeyFile.WriteString(m_UserEmail + lasetLine );
                    ForcedKeyFile.WriteString(m_UserCode + lasetLine );

                    ForcedKeyFile.Close();
                }
            }
        }
        else if (!m_Store)
        {
            // At 7 or more, the trial is turned back on outside stores.
            m_Trial = true;
        }
    }
    private static ulong HashString(string pString, ulong aMul = 0)
    {
        // Folds each character into a base-3 polynomial over ulong, wrapping on overflow. Starting
        // from 0, "ab" gives 97 and then 97×3 + 98 = 389. Passing a previous result as aMul chains
        // strings, as the key check does with email and then name.
        for (int i = 0; i < pString.Length; i++)
        {
            aMul *= 3;
            aMul += pString[i];  //char
        }

        return aMul;
    }
    // Trial management
    public static bool ValidateKeyChecksum(string pString, int aStart, int aCheck, int aLen = 1)
    {
        // check1 reads the first aStart characters as base-3 digits (character minus '0'), kept to
        // 28 bits by the mask.
        int check1 = 0;
        for (int i = 0; i < aStart; i++)
            check1 = ((check1 * 3) + (pString[i] - '0')) & 0x0FFFFFFF;

        int pow = 1;
        int check2 = 0;
        for (int i = 0; i < aLen; i++)
        {
            // The next aLen characters form a little-endian base-62 number: 0..9 for digits,
            // 10..35 for A..Z and 36..61 for a..z.
            int c = pString[aStart++];

            if (c >= 'a')
                c -= 'a' - 10 - 26;
            else if (c >= 'A')
                c -= 'A' - 10;
            else
                c -= '0';


            check2 += c * pow;
            // pow ends as 62^aLen, which is 14776336 for four digits, and check1 XOR aCheck, taken
            // modulo pow, must equal that number. For "12B" with aStart 2, aCheck 14 and aLen 1:
            // check1 = 1×3 + 2 = 5, 'B' is 11, and 5 XOR 14 = 11, so it passes.
            pow *= 10 + (26 * 2);
        }
        return (check1 ^ aCheck) % pow == check2;
    }
    public static bool LoadKeyAndTrialState(bool abKeyCache = false)
    {
        // Runs its check once; later calls return the cached m_Trial unless abKeyCache is passed.
        if (s_KeyChecked && !abKeyCache)
            return m_Trial;

        s_KeyChecked = true;

        // The key file name is built in two parts. KeyStore.txt is read first, and the key file
        // only when that is absent.
        string cKeyFileName = "Ke";
        m_KeyCrypt = 0;
        cKeyFileName += "y.txt";

        string cKeyStore = "KeyStore.txt";
        string keyFile = ModFile.ReadTextFile(cKeyStore, false);
        if (keyFile == null)
            keyFile = ModFile.ReadTextFile(cKeyFileName, false);

        m_Trial = true;   // The initial start is always done on trial mode.

        if (keyFile != null && keyFile.Length > 0)
        {
            // Lines are split after removing carriage returns into name, email and code; missing
            // lines become empty strings.
            string[] vKeyfile = GameUtils.SplitTokens(keyFile.Replace("\r", string.Empty), '\n');

            // Get keyfile names and info.
            m_UserName = vKeyfile[0];
            m_UserEmail = vKeyfile.Length > 1 ? vKeyfile[1] : string.Empty;
            m_UserCode = vKeyfile.Length > 2 ? vKeyfile[2] : string.Empty;

            // Keyfile is marked as invalid ? The checksum below reads up to the 23rd character.
            if (m_UserCode.Length < 23)
            {
                m_InvalidKey = true;
                GameUtils.Config.SetBool("Intern", "InvalidKey", m_InvalidKey);
                return true;
            }

            ulong verifier;
            // Codes of 35 or more characters are checked twice, the second pass reading from
            // offset 30.
            int nb_check = m_UserCode.Length >= 35 ? 2 : 1;

            NetworkSession.keyCode = m_UserCode;
            for (int l = 0; l < nb_check; l++)
            {
                verifier = 0;
                // verifier sums 16 code characters, each minus a position-dependent offset and
                // placed 4 bits further left per position; CharAtOrZero supplies 0 past the end of
                // the code.
                for (int i = 0; i < 16; i++)
                    verifier += (ulong)(GameUtils.CharAtOrZero(m_UserCode, i + l * 30) - ((65 + ((i * 77) & 0x07)))) << (i * 4);

                if (m_UserName.Length == 0 || m_UserEmail.Length == 0)
                    m_KeyCrypt = 0;
                else
                {
                    if(m_pKeyForbidList != null)
                    {
                        for (int k = 0; k < m_pKeyForbidList.Length; k += 3)
                        {
                            string forbiden = string.Empty;

                            for (int i = m_pKeyForbidList[k + 1] == null ? 2 : 0; i < 3; i++)
                        {
                            forbiden += GameUtils.Reverse(m_pKeyForbidList[k + 2 - i]);

                                if (i == 0)
                                {
                                    forbiden += '@';
                                }
                                else if (i == 1)
                                {
                                    forbiden += '.';
                                }
                        }

                            if (m_pKeyForbidList[k + 1] == null)
                            {
                                if (GameUtils.StartsWithAt(m_UserCode, forbiden.Substring(0, 19), 0))
                            {
                                m_UserEmail = string.Empty;
                                break;
                            }
                            }
                            else if (forbiden.Equals(m_UserEmail, StringComparison.OrdinalIgnoreCase))
						    {
                                m_UserEmail = string.Empty;
                                break;
                            }
                        }
                    }

                    // Email and name are hashed as one chain, then folded with a fixed constant
                    // and with this pass's verifier.
                    m_KeyCrypt = HashString(m_UserEmail); // .ToUpper() don't work with accented chars !
                    m_KeyCrypt = HashString(m_UserName, m_KeyCrypt);  // .ToUpper() don't work with accented chars !
                    m_KeyCrypt ^= 13174339019598960248ul;
                    m_KeyCrypt ^= verifier;
                }

                // When no check file is configured, the embedded checksum decides the status: 4
                // base-62 digits starting at position 19, checked against the 19 digits before
                // them with the salt 49. Only a passing checksum leaves the trial.
                if (m_TrialCheckFile == null)
                    SetRegistrationStatus(!ValidateKeyChecksum(m_UserCode, 19, 49, 4));
            }

            // With a check file configured, reaching this point first clears the trial, and
            // SetRegistrationStatus then restores it when ReadSecureText returns null.
            if (m_TrialCheckFile != null)
            {
                m_Trial = false;
                SetRegistrationStatus( ModFile.ReadSecureText( m_TrialCheckFile, true ) == null);
            }
        }

        // A key whose email field holds Steam's store marker switches to Steam mode without
        // reading game parameters.
        if (m_UserEmail == "store.steampowered.com") // hard-coded for steam which does not have user info for us
        {			
            SetSteamMode(false, 0u);
        }

        // Check the info
        m_Store = m_Steam || m_UserEmail == "itunesconnect.apple.com" || m_UserEmail == "www.microsoft.com/store/apps" || m_UserEmail == "www.humblebundle.com/store";
        // m_Store, set just above from Steam mode or from fixed store strings in the email,
        // exempts the copy from the forced-trial steps; InvalidKey is published in Intern.
        GameUtils.Config.SetBool("Intern", "InvalidKey", m_InvalidKey);

        return m_Trial;
    }

    public static void SetSteamMode(bool check_game_params = false, uint aAppId = 0u)
    {
        // Without check_game_params it marks the shop as Steam and sets the user code used by the
        // network session to 0steam; with it, only the app id number is replaced.
        if (!check_game_params)
        {
            GameUtils.Config.SetBool("Intern", "Shop", true);
            GameUtils.Config.SetBool("Intern", "Steam", true);
            GameUtils.Config.SetString("Intern", "ShopName", "Steam");
            NetworkSession.keyCode = m_UserCode = "0steam";
            DebugAssert.Assert(m_Steam, "SetSteam() should be called by CSteamEarlyInit first !");
        }
        else
        {
            m_SteamAppIdNum = aAppId;
        }

        if (!m_Steam)
        {
            // The app id (and the SteamAppId environment variable) is set before SteamManager is
            // added, so SteamManager and Steamworks read it at start.
            m_SteamAppID = new Steamworks.AppId_t(m_SteamAppIdNum);
            System.Environment.SetEnvironmentVariable("SteamAppId", m_SteamAppIdNum.ToString());

            var steamManager = new GameObject("SteamManager");
            steamManager.AddComponent<SteamManager>();
            steamManager.AddComponent<CSteam>();

            SteamManager.m_ThisFileNeedToBeUpdatedByCheckingForTooDoubleDotInThePreviousVersion = true;
        }
        // Later calls find m_Steam set and don't create a second SteamManager.
        m_Steam = true;
    }
    private static void SetRegistrationStatus(bool aStatus)
    {
        // A true status means trial. For a registered key with ForceT set, the ObligeS preference
        // is deleted; ForceT is then cleared when an email remains, or the forced-trial counter
        // advances when the email was blocked. RegInfo receives the name and email. A trial status
        // marks the key invalid.
        m_Trial = aStatus;

        if (!aStatus)
        {
            if ( GameUtils.Config.GetBool( "Menu", "ForceT", false ) )
            {
                UnityEngine.PlayerPrefs.DeleteKey("ObligeS");

                if (m_UserEmail.Length > 0)
                {
                    GameUtils.Config.SetBool("Menu", "ForceT", false);
                }
                else
                {
                    UpdateForcedTrial(true);
                }
            }

            GameUtils.Config.SetString("Intern", "RegInfo", m_UserName + ' ' + m_UserEmail);
        }
        else
        {
            m_InvalidKey = true;
        }
    }

    // GameObject loading
    public static GameObject LoadModel(string aModelName, ModelSet aLocale = ModelSet.Default, bool aWarn = true)
    {
        // The path is the set's folder plus Models/ plus the name, so Courts and Grass give
        // Courts/Models/Grass. A missing model with aWarn falls back to Models/Cube; without
        // aWarn, null is returned.
        GameObject result = Resources.Load(ModelFolders[(int)aLocale] + "Models/" + aModelName, typeof(GameObject)) as GameObject;

        if (result == null && aWarn)
        {
            UnityEngine.Debug.LogWarningFormat("Can't find 3D model '{0}'", aModelName);
            result = Resources.Load("Models/Cube", typeof(GameObject)) as GameObject;
        }

        return result;
    }

    // GameObject instance kept between scenes
    public static GameObject InstantiateModel(string aModelName, ModelSet aLocale = ModelSet.Default)
    {
        // Loads with the warning on, so a missing model becomes the cube, and the copy survives
        // scene loads.
        GameObject result = UnityEngine.Object.Instantiate<GameObject>(LoadModel(aModelName, aLocale, true));

        DontDestroyOnLoad(result);
        return result;
    }

    // Config entry that is refreshed when the config changes
    public class CIniEntry : CombineSource
    {
        /// <summary>
        /// Section and key are kept so RefreshIniEntries can look the entry up again after the
        /// config changes.
        /// </summary>
        public string SectionName;
        public string KeyName;
        /// <summary>
        /// The bound config entry. Every accessor below treats null as unset: getters return 0,
        /// false or an empty string, and setters do nothing.
        /// </summary>
        public IniFile.CEntry Entry2 = null;

        public double GetDouble()
        {
            return Entry2 != null ? Entry2.GetDouble(false) : 0d;
        }
        public float GetFloat()
        {
            return Entry2 != null ? Entry2.GetFloat() : 0f;
        }
        public int GetInt()
        {
            return Entry2 != null ? Entry2.GetInt(true) : 0;
        }
        public bool GetBool()
        {
            return Entry2 != null && Entry2.GetBool();
        }
        public string GetString()
        {
            return Entry2 != null ? Entry2.GetString3(string.Empty, false) : string.Empty;
        }
        public void SetDouble(double value)
        {
            if (Entry2 != null)
                Entry2.SetDouble(value);
        }
        public void SetBool(bool value)
        {
            if (Entry2 != null)
                Entry2.SetBool(value);
        }
        public void SetString(string value)
        {
            if (Entry2 != null)
                Entry2.SetString(value);
        }
    }

    private struct LanguageTag
    {
        /// <summary>
        /// One LanguageTags row: the system language, the game's language name, and Steam's
        /// language code, which is null for some rows.
        /// </summary>
        public SystemLanguage SystemLanguage;
        public string Game;
        public string Steam;
    }
}
