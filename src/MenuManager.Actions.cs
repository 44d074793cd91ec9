/*
 * Runs the actions parsed from a menu item. ExecuteAction switches on the action's kind and reads
 * its values through the action's ConfigAccessor. It reports back through its ref arguments: where
 * the run goes next, which sound plays, and whether the menus keep running this frame. A key or
 * controller capture makes it return true and step index back, so the same action runs again next
 * frame until the capture ends; WaitingAction is the state shared across those frames. ConfirmBox
 * instead ends the run and hands the remaining actions to a coroutine, which resumes them through
 * ProcessItemActions once the box closes. The private helpers carry out the longer cases: network
 * calls, condition tests, stepping through value lists and resolutions, ini listings, profile
 * deletion, subroutine calls and colour changes.
 */
using UnityEngine;

/// <summary>
/// The action executor: runs one parsed action of an item (MenuItem.ParseAction sets its kind, flags and
/// parameters; index -1 of the parameters is the action's ini target).
/// </summary>
public partial class MenuManager {
    /// <summary>An action that waits (a key capture) and runs again each frame until it ends.</summary>
    private static MenuItem.MenuAction WaitingAction;

    /// <summary>
    /// Runs item.Actions[index]. Returns true to suspend: the run resumes at index + 1 on a later frame (an
    /// action that waits steps index back so that it runs again). index = -1 stops the item's actions, sound is
    /// 1 (Move), 0 (silent) or -1 (Error), and result = false stops the menus for this frame.
    /// </summary>
    public virtual bool ExecuteAction(MenuItem item, ref int index, int step, ref bool result, ref int sound, MenuItem context) {
        // Most cases leave index alone. Those that end the item's run set it to -1. ConfirmBox's
        // fallback, Wait and OnActionIf move it by hand.
        MenuItem.MenuAction action = item.Actions[index];
        ConfigAccessor p = action.Parameters;
        switch (action.Kind) {
        case MenuItem.ActionKind.None:
            break;
        case MenuItem.ActionKind.Menu:
            // A missing menu is caught before OpenMenu is called: it only logs and sets the error
            // sound. Values 1 to 5 go to OpenMenu as floats.
            if (FindMenu(p.GetString(0)) == null) {
                UnityEngine.Debug.LogWarningFormat("Warning: can't find Menu '{0}'{1}\n", new object[] {p.GetString(0), item.DescribeItem()});
                sound = -1;
            } else {
                // Folding the result with &= means it can only turn false here, never back to
                // true, so a failed open stops the menus for this frame. The sound is 0 because
                // OpenMenu is asked with OpenFlags.PlaySound.
                result &= OpenMenu(p.GetString(0), p.GetFloat(1), p.GetFloat(2), p.GetFloat(3), p.GetFloat(4), p.GetFloat(5), OpenFlags.PlaySound);
                sound = 0;
            }
            break;
        case MenuItem.ActionKind.ConfirmBox:
            // The ConfirmBox menu asks; once it closes, the item's actions go on with the guarded
            // next one when [Intern] Confirm was set, after it otherwise.
            GameUtils.Config.SetString("Intern", "ConfirmText", GetLocalizedString(p.GetString(0), true, false));
            // Confirm is reset before the box opens. If the box closes without setting it,
            // ConfirmRoutine resumes past the guarded action.
            GameUtils.Config.SetDouble("Intern", "Confirm", 0.0);
            // When the box can't open, index is moved one further so that the action the confirm
            // would have guarded is stepped over.
            if (!OpenMenu("ConfirmBox", 0f, 0f, 0f, 0f, 0f, OpenFlags.PlaySound)) {
                UnityEngine.Debug.LogWarningFormat("Warning: needed Menu '{0}' doesn't exist{1}\n", new object[] {"ConfirmBox", item.DescribeItem()});
                index++;
                break;
            }
            // The routine gets the guarded action's index and the box, taken as CurrentMenu just
            // after OpenMenu. Setting index to -1 leaves the rest of the actions to that routine.
            GameUtils.StartRoutine(ConfirmRoutine(item, index + 1, step, context, CurrentMenu));
            index = -1;
            sound = 0;
            break;
        case MenuItem.ActionKind.Exit:
            // When quitting is refused, only the error sound is set; index and result are left as
            // they are.
            if (!CGameSys.m_pCurrent.CanQuit()) {
                sound = -1;
                break;
            }
            UnityEngine.Debug.Log("=== Exit from Menu ===\n");
            // Unapplied menu changes are restored before the screen is cleared. The clear mode is
            // value 0 when one is given, ClearMode.Exit otherwise.
            RestoreBackups();
            CGameSys.m_pCurrent.ClearScreen(p.NodeCount > 0 ? (ClearMode) p.GetInt(0) : ClearMode.Exit);
            index = -1;
            result = false;
            break;
        case MenuItem.ActionKind.StartGame:
        case MenuItem.ActionKind.RestartGame:
            // RestartGame stops the running game first, with a null reason, and then takes the
            // same path as StartGame.
            if (action.Kind == MenuItem.ActionKind.RestartGame) {
                CGameSys.m_pCurrent.Stop(null);
            }
            // For RestartGame the stop above has already happened when CanStart refuses, so the
            // game stays stopped and the error sound plays.
            if (!CGameSys.m_pCurrent.CanStart()) {
                sound = -1;
                break;
            }
            // The menus close and the game runs; a first parameter names the scene it is played in.
            if (p.NodeCount > 0 && p.GetString(0).Length > 0 && p.GetString(0) != "0") {
                CGameSys.m_pCurrent.ChangeScene(p.GetString(0));
            }
            // The menus close, the pause is lifted and the game music starts. Then index -1 and
            // result false end both the item's run and the menus for this frame.
            CloseAllMenus();
            CGameSys.m_pCurrent.SetPause(false, 1);
            CGameSys.PlayMusic(MusicTrack.Game, true);
            index = -1;
            result = false;
            break;
        case MenuItem.ActionKind.StopGame:
            // After the game is stopped with value 0, every menu closes and the menu named by
            // MainMenuName becomes the active one.
            CGameSys.m_pCurrent.Stop(p.GetString(0));
            CloseAllMenus();
            result &= SetActiveMenu(FindMenu(MainMenuName), OpenFlags.PlaySound);
            index = -1;
            break;
        case MenuItem.ActionKind.MenuBack:
            // MenuBack's own success is folded into result. The sound is set to 0 so no move sound
            // is added.
            result &= MenuBack(false, true);
            sound = 0;
            break;
        case MenuItem.ActionKind.MenuExit:
            // Works like StartGame without starting anything: the menus close and the pause is
            // lifted, but no scene or music is changed.
            CloseAllMenus();
            CGameSys.m_pCurrent.SetPause(false, 1);
            index = -1;
            result = false;
            break;

        case MenuItem.ActionKind.SetCfg:
            // The kind of value 0 chooses how it is written. A text payload writes a string
            // ("Easy" stays text); anything else, including a null payload, writes a number.
            if (p.GetNode(0).Payload != null && p.GetNode(0).Payload.IsText()) {
                p.SetString(p.GetString(0), -1, false);
            } else {
                p.SetDouble(p.GetDouble(0), -1);
            }
            break;
        case MenuItem.ActionKind.CatCfg:
            // Appends value 0 to the target's current text: a target "ab" and a value "c" give
            // "abc".
            p.SetString(p.GetString(-1) + p.GetString(0), -1, false);
            break;
        case MenuItem.ActionKind.SetKeyCfg:
            // CurrentEntry is the ini entry the action targets. The binding text in value 0 is
            // stored through SaveKeyBinding.
            SaveKeyBinding(p.CurrentEntry, p.GetString(0), true);
            break;
        case MenuItem.ActionKind.SetJoyCfg:
            SaveControlBinding(p.CurrentEntry, p.GetString(0), true);
            break;
        case MenuItem.ActionKind.SlideCfg:
            // The slide and list helpers get index, result and sound by reference, so they can end
            // or suspend the run themselves.
            ComputeNumericValue(item, ref index, step, ref result, ref sound);
            break;
        case MenuItem.ActionKind.BoundCfg:
            // Clamps the target into value 0 .. value 1. A target of 12 with the range 0..10 gives
            // max(12, 0) = 12, then min(12, 10) = 10. If value 0 is above value 1, the result is
            // always value 1.
            p.SetDouble(System.Math.Min(System.Math.Max(p.GetDouble(-1), p.GetDouble(0)), p.GetDouble(1)), -1);
            break;
        case MenuItem.ActionKind.NumberCfg:
        case MenuItem.ActionKind.ToggleCfg:
        case MenuItem.ActionKind.StringCfg:
            // Only StringCfg compares as text, ignoring case; NumberCfg and ToggleCfg compare the
            // numbers exactly.
            StepValueList(p, step, action.Kind == MenuItem.ActionKind.StringCfg);
            break;
        case MenuItem.ActionKind.ListCfg:
            ComputeListValue(item, ref index, step, ref result, ref sound);
            break;
        case MenuItem.ActionKind.GetListSize:
            SetListCount(item, ref index, step, ref result, ref sound);
            break;
        case MenuItem.ActionKind.GetListEntry:
            SetListSelection(item, ref index, step, ref result, ref sound);
            break;
        case MenuItem.ActionKind.TextCfg:
        case MenuItem.ActionKind.EditCfg:
        case MenuItem.ActionKind.FileNameCfg:
            // The menus hold the following actions until the edit ends (UpdateMenus).
            BeginTextEdit(item, action);
            // Returns true, which suspends the run, only while IsEditingText holds after
            // BeginTextEdit. Otherwise the run goes on at once.
            return IsEditingText;
        case MenuItem.ActionKind.KeyCfg:
        case MenuItem.ActionKind.AnyKeyCfg:
        case MenuItem.ActionKind.JoyCfg:
            // On the first pass WaitingAction is a different action, so the capture routine starts
            // and the action waits. On later passes the same action comes back (Wait stepped index
            // back) and keeps waiting while IsWaitingInput holds. Once that ends, WaitingAction is
            // cleared and the run moves on. Only one capture is tracked at a time.
            if (WaitingAction != action) {
                if (action.Kind == MenuItem.ActionKind.AnyKeyCfg) {
                    // AnyKeyCfg writes BindingMode.Any into value 0 before the keyboard routine
                    // starts.
                    p.SetDouble((double) BindingMode.Any, 0);
                }
                GameUtils.StartRoutine(action.Kind == MenuItem.ActionKind.JoyCfg ? ControllerInputRoutine(action) : KeyboardInputRoutine(action));
                return Wait(action, ref index, ref sound);
            }
            if (IsWaitingInput) {
                return Wait(action, ref index, ref sound);
            }
            WaitingAction = null;
            sound = 0;
            break;
        case MenuItem.ActionKind.CycleProfile:
            // The target moves to the neighbouring name, in step's direction, among the files the
            // mask finds. The localized DefaultProfile is passed as the fallback name; CycleDemo
            // passes none.
            p.SetString(FindAdjacentValue(CGameSys.m_DataFolder + "Profiles/*.ini", p.GetString(-1), step, GetLocalizedString("DefaultProfile", true, false)), -1, false);
            break;
        case MenuItem.ActionKind.CycleDemo:
            p.SetString(FindAdjacentValue(CGameSys.m_DataFolder + "Profiles/Demos/*", p.GetString(-1), step, null), -1, false);
            break;
        case MenuItem.ActionKind.MulAddMulCfg:
            // A target of 5 with the values 2, 1 and 10 gives (5 × 2 + 1) × 10 = 110, which
            // RoundAsAsked then rounds if the flags ask.
            p.SetDouble(RoundAsAsked(action, (p.GetDouble(-1) * p.GetDouble(0) + p.GetDouble(1)) * p.GetDouble(2)), -1);
            break;
        case MenuItem.ActionKind.DivCfg:
            // A zero divisor only sets the error sound and leaves the target untouched.
            if (p.GetDouble(0) == 0.0) {
                sound = -1;
            } else {
                // 7 divided by 2 gives 3.5: with Floor the target becomes 3, with AbsDelta
                // Math.Round gives 4, and with neither it stays 3.5.
                p.SetDouble(RoundAsAsked(action, p.GetDouble(-1) / p.GetDouble(0)), -1);
            }
            break;
        case MenuItem.ActionKind.GetStringLang:
            // Only two values are passed in, so the localized format can fill {0} and {1}, from
            // values 1 and 2.
            p.SetString(string.Format(GetLocalizedString(p.GetString(0), true, false), p.GetString(1), p.GetString(2)), -1, false);
            break;
        case MenuItem.ActionKind.SetStringFormat:
        case MenuItem.ActionKind.Print: {
            // The format is a text code; the values after it fill {0}, {1}…
            object[] values = new object[System.Math.Max(p.NodeCount - 1, 0)];
            for (int i = 0; i < values.Length; i++) {
                values[i] = p.GetString(i + 1);
            }
            p.SetString(string.Format(GetLocalizedString(p.GetString(0), true, false), values), -1, false);
            break;
        }
        case MenuItem.ActionKind.NamedUsedCfg:
            // The target becomes true when the profile named by value 0 has an ini file in the
            // Profiles folder.
            p.SetBoolAt(ModFile.FileExists(CGameSys.m_DataFolder + "Profiles/" + p.GetString(0) + ".ini", true), -1);
            break;
        case MenuItem.ActionKind.SetLangCfgRt:
            // The target takes the language name before SetLanguage runs. SetAltLanguage below
            // passes value 1 where this passes 0.
            p.SetString(p.GetString(0), -1, false);
            SetLanguage(p.GetString(0), 0, "Text");
            break;
        case MenuItem.ActionKind.GetShortcutInfo:
            p.SetString(MenuElement.DescribeInputBinding(p.GetString(0), p.GetInt(1)), -1, false);
            break;

        case MenuItem.ActionKind.SetCdKey: {
            // The code goes into Key.txt with the player's name and email, and the key check decides.
            TextFileAccessor keyFile = ModFile.CreateTextFile("Key.txt", true);
            // Key.txt gets three CRLF-ended lines: the name, the email and the typed code.
            // ApplyLicenseKey's result is then stored in the target as a number.
            keyFile.WriteString(GameUtils.Config.GetString2("Intern", "UserName", string.Empty) + "\r\n" + GameUtils.Config.GetString2("Intern", "UserEmail", string.Empty) + "\r\n" + p.GetString(0) + "\r\n");
            keyFile.Close();
            p.SetDouble((int) ApplyLicenseKey(true), -1);
            break;
        }
        case MenuItem.ActionKind.Register:
            // The request runs as a routine and this run does not wait for it; p and value 1 go
            // along so that the routine can write its answer.
            GameUtils.StartRoutine(KeyRequestRoutine(p.GetString(0), p, p.GetString(1)));
            break;
        case MenuItem.ActionKind.CheckTrial:
            p.SetBoolAt(CGameSys.m_Trial, -1);
            break;
        case MenuItem.ActionKind.Encrypt:
        case MenuItem.ActionKind.Decrypt:
            // Both kinds only log a warning; the run goes on.
            UnityEngine.Debug.LogWarningFormat("Warning: '{0}' is not available{1}\n", new object[] {action.Kind, item.DescribeItem()});
            break;
        case MenuItem.ActionKind.CheckNewBuild:
            // Value 1 is cast to CheckMode. The check runs as a routine and can write its result
            // through p later.
            GameUtils.StartRoutine(CheckVersionRoutine(p.GetString(0), (CheckMode) p.GetInt(1), p.GetString(2), p, p.GetString(3)));
            break;

        case MenuItem.ActionKind.SlideVideoHertz:
        case MenuItem.ActionKind.SlideVideoSize:
            // The resolution list is rebuilt on every step. When it is empty, the target and the
            // saved mode are left untouched.
            BuildResolutionList();
            if (Resolutions.Length > 0) {
                // The index is kept in ResolutionIndex, so each step starts from the last one
                // chosen.
                ResolutionIndex = NextResolution(ResolutionIndex, step, action.Kind == MenuItem.ActionKind.SlideVideoHertz);
                p.SetString(ResolutionNames[ResolutionIndex], -1, false);
                SaveVideoMode(action);
            }
            break;
        case MenuItem.ActionKind.EmitVideoMode:
            SaveResolution(p.GetString(0));
            break;
        case MenuItem.ActionKind.EmitVideoDevice:
            SaveGraphicsDevice(action);
            break;
        case MenuItem.ActionKind.FindBestMode:
            BuildResolutionList();
            SaveVideoMode(action);
            if (Resolutions.Length > 0) {
                // With no value given, the resolution is saved for "Display".
                SaveResolution(p.NodeCount > 0 ? p.GetString(0) : "Display");
            }
            break;
        case MenuItem.ActionKind.RestoreCfg:
            RestoreBackups();
            // Clearing RequiresApply on the root item marks that nothing is left to apply once the
            // backups are back.
            RootItem.Flags &= ~MenuItem.ItemFlag.RequiresApply;
            break;
        case MenuItem.ActionKind.SaveCfg:
        case MenuItem.ActionKind.Apply:
            // The changes are kept: nothing is left to restore.
            BackupCount = 0;
            RootItem.Flags &= ~MenuItem.ItemFlag.RequiresApply;
            break;
        case MenuItem.ActionKind.RestartSound:
            CGameSys.InitSound();
            break;
        case MenuItem.ActionKind.UpdateFxVolume:
            CGameSys.m_pCurrent.LoadVolumes();
            break;
        case MenuItem.ActionKind.UpdateMusicVolume:
            CGameSys.UpdateMusicVolume();
            break;
        case MenuItem.ActionKind.UpdateVideo:
        case MenuItem.ActionKind.UpdateDisplay:
            CGameSys.m_pCurrent.ApplyScreenSettings();
            break;
        case MenuItem.ActionKind.UpdateRenderState:
            CGameSys.m_pCurrent.ApplyQuality(false, -1);
            break;
        case MenuItem.ActionKind.UpdateControllers:
            CGameSys.m_pCurrent.ApplyInputSettings();
            // The new input settings are applied and the inputs are then processed once.
            CGameSys.ProcessInputs(false);
            break;
        case MenuItem.ActionKind.UpdateMouse:
            SetMouseSensitivity(action);
            break;
        case MenuItem.ActionKind.UpdateCursor:
            // Value 0 switches the hardware cursor, and SetCursorVisibility applies it again with
            // the current cursor mode.
            HardwareCursorEnabled = p.GetBool(0);
            SetCursorVisibility(CurrentCursorMode, true);
            break;
        case MenuItem.ActionKind.UpdateProfile:
            Instance.ChangeProfile(false);
            break;
        case MenuItem.ActionKind.DeleteProfile:
            DeleteProfile(p.GetString(0));
            break;
        case MenuItem.ActionKind.UpdateLastHiscore:
            // Only the file name of the profile path is stored. The menu named by value 0 then
            // opens with its items kept.
            GameUtils.Config.SetString("Hiscore", "Last", ModFile.GetFileName(CGameSys.m_Profile));
            OpenMenuAction(FindMenu(p.GetString(0)), n.CMenu.MenuOptions.KeepItems);
            break;
        case MenuItem.ActionKind.Restart:
            // The menus are loaded again from their files and start over.
            CloseAllMenus();
            // The order matters: menus close, the instance refreshes, then InitMenus loads them
            // anew. Index -1 ends the item's run.
            Instance.Refresh();
            CGameSys.InitMenus(0.0, true);
            index = -1;
            break;

        case MenuItem.ActionKind.SelectNext:
            // The step's direction goes to MoveSelection.
            MoveSelection(step);
            break;
        case MenuItem.ActionKind.GiveUp:
            // The changes made in the menu are dropped and the item's other actions not run.
            RestoreBackups();
            index = -1;
            break;
        case MenuItem.ActionKind.Select:
        case MenuItem.ActionKind.SelectNextVisible: {
            // The name is looked up only in the current menu. Its visibility is updated first, so
            // the Selectable test below sees it as of now.
            MenuItem target = p.NodeCount > 0 ? CurrentMenu.FindItemByName(p.GetString(0), false, false) : null;
            if (target != null) {
                target.UpdateVisibility();
            }
            if (target != null && (target.Flags & MenuItem.ItemFlag.Selectable) != 0) {
                // Slot 1 is ItemSlot.Any; TriggerMenuAction then moves the focus from it to
                // ItemSlot.Current.
                CurrentMenu.ItemSlots[1] = target;
                TriggerMenuAction(ItemSlot.Current, true, ItemSlot.Any, false);
            } else if (action.Kind == MenuItem.ActionKind.SelectNextVisible) {
                MoveSelection(1);
            } else {
                sound = -1;
            }
            break;
        }
        case MenuItem.ActionKind.ActivateNext:
            // Value 0 holds the item itself, wrapped in an ObjectNode. Its actions run from index
            // 0, with this item as their context.
            result &= ProcessItemActions((MenuItem) ((Evaluator.ObjectNode) p.GetNode(0).Payload).Payload, ItemSlot.None, step, 0, item, 0);
            sound = 0;
            break;
        case MenuItem.ActionKind.SelectFromPrevious:
            // Uses the same slot as Select, with the item taken straight from value 0.
            CurrentMenu.ItemSlots[1] = (MenuItem) ((Evaluator.ObjectNode) p.GetNode(0).Payload).Payload;
            TriggerMenuAction(ItemSlot.Current, true, ItemSlot.Any, false);
            break;
        case MenuItem.ActionKind.SaveIni:
            GameUtils.Config.Save(null);
            break;
        case MenuItem.ActionKind.RestoreIni:
            // The config's own file is read again and handed to ApplyProfileIni together with the
            // live config.
            ApplyProfileIni(new n.IniFile(GameUtils.Config.FilePath, true, false), GameUtils.Config, false);
            break;
        case MenuItem.ActionKind.MenuSave:
            // Only the reference is kept; MenuRestore goes back to it.
            SavedMenu = CurrentMenu;
            break;
        case MenuItem.ActionKind.MenuRestore:
            RestoreSavedMenu();
            break;
        case MenuItem.ActionKind.SaveIniSection:
        case MenuItem.ActionKind.LoadIniSection:
        case MenuItem.ActionKind.SaveAllIniSectionFromRoot:
        case MenuItem.ActionKind.LoadAllIniSectionFromRoot: {
            bool load = action.Kind == MenuItem.ActionKind.LoadIniSection || action.Kind == MenuItem.ActionKind.LoadAllIniSectionFromRoot;
            bool all = action.Kind == MenuItem.ActionKind.SaveAllIniSectionFromRoot || action.Kind == MenuItem.ActionKind.LoadAllIniSectionFromRoot;
            // With one value, the section and the file share that name; a second value names the
            // file and a third is optional. A failed copy sets the error sound.
            string file = p.NodeCount > 1 ? p.GetString(1) : p.GetString(0);
            if (!CopyIniSections(p.GetString(0), file, load, p.NodeCount > 2 ? p.GetString(2) : null, all, true, false, false)) {
                sound = -1;
            }
            break;
        }
        case MenuItem.ActionKind.GetIniInfo:
            GetIniInfo(p.GetString(0), p.GetString(1), p.GetString(2), p.GetInt(3));
            break;
        case MenuItem.ActionKind.ResetHelpText:
            UpdateMenuObject(true);
            break;
        case MenuItem.ActionKind.ResetSubMenus:
            ResetMenuValues(CurrentMenu);
            break;
        case MenuItem.ActionKind.Function:
            result &= CallFunction(item, p, step);
            sound = 0;
            break;
        case MenuItem.ActionKind.DoNotSaveSection:
            // The section name goes through PassThrough before it is added to the config.
            GameUtils.Config.GetOrAddSection(PassThrough(p.GetString(0)), true, true);
            break;
        case MenuItem.ActionKind.ResetTime:
            // The menu clock restarts from the current scaled time, and CGameSys resets its own
            // menu time as well.
            StartTime = GameUtils.ScaledTime;
            CGameSys.ResetMenuTime();
            break;
        case MenuItem.ActionKind.SysOpen: {
            // The values are joined into one path; SysOpenLang takes the first one as a text code.
            string path = (action.Flags & MenuItem.ItemFlag.AbsDelta) != 0 ? GetLocalizedString(p.GetString(0), true, false) : p.GetString(0);
            for (int i = 1; i < p.NodeCount; i++) {
                path += p.GetString(i);
            }
            GameUtils.OpenPath(path, true);
            break;
        }
        case MenuItem.ActionKind.Render:
            // Only a flag is set here; the redraw itself happens elsewhere.
            RedrawRequested = true;
            break;

        case MenuItem.ActionKind.HostSession:
        case MenuItem.ActionKind.JoinSession:
        case MenuItem.ActionKind.GetNbHostedGame:
        case MenuItem.ActionKind.GetPings:
        case MenuItem.ActionKind.GetServerList:
        case MenuItem.ActionKind.PingServerList:
        case MenuItem.ActionKind.ConnectionTest:
        case MenuItem.ActionKind.GiveReputation:
        case MenuItem.ActionKind.SetNetworkLag:
            // These need the network, which starts with the first of them.
            if (!NetworkSession.Ensure()) {
                sound = -1;
                break;
            }
            RunNetworkAction(action);
            break;
        case MenuItem.ActionKind.AddChatMessage: {
            // The line is read before the network starts, as its start clears the entry.
            string line = GameUtils.Config.GetString2("NW_Intern", "Chat00", string.Empty);
            if (!NetworkSession.Ensure()) {
                sound = -1;
                break;
            }
            NetworkSession.SendChatMessage(line, 0, true, true, false);
            break;
        }
        case MenuItem.ActionKind.CloseSession:
            NetworkSession.CloseSession();
            break;
        case MenuItem.ActionKind.GetSessionStatus:
            // The status enum is stored in the target as a number.
            p.SetDouble((int) NetworkSession.GetSessionStatus(), -1);
            break;
        case MenuItem.ActionKind.GetNbNetworkProvider:
            p.SetDouble(NetworkSession.CountNetworkAddresses(), -1);
            break;
        case MenuItem.ActionKind.SetNetworkPort:
            // Sets the base port directly. HostSession sets it too, when its fifth value is above
            // 0.
            NetworkSession.basePort = p.GetInt(0);
            break;
        case MenuItem.ActionKind.GetHostInfo:
            NetworkSession.WriteSessionInfo(action);
            break;
        case MenuItem.ActionKind.GetServerInfo:
            NetworkSession.WriteServerInfo(p.GetInt(0), p.GetString(1), p.GetBool(2));
            break;
        case MenuItem.ActionKind.BanClient:
            NetworkSession.FillPeerList();
            break;
        case MenuItem.ActionKind.StopAction:
            // Ends the item's actions, and the network work running in the background.
            NetworkSession.StopServerListFetch();
            // Setting index to -1 ends the item's own actions as well.
            index = -1;
            break;
        case MenuItem.ActionKind.ClearCfg:
            SaveNetworkEntries(p.GetString(0), p.GetString(1), p.GetString(2), p.GetBool(3), p.GetInt(4));
            break;
        case MenuItem.ActionKind.SetMaxChatLine:
            // The count is kept within 0..16: 20 gives 16 and -3 gives 0.
            NetworkSession.chatLineCount = Mathf.Clamp(p.GetInt(0), 0, 16);
            break;
        case MenuItem.ActionKind.Pause:
            CGameSys.m_pCurrent.SetPause(true, 1);
            break;

        case MenuItem.ActionKind.SetColor:
        case MenuItem.ActionKind.SetColorBg:
        case MenuItem.ActionKind.SetColorImg:
            SetItemColors(item, action);
            break;
        case MenuItem.ActionKind.SetImage:
            // The skin holds its own reference; the action's own is released when the item is cleared.
            item.Display.Skin?.Release();
            item.Display.Skin = (MenuImage) ((RefCounted) ((Evaluator.ObjectNode) p.GetNode(0).Payload).Payload).AddRef();
            break;
        case MenuItem.ActionKind.BuzzSound:
            sound = -1;
            break;
        case MenuItem.ActionKind.PlaySound:
            // Value 1 defaults to 1 and value 2 to -1 when they are missing.
            CGameSys.PlaySoundInternal(p.GetString(0), p.NodeCount > 2 ? p.GetInt(2) : -1, null, true, 0, 0, 0, p.NodeCount > 1 ? p.GetFloat(1) : 1f);
            sound = 0;
            break;
        case MenuItem.ActionKind.InstantRepeat:
            // With no value, the delay is 0, which turns key repeat off. With 10, a held key
            // counts as pressed again from its eleventh held frame onward (held > RepeatDelay).
            InputState.RepeatDelay = p.NodeCount > 0 ? p.GetInt(0) : 0;
            break;
        case MenuItem.ActionKind.SetAltLanguage:
            SetLanguage(p.GetString(0), p.GetInt(1), "Text");
            break;

        case MenuItem.ActionKind.Break:
            UnityEngine.Debug.LogWarningFormat("Break in Action{0} [For Debugging]\n", new object[] {item.DescribeItem()});
            break;
        case MenuItem.ActionKind.Crash:
            // The exception is not caught here; it leaves ExecuteAction.
            throw new System.InvalidOperationException("Crash asked by a menu action" + item.DescribeItem());
        case MenuItem.ActionKind.Log:
            UnityEngine.Debug.Log(p.GetString(0));
            break;
        case MenuItem.ActionKind.CopyToClipboard:
            // The text of value 0 goes to the system clipboard.
            GUIUtility.systemCopyBuffer = p.GetString(0);
            break;
        case MenuItem.ActionKind.SetDefaultShortcuts:
            // The first keyboard gets the default keys; the other sets and the controllers fall back to theirs.
            for (int i = 0; i + 1 < CGameSys.m_pKeyIniString.Length; i += 2) {
                GameUtils.Config.SetString(CGameSys.es_KeyboardSection + "1", CGameSys.m_pKeyIniString[i], CGameSys.m_pKeyIniString[i + 1]);
                GameUtils.Config.SetString(CGameSys.es_KeyboardSection + "2", CGameSys.m_pKeyIniString[i], "None");
            }
            // Every joystick section from 1 to 6 gets "0" for each name in the joystick pairs.
            for (int joy = 1; joy <= 6; joy++) {
                for (int i = 0; i + 1 < CGameSys.m_pJoyIniString.Length; i += 2) {
                    GameUtils.Config.SetString(CGameSys.es_JoystickSection + joy, CGameSys.m_pJoyIniString[i], "0");
                }
            }
            // The new bindings are applied at once.
            CGameSys.m_pCurrent.ApplyInputSettings();
            break;
        case MenuItem.ActionKind.OpenDataPrivacyUrl:
            GameUtils.OpenPath(GetLocalizedString("DataPrivacyUrl", true, false), true);
            break;
        case MenuItem.ActionKind.UpdateAnalytics:
            // Analytics.cmh stores the choice and logs it.
            Analytics.cmh(p.GetBool(0));
            break;
        case MenuItem.ActionKind.HideMouseThisFrame:
            // Only a flag is set; it hides the cursor image for this frame.
            HideCursorImage = true;
            break;
        case MenuItem.ActionKind.OnActionIf:
            // The last parameter counts the guarded actions that follow; they are skipped when the
            // condition fails.
            if (!IsConditionMet(action)) {
                // With the values 3, 5 and 2, a failed test adds 2 to index, stepping over the two
                // actions after this one.
                index += p.GetInt(p.NodeCount - 1);
            }
            break;
        default:
            // Unknown kinds are logged and skipped; the run goes on.
            UnityEngine.Debug.LogWarningFormat("Warning: Action '{0}' can't run{1}\n", new object[] {action.Kind, item.DescribeItem()});
            break;
        }
        // Every case that does not suspend ends here with false.
        return false;
    }

    /// <summary>
    /// The actions on the network: HostSession name, no announce, public, max ping [, port]; JoinSession the found
    /// host's slot; GetNbHostedGame asks the address (or ":port" for the local network) and counts the hosts
    /// that answer into the target, their names into the numbered entries of the second value; GetPings, the
    /// server list, its pings, the connection test and reputation go to NetworkSession; SetNetworkLag starts the
    /// match with that latency.
    /// </summary>
    private static void RunNetworkAction(MenuItem.MenuAction action) {
        ConfigAccessor p = action.Parameters;
        switch (action.Kind) {
        case MenuItem.ActionKind.HostSession:
            // The port is only changed when the fifth value is above 0.
            if (p.GetInt(4) > 0) {
                NetworkSession.basePort = p.GetInt(4);
            }
            NetworkSession.StartHosting(p.GetString(0), p.GetBool(1), p.GetBool(2), p.GetInt(3), OnHostResult, action);
            break;
        case MenuItem.ActionKind.JoinSession:
            NetworkSession.ConnectToHost(p.GetInt(0), OnConnectResult, action);
            break;
        case MenuItem.ActionKind.GetNbHostedGame: {
            // The second value is optional and is only used when its payload is an entry node; its
            // current entry receives the host names.
            Evaluator.EntryNode names = p.NodeCount > 1 ? p.GetNode(1).Payload as Evaluator.EntryNode : null;
            // The count in the target is reset to 0 before the hosts are asked, so the answers are
            // counted from zero.
            p.SetDouble(0.0, -1);
            NetworkSession.OpenConnection(p.GetString(0), -1, -1, true, p, names != null ? names.Lookup.CurrentEntry : null);
            break;
        }
        case MenuItem.ActionKind.GetPings:
            NetworkSession.UpdateStatistics(action);
            break;
        case MenuItem.ActionKind.GetServerList:
            NetworkSession.FetchServerList(p, p.GetBool(0), OnServerCount);
            break;
        case MenuItem.ActionKind.PingServerList:
            NetworkSession.StartHostSweep(p, p.GetInt(0), p.GetBool(1));
            break;
        case MenuItem.ActionKind.ConnectionTest:
            NetworkSession.ConnectionTest(p, p.GetNode(0).Payload as Evaluator.EntryNode, p.GetString(1), p.GetInt(2), p.GetString(3));
            break;
        case MenuItem.ActionKind.GiveReputation:
            NetworkSession.ReportReputation(p, p.GetInt(0), -1, false);
            break;
        case MenuItem.ActionKind.SetNetworkLag:
            NetworkSession.SendLatencyProbe(p.GetInt(0));
            break;
        }
    }

    /// <summary>Suspends a waiting action so that it runs again next frame; the menus wait with it.</summary>
    private static bool Wait(MenuItem.MenuAction action, ref int index, ref int sound) {
        // With the capture waiting at index 3, index becomes 2; the run resumes at 2 + 1, and the
        // same action runs again.
        WaitingAction = action;
        index--;
        sound = 0;
        return true;
    }

    private static bool IsInStack(n.CMenu menu) {
        // Walks from CurrentMenu down the Previous links, so the box counts as open even when
        // another menu sits above it.
        for (n.CMenu open = CurrentMenu; open != null; open = (n.CMenu) open.Previous) {
            if (open == menu) {
                return true;
            }
        }
        return false;
    }

    private static System.Collections.IEnumerator ConfirmRoutine(MenuItem item, int guarded, int step, MenuItem context, n.CMenu box) {
        // Checks once a frame until the box has left the menu stack.
        while (IsInStack(box)) {
            yield return null;
        }
        // With the actions [ConfirmBox, Delete, Log], guarded is 1. A set Confirm resumes at
        // Delete; otherwise the run resumes at 2, skipping Delete. The step and context are the
        // ones captured when the box opened.
        ProcessItemActions(item, ItemSlot.None, step, 0, context, GameUtils.Config.GetInt("Intern", "Confirm", 0, true) != 0 ? guarded : guarded + 1);
    }

    /// <summary>
    /// OnActionIf: an expression (#…) is met when not 0; otherwise the target's value is met inside the
    /// parameters' min..max range. OnActionIfNot (Reversed) negates it.
    /// </summary>
    private static bool IsConditionMet(MenuItem.MenuAction action) {
        ConfigAccessor p = action.Parameters;
        bool met;
        // There are three tests: an expression, a text compare, and a numeric range.
        if ((p.Flags & ConfigAccessor.ConditionFlags.Expression) != 0) {
            met = p.GetDouble(0) != 0.0;
        } else if (p.GetNode(0).Payload != null && p.GetNode(0).Payload.IsText()) {
            // Text values must match the target exactly, ignoring case.
            met = p.GetString(-1).Equals(p.GetString(0), System.StringComparison.OrdinalIgnoreCase);
        } else {
            double value = p.GetDouble(-1);
            // The maximum is value 1 only when NodeCount is above 2. With the values 3, 5 and 2
            // the range is 3..5; with 4 and 1 the target must equal 4.
            met = value >= p.GetDouble(0) && value <= p.GetDouble(p.NodeCount > 2 ? 1 : 0);
        }
        // The Reversed flag flips the result, as an exclusive or.
        return met != ((action.Flags & MenuItem.ItemFlag.Reversed) != 0);
    }

    /// <summary>
    /// NumberCfg, ToggleCfg and StringCfg: the target takes the value after its current one in the parameter
    /// list (before it with a negative step), going round; an unknown value takes the first.
    /// </summary>
    private static void StepValueList(ConfigAccessor p, int step, bool asText) {
        int count = p.NodeCount;
        int found = -1;
        // Only the first match counts, so a value listed twice always steps on from its first
        // place.
        for (int i = 0; i < count && found < 0; i++) {
            if (asText ? p.GetString(-1).Equals(p.GetString(i), System.StringComparison.OrdinalIgnoreCase) : p.GetDouble(-1) == p.GetDouble(i)) {
                found = i;
            }
        }
        // With the values 1, 2 and 4, a target of 4 and a step of +1, found is 2 and the next
        // index wraps to 0, giving 1. An unknown target takes value 0 whatever the step.
        int next = found < 0 ? 0 : MathHelper.WrapInt(found + (step < 0 ? -1 : 1), count);
        if (asText) {
            p.SetString(p.GetString(next), -1, false);
        } else {
            p.SetDouble(p.GetDouble(next), -1);
        }
    }

    /// <summary>!Integer rounds the result, !Floor takes the whole part below.</summary>
    private static double RoundAsAsked(MenuItem.MenuAction action, double value) {
        // Floor is tested first and wins when both flags are set.
        if ((action.Flags & MenuItem.ItemFlag.Floor) != 0) {
            return System.Math.Floor(value);
        }
        // Math.Round rounds halves to even: 2.5 gives 2 and 3.5 gives 4.
        return (action.Flags & MenuItem.ItemFlag.AbsDelta) != 0 ? System.Math.Round(value) : value;
    }

    /// <summary>
    /// The resolution step further: SlideVideoHertz moves among the refresh rates of the current size,
    /// SlideVideoSize to the next size; both go round.
    /// </summary>
    private static int NextResolution(int current, int step, bool sameSize) {
        Resolution now = Resolutions[current];
        // Looks at most one full turn away, in step's direction. With [800×600@60, 800×600@75,
        // 1024×768@60], current 0 and SlideVideoSize, index 1 is skipped as the same size and 2 is
        // returned.
        for (int i = 1; i <= Resolutions.Length; i++) {
            int candidate = MathHelper.WrapInt(current + i * (step < 0 ? -1 : 1), Resolutions.Length);
            bool isSameSize = Resolutions[candidate].width == now.width && Resolutions[candidate].height == now.height;
            if (isSameSize == sameSize) {
                return candidate;
            }
        }
        // Reached only when no other entry qualifies, so the index stays where it is.
        return current;
    }

    /// <summary>
    /// The list of the files in the folder named (in the user folder and the mods): an entry per file, keyed by its
    /// cleaned name; names numbered from 01 are the built-in entries, listed first. Null when there is no file.
    /// </summary>
    private static MenuList BuildFolderList(string name) {
        string[] files = ModFile.FindFiles(name, "*.*", true, false, null, ModFile.FindMode.Files, false, false);
        if (files == null || files.Length == 0) {
            return null;
        }
        MenuList list = new MenuList(name);
        int builtIns = 0;
        foreach (string file in files) {
            string key = MenuList.CEntry.CleanName(ModFile.EnsureExtension(ModFile.GetFileName(file), string.Empty));
            // When a name comes up twice, for example from the user folder and a mod, only the
            // first file found is listed.
            if (!list.EntryMap.ContainsKey(key)) {
                list.EntryMap.Add(key, new MenuList.CEntry(key, key, false, ModFile.GetFileName(file)));
                // A name whose leading number parses above 0, such as "01 Intro", counts as
                // built-in; "Intro" does not.
                builtIns += GameUtils.ParseLeadingInt(key, 0) > 0 ? 1 : 0;
            }
        }
        list.BuildEntries(builtIns);
        return list;
    }

    /// <summary>Deletes a profile's ini and folder; deleting the current one goes back to Default.</summary>
    private static void DeleteProfile(string name) {
        string path = CGameSys.m_DataFolder + "Profiles/" + name;
        // The profile's ini is deleted, then its folder with everything in it.
        ModFile.DeleteFile(path + ".ini");
        if (System.IO.Directory.Exists(path)) {
            System.IO.Directory.Delete(path, true);
        }
        // The names are compared ignoring case. Deleting the current profile switches to Default
        // and reloads it.
        if (ModFile.GetFileName(CGameSys.m_Profile).Equals(name, System.StringComparison.OrdinalIgnoreCase)) {
            GameUtils.Config.SetString("Game", "Profile", "Default");
            Instance.ChangeProfile(true);
        }
    }

    /// <summary>
    /// GetIniInfo: for each file matching the mask (at most count), the entries of its section iniSection go
    /// into the section target numbered by the file (Key00, Key01…), with File00… the file's name.
    /// </summary>
    private static void GetIniInfo(string mask, string iniSection, string target, int count) {
        // The mask's file part is the pattern, and its folder part is where the files are
        // searched.
        string folder = ModFile.ReplaceFileName(mask, string.Empty);
        string[] files = ModFile.GetFilesInDirectory(folder, ModFile.GetFileName(mask), true, false, true, false);
        // No more than count files are read.
        for (int i = 0; i < files.Length && i < count; i++) {
            // For file 0 this writes File00 with the file name without its extension. An entry
            // Title of the section becomes Title00; at i = 100, D2 still gives "100".
            GameUtils.Config.SetString(target, PassThrough("File" + i.ToString("D2")), ModFile.EnsureExtension(files[i], string.Empty));
            // A file without the section adds only its File entry.
            n.IniFile.CSection section = new n.IniFile(folder + files[i], false, false).GetSection(iniSection, false, false);
            for (n.IniFile.CEntry entry = section != null ? section.FirstEntry : null; entry != null; entry = (n.IniFile.CEntry) entry.Next) {
                GameUtils.Config.SetString(target, PassThrough(entry.Key + i.ToString("D2")), entry.GetString3(string.Empty, false));
            }
        }
    }

    /// <summary>
    /// Function: runs the actions of the item named by the first value, as a subroutine whose menu variables
    /// $1..$5 are the values after it. The item found is kept in parameter 0.
    /// </summary>
    private static bool CallFunction(MenuItem caller, ConfigAccessor p, int step) {
        // Parameter 0's node caches the item. The first call looks it up by value 1's name and
        // stores it, and later calls skip the search.
        Evaluator.ObjectNode cache = (Evaluator.ObjectNode) p.GetNode(0).Payload;
        MenuItem target = cache.Payload as MenuItem;
        if (target == null) {
            cache.Payload = target = FindItemByName(p.GetString(1));
        }
        if (target == null) {
            UnityEngine.Debug.LogWarningFormat("Warning: can't find item '{0}' for Function{1}\n", new object[] {p.GetString(1), caller.DescribeItem()});
            // A missing item logs a warning but returns true, so the menus keep running.
            return true;
        }
        if (target.OwnerMenu != null) {
            // A slot is taken on the target's menu first, then values 2 to 6 fill entries 0 to 4,
            // the $1..$5 of the call.
            target.OwnerMenu.AcquireSlot();
            for (int i = 0; i < 5; i++) {
                target.OwnerMenu.CurrentSlot.SetEntryNumber(i, p.GetDouble(i + 2));
            }
        }
        // The target's actions run from index 0, with the caller as context; their result is
        // returned.
        return ProcessItemActions(target, ItemSlot.None, step, 0, caller, 0);
    }

    /// <summary>SetColor: background, text and image colours; SetColorBg and SetColorImg one each.</summary>
    private static void SetItemColors(MenuItem item, MenuItem.MenuAction action) {
        ConfigAccessor p = action.Parameters;
        // Both the base and the active style change; a missing style is skipped.
        foreach (WidgetStyle style in new WidgetStyle[] {item.Display.BaseStyle, item.Display.ActiveStyle}) {
            if (style == null) {
                continue;
            }
            if (action.Kind == MenuItem.ActionKind.SetColorImg) {
                // SetColorImg sets only the border colour, from value 0.
                style.BorderColor = p.GetNode(0).Payload.ToColor();
                continue;
            }
            // Value 0 is the background colour. SetColor also takes the text colour from value 1
            // and the border colour from value 2, when they are given.
            style.BackgroundColor = p.GetNode(0).Payload.ToColor();
            if (action.Kind == MenuItem.ActionKind.SetColor && p.NodeCount > 1) {
                style.TextColor = p.GetNode(1).Payload.ToColor();
            }
            if (action.Kind == MenuItem.ActionKind.SetColor && p.NodeCount > 2) {
                style.BorderColor = p.GetNode(2).Payload.ToColor();
            }
        }
    }
}
