public partial class MenuManager {
    /// <summary>
    /// Cursor mode last applied by SetCursorVisibility, which touches the Unity cursor only when a
    /// different mode is asked for or the call forces it. UpdateMenus and DrawMenus pass this value
    /// back with force to reapply it after HardwareCursorEnabled changes.
    /// </summary>
    public static CursorMode CurrentCursorMode;
    public static ScreenMode CurrentScreenMode;
    /// <summary>
    /// Index into CGameSys.m_pAttachedInput of the input that last produced a menu action in
    /// UpdateMenus, or None until the first one. Index 0 is treated as the mouse there, and the
    /// left/right tip uses this value to pick whose key names to show.
    /// </summary>
    public static InputIndex LastInputIndex = InputIndex.None;
    /// <summary>
    /// Input index the left/right tip text was last built for; UpdateMenus rebuilds the tip when
    /// LastInputIndex moves away from it while the tip is shown.
    /// </summary>
    public static InputIndex TipInputIndex = InputIndex.None;

    /// <summary>
    /// How a menu opens: without its sound, with it, relinking its submenus and back item, leaving the
    /// previous menu (its exit actions run), as a menu over the game.
    /// </summary>
    [System.Flags]
    public enum OpenFlags {
        /// <summary>
        /// The values are single bits, and callers also pass plain numbers: (OpenFlags) 6 is
        /// PlaySound | Relink, used when the main menu is opened and by CloseAllMenus, and 5 is
        /// Quiet | Relink, used for the text editing menu. MenuBack and HandleBack pass 2 or 0 for
        /// with or without sound.
        /// </summary>
        Default = 0,
        Quiet = 1,
        PlaySound = 2,
        Relink = 4,
        ExitPrevious = 8,
        InGame = 16,
    }

    /// <summary>
    /// Drives SetCursorVisibility. System shows the platform cursor only in windowed mode and
    /// leaves it unlocked. Software hides and unlocks it; RenderMenus uses it while drawing its own
    /// image. Locked locks it and shows it only when HardwareCursorEnabled is set.
    /// </summary>
    public enum CursorMode {
        System,
        Software,
        Locked,
    }

    /// <summary>
    /// Result of ChangeProfile. Unchanged means the requested profile is already active. Created
    /// means the profile had no ini file and the current settings were saved under its name.
    /// Switched means another existing ini, or the default one, was loaded and the audio and input
    /// settings were reapplied.
    /// </summary>
    public enum MenuResult {
        Unchanged,
        Created,
        Switched,
    }

    /// <summary>
    /// Result of a licence key check; kept in a status entry where 1 also means an invalid key, 3 no answer
    /// from the server and 4 a request in flight.
    /// </summary>
    public enum KeyStatus {
        /// <summary>
        /// ApplyLicenseKey returns Missing when the key file is absent and no forced load was asked
        /// for, Failed when CGameSys.LoadKeyAndTrialState reports failure, and Accepted after the
        /// key-dependent menus were reloaded. KeyRequestRoutine writes the number into its status
        /// entry.
        /// </summary>
        Accepted = 0,
        Failed = 1,
        Missing = 5,
    }

    /// <summary>
    /// What a key or controller capture takes (the action's first parameter): modes from Axis on capture keys,
    /// buttons and axes; Menu guards the four directions against conflicts, Special the actions 21 and 22.
    /// </summary>
    public enum BindingMode {
        /// <summary>
        /// In keyboard capture, only Menu and Special show the held modifier while waiting, ignore
        /// a modifier key on its own and append the modifier to the saved key name. Plain saves the
        /// bare key name, and both capture routines treat Axis and higher as combination capture.
        /// </summary>
        Plain = 0,
        Menu = 1,
        Special = 2,
        Axis = 3,
        Any = 4,
        Cancel = 5,
    }

    private partial class PendingAction {
        public ItemSlot Slot;
        /// <summary>
        /// The action filter as it stood after Pressed, Held and KeepMenu were stripped. A resumed
        /// run therefore filters the same actions, but always switches DisplayedMenu to the item's
        /// owner.
        /// </summary>
        public MenuItem.ItemFlag Flags;
        public MenuItem QueuedItem;
        public MenuItem ContextItem;
        /// <summary>
        /// Step as last set by a Positive or Negative action before the suspension, so the resumed
        /// actions keep that direction.
        /// </summary>
        public int Step;
        /// <summary>
        /// Index of the action after the one that suspended; ProcessItemActions starts its loop
        /// there when the run is resumed.
        /// </summary>
        public int ResumeIndex;

        /// <summary>
        /// An entry counts as queued exactly while QueuedItem is set; UpdateMenus scans for the run
        /// of active entries starting at index 0.
        /// </summary>
        public bool Active() {
            return QueuedItem != null;
        }

        /// <summary>
        /// UpdateMenus clears the item before resuming, so the entry is active afterwards only if
        /// the resumed run suspended again and refilled it.
        /// </summary>
        public void ClearItem() {
            QueuedItem = null;
        }
    }

    public struct PositionText {
        public UnityEngine.Vector2 Pos;
        public string String;
    }

    /// <summary>
    /// One config value saved by LinkSubmenus before a menu's apply-style actions change it. A
    /// non-null SavedValue marks a text value, with Text as the copy that is compared and restored;
    /// a null SavedValue marks a number kept in SavedNumber. RestoreBackups writes these back, and
    /// ProcessItemActions compares them to decide whether Apply is still needed.
    /// </summary>
    public class SavedBackup {
        public string SavedValue;
        public n.IniFile.CEntry SavedEntry;
        public string Text;
        public double SavedNumber;
    }

    /// <summary>
    /// Order used by MenuList.BuildEntries. A pair that differs in IsBuiltIn is decided by that
    /// flag alone through GameUtils.Index. Any other pair is ordered by an ordinal, case-sensitive
    /// comparison of SortKey, so "Zeta" sorts before "alpha".
    /// </summary>
    public class SortComparer : System.Collections.IComparer {
        public int Compare(object first, object second) {
            MenuManager.MenuList.CEntry left = (first as MenuManager.MenuList.CEntry);
            MenuManager.MenuList.CEntry right = (second as MenuManager.MenuList.CEntry);
            if (left.IsBuiltIn ^ right.IsBuiltIn) {
                return GameUtils.Index(right.IsBuiltIn) - GameUtils.Index(left.IsBuiltIn);
            }
            return string.Compare(left.SortKey, right.SortKey, System.StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// A named list of choices for list-valued menu items. Entries start in EntryMap, and
    /// BuildEntries turns them into the sorted Entries array with positions. GetList caches each
    /// list by name in ListCache.
    /// </summary>
    public class MenuList {
        /// <summary>
        /// One choice in a list: ComputeListValue stores its Key as the item's value, reports its
        /// Index and passes on its ValueText.
        /// </summary>
        public class CEntry {
            private static char[] TrimChars = new char[] {'~', '"'};

            public string Key;

            public string SortKey;

            public string ValueText;

            public int Index;

            public bool IsBuiltIn;

            public float Weight = 1f;

            public CEntry(string key, string sortKey, bool isBuiltIn = false, string valueText = null) {
                this.Key = key;
                this.SortKey = sortKey;
                this.IsBuiltIn = isBuiltIn;
                this.ValueText = valueText;
            }

            /// <summary>
            /// Strips every leading '.', then removes the TrimChars characters and every "//". For
            /// example ..~A"b//c becomes ~A"b//c, then Ab//c, then Abc.
            /// </summary>
            public static string CleanName(string name) {
                while (GameUtils.CharAtOrZero(name, 0) == '.') {
                    name = name.Substring(1);
                }
                return GameUtils.RemoveChars(name, MenuManager.MenuList.CEntry.TrimChars).Replace("//", string.Empty);
            }

            /// <summary>
            /// Stores the sorted position and recomputes IsBuiltIn. An entry counts as built in
            /// only when GameUtils.ParseLeadingInt of its Key equals index + 1, so at index 2 the
            /// parsed number must be 3.
            /// </summary>
            public void SetIndex(int index) {
                this.Index = index;
                this.IsBuiltIn = (GameUtils.ParseLeadingInt(this.Key, 0) == index + 1);
            }

            public override string ToString() {
                return this.Key;
            }
        }

        public string Name;

        public MenuManager.MenuList.CEntry[] Entries;

        public System.Collections.Generic.Dictionary<string, MenuManager.MenuList.CEntry> EntryMap = new System.Collections.Generic.Dictionary<string, MenuManager.MenuList.CEntry>();

        public bool IsSorted;

        public float DefaultValue;

        /// <summary>
        /// Leaves Entries null; Count and the lookups in ComputeListValue need BuildEntries to have
        /// run first.
        /// </summary>
        public MenuList(string name) {
            this.Name = name;
            this.EntryMap = new System.Collections.Generic.Dictionary<string, MenuManager.MenuList.CEntry>();
        }

        /// <summary>
        /// Placeholder list with one entry whose key and sort key are the given text. EntryMap
        /// stays empty, so ComputeListValue never finds the stored value there and falls back to
        /// that single entry.
        /// </summary>
        public MenuList(string name, string placeholder) {
            this.Name = name;
            this.Entries = new MenuManager.MenuList.CEntry[] {new MenuManager.MenuList.CEntry(placeholder, placeholder, false, null)};
        }

        public int Count {
            get {
                return this.Entries.Length;
            }
        }

        /// <summary>
        /// Copies the map into an array, sorts it with EntryComparer, then numbers the entries. The
        /// sort still sees the IsBuiltIn passed to each constructor; SetIndex replaces it
        /// afterwards from the sorted position. The log line appears only when the list holds more
        /// than builtInCount entries.
        /// </summary>
        public void BuildEntries(int builtInCount) {
            this.Entries = new MenuManager.MenuList.CEntry[this.EntryMap.Count];
            this.EntryMap.Values.CopyTo(this.Entries, 0);
            System.Array.Sort(this.Entries, MenuManager.EntryComparer);
            for (int i = 0; i < this.Entries.Length; i++) {
                this.Entries[i].SetIndex(i);
            }
            if (this.Count > builtInCount) {
                UnityEngine.Debug.LogFormat("\tCreated List '{0}' with {1} elements, including {2} built-ins", new object[] {this.Name, this.Count, builtInCount});
            }
        }
    }

    /// <summary>
    /// Pairs an owning menu with five value entries. SetActiveMenu releases, among the first
    /// QueuedCount slots, any slot still owned by the menu it just opened.
    /// </summary>
    public class MenuSlot {
        public n.CMenu OwnerMenu = null;

        public n.IniFile.CEntry[] Values = ObjectPool.CreateArray<n.IniFile.CEntry>(5, true);

        public void ClearMenu() {
            this.OwnerMenu = null;
        }
    }

    /// <summary>
    /// Name of the menu UpdateMenus opens when no menu is open. TryReturnToParent and HandleBack
    /// compare the current menu's ArrayFactory to it, ignoring case.
    /// </summary>
    public static string MainMenuName = "Main";

    /// <summary>
    /// CheckVersionRoutine leaves the player name out of its request when the name starts with this
    /// prefix.
    /// </summary>
    public const string FakePrefix = "[Fake] ";

    /// <summary>
    /// Second menu folder searched by LoadMenus; a file there with the same name as one in the root
    /// folder, ignoring case, replaces it.
    /// </summary>
    public static string ExtraMenuPath;

    /// <summary>
    /// Capacity of BackupEntries; LinkSubmenus only asserts that the count stays below it.
    /// </summary>
    public const int MaxBackupCount = 32;

    public static readonly MenuManager.SortComparer EntryComparer = new MenuManager.SortComparer();

    public static bool IsMouseHeld;

    /// <summary>
    /// True only while MenuBack switches back to the previous menu.
    /// </summary>
    public static bool IsExitingSubmenu;

    public static bool NewBuildAvailable = true;

    /// <summary>
    /// Set for one update when Tab goes down. IsInputPressed then refuses to treat an Alt release
    /// as a press, and a held Alt returns false while it is set.
    /// </summary>
    public static bool TabPressed;

    /// <summary>
    /// Back request handled in the next UpdateMenus pass. It is set by the cancel action, by Escape
    /// or the back key during text editing, and by a menu timeout.
    /// </summary>
    public static bool BackRequested;

    /// <summary>
    /// A back request deferred by one update; UpdateMenus moves it into BackRequested and clears
    /// it.
    /// </summary>
    public static bool BackPending = false;

    public static bool IsReady = true;

    public static MenuManager.PositionText FirstSelection = new MenuManager.PositionText();

    public static MenuManager.PositionText SecondSelection = new MenuManager.PositionText();

    /// <summary>
    /// Set by the constructor and by LoadMenus. Static code reaches the virtual handlers
    /// HandleBack, CanContinue, CreateMissingList, ReopenMenu and ExecuteAction through it.
    /// </summary>
    public static MenuManager Instance;

    public static BigFontStyle MainStyle;

    public static BigFontStyle HighlightStyle;

    public static UnityEngine.GUIStyle MenuGuiStyle;

    public static WidgetStyle PrimaryBuffer = new WidgetStyle();

    public static WidgetStyle SecondaryBuffer = new WidgetStyle();

    public static int StyleCount;

    /// <summary>
    /// Position in Resolutions of the mode BuildResolutionList found closest to the current screen.
    /// SaveVideoMode stores it, and SaveResolution falls back to it.
    /// </summary>
    public static int ResolutionIndex;

    /// <summary>
    /// Number of loaded menus in AllMenus, counting the Global.Def menu at slot 0.
    /// </summary>
    public static int MenuCount;

    /// <summary>
    /// Direction (-1, 0 or 1) sent with a pointer action. A mouse click with 0 only requests a
    /// redraw, and RenderMenus resets this to 0 whenever a redraw was requested.
    /// </summary>
    public static int NavDirection;

    /// <summary>
    /// Frames the cursor has stayed on an item with the Reversed flag; the arrow cursor images
    /// appear only from the second such frame.
    /// </summary>
    public static int HoverFrames = 0;

    public static string MenuRootPath;

    public static string ArrowRightText;

    public static string ArrowLeftText;

    public static string ArrowDownText;

    public static string ArrowUpText;

    public static BigFontStyle StyleList;

    public static UnityEngine.Vector2 LastMousePos;

    /// <summary>
    /// Virtual mouse position recorded when the keyboard or pad moved the focus; MouseDragging ends
    /// once the mouse leaves it.
    /// </summary>
    public static UnityEngine.Vector2 PendingMousePos;

    /// <summary>
    /// -1 means no analog value this frame. Any other value is taken by ComputeNumericValue and
    /// ComputeListValue as a fraction of the focused item's range. UpdateMenus resets it for each
    /// controller, and DrawMenus resets it for each draw.
    /// </summary>
    public static float AnalogStrength;

    /// <summary>
    /// Clamped to 0..0.95 in LoadMenus. It is applied through CGameSys.ApplyDeadZones while menus
    /// are open and also sets the controller capture threshold.
    /// </summary>
    public static float JoyDeadZone;

    public static MenuImage ExtraTexture;

    /// <summary>
    /// Holds the global RequiresApply flag and is shown as "Apply". SetActiveMenu clears the flag,
    /// and ProcessItemActions sets it.
    /// </summary>
    public static MenuItem RootItem = new MenuItem(null);

    public static MenuItem EditorItem;

    public static MenuItem DrawFpsItem;

    /// <summary>
    /// The focused item, found by following inline submenus down to the deepest one.
    /// </summary>
    public static MenuItem CurrentItem;

    public static MenuItem SecondaryItem;

    /// <summary>
    /// Focused item remembered when UpdateMenuObject found no secondary text to show in EditorItem.
    /// </summary>
    public static MenuItem PendingItem;

    public static MenuItem ArrowLeftItem;

    public static MenuItem ArrowRightItem;

    public static MenuItem ArrowUpItem;

    public static MenuItem ArrowDownItem;

    public static MenuItem InputTipItem;

    /// <summary>
    /// Shared text buffer: the text being edited between BeginTextEdit and EndTextEdit, and also
    /// the last value returned by FindAdjacentValue.
    /// </summary>
    public static string EditText;

    /// <summary>
    /// Menu whose variables are exposed. SetDisplayedMenu changes it and copies its five slot
    /// entries into CMenu.DefaultVariables; a few places also set it directly without that copy.
    /// </summary>
    public static n.CMenu DisplayedMenu;

    /// <summary>
    /// Top of the stack of open menus, which are linked through Previous and Next; null when no
    /// menu is open.
    /// </summary>
    public static n.CMenu CurrentMenu;

    public static n.CMenu SavedMenu;

    /// <summary>
    /// Menu whose FocusedItemIndex MoveSelection steps; it differs from CurrentMenu while the focus
    /// is inside an inline submenu.
    /// </summary>
    public static n.CMenu NavigationMenu;

    /// <summary>
    /// Menu named "Crash". DrawCrashMenu draws it for up to 180 seconds after
    /// LoopGuard.LastTimestamp, while no guarded loop is active.
    /// </summary>
    public static n.CMenu CrashMenu;

    public static n.CMenu[] AllMenus;

    /// <summary>
    /// Set to 2 by SetActiveMenu and lowered by one each update. While it is 2, controllers are not
    /// read, and the focus sound in DrawMenus needs it to be 0.
    /// </summary>
    public static int InputCooldown;

    public static bool RedrawRequested;

    public static bool ResetFocus;

    public static bool RefreshRequested;

    public static bool IsLocked;

    public static bool IsEditing;

    /// <summary>
    /// Re-entry guard for ProcessMenus. BeginTextEdit asserts it, so text editing starts from
    /// within menu processing.
    /// </summary>
    public static bool IsProcessing;

    public static bool IsEditingText;

    public static bool IsWaitingInput;

    public static bool IsMenuLocked = true;

    public static bool IsCurrentRender;

    /// <summary>
    /// True while menus are drawn or laid out; during that time TriggerMenuAction refuses focus
    /// changes unless the menu being drawn is the current one.
    /// </summary>
    public static bool IsRenderBusy;

    /// <summary>
    /// When set, the next UpdateMenus returns at once without reading input.
    /// </summary>
    public static bool SkipNextFrame;

    public static bool HideCursorImage;

    public static bool PendingDevMenu;

    public static bool OptionFlagD;

    public static bool OptionFlagE;

    public static bool HasSoftMenu;

    /// <summary>
    /// Set by SetActiveMenu: true when any menu in the open stack carries the InGame flag.
    /// </summary>
    public static bool IsInGameMenu;

    public static bool IsCaptured;

    public static bool MouseClickPending;

    /// <summary>
    /// When set, the platform cursor is shown instead of drawing CursorTexture. DrawMenus turns it
    /// off during keyboard focus moves, and UpdateMenus turns it back on when the mouse moves.
    /// </summary>
    public static bool HardwareCursorEnabled;

    public static bool IsSwitching;

    public static bool TipShown;

    /// <summary>
    /// Set when keyboard or pad focus moved the cursor onto an item; cleared once the virtual mouse
    /// leaves PendingMousePos.
    /// </summary>
    public static bool MouseDragging;

    /// <summary>
    /// Set when DrawMenus hid the hardware cursor for a focus move, so that UpdateMenus re-enables
    /// it later.
    /// </summary>
    public static bool WaitingMouseRelease;

    public static MenuImage CursorTexture;

    public static MenuImage CursorLeftTexture;

    public static MenuImage CursorRightTexture;

    public static MenuImage CursorUpTexture;

    public static MenuImage CursorDownTexture;

    public static UnityEngine.Rect PreviousClipRect;

    public static UnityEngine.Rect ClipRect = new UnityEngine.Rect();

    public static UnityEngine.Rect HoverRect = new UnityEngine.Rect();

    public static UnityEngine.Rect FocusRect = new UnityEngine.Rect();

    /// <summary>
    /// Config entries created in LoadMenus through CGameSys.CreateTrackedEntry. Some are written
    /// here: Slided and Way by ComputeNumericValue, the screen borders by ApplyMenuScreen, and
    /// InputTip by UpdateMenus.
    /// </summary>
    public static CGameSys.CIniEntry HelpEntry;

    public static CGameSys.CIniEntry CaretXEntry;

    public static CGameSys.CIniEntry CaretYEntry;

    public static CGameSys.CIniEntry ItemOffsetXEntry;

    public static CGameSys.CIniEntry ItemOffsetYEntry;

    public static CGameSys.CIniEntry SlideEntry;

    public static CGameSys.CIniEntry SlideDirectionEntry;

    public static CGameSys.CIniEntry ScreenBorderLeftEntry;

    public static CGameSys.CIniEntry ScreenBorderRightEntry;

    public static CGameSys.CIniEntry ScreenBorderTopEntry;

    public static CGameSys.CIniEntry ScreenBorderBottomEntry;

    public static CGameSys.CIniEntry InputTipEntry;

    /// <summary>
    /// Entry a key or controller capture is editing; PendingValue holds the text it had before.
    /// ApplyPendingEdit writes that text back once.
    /// </summary>
    public static ConfigAccessor PendingEditEntry;

    public static string SavedText;

    public static string SavedPath;

    public static string PendingValue;

    public static string[] DefaultFolders = new string[] {"Data", "Doc", "Music"};

    public static string[] ActiveFolders = MenuManager.DefaultFolders;

    /// <summary>
    /// Button whose auto-repeat is running, or -1 after a fresh press, a menu switch or a capture.
    /// It chooses between the 0.4 s delay before the first repeat and the 0.1 s delay for later
    /// ones.
    /// </summary>
    public static int LastPressedButton;

    /// <summary>
    /// 0 or 1 between updates. SetActiveMenu sets it to 1 after calling OnStart. On idle updates
    /// UpdateMenus adds CGameSys.m_TimeByFrame to it before asking CanContinue.
    /// </summary>
    public static int TimeScaleState;

    /// <summary>
    /// Counted down once per DrawMenus; set to 2 when a focus move had no editor to show.
    /// </summary>
    public static int RetryCountdown;

    /// <summary>
    /// Frame of the first analog value change, or 0. While it is nonzero, later frames of the same
    /// change play no sound, and held buttons on the first input repeat without delay.
    /// </summary>
    public static long LastInputFrame = 0L;

    /// <summary>
    /// Time of the last accepted press. It is moved 0.5 s into the future after a menu switch or a
    /// capture, so held buttons do not repeat at once.
    /// </summary>
    public static double LastInputTime = 0.0;

    /// <summary>
    /// Scaled time at which the current menu opened; UpdateMenus measures the menu timeout from it.
    /// </summary>
    public static double StartTime;

    public static double HoverTime;

    /// <summary>
    /// Fixed pool of MaxBackupCount entries reused by LinkSubmenus; BackupCount says how many are
    /// in use.
    /// </summary>
    public static MenuManager.SavedBackup[] BackupEntries = ObjectPool.CreateArray<MenuManager.SavedBackup>(MaxBackupCount, true);

    public static int BackupCount;

    /// <summary>
    /// Time scale saved by SetActiveMenu before pausing the game for a menu. It is restored when
    /// the menus close or a RunGame menu opens.
    /// </summary>
    public static float SavedTimeScale;

    /// <summary>
    /// Cursor rectangle relative to the mouse position; 32 by 32 after LoadMenus.
    /// </summary>
    public static UnityEngine.Rect PanelRect;

    public static C3dMenuObject CurrentMenuObject;

    /// <summary>
    /// CheckVersionRoutine returns at once for a URL that does not start with this prefix.
    /// </summary>
    public const string ServerUrl = "https://updates.example/";

    private const int SlotCount = 15;

    /// <summary>
    /// Room for 16 suspended action runs; ProcessItemActions fills the entries and UpdateMenus
    /// resumes them.
    /// </summary>
    private static MenuManager.PendingAction[] PendingActions = ObjectPool.CreateArray<MenuManager.PendingAction>(16, true);

    /// <summary>
    /// Mark set when an Alt-bound button is pressed; its release counts as a press only while
    /// LastInputTime is at most 0.1 s past this mark.
    /// </summary>
    private static double AltReleaseTime = 0.0;

    /// <summary>
    /// ResolutionNames and Resolutions are parallel arrays built once by BuildResolutionList.
    /// </summary>
    private static string[] ResolutionNames;

    private static UnityEngine.Resolution[] Resolutions;

    /// <summary>
    /// True when text is edited in a separate edit menu rather than directly in the action's value.
    /// </summary>
    public static bool UsesEditMenu;

    public static bool FocusRequested;

    public static bool EditFinished;

    /// <summary>
    /// While set, EndTextEdit does nothing and DrawTextEdit keeps the field focused.
    /// </summary>
    public static bool IsEditLocked;

    private static MenuItem EditItem;

    public static MenuElement EditField;

    private static MenuItem.MenuAction EditAction;

    /// <summary>
    /// Value before editing, restored when an in-place edit is cancelled.
    /// </summary>
    private static string EditOriginal;

    /// <summary>
    /// Taken from the action's first parameter; input longer than this is cut and plays the error
    /// sound.
    /// </summary>
    private static int EditMaxLength;

    public static UnityEngine.Color TextColor;

    public static UnityEngine.Vector2 EditTextOffset;

    /// <summary>
    /// DrawTextEdit ignores Return until 0.5 s after this time.
    /// </summary>
    private static double EditStartTime = 0.0;

    public const char TildeChar = '~';

    /// <summary>
    /// Reused builder for WriteNumberedEntry.
    /// </summary>
    private static TextBuilder Builder = new TextBuilder();

    private static readonly MenuManager.MenuSlot[] MenuSlots = ObjectPool.CreateArray<MenuManager.MenuSlot>(SlotCount, true);

    /// <summary>
    /// Count of used MenuSlots, checked by SetActiveMenu; also the PendingActions index that
    /// ProcessItemActions writes a suspended run to.
    /// </summary>
    private static int QueuedCount = 0;

    public static readonly string[] SlotNames = new string[SlotCount];

    public static ElapsedTimer LoadTimer = new ElapsedTimer();

    /// <summary>
    /// Order matters: menus with OnlyInputFromMouse start the scan at index 1 and so skip Confirm.
    /// </summary>
    private static ButtonId[] SelectButtons = new ButtonId[]
    {
        ButtonId.Confirm,
        ButtonId.Select
    };

    private static UnityEngine.KeyCode LastKeyCode;

    private static bool TextChanged;

    private static bool EscapePressed;

    /// <summary>
    /// Removed from text typed into FileNameCfg fields; '.' is among them, so no extension can be
    /// typed.
    /// </summary>
    private static char[] InvalidNameChars = new char[]
    {
        '?',
        '"',
        '\\',
        '/',
        '<',
        '>',
        ';',
        '*',
        ':',
        '|',
        '.',
        '\r',
        '\n'
    };

    private static NetworkSession.HostCallback HostHandler;

    private static NetworkSession.ServerListCallback ServerListHandler;

    /// <summary>
    /// Every list GetList has built or replaced with a placeholder, keyed by the exact name; the
    /// dictionary uses the default string comparer, so case matters.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, MenuManager.MenuList> ListCache = new System.Collections.Generic.Dictionary<string, MenuManager.MenuList>();

    /// <summary>
    /// Resets the shared static state so a new manager starts with no menus loaded; LoadMenus
    /// asserts that AllMenus is null before filling it.
    /// </summary>
    public MenuManager() {
        SavedPath = (SavedText = null);
        StyleCount = 0;
        LastInputTime = 0.0;
        IsProcessing = false;
        n.CMenu.NamedVariableCount = 0;
        MenuCount = 0;
        AllMenus = null;
        DisplayedMenu = (CurrentMenu = null);
        Instance = this;
    }

    /// <summary>
    /// Returns false while a menu other than the current one is being drawn; otherwise the current
    /// menu focuses the item for the slot.
    /// </summary>
    public static bool TriggerMenuAction(ItemSlot slot, bool force = false, ItemSlot source = ItemSlot.Any, bool byPointer = false) {
        if (IsRenderBusy && !IsCurrentRender) {
            return false;
        }
        return CurrentMenu.SetFocusedItem(slot, force, source, null, byPointer);
    }

    /// <summary>
    /// Swaps the active 3D object for the one connected to CurrentItem. With showEditor, EditorItem
    /// copies CurrentItem's display when it has secondary text; otherwise its text source is
    /// cleared and CurrentItem is remembered in PendingItem.
    /// </summary>
    public static void UpdateMenuObject(bool showEditor = false) {
        if (CurrentMenuObject != null) {
            CurrentMenuObject.Deactivate();
            CurrentMenuObject = null;
        }
        if (CurrentItem != null) {
            CurrentMenuObject = CurrentItem.GetConnected3dObject(ItemSlot.Current, true);
            if (CurrentMenuObject != null) {
                CurrentMenuObject.Activate();
            }
        }
        if (showEditor && EditorItem != null) {
            if (CurrentItem.Display.HasSecondaryText()) {
                EditorItem.ApplyDisplay(CurrentItem.Display, null);
            } else {
                EditorItem.Display.TextSource = null;
                PendingItem = CurrentItem;
            }
        }
    }

    /// <summary>
    /// Moves the focus by step items through the current menu, entering visible inline submenus,
    /// leaving them at their ends and skipping unselectable items. Step 0 keeps a valid focus and
    /// otherwise searches forward. Example: with three items and the focus on the last, step +1
    /// makes the index 3, which wraps to 0 and stops there if item 0 is selectable.
    /// </summary>
    public static void MoveSelection(int step) {
        bool moved = step != 0;
        n.CMenu previousMenu = DisplayedMenu;
        if (CurrentMenu == null) {
            return;
        }
        // With nothing focused yet, the first item is focused before stepping; an empty menu
        // leaves everything as it is.
        if (CurrentMenu.ItemSlots[0] == null) {
            if (CurrentMenu.ItemCount == 0) {
                return;
            }
            CurrentMenu.ItemSlots[0] = (CurrentItem = CurrentMenu.Items[0]);
            NavigationMenu = CurrentMenu;
            CurrentMenu.FocusedItemIndex = 0;
        }
        // Brings DisplayedMenu and the submenu links up to date for the focused item first.
        ResolveItem(ItemSlot.Current, true);
        // Counts wraps of the top menu. A second wrap means a full round found no selectable item,
        // so the current and slot-4 items are cleared and the search ends.
        int wraps = 0;
        while (true) {
            n.CMenu menu = NavigationMenu;
            SetDisplayedMenu(menu);
            menu.FocusedItemIndex += step;
            // Stepping before the first item of an inline submenu returns to its owner, whose own
            // index is stepped on the next pass; only the top menu wraps to its last item.
            if (menu.FocusedItemIndex < 0) {
                if (menu.SlotOwners[0] != null) {
                    menu.FocusedItemIndex = 0;
                    NavigationMenu = menu.SlotOwners[0];
                    continue;
                }
                DebugAssert.Assert(menu == CurrentMenu, string.Empty);
                menu.FocusedItemIndex = menu.ItemCount - 1;
                wraps++;
                if (wraps == 2) {
                    menu.ItemSlots[4] = null;
                    menu.ItemSlots[0] = null;
                    break;
                }
            } else if (menu.FocusedItemIndex >= menu.ItemCount) {
                if (menu.SlotOwners[0] != null) {
                    menu.FocusedItemIndex = menu.ItemCount - 1;
                    NavigationMenu = menu.SlotOwners[0];
                    continue;
                }
                DebugAssert.Assert(menu == CurrentMenu, string.Empty);
                menu.FocusedItemIndex = 0;
                wraps++;
                if (wraps == 2) {
                    menu.ItemSlots[4] = null;
                    menu.ItemSlots[0] = null;
                    break;
                }
            }
            CurrentItem = (menu.ItemSlots[0] = menu.Items[menu.FocusedItemIndex]);
            // Landing on a visible submenu item enters it. Its submenu is looked up by the name in
            // its first action parameter when not yet linked. Entering from below focuses the
            // submenu's last item and from above its first, while step 0 keeps the submenu's own
            // index. An empty or missing submenu is treated as a plain item.
            while (CurrentItem.ControlType == MenuItem.ItemType.SubMenu && (CurrentItem.Flags & MenuItem.ItemFlag.Hidden) == 0) {
                if (CurrentItem.SubMenu == null) {
                    CurrentItem.SubMenu = FindMenu(CurrentItem.ActionList.GetString(0));
                }
                if (CurrentItem.SubMenu == null || CurrentItem.SubMenu.ItemCount == 0) {
                    break;
                }
                CurrentItem.UpdateSubMenu(false, null);
                NavigationMenu = CurrentItem.SubMenu;
                NavigationMenu.SlotOwners[0] = menu;
                menu = NavigationMenu;
                SetDisplayedMenu(menu);
                if (step < 0) {
                    menu.FocusedItemIndex = menu.ItemCount - 1;
                } else if (step > 0) {
                    menu.FocusedItemIndex = 0;
                }
                CurrentItem = (menu.ItemSlots[0] = menu.Items[menu.FocusedItemIndex]);
            }
            // Step 0 becomes 1, so a focus that fails the tests below moves forward on the next
            // pass instead of testing the same item forever.
            if (step == 0) {
                step = 1;
            }
            CurrentItem = (menu.ItemSlots[0] = menu.Items[menu.FocusedItemIndex]);
            // Items that need Apply are passed over unless the Apply state is already on.
            if ((CurrentItem.Flags & MenuItem.ItemFlag.RequiresApply) != 0 && (RootItem.Flags & MenuItem.ItemFlag.RequiresApply) == 0) {
                continue;
            }
            // Items whose owning submenu item is hidden are skipped; UpdateVisibility refreshes
            // the flags before Selectable is read.
            if (menu.SlotOwners[0] == null || (menu.SlotOwners[0].ItemSlots[0].Flags & MenuItem.ItemFlag.Hidden) == 0) {
                CurrentItem.UpdateVisibility();
                if ((CurrentItem.Flags & MenuItem.ItemFlag.Selectable) != 0) {
                    break;
                }
            }
        }
        // Overlay menus neither update the item editor nor play the move sound, and a call with
        // step 0 never plays it.
        bool overlay = previousMenu != null && (previousMenu.Flags & n.CMenu.MenuFlags.Overlay) != 0;
        UpdateMenuObject(!overlay && moved);
        if (moved && !overlay) {
            if (CurrentMenu == null || (CurrentMenu.Flags & n.CMenu.MenuFlags.SilentMode) == 0) {
                CGameSys.PlaySoundEffect(SoundEffect.Move, false, 0, 0, 0, 1f, -1, null);
            }
        }
    }

    /// <summary>
    /// Replaces menu's focused submenu item with replacement and carries the relative focus across
    /// to the new submenu. The index uses integer arithmetic and is truncated: item 2 of 3 mapped
    /// onto 5 items gives 2 * 5 / 3 = 3. The owner link and NavigationMenu move to the new submenu,
    /// and CurrentItem follows when it was the old submenu's focused item.
    /// </summary>
    public static void ReplaceSubmenu(n.CMenu menu, MenuItem replacement) {
        if (menu == null || menu.ItemSlots[0] == null || menu.ItemSlots[0].ControlType != MenuItem.ItemType.SubMenu) {
            return;
        }
        MenuItem item = menu.ItemSlots[0];
        n.CMenu oldMenu = menu.ItemSlots[0].SubMenu;
        DebugAssert.Assert(oldMenu != null, string.Empty);
        // Nothing changes when UpdateVisibility on the focused item returns true or the old
        // submenu is missing.
        if (item.UpdateVisibility() || oldMenu == null) {
            return;
        }
        n.CMenu newMenu = replacement.SubMenu;
        DebugAssert.Assert(newMenu != null, string.Empty);
        item = oldMenu.ItemSlots[0];
        newMenu.FocusedItemIndex = UnityEngine.Mathf.RoundToInt((float) (oldMenu.FocusedItemIndex * newMenu.ItemCount / oldMenu.ItemCount));
        newMenu.SlotOwners[0] = oldMenu.SlotOwners[0];
        if (NavigationMenu == oldMenu) {
            NavigationMenu = newMenu;
        }
        menu.ItemSlots[0] = replacement;
        menu.FocusedItemIndex = replacement.ItemIndex;
        newMenu.ItemSlots[0] = newMenu.Items[newMenu.FocusedItemIndex];
        if (CurrentItem == item) {
            CurrentItem = newMenu.ItemSlots[0];
            UpdateMenuObject(false);
        }
    }

    /// <summary>
    /// Linear search of the loaded menus by ArrayFactory, ignoring case. The first match wins, and
    /// null means none was found, which is always the case before LoadMenus.
    /// </summary>
    public static n.CMenu FindMenu(string name) {
        for (int i = 0; i < MenuCount; i++) {
            if (AllMenus[i].ArrayFactory.Equals(name, System.StringComparison.OrdinalIgnoreCase)) {
                return AllMenus[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Closes the top menu. Backups are restored only when restoreBackups and withSound are both
    /// set. With a menu below, the top one is unlinked, exited and the one below is activated. The
    /// bottom menu instead goes through Instance.HandleBack, whose result is returned. With no menu
    /// open the call returns true.
    /// </summary>
    public static bool MenuBack(bool restoreBackups = false, bool withSound = true) {
        if (CurrentMenu == null) {
            return true;
        }
        if (restoreBackups && withSound) {
            RestoreBackups();
        }
        if ((CurrentMenu.Flags & n.CMenu.MenuFlags.Overlay) == 0 && (CurrentMenu.Flags & n.CMenu.MenuFlags.SilentMode) == 0) {
            CGameSys.PlaySoundEffect(SoundEffect.Back, false, 0, 0, 0, 1f, -1, null);
        }
        if (CurrentMenu.Previous != null) {
            IsExitingSubmenu = true;
            n.CMenu previous = (n.CMenu) CurrentMenu.Previous;
            n.CMenu next = (n.CMenu) CurrentMenu.Next;
            if (previous != null) {
                previous.Next = next;
            }
            if (next != null) {
                next.Previous = previous;
            }
            CurrentMenu.Remove();
            CurrentMenu.OnExit(true);
            // CurrentMenu is set to the target first, so SetActiveMenu sees it as already current
            // and does not push it onto the stack again.
            CurrentMenu = previous;
            SetActiveMenu(previous, (OpenFlags) (withSound ? 2 : 0));
            IsExitingSubmenu = false;
            return true;
        }
        CurrentMenu.OnExit(true);
        return Instance.HandleBack(withSound);
    }

    /// <summary>
    /// Follows slot from the current menu down through visible inline submenus and returns the item
    /// at the deepest level. It returns null for ItemSlot.None or an empty slot, and DisplayedMenu
    /// ends on the menu owning the result. Example: Current in menu A points at a visible item
    /// whose submenu is B, so the result is B's Current item and DisplayedMenu becomes B.
    /// </summary>
    public static MenuItem ResolveItem(ItemSlot slot, bool updateSubMenus = true) {
        if (slot == ItemSlot.None) {
            return null;
        }
        n.CMenu menu = CurrentMenu;
        if (updateSubMenus && CurrentMenu != DisplayedMenu) {
            SetDisplayedMenu(menu);
        }
        while (true) {
            MenuItem item = menu.ItemSlots[(int) slot];
            // Only the Back and Current slots may be empty here.
            DebugAssert.Assert(item != null || slot == ItemSlot.Back || slot == ItemSlot.Current, string.Empty);
            if (item == null || (item.Flags & MenuItem.ItemFlag.Hidden) != 0 || item.SubMenu == null) {
                if (menu != DisplayedMenu) {
                    SetDisplayedMenu(menu);
                }
                return item;
            }
            if (updateSubMenus) {
                item.UpdateSubMenu(false, null);
            }
            menu = item.SubMenu;
        }
    }

    /// <summary>
    /// Runs an item's actions from startIndex, or those of the item resolved from slot when item is
    /// null, and returns false when an action asks the caller to stop. A zero filter runs every
    /// action whose mask bit below is clear and defaults to the move sound. A nonzero filter runs
    /// only matching actions, silently unless an action asks for a sound. step is the direction
    /// passed to value actions.
    /// </summary>
    public static bool ProcessItemActions(MenuItem item, ItemSlot slot = ItemSlot.Current, int step = 1, MenuItem.ItemFlag filter = 0, MenuItem context = null, int startIndex = 0) {
        bool result = true;
        bool touchedBackup = false;
        int sound = (filter == 0) ? 1 : 0;
        if (item == null) {
            item = ResolveItem(slot, true);
            if (item == null) {
                // A pointer over no item only requests a redraw.
                if (slot == ItemSlot.Pointer && CurrentMenu != null) {
                    RedrawRequested = true;
                }
                return true;
            }
        } else {
            ResolveItem(slot, true);
            // Choosing an unselectable item plays the error sound and runs nothing.
            if (slot == ItemSlot.Current) {
                item.UpdateVisibility();
                if ((item.Flags & MenuItem.ItemFlag.Selectable) == 0) {
                    CGameSys.PlaySoundEffect(SoundEffect.Error, false, 0, 0, 0, 1f, -1, null);
                    return true;
                }
            }
            // Unless KeepMenu is passed, the item's own menu becomes DisplayedMenu, so its actions
            // read that menu's variables.
            if ((filter & MenuItem.ItemFlag.KeepMenu) == 0) {
                if (item.OwnerMenu != null) {
                    SetDisplayedMenu(item.OwnerMenu);
                } else {
                    SetDisplayedMenu(CurrentMenu);
                }
            }
        }
        // Pressed, Held and KeepMenu only describe the call, so they are stripped before the
        // actions are filtered.
        filter &= ~(MenuItem.ItemFlag.Pressed | MenuItem.ItemFlag.Held | MenuItem.ItemFlag.KeepMenu);
        DebugAssert.Assert(item.Actions != null || item.ActionCount == 0, string.Empty);
        n.CMenu displayed = DisplayedMenu;
        for (int index = startIndex; index < item.ActionCount; index++) {
            MenuItem.MenuAction action = item.Actions[index];
            // With a filter, an action runs only when it shares at least one flag bit with the
            // filter.
            if (filter != 0 && (action.Flags & filter) == 0) {
                continue;
            }
            // This mask bit must agree between action and filter. Actions that carry it run only
            // in calls whose filter carries it, and actions without it run only in calls without
            // it.
            if ((((int) action.Flags ^ (int) filter) & 134217728) != 0) {
                continue;
            }
            if (action.Parameters != null) {
                // Variables are resolved again before each action because earlier actions may have
                // changed them.
                action.Parameters.ResolveVariables();
            }
            if ((action.Flags & MenuItem.ItemFlag.Positive) != 0) {
                step = 1;
            } else if ((action.Flags & MenuItem.ItemFlag.Negative) != 0) {
                step = -1;
            }
            MenuItem.CurrentItem = item;
            MenuItem.CurrentAction = index;
            // ExecuteAction may move index (a jump) and change result and sound; it returns true
            // to suspend the run.
            bool suspended = Instance.ExecuteAction(item, ref index, step, ref result, ref sound, context);
            if ((action.Flags & MenuItem.ItemFlag.RequiresApply) != 0) {
                touchedBackup = true;
            }
            // If an action switched DisplayedMenu, it is put back before the next action runs.
            if (DisplayedMenu != displayed) {
                SetDisplayedMenu(displayed);
            }
            // An index of -1 ends the run.
            if (index == -1) {
                break;
            }
            // A suspended run saves what it needs to resume at the next action into the
            // PendingActions entry at QueuedCount and stops; UpdateMenus resumes it later. With no
            // free entry the suspension is ignored and the next action runs at once.
            if (suspended && QueuedCount < PendingActions.Length) {
                MenuManager.PendingAction pending = PendingActions[QueuedCount];
                pending.QueuedItem = item;
                pending.ContextItem = context;
                pending.Slot = slot;
                pending.Step = step;
                pending.Flags = filter;
                pending.ResumeIndex = index + 1;
                break;
            }
        }
        MenuItem.CurrentAction = -1;
        // After an apply-style action the Apply state is recomputed. With root actions it simply
        // turns on. Otherwise it is on only while some backed-up entry differs from its saved
        // value, with text compared ignoring case, so putting every value back turns Apply off
        // again.
        if (touchedBackup) {
            if (RootItem.ActionCount != 0) {
                RootItem.Flags |= MenuItem.ItemFlag.RequiresApply;
            } else {
                RootItem.Flags &= ~(MenuItem.ItemFlag.RequiresApply | MenuItem.ItemFlag.Pressed | MenuItem.ItemFlag.Held);
                for (int i = 0; i < BackupCount; i++) {
                    if ((BackupEntries[i].SavedValue != null && !BackupEntries[i].SavedEntry.GetString3(string.Empty, false).Equals(BackupEntries[i].Text, System.StringComparison.OrdinalIgnoreCase)) || (BackupEntries[i].SavedValue == null && BackupEntries[i].SavedNumber != BackupEntries[i].SavedEntry.GetDouble(false))) {
                        RootItem.Flags |= MenuItem.ItemFlag.RequiresApply;
                        break;
                    }
                }
            }
        }
        // A sound value of -1 from an action plays the error sound, and any other nonzero value
        // plays the move sound. Silent in the filter, or a SilentMode menu, plays nothing.
        if ((filter & MenuItem.ItemFlag.Silent) == 0) {
            if (CurrentMenu == null || (CurrentMenu.Flags & n.CMenu.MenuFlags.SilentMode) == 0) {
                if (sound == -1) {
                    CGameSys.PlaySoundEffect(SoundEffect.Error, false, 0, 0, 0, 1f, -1, null);
                } else if (sound != 0 && (filter & MenuItem.ItemFlag.Silent) == 0) {
                    CGameSys.PlaySoundEffect(SoundEffect.Move, false, 0, 0, 0, 1f, -1, null);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Exits and unlinks menus from the top down, then closes the last one through
    /// SetActiveMenu(null), which restores the time scale. The sound played there is skipped when
    /// any of the closed menus was silent.
    /// </summary>
    public static void CloseAllMenus() {
        IsMenuLocked = false;
        if (CurrentMenu == null) {
            return;
        }
        OpenFlags flags = (OpenFlags) 6;
        while (CurrentMenu.Previous != null) {
            if ((CurrentMenu.Flags & n.CMenu.MenuFlags.SilentMode) != 0) {
                flags |= OpenFlags.Quiet;
            }
            CurrentMenu.OnExit(true);
            CurrentMenu = (CurrentMenu.Previous as n.CMenu);
            CurrentMenu.Next.Remove();
        }
        CurrentMenu.OnExit(true);
        CurrentMenu.Remove();
        SetActiveMenu(null, flags);
    }

    /// <summary>
    /// True on a fresh press and then as auto-repeat while the button is held: the first repeat
    /// after 0.4 s, later ones every 0.1 s. Example: held from t = 0, it returns true at 0, at 0.4,
    /// then at 0.5, 0.6 and so on. Buttons bound to Alt, or to Shift under Steam, act on release
    /// instead.
    /// </summary>
    public static bool IsInputPressed(n.CTooInterface device, ButtonId button) {
        if ((int) button >= device.bindings.Length || device.bindings[(int) button] == null) {
            return false;
        }
        InputSlot slot = device.bindings[(int) button];
        float delay = (LastPressedButton == (int) button) ? 0.1f : 0.4f;
        InputSlot.ControlState state = device.GetButtonState((int) button);
        bool pressed = false;
        int held = device.GetState((int) button, false);
        // Pressing such a button sets LastInputTime half a second ahead and records that mark. The
        // release counts as a press only while LastInputTime is not more than 0.1 s past the mark,
        // and only when Tab was not pressed in the same update.
        if (device.Kind == n.CTooInterface.DeviceKind.Keyboard && (slot.IsBoundTo(UnityEngine.KeyCode.LeftAlt) || slot.IsBoundTo(UnityEngine.KeyCode.RightAlt) || (CGameSys.m_Steam && (slot.IsBoundTo(UnityEngine.KeyCode.LeftShift) || slot.IsBoundTo(UnityEngine.KeyCode.RightShift))))) {
            if (state == InputSlot.ControlState.Released) {
                if (!TabPressed) {
                    pressed = (LastInputTime <= AltReleaseTime + 0.1);
                } else {
                    TabPressed = false;
                }
            } else if (state == InputSlot.ControlState.Pressed) {
                LastInputTime = GameUtils.TotalTime + 0.5;
                AltReleaseTime = LastInputTime;
            } else if (held != 0 && TabPressed) {
                return false;
            }
        } else {
            pressed = (state == InputSlot.ControlState.Pressed);
        }
        // Any held keyboard modifier suppresses both presses and repeats from the keyboard.
        if (device.Kind == n.CTooInterface.DeviceKind.Keyboard && InputState.ModifierKey != 0) {
            held = 0;
            pressed = false;
        }
        // While an analog change is under way, held buttons on the first attached input repeat on
        // every call.
        if (LastInputFrame != 0L && device == CGameSys.m_pAttachedInput[0] && AnalogStrength != -1f) {
            delay = 0f;
        }
        if (pressed || (held != 0 && GameUtils.TotalTime - LastInputTime >= (double) delay)) {
            if (!pressed) {
                // A repeat records the button, so the next delay is the short one; a fresh press
                // clears it, so the first repeat waits the long delay.
                LastPressedButton = (int) button;
            } else {
                LastPressedButton = -1;
            }
            LastInputTime = GameUtils.TotalTime;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds the resolution list once, in two passes over Screen.resolutions: the first counts
    /// modes that differ from their predecessor, the second fills the arrays. Only adjacent
    /// duplicates are dropped. The mode nearest the current screen wins, with the squared refresh
    /// difference weighted ten times: against 1920x1080 at 60 Hz, 1920x1080 at 59 Hz scores 10 and
    /// 1680x1050 at 60 Hz scores 58500.
    /// </summary>
    private static void BuildResolutionList() {
        if (ResolutionNames == null) {
            int best = 0;
            int bestScore = -1;
            UnityEngine.Resolution[] resolutions = UnityEngine.Screen.resolutions;
            for (int pass = 0; pass < 2; pass++) {
                int count = 0;
                for (int i = 0; i < resolutions.Length; i++) {
                    bool isNew = i == 0 || resolutions[i].width != resolutions[i - 1].width || resolutions[i].height != resolutions[i - 1].height || resolutions[i].refreshRate != resolutions[i - 1].refreshRate;
                    if (!isNew) {
                        continue;
                    }
                    if (pass == 1) {
                        ResolutionNames[count] = resolutions[i].ToString();
                        Resolutions[count] = resolutions[i];
                        int score = MathHelper.SquareInt(resolutions[i].width - UnityEngine.Screen.width) + MathHelper.SquareInt(resolutions[i].height - UnityEngine.Screen.height) + MathHelper.SquareInt(resolutions[i].refreshRate - UnityEngine.Screen.currentResolution.refreshRate) * 10;
                        if (bestScore < 0 || score < bestScore) {
                            best = count;
                            bestScore = score;
                        }
                    }
                    count++;
                }
                if (pass == 0) {
                    ResolutionNames = new string[count];
                    Resolutions = new UnityEngine.Resolution[count];
                }
            }
            ResolutionIndex = best;
        }
    }

    /// <summary>
    /// Opens the named menu after writing the five values into its variable slot. A menu opened
    /// with nothing else open is marked InGame and FirstOpen; opened over another menu, it loses
    /// FirstOpen. Asking for the menu that is already current only reruns its OnEnter. Returns
    /// false when no such menu exists or the switch leaves no menu open.
    /// </summary>
    public static bool OpenMenu(string name, float value1 = 0f, float value2 = 0f, float value3 = 0f, float value4 = 0f, float value5 = 0f, OpenFlags flags = OpenFlags.Default) {
        n.CMenu menu = FindMenu(name);
        if (menu == null) {
            return false;
        }
        bool result = true;
        menu.AcquireSlot();
        menu.CurrentSlot.SetEntryNumber(0, value1);
        menu.CurrentSlot.SetEntryNumber(1, value2);
        menu.CurrentSlot.SetEntryNumber(2, value3);
        menu.CurrentSlot.SetEntryNumber(3, value4);
        menu.CurrentSlot.SetEntryNumber(4, value5);
        if (menu != CurrentMenu) {
            bool noMenuOpen = CurrentMenu == null;
            if (noMenuOpen) {
                menu.Flags |= (n.CMenu.MenuFlags.InGame | n.CMenu.MenuFlags.FirstOpen);
            } else if ((menu.Flags & n.CMenu.MenuFlags.FirstOpen) != 0) {
                menu.Flags &= ~n.CMenu.MenuFlags.FirstOpen;
            }
            result = SetActiveMenu(menu, flags);
        } else {
            menu.OnEnter(false);
        }
        return result;
    }

    private static void ClearEditorItem() {
        if (EditorItem != null) {
            EditorItem.ClearPending();
            EditorItem = null;
        }
    }

    /// <summary>
    /// Makes menu the current one, or closes the menus when menu is null. It links the menu on top
    /// of the stack, picks music, pauses or resumes game time, plays the open sound, rebuilds the
    /// focus chain, runs OnEnter and a first layout pass, then fixes the focus. OnEnter or the
    /// layout pass may open another menu; the call then returns early with whether any menu is
    /// open.
    /// </summary>
    public static bool SetActiveMenu(n.CMenu menu, OpenFlags flags = OpenFlags.Default) {
        IsSwitching = true;
        SetCursorVisibility(CursorMode.Locked, false);
        ClearEditorItem();
        if (menu != null && menu != CurrentMenu) {
            DebugAssert.Assert(menu != CurrentMenu, string.Empty);
            // Remove is called first; the menu is then pushed onto the current one only when it
            // has no Next link.
            menu.Remove();
            if (CurrentMenu != null) {
                if (menu.Next == null) {
                    DebugAssert.Assert(menu.Previous == null, string.Empty);
                    menu.PushOnto(CurrentMenu);
                }
                // Inherit is one-shot: the menu copies the InheritedMask flags of the menu it
                // opens over, and the request is cleared.
                if ((menu.Flags & n.CMenu.MenuFlags.Inherit) != 0) {
                    menu.Flags &= ~n.CMenu.MenuFlags.Inherit;
                    menu.Flags |= (CurrentMenu.Flags & n.CMenu.MenuFlags.InheritedMask);
                }
            } else if ((menu.Flags & n.CMenu.MenuFlags.InGame) == 0) {
                DebugAssert.Assert(menu.Next == null, string.Empty);
                DebugAssert.Assert(menu.Previous == null, string.Empty);
            }
        }
        // An in-game menu resumes the game track, or forces its own track with a restart. Leaving
        // a forced-music in-game menu for a menu without music resumes. Otherwise the menu's own
        // track plays, else the main theme, or the sub-theme when resumed music plays under a
        // different open menu.
        if (menu != null) {
            MusicTrack track = MusicTrack.Unchanged;
            bool restart = false;
            if ((menu.Flags & n.CMenu.MenuFlags.InGame) != 0) {
                if (menu.ForcedMusic == MusicTrack.None) {
                    track = MusicTrack.Resume;
                } else {
                    track = menu.ForcedMusic;
                    restart = true;
                }
            } else if (CurrentMenu != null && (CurrentMenu.Flags & n.CMenu.MenuFlags.InGame) != 0 && CurrentMenu.ForcedMusic != MusicTrack.None && menu.ForcedMusic == MusicTrack.None) {
                track = MusicTrack.Resume;
            } else if (menu.ForcedMusic != MusicTrack.None) {
                track = menu.ForcedMusic;
            } else {
                track = ((CGameSys.m_CurrentMusic != MusicTrack.Resume || CurrentMenu == null || menu == CurrentMenu) ? MusicTrack.MainTheme : MusicTrack.SubTheme);
            }
            if (CGameSys.m_CurrentMusic != track) {
                CGameSys.PlayMusic(track, restart);
            }
        }
        if (CurrentMenu != null) {
            // ExitPrevious runs OnExit on the menu being left; when no menu was open, the menu
            // joystick dead zone is applied instead.
            if ((flags & OpenFlags.ExitPrevious) != 0) {
                CurrentMenu.OnExit(false);
            }
        } else {
            CGameSys.ApplyDeadZones(JoyDeadZone);
        }
        // First menu over the game: records whether it is in-game, resets the menu screen and
        // holds input back for half a second.
        if (CurrentMenu == null) {
            GameUtils.Config.SetBool("Menu", "InGame", menu == null || (menu.Flags & n.CMenu.MenuFlags.InGame) != 0);
            SkipNextFrame = false;
            CGameSys.m_Menu = MenuScreen.None;
            LastInputTime = GameUtils.TotalTime + 0.5;
            CGameSys.ProcessInputs(false);
        }
        // Game time stops while menus are open. The scale is saved only when it is not already
        // zero, so a repeated call does not overwrite it with 0. The same happens when the menu
        // being left has RunGame.
        if (CurrentMenu == null || IsAlternateMode()) {
            if (CGameSys.m_TimeScale != 0f) {
                SavedTimeScale = CGameSys.m_TimeScale;
                CGameSys.m_TimeScale = 0f;
            }
        }
        // Quietness is read from the menu still current here, before it is replaced.
        bool quiet = CurrentMenu != null && (CurrentMenu.Flags & (n.CMenu.MenuFlags.Overlay | n.CMenu.MenuFlags.SilentMode)) != 0 || (flags & OpenFlags.Quiet) != 0;
        CurrentMenu = menu;
        SetDisplayedMenu(CurrentMenu);
        LastPressedButton = -1;
        NavDirection = 0;
        // Controllers are not read during the next update, and presses repeat only after a fresh
        // delay.
        InputCooldown = 2;
        RootItem.Flags &= ~(MenuItem.ItemFlag.RequiresApply | MenuItem.ItemFlag.Pressed | MenuItem.ItemFlag.Held);
        if ((flags & OpenFlags.PlaySound) != 0 && !quiet) {
            CGameSys.PlaySoundEffect(SoundEffect.Open, false, 0, 0, 0, 1f, -1, null);
        }
        // Closing all menus, or opening a RunGame menu, restores the saved time scale unless the
        // game is paused.
        if (CurrentMenu == null || IsAlternateMode()) {
            TimeScaleState = 0;
            CGameSys.m_TimeScale = CGameSys.m_Pause ? 0f : SavedTimeScale;
        }
        // Closing returns false after the dead zones are reset.
        if (CurrentMenu == null) {
            CGameSys.ApplyDeadZones(-1f);
            IsSwitching = false;
            return false;
        }
        GuiHelper.SetCaptured(false);
        if ((flags & OpenFlags.InGame) != 0) {
            CurrentMenu.Flags |= n.CMenu.MenuFlags.InGame;
        }
        // IsInGameMenu becomes true when any menu in the stack carries InGame.
        n.CMenu root = CurrentMenu;
        while (root.Previous != null && (root.Flags & n.CMenu.MenuFlags.InGame) == 0) {
            root = (n.CMenu) root.Previous;
        }
        IsInGameMenu = ((root.Flags & n.CMenu.MenuFlags.InGame) != 0);
        // The first time a non-game menu stack opens, the current game's OnStart runs, and
        // TimeScaleState becomes 1 so it does not run again.
        if (!IsInGameMenu && TimeScaleState == 0) {
            CGameSys.m_pCurrent.OnStart();
            TimeScaleState = 1;
        }
        LastPressedButton = -1;
        LastInputTime = GameUtils.TotalTime;
        StartTime = GameUtils.ScaledTime;
        // Walks the focused-item chain through inline submenus, linking each submenu to its owner
        // and ending on the deepest focused item. Each item's SubMenu link is cleared on the way,
        // so MoveSelection looks it up by name again.
        NavigationMenu = CurrentMenu;
        CurrentMenu.SlotOwners[0] = null;
        while (true) {
            MenuItem item = NavigationMenu.ItemSlots[0];
            if (item == null || item.SubMenu == null) {
                CurrentItem = item;
                UpdateMenuObject(false);
                break;
            }
            item.SubMenu.SlotOwners[0] = NavigationMenu;
            NavigationMenu = item.SubMenu;
            item.SubMenu = null;
        }
        CurrentMenu.ItemSlots[4] = null;
        // Relink drops the back links and relinks the whole submenu tree, which also resets and
        // refills the backups.
        if ((flags & OpenFlags.Relink) != 0) {
            CurrentMenu.SlotOwners[1] = null;
            CurrentMenu.ItemSlots[1] = null;
            LinkSubmenus(CurrentMenu, true);
        }
        CurrentMenu.OnEnter(false);
        if (CurrentMenu != menu) {
            IsSwitching = false;
            return CurrentMenu != null;
        }
        // The first layout pass runs with IsRenderBusy set, and the previous value is restored
        // afterwards.
        bool renderBusy = IsRenderBusy;
        IsRenderBusy = true;
        CurrentMenu.ProcessFrame(UnityEngine.Vector2.zero, true, false, false);
        IsRenderBusy = renderBusy;
        if (CurrentMenu != menu) {
            IsSwitching = false;
            return CurrentMenu != null;
        }
        // Validates the focus with a zero step now that the items are laid out.
        MoveSelection(0);
        CurrentMenu.UpdateBackground3D(0, false);
        if (CurrentMenu.SceneName != null) {
            CGameSys.m_pCurrent.ChangeScene(CurrentMenu.SceneName);
        }
        IsSwitching = false;
        // Menu slots among the first QueuedCount that are still owned by the menu just opened are
        // released.
        for (int i = 0; i < QueuedCount; i++) {
            if (MenuSlots[i].OwnerMenu == CurrentMenu) {
                MenuSlots[i].OwnerMenu = null;
            }
        }
        return true;
    }

    /// <summary>
    /// Writes to a menu variable only when the entry has no section and a two-character key whose
    /// second character is '1' to '5': key "V3" sets slot 2 of DisplayedMenu. A null text sets the
    /// number instead, and any other entry is ignored.
    /// </summary>
    public static void SetMenuValue(n.IniFile.CEntry entry, string text, float value = 0f) {
        if (entry.Section == null && DisplayedMenu != null && entry.Key.Length == 2) {
            int index = entry.Key[1] - '1';
            if (index >= 0 && index < 5) {
                if (text != null) {
                    DisplayedMenu.CurrentSlot.SetEntryText(index, text);
                } else {
                    DisplayedMenu.CurrentSlot.SetEntryNumber(index, value);
                }
            }
        }
    }

    /// <summary>
    /// Makes menu the one whose variables are visible. It acquires the menu's slot and, once the
    /// five named variables exist, copies its five slot entries into CMenu.DefaultVariables, or
    /// zeroes them when menu is null. Always returns true.
    /// </summary>
    public static bool SetDisplayedMenu(n.CMenu menu) {
        DisplayedMenu = menu;
        if (menu != null) {
            menu.AcquireSlot();
        }
        if (n.CMenu.NamedVariableCount >= 5) {
            for (int i = 0; i < 5; i++) {
                if (menu != null) {
                    n.CMenu.DefaultVariables[i].Entry.CopyFrom(menu.CurrentSlot.Entries[i]);
                } else {
                    n.CMenu.DefaultVariables[i].Entry.SetDouble(0.0);
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Links a menu tree depth first. It records backups of apply-style values that have a config
    /// target, resolves submenu items by the name in their first action parameter, sets each
    /// submenu's back link to its parent and recurses. Only the outermost call resets the backups,
    /// so the values of the whole tree are collected.
    /// </summary>
    public static void LinkSubmenus(n.CMenu menu, bool resetBackups = true) {
        if (resetBackups) {
            BackupCount = 0;
        }
        for (int i = 0; i < menu.ItemCount; i++) {
            MenuItem item = menu.Items[i];
            for (int j = 0; j < item.ActionCount; j++) {
                MenuItem.MenuAction action = item.Actions[j];
                if ((action.Flags & MenuItem.ItemFlag.RequiresApply) != 0 && (action.Flags & MenuItem.ItemFlag.HasCfgTarget) != 0) {
                    DebugAssert.Assert(BackupCount < MaxBackupCount, string.Empty);
                    BackupEntries[BackupCount].SavedEntry = action.Parameters.CurrentEntry;
                    BackupEntries[BackupCount].SavedValue = action.Parameters.CurrentEntry.Value;
                    if (BackupEntries[BackupCount].SavedValue != null) {
                        BackupEntries[BackupCount].Text = action.Parameters.CurrentEntry.Value;
                    } else {
                        BackupEntries[BackupCount].SavedNumber = action.Parameters.GetDouble(-1);
                    }
                    BackupCount++;
                }
            }
            if (item.ControlType == MenuItem.ItemType.SubMenu) {
                item.SubMenu = FindMenu(item.ActionList.GetString(0));
            }
            if (item.SubMenu != null) {
                item.SubMenu.SlotOwners[1] = menu;
                // ItemSlots[1] ends on the last submenu item linked in this menu.
                menu.ItemSlots[1] = item;
                n.CMenu owner = menu;
                // Walks the back links upward. Meeting the submenu there means the menus form a
                // loop, which is logged, shown as an error screen and ends the linking.
                do {
                    if (item.SubMenu == owner) {
                        UnityEngine.Debug.LogWarningFormat("Error: recursion detected in Menus !!! (submenu: '{0}', in menu: '{1}')\n", new object[] {owner.ArrayFactory, menu.ArrayFactory});
                        CGameSys.m_pCurrent.ClearScreen(ClearMode.Error);
                        // The looping item is left a plain item, so nothing follows the loop.
                        item.SubMenu = null;
                        item.ControlType = MenuItem.ItemType.None;
                        return;
                    }
                    owner = owner.SlotOwners[1];
                } while (owner != null);
                LinkSubmenus(item.SubMenu, false);
            }
        }
    }

    /// <summary>
    /// Puts every backed-up value back, text as text and numbers as numbers, then empties the list
    /// so a second call does nothing.
    /// </summary>
    public static void RestoreBackups() {
        for (int i = 0; i < BackupCount; i++) {
            if (BackupEntries[i].SavedValue != null) {
                BackupEntries[i].SavedEntry.SetString(BackupEntries[i].SavedValue);
                // When the restored value does not start with Text, Text itself is written.
                if (!GameUtils.StartsWithAt(BackupEntries[i].SavedEntry.Value, BackupEntries[i].Text, 0)) {
                    DebugAssert.Assert(false, string.Empty);
                    BackupEntries[i].SavedEntry.SetString(BackupEntries[i].Text);
                }
            } else {
                BackupEntries[i].SavedEntry.SetDouble(BackupEntries[i].SavedNumber);
            }
        }
        BackupCount = 0;
    }

    /// <summary>
    /// Saves a keyboard binding. For a section whose name ends in a digit,
    /// CGameSys.ReplaceInputBinding is tried on it and then on the other numbered keyboard sections
    /// in turn, up to three attempts, with later attempts passing true. From a section ending in
    /// '1' the order is that section, es_KeyboardSection + "2", then "Keys0". The entry is then
    /// written and, unless Apply is pending, the input settings are applied at once.
    /// </summary>
    public static void SaveKeyBinding(n.IniFile.CEntry entry, string binding, bool apply) {
        string section = entry.Section.Name;
        int length = section.Length;
        bool numbered = length > 0 && section[length - 1] >= '0' && !(section[length - 1] > '9');
        if (numbered) {
            char slot = section[length - 1];
            for (int attempt = 0; attempt < 3; attempt++) {
                if (CGameSys.ReplaceInputBinding(section, entry.Key, binding, entry.GetString3(string.Empty, false), attempt > 0)) {
                    break;
                }
                slot++;
                if (slot > '2') {
                    slot = '0';
                }
                switch (slot) {
                case '0':
                    section = "Keys0";
                    break;
                case '1':
                    section = CGameSys.es_KeyboardSection + "1";
                    break;
                case '2':
                    section = CGameSys.es_KeyboardSection + "2";
                    break;
                }
            }
        }
        entry.SetString(binding);
        if ((RootItem.Flags & MenuItem.ItemFlag.RequiresApply) == 0 && apply) {
            CGameSys.m_pCurrent.ApplyInputSettings();
            CGameSys.ProcessInputs(false);
        }
    }

    /// <summary>
    /// Controller counterpart: hands the new and old binding to CGameSys.ReplaceJoyBinding, writes
    /// the entry, and applies the settings at once unless Apply is pending.
    /// </summary>
    public static void SaveControlBinding(n.IniFile.CEntry entry, string binding, bool apply) {
        string section = entry.Section.Name;
        CGameSys.ReplaceJoyBinding(section, entry.Key, binding, entry.GetString3(string.Empty, false), null, false);
        entry.SetString(binding);
        if ((RootItem.Flags & MenuItem.ItemFlag.RequiresApply) == 0 && apply) {
            CGameSys.m_pCurrent.ApplyInputSettings();
            CGameSys.ProcessInputs(false);
        }
    }

    /// <summary>
    /// Stores ResolutionIndex; the action argument is not read.
    /// </summary>
    public static void SaveVideoMode(MenuItem.MenuAction action = null) {
        GameUtils.Config.SetDouble("VideoMode", "CurrentMode", ResolutionIndex);
    }

    /// <summary>
    /// Starts text editing. Parameter 0 is the length limit. EditCfg actions start from their
    /// current value and may name the edit menu in parameter 1; others start empty. Unless the menu
    /// name is "#None", the edit menu opens and its "Edit" item is focused and shows the text; with
    /// "#None" the action's value itself is edited. Intern/EditResult is reset to 0, and a missing
    /// menu or item only logs and returns true.
    /// </summary>
    public static bool BeginTextEdit(MenuItem item, MenuItem.MenuAction action) {
        n.CMenu editMenu = null;
        string menuName = "TextCfg";
        EditOriginal = null;
        EditItem = item;
        UsesEditMenu = false;
        EditAction = action;
        GameUtils.Config.SetDouble("Intern", "EditResult", 0.0);
        EditMaxLength = action.Parameters.GetInt(0);
        if (action.Kind == MenuItem.ActionKind.EditCfg) {
            EditText = action.Parameters.GetString(-1);
            if (action.Parameters.NodeCount > 1) {
                menuName = action.Parameters.GetString(1);
            }
        } else {
            EditText = string.Empty;
        }
        EditOriginal = action.Parameters.CurrentEntry.Value;
        if (!menuName.Equals("#None", System.StringComparison.OrdinalIgnoreCase)) {
            DebugAssert.Assert(IsProcessing, string.Empty);
            UsesEditMenu = true;
            editMenu = FindMenu(menuName);
            if (editMenu == null) {
                UnityEngine.Debug.LogWarningFormat("Warning: needed Menu '{0}' doesn't exist (in {1}/{2:D})\n", new object[] {menuName, DisplayedMenu.ArrayFactory, DisplayedMenu.FocusedItemIndex + 1});
                return true;
            }
            // The edit menu opens with Quiet | Relink, and its Edit item is stored in ItemSlots[1]
            // and then focused.
            if (editMenu.ItemCount != 0 && SetActiveMenu(editMenu, (OpenFlags) 5)) {
                EditItem = editMenu.FindItemByName("Edit", false, false);
                if (EditItem == null) {
                    UnityEngine.Debug.LogWarningFormat("Warning: needed item 'Edit' doesn't exist (in Menu {0}/{1:D})\n", new object[] {DisplayedMenu.ArrayFactory, DisplayedMenu.FocusedItemIndex + 1});
                    return true;
                }
                editMenu.ItemSlots[1] = EditItem;
                TriggerMenuAction(ItemSlot.Current, true, ItemSlot.Any, false);
                DebugAssert.Assert(CurrentItem == EditItem, string.Empty);
                DebugAssert.Assert(editMenu.ItemSlots[0] == EditItem, string.Empty);
                EditItem.Display.TextOverride = EditText;
                EditItem.Display.TextSource = null;
            } else {
                return true;
            }
        } else {
            // In-place editing writes the starting text into the value at once; the previous value
            // stays in EditOriginal for a cancel.
            action.Parameters.SetString(EditText, -1, false);
        }
        IsEditingText = true;
        FocusRequested = true;
        EditFinished = false;
        LastKeyCode = UnityEngine.KeyCode.None;
        EscapePressed = false;
        EditField = EditItem.Display;
        UnityEngine.Input.ResetInputAxes();
        EditStartTime = GameUtils.TotalTime;
        return true;
    }

    /// <summary>
    /// Polled by UpdateMenus while editing. Back ends the edit as cancelled; otherwise it waits for
    /// EditFinished from DrawTextEdit. Intern/EditResult then becomes -1 for cancel, 2 for empty
    /// text, 1 for a changed value and 0 for an unchanged one. A cancelled in-place edit puts the
    /// original back, and the edit menu closes without sound.
    /// </summary>
    public static bool EndTextEdit() {
        if (IsEditLocked) {
            return true;
        }
        bool result = true;
        bool cancelled = false;
        if (BackRequested || IsInputPressed(CGameSys.m_pAttachedInput[0], ButtonId.Back)) {
            cancelled = true;
            EditFinished = true;
        }
        if (!EditFinished) {
            return result;
        }
        if (cancelled) {
            GameUtils.Config.SetDouble("Intern", "EditResult", -1.0);
            if (!UsesEditMenu) {
                EditAction.Parameters.CurrentEntry.SetString(EditOriginal);
            }
        } else if (EditText.Length == 0) {
            GameUtils.Config.SetDouble("Intern", "EditResult", 2.0);
        } else {
            // Line breaks are stripped before the text is compared and stored.
            EditText = GameUtils.RemoveChar(GameUtils.RemoveChar(EditText, '\r'), '\n');
            // A value that had no text before counts as changed.
            if (EditOriginal == null || EditText != EditOriginal) {
                GameUtils.Config.SetDouble("Intern", "EditResult", 1.0);
                EditAction.Parameters.SetString(PassThrough(EditText), -1, false);
            } else {
                GameUtils.Config.SetDouble("Intern", "EditResult", 0.0);
            }
        }
        ResetEditState();
        if (UsesEditMenu) {
            result &= MenuBack(false, false);
        }
        return result;
    }

    public static void ResetEditState() {
        IsWaitingInput = false;
        IsEditing = false;
        IsEditingText = false;
        EditItem = null;
        EditField = null;
        IsEditLocked = false;
    }

    /// <summary>
    /// Steps through the files matching path, ordered by name ignoring case. Direction 0 checks
    /// that current exists, else returns the first name; -1 gives the previous name and any other
    /// value the next one, wrapping at the ends. A non-null wrapValue sits between the last and
    /// first names. With a, b, c: from c, next gives wrapValue if set, else a; from wrapValue, next
    /// gives a and previous gives c. With no files, current comes back unchanged.
    /// </summary>
    public static string FindAdjacentValue(string path, string current, int direction, string wrapValue, bool inProfile = false) {
        string first = string.Empty;
        string last = string.Empty;
        string found = string.Empty;
        if (inProfile) {
            // inProfile puts the profile path in front of the pattern.
            path = CGameSys.m_Profile + path;
        }
        string folder = ModFile.ReplaceFileName(path, string.Empty);
        path = ModFile.GetFileName(path);
        string[] files = ModFile.GetFilesInDirectory(folder, path, true, false, true, false);
        foreach (string file in files) {
            string name = ModFile.EnsureExtension(file, string.Empty);
            if (first.Length == 0) {
                first = name;
                last = name;
            } else if (string.Compare(name, first, System.StringComparison.OrdinalIgnoreCase) < 0) {
                first = name;
            } else if (string.Compare(name, last, System.StringComparison.OrdinalIgnoreCase) > 0) {
                last = name;
            }
            if (direction == 0) {
                if (name.Equals(current, System.StringComparison.OrdinalIgnoreCase)) {
                    found = name;
                }
            } else if (direction == -1) {
                if (string.Compare(name, current, System.StringComparison.OrdinalIgnoreCase) < 0) {
                    if (found.Length == 0 || string.Compare(name, found, System.StringComparison.OrdinalIgnoreCase) > 0) {
                        found = name;
                    }
                }
            } else if (string.Compare(name, current, System.StringComparison.OrdinalIgnoreCase) > 0) {
                if (found.Length == 0 || string.Compare(name, found, System.StringComparison.OrdinalIgnoreCase) < 0) {
                    found = name;
                }
            }
        }
        if (first.Length == 0) {
            return current;
        }
        if (direction == 0 && found.Length == 0) {
            EditText = first;
            return EditText;
        }
        if (wrapValue != null && current.Equals(wrapValue, System.StringComparison.OrdinalIgnoreCase)) {
            if (direction == -1) {
                EditText = last;
            } else {
                EditText = first;
            }
            return EditText;
        }
        if ((current.Equals(first, System.StringComparison.OrdinalIgnoreCase) && direction == -1) || (current.Equals(last, System.StringComparison.OrdinalIgnoreCase) && direction == 1)) {
            if (wrapValue != null) {
                return wrapValue;
            }
            if (direction == -1) {
                EditText = last;
            } else {
                EditText = first;
            }
            return EditText;
        }
        // If current is at neither end and nothing lies on the requested side, found stays empty
        // and the empty string is returned.
        EditText = found;
        return EditText;
    }

    /// <summary>
    /// Handles a back request. A visible Back item runs its actions; with no Back item, the main
    /// menu is closed when allowExit is set. False from either clears IsProcessing and is returned;
    /// otherwise the result is true.
    /// </summary>
    public static bool TryReturnToParent(bool allowExit = false) {
        MenuItem item = ResolveItem(ItemSlot.Back, false);
        if (item != null) {
            if ((item.Flags & MenuItem.ItemFlag.Hidden) == 0 && !ProcessItemActions(null, ItemSlot.Back, 1, 0, null, 0)) {
                IsProcessing = false;
                return false;
            }
        } else if (allowExit && CurrentMenu.ArrayFactory.Equals(MainMenuName, System.StringComparison.OrdinalIgnoreCase) && !MenuBack(true, true)) {
            IsProcessing = false;
            return false;
        }
        return true;
    }

    public static bool IsMenuOpen(string name) {
        return CurrentMenu != null && string.Equals(CurrentMenu.ArrayFactory, name, System.StringComparison.OrdinalIgnoreCase);
    }

    public static void SetCursorVisibility(CursorMode mode, bool force = false) {
        if (CurrentCursorMode != mode || force) {
            CurrentCursorMode = mode;
            UnityEngine.Cursor.visible = ((mode == CursorMode.System && !UnityEngine.Screen.fullScreen) || (mode == CursorMode.Locked && HardwareCursorEnabled));
            UnityEngine.Cursor.lockState = ((mode != CursorMode.Locked) ? UnityEngine.CursorLockMode.None : UnityEngine.CursorLockMode.Locked);
        }
    }

    /// <summary>
    /// Switches settings to the profile named in Game/Profile, where the localized default profile
    /// name means "Default". Before switching, Game/Profile is set back to the active profile, so
    /// the old settings are saved under their own name. The Menu/ForceT value is carried over. A
    /// new profile without an ini file gets a copy of the current settings saved under its name.
    /// </summary>
    public virtual MenuManager.MenuResult ChangeProfile(bool skipSave = false) {
        string profile = GameUtils.Config.GetString2("Game", "Profile", "Default");
        string currentProfile = ModFile.GetFileName(CGameSys.m_Profile);
        if (profile.Equals(GetLocalizedString("DefaultProfile", true, false), System.StringComparison.OrdinalIgnoreCase)) {
            if (currentProfile.Equals("Default")) {
                GameUtils.Config.SetString("Game", "Profile", "Default");
            }
            profile = "Default";
        }
        if (!currentProfile.Equals("Default")) {
            GameUtils.Config.SetString("Game", "Profile", currentProfile);
        }
        if (profile.Equals(ModFile.GetFileName(CGameSys.m_Profile), System.StringComparison.OrdinalIgnoreCase)) {
            return MenuManager.MenuResult.Unchanged;
        }
        n.IniFile oldIni = GameUtils.Config;
        if (!skipSave) {
            GameUtils.Config.Save(null);
        }
        int forcedTrial = GameUtils.Config.GetInt("Menu", "ForceT", 0, true);
        CGameSys.m_Profile = CGameSys.m_DataFolder + "Profiles/" + profile;
        if (profile.Equals("Default", System.StringComparison.OrdinalIgnoreCase)) {
            GameUtils.Config = new n.IniFile(CGameSys.m_pIniDft, true, false);
        } else {
            // The default ini records the chosen profile name and is saved.
            n.IniFile defaultIni = new n.IniFile(CGameSys.m_pIniDft, true, false);
            defaultIni.SetString("Game", "Profile", ModFile.GetFileName(CGameSys.m_Profile));
            defaultIni.Save(null);
            defaultIni = null;
            string profilePath = CGameSys.m_Profile + ".ini";
            if (ModFile.FileExists(profilePath, true)) {
                GameUtils.Config = new n.IniFile(profilePath, true, false);
            } else {
                GameUtils.Config.FilePath = profilePath;
                GameUtils.Config.Save(null);
                oldIni = null;
            }
        }
        ApplyProfileIni(GameUtils.Config, oldIni, true);
        // Only when an existing file was loaded are volumes, music, input settings and the saved
        // chat lines reapplied.
        if (oldIni != null) {
            CGameSys.m_pCurrent.LoadVolumes();
            CGameSys.UpdateMusicVolume();
            CGameSys.m_pCurrent.ApplyInputSettings();
            if (NetworkSession.pendingMenuAction.Length > 0) {
                SaveNetworkEntries("NW_Intern", NetworkSession.pendingMenuAction, string.Empty, true, 16);
            }
            CGameSys.ProcessInputs(false);
            GameUtils.Config.SetDouble("Menu", "ForceT", forcedTrial);
            return MenuManager.MenuResult.Switched;
        }
        return MenuManager.MenuResult.Created;
    }

    /// <summary>
    /// Installs newIni as the config. With an old config, the parent is kept, sections marked
    /// replaced are copied over, config accessors are rebound to entries of the new ini, and
    /// dependent nodes and ini entries are refreshed. For profiles, the profile name is stored as
    /// Game/Profile and Hiscore/Last.
    /// </summary>
    public static void ApplyProfileIni(n.IniFile newIni, n.IniFile oldIni, bool isProfile) {
        GameUtils.Config = newIni;
        if (oldIni != null) {
            if (isProfile) {
                CGameSys.SyncDefaultIni();
            }
            GameUtils.Config.Parent = oldIni.Parent;
        }
        if (isProfile) {
            GameUtils.Config.SetString("Game", "Profile", ModFile.GetFileName(CGameSys.m_Profile));
            GameUtils.Config.SetString("Hiscore", "Last", ModFile.GetFileName(CGameSys.m_Profile));
        }
        if (oldIni != null) {
            GameUtils.Config.SetDouble("Game", "ProfileStartUp", oldIni.GetInt("Game", "ProfileStartUp", 0, true));
            for (n.IniFile.CSection section = oldIni.FirstSection(); section != null; section = (section.Next as n.IniFile.CSection)) {
                // Parsed entries are copied as numbers and the rest as text; the new section is
                // then marked replaced as well.
                if (section.IsReplaced) {
                    for (n.IniFile.CEntry entry = section.FirstEntry; entry != null; entry = (n.IniFile.CEntry) entry.Next) {
                        if (!entry.IsParsed()) {
                            GameUtils.Config.SetString(PassThrough(section.Name), PassThrough(entry.Key), PassThrough(entry.Value));
                        } else {
                            GameUtils.Config.SetDouble(PassThrough(section.Name), PassThrough(entry.Key), entry.NumericValue);
                        }
                    }
                    n.IniFile.CSection newSection = GameUtils.Config.GetSection(section.Name, true, true);
                    DebugAssert.Assert(newSection != null || section.FirstEntry == null, string.Empty);
                    if (newSection != null) {
                        newSection.IsReplaced = true;
                    }
                }
            }
            for (ActionContext context = MenuItem.ActionContext; context != null; context = context.Next) {
                ConfigAccessor accessor = context.Target as ConfigAccessor;
                // Accessors still point at entries of the old ini, so each is looked up again by
                // section and key in the new one, passing its current number.
                if (accessor.CurrentEntry != null && accessor.CurrentEntry.Section != null) {
                    accessor.CurrentEntry = CGameSys.GetOrCreateIniEntry(accessor.CurrentEntry.Section.Name, accessor.CurrentEntry.Key, accessor.GetDouble(-1), true);
                }
            }
            for (ActionContext context = MenuItem.ContextBackup; context != null; context = context.Next) {
                ConfigNode node = context.Target as ConfigNode;
                if (node.Payload != null) {
                    node.Payload.Refresh();
                }
            }
            CGameSys.RefreshIniEntries();
            SaveVideoMode(null);
        }
    }

    /// <summary>
    /// Writes the chosen mode's width, height and refresh rate into section, with Bits set to 32.
    /// </summary>
    public static void SaveResolution(string section) {
        int mode = GameUtils.Config.GetInt("VideoMode", "CurrentMode", 0, true);
        // Resolutions has entries only after BuildResolutionList has run. A mode saved for another
        // display may lie past its end; the mode closest to the screen is taken then.
        if ((uint) mode >= (uint) Resolutions.Length) {
            mode = ResolutionIndex;
        }
        GameUtils.Config.SetDouble(section, "Width", (double) Resolutions[mode].width);
        GameUtils.Config.SetDouble(section, "Height", (double) Resolutions[mode].height);
        GameUtils.Config.SetULong(section, "Bits", 32uL);
        GameUtils.Config.SetDouble(section, "RefreshRate", (double) Resolutions[mode].refreshRate);
    }

    public static void SaveGraphicsDevice(MenuItem.MenuAction action) {
        string section = action.Parameters.GetString(0);
        GameUtils.Config.SetString(section, "Device", UnityEngine.SystemInfo.graphicsDeviceName);
    }

    /// <summary>
    /// Looks up a label key built from the active element's label and the last two digits of value
    /// + 1, falling back to the plain number. With label "Size", value 2.7 tries "Size03" and value
    /// 99 tries "Size00".
    /// </summary>
    public static string GetNumberLabel(float value) {
        if (MenuElement.ActiveMenu != null) {
            int number = (int) value + 1;
            string name = MenuElement.ActiveMenu.Label + ((char) (48 + number / 10 % 10)) + ((char) (48 + number % 10));
            string text = GetLocalizedString(name, false, false);
            if (text != null) {
                return text;
            }
        }
        return GameUtils.FormatNumber(value);
    }

    /// <summary>
    /// Returns the first item in any menu whose label matches name, ignoring case. Menus without an
    /// Items array are walked through their item chain from FirstItem.
    /// </summary>
    public static MenuItem FindItemByName(string name) {
        for (int i = 0; i < MenuCount; i++) {
            n.CMenu menu = AllMenus[i];
            if (menu.Items == null) {
                for (MenuItem item = menu.FirstItem; item != null; item = item.PreviousItem) {
                    if (item.Display.Label.Equals(name, System.StringComparison.OrdinalIgnoreCase)) {
                        return item;
                    }
                }
            } else {
                for (int j = 0; j < menu.ItemCount; j++) {
                    if (menu.Items[j].Display.Label.Equals(name, System.StringComparison.OrdinalIgnoreCase)) {
                        return menu.Items[j];
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Steps a numeric action value. Parameters 0 and 1 are the bounds, parameter 2 is the
    /// increment (with AbsDelta) or the number of steps, and the value itself is -1. The old value
    /// and the step are published in Intern/Slided and Intern/Way. The new value is stored and
    /// returned.
    /// </summary>
    public static float ComputeNumericValue(MenuItem item, ref int actionIndex, int step, ref bool result, ref int sound) {
        MenuItem.MenuAction action = item.Actions[actionIndex];
        float value;
        float range = action.Parameters.GetFloat(2);
        SlideDirectionEntry.SetDouble(step);
        SlideEntry.SetDouble(action.Parameters.GetDouble(-1));
        if ((action.Flags & MenuItem.ItemFlag.AbsDelta) != 0) {
            float increment = range;
            // With AbsDelta, the span runs from 0 to max - min on the increment's side and is cut
            // to a whole number of increments unless NoMod is set. Bounds 0 and 10 with increment
            // 3 give span 9 and the values 0, 3, 6 and 9.
            float span = increment >= 0f ? UnityEngine.Mathf.Max(action.Parameters.GetFloat(1) - action.Parameters.GetFloat(0), 0f) : UnityEngine.Mathf.Min(action.Parameters.GetFloat(1) - action.Parameters.GetFloat(0), 0f);
            float remainder = increment != 0f ? span % increment : 0f;
            if ((action.Flags & MenuItem.ItemFlag.NoMod) != 0) {
                remainder = 0f;
            }
            span -= remainder;
            if (AnalogStrength != -1f && (item.Flags & MenuItem.ItemFlag.Analog) != 0) {
                // Analog input picks a value across the span and rounds it down to the increment:
                // strength 0.5 with span 9 and increment 3 gives 5.9985, which becomes 3.
                value = AnalogStrength * (span + increment * 0.999f);
                value -= increment != 0f ? value % increment : 0f;
                // Only the first frame of an analog change plays the sound; later frames set it to
                // 0.
                if (LastInputFrame != 0L && LastInputFrame != CGameSys.m_NbFrame) {
                    sound = 0;
                } else {
                    LastInputFrame = CGameSys.m_NbFrame;
                }
            } else {
                value = (float) (action.Parameters.GetDouble(-1) - action.Parameters.GetDouble(0));
                // Stepping past the top of a cycling item restarts at 0; with NoMod, it toggles
                // between the span and 0.
                if (step > 0 && value + increment * step > span && (item.Flags & MenuItem.ItemFlag.Cycle) != 0) {
                    if ((action.Flags & MenuItem.ItemFlag.NoMod) != 0) {
                        value = value == span ? 0f : span;
                    } else {
                        value = 0f;
                    }
                } else {
                    value += increment * step;
                    // A cycling value below 0 that is off the increment grid goes to 0 instead of
                    // wrapping: with span 9 and increment 3, value 1 stepped down gives -2 and
                    // becomes 0.
                    if (value < 0f && (item.Flags & MenuItem.ItemFlag.Cycle) != 0 && increment != 0f && value % increment != 0f) {
                        value = 0f;
                    }
                }
            }
            // Cycling wraps one end to the other; otherwise the value is clamped to the span.
            if ((item.Flags & MenuItem.ItemFlag.Cycle) != 0) {
                if (increment > 0f) {
                    if (value < 0f) {
                        value = span;
                    } else if (value > span) {
                        value = 0f;
                    }
                } else if (increment < 0f) {
                    if (value > 0f) {
                        value = span;
                    } else if (value < span) {
                        value = 0f;
                    }
                } else {
                    value = UnityEngine.Mathf.Clamp(value, 0f, span);
                }
            } else if (increment >= 0f) {
                value = UnityEngine.Mathf.Clamp(value, 0f, span);
            } else {
                value = UnityEngine.Mathf.Clamp(value, span, 0f);
            }
        } else {
            float span = (float) (action.Parameters.GetDouble(1) - action.Parameters.GetDouble(0));
            // Without AbsDelta, parameter 2 is a step count that defaults to the whole range.
            // Bounds 0 and 100 with 4 steps move 50 to 75, since position 2 + 1 = 3 gives 3 * 100
            // / 4.
            if (range == 0f) {
                range = UnityEngine.Mathf.Abs(span);
            }
            if (AnalogStrength != -1f && (item.Flags & MenuItem.ItemFlag.Analog) != 0) {
                value = AnalogStrength;
                step = 0;
                if (LastInputFrame != 0L && LastInputFrame != CGameSys.m_NbFrame) {
                    sound = 0;
                } else {
                    LastInputFrame = CGameSys.m_NbFrame;
                }
            } else {
                value = (float) (action.Parameters.GetDouble(-1) - action.Parameters.GetDouble(0));
                if (span != 0f) {
                    value /= span;
                }
            }
            int steps = (int) range;
            // The normalized value is rounded to a step and then moved by step; without Cycle,
            // leaving the range plays the error sound and clamps.
            int position = (int) (steps * value + 0.5f) + step;
            if ((item.Flags & MenuItem.ItemFlag.Cycle) != 0) {
                position = MathHelper.WrapInt(position, steps + 1);
            } else {
                if (position > steps || position < 0) {
                    sound = -1;
                }
                position = UnityEngine.Mathf.Clamp(position, 0, steps);
            }
            value = position * span;
            if (steps != 0) {
                value /= steps;
            }
        }
        // The bound from parameter 0 is added back before storing.
        value += action.Parameters.GetFloat(0);
        action.Parameters.SetDouble(value, -1);
        return value;
    }

    /// <summary>
    /// Logs the missing list and returns a one-entry placeholder list.
    /// </summary>
    public virtual MenuManager.MenuList CreateMissingList(string name, MenuItem item = null) {
        UnityEngine.Debug.LogWarningFormat("Warning: List {0} not found{1}\n", new object[] {name, (item != null) ? item.DescribeItem() : string.Empty});
        return new MenuManager.MenuList(name, string.Format("<List {0} not found>", name));
    }

    /// <summary>
    /// A list is the folder it names; unknown list names are logged once and cached as a one-entry
    /// placeholder list, so later lookups stay quiet.
    /// </summary>
    public static MenuManager.MenuList GetList(string name, MenuItem item = null) {
        MenuManager.MenuList result = null;
        if (!ListCache.TryGetValue(name, out result)) {
            result = BuildFolderList(name) ?? Instance.CreateMissingList(name, item);
            ListCache.Add(name, result);
        }
        return result;
    }

    /// <summary>
    /// Steps a list-valued action. Parameter 0 names the list, and the value is an entry Key.
    /// Optional nodes receive the entry count (1), the entry index (2) and its ValueText (4);
    /// parameter 3 allows a "0" choice in front of the entries. Returns the normalized position
    /// before the step. With entries A, B, C and "0" allowed, B sits at position 2 of 3, so
    /// stepping up gives C.
    /// </summary>
    public static float ComputeListValue(MenuItem item, ref int actionIndex, int step, ref bool result, ref int sound) {
        MenuItem.MenuAction action = item.Actions[actionIndex];
        string listName = action.Parameters.GetString(0);
        MenuManager.MenuList list = GetList(listName, item);
        // NoMod makes the call only validate and republish the value.
        if ((action.Flags & MenuItem.ItemFlag.NoMod) != 0) {
            step = 0;
        }
        Evaluator.EntryNode indexNode = null;
        Evaluator.EntryNode valueNode = null;
        bool allowNone = false;
        if (action.Parameters.NodeCount > 1) {
            Evaluator.EntryNode countNode = action.Parameters.GetNode(1).Payload as Evaluator.EntryNode;
            if (countNode != null) {
                countNode.Lookup.SetDouble(list.Entries.Length, -1);
            }
            if (action.Parameters.NodeCount > 2) {
                indexNode = (action.Parameters.GetNode(2).Payload as Evaluator.EntryNode);
                if (action.Parameters.NodeCount > 3) {
                    allowNone = (action.Parameters.GetNode(3).Payload.EvaluateRounded() != 0);
                    if (action.Parameters.NodeCount > 4) {
                        valueNode = (action.Parameters.GetNode(4).Payload as Evaluator.EntryNode);
                        if (valueNode != null) {
                            valueNode.Lookup.SetDouble(-1.0, -1);
                        }
                    }
                }
            }
        }
        int last = list.Entries.Length - 1 + GameUtils.Index(allowNone);
        // For lists whose names start with "Animation/", a one-digit value is read as the key one
        // higher, written with two digits: "3" looks up "04".
        int offset = GameUtils.StartsWithAt(listName, "Animation/", 0) ? 1 : 0;
        float position;
        if (AnalogStrength != -1f && (item.Flags & MenuItem.ItemFlag.Analog) != 0 && (action.Flags & MenuItem.ItemFlag.NoMod) == 0) {
            position = AnalogStrength;
            step = 0;
            if (LastInputFrame != 0L && LastInputFrame != CGameSys.m_NbFrame) {
                sound = 0;
            } else {
                LastInputFrame = CGameSys.m_NbFrame;
            }
        } else {
            MenuManager.MenuList.CEntry entry;
            string current = action.Parameters.GetString(-1);
            // A value not in the list, and not an allowed "0", is reset to "0" or the first key
            // ("0" for an empty list), and 0 is returned without stepping.
            if (!list.EntryMap.TryGetValue(current, out entry) && !(allowNone && current == "0")) {
                bool found = false;
                if (current.Length == 1 && current[0] >= '0' && current[0] <= '9') {
                    found = list.EntryMap.TryGetValue((GameUtils.ParseLeadingInt(current, 0) + offset).ToString("D2"), out entry);
                }
                if (!found) {
                    if (list.Entries.Length == 0) {
                        action.Parameters.SetString("0", -1, false);
                        if (indexNode != null) {
                            indexNode.Lookup.SetDouble(-1.0, -1);
                        }
                        return 0f;
                    }
                    action.Parameters.SetString(allowNone ? "0" : list.Entries[0].Key, -1, false);
                    if (indexNode != null) {
                        // The index node gets -1 for "0" or for a built-in entry, else the entry's
                        // position.
                        indexNode.Lookup.SetDouble((allowNone || list.Entries[0].IsBuiltIn) ? -1 : 0, -1);
                    }
                    return 0f;
                }
            }
            position = (entry != null) ? (entry.Index + GameUtils.Index(allowNone)) / UnityEngine.Mathf.Max(1f, (float) last) : 0f;
        }
        // Without Cycle, stepping past either end plays the error sound and clamps.
        int index = UnityEngine.Mathf.RoundToInt(last * position) + step;
        if ((item.Flags & MenuItem.ItemFlag.Cycle) != 0) {
            index = MathHelper.WrapInt(index, last + 1);
        } else {
            if (index > last || index < 0) {
                sound = -1;
            }
            index = UnityEngine.Mathf.Clamp(index, 0, last);
        }
        action.Parameters.SetString(allowNone ? ((index > 0) ? list.Entries[index - 1].Key : "0") : list.Entries[index].Key, -1, false);
        if (indexNode != null) {
            indexNode.Lookup.SetDouble(allowNone ? ((index > 0) ? (list.Entries[index - 1].IsBuiltIn ? -1 : (index - 1)) : -1) : (list.Entries[index].IsBuiltIn ? -1 : index), -1);
        }
        if (valueNode != null) {
            valueNode.Lookup.SetString(allowNone ? ((index > 0) ? list.Entries[index - 1].ValueText : "-1") : list.Entries[index].ValueText, -1, false);
        }
        return position;
    }

    /// <summary>
    /// Writes the list's entry count into the action's value.
    /// </summary>
    public static void SetListCount(MenuItem item, ref int actionIndex, int step, ref bool result, ref int sound) {
        MenuItem.MenuAction action = item.Actions[actionIndex];
        string listName = action.Parameters.GetString(0);
        MenuManager.MenuList list = GetList(listName, item);
        action.Parameters.SetDouble(list.Count, -1);
    }

    /// <summary>
    /// Writes the Key of the entry at the index given in parameter 1, clamped into the list.
    /// </summary>
    public static void SetListSelection(MenuItem item, ref int actionIndex, int step, ref bool result, ref int sound) {
        MenuItem.MenuAction action = item.Actions[actionIndex];
        string listName = action.Parameters.GetString(0);
        int index = action.Parameters.GetInt(1);
        MenuManager.MenuList list = GetList(listName, item);
        action.Parameters.SetString(list.Entries[UnityEngine.Mathf.Clamp(index, 0, list.Count - 1)].Key, -1, false);
    }

    /// <summary>
    /// Copies ini sections between the config and a file: load reads from the file into the config,
    /// save writes the other way. Without a '/' in fileName the file lies in the profile folder,
    /// and inDataFolder puts it in the data folder. ".ini" is added when there is no extension or
    /// forceIni is set. Returns false when a section is missing or nothing was copied; the file is
    /// saved only on success.
    /// </summary>
    public static bool CopyIniSections(string section, string fileName, bool load, string targetSection, bool allMatching = false, bool warn = true, bool forceIni = false, bool inDataFolder = false) {
        string sectionName = fileName;
        bool result = true;
        string path = string.Empty;
        if (inDataFolder) {
            path = CGameSys.m_DataFolder;
        } else if (fileName.IndexOf('/') < 0) {
            ModFile.CreateDirectory(CGameSys.m_Profile);
            path = CGameSys.m_Profile + '/';
        }
        path += sectionName;
        if (forceIni || ModFile.GetExtension(path).Length == 0) {
            path = ModFile.EnsureExtension(path, ".ini");
        }
        if (!load) {
            // Saving deletes the old file first, so it holds only the copied sections.
            ModFile.DeleteFile(path);
        }
        n.IniFile file = new n.IniFile(path, load, false);
        string prefix = (load && targetSection != null) ? targetSection : section;
        n.IniFile source;
        n.IniFile target;
        if (load) {
            source = file;
            target = GameUtils.Config;
        } else {
            source = GameUtils.Config;
            target = file;
        }
        int count = 0;
        for (n.IniFile.CSection current = source.FirstSection(); current != null; current = (current.Next as n.IniFile.CSection)) {
            // Single-section mode runs the loop body once. Loading takes targetSection (or
            // section, else "Section") from the file into section; saving takes section into
            // targetSection (or section).
            if (!allMatching) {
                if (load) {
                    if (targetSection != null) {
                        current = source.GetSection(targetSection, false, false);
                    } else {
                        current = source.GetSection(section, false, false);
                        if (current == null) {
                            current = source.GetSection("Section", false, false);
                        }
                    }
                    sectionName = PassThrough(section);
                } else {
                    current = source.GetSection(section, false, false);
                    sectionName = PassThrough(targetSection ?? section);
                }
                if (current == null) {
                    if (warn) {
                        UnityEngine.Debug.LogWarningFormat("Warning: can't find section '{0}' in '{1}'\n", new object[] {section, source.FilePath});
                    }
                    result = false;
                    break;
                }
            } else {
                // allMatching copies every section starting with the prefix, swapping the prefix
                // when targetSection is given: saving "Key" into "Old" turns "Key1" into "Old1".
                if (!GameUtils.StartsWithIgnoreCase(current.Name, prefix, 0)) {
                    continue;
                }
                if (targetSection != null) {
                    path = (load ? section : targetSection);
                    path += current.Name.Substring(prefix.Length);
                    sectionName = PassThrough(path);
                } else {
                    sectionName = (load ? PassThrough(current.Name) : current.Name);
                }
            }
            for (n.IniFile.CEntry entry = current.FirstEntry; entry != null; entry = (n.IniFile.CEntry) entry.Next) {
                // Saving keeps parsed numbers as numbers; loading writes every value as text.
                if (!load) {
                    if (!entry.IsParsed()) {
                        target.SetString(sectionName, entry.Key, entry.Value);
                    } else {
                        target.SetDouble(sectionName, entry.Key, entry.NumericValue);
                    }
                } else {
                    target.SetString(sectionName, PassThrough(entry.Key), PassThrough(entry.GetString3(string.Empty, false)));
                }
            }
            count++;
            if (!allMatching) {
                break;
            }
        }
        if (count == 0) {
            result = false;
        }
        if (result && !load) {
            file.Save(null);
        }
        return result;
    }

    /// <summary>
    /// Adds the digits of number into the last characters of the entry's key, starting from the
    /// end, then writes value under that key: key "Score00" with number 12 becomes "Score12". The
    /// key needs enough '0' characters, and digits beyond its length are dropped.
    /// </summary>
    public static void WriteNumberedEntry(string value, n.IniFile.CEntry entry, int number) {
        DebugAssert.Assert(entry.Section != null, string.Empty);
        Builder.Length = 0;
        Builder += entry.Key;
        for (int i = Builder.Length - 1; number > 0 && i >= 0; number /= 10, i--) {
            System.Text.StringBuilder buffer = Builder.builder;
            buffer[i] = (char) (buffer[i] + number % 10);
        }
        GameUtils.Config.SetString(entry.Section.Name, PassThrough(Builder.ToString()), PassThrough(value));
    }

    /// <summary>
    /// Recursively sets parameter 3 of every submenu item's action list to 0, except for items with
    /// NoSubMenuReset.
    /// </summary>
    public static void ResetMenuValues(n.CMenu menu) {
        for (int i = 0; i < menu.ItemCount; i++) {
            if (menu.Items[i].ControlType == MenuItem.ItemType.SubMenu) {
                if (menu.Items[i].SubMenu != null) {
                    ResetMenuValues(menu.Items[i].SubMenu);
                }
                if ((menu.Items[i].Flags & MenuItem.ItemFlag.NoSubMenuReset) == 0) {
                    menu.Items[i].ActionList.SetDouble(0.0, 3);
                }
            }
        }
    }

    /// <summary>
    /// Writes count keys into section, each made of prefix followed by 00, 01 and so on; a trailing
    /// "00" on prefix is dropped first. For chat, the prefix is remembered for ChangeProfile. The
    /// first 16 keys then take the stored chat lines, replaced by value when it is non-null, plus a
    /// bool under the key with "l" appended.
    /// </summary>
    public static void SaveNetworkEntries(string section, string prefix, string value, bool isChat, int count) {
        n.IniFile.CSection iniSection = GameUtils.Config.GetSection(section, true, true);
        if (GameUtils.EndsWithAt(prefix, "00")) {
            prefix = prefix.Substring(0, prefix.Length - 2);
        }
        if (isChat) {
            NetworkSession.pendingMenuAction = prefix;
        }
        for (int i = 0; i < count; i++) {
            string key = prefix + i.ToString("D2");
            if (isChat && i < 16) {
                if (value != null) {
                    NetworkSession.chatLines[i] = value;
                }
                iniSection.SetString(PassThrough(key), NetworkSession.chatLines[i], GameUtils.Config);
                iniSection.SetBool(PassThrough(key + "l"), NetworkSession.chatLineIsSelf[i], GameUtils.Config);
            } else {
                iniSection.SetString(PassThrough(key), value, GameUtils.Config);
            }
        }
    }

    /// <summary>
    /// Coroutine asking the update server about builds, the session and network settings. It
    /// returns early for other URLs, too soon after the last check, for Steam outside manual
    /// checks, and for store builds. The status entry reads 2 while waiting. A valid answer fills
    /// build, network, session and ban values in the config, and the named item's actions run
    /// afterwards.
    /// </summary>
    public static System.Collections.IEnumerator CheckVersionRoutine(string url, CheckMode mode, string playerName, ConfigAccessor statusEntry, string itemName) {
        n.CMenu originalMenu = CurrentMenu;
        UnityEngine.Debug.Log(url);
        if (!GameUtils.StartsWithAt(url, ServerUrl, 0)) {
            yield break;
        }
        bool needsTrialCode = false;
        // Days since the last check by day of year, corrected across the new year: a last check on
        // day 360 seen on day 2 gives 7. Auto checks need 3 days and Weekly checks 7; the default
        // of -7 lets the first check through.
        int daysSinceCheck = System.DateTime.Now.DayOfYear - GameUtils.Config.GetInt("Menu", "LastVersionCheck", -7, true);
        if (daysSinceCheck < 0) {
            daysSinceCheck += 365;
        }
        if (daysSinceCheck < 3 && mode == CheckMode.Auto || daysSinceCheck < 7 && mode == CheckMode.Weekly) {
            yield break;
        }
        if (CGameSys.m_Steam && mode != CheckMode.Manual) {
            CSteam.RequestAuthTicket();
            yield break;
        }
        if (CGameSys.m_Store) {
            yield break;
        }
        UpdateState status = UpdateState.UpToDate;
        bool needsLogin = false;
        statusEntry.SetDouble(2.0, -1);
        string trialCode = ((CGameSys.m_pTrialAccount != null) ? UnityEngine.PlayerPrefs.GetString(CGameSys.m_pTrialAccount) : string.Empty);
        NetworkSession.machineCode = 2271560481u;
        if (!CGameSys.m_Trial || CGameSys.m_Steam) {
            if (!CGameSys.m_Store) {
                // Mixes the email characters into a number: each round shifts left, copies the old
                // bit 30 into bit 0, clears bit 30 and adds the character code. The result is sent
                // in hex.
                int hash = 0;
                for (int i = 0; i < CGameSys.m_UserEmail.Length; i++) {
                    int carry = (hash & 1073741824) >> 30;
                    hash <<= 1;
                    hash &= -1073741825;
                    hash |= carry;
                    hash += (int) CGameSys.m_UserEmail[i];
                }
                NetworkSession.machineCode = (uint) hash;
            } else {
                NetworkSession.machineCode = 1126270821u;
            }
            // Without a user name or email, the trial is forced and the request goes out without
            // code and email.
            if (CGameSys.m_UserName.Length == 0 || CGameSys.m_UserEmail.Length == 0) {
                CGameSys.UpdateForcedTrial(false);
                needsLogin = true;
            } else {
                url = url + string.Format("?code={0}&email={1:X8}", CGameSys.m_UserCode, NetworkSession.machineCode);
            }
            if (trialCode.Length > 0) {
                url = url + "&tc=" + trialCode;
            }
        } else if (CGameSys.m_pTrialAccount != null && mode == CheckMode.Manual) {
            NetworkSession.machineCode = 2271560481u;
            if (trialCode.Length > 0) {
                url = url + string.Format("?code={0}&email={1:X}", trialCode, 2271560481u);
                CGameSys.m_UserCode = trialCode;
            } else {
                url = url + string.Format("?code={0}&email={1:X}", "87654321", 2271560481u);
                needsTrialCode = true;
            }
            NetworkSession.keyCode = (CGameSys.m_UserCode = trialCode);
        } else {
            url = url + string.Format("?code={0}&email={1:X}", "12345678", 2271560481u);
        }
        // Player names other than the default that do not start with FakePrefix are added escaped.
        if (!"Player 1".Equals(playerName, System.StringComparison.OrdinalIgnoreCase) && !GameUtils.StartsWithAt(playerName, FakePrefix, 0)) {
            url = url + "&n=" + GameUtils.EscapeUrl(playerName);
        }
        url = url + "&Os=" + GameUtils.GetPlatformName() + "&Unity=1";
        UnityEngine.Networking.UnityWebRequest request = UnityEngine.Networking.UnityWebRequest.Get(url);
        yield return WebRequestHelper.Send(request);
        // If another request or a cancel changed the status while waiting, this answer is ignored.
        if (statusEntry.GetInt(-1) != 2) {
            yield break;
        }
        bool hasError = true;
        string responseText = string.Empty;
        int serverVersion = 0;
        if (WebRequestHelper.HasError(request)) {
            UnityEngine.Debug.LogWarningFormat("Warning: couldn't get URL content ('{0}')", new object[] {request.error});
        } else {
            responseText = request.downloadHandler.text;
            // The answer counts only when it has its marker line, the number after the marker
            // equals the answer's line count, and neither "Warning" nor "Error" appears.
            int marker = responseText.IndexOf("\nMG-on");
            if (marker >= 0) {
                int.TryParse(responseText.Substring(marker + 6), out serverVersion);
                hasError = (responseText.Contains("Warning") || responseText.Contains("Error") || serverVersion != GameUtils.CountChar(responseText, '\n', 0, -1));
            }
        }
        if (!hasError) {
            int position = 0;
            int nextLine = GameUtils.NextLineStart(responseText, position);
            // The first line holds the latest build, latest sub-build, required build and patch
            // build.
            int latestBuild = GameUtils.ParseIntOrZero(GameUtils.ReadToken(responseText, ref position, true, false));
            // A licensed, logged-in copy has ForceT cleared unless it holds -1234 or less.
            if (!CGameSys.m_Trial && !needsLogin && GameUtils.Config.GetInt("Menu", "ForceT", 0, true) > -1234) {
                GameUtils.Config.SetBool("Menu", "ForceT", false);
            }
            status = ((latestBuild > CGameSys.m_GameBuild) ? UpdateState.NewBuild : UpdateState.UpToDate);
            int latestSubBuild = GameUtils.ParseIntOrZero(GameUtils.ReadToken(responseText, ref position, true, false));
            // When the main build is current, non-manual checks compare sub-build numbers.
            if (status == UpdateState.UpToDate && CGameSys.m_GameSubBuild != 0u && mode != CheckMode.Manual) {
                status = ((latestSubBuild > CGameSys.m_GameSubBuild) ? UpdateState.NewBuild : UpdateState.UpToDate);
            }
            int requiredBuild = GameUtils.ParseIntOrZero(GameUtils.ReadToken(responseText, ref position, true, false));
            GameUtils.Config.SetBool("NW_Intern", "UpdateRequired", requiredBuild > CGameSys.m_GameSubBuild || latestBuild > CGameSys.m_GameBuild);
            int patchBuild = GameUtils.ParseIntOrZero(GameUtils.ReadToken(responseText, ref position, true, false));
            GameUtils.Config.SetBool("Intern", "Patchable", CGameSys.m_GameSubBuild >= patchBuild);
            // A negative latest build forces the trial on licensed copies; Manual or Weekly checks
            // then report NewBuild and other checks report Invalid.
            if (latestBuild < 0) {
                if (!CGameSys.m_Trial) {
                    CGameSys.UpdateForcedTrial(false);
                }
                if (mode == CheckMode.Manual || mode == CheckMode.Weekly) {
                    status = UpdateState.NewBuild;
                } else {
                    status = UpdateState.Invalid;
                }
            }
            // Only checks other than Manual record the check day.
            if (mode != CheckMode.Manual) {
                GameUtils.Config.SetDouble("Menu", "LastVersionCheck", System.DateTime.Now.DayOfYear);
            }
            // The following lines hold the connection test, the change log, the session id with
            // owner and reputation, the detected address, name usage, a trial code when one was
            // requested, and ban info. An empty change log or ban info, or one starting with "0",
            // is stored as "-1".
            position = nextLine;
            int connectionStatus = GameUtils.ParseIntOrZero(GameUtils.ReadToken(responseText, ref position, true, false));
            if (connectionStatus == -3) {
                GameUtils.Config.SetDouble("NW_Intern", "ConnectionTest", -1.0);
            }
            position = GameUtils.NextLineStart(responseText, position);
            string token = GameUtils.ReadToken(responseText, ref position, true, false);
            GameUtils.Config.SetString("NW_Intern", "ChangeLog", (token.Length == 0 || token[0] == '0') ? "-1" : token);
            position = GameUtils.NextLineStart(responseText, position);
            NetworkSession.ParseSessionId(GameUtils.ReadToken(responseText, ref position, true, false), true);
            GameUtils.Config.SetDouble("NW_Intern", "SessionId", NetworkSession.sessionId);
            // A session id of -1 is stored as -1 in the config but kept as 0 in NetworkSession.
            if (NetworkSession.sessionId == -1) {
                NetworkSession.sessionId = 0;
            }
            NetworkSession.ownerId = GameUtils.ParseIntOrZero(GameUtils.ReadToken(responseText, ref position, true, false));
            GameUtils.Config.SetDouble("NW_Intern", "MyReputation", GameUtils.ParseIntOrZero(GameUtils.ReadToken(responseText, ref position, true, false)));
            position = GameUtils.NextLineStart(responseText, position);
            string detectedIp = GameUtils.ReadToken(responseText, ref position, true, false);
            GameUtils.Config.SetString("NW_Intern", "DetectedIp", detectedIp);
            position = GameUtils.NextLineStart(responseText, position);
            GameUtils.Config.SetDouble("NW_Intern", "NameUsed", GameUtils.ParseIntOrZero(GameUtils.ReadToken(responseText, ref position, true, false)));
            NetworkSession.lastSessionUpdate = GameUtils.TotalTime;
            if (needsTrialCode) {
                position = GameUtils.NextLineStart(responseText, position);
                CGameSys.m_UserCode = GameUtils.ReadToken(responseText, ref position, true, false);
                UnityEngine.PlayerPrefs.SetString(CGameSys.m_pTrialAccount, CGameSys.m_UserCode);
            }
            position = GameUtils.NextLineStart(responseText, position);
            token = GameUtils.ReadToken(responseText, ref position, true, false);
            GameUtils.Config.SetString("NW_Intern", "BanInfo", (token.Length == 0 || token[0] == '0') ? "-1" : token);
            // Answers of version 8 or more add three values, each XORed with 17185, which are
            // reported through OnPointScored when the first one is present and nonzero.
            if (serverVersion >= 8) {
                position = GameUtils.NextLineStart(responseText, position);
                token = GameUtils.ReadToken(responseText, ref position, true, false);
                int scoreA = GameUtils.ParseIntOrZero(token) ^ 17185;
                if (token.Length > 0 && token[0] != '-' && scoreA != 0) {
                    int scoreB = GameUtils.ParseIntOrZero(GameUtils.ReadToken(responseText, ref position, true, false)) ^ 17185;
                    int scoreC = GameUtils.ParseIntOrZero(GameUtils.ReadToken(responseText, ref position, true, false)) ^ 17185;
                    CGameSys.m_pCurrent.OnPointScored(scoreA, scoreB, scoreC, false, true, false);
                }
            }
            // Version 9 or more adds a push port range "min-max", each end clamped to 1024..65535;
            // a single number sets both ends.
            if (serverVersion >= 9) {
                position = GameUtils.NextLineStart(responseText, position);
                token = GameUtils.ReadToken(responseText, ref position, true, false);
                string[] ports = GameUtils.SplitTokens(token, '-');
                if (ports.Length > 0) {
                    NetworkSession.minPushPort = UnityEngine.Mathf.Clamp(GameUtils.ParseLeadingInt(ports[0], 0), 1024, 65535);
                    NetworkSession.maxPushPort = ((ports.Length > 1) ? UnityEngine.Mathf.Clamp(GameUtils.ParseLeadingInt(ports[1], 0), 1024, 65535) : NetworkSession.minPushPort);
                }
            }
        } else {
            status = UpdateState.Failed;
        }
        // NewBuildAvailable is true when the server reports a new build.
        NewBuildAvailable = (status == UpdateState.NewBuild);
        statusEntry.SetDouble((int) status, -1);
        // The item's actions run when the menu has not changed or the check was not a background
        // one.
        if (CurrentMenu == originalMenu || mode != CheckMode.Background) {
            MenuItem item = FindItemByName(itemName);
            if (item != null) {
                ProcessItemActions(item, ItemSlot.None, 0, 0, null, 0);
            } else {
                UnityEngine.Debug.LogWarningFormat("Warning: didn't find item '{0} for CheckNewBuild", new object[] {itemName});
            }
        }
        // With Elo ranking on, the OnlineRanking section is saved to a file in the data folder.
        if (GameUtils.Config.GetBool("OnlineRanking", "Elo", false)) {
            CopyIniSections("OnlineRanking", "Profiles/Mana.dat", false, null, false, true, false, true);
        }
    }

    /// <summary>
    /// Coroutine requesting a licence key for id. The status entry reads 4 while waiting, and the
    /// answer is dropped if the status changes meanwhile. An answer ending in the signature marker
    /// is either "Invalid" (status 1) or a key, which is written to Key.txt with CRLF line ends and
    /// applied, the status taking the KeyStatus result. Any other answer sets 3. The named item's
    /// actions then run if a menu is open.
    /// </summary>
    public static System.Collections.IEnumerator KeyRequestRoutine(string id, ConfigAccessor statusEntry, string itemName) {
        statusEntry.SetDouble(4.0, -1);
        string keyUrl = string.Format("https://updates.example/paypal/KeyRequest.php?g={0}&Id={1}&Os={2}", CGameSys.m_GameNameShort, id, GameUtils.GetPlatformName());
        UnityEngine.Networking.UnityWebRequest request = UnityEngine.Networking.UnityWebRequest.Get(keyUrl);
        yield return WebRequestHelper.Send(request);
        if (statusEntry.GetInt(-1) != 4) {
            yield break;
        }
        if (WebRequestHelper.HasError(request)) {
            UnityEngine.Debug.LogWarningFormat("Warning: couldn't get URL content ('{0}')", new object[] {request.error});
        }
        if (GameUtils.EndsWithAt(request.downloadHandler.text, "MG-Sign")) {
            if (GameUtils.StartsWithAt(request.downloadHandler.text, "Invalid", 0)) {
                statusEntry.SetDouble(1.0, -1);
            } else {
                TextFileAccessor keyFile = ModFile.CreateTextFile("Key.txt", true);
                keyFile.WriteString(request.downloadHandler.text.Replace("MG-Sign", string.Empty).Replace("\n", "\r\n"));
                keyFile.Close();
                statusEntry.SetDouble((int) ApplyLicenseKey(true), -1);
            }
        } else {
            statusEntry.SetDouble(3.0, -1);
        }
        if (CurrentMenu != null) {
            MenuItem item = FindItemByName(itemName);
            if (item != null) {
                ProcessItemActions(item, ItemSlot.None, 0, 0, null, 0);
            } else {
                UnityEngine.Debug.LogWarningFormat("Warning: didn't find item '{0} for CheckNewBuild", new object[] {itemName});
            }
        }
    }

    /// <summary>
    /// Loads the key file; force skips the existence check. On success, the user name and email are
    /// stored, every KeyDependent menu is reloaded keeping its items, CurrentMenu is restored if
    /// reloading changed it, and the game's OnBeforeInit runs.
    /// </summary>
    public static MenuManager.KeyStatus ApplyLicenseKey(bool force = false) {
        if (!force && !ModFile.FileExists(CGameSys.m_DataFolder + "Key.txt", true)) {
            return MenuManager.KeyStatus.Missing;
        }
        if (CGameSys.LoadKeyAndTrialState(true)) {
            return MenuManager.KeyStatus.Failed;
        }
        GameUtils.Config.SetString("Intern", "UserName", CGameSys.m_UserName);
        GameUtils.Config.SetString("Intern", "UserEmail", CGameSys.m_UserEmail);
        n.CMenu menu = CurrentMenu;
        n.CMenu.ReloadGeneration++;
        for (int i = 0; i < MenuCount; i++) {
            n.CMenu current = AllMenus[i];
            if ((current.Flags & n.CMenu.MenuFlags.KeyDependent) != 0) {
                current.LoadMenu(current.ArrayFactory + ".menu", n.CMenu.MenuOptions.KeepItems);
            }
        }
        if (CurrentMenu != menu) {
            CurrentMenu = menu;
            SetDisplayedMenu(menu);
        }
        CGameSys.m_pCurrent.OnBeforeInit();
        return MenuManager.KeyStatus.Accepted;
    }

    /// <summary>
    /// Clamped to 0.002..100.
    /// </summary>
    public static void SetMouseSensitivity(MenuItem.MenuAction action) {
        CGameSys.m_MouseSens = UnityEngine.Mathf.Clamp((float) action.Parameters.GetDouble(0), 0.002f, 100f);
    }

    /// <summary>
    /// Back on the bottom menu; when called from MenuBack, Previous is null here. An in-game menu
    /// closes the menus, unpauses and restarts the game music, returning false. The main menu while
    /// GameUtils.IsReady is false restores backups and exits, also returning false. Any other menu
    /// just clears CurrentMenu and returns true.
    /// </summary>
    public virtual bool HandleBack(bool withSound) {
        IsMenuLocked = false;
        ClearEditorItem();
        if ((CurrentMenu.Flags & n.CMenu.MenuFlags.InGame) != 0) {
            CGameSys.ProcessInputs(false);
            SetActiveMenu((n.CMenu) CurrentMenu.Previous, (OpenFlags) (withSound ? 2 : 0));
            CGameSys.m_pCurrent.SetPause(false, 1);
            CGameSys.PlayMusic(MusicTrack.Game, true);
        } else if (CurrentMenu.ArrayFactory.Equals(MainMenuName, System.StringComparison.OrdinalIgnoreCase) && !GameUtils.IsReady) {
            UnityEngine.Debug.Log("=== Exit from MenuBack() ===\n");
            RestoreBackups();
            CGameSys.m_pCurrent.ClearScreen(ClearMode.Exit);
        } else {
            CurrentMenu = null;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Network callbacks write 1 for success and -1 for failure into the action passed as state.
    /// </summary>
    private static void OnConnectResult(bool success, object connection, object state) {
        MenuItem.MenuAction action = state as MenuItem.MenuAction;
        action.Parameters.SetDouble(success ? 1 : -1, -1);
    }

    private static void OnHostResult(bool success, object state) {
        MenuItem.MenuAction action = state as MenuItem.MenuAction;
        action.Parameters.SetDouble(success ? 1 : -1, -1);
        GameUtils.Config.SetDouble("NW_Intern", "UsedPort", (double) NetworkSession.activePort);
    }

    private static void OnServerCount(int count) {
        GameUtils.Config.SetDouble("NW_Intern", "NbServerAll", (double) count);
    }

    /// <summary>
    /// Restores SavedMenu as the base of the stack. An open menu is reopened on top of it, and
    /// Menu/InGame is set from the bottom of the resulting stack; with nothing open, the saved menu
    /// itself is reopened. SavedMenu is then cleared.
    /// </summary>
    public static void RestoreSavedMenu() {
        if (SavedMenu != null) {
            n.CMenu menu = CurrentMenu;
            CurrentMenu = SavedMenu;
            if (menu != null) {
                SetActiveMenu(menu, OpenFlags.Default);
                while (menu.Previous != null) {
                    menu = (n.CMenu) menu.Previous;
                }
                if ((menu.Flags & n.CMenu.MenuFlags.InGame) != 0) {
                    GameUtils.Config.SetDouble("Menu", "InGame", 1.0);
                } else {
                    GameUtils.Config.SetDouble("Menu", "InGame", 0.0);
                }
            } else {
                SetActiveMenu(CurrentMenu, OpenFlags.Default);
            }
            SavedMenu = null;
        }
    }

    /// <summary>
    /// Coroutine capturing a keyboard binding for the action's entry: parameter 0 is the
    /// BindingMode, and parameter 1 is the prompt shown meanwhile. The last character of the
    /// section name picks the input, so '1' uses m_pAttachedInput[1]. Modes from Axis on build a
    /// combination that is saved once it stays unchanged for 1.5 s; other modes save the first key
    /// pressed. Intern/WaitingInput is set while waiting.
    /// </summary>
    public static System.Collections.IEnumerator KeyboardInputRoutine(MenuItem.MenuAction action) {
        SetPendingEdit(action.Parameters);
        string defaultText = action.Parameters.GetString(1);
        action.Parameters.SetString(defaultText, -1, false);
        IsWaitingInput = (IsEditing = true);
        BindingMode mode = (BindingMode) action.Parameters.GetInt(0);
        bool isNumberInput = (mode >= BindingMode.Axis);
        bool allowsText = (mode != BindingMode.Plain && !isNumberInput);
        bool valueChanged = false;
        bool isDone = false;
        bool isConfirmed = false;
        double lastChangeTime = GameUtils.TotalTime;
        string lastText = string.Empty;
        string menuName = action.Parameters.CurrentEntry.Section.Name;
        int slotIndex = ((menuName.Length > 0) ? menuName[menuName.Length - 1] - '1' : 0);
        n.CTooInterface input = CGameSys.m_pAttachedInput[1 + slotIndex];
        GameUtils.Config.SetBool("Intern", "WaitingInput", true);
        while (!isDone) {
            InputState.RepeatDelay = 2;
            yield return null;
            if (allowsText) {
                action.Parameters.SetString((InputState.ModifierKey != 0) ? InputState.DescribeKey(string.Empty, InputState.ModifierKey) : defaultText, -1, false);
            }
            if (isNumberInput) {
                string combo = string.Empty;
                for (int i = 0; i < InputState.AllKeyCodes.Length; i++) {
                    UnityEngine.KeyCode key = (UnityEngine.KeyCode) InputState.AllKeyCodes.GetValue(i);
                    // Joystick buttons are skipped for key actions, AltGr and None are always
                    // skipped, and keys already bound to the guarded buttons are skipped unless
                    // the mode is Any.
                    if (action.Kind == MenuItem.ActionKind.KeyCfg && key >= UnityEngine.KeyCode.JoystickButton0 && key <= UnityEngine.KeyCode.JoystickButton19 || (key == UnityEngine.KeyCode.AltGr || key == UnityEngine.KeyCode.None)) {
                        continue;
                    }
                    if (mode != BindingMode.Any && IsBindingUsed(mode, input, key, 0)) {
                        continue;
                    }
                    if (InputState.IsKeyHeld(key)) {
                        // Qualifying held keys join the combination. Any other key going down,
                        // such as a mouse button or the cancel action outside Cancel mode, ends
                        // the capture and restores the old text.
                        if (action.Kind == MenuItem.ActionKind.KeyCfg && (key < UnityEngine.KeyCode.Mouse0 || key > UnityEngine.KeyCode.Mouse2) || (key < UnityEngine.KeyCode.Mouse0 || key > UnityEngine.KeyCode.Mouse6) && (key < UnityEngine.KeyCode.JoystickButton0 || key > UnityEngine.KeyCode.Joystick8Button19)) {
                            if (mode == BindingMode.Cancel || !InputState.IsActionDown(InputAction.Cancel)) {
                                string name;
                                if (InputState.NamesByKeyCode.TryGetValue(key, out name)) {
                                    if (combo.Length > 0) {
                                        combo += " + ";
                                    }
                                    combo += name;
                                }
                                continue;
                            }
                        }
                        if (InputState.IsKeyDown(key)) {
                            ApplyPendingEdit();
                            isDone = true;
                        }
                    }
                }
                // After saving, the capture waits until every key is released.
                if (isConfirmed) {
                    if (combo.Length == 0) {
                        isDone = true;
                    }
                } else if (combo != lastText) {
                    lastText = combo;
                    lastChangeTime = GameUtils.TotalTime;
                    action.Parameters.SetString((lastText.Length > 0) ? lastText : defaultText, -1, false);
                } else if (GameUtils.TotalTime > lastChangeTime + 1.5 && lastText.Length > 0) {
                    // ApplyPendingEdit first puts the old binding back, so SaveKeyBinding passes
                    // it on as the previous binding instead of the prompt text.
                    ApplyPendingEdit();
                    SaveKeyBinding(action.Parameters.CurrentEntry, lastText, true);
                    valueChanged = true;
                    isConfirmed = true;
                    GameUtils.Config.SetBool("Intern", "WaitingInput", false);
                    CGameSys.PlaySoundEffect(SoundEffect.Move, false, 0, 0, 0, 1f, -1, null);
                } else if (GameUtils.TotalTime > lastChangeTime + 5.0) {
                    // Five seconds without a change end the capture unchanged.
                    ApplyPendingEdit();
                    isDone = true;
                }
            } else if (InputState.IsKeyboardActive()) {
                for (int i = 0; i < InputState.AllKeyCodes.Length; i++) {
                    UnityEngine.KeyCode key = (UnityEngine.KeyCode) InputState.AllKeyCodes.GetValue(i);
                    if (action.Kind == MenuItem.ActionKind.KeyCfg && key >= UnityEngine.KeyCode.JoystickButton0 && key <= UnityEngine.KeyCode.JoystickButton19) {
                        continue;
                    }
                    if (InputState.IsKeyDown(key)) {
                        // In Menu and Special modes a modifier alone is not captured; it is
                        // appended to the next key's name.
                        if (allowsText && InputState.IsModifier(key)) {
                            continue;
                        }
                        ApplyPendingEdit();
                        if (action.Kind == MenuItem.ActionKind.KeyCfg && (key < UnityEngine.KeyCode.Mouse0 || key > UnityEngine.KeyCode.Mouse2) || (key < UnityEngine.KeyCode.Mouse0 || key > UnityEngine.KeyCode.Mouse6) && (key < UnityEngine.KeyCode.JoystickButton0 || key > UnityEngine.KeyCode.Joystick8Button19)) {
                            if (mode == BindingMode.Cancel || !InputState.IsActionDown(InputAction.Cancel)) {
                                string name;
                                if (InputState.NamesByKeyCode.TryGetValue(key, out name)) {
                                    if (allowsText && InputState.ModifierKey != 0) {
                                        name = name + " " + InputState.ModifierKey;
                                    }
                                    SaveKeyBinding(action.Parameters.CurrentEntry, name, true);
                                    CGameSys.PlaySoundEffect(SoundEffect.Move, false, 0, 0, 0, 1f, -1, null);
                                    valueChanged = true;
                                }
                            }
                        }
                        isDone = true;
                        break;
                    }
                }
            }
        }
        // Without a saved binding the error sound plays. In either case CGameSys.ProcessInputs
        // runs and held presses wait half a second before repeating.
        if (!valueChanged) {
            CGameSys.PlaySoundEffect(SoundEffect.Error, false, 0, 0, 0, 1f, -1, null);
        }
        CGameSys.ProcessInputs(false);
        IsWaitingInput = (IsEditing = false);
        LastPressedButton = -1;
        LastInputTime = GameUtils.TotalTime + 0.5;
        GameUtils.Config.SetBool("Intern", "WaitingInput", false);
        // The repeat delay was lowered for the capture and is restored here.
        InputState.RepeatDelay = 60;
    }

    /// <summary>
    /// Axis numbers are 1-based: axis 0 moved negative gives "AnalogAxeNeg 1".
    /// </summary>
    private static string GetAxisName(bool negative, int axis) {
        return (negative ? "AnalogAxeNeg " : "AnalogAxePos ") + (axis + 1);
    }

    /// <summary>
    /// Button numbers are 1-based: index 0 gives "Button 1".
    /// </summary>
    private static string GetButtonName(int button) {
        return "Button " + (button + 1);
    }

    /// <summary>
    /// Reports whether key, or for a negative key the axis, is already bound to a guarded button.
    /// Special checks buttons 21 and 22, Menu checks from button 0 to Right, and other modes from
    /// button 2 to Right. Axis bindings hold signed, 1-based indices, so -3 and 3 both match axis
    /// 2.
    /// </summary>
    private static bool IsBindingUsed(MenuManager.BindingMode mode, n.CTooInterface device, UnityEngine.KeyCode key, int axis = 0) {
        ButtonId first;
        ButtonId last;
        if (mode == MenuManager.BindingMode.Special) {
            first = (ButtonId) 21;
            last = (ButtonId) ((int) first + 1);
        } else {
            first = (ButtonId) ((mode == MenuManager.BindingMode.Menu) ? 0 : 2);
            last = ButtonId.Right;
        }
        for (ButtonId button = first; (int) button <= (int) last; button = (ButtonId) ((int) button + 1)) {
            // A button with no binding entry uses nothing.
            if (device.bindings[(int) button] == null) {
                continue;
            }
            InputBinding binding = device.bindings[(int) button].binding;
            if ((int) key >= 0) {
                if (binding.keyCodes != null) {
                    for (int i = 0; i < binding.keyCodes.Length; i++) {
                        if (binding.keyCodes[i] == (int) key) {
                            return true;
                        }
                    }
                }
            } else if (binding.axisIndices != null) {
                for (int i = 0; i < binding.axisIndices.Length; i++) {
                    if (UnityEngine.Mathf.Abs(binding.axisIndices[i]) - 1 == axis) {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Coroutine capturing a controller binding on m_pAttachedInput[3 + slot]. Axes count only when
    /// they move beyond a threshold from where they rested at the start. Input is accepted only
    /// after one frame with nothing held, so a button held when the capture starts must be released
    /// first. A keyboard key ends the capture unchanged.
    /// </summary>
    private static System.Collections.IEnumerator ControllerInputRoutine(MenuItem.MenuAction action) {
        SetPendingEdit(action.Parameters);
        string defaultText = action.Parameters.GetString(1);
        action.Parameters.SetString(defaultText, -1, false);
        BindingMode mode = (BindingMode) action.Parameters.GetInt(0);
        IsWaitingInput = (IsEditing = true);
        double lastChangeTime = GameUtils.TotalTime;
        string lastText = string.Empty;
        GameUtils.Config.SetBool("Intern", "WaitingInput", true);
        bool wasUsed = false;
        bool isDone = false;
        bool isConfirmed = false;
        bool isAxisMode = (mode >= BindingMode.Axis);
        string menuName = action.Parameters.CurrentEntry.Section.Name;
        int slotIndex = ((menuName.Length > 0) ? menuName[menuName.Length - 1] - '1' : 0);
        n.CTooInterface input = CGameSys.m_pAttachedInput[3 + slotIndex];
        int axisCount = input.axisValues.Length;
        float[] initialAxes = new float[axisCount];
        IsWaitingInput = (IsEditing = true);
        input.ReadRaw();
        for (int i = 0; i < initialAxes.Length; i++) {
            initialAxes[i] = input.axisValues[i];
        }
        UnityEngine.KeyCode baseKey = input.buttonBase;
        InputState.RepeatDelay = 0;
        // Threshold example: a dead zone of 0.5 gives min(0.5, 1 - 0.65) = 0.35, and a dead zone
        // of 0.9 gives 0.
        float threshold = UnityEngine.Mathf.Min(JoyDeadZone, UnityEngine.Mathf.Max(0f, 1f - (JoyDeadZone + 0.15f)));
        bool isArmed = false;
        while (!isDone) {
            yield return null;
            bool needsRelease = false;
            int index;
            input.ReadRaw();
            if (InputState.IsKeyboardActive()) {
                if (!isArmed) {
                    needsRelease = true;
                } else {
                    for (index = 0; index < InputState.AllKeyCodes.Length; index++) {
                        UnityEngine.KeyCode key = (UnityEngine.KeyCode) InputState.AllKeyCodes.GetValue(index);
                        if (UnityEngine.Input.GetKeyDown(key)) {
                            if (key < UnityEngine.KeyCode.JoystickButton0 || key > UnityEngine.KeyCode.Joystick8Button19) {
                                ApplyPendingEdit();
                                isDone = true;
                                break;
                            }
                        }
                    }
                    // An index short of the end means the scan broke on a key, so the capture loop
                    // is left at once.
                    if (index != InputState.AllKeyCodes.Length) {
                        break;
                    }
                }
            }
            // Modes from Axis on build combinations of free buttons and moved axes, with the same
            // 1.5 s and 5 s timing as the keyboard capture.
            if (isAxisMode) {
                string combo = string.Empty;
                for (int i = 0; i < input.buttonStates.Length; i++) {
                    if (mode != BindingMode.Any && IsBindingUsed(mode, input, (UnityEngine.KeyCode) (i + (int) baseKey), 0)) {
                        continue;
                    }
                    if (input.buttonStates[i]) {
                        if (combo.Length > 0) {
                            combo += " + ";
                        }
                        combo += GetButtonName(i);
                    }
                }
                for (index = 0; index < axisCount; index++) {
                    float axisValue = input.axisValues[index];
                    if (axisValue != 0f && UnityEngine.Mathf.Abs(axisValue - initialAxes[index]) > threshold) {
                        if (combo.Length > 0) {
                            combo += " + ";
                        }
                        combo += GetAxisName(axisValue < 0f, index);
                    }
                }
                if (isConfirmed) {
                    if (combo.Length == 0) {
                        isDone = true;
                    }
                } else if (combo != lastText) {
                    lastText = combo;
                    lastChangeTime = GameUtils.TotalTime;
                    action.Parameters.SetString((lastText.Length > 0) ? lastText : defaultText, -1, false);
                } else if (lastText.Length > 0 && GameUtils.TotalTime > lastChangeTime + 1.5) {
                    ApplyPendingEdit();
                    SaveControlBinding(action.Parameters.CurrentEntry, lastText, true);
                    isConfirmed = true;
                    GameUtils.Config.SetBool("Intern", "WaitingInput", false);
                    CGameSys.PlaySoundEffect(SoundEffect.Move, false, 0, 0, 0, 1f, -1, null);
                } else if (GameUtils.TotalTime > lastChangeTime + 5.0) {
                    ApplyPendingEdit();
                    isDone = true;
                }
            } else {
                // Other modes save the first button, else the first moved axis, and leave the loop
                // straight away.
                for (index = 0; index < input.buttonStates.Length; index++) {
                    if (input.buttonStates[index]) {
                        if (!isArmed) {
                            needsRelease = true;
                        } else {
                            ApplyPendingEdit();
                            SaveControlBinding(action.Parameters.CurrentEntry, GetButtonName(index), true);
                            wasUsed = true;
                            isDone = true;
                            break;
                        }
                    }
                }
                if (index != input.buttonStates.Length) {
                    break;
                }
                for (index = 0; index < axisCount; index++) {
                    float axisValue = input.axisValues[index];
                    if (axisValue != 0f && UnityEngine.Mathf.Abs(axisValue - initialAxes[index]) > threshold) {
                        if (!isArmed) {
                            needsRelease = true;
                        } else {
                            ApplyPendingEdit();
                            SaveControlBinding(action.Parameters.CurrentEntry, GetAxisName(axisValue < 0f, index), true);
                            wasUsed = true;
                            isDone = true;
                            break;
                        }
                    }
                }
                if (index != axisCount) {
                    break;
                }
            }
            // A frame with nothing held arms the capture.
            if (!needsRelease) {
                isArmed = true;
            }
        }
        CGameSys.ProcessInputs(false);
        IsWaitingInput = (IsEditing = false);
        LastPressedButton = -1;
        LastInputTime = GameUtils.TotalTime + 0.5;
        // Unless a combination was already confirmed with its own sound, the waiting flag is
        // cleared; Back then plays after a save and Cancel otherwise.
        if (!isConfirmed) {
            GameUtils.Config.SetBool("Intern", "WaitingInput", false);
            CGameSys.PlaySoundEffect(wasUsed ? SoundEffect.Back : SoundEffect.Cancel, false, 0, 0, 0, 1f, -1, null);
        }
        InputState.RepeatDelay = 60;
    }

    /// <summary>
    /// Remembers the accessor and its current text; ApplyPendingEdit writes that text back once and
    /// forgets the entry, so later calls do nothing.
    /// </summary>
    public static void SetPendingEdit(ConfigAccessor accessor) {
        PendingEditEntry = accessor;
        PendingValue = accessor.GetString(-1);
    }

    public static void ApplyPendingEdit() {
        if (PendingEditEntry != null) {
            PendingEditEntry.SetString(PendingValue, -1, false);
            PendingEditEntry = null;
        }
    }

    /// <summary>
    /// Asked by UpdateMenus on idle updates while TimeScaleState is running; false closes the
    /// menus, saves the settings and quits.
    /// </summary>
    public virtual bool CanContinue() {
        return true;
    }

    public virtual void OnMenuChanged(n.CMenu menu) {
    }

    public virtual void OnEnter(n.CMenu menu, MenuItem item) {
    }

    /// <summary>
    /// Maps the item type tokens, ignoring case, to text modes, and returns false for any other
    /// text.
    /// </summary>
    public virtual bool TryParseItemType(ref MenuItem.TextMode mode, string text) {
        if (text.Equals("#Num", System.StringComparison.OrdinalIgnoreCase)) {
            mode = MenuItem.TextMode.Value;
        } else if (text.Equals("#%", System.StringComparison.OrdinalIgnoreCase)) {
            mode = MenuItem.TextMode.Percent;
        } else if (text.Equals("#Text", System.StringComparison.OrdinalIgnoreCase)) {
            mode = MenuItem.TextMode.TextList;
        } else if (text.Equals("#Image", System.StringComparison.OrdinalIgnoreCase)) {
            mode = MenuItem.TextMode.Index;
        } else if (text.Equals("#ImageGI", System.StringComparison.OrdinalIgnoreCase) || text.Equals("#ImageGiSize", System.StringComparison.OrdinalIgnoreCase)) {
            mode = MenuItem.TextMode.ImageGi;
        } else if (text.Equals("#Entry", System.StringComparison.OrdinalIgnoreCase)) {
            mode = MenuItem.TextMode.IniEntry;
        } else if (text.Equals("#None", System.StringComparison.OrdinalIgnoreCase)) {
            mode = MenuItem.TextMode.None;
        } else {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Default hooks for subclasses: no item binding is created, and the Handle methods report
    /// nothing handled.
    /// </summary>
    public virtual ValueItem CreateItemBinding(n.CMenu menu, string name, ref int index) {
        return null;
    }

    public virtual bool HandleItemAction(MenuItem item, ref string text, string command, ref int index, n.CMenu menu, ref int x, ref int y, ref bool handled) {
        return false;
    }

    public virtual bool HandleItemValue(MenuItem item, MenuItem.MenuAction action, string command, string argument, ref int index, n.CMenu menu) {
        return false;
    }

    public virtual bool HandleItemPointer(MenuItem item, UnityEngine.Vector2 position, ref MenuElement.MenuFlags flags, bool pressed, n.CMenu menu) {
        return false;
    }

    /// <summary>
    /// True with no menu open. Otherwise false while a 3D background is active, or when the menu
    /// has the game background and a soft menu exists.
    /// </summary>
    public static bool CanShowCursor(n.CMenu menu = null) {
        if (menu == null) {
            menu = CurrentMenu;
            if (menu == null) {
                return true;
            }
        }
        return !n.CMenu.IsBackground3DActive && ((menu.Flags & n.CMenu.MenuFlags.GameBackground) == 0 || !HasSoftMenu);
    }

    /// <summary>
    /// Applies the menu's screen mode only when it changed. The background is cleared first if
    /// asked for and allowed, and the safe-area edges are published in the ScreenBorder entries.
    /// ResetScreenState forces the next call to apply.
    /// </summary>
    public static ScreenMode ApplyMenuScreen(n.CMenu menu = null, bool clear = false) {
        if (menu == null) {
            menu = CurrentMenu;
        }
        ScreenMode mode = menu.GetScreenMode();
        if (mode != CurrentScreenMode) {
            CurrentScreenMode = mode;
            if (clear && CanShowCursor(menu)) {
                GuiHelper.ClearBackground(false, 1f);
            }
            GuiHelper.ScreenInfo screen = GuiHelper.SetScreenMode(mode);
            ScreenBorderLeftEntry.SetDouble((double) screen.SafeArea.x);
            ScreenBorderRightEntry.SetDouble((double) screen.SafeArea.xMax);
            ScreenBorderTopEntry.SetDouble((double) screen.SafeArea.y);
            ScreenBorderBottomEntry.SetDouble((double) screen.SafeArea.yMax);
        }
        return CurrentScreenMode;
    }

    /// <summary>
    /// Called by SetLanguage: reapplies base styles and layout to every item without a value
    /// source. The first menu stands in for a null current or displayed menu during the pass, and
    /// both menus and the font are restored afterwards.
    /// </summary>
    public static void RefreshFonts() {
        BigFontStyle font = GuiHelper.m_Font;
        n.CMenu currentMenu = CurrentMenu;
        n.CMenu displayedMenu = DisplayedMenu;
        if (CurrentMenu == null) {
            CurrentMenu = AllMenus[0];
        }
        if (DisplayedMenu == null) {
            DisplayedMenu = AllMenus[0];
        }
        for (int i = 0; i < MenuCount; i++) {
            n.CMenu menu = AllMenus[i];
            for (int j = 0; j < menu.ItemCount; j++) {
                MenuElement element = menu.Items[j].Display;
                if (element.ValueSource == null) {
                    element.ActiveStyle.CopyStyle(element.BaseStyle);
                    GuiHelper.SetFont(element.ActiveStyle);
                    element.UpdateLayout(null, true);
                }
            }
        }
        CurrentMenu = currentMenu;
        DisplayedMenu = displayedMenu;
        GuiHelper.SetFont(font);
    }

    public virtual void ReopenMenu(n.CMenu.MenuOptions options = n.CMenu.MenuOptions.Reload) {
        OpenMenuAction(CurrentMenu, options);
    }

    /// <summary>
    /// Reloads menu with the given options. The generation counter goes up first, and CurrentMenu
    /// is put back if loading changed it.
    /// </summary>
    public static void OpenMenuAction(n.CMenu menu, n.CMenu.MenuOptions options = n.CMenu.MenuOptions.Reload) {
        if (menu != null) {
            n.CMenu.ReloadGeneration++;
            n.CMenu current = CurrentMenu;
            menu.LoadMenu(null, options);
            if (CurrentMenu != current) {
                CurrentMenu = current;
                SetDisplayedMenu(current);
            }
        }
    }

    public virtual void Refresh() {
        this.Unload();
    }

    internal static void LogMessage(string message) {
        UnityEngine.Debug.Log(message);
    }

    /// <summary>
    /// Loads all menus from rootPath and ExtraMenuPath. It creates the tracked Intern entries,
    /// reads settings, loads the cursor images, then builds AllMenus with Global.Def in slot 0 and
    /// every menu file after it. Returns true when at least one menu file was loaded.
    /// </summary>
    public virtual bool LoadMenus(string rootPath, string reserved) {
        int index;
        int menuIndex = 0;
        DebugAssert.Assert(AllMenus == null, string.Empty);
        Instance = this;
        LoadTimer.Start(true);
        BuildResolutionList();
        HelpEntry = CGameSys.CreateTrackedEntry("Game", "Help", 1f);
        CaretXEntry = CGameSys.CreateTrackedEntry("Intern", "CarretX", 0f);
        CaretYEntry = CGameSys.CreateTrackedEntry("Intern", "CarretY", 0f);
        ItemOffsetXEntry = CGameSys.CreateTrackedEntry("Intern", "ItemXr", 0f);
        ItemOffsetYEntry = CGameSys.CreateTrackedEntry("Intern", "ItemYd", 0f);
        SlideEntry = CGameSys.CreateTrackedEntry("Intern", "Slided", 0f);
        SlideDirectionEntry = CGameSys.CreateTrackedEntry("Intern", "Way", 0f);
        ScreenBorderLeftEntry = CGameSys.CreateTrackedEntry("Intern", "ScreenBorderLeft", 0f);
        ScreenBorderRightEntry = CGameSys.CreateTrackedEntry("Intern", "ScreenBorderRight", 0f);
        ScreenBorderTopEntry = CGameSys.CreateTrackedEntry("Intern", "ScreenBorderTop", 0f);
        ScreenBorderBottomEntry = CGameSys.CreateTrackedEntry("Intern", "ScreenBorderBottom", 0f);
        InputTipEntry = CGameSys.CreateTrackedEntry("Intern", "InputTip", -1f);
        HardwareCursorEnabled = GameUtils.Config.GetBool("Menu", "HardwareCursor", false);
        JoyDeadZone = UnityEngine.Mathf.Clamp(GameUtils.Config.GetFloat("Menu", "JoyDeadZone", 0.5f), 0f, 0.95f);
        MenuItem.ActionContext = null;
        MenuItem.ContextBackup = null;
        CursorTexture = MenuImage.GetImage("Menu/Cursor", true, false);
        CursorLeftTexture = MenuImage.GetImage("Menu/CursorLeft", true, false);
        CursorRightTexture = MenuImage.GetImage("Menu/CursorRight", true, false);
        CursorUpTexture = MenuImage.GetImage("Menu/CursorUp", true, false);
        CursorDownTexture = MenuImage.GetImage("Menu/CursorDown", true, false);
        // The mouse starts at the bottom centre of the 1280x720 layout.
        PanelRect.x = -16f;
        PanelRect.xMax = 16f;
        PanelRect.y = -16f;
        PanelRect.yMax = 16f;
        LastMousePos.x = 640f;
        // PanelRect is 32 high, so the cursor starts at 640, 688.
        LastMousePos.y = 720f - PanelRect.height;
        ArrowRightText = "▶";
        ArrowLeftText = "◀";
        ArrowDownText = "▼";
        ArrowUpText = "▲";
        GameUtils.Config.SetULong("VideoMode", "NbDevice", 0uL);
        MenuItem.EmptyParamList.AddNode();
        MenuRootPath = rootPath + '/';
        string[][] menuFiles = new string[2][];
        char[] separators = new char[]
        {
            '\n'
        };
        // Each folder's MenuList file, one name per line, is passed to FindFiles together with the
        // *.menu pattern.
        for (index = 0; index < menuFiles.Length; index++) {
            string folder = (index == 0) ? MenuRootPath : ExtraMenuPath;
            if (folder != null) {
                menuFiles[index] = GameUtils.SplitTrimmed(ModFile.ReadTextFile(folder + "MenuList", true), separators);
                menuFiles[index] = ModFile.FindFiles(folder, "*.menu", true, false, menuFiles[index], ModFile.FindMode.Files, false, false);
                if (menuFiles[index] != null) {
                    MenuCount += menuFiles[index].Length;
                }
                // Extra-folder files replace root files of the same name: the root entry is nulled
                // and no longer counted.
                if (index == 1) {
                    for (menuIndex = 0; menuIndex < menuFiles[index].Length; menuIndex++) {
                        string lowered = menuFiles[index][menuIndex].ToLowerInvariant();
                        string[] baseFiles = menuFiles[0];
                        for (int count = baseFiles.Length, j = 0; j < count; j++) {
                            if (baseFiles[j] != null && baseFiles[j].ToLowerInvariant().Equals(lowered)) {
                                menuFiles[0][j] = null;
                                MenuCount--;
                                break;
                            }
                        }
                    }
                }
            }
        }
        if (MenuCount != 0) {
            // One more slot holds Global.Def.
            MenuCount++;
            AllMenus = ObjectPool.CreateMenus(MenuCount);
            AllMenus[0].InitializeMenuSystem();
            DebugAssert.Assert(n.CMenu.NamedVariableCount == 5, string.Empty);
            AllMenus[0].LoadMenu("Global.Def", 0);
            // Global.Def items labelled DrawFps, InputTip, or Arrow followed by Left, Right, Up or
            // Down are kept as the shared items.
            for (index = 0; index < AllMenus[0].ItemCount; index++) {
                MenuItem item = AllMenus[0].Items[index];
                string label = item.Display.Label;
                if (label.Equals("DrawFps")) {
                    DrawFpsItem = item;
                } else if (label.Equals("InputTip")) {
                    InputTipItem = item;
                } else if (GameUtils.StartsWithAt(label, "Arrow", 0)) {
                    label = label.Substring(5);
                    if (label.Equals("Left")) {
                        ArrowLeftItem = item;
                    } else if (label.Equals("Right")) {
                        ArrowRightItem = item;
                    } else if (label.Equals("Up")) {
                        ArrowUpItem = item;
                    } else if (label.Equals("Down")) {
                        ArrowDownItem = item;
                    }
                }
            }
            menuIndex = 1;
            for (index = 0; index < menuFiles.Length; index++) {
                if (menuFiles[index] != null) {
                    foreach (string file in menuFiles[index]) {
                        if (file != null) {
                            AllMenus[menuIndex++].LoadMenu(file, 0);
                        }
                    }
                }
            }
        }
        DebugAssert.Assert(menuIndex == MenuCount, string.Empty);
        RootItem.Display.TextOverride = "Apply";
        RootItem.Display.TextSource = null;
        RootItem.Actions = null;
        BackupCount = 0;
        UnityEngine.Debug.LogFormat("\t{0:D} Menus loaded in {1:0.00}s; {2:D} Items; {3:D} Actions; {4:D} VarRT\n", new object[]
        {
            MenuCount,
            LoadTimer.ElapsedMilliseconds() * 0.001f,
            n.CMenu.TotalItemCount,
            MenuItem.CreatedActionCount,
            n.CMenu.NamedVariableCount
        });
        // No menu is open after loading; the next UpdateMenus opens the main menu.
        DisplayedMenu = (CurrentMenu = null);
        IsEditing = false;
        GameUtils.Config.SetULong("VideoMode", "DeviceNum", 0uL);
        CrashMenu = FindMenu("Crash");
        MenuItem.CurrentMenu = null;
        MenuItem.CurrentItem = null;
        n.CMenu.Fonts = null;
        n.CMenu.VariablePool = null;
        n.CMenu.CurrentFilePath = string.Empty;
        return MenuCount > 1;
    }

    /// <summary>
    /// While a config exists, restores a pending edit and all backups. Then it releases the cursor
    /// images, unlinks the style chain, unloads every menu and clears the action contexts.
    /// </summary>
    public virtual void Unload() {
        BigFontStyle style = StyleList;
        if (GameUtils.Config != null) {
            ApplyPendingEdit();
            RestoreBackups();
        }
        DisplayedMenu = (CurrentMenu = null);
        if (CursorTexture != null) {
            CursorTexture.Release();
            CursorTexture = null;
        }
        if (CursorLeftTexture != null) {
            CursorLeftTexture.Release();
            CursorLeftTexture = null;
        }
        if (CursorRightTexture != null) {
            CursorRightTexture.Release();
            CursorRightTexture = null;
        }
        if (CursorUpTexture != null) {
            CursorUpTexture.Release();
            CursorUpTexture = null;
        }
        if (CursorDownTexture != null) {
            CursorDownTexture.Release();
            CursorDownTexture = null;
        }
        if (ExtraTexture != null) {
            ExtraTexture.Release();
            ExtraTexture = null;
        }
        while (style != null) {
            BigFontStyle next = style.Next as BigFontStyle;
            style.Next = null;
            style = next;
        }
        StyleList = null;
        StyleCount = 0;
        for (int i = 0; i < MenuCount; i++) {
            AllMenus[i].Unload();
        }
        MenuCount = 0;
        n.CMenu.TotalItemCount = 0;
        MenuItem.CreatedActionCount = 0;
        AllMenus = null;
        SavedText = null;
        SavedPath = null;
        if (MenuItem.ActionContext != null) {
            MenuItem.ActionContext.Clear();
            MenuItem.ActionContext = null;
        }
        if (MenuItem.ContextBackup != null) {
            MenuItem.ContextBackup.Clear();
            MenuItem.ContextBackup = null;
        }
    }

    /// <summary>
    /// Loads a language, sets the culture from its LanguageCode text, and refreshes fonts unless
    /// this is the first language loaded.
    /// </summary>
    public static void SetLanguage(string language, int index = 0, string folder = "Text") {
        bool firstLoad = Localization.Entries == null;
        Localization.LoadLanguage(folder, language, index);
        GameUtils.SetCulture(GetLocalizedString("LanguageCode", false, false));
        if (!firstLoad) {
            RefreshFonts();
        }
    }

    /// <summary>
    /// Runs UpdateMenus once per call and ignores nested calls. An exception is logged with the
    /// menu state and the screenshot name, the loop guard is aborted, and the result becomes
    /// whether a menu is still open.
    /// </summary>
    public static bool ProcessMenus() {
        if (IsProcessing) {
            return true;
        }
        bool result = false;
        IsProcessing = true;
        LoopGuard.Enter(LoopId.MenuProcess);
        try {
            result = UpdateMenus();
            LoopGuard.Exit(LoopId.MenuProcess);
        } catch (System.Exception ex) {
            LoopGuard.Log("Crashing in Menu Process", ex, MenuItem.DescribeState() + CGameSys.m_pCurrent.GetScreenshotName());
            result = (CurrentMenu != null);
            IsRenderBusy = false;
            LoopGuard.AbortActiveLoop(LoopId.MenuProcess, ex);
        }
        IsProcessing = false;
        return result;
    }

    /// <summary>
    /// Per-frame menu input. It tracks the mouse, finishes text editing, resumes suspended actions,
    /// opens the main menu when none is open, and handles back requests and timeouts. It then reads
    /// the attached inputs in order until one acts. Returns false when a menu action stopped
    /// processing or the menus were closed.
    /// </summary>
    public static bool UpdateMenus() {
        int inputIndex;
        bool mouseMoved = false;
        if (SkipNextFrame) {
            SkipNextFrame = false;
            return false;
        }
        // In developer mode, a pending reload reopens the current menu and ends the update.
        if (CGameSys.m_pDevMode.GetBool() && CurrentMenu != null) {
            n.CMenu.MenuOptions options = 0;
            if (PendingDevMenu) {
                options = n.CMenu.MenuOptions.Reload;
                PendingDevMenu = false;
            }
            if (options != 0) {
                Instance.ReopenMenu(options);
                return true;
            }
        }
        if (!IsEditing) {
            GuiHelper.SetScreenMode((CurrentMenu != null) ? CurrentMenu.GetScreenMode() : ScreenMode.Default);
            GuiHelper.UpdateVirtualMouse();
            // After a keyboard focus move, the mouse counts as moved only once it leaves
            // PendingMousePos; that also brings back a hardware cursor that was hidden.
            if (MouseDragging) {
                if (PendingMousePos != GuiHelper.m_VirtualMousePos) {
                    MouseDragging = false;
                    if (WaitingMouseRelease) {
                        HardwareCursorEnabled = true;
                        SetCursorVisibility(CurrentCursorMode, true);
                    }
                }
            } else if (GuiHelper.m_VirtualMousePos != LastMousePos || RedrawRequested) {
                // Mouse movement or a pending redraw asks for one more redraw and marks the mouse
                // as moved.
                LastMousePos = GuiHelper.m_VirtualMousePos;
                RedrawRequested = true;
                mouseMoved = true;
            } else {
                RedrawRequested = false;
            }
        }
        bool result = true;
        // Nothing else is processed until text editing ends.
        if (IsEditingText) {
            result &= EndTextEdit();
            if (IsEditingText) {
                return true;
            }
        }
        if (InputCooldown > 0) {
            InputCooldown--;
        }
        TabPressed = false;
        BackRequested = BackPending;
        BackPending = false;
        if (InputState.IsKeyboardActive() && !IsEditing) {
            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Tab)) {
                TabPressed = true;
            }
            if (InputState.IsActionDown(InputAction.Cancel)) {
                BackRequested = true;
            }
        }
        // Suspended runs are resumed from the last active entry back to the first; one that
        // suspends again ends the update.
        if (PendingActions[0].Active()) {
            int last = 0;
            while (last < PendingActions.Length - 1 && PendingActions[last + 1].Active()) {
                last++;
            }
            for (; last >= 0; last--) {
                MenuManager.PendingAction pending = PendingActions[last];
                MenuItem item = pending.QueuedItem;
                pending.ClearItem();
                result &= ProcessItemActions(item, pending.Slot, pending.Step, pending.Flags, pending.ContextItem, pending.ResumeIndex);
                if (pending.Active()) {
                    return result;
                }
            }
            if (!result) {
                return false;
            }
        }
        // The previous state is kept for the idle check at the end.
        int previousState = TimeScaleState;
        TimeScaleState = (TimeScaleState != 0) ? 1 : 0;
        GameUtils.Config.SetDouble("Intern", "Time", GameUtils.TotalTime);
        // With nothing open, the main menu opens with sound and relinking; failing that, the last
        // loaded menu opens.
        if (CurrentMenu == null) {
            SetActiveMenu(FindMenu(MainMenuName), (OpenFlags) 6);
            if (CurrentMenu == null) {
                UnityEngine.Debug.LogWarningFormat("Warning: no '{0}' found\n", new object[] {MainMenuName + ".menu"});
                if (AllMenus != null) {
                    DebugAssert.Assert(MenuCount >= 1, string.Empty);
                    SetActiveMenu(AllMenus[MenuCount - 1], OpenFlags.Default);
                }
            }
            if (CurrentMenu == null) {
                return false;
            }
        }
        // A menu whose ScrollOffset is exactly -2 ignores back requests.
        if (CurrentMenu.ScrollOffset == -2f && BackRequested) {
            BackRequested = false;
        }
        // The menu's GetPreferredHeight serves here as a timeout in seconds. Intern/TimeBack
        // counts down, and back is requested when it runs out: with 10 s and 3.4 s gone, 7 is
        // published.
        float timeout = (int) CurrentMenu.GetPreferredHeight();
        if (timeout != 0f) {
            GameUtils.Config.SetDouble("Intern", "TimeBack", (double) UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Round(timeout - (float) (GameUtils.ScaledTime - StartTime))));
            if (StartTime + (double) timeout <= GameUtils.ScaledTime) {
                BackRequested = true;
            }
        }
        if (BackRequested) {
            n.CMenu menu = CurrentMenu;
            bool wasAlternate = IsAlternateMode();
            BackRequested = false;
            // A failed back resets the input axes when no menu is left or a RunGame menu is
            // current.
            if (!TryReturnToParent(true)) {
                if (CurrentMenu == null || IsAlternateMode()) {
                    UnityEngine.Input.ResetInputAxes();
                }
                return false;
            }
            if (CurrentMenu == null) {
                return true;
            }
            // The input axes are reset when back moved to another menu or into RunGame.
            if (!wasAlternate && IsAlternateMode() || CurrentMenu != menu) {
                UnityEngine.Input.ResetInputAxes();
            }
        }
        if (IsWaitingInput) {
            return true;
        }
        if (CurrentItem == null) {
            return true;
        }
        DebugAssert.Assert(CurrentMenu != null, string.Empty);
        // The scroll wheel runs the ScrollDown or ScrollUp items.
        float scroll = InputState.GetAxis("Mouse ScrollWheel");
        if (scroll < 0f) {
            CurrentMenu.ProcessItemsWithFlag(MenuItem.ItemFlag.ScrollDown, 1, true, true);
        } else if (scroll > 0f) {
            CurrentMenu.ProcessItemsWithFlag(MenuItem.ItemFlag.ScrollUp, -1, true, true);
        }
        if (CurrentMenu == null) {
            return false;
        }
        // Items with Reversed show a tip naming the left and right keys of the last input used;
        // the tip is rebuilt when it turns on or the input changes.
        bool showTip = (CurrentItem.Flags & MenuItem.ItemFlag.Reversed) != 0 && LastInputIndex != InputIndex.None;
        if (showTip ^ TipShown || (showTip && LastInputIndex != TipInputIndex)) {
            TipShown = showTip;
            TipInputIndex = LastInputIndex;
            if (showTip) {
                // Input index 0 is read as 1; from index 3 on, key names are described through
                // MenuElement.DescribeInputBinding with slot index - 3.
                InputIndex device = (InputIndex) UnityEngine.Mathf.Max(1, (int) LastInputIndex);
                string tip = GetLocalizedString("MenuTipLR", true, false);
                string section = CGameSys.GetSectionName(device);
                string leftKey = GameUtils.Config.GetString2(section, CGameSys.m_pKeyIniString[12], "<None>");
                string rightKey = GameUtils.Config.GetString2(section, CGameSys.m_pKeyIniString[8], "<None>");
                if ((int) device >= 3) {
                    int slot = (int) device - 3;
                    leftKey = MenuElement.DescribeInputBinding(leftKey, slot);
                    rightKey = MenuElement.DescribeInputBinding(rightKey, slot);
                }
                tip = string.Format(tip, leftKey, rightKey);
                InputTipEntry.SetString(tip);
            } else {
                InputTipEntry.SetDouble(-1.0);
            }
        }
        DebugAssert.Assert(CurrentMenu != null, string.Empty);
        // With OnlyInputFromMouse, only input 0 goes through the navigation branch; the other
        // inputs can only select.
        bool controllerOnly = (CurrentMenu.Flags & n.CMenu.MenuFlags.OnlyInputFromMouse) != 0;
        for (inputIndex = 0; inputIndex < CGameSys.m_pAttachedInput.Length; inputIndex++) {
            n.CTooInterface input = CGameSys.m_pAttachedInput[inputIndex];
            if (!input.enabled) {
                continue;
            }
            bool isMouse = inputIndex == 0;
            bool checkSelect = false;
            if (!isMouse) {
                // While the cooldown is still 2, no controller is read in this update.
                if (InputCooldown >= 2) {
                    break;
                }
                AnalogStrength = -1f;
            }
            if (!controllerOnly || isMouse) {
                // Input 0 confirming, or a pending click, acts on the pointer item only when
                // NavDirection is nonzero.
                if (isMouse && (IsInputPressed(input, ButtonId.Confirm) || MouseClickPending)) {
                    MouseClickPending = false;
                    if (NavDirection == 0 || (mouseMoved && !PreviousClipRect.Contains(LastMousePos))) {
                        RedrawRequested = true;
                    }
                    if (NavDirection != 0) {
                        if (!ProcessItemActions(null, ItemSlot.Pointer, NavDirection, 0, null, 0)) {
                            return false;
                        }
                        RedrawRequested = true;
                    }
                } else if (!isMouse && IsInputPressed(input, ButtonId.Up)) {
                    // Directions only record PendingAxis; DrawMenus then picks the item lying in
                    // that direction.
                    MenuElement.PendingAxis = InputAxis.Up;
                } else if (!isMouse && IsInputPressed(input, ButtonId.Down)) {
                    MenuElement.PendingAxis = InputAxis.Down;
                } else if (IsInputPressed(input, ButtonId.Back)) {
                    if (!TryReturnToParent(false)) {
                        return false;
                    }
                } else if (!isMouse && IsInputPressed(input, ButtonId.Left)) {
                    MenuElement.PendingAxis = InputAxis.Left;
                } else if (!isMouse && IsInputPressed(input, ButtonId.Right)) {
                    MenuElement.PendingAxis = InputAxis.Right;
                } else if (!isMouse && IsInputPressed(input, ButtonId.Change)) {
                    // Change steps the focused item, backwards for Reversed items.
                    if ((CurrentItem.Flags & MenuItem.ItemFlag.Reversed) != 0) {
                        if (!ProcessItemActions(CurrentItem, ItemSlot.Current, -1, 0, null, 0)) {
                            return false;
                        }
                    } else if (!ProcessItemActions(CurrentItem, ItemSlot.Current, 1, 0, null, 0)) {
                        return false;
                    }
                } else {
                    checkSelect = true;
                }
            } else {
                checkSelect = true;
            }
            if (checkSelect) {
                // Select buttons are scanned; on input 0 they act through the pointer and need a
                // nonzero NavDirection.
                int buttonIndex = controllerOnly ? 1 : 0;
                for (; buttonIndex < SelectButtons.Length; buttonIndex++) {
                    if (IsInputPressed(input, SelectButtons[buttonIndex])) {
                        if (isMouse) {
                            if (NavDirection == 0) {
                                RedrawRequested = true;
                            }
                            if (NavDirection == 0) {
                                continue;
                            }
                        }
                        bool handled = isMouse ? ProcessItemActions(null, ItemSlot.Pointer, NavDirection, 0, null, 0) : ProcessItemActions(CurrentItem, ItemSlot.Current, 1, 0, null, 0);
                        if (!handled) {
                            return false;
                        }
                        break;
                    }
                }
                // An input with nothing pressed passes on to the next one, and input 0 also resets
                // LastInputFrame.
                if (buttonIndex == SelectButtons.Length) {
                    if (isMouse) {
                        LastInputFrame = 0L;
                    }
                    continue;
                }
            }
            break;
        }
        // The loop index is the input that acted, or the input count when none did.
        if (inputIndex < CGameSys.m_pAttachedInput.Length) {
            LastInputIndex = (InputIndex) inputIndex;
        }
        if (inputIndex < CGameSys.m_pAttachedInput.Length || mouseMoved) {
            RecordInputTime();
        }
        // A mouse action clears the editor and redraws; another input shows the editor for the new
        // focus.
        if (inputIndex == 0) {
            if (EditorItem != null) {
                EditorItem.ClearPending();
            }
            RedrawRequested = true;
        } else if (inputIndex < CGameSys.m_pAttachedInput.Length) {
            ShowItemEditor();
        }
        SkipNextFrame = false;
        // On idle updates with game time running, TimeScaleState advances by
        // CGameSys.m_TimeByFrame. If CanContinue refuses, everything closes, the settings are
        // saved and the game is asked to quit.
        if (inputIndex == CGameSys.m_pAttachedInput.Length && previousState != 0 && !mouseMoved) {
            TimeScaleState = (int) (previousState + CGameSys.m_TimeByFrame);
            if (!Instance.CanContinue()) {
                CloseAllMenus();
                GameUtils.Config.Save(null);
                CGameSys.m_pCurrent.CanQuit(null, null, true);
                CGameSys.m_pCurrent.SetPause(false, 1);
                return false;
            }
        }
        return true;
    }

    public static void RecordInputTime() {
        GameUtils.Config.SetDouble("Intern", "LastInputTime", GameUtils.TotalTime);
    }

    /// <summary>
    /// Layout width: the screen width for FitScreen menus, 960 for menus without WideScreen, and
    /// 1280 otherwise or when no menu is displayed.
    /// </summary>
    public static float GetMenuWidth() {
        if (DisplayedMenu != null) {
            if ((DisplayedMenu.Flags & n.CMenu.MenuFlags.FitScreen) != 0) {
                return GuiHelper.m_CurrentScreen.Width;
            }
            if ((DisplayedMenu.Flags & n.CMenu.MenuFlags.WideScreen) == 0) {
                return 960f;
            }
        }
        return 1280f;
    }

    /// <summary>
    /// IMGUI entry point. Menus are drawn only on Repaint events, guarded against re-entry and with
    /// exceptions logged. The text field is handled on every event, since IMGUI delivers keyboard
    /// input through other event types. The crash menu and the cursor are then drawn on Repaint.
    /// </summary>
    public bool RenderMenus() {
        bool result = true;
        if (UnityEngine.Event.current.type == UnityEngine.EventType.Repaint) {
            if (IsRenderBusy || CurrentMenu == null) {
                return CurrentMenu != null;
            }
            IsRenderBusy = true;
            LoopGuard.Enter(LoopId.MenuRender);
            try {
                result = this.DrawMenus();
                LoopGuard.Exit(LoopId.MenuRender);
            } catch (System.Exception ex) {
                LoopGuard.Log("Crashing in Menu Render", ex, MenuItem.DescribeState() + CGameSys.m_pCurrent.GetScreenshotName());
                LoopGuard.AbortActiveLoop(LoopId.MenuRender, ex);
            }
            IsRenderBusy = false;
            IsCurrentRender = false;
        }
        DrawTextEdit();
        if (UnityEngine.Event.current.type == UnityEngine.EventType.Repaint) {
            this.DrawCrashMenu();
            GuiHelper.m_ShrinkLx = 0f;
            GuiHelper.m_ShrinkRx = 1280f;
            bool drewCursor = false;
            // No cursor image is drawn while capturing, in System cursor mode, or over silent
            // menus.
            if (!(IsWaitingInput || CurrentCursorMode == CursorMode.System || (CurrentMenu != null && (CurrentMenu.Flags & n.CMenu.MenuFlags.SilentMode) != 0))) {
                if (RedrawRequested) {
                    NavDirection = 0;
                    RedrawRequested = false;
                }
                MenuImage cursor = CursorTexture;
                // Reversed items not under analog control show arrow cursors for NavDirection from
                // the second frame on; vertical items use the up and down images.
                if (CurrentItem != null && (CurrentItem.Flags & MenuItem.ItemFlag.Reversed) != 0 && (AnalogStrength == -1f || (CurrentItem.Flags & MenuItem.ItemFlag.Analog) == 0)) {
                    if (HoverFrames != 0) {
                        if ((CurrentItem.Display.Flags & MenuElement.MenuFlags.Vertical) != 0) {
                            if (NavDirection == -1) {
                                cursor = CursorUpTexture;
                            } else if (NavDirection == 1) {
                                cursor = CursorDownTexture;
                            }
                        } else if (NavDirection == -1) {
                            cursor = CursorLeftTexture;
                        } else if (NavDirection == 1) {
                            cursor = CursorRightTexture;
                        }
                    }
                    HoverFrames++;
                } else {
                    HoverFrames = 0;
                }
                if (!HideCursorImage) {
                    if (!HardwareCursorEnabled) {
                        UnityEngine.Rect rect = PanelRect;
                        rect.position += LastMousePos;
                        cursor.Draw(rect, false);
                    }
                    drewCursor = true;
                }
            }
            // With a hardware cursor, the platform cursor is hidden while an image is drawn and
            // shown otherwise.
            if (HardwareCursorEnabled) {
                SetCursorVisibility(drewCursor ? CursorMode.Software : CursorMode.System, false);
            }
        }
        return result;
    }

    /// <summary>
    /// Draws the text field over EditItem and applies its edits. Single-line text wider than the
    /// item is squeezed horizontally around its aligned start: 300 px into 200 px scales by 0.667.
    /// Focus loss, or Return after the first half second, finishes the edit. Growth beyond
    /// EditMaxLength is cut with the error sound. Changes go to the edit item's text or straight
    /// into the action's value.
    /// </summary>
    public static void DrawTextEdit() {
        if (!IsEditingText) {
            return;
        }
        bool scaled = false;
        BigFontStyle style = EditItem.Display.ActiveStyle;
        style.CopyStyle(EditItem.Display.BaseStyle);
        GuiHelper.SetFont(style);
        GuiHelper.m_MaxPixelPerLine = EditItem.Display.MaxLineWidth;
        UnityEngine.Vector2 size;
        GuiHelper.MeasureText(out size, EditText);
        UnityEngine.Rect rect = new UnityEngine.Rect(EditTextOffset, size);
        if (GuiHelper.m_MaxPixelPerLine > 0f) {
            if (style.HorizontalAlign != 0) {
                GuiHelper.m_Label.alignment = style.HorizontalAlign == GuiHelper.Alignment.Center ? UnityEngine.TextAnchor.UpperCenter : UnityEngine.TextAnchor.UpperRight;
            }
        } else if (EditItem.Display.ContentWidth != 0f && size.x > EditItem.Display.ContentWidth) {
            GuiHelper.m_TextMatBak = UnityEngine.GUI.matrix;
            UnityEngine.Vector2 pivot = GuiHelper.ToScreenPoint(new UnityEngine.Vector2(rect.x + MenuElement.ApplyAlignment(size.x, style.HorizontalAlign), rect.y));
            UnityEngine.GUIUtility.ScaleAroundPivot(new UnityEngine.Vector2(EditItem.Display.ContentWidth / size.x, 1f), pivot);
            scaled = true;
        }
        rect.width += style.Height * 0.05f;
        rect.height += style.Height * 0.25f;
        UnityEngine.GUI.SetNextControlName("MyTextField");
        // The IMGUI text editor state tells whether text is selected; a selection makes the text
        // pulse between 0.66 and 1 brightness.
        UnityEngine.TextEditor editor = (UnityEngine.TextEditor) UnityEngine.GUIUtility.GetStateObject(typeof(UnityEngine.TextEditor), UnityEngine.GUIUtility.keyboardControl);
        UnityEngine.EventType eventType = UnityEngine.Event.current.type;
        UnityEngine.KeyCode keyCode = UnityEngine.Event.current.keyCode;
        if (eventType == UnityEngine.EventType.KeyDown && keyCode != UnityEngine.KeyCode.None) {
            LastKeyCode = keyCode;
            if (keyCode == UnityEngine.KeyCode.Escape) {
                EscapePressed = true;
            }
        }
        // Modifiers equal to Control together with Command count as Escape.
        if (UnityEngine.Event.current.modifiers == (UnityEngine.EventModifiers.Control | UnityEngine.EventModifiers.Command)) {
            EscapePressed = true;
        }
        if (editor != null && editor.hasSelection) {
            float pulse = UnityEngine.Mathf.Lerp(0.66f, 1f, (UnityEngine.Mathf.Sin((float) (GameUtils.ScaledTime % 10000.0) * 8f) + 1f) * 0.5f);
            UnityEngine.Color color = TextColor;
            UnityEngine.GUI.contentColor = new UnityEngine.Color(color.r * pulse, color.g * pulse, color.b * pulse, color.a);
        } else {
            UnityEngine.GUI.contentColor = TextColor;
        }
        UnityEngine.GUI.skin.settings.cursorColor = TextColor;
        UnityEngine.GUI.color = (UnityEngine.GUI.backgroundColor = UnityEngine.Color.white);
        string text = GuiHelper.m_MaxPixelPerLine > 0f ? UnityEngine.GUI.TextArea(GuiHelper.ToScreenRect(rect), EditText, GuiHelper.m_Label) : GuiHelper.DrawTextField(rect, EditText, GuiHelper.m_Label, 0);
        if (EditAction.Kind == MenuItem.ActionKind.FileNameCfg) {
            text = GameUtils.RemoveChars(text, InvalidNameChars);
        }
        UnityEngine.GUI.contentColor = UnityEngine.Color.white;
        if (scaled) {
            UnityEngine.GUI.matrix = GuiHelper.m_TextMatBak;
        }
        if (FocusRequested || IsEditLocked) {
            UnityEngine.GUI.FocusControl("MyTextField");
            FocusRequested = false;
        }
        // Clicking away also sets MouseClickPending, so the click reaches the menus.
        if (UnityEngine.GUI.GetNameOfFocusedControl() != "MyTextField" && !IsEditLocked || GameUtils.TotalTime > EditStartTime + 0.5 && (LastKeyCode == UnityEngine.KeyCode.Return || LastKeyCode == UnityEngine.KeyCode.KeypadEnter)) {
            EditFinished = true;
            UnityEngine.Input.ResetInputAxes();
            if (UnityEngine.GUI.GetNameOfFocusedControl() != "MyTextField") {
                MouseClickPending = true;
            }
        }
        if (GuiHelper.m_MaxPixelPerLine > 0f) {
            GuiHelper.m_Label.alignment = UnityEngine.TextAnchor.UpperLeft;
            GuiHelper.m_MaxPixelPerLine = 0f;
        }
        if (text != EditText) {
            TextChanged = true;
            if (text.Length > EditText.Length) {
                if (text.Length > EditMaxLength) {
                    text = text.Substring(0, EditMaxLength);
                    CGameSys.PlaySoundEffect(SoundEffect.Error, false, 0, 0, 0, 1f, -1, null);
                } else {
                    CGameSys.PlaySoundEffect(SoundEffect.Open, false, 0, 0, 0, 1f, -1, null);
                }
            } else {
                CGameSys.PlaySoundEffect(SoundEffect.Back, false, 0, 0, 0, 1f, -1, null);
            }
            EditText = text;
            if (UsesEditMenu) {
                EditItem.Display.TextOverride = EditText;
            } else {
                EditAction.Parameters.CurrentEntry.SetString(EditText);
            }
        }
        // On Repaint, a key that changed no text, or Escape, is handled here. Escape or the key at
        // DefaultKeys[2] requests back, and while the edit is locked the key at DefaultKeys[25]
        // toggles pause.
        if (UnityEngine.Event.current.type == UnityEngine.EventType.Repaint) {
            if (LastKeyCode != UnityEngine.KeyCode.None || EscapePressed) {
                if (!EditFinished) {
                    if (!TextChanged || EscapePressed) {
                        if (EscapePressed || LastKeyCode == InputState.DefaultKeys[2].Key) {
                            BackRequested = true;
                        } else if (IsEditLocked && LastKeyCode == InputState.DefaultKeys[25].Key) {
                            CGameSys.m_pCurrent.SetPause(!CGameSys.m_Pause, 1);
                        }
                    }
                }
                LastKeyCode = UnityEngine.KeyCode.None;
                EscapePressed = false;
            }
            TextChanged = false;
        }
    }

    /// <summary>
    /// Draws the crash menu for up to 180 s after LoopGuard.LastTimestamp while no guarded loop is
    /// active. EditorItem.ClearPending runs afterwards when the editor showed nothing before.
    /// </summary>
    private void DrawCrashMenu() {
        if (LoopGuard.LastTimestamp < GameUtils.ScaledTime - 180.0 || LoopGuard.ActiveLoop != 0) {
            return;
        }
        if (CrashMenu != null) {
            bool clearEditor = EditorItem == null || EditorItem.Display.TextOverride == null && EditorItem.Display.TextSource == null;
            CrashMenu.ProcessFrame(UnityEngine.Vector2.zero, false, true, false);
            if (clearEditor && EditorItem != null) {
                EditorItem.ClearPending();
            }
        }
    }

    public static void ResetScreenState() {
        CurrentScreenMode = ScreenMode.Unset;
    }

    /// <summary>
    /// Draws the open stack bottom-up, starting from the lowest menu that must show: it walks down
    /// until a menu with ReturnToPrevious or the game background, or the bottom. Without a scene or
    /// 3D background, the background is cleared when no soft menu exists or the start menu has
    /// ReturnToPrevious without the game background. A pending directional move or refresh then
    /// changes the focus.
    /// </summary>
    public bool DrawMenus() {
        n.CMenu menu = CurrentMenu;
        IsMenuLocked = false;
        AnalogStrength = -1f;
        MenuElement.ActionConsumed = false;
        HideCursorImage = false;
        while (!menu.ReturnToPrevious && menu.Previous != null && (menu.Flags & n.CMenu.MenuFlags.GameBackground) == 0) {
            menu = menu.Previous as n.CMenu;
        }
        ResetScreenState();
        if (menu.SceneName == null && !n.CMenu.IsBackground3DActive) {
            if ((menu.Flags & n.CMenu.MenuFlags.GameBackground) == 0 && menu.ReturnToPrevious || !HasSoftMenu) {
                GuiHelper.ClearBackground(false, 1f);
            }
        }
        bool result = true;
        n.CMenu.Background3DIndex = 0;
        MenuElement.HasSearchBounds = false;
        while (menu != null) {
            IsCurrentRender = (menu == CurrentMenu);
            if (IsCurrentRender) {
                IsMouseHeld = false;
            }
            // A menu whose frame returns false stops the drawing of the menus above it.
            if (!(result = menu.ProcessFrame(UnityEngine.Vector2.zero, IsCurrentRender, true, false))) {
                break;
            }
            menu = (menu.Next as n.CMenu);
        }
        if (RetryCountdown > 0) {
            RetryCountdown--;
        }
        if (ResetFocus) {
            ResetFocus = (RedrawRequested = false);
        }
        bool focused = false;
        // A direction from UpdateMenus with a found candidate focuses it. The cursor jumps just
        // inside the candidate's far corner, drag mode starts, and a hardware cursor is hidden
        // until the mouse moves.
        if (MenuElement.PendingAxis != InputAxis.None && MenuElement.BestCandidate != null) {
            MenuElement.PendingAxis = InputAxis.None;
            MenuElement.BestCandidate = null;
            focused = TriggerMenuAction(ItemSlot.Current, true, ItemSlot.Search, true);
            CurrentMenu.ItemSlots[4] = null;
            LastMousePos = MenuElement.BestRect.max - new UnityEngine.Vector2(1f, 1f);
            PendingMousePos = GuiHelper.m_VirtualMousePos;
            MouseDragging = true;
            RedrawRequested = false;
            HoverTime = GameUtils.TotalTime + 0.4;
            if (!ShowItemEditor()) {
                ClearEditorItem();
                RetryCountdown = 2;
            }
            if (HardwareCursorEnabled) {
                HardwareCursorEnabled = false;
                SetCursorVisibility(CurrentCursorMode, true);
                WaitingMouseRelease = true;
            }
        } else if (RefreshRequested) {
            RefreshRequested = false;
            focused = TriggerMenuAction(ItemSlot.Current, true, ItemSlot.Refresh, false);
        }
        // A focus change plays the move sound unless the input cooldown is running.
        if (focused) {
            LastInputFrame = 0L;
            PreviousClipRect = ClipRect;
            HoverFrames = 0;
            if (InputCooldown == 0) {
                CGameSys.PlaySoundEffect(SoundEffect.Move, false, 0, 0, 0, 1f, -1, null);
            }
        }
        return result;
    }

    /// <summary>
    /// Shows CurrentItem's secondary text in EditorItem; DisplayedMenu is set to NavigationMenu
    /// directly, without SetDisplayedMenu's variable copy. Returns false when there is nothing to
    /// show.
    /// </summary>
    public static bool ShowItemEditor() {
        if (CurrentItem != null && CurrentItem.Display.HasSecondaryText() && EditorItem != null) {
            DisplayedMenu = NavigationMenu;
            EditorItem.ApplyDisplay(CurrentItem.Display, CurrentItem);
            return true;
        }
        return false;
    }

    public static LangEntry GetLocalizedAsset(string key, bool warn = true) {
        return Localization.FindEntry(key, warn);
    }

    public static string GetLocalizedString(string key, bool warn = true, bool alternate = false) {
        return Localization.GetTextAlt(key, warn, alternate);
    }

    /// <summary>
    /// Returns its argument unchanged.
    /// </summary>
    public static string PassThrough(string text) {
        return text;
    }

    /// <summary>
    /// Looks up a style by GUI style name, ignoring case, in the StyleList chain. A missing one is
    /// created and put at the front, with a white background and a half-transparent black border.
    /// </summary>
    public static BigFontStyle GetOrCreateStyle(string name) {
        BigFontStyle style = StyleList;
        while (style != null) {
            if (style.GuiStyle.name.Equals(name, System.StringComparison.OrdinalIgnoreCase)) {
                return style;
            }
            style = (BigFontStyle) style.Next;
        }
        style = new BigFontStyle(name) {BackgroundColor = UnityEngine.Color.white, BorderColor = new UnityEngine.Color(0f, 0f, 0f, 0.5f), Next = StyleList};
        StyleList = style;
        return style;
    }

    /// <summary>
    /// True while the current menu has RunGame; SetActiveMenu then lets game time run under the
    /// menu.
    /// </summary>
    public static bool IsAlternateMode() {
        return CurrentMenu != null && (CurrentMenu.Flags & n.CMenu.MenuFlags.RunGame) != 0;
    }

    public static void ResetAnalogValue() {
        AnalogStrength = -1f;
    }
}
