/*
 * Parses one item block of a menu script into a MenuItem, then draws that item and handles its
 * input each frame. ParseItem walks the block line by line and hands each keyword to a Parse*
 * helper. Action lines go through ParseOnAction and ParseAction, which prepend MenuAction nodes to
 * a linked list. Cfg targets, ShowIf/SelectableIf conditions and submenu data go into a chain of
 * ConfigAccessor lists headed by ActionList, and Finish settles text format, layout and
 * selectability once the block ends. At run time Activate refreshes visibility through
 * UpdateVisibility, picks the element to draw for the control type, writes its value text, renders
 * it and turns a render result into menu actions. CurrentMenu and CurrentItem, set by ParseItem
 * and Activate, feed the location text of every warning, and the static scratch objects are shared
 * by all items.
 */
using System;
using System.Text;
using UnityEngine;

// Menu item: parse its script block and render it
public partial class MenuItem
{
	/// <summary>
	/// Counts every action built by AddAction across all items; Clear and Reset zero ActionCount
	/// but leave this total alone.
	/// </summary>
	public static int CreatedActionCount;
	/// <summary>
	/// Head of the item's chain of ConfigAccessor lists. List 0 is the item's own value list: its
	/// cfg target is read at index -1, and nodes 0 to 2 hold min, max and step, copied from an
	/// action at the end of ParseItem. For a submenu, node 0 holds the menu name, node 3 an entered
	/// marker and nodes 4 onward its parameters. Lists 1 and up are ShowIf/SelectableIf conditions.
	/// </summary>
	public ConfigAccessor ActionList;
	/// <summary>
	/// Resolved lazily from the name in ActionList node 0, by UpdateSubMenu or by Activate; it
	/// stays null while the name matches no menu, and each frame retries the lookup.
	/// </summary>
	public n.CMenu SubMenu;
	/// <summary>
	/// Length of the LastAction chain; GetActionAt uses it to turn an index counted from the first
	/// parsed action into a walk from the newest node.
	/// </summary>
	public int ActionCount;
	public int ItemIndex;
	/// <summary>
	/// Set by the 'life' keyword in milliseconds; Activate hides the item once the scaled time
	/// passes the menu start time plus this many seconds.
	/// </summary>
	public int LifeTimeMs;
	/// <summary>
	/// Number of lists in the ActionList chain; GetActionList treats any index at or above it as
	/// out of range, and UpdateVisibility loops up to it.
	/// </summary>
	public int ListCount;
	/// <summary>
	/// Index of the action whose cfg target was copied into ActionList at the end of ParseItem, or
	/// -1 when none was; Activate and HasAbsoluteDelta read that action's kind and flags through
	/// it.
	/// </summary>
	public int CopiedActionIndex;
	public MenuItem.MenuAction[] Actions;
	/// <summary>
	/// Newest action. AddAction prepends, so following Next runs from the newest action back to the
	/// first one parsed, and the first parsed action's Next is null.
	/// </summary>
	public MenuItem.MenuAction LastAction;
	/// <summary>
	/// Taken as the target by activatedbypreviousitem and selectedfrompreviousitem when no item
	/// name follows the keyword.
	/// </summary>
	public MenuItem PreviousItem;
	public n.CMenu OwnerMenu;
	/// <summary>
	/// Compiled from the text after connectto3dobject; GetConnected3dObject turns its text form
	/// into the name of a scene object.
	/// </summary>
	public Evaluator.Node ConnectedObject;
	/// <summary>
	/// Menu being parsed, set by ParseItem before anything else so that even the missing-bracket
	/// warning can name it; DescribeLocation prints a placeholder when it is null.
	/// </summary>
	public static n.CMenu CurrentMenu;
	/// <summary>
	/// Set by ParseItem and again by Activate, so a warning names the item being parsed or drawn at
	/// that moment.
	/// </summary>
	public static MenuItem CurrentItem;
	public static int CurrentAction;
	/// <summary>
	/// Holds a target element's bounds while Activate lends it this item's bounds for ImageGi with
	/// UseOwnSize; the same call puts them back after rendering.
	/// </summary>
	private static Rect SavedBounds;
	/// <summary>
	/// The item's own drawable: text, skin, position, styles and flags. Activate writes value text
	/// into it each frame and restores the saved text fields before returning.
	/// </summary>
	public MenuElement Display=new MenuElement();
	/// <summary>
	/// Two alternative elements. For a check button, index 0 is drawn when the value equals
	/// ActionList node 1 and index 1 otherwise. For a slide button they are the bar and its knob.
	/// Either may be Display itself, and both are null when a slider's images were not found.
	/// </summary>
	public MenuElement[] CheckStates=new MenuElement[2];

	/// <summary>
	/// Records the owning menu only; ActionList stays null until Reset or AddActionList creates the
	/// first list.
	/// </summary>
	public MenuItem(n.CMenu a){OwnerMenu=a;}

	public override string ToString(){return Display.Label!=null ? Display.Label:"--null--";}
	/// <summary>
	/// Builds the suffix for parse warnings from the static state, so it also works inside static
	/// helpers. The item number is ItemCount+1, a one-based position: 3 while two items are
	/// counted. It shows -1 outside a menu.
	/// </summary>
	public static string DescribeLocation()	// Source position of the parse error
	{
		return string.Format(" in Item '{0}/{1:D}/{2} ({3})'",CurrentMenu!=null ? CurrentMenu.ArrayFactory:"[Not In Menu]",
		(CurrentMenu!=null ? CurrentMenu.ItemCount+1:-1),
		CurrentItem!=null ? CurrentItem.Display.Label:"[Not In Item]",
		n.CMenu.CurrentFilePath);
	}

	/// <summary>
	/// Runtime counterpart used by Activate's missing-submenu warning; it prints the two
	/// MenuManager menus, the current item's index (or -1 without one) and CurrentAction.
	/// </summary>
	public static string DescribeState()
	{
		return
				string.Format(" TopMenu = {0} ; CurrentMenu = {1} ; CurrentItem = {2}-{3} ; CurrentAction = {4}",
					MenuManager.CurrentMenu, MenuManager.DisplayedMenu, CurrentItem != null ? CurrentItem.ItemIndex : -1, CurrentItem, CurrentAction)
				;
	}

	/// <summary>
	/// Per-instance suffix for runtime warnings: it names the displayed menu, its focused item as a
	/// one-based number, and this item's label.
	/// </summary>
	public string DescribeItem()	// Source position of the parse error
	{
		return string.Format(" in Item '{0}/{1:D}/{2}'",MenuManager.DisplayedMenu.ArrayFactory,(MenuManager.DisplayedMenu.FocusedItemIndex+1),Display.Label);
	}

	/// <summary>
	/// Makes a detached list registered with the shared ActionContext. The list is grown through
	/// EnsureNodes(NodeCount-1) and pointed at EmptyIniEntry, so it reads no cfg until
	/// ParseCfgTarget or a caller sets a target. EnsureNodes(k) reaches index k: ParseSubMenu
	/// asserts a NodeCount of 4 after EnsureNodes(3), so CreateActionList(3) yields nodes 0 to 2.
	/// </summary>
	public static ConfigAccessor CreateActionList(int NodeCount=0)
	{
		ConfigAccessor list=new ConfigAccessor();
		new ActionContext(ref ActionContext,list);
		list.EnsureNodes(NodeCount-1);
		list.CurrentEntry=EmptyIniEntry;
		return list;
	}

	/// <summary>
	/// Creates a list and links it into this item's chain. The first one becomes ActionList and
	/// later ones go after it, so list 0 stays the item's value list and the condition lists from
	/// ParseShowIf and ParseSelectableIf take indexes 1 and up.
	/// </summary>
	public ConfigAccessor AddActionList(int NodeCount=0)
	{
		ConfigAccessor list;
		list=CreateActionList(NodeCount);
		if(ActionList==null)	// Is it the first one added?
		{
			ActionList=list;
		}
		else
		{
			// Later lists are linked into the chain headed by ActionList, where GetActionList
			// reaches them through Next.
			list.AppendTo(ActionList);
		}
		ListCount++;
		return list;
	}

	/// <summary>
	/// Walks Next links from ActionList ListIdx times. The unsigned cast makes a negative index
	/// fail the same range test as a too-large one, which asserts and returns list 0. A chain
	/// shorter than ListCount yields its last list.
	/// </summary>
	public ConfigAccessor GetActionList(int ListIdx)
	{
		if((uint)ListIdx>=ListCount)
		{
			DebugAssert.Assert(false,string.Empty);

			return ActionList;
		}

		ConfigAccessor list=ActionList;
		for(;ListIdx!=0;ListIdx--)
		{
			if(list.Next==null)return list;
			list=list.Next as ConfigAccessor;
			DebugAssert.Assert(list!=null,string.Empty);
		}
		
		return list;
	}

	/// <summary>
	/// Reads a graph item name, then one or two padding values; a single value pads both axes, so
	/// 'Frame 4' gives (4, 4). When the name matches nothing, null is returned and the padding
	/// tokens are left unread.
	/// </summary>
	public MenuElement.ChildLink ParseBackground(string text, ref int SourcePos, n.CMenu Menu)
	{
		string s;
		s=GameUtils.ReadToken(text, ref SourcePos, true, false);
		
		MenuElement ref1;
		ref1=n.CMenu.FindGraphItem(s, Menu, this);
		
		if(ref1!=null)
		{
			MenuElement.ChildLink b=new MenuElement.ChildLink();
			b.Element=ref1;
			s=GameUtils.ReadToken(text, ref SourcePos, true, false);
			b.Padding.x=Menu.ParseFloat(s);
			s=GameUtils.ReadToken(text, ref SourcePos, true, false);
			b.Padding.y=s.Length>0 ? Menu.ParseFloat(s):b.Padding.x;
			
			return b;
		}
		else return null;
	}

	/// <summary>
	/// Reads x and y, then an optional horizontal word (Center, Left or Right) and an optional
	/// vertical word (Center, Up/Top or Down/Bottom) into Display. It returns true once any
	/// horizontal word is given; otherwise it passes AlignCenter through. ParseItem keeps the
	/// result as AlignSet, so a later 'font' line keeps this alignment.
	/// </summary>
	public bool ParsePosition(string text, ref int SourcePos, n.CMenu Menu, bool AlignCenter, string s7="Pos")
	{
		string param;
		string param2=string.Empty;
		param=GameUtils.ReadToken(text, ref SourcePos, true, false);
		if(param.Length==0)
		{
			Debug.LogWarningFormat("Warning: no Variable/Value specified after 'Pos' {0}\n",DescribeLocation());
		}
		else
		{
			// ToBracedPathLoose normalizes the token before ParseFloat. The normalized text is
			// also what the IsPathStart test near the end sees.
			param=GameUtils.ToBracedPathLoose(param);
			Display.Origin.x=Menu.ParseFloat(param);

			param2=GameUtils.ReadToken(text, ref SourcePos, true, false);
			if(param2.Length==0)
			{
				Debug.LogWarningFormat("Warning: no Variable/Value specified after 'Pos x' {0}\n",DescribeLocation());
			}
			else
			{
				param2=GameUtils.ToBracedPathLoose(param2);
				Display.Origin.y=Menu.ParseFloat(param2);

				string param3;
				param3=GameUtils.ReadToken(text, ref SourcePos, true, false);
				if(param3.Length>0)
				{
					if(param3.Equals("Center", StringComparison.OrdinalIgnoreCase))
					{
						Display.BaseStyle.HorizontalAlign=GuiHelper.Alignment.Center;
					}
					else
					if(param3.Equals("Left", StringComparison.OrdinalIgnoreCase))
					{
						Display.BaseStyle.HorizontalAlign=GuiHelper.Alignment.Near;
					}
					else
					if(param3.Equals("Right", StringComparison.OrdinalIgnoreCase))
					{
						Display.BaseStyle.HorizontalAlign=GuiHelper.Alignment.Far;
					}
					else
					{
						Debug.LogWarningFormat("Warning: '{0}' is not a keyword for Pos in Item {1}\n",param3, DescribeLocation());
					}

					param3=GameUtils.ReadToken(text, ref SourcePos, true, false);
					if(param3.Length>0)
					{
						if(param3.Equals("Center", StringComparison.OrdinalIgnoreCase))
						{
							Display.BaseStyle.VerticalAlign=GuiHelper.Alignment.Center;
						}
						else
						if(param3.Equals("Up", StringComparison.OrdinalIgnoreCase) || param3.Equals("Top", StringComparison.OrdinalIgnoreCase))
						{
							Display.BaseStyle.VerticalAlign=GuiHelper.Alignment.Near;
						}
						else
						if(param3.Equals("Down", StringComparison.OrdinalIgnoreCase) || param3.Equals("Bottom", StringComparison.OrdinalIgnoreCase))
						{
							Display.BaseStyle.VerticalAlign=GuiHelper.Alignment.Far;
						}
						else
						{
							Debug.LogWarningFormat("Warning: '{0}' is not a keyword for Pos in Item {1}\n",param3, DescribeLocation());
						}
					}
					else
					if(!AlignCenter && MenuManager.OptionFlagD)
					{
						TextLabel DefaultFont = Menu.FindFont("Default");
						if(DefaultFont!=null)
						{
							Display.BaseStyle.VerticalAlign=DefaultFont.VerticalAlign;
						}
					}
					// Any horizontal word counts as explicit alignment, so ParseItem's
					// default-font step and ParseImage's top-left reset are both skipped for this
					// item.
					AlignCenter=true;
				}
			}
		}
		
		// A coordinate whose first character passes IsPathStart is compiled into OffsetSources so
		// it can be evaluated again later. Origin and PreviousAnchor take its current value now.
		// Both slots are built even when only one axis is a path, and an empty y text is evaluated
		// as well.
		if(param.Length>0 && GameUtils.IsPathStart(param[0]) || param2.Length>0 && GameUtils.IsPathStart(param2[0]))
		{
			Display.OffsetSources=new ConfigNode[2]{ConfigNode.Create(null),ConfigNode.Create(null)};
			Display.OffsetSources[0].Evaluate(param,this,Menu);	// To compute later
			Display.OffsetSources[1].Evaluate(param2,this,Menu);

			Display.Origin.x=(float)Display.OffsetSources[0].AsDouble();
			Display.Origin.y=(float)Display.OffsetSources[1].AsDouble();
			Display.PreviousAnchor=Display.Origin;
		}
		return AlignCenter;
	}

	/// <summary>
	/// Parses one action command and its arguments into a new MenuAction and returns the position
	/// after them. control is read from the text when null; ParseOnAction passes the line's command
	/// instead. MenuManager's HandleItemValue hook sees the command first. Most branches only set
	/// Kind and, through NbActionFrames and NbOptionalFrames, how many trailing values the shared
	/// loop at the end reads and how many of them may be missing.
	/// </summary>
	public int ParseAction(string text, int SourcePos, n.CMenu Menu, string control=null)
	{
		// The action joins the chain before the command is matched, so an unrecognized command
		// still leaves an action with Kind None.
		MenuItem.MenuAction action=AddAction();
		int NbActionFrames=0;
		int NbOptionalFrames=0;
		bool ParseColor=false;
		action.Flags=0;
		action.Parameters=null;
		if(control==null)
		{
			control=GameUtils.ReadTokenLower(text, ref SourcePos, true, false);
		}
		// A true return means the hook consumed the arguments itself; the empty block then skips
		// every built-in command.
		if(MenuManager.Instance.HandleItemValue(this, action, control, text, ref SourcePos, Menu))
		{
		}
		else
		if(control=="menu")
		{
			// 'menu' parses the menu name as the first parameter, then reads values for as long as
			// ParseValueText reports success, so any number of extra arguments may follow the
			// name.
			control=GameUtils.ReadToken(text, ref SourcePos, true, false);
			action.Parameters=CreateActionList(0);
			if(control.Length>0)
			{
				action.Kind=ActionKind.Menu;
				action.Parameters.ParseText(control, this, Menu, -2);
				while(ConfigAccessor.ParseSucceeded)
				{
					SourcePos=action.Parameters.ParseValueText(text, SourcePos, this, Menu, -2, false);
				}
			}
			else
			{
				Debug.LogWarningFormat("Warning: no menu name specified after Action command 'menu' {0}\n",DescribeLocation());
			}
		}
		else
		if(control=="confirmbox")
		{
			// ConfirmBox stores its text code, then parses the next command on the same line by
			// recursion as a separate action. That action is added after this one, and the
			// position after it is returned.
			action.Parameters=CreateActionList(0);
			action.Kind=ActionKind.ConfirmBox;
			control=GameUtils.ReadToken(text, ref SourcePos, true, false);
			if(control.Length>0)
			{
				action.Parameters.ParseText(control, this, Menu, -2);
				SourcePos=ParseAction(text, SourcePos, Menu, null);
			}
			else
			{
				Debug.LogWarningFormat("Warning: no TextCode specified for 'ConfirmBox' command {0}\n",DescribeLocation());
			}
		}
		else
		if(control=="exit")
		{
			action.Kind=ActionKind.Exit;
			// With NbActionFrames equal to NbOptionalFrames, every value is optional, so a bare
			// 'exit' gives no warning.
			NbActionFrames=NbOptionalFrames=1;
		}
		else
		if(control=="startgame")
		{
			action.Kind=ActionKind.StartGame;
			// Two values, one of them optional: the closing check warns only when the first value
			// is missing.
			NbActionFrames=2;
			NbOptionalFrames=1;
		}
		else
		if(control=="stopgame")
		{
			action.Kind=ActionKind.StopGame;
			// StopGame reads a single value and gives no warning when it is absent.
			action.Parameters=CreateActionList(0);
			SourcePos=action.Parameters.ParseValueText(text, SourcePos, this, Menu, -2, false);
		}
		else
		if(control=="restartgame")
		{
			action.Kind=ActionKind.RestartGame;
		}
		else
		if(control=="menuback")
		{
			action.Kind=ActionKind.MenuBack;
			// The first MenuBack item that is neither hidden nor unselectable becomes the menu's
			// slot 3, the slot 'defaultback' also sets. Only flags from keywords earlier in the
			// block are seen at this point.
			if(Menu.ItemSlots[3]==null && (Flags&ItemFlag.Hidden)==0 && (Flags&ItemFlag.Unselectable)==0)
			{
				Menu.ItemSlots[3]=this;
			}
		}
		else
		if(control=="menuexit")
		{
			action.Kind=ActionKind.MenuExit;
		}
		else
		if(control=="setcfg" ||
				control=="togglecfg" ||
				control=="slidecfg" ||
				control=="listcfg" ||
				control=="numbercfg" ||
				control=="stringcfg" ||
				control=="boundcfg" ||
				control=="keycfg" ||
				control=="setkeycfg" ||
				control=="joycfg" ||
				control=="setjoycfg" ||
				control=="textcfg" ||
				control=="filenamecfg" ||
				control=="editcfg" ||
				control=="cycleprofile" ||
				control=="cycledemo" ||
				control=="catcfg" ||
				control=="muladdmulcfg" ||
				control=="divcfg" ||
				control=="getnbnetworkprovider" ||
				control=="hostsession" ||
				control=="getsessionstatus" ||
				control=="getnbhostedgame" ||
				control=="getpings" ||
				control=="checknewbuild" ||
				control=="getserverlist" ||
				control=="pingserverlist" ||
				control=="connectiontest" ||
				control=="getstringlang" ||
				control=="setstringformat" ||
				control=="print" ||
				control=="setlangcfg" ||
				control=="namedusedcfg" ||
				control=="givereputation" ||
				control=="setcdkey" ||
				control=="register" ||
				control=="checktrial" ||
				control=="encrypt" ||
				control=="decrypt" ||
				control=="getshortcutinfo" ||
				control=="setlangcfgrt" ||
				control=="anykeycfg" ||
				control=="joinsession" ||
				control=="getlistsize" ||
				control=="getlistentry")
		{
			// Every command in this group goes through ParseActionParams, which reads a cfg target
			// first, then the values and options for the kind. The chain below only maps the name
			// to a kind; 'setcfg' falls to the final else. str5 keeps the original command for
			// warnings.
			string str5=control;

			if(control=="setjoycfg")
			{
				action.Kind=ActionKind.SetJoyCfg;
			}
			else
			if(control=="joycfg")
			{
				action.Kind=ActionKind.JoyCfg;
			}
			else
			if(control=="setkeycfg")
			{
				action.Kind=ActionKind.SetKeyCfg;
			}
			else
			if(control=="keycfg")
			{
				action.Kind=ActionKind.KeyCfg;
			}
			else
			if(control=="anykeycfg")
			{
				action.Kind=ActionKind.AnyKeyCfg;
			}
			else
			if(control=="stringcfg")
			{
				action.Kind=ActionKind.StringCfg;
			}
			else
			if(control=="textcfg")
			{
				action.Kind=ActionKind.TextCfg;
			}
			else
			if(control=="filenamecfg")
			{
				action.Kind=ActionKind.FileNameCfg;
			}
			else
			if(control=="editcfg")
			{
				action.Kind=ActionKind.EditCfg;
			}
			else
			if(control=="numbercfg")
			{
				action.Kind=ActionKind.NumberCfg;
			}
			else
			if(control=="slidecfg")
			{
				action.Kind=ActionKind.SlideCfg;
			}
			else
			if(control=="listcfg")
			{
				action.Kind=ActionKind.ListCfg;
			}
			else
			if(control=="getlistsize")
			{
				action.Kind=ActionKind.GetListSize;
			}
			else
			if(control=="getlistentry")
			{
				action.Kind=ActionKind.GetListEntry;
			}
			else
			if(control=="boundcfg")
			{
				action.Kind=ActionKind.BoundCfg;
			}
			else
			if(control=="togglecfg")
			{
				action.Kind=ActionKind.ToggleCfg;
			}
			else
			if(control=="cycleprofile")
			{
				action.Kind=ActionKind.CycleProfile;
			}
			else
			if(control=="cycledemo")
			{
				action.Kind=ActionKind.CycleDemo;
			}
			else
			if(control=="catcfg")
			{
				action.Kind=ActionKind.CatCfg;
			}
			else
			if(control=="muladdmulcfg")
			{
				action.Kind=ActionKind.MulAddMulCfg;
			}
			else
			if(control=="divcfg")
			{
				action.Kind=ActionKind.DivCfg;
			}
			else
			if(control=="getnbnetworkprovider")
			{
				action.Kind=ActionKind.GetNbNetworkProvider;
			}
			else
			if(control=="hostsession")
			{
				action.Kind=ActionKind.HostSession;
			}
			else
			if(control=="getsessionstatus")
			{
				action.Kind=ActionKind.GetSessionStatus;
			}
			else
			if(control=="getnbhostedgame")
			{
				action.Kind=ActionKind.GetNbHostedGame;
			}
			else
			if(control=="getserverlist")
			{
				action.Kind=ActionKind.GetServerList;
			}
			else
			if(control=="getpings")
			{
				action.Kind=ActionKind.GetPings;
			}
			else
			if(control=="checknewbuild")
			{
				action.Kind=ActionKind.CheckNewBuild;
			}
			else
			if(control=="register")
			{
				action.Kind=ActionKind.Register;
			}
			else
			if(control=="checktrial")
			{
				action.Kind=ActionKind.CheckTrial;
			}
			else
			if(control=="pingserverlist")
			{
				action.Kind=ActionKind.PingServerList;
			}
			else
			if(control=="connectiontest")
			{
				action.Kind=ActionKind.ConnectionTest;
			}
			else
			if(control=="getstringlang")
			{
				action.Kind=ActionKind.GetStringLang;
			}
			else
			if(control=="setstringformat")
			{
				action.Kind=ActionKind.SetStringFormat;
			}
			else
			if(control=="print")
			{
				action.Kind=ActionKind.Print;
			}
			else
			if(control=="setlangcfg")
			{
				action.Kind=ActionKind.SetLangCfg;
			}
			else
			if(control=="namedusedcfg")
			{
				action.Kind=ActionKind.NamedUsedCfg;
			}
			else
			if(control=="givereputation")
			{
				action.Kind=ActionKind.GiveReputation;
			}
			else
			if(control=="setcdkey")
			{
				action.Kind=ActionKind.SetCdKey;
			}
			else
			if(control=="encrypt")
			{
				action.Kind=ActionKind.Encrypt;
			}
			else
			if(control=="decrypt")
			{
				action.Kind=ActionKind.Decrypt;
			}
			else
			if(control=="getshortcutinfo")
			{
				action.Kind=ActionKind.GetShortcutInfo;
			}
			else
			if(control=="setlangcfgrt")
			{
				action.Kind=ActionKind.SetLangCfgRt;
			}
			else
			if(control=="joinsession")
			{
				action.Kind=ActionKind.JoinSession;
			}
			else
			{
				action.Kind=ActionKind.SetCfg;
			}
			// Passing ActionKind.None makes ParseActionParams use the kind just stored on the
			// action.
			SourcePos=ParseActionParams(action, str5, text, SourcePos, Menu, ActionKind.None, 0, 0);
		}
		else
		if(control=="slidevideohertz")
		{
			action.Kind=ActionKind.SlideVideoHertz;
			// HasCfgTarget makes the action a candidate for the CopyAction step at the end of
			// ParseItem, which copies its cfg reference into the item's value list.
			action.Flags|=ItemFlag.HasCfgTarget;
			action.Parameters=CreateActionList(0);
			SourcePos=ParseCfgTarget(action.Parameters, text, SourcePos, Menu);
		}
		else
		if(control=="slidevideosize")
		{
			action.Kind=ActionKind.SlideVideoSize;
			action.Flags|=ItemFlag.HasCfgTarget;
			action.Parameters=CreateActionList(0);
			SourcePos=ParseCfgTarget(action.Parameters, text, SourcePos, Menu);
		}
		else
		if(control=="restorecfg")
		{
			action.Kind=ActionKind.RestoreCfg;
		}
		else
		if(control=="savecfg")
		{
			action.Kind=ActionKind.SaveCfg;
		}
		else
		if(control=="apply")
		{
			action.Kind=ActionKind.Apply;
			// The item is marked as well; UpdateVisibility then hides it while the root item lacks
			// RequiresApply.
			Flags|=ItemFlag.RequiresApply;
		}
		else
		if(control=="restartsound")
		{
			action.Kind=ActionKind.RestartSound;
		}
		else
		if(control=="updatefxvolume")
		{
			action.Kind=ActionKind.UpdateFxVolume;
		}
		else
		if(control=="updatemusicvolume")
		{
			action.Kind=ActionKind.UpdateMusicVolume;
		}
		else
		if(control=="updatevideo")
		{
			action.Kind=ActionKind.UpdateVideo;
		}
		else
		if(control=="updatedisplay")
		{
			action.Kind=ActionKind.UpdateDisplay;
		}
		else
		if(control=="updaterenderstate")
		{
			action.Kind=ActionKind.UpdateRenderState;
		}
		else
		if(control=="updatecontrollers")
		{
			action.Kind=ActionKind.UpdateControllers;
		}
		else
		if(control=="updatemouse")
		{
			action.Kind=ActionKind.UpdateMouse;
			NbActionFrames=2;
		}
		else
		if(control=="updatecursor")
		{
			action.Kind=ActionKind.UpdateCursor;
			NbActionFrames=1;
		}
		else
		if(control=="updateprofile")
		{
			action.Kind=ActionKind.UpdateProfile;
		}
		else
		if(control=="updatelasthiscore")
		{
			action.Kind=ActionKind.UpdateLastHiscore;
			action.Parameters=CreateActionList(0);
			SourcePos=action.Parameters.ParseValueText(text, SourcePos, this, Menu, -2, false);
			// A failed read of the single value only warns; the action is kept with an empty
			// parameter list.
			if(!ConfigAccessor.ParseSucceeded)
			{
				Debug.LogWarningFormat("Warning: no menu specified after 'UpdateLastHiscore' {0}\n",DescribeLocation());
			}
		}
		else
		if(control=="restart")
		{
			action.Kind=ActionKind.Restart;
		}
		else
		if(control=="findbestmode")
		{
			action.Kind=ActionKind.FindBestMode;
			NbActionFrames=1;
			NbOptionalFrames=1;
		}
		else
		if(control=="selectnext")
		{
			action.Kind=ActionKind.SelectNext;
		}
		else
		if(control=="giveup")
		{
			action.Kind=ActionKind.GiveUp;
		}
		else
		if(control=="select" || control=="selectnextvisible")
		{
			// SelectNextVisible may omit its item, so only plain Select warns when the value is
			// missing.
			action.Kind=control=="selectnextvisible" ? ActionKind.SelectNextVisible:ActionKind.Select;
			action.Parameters=CreateActionList(0);
			SourcePos=action.Parameters.ParseValueText(text, SourcePos, this, Menu, -2, false);

			if(!ConfigAccessor.ParseSucceeded && action.Kind!=ActionKind.SelectNextVisible)
			{
				Debug.LogWarningFormat("Warning: no Item specified after '{0}' {1}\n",control,DescribeLocation());
			}
		}
		else
		if(control=="saveini")
		{
			action.Kind=ActionKind.SaveIni;
		}
		else
		if(control=="restoreini")
		{
			action.Kind=ActionKind.RestoreIni;
		}
		else
		if(control=="menusave")
		{
			action.Kind=ActionKind.MenuSave;
		}
		else
		if(control=="menurestore")
		{
			action.Kind=ActionKind.MenuRestore;
		}
		else
		if(control=="saveinisection")
		{
			action.Kind=ActionKind.SaveIniSection;
			NbActionFrames=3;
			NbOptionalFrames=2;
		}
		else
		if(control=="loadinisection")
		{
			action.Kind=ActionKind.LoadIniSection;
			NbActionFrames=3;
			NbOptionalFrames=2;
		}
		else
		if(control=="saveallinisectionfromroot")
		{
			action.Kind=ActionKind.SaveAllIniSectionFromRoot;
			NbActionFrames=3;
			NbOptionalFrames=2;
		}
		else
		if(control=="loadallinisectionfromroot")
		{
			action.Kind=ActionKind.LoadAllIniSectionFromRoot;
			NbActionFrames=3;
			NbOptionalFrames=2;
		}
		else
		if(control=="getiniinfo")
		{
			action.Kind=ActionKind.GetIniInfo;
			action.Parameters=CreateActionList(0);
			// Reads up to four values and stops at the first one that fails, naming it in the
			// warning: with two values given, the third name, DstSection, is reported.
			string[] sName4 = new string[4]{"IniFileMask","Ini","DstSection","NbSlot"};
			for(int i=0; i<4; i++)
			{
				SourcePos=action.Parameters.ParseValueText(text, SourcePos, this, Menu, -2, false);
				if(!ConfigAccessor.ParseSucceeded)
				{
					Debug.LogWarningFormat("Warning: no '{0}' specified after 'GetIniInfo' {1}\n",sName4[i],DescribeLocation());
					break;
				}
			}
		}
		else
		if(control=="emitvideomode")
		{
			action.Kind=ActionKind.EmitVideoMode;
			action.Parameters=CreateActionList(0);
			SourcePos=action.Parameters.ParseValueText(text, SourcePos, this, Menu, -2, false);
		}
		else
		if(control=="emitvideodevice")
		{
			action.Kind=ActionKind.EmitVideoDevice;
			action.Parameters=CreateActionList(0);
			SourcePos=ParseCfgTarget(action.Parameters, text, SourcePos, Menu);
			SourcePos=action.Parameters.ParseValueText(text, SourcePos, this, Menu, -2, false);
		}
		else
		if(control=="resethelptext")
		{
			action.Kind=ActionKind.ResetHelpText;
		}
		else
		if(control=="resetsubmenus")
		{
			action.Kind=ActionKind.ResetSubMenus;
		}
		else
		if(control=="function")
		{
			action.Kind=ActionKind.Function;
			action.Parameters=CreateActionList(0);
			// Node 0 is an empty object slot created before any argument; six more values are then
			// read after it.
			ConfigNode node=action.Parameters.AddNode();	// To store the Item/Method/Object
			node.Payload=new Evaluator.ObjectNode(null);
			for(int i=0; i<=5; i++)
			{
				SourcePos=action.Parameters.ParseValueText(text, SourcePos, this, Menu, -2, false);
			}
		}
		else
		if(control=="donotsavesection")
		{
			action.Kind=ActionKind.DoNotSaveSection;
			NbActionFrames=2;
			NbOptionalFrames=1;
		}
		else
		if(control=="resettime")
		{
			action.Kind=ActionKind.ResetTime;
		}
		else
		if(control=="sysopen" || control=="sysopenlang")
		{
			action.Kind=ActionKind.SysOpen;
			action.Parameters=CreateActionList(0);
			// The language variant is recorded with the AbsDelta bit. Values are then read until
			// one fails, so at least one read is tried, and an empty list warns.
			if(control=="sysopenlang")
			{
				action.Flags|=ItemFlag.AbsDelta;
			}
			do
			{
				SourcePos=action.Parameters.ParseValueText(text, SourcePos, this, Menu, -2, false);
			}while(ConfigAccessor.ParseSucceeded);
			if(action.Parameters.NodeCount==0)
			{
				Debug.LogWarningFormat("Warning: no parameter specified after 'SysOpen' {0}\n",DescribeLocation());
			}
		}
		else
		if(control=="deleteprofile")
		{
			action.Kind=ActionKind.DeleteProfile;
			NbActionFrames=1;
		}
		else
		if(control=="render")
		{
			action.Kind=ActionKind.Render;
		}
		else
		if(control=="closesession")
		{
			action.Kind=ActionKind.CloseSession;
		}
		else
		if(control=="setnetworkport")
		{
			action.Kind=ActionKind.SetNetworkPort;
			NbActionFrames=1;
		}
		else
		if(control=="setnetworklag")
		{
			action.Kind=ActionKind.SetNetworkLag;
			NbActionFrames=1;
		}
		else
		if(control=="gethostinfo")
		{
			action.Kind=ActionKind.GetHostInfo;
			NbActionFrames=2;
		}
		else
		if(control=="getserverinfo")
		{
			action.Kind=ActionKind.GetServerInfo;
			NbActionFrames=3;
		}
		else
		if(control=="banclient")
		{
			action.Kind=ActionKind.BanClient;
		}
		else
		if(control=="stopaction" || control=="breakaction")
		{
			action.Kind=ActionKind.StopAction;
		}
		else
		if(control=="clearcfg")
		{
			action.Kind=ActionKind.ClearCfg;
			NbActionFrames=5;
		}
		else
		if(control=="setmaxchatline")
		{
			action.Kind=ActionKind.SetMaxChatLine;
			NbActionFrames=1;
		}
		else
		if(control=="addchatmessage")
		{
			action.Kind=ActionKind.AddChatMessage;
		}
		else
		if(control=="pause")
		{
			action.Kind=ActionKind.Pause;
		}
		else
		if(control=="setcolor")
		{
			// ParseColor lets each of the three value slots take a colour literal instead of a
			// value; two of the three are optional.
			action.Kind=ActionKind.SetColor;
			NbActionFrames=3;
			NbOptionalFrames=2;
			ParseColor=true;
		}
		else
		if(control=="setcolorbg")
		{
			action.Kind=ActionKind.SetColorBg;
			NbActionFrames=1;
			ParseColor=true;
		}
		else
		if(control=="setcolorimg")
		{
			action.Kind=ActionKind.SetColorImg;
			NbActionFrames=1;
			ParseColor=true;
		}
		else
		if(control=="setimage")
		{
			// The image is resolved at parse time and kept in node 0 as an object payload; Clear
			// releases it through that node.
			action.Kind=ActionKind.SetImage;
			
			// Get full name
			control=GameUtils.ReadToken(text, ref SourcePos, true, false);
			
			action.Parameters=CreateActionList(0);
			ConfigNode node=action.Parameters.AddNode();	// To store the image
			node.Payload=new Evaluator.ObjectNode(MenuImage.GetImage(control, true, false));
		}
		else
		if(control=="buzzsound")
		{
			action.Kind=ActionKind.BuzzSound;
		}
		else
		if(control=="playsound")
		{
			action.Kind=ActionKind.PlaySound;
			NbActionFrames=3;
			NbOptionalFrames=2;
		}
		else
		if(control=="instantrepeat")
		{
			action.Kind=ActionKind.InstantRepeat;
			NbActionFrames=NbOptionalFrames=1;
		}
		else
		if(control=="setaltlanguage")
		{
			action.Kind=ActionKind.SetAltLanguage;
			NbActionFrames=2;
		}
		else
		if(control=="break")
		{
			action.Kind=ActionKind.Break;
			Debug.LogWarningFormat("Break in Action from '{0}' {1} [For Debugging]\n",control,DescribeLocation());
		}
		else
		if(control=="crash")
		{
			action.Kind=ActionKind.Crash;
		}
		else
		if(control=="log")
		{
			action.Kind=ActionKind.Log;
			NbActionFrames=1;
		}
		else
		if(control=="copytoclipboard")
		{
			action.Kind=ActionKind.CopyToClipboard;
			NbActionFrames=1;
		}
		else
		if(control=="setdefaultshortcuts")
		{
			action.Kind=ActionKind.SetDefaultShortcuts;
		}
		else
		if(control=="opendataprivacyurl")
		{
			action.Kind=ActionKind.OpenDataPrivacyUrl;
		}
		else
		if(control=="updateanalytics")
		{
			action.Kind=ActionKind.UpdateAnalytics;
			NbActionFrames=1;
		}
		else
		if(control=="hidemousethisframe")
		{
			action.Kind=ActionKind.HideMouseThisFrame;
		}
		else
		{
			Debug.LogWarningFormat("Warning: '{0}' is not a recognized Action command {1}\n",control,DescribeLocation());
			// An unknown command leaves the already-added action with Kind None after the warning.
			action.Kind=ActionKind.None;
		}

		// Shared reader for fixed counts. Each slot reads one value, the last with the final flag
		// true, and the loop stops at the first failure. Only a failure before the optional part
		// warns: with 3 slots and 2 optional, failing at slot 0 warns, while failing at slot 1 or
		// 2 does not.
		if(NbActionFrames!=0)
		{
			if(action.Parameters==null)
			{
				// Kinds that made no list earlier get an empty one here before values are read.
				action.Parameters=CreateActionList(0);
			}
			int i=0;
			for(; i<NbActionFrames; i++)
			{
				bool ColorRead=false;
				if(ParseColor)	// A color may be given instead of a value
				{
					// The token is peeked through a copy of the position, so a token that is not a
					// colour stays for ParseValueText. Tokens starting with '!' or a path start
					// are not colours. After a colour, the success flag is forced to true so the
					// loop goes on.
					int bp=SourcePos;
					string t=GameUtils.ReadToken(text, ref bp, true, false);
					if(t.Length>0 && t[0]!='!' && !GameUtils.IsPathStart(t[0]))
					{
						ConfigNode l=action.Parameters.AddNode();
						l.Payload=new Evaluator.ColorNode(n.CMenu.ParseColorValue(t));
						SourcePos=bp;
						ColorRead=ConfigAccessor.ParseSucceeded=true;
					}
				}
				if(!ColorRead)
				{
					SourcePos=action.Parameters.ParseValueText(text, SourcePos, this, Menu, -2, i==NbActionFrames-1);
				}
				if(!ConfigAccessor.ParseSucceeded)break;
			}

			if(!ConfigAccessor.ParseSucceeded && i<NbActionFrames-NbOptionalFrames)
			{
				Debug.LogWarningFormat("Warning: not enough Param specified after '{0}' {1} (needs {2:D})\n",control,DescribeLocation(),NbActionFrames);
			}
		}

		// Parameter 0 names a section. When only the name was given, or the section already exists
		// in the config, the section is fetched or added under its PassThrough form.
		if(action.Kind==ActionKind.DoNotSaveSection)
		{
			string section=action.Parameters.GetString(0);
			if(action.Parameters.NodeCount<=1 || GameUtils.Config.GetSection(section,false,false)!=null)
			{
				GameUtils.Config.GetOrAddSection(MenuManager.PassThrough(section), true, true);
			}
		}

		// One more token is read after every action; only '!OnEnter' has an effect, marking both
		// the action and the item.
		control=GameUtils.ReadToken(text, ref SourcePos, true, false);

		if(control.Equals("!OnEnter", StringComparison.OrdinalIgnoreCase))
		{
			action.Flags|=ItemFlag.OnEnter;
			Flags|=ItemFlag.OnEnter;
		}

		return SourcePos;
	}

	/// <summary>
	/// Parses a braced block of action lines starting from the line after SourcePos. Each line goes
	/// through ReadPreprocessorLine, which yields a command or null, and a command is handed to
	/// ParseAction. A line whose first character is '}' ends the block and the start of the next
	/// line is returned; a missing '{' returns SourcePos unchanged.
	/// </summary>
	public int ParseOnAction(string text, int SourcePos, n.CMenu Menu)
	{
		int pos;
		
		pos=GameUtils.FindOpenBrace(text, GameUtils.NextLineStart(text, SourcePos));
		if(pos<0)
		{
			Debug.LogWarningFormat("Warning: no opening bracket for OnAction {0}\n",DescribeLocation());
			return SourcePos;
		}
		pos=GameUtils.NextLineStart(text, pos);	// Skip '{'
		while(true)
		{
			SourcePos=pos;
			pos=GameUtils.NextLineStart(text, SourcePos);
			// A negative position from NextLineStart is taken as end of text and checked before
			// text is indexed.
			if(SourcePos<0)
			{
				Debug.LogWarningFormat("Warning: End of file before end of OnAction in Item {0}\n",DescribeLocation());
				break;
			}
			
			char ch;
			ch=text[SourcePos];
			// Only a '}' in the first column of a line closes the block.
			if(ch=='}')
			{
				SourcePos=pos;
				break;
			}
			string cmd;
			cmd=Menu.ReadPreprocessorLine(text, ref SourcePos, ref pos);
			if(cmd!=null)
			{
				SourcePos=ParseAction(text, SourcePos, Menu, cmd);
			}
		}
		return SourcePos;
	}

	public int ParseCheckButtonImages(string text, int SourcePos, string cmd, string OptionalParam, n.CMenu Menu, bool IsOptional=false)
	{
		// Before any token is read, the second state is looked up from OptionalParam, so it is
		// already set when the first token turns out to be an option.
		CheckStates[1]=OptionalParam!=null ? n.CMenu.FindGraphItem(OptionalParam, Menu, this):null;	// Next text
		
		string id;
		// An option token ('!…') is left for the caller.
		int OptionPos=SourcePos;
		// Reads up to two graph item names for the states. An unmatched name falls back to an
		// item-scoped lookup of cmd or OptionalParam, which are 'On'/'Off' for check buttons and
		// 'SlideBar'/'SlideButton' for sliders.
		id=GameUtils.ReadToken(text, ref SourcePos, true, false);
		if(GameUtils.CharAtOrZero(id, 0)!='!')
		{
			// ItemCount is one higher only while these names are looked up; the increment and the
			// decrement below must stay paired.
			Menu.ItemCount++;
			
			CheckStates[0]=n.CMenu.FindGraphItem(id, Menu, null);
			if(CheckStates[0]==null)
			{
				CheckStates[0]=n.CMenu.FindGraphItem(cmd, Menu, this);	// Current
			}

			OptionPos=SourcePos;
			id=GameUtils.ReadToken(text, ref SourcePos, true, false);
			if(GameUtils.CharAtOrZero(id, 0)!='!')
			{
				CheckStates[1]=n.CMenu.FindGraphItem(id, Menu, null);	// Next
				if(CheckStates[1]==null)
				{
					CheckStates[1]=n.CMenu.FindGraphItem(OptionalParam, Menu, this);
				}
			}
			else
			{
				// The '!' option is put back for the caller, and the warning names the missing
				// second state.
				SourcePos=OptionPos;
				Debug.LogWarningFormat("Warning: no '{0}' specified after 'CheckButton' {1}\n",OptionalParam,DescribeLocation());
			}
			Menu.ItemCount--;
		}
		else
		{
			// A leading option means no names were given: the position is restored and the first
			// state comes from a lookup of cmd with no menu or item.
			SourcePos=OptionPos;
			CheckStates[0]=n.CMenu.FindGraphItem(cmd, null, null);
		}
		
		// Validate On/Off
		if(CheckStates[0]==null)
		{
			// A missing state falls back to Display, so a check button with no images draws the
			// item itself in both states.
			CheckStates[0]=Display;
		}
		if(CheckStates[1]==null)
		{
			CheckStates[1]=Display;
		}
		
		if(!IsOptional)
		{
			// When IsOptional is false, one fallback clears both states; Activate then draws a
			// slider as text because CheckStates[0] is null.
			if(CheckStates[0]==Display || CheckStates[1]==Display)
			{
				CheckStates[0]=CheckStates[1]=null;
			}
		}

		return SourcePos;
	}
	
	// Parse: <cfg> as '$<VarName>', '/<Section>/<Entry>' or '{<Section>.<Entry>}'
	public int ParseCfgTarget(ConfigAccessor CfgParams, string text, int SourcePos, n.CMenu Menu)
	{
		// Both variables are cleared first, so a rejected token leaves the list with no target.
		CfgParams.LeftVariable=CfgParams.RightVariable=null;	// Empty
		string s;
		s=GameUtils.ReadToken(text, ref SourcePos, true, false);
		if(s.Length>0)
		{
			char ch;
			ch=s[0];
			// '/Video/Width' is split on '/' after its first slash into two parts; a braced path
			// goes through SplitBracedPath; any other token is a single part. Only one or two
			// parts are passed to ParseArgs.
			string[] A=ch=='/' ? GameUtils.SplitTokens(s.Substring(1),'/') : ch=='{' ? GameUtils.SplitBracedPath(s) : new string[1] { s};
			if(A==null || A.Length<1 || A.Length>2)
			{
				Debug.LogWarningFormat("Warning: '{0}' is not a Cfg format {1} (it should be '$<VarName>' or '/<Section>/<Entry> or {{<Section>.<Entry>}}'\n",s,DescribeLocation());
			}
			else
			{
				CfgParams.ParseArgs(A, null, true);
			}
		}
		else
		{
			Debug.LogWarningFormat("Warning: no Cfg specified after Action {0}\n",DescribeLocation());
		}
		return SourcePos;
	}

	public int ParseSubMenu(string text, int SourcePos, string what, n.CMenu Menu)
	{
		// Turns the item into a container that is unselectable itself, with the menu name parsed
		// into ActionList node 0 and used as the label when none is set. The list is then grown to
		// nodes 0 to 3, node 3 being the entered marker Activate keeps, and up to five more values
		// are appended as nodes 4 to 8. UpdateSubMenu passes these to the submenu's first
		// EnterParam slots.
		ControlType=ItemType.SubMenu;
		Flags|=ItemFlag.Unselectable;
		SourcePos=ActionList.ParseValueText(text, SourcePos, this, Menu, 0, false);
		ConfigNode node=ActionList.GetNode(0);
		if(node.Payload!=null && node.Payload.ToText().Length>0)
		{
			if(Display.Label.Length==0)
			{
				Display.Label=ActionList.GetString(0);
			}
			ActionList.EnsureNodes(3);
			DebugAssert.Assert(ActionList.NodeCount==4,string.Empty);
			for(int i=0; ConfigAccessor.ParseSucceeded && i<5; i++)
			{
				SourcePos=ActionList.ParseValueText(text, SourcePos, this, Menu, -2, false);
			}
		}
		else
		{
			Debug.LogWarningFormat("Warning: no menu specified after '{0}' {1}\n",what,DescribeLocation());
		}
		return SourcePos;
	}

	public int ParseConditionList(string text, int SourcePos, string what, n.CMenu Menu, ConfigAccessor.ConditionType kind, ConfigAccessor list, bool IsNot=false)
	{
		// The cfg target comes first, then up to three tokens: min, max, and an option. The first
		// two are parsed into nodes 0 and 1 before they are checked, so an empty or option token
		// is parsed as well.
		SourcePos=ParseCfgTarget(list, text, SourcePos, Menu);
		for(int i=0; i<3; i++)
		{
			int OldPos=SourcePos;
			string s=GameUtils.ReadToken(text, ref SourcePos, true, false);
			if(i<2)
			{
				list.ParseText(s, this, Menu, i);
			}
			if(s.Length==0 || s[0]=='!')
			{
				if(i<2)
				{
					if(i==0)
					{
						Debug.LogWarningFormat("Warning: not enough numbers for '{0}' {1}\n",what,DescribeLocation());
					}
					else
					{
						// A missing max copies min, so 'ShowIf $Mode 2' holds only while the value
						// is exactly 2.
						list.GetNode(i).CopyFrom(list.GetNode(i-1));
					}
				}
			}
			// '!Or' may be any of the three tokens. A third token that is not '!Or' is put back
			// for the caller.
			if(s.Equals("!Or", StringComparison.OrdinalIgnoreCase))
			{
				list.Flags|=ConfigAccessor.ConditionFlags.Or;
			}
			else
			if(i>=2)
			{
				SourcePos=OldPos;
			}
		}
		if(IsNot)
		{
			list.Flags|=ConfigAccessor.ConditionFlags.Not;
		}
		// The condition kind tells UpdateVisibility whether this list feeds the show state or the
		// selectable state.
		list.Condition=kind;
		return SourcePos;
	}

	public int ParseShowIf(string text, int SourcePos, string what, n.CMenu Menu, bool IsNot=false)
	{
		// Each ShowIf line adds its own two-node list; UpdateVisibility combines all such lists in
		// the order they were parsed.
		return ParseConditionList(text, SourcePos, what, Menu, ConfigAccessor.ConditionType.ShowIf, AddActionList(2), IsNot);
	}

	public int ParseSelectableIf(string text, int SourcePos, string what, n.CMenu Menu, bool IsNot=false)
	{
		// Same as ParseShowIf, with the list tagged as a SelectableIf condition.
		return ParseConditionList(text, SourcePos, what, Menu, ConfigAccessor.ConditionType.SelectableIf, AddActionList(2), IsNot);
	}

	public int ParseActionParams(MenuItem.MenuAction action, string control, string text, int SourcePos, n.CMenu Menu, ActionKind kind=ActionKind.None, int NbParams=0, int NbOptional=0)
	{
		// Reads the cfg target of a cfg-style action, then values shaped by kind, then up to four
		// '!' options. Some kinds read their values in their own branch; others only set NbParams
		// and NbOptional for the shared loop further down. A caller can pass a kind to parse as
		// that kind while action.Kind stays as it is.
		action.Flags|=ItemFlag.HasCfgTarget;
		if(kind==ActionKind.None)
		{
			kind=action.Kind;
		}
		if(action.Parameters==null)
		{
			action.Parameters=CreateActionList(0);
		}
		SourcePos=ParseCfgTarget(action.Parameters, text, SourcePos, Menu);
		if(kind==ActionKind.SetCfg || kind==ActionKind.CatCfg || kind==ActionKind.SetKeyCfg || kind==ActionKind.SetJoyCfg)
		{
			bool Parsed=false;
			if(kind==ActionKind.CatCfg)
			{
				SourcePos=GameUtils.SkipBlanks(text, SourcePos);
				// A value starting with the four characters quote, dollar, space, dollar is
				// rewritten: the token minus its first two characters is wrapped into the
				// expression literal below, which is parsed instead of a plain value.
				if(GameUtils.StartsWithAt(text, "\"$ $", SourcePos))
				{
					string expr="\" \" : ("+GameUtils.ReadToken(text, ref SourcePos, true, false).Substring(2)+')';
					action.Parameters.ParseText(expr, this, Menu, -2);
					Parsed=true;
				}
			}
			if(!Parsed)
			{
				SourcePos=action.Parameters.ParseValueText(text, SourcePos, this, Menu, -2, true);
			}
			if(!ConfigAccessor.ParseSucceeded)
			{
				Debug.LogWarningFormat("Warning: no Value specified after '{0}' {1}\n",control,DescribeLocation());
			}
		}
		else
		if(kind==ActionKind.SlideCfg || kind==ActionKind.BoundCfg)
		{
			// SlideCfg reads Min, Max and an optional NbStep that defaults to 0; BoundCfg reads
			// only Min and Max. SlideCfg also sets the item's Reversed bit, which '!Negative' or
			// '!Positive' later clear.
			int count=kind==ActionKind.BoundCfg ? 2:3;
			string[] names=new string[]{"Min","Max","NbStep"};
			if(kind==ActionKind.SlideCfg)
			{
				Flags|=ItemFlag.Reversed;
			}
			for(int i=0; i<count; i++)
			{
				SourcePos=action.Parameters.ParseValueText(text, SourcePos, this, Menu, -2, false);
				if(!ConfigAccessor.ParseSucceeded)
				{
					if(i==2)	// NbStep is optional
					{
						action.Parameters.SetDouble(0d, -2);
						ConfigAccessor.ParseSucceeded=true;
					}
					else
					{
						Debug.LogWarningFormat("Warning: no '{0}' specified after '{1}' {2}\n",names[i],control,DescribeLocation());
					}
					break;
				}
			}
		}
		else
		if(kind==ActionKind.NumberCfg || kind==ActionKind.ToggleCfg)
		{
			// Collects plain tokens until an option or the end: up to 99 for NumberCfg and 2 for
			// ToggleCfg. A bare ToggleCfg gets 0 and 1. A single value warns for both kinds, as
			// does an empty NumberCfg. At the end of ParseItem a NumberCfg list becomes its min
			// and max: 4 1 9 gives 1 and 9.
			int count=0;
			int max=kind==ActionKind.ToggleCfg ? 2:99;
			while(true)
			{
				int OldPos=SourcePos;
				string s=GameUtils.ReadToken(text, ref SourcePos, true, false);
				if(s.Length==0 || s[0]=='!')
				{
					// The option token is put back so the options loop below reads it.
					SourcePos=OldPos;
					if(count<2)
					{
						if(kind==ActionKind.ToggleCfg && count==0)
						{
							action.Parameters.SetDouble(0d, -2);
							action.Parameters.SetDouble(1d, -2);
						}
						else
						{
							Debug.LogWarningFormat("Warning: less than 2 number after '{0}' {1}\n",control,DescribeLocation());
						}
					}
					break;
				}
				if(count<max)
				{
					action.Parameters.ParseText(s, this, Menu, -2);
					count++;
				}
				else
				{
					Debug.LogWarningFormat("Warning: too much numbers after '{0}' {1} (Max = {2:D})!\n",control,DescribeLocation(),max);
					break;
				}
			}
		}
		else
		if(kind==ActionKind.StringCfg)
		{
			// StringCfg reads one value, then appends a second node starting at 0; Activate reads
			// that node plus one as the list position.
			SourcePos=action.Parameters.ParseValueText(text, SourcePos, this, Menu, -2, false);
			if(!ConfigAccessor.ParseSucceeded)
			{
				Debug.LogWarningFormat("Warning: no Number specified after '{0}' {1}\n",control,DescribeLocation());
			}
			else
			{
				action.Parameters.ParseText("0", this, Menu, -2);
			}
		}
		else
		if(kind==ActionKind.TextCfg || kind==ActionKind.EditCfg || kind==ActionKind.FileNameCfg)
		{
			// These kinds only set counts for the shared loop; TextCfg needs 2 values with 1
			// optional, so only a missing first value warns.
			NbParams=2;
			NbOptional=1;
		}
		else
		if(kind==ActionKind.CheckNewBuild)
		{
			NbParams=4;
			NbOptional=1;
		}
		else
		if(kind==ActionKind.GetNbHostedGame)
		{
			NbParams=4;
			NbOptional=1;
		}
		else
		if(kind==ActionKind.HostSession)
		{
			NbParams=6;
			NbOptional=1;
		}
		else
		if(kind==ActionKind.SetLangCfg)
		{
			// SetLangCfg stores its token as code text and becomes a SetCfg action. The local kind
			// stays SetLangCfg, so '!SelectIf' below does not apply, and NbParams of -1 makes the
			// shared loop read nothing.
			string s=GameUtils.ReadToken(text, ref SourcePos, true, false);
			action.Parameters.SetCodeText(s, -2);
			NbParams=-1;
			action.Kind=ActionKind.SetCfg;
		}
		else
		if(kind==ActionKind.ConnectionTest)
		{
			NbParams=4;
		}
		else
		if(kind==ActionKind.GetPings || kind==ActionKind.MulAddMulCfg)
		{
			NbParams=3;
		}
		else
		if(kind==ActionKind.PingServerList || kind==ActionKind.Register)
		{
			NbParams=2;
		}
		else
		if(kind==ActionKind.GetStringLang)
		{
			NbParams=3;
			NbOptional=2;
		}
		else
		if(kind==ActionKind.SetStringFormat)
		{
			NbParams=10;
			NbOptional=9;
		}
		else
		if(kind==ActionKind.Print)
		{
			// One value for each slot name plus one more, with all but the first optional.
			NbOptional=MenuManager.SlotNames.Length;
			NbParams=NbOptional+1;
		}
		else
		if(kind==ActionKind.JoinSession)
		{
			NbParams=2;
			NbOptional=1;
		}
		else
		if(kind==ActionKind.NamedUsedCfg || kind==ActionKind.GiveReputation || kind==ActionKind.SetCdKey || kind==ActionKind.GetServerList || kind==ActionKind.DivCfg || kind==ActionKind.SetLangCfgRt || kind==ActionKind.GetListSize)
		{
			NbParams=1;
		}
		else
		if(kind==ActionKind.GetShortcutInfo || kind==ActionKind.GetNbNetworkProvider || kind==ActionKind.GetListEntry)
		{
			NbParams=2;
		}
		else
		if(kind==ActionKind.ListCfg)
		{
			NbParams=4;
			NbOptional=3;
		}

		// The loop stops before a '!' option without consuming it and reads the last slot with the
		// final flag true. On failure, only fewer than NbParams-NbOptional values warn; otherwise
		// the flag is reset to true so later checks pass. SetStringFormat, with 10 and 9 optional,
		// accepts one to ten values.
		if(NbParams!=0)
		{
			int i=0;
			for(; i<NbParams; i++)
			{
				SourcePos=GameUtils.SkipBlanks(text, SourcePos);
				if(GameUtils.CharAtOrZero(text, SourcePos)=='!')
				{
					break;
				}
				SourcePos=action.Parameters.ParseValueText(text, SourcePos, this, Menu, -2, i==NbParams-1);
			}
			if(!ConfigAccessor.ParseSucceeded)
			{
				if(i<NbParams-NbOptional)
				{
					Debug.LogWarningFormat("Warning: not enough Param specified after '{0}' {1} (needs {2:D})\n",control,DescribeLocation(),NbParams);
				}
				else
				{
					ConfigAccessor.ParseSucceeded=true;
				}
			}
		}

		// Options
		for(int i=0; i<4; i++)
		{
			// At most four option tokens are read. An option not allowed for this kind falls
			// through to the key/joystick branch or to the warning.
			string option=GameUtils.ReadToken(text, ref SourcePos, true, false);
			if(option.Length==0)
			{
				break;
			}
			if(option.Equals("!SelectIf", StringComparison.OrdinalIgnoreCase) && kind==ActionKind.SetCfg)
			{
				// When the cfg's current value at index -1 matches value 0, ignoring case, this
				// item becomes the menu's focused item at the current ItemCount, as the 'selected'
				// keyword does.
				if(action.Parameters.GetString(-1).Equals(action.Parameters.GetString(0), StringComparison.OrdinalIgnoreCase))
				{
					Menu.ItemSlots[0]=this;
					Menu.FocusedItemIndex=Menu.ItemCount;
				}
			}
			else
			if(option.Equals("!Apply", StringComparison.OrdinalIgnoreCase))
			{
				action.Flags|=ItemFlag.RequiresApply;
			}
			else
			if(option.Equals("!Update", StringComparison.OrdinalIgnoreCase))
			{
				action.Flags|=ItemFlag.Update;
			}
			else
			if(option.Equals("!OnEnter", StringComparison.OrdinalIgnoreCase))
			{
				action.Flags|=ItemFlag.OnEnter;
				Flags|=ItemFlag.OnEnter;
			}
			else
			{
				if(option.Equals("!Cycle", StringComparison.OrdinalIgnoreCase) && (kind==ActionKind.SlideCfg || kind==ActionKind.StringCfg || kind==ActionKind.ListCfg))
				{
					Flags|=ItemFlag.Cycle;
					continue;
				}
				if(option.Equals("!AbsDelta", StringComparison.OrdinalIgnoreCase) && kind==ActionKind.SlideCfg)
				{
					action.Flags|=ItemFlag.AbsDelta;
					Flags|=ItemFlag.AbsDelta;
				}
				else
				{
					if(option.Equals("!NoMod", StringComparison.OrdinalIgnoreCase) && (kind==ActionKind.SlideCfg || kind==ActionKind.ListCfg))
					{
						action.Flags|=ItemFlag.NoMod;
						continue;
					}
					if(option.Equals("!Integer", StringComparison.OrdinalIgnoreCase) && (kind==ActionKind.MulAddMulCfg || kind==ActionKind.DivCfg))
					{
						// '!Integer' is recorded with the AbsDelta bit, the same bit '!AbsDelta'
						// sets for sliders.
						action.Flags|=ItemFlag.AbsDelta;
						continue;
					}
					if(option.Equals("!Floor", StringComparison.OrdinalIgnoreCase) && (kind==ActionKind.MulAddMulCfg || kind==ActionKind.DivCfg))
					{
						action.Flags|=ItemFlag.Floor;
						continue;
					}
					if(option.Equals("!Negative", StringComparison.OrdinalIgnoreCase) && (kind==ActionKind.SlideCfg || kind==ActionKind.ListCfg))
					{
						// '!Negative' and '!Positive' clear the Reversed bit set for SlideCfg, so
						// Activate draws the item with the plain Focused flag.
						Flags&=~ItemFlag.Reversed;
						action.Flags|=ItemFlag.Negative;
						continue;
					}
					if(option.Equals("!Positive", StringComparison.OrdinalIgnoreCase) && (kind==ActionKind.SlideCfg || kind==ActionKind.ListCfg))
					{
						Flags&=~ItemFlag.Reversed;
						action.Flags|=ItemFlag.Positive;
						continue;
					}
					// For key and joystick kinds any other token is a parameter: the first is
					// parsed as a value, later ones are stored as code text.
					if(kind==ActionKind.KeyCfg || kind==ActionKind.AnyKeyCfg || kind==ActionKind.JoyCfg)
					{
						if(i<1)
						{
							action.Parameters.ParseText(option, this, Menu, -2);
						}
						else
						{
							action.Parameters.SetCodeText(option, -2);
						}
					}
					else
					{
						if(option.Equals("!StaticBuffer", StringComparison.OrdinalIgnoreCase) && (kind==ActionKind.TextCfg || kind==ActionKind.EditCfg || kind==ActionKind.FileNameCfg || kind==ActionKind.NamedUsedCfg))
						{
							continue;
						}
						if(option.Equals("!CreateStaticBuffer", StringComparison.OrdinalIgnoreCase) && (kind==ActionKind.TextCfg || kind==ActionKind.EditCfg || kind==ActionKind.FileNameCfg))
						{
							continue;
						}
						Debug.LogWarningFormat("Warning: '{0}' is not a recognized keyword for '{1}' {2}\n",option,control,DescribeLocation());
					}
				}
			}
		}

		// When node 1 is missing or empty, a default prompt code is written: 'PressKey', or
		// 'PressButton' for JoyCfg. An empty list first gets the value 1.
		if(kind==ActionKind.KeyCfg || kind==ActionKind.AnyKeyCfg || kind==ActionKind.JoyCfg)
		{
			int idx=1;
			if(action.Parameters.NodeCount==idx || action.Parameters.GetString(idx).Length==0)
			{
				string ksp = kind!=ActionKind.JoyCfg ? "PressKey":"PressButton";
				if(action.Parameters.NodeCount<idx)
				{
					action.Parameters.SetDouble(1d, -2);
				}
				action.Parameters.SetCodeText(ksp, action.Parameters.NodeCount>idx ? 0:-2);
			}
		}

		return SourcePos;
	}

	public int ParseText(string text, int SourcePos, n.CMenu Menu, TextTarget JustSkip=TextTarget.Text)
	{
		// Text goes into the primary text fields; HelpText and ValueList go into the secondary
		// ones.
		if(JustSkip!=TextTarget.Text)
		{
			return ParseTextInto(text, SourcePos, ref Display.SecondaryTextSource, ref Display.SecondaryTextOverride, Menu, JustSkip);
		}
		return ParseTextInto(text, SourcePos, ref Display.TextSource, ref Display.TextOverride, Menu, JustSkip);
	}
	
	public int ParseTextInto(string text, int SourcePos, ref LangEntry txt, ref string DependantString, n.CMenu Menu, TextTarget JustSkip)
	{
		// HelpText parameters go to FormatValue; Text and ValueList parameters go to ValueSource.
		if(JustSkip==TextTarget.HelpText)
		{
			return ParseTextLines(text, SourcePos, ref txt, ref DependantString, ref Display.FormatValue, Menu, JustSkip);
		}
		return ParseTextLines(text, SourcePos, ref txt, ref DependantString, ref Display.ValueSource, Menu, JustSkip);
	}
	public int ParseTextLines(string text, int SourcePos, ref LangEntry txt, ref string DependantString, ref ConfigNode ParamList, n.CMenu Menu, TextTarget JustSkip)
	{
		// The first token decides the text: '#{...}' is a format string, a path becomes the value
		// shown through '{0}', and anything else is a localized code. The tokens after it are
		// parameters until an option or '#'. Every path reaches the same loop, with txt and
		// DependantString passed by ref so the caller's fields change.
		string s6=String.Empty;
		bool ReadNext=true;
		
		int OldPos=SourcePos;
		if(JustSkip>=TextTarget.Text)
		{
			if(txt!=null)
			{
				// A repeated Text or HelpText only warns; the new values replace the old ones.
				Debug.LogWarningFormat("Warning: '{0}' specified more than once {1}\n",JustSkip!=TextTarget.Text ? "HelpText" : "Text", DescribeLocation());
			}

			s6=GameUtils.ReadToken(text, ref SourcePos, true, false);
			char FirstChar=GameUtils.CharAtOrZero(s6, 0);
			if(FirstChar=='#' && GameUtils.CharAtOrZero(s6, 1)=='{')
			{
				// The format flag is FormatText shifted by the target, and the stored format drops
				// the '#' but keeps the braces.
				Display.Flags|=(MenuElement.MenuFlags)((int)MenuElement.MenuFlags.FormatText<<(int)JustSkip);
				DependantString=MenuManager.PassThrough(s6.Substring(1));
				txt=null;
			}
			else
			if(GameUtils.IsPathStart(FirstChar))
			{
				// A path as first token shows its value through '{0}'. ReadNext stays false, so
				// the loop takes this same token as the first parameter.
				DependantString="{0}";
				txt=null;
				ReadNext=false;
			}
			else
			{
				// Any other first token is a localized code looked up now, with true as the second
				// argument.
				txt=MenuManager.GetLocalizedAsset(s6, true);
			}
			
			if(Display.Label.Length==0)
			{
				// An empty label takes the raw first token, so warnings and name lookups can refer
				// to the item.
				Display.Label=s6;
			}
		}
		
		if(ReadNext)
		{
			OldPos=SourcePos;
			s6=GameUtils.ReadToken(text, ref SourcePos, true, false);
		}
		for(; s6.Length>0; s6=GameUtils.ReadToken(text, ref SourcePos, true, false))
		{
			bool IsParam=false;
			LangEntry mbObjText=null;

			if(GameUtils.IsPathStart(s6[0]))
			{
				IsParam=true;
			}
			else
			if(JustSkip==TextTarget.HelpText && s6.Equals("!ShowIfUnselectable", StringComparison.OrdinalIgnoreCase))
			{
				Display.Flags|=MenuElement.MenuFlags.ShowIfUnselectable;
			}
			else
			if(s6.Equals("!Uc", StringComparison.OrdinalIgnoreCase))
			{
				Display.Flags|=MenuElement.MenuFlags.Uppercase;
			}
			else
			{
				// Any other '!' or '#' token ends the text and is put back for the caller; plain
				// tokens are tried as localized codes.
				if(s6[0]=='!' || s6[0]=='#')
				{
					SourcePos=OldPos;
					break;
				}
				mbObjText=MenuManager.GetLocalizedAsset(s6, false);
				IsParam=true;
			}
			
			if(IsParam)
			{
				// At most two parameters: the first sets ParamList and the second its Next. A
				// third warns and is dropped.
				if(ParamList!=null && ParamList.Next!=null)
				{
					Debug.LogWarningFormat("Warning: too many arguments specified after '{0} <Text>' {1}\n",JustSkip==TextTarget.HelpText ? "HelpText" : "Text", DescribeLocation());
				}
				else
				{
					ConfigNode t=ConfigNode.Create(null);
					if(mbObjText!=null)
					{
						// A localized parameter is stored by its code rather than its text, as a
						// LocalizedTextNode payload.
						t.Payload=new Evaluator.LocalizedTextNode(mbObjText.Code);
					}
					else
					{
						t.Evaluate(s6, this, Menu);
					}
					if(ParamList!=null)
					{
						ParamList.Next=t;
					}
					else
					{
						ParamList=t;
					}
				}
			}

			OldPos=SourcePos;
		}
		
		return SourcePos;
	}


	public int ParseImage(string text, int SourcePos, bool AlignCenter, n.CMenu Menu, bool IsLanguageImage=false, bool IsExImage=false)
	{
		string paramn;
		// Reads an image name, then width, height and options into Display. IsLanguageImage swaps
		// the file name for a localized one, and IsExImage compiles the name for later evaluation
		// instead of loading the skin.
		paramn=GameUtils.ReadToken(text, ref SourcePos, true, false);
		if(paramn.Length==0)
		{
			Debug.LogWarningFormat("Warning: no name specified after 'Image'{0}\n",DescribeLocation());
			return SourcePos;
		}
		// A repeated Image warns, and the earlier skin and hover skin are released before the new
		// one loads.
		if(Display.Skin!=null)
		{
			Debug.LogWarningFormat("Warning: 'Image' specified more than once{0}\n",DescribeLocation());
			Display.Skin.Release();
			Display.Skin=null;
			if(Display.HoverSkin!=null)
			{
				Display.HoverSkin.Release();
				Display.HoverSkin=null;
			}
		}

		if(IsLanguageImage)
		{
			// The file name part is looked up as a localized string; a hit replaces the file name,
			// so one script line can load a per-language image.
			string Lang=MenuManager.GetLocalizedString(ModFile.GetFileName(paramn),false,false);
			if(Lang!=null)
			{
				paramn=ModFile.ReplaceFileName(paramn, Lang);
			}
		}

		if(Display.Label.Length==0)
		{
			Display.Label=ModFile.GetFileName(paramn);
		}
		
		if(!AlignCenter)
		{
			// Without explicit alignment the image anchors at its top-left corner.
			Display.BaseStyle.HorizontalAlign=GuiHelper.Alignment.Near;
			Display.BaseStyle.VerticalAlign=GuiHelper.Alignment.Near;
		}
		
		string param;
		param=GameUtils.ReadToken(text, ref SourcePos, true, false);
		String paramStrW=string.Empty;
		String paramStrH=string.Empty;
		if(param.Length>0)
		{
			int OffsetPos=0;
			// A '%' before a size sets the percent flag for that axis and is stripped before
			// parsing; Finish marks items with such skins for dynamic layout.
			if(param[0]=='%')
			{
				Display.Flags|=MenuElement.MenuFlags.WidthPercent;
				OffsetPos=1;
			}
			paramStrW=param.Substring(OffsetPos);
			Display.Bounds.width=Menu.ParseFloat(paramStrW);
			param=GameUtils.ReadToken(text, ref SourcePos, true, false);
			if(param.Length>0)
			{
				OffsetPos=0;
				if(param[0]=='%')
				{
					Display.Flags|=MenuElement.MenuFlags.HeightPercent;
					OffsetPos=1;
				}
				paramStrH=param.Substring(OffsetPos);
				Display.Bounds.height=Menu.ParseFloat(paramStrH);
			}
			else
			{
				Debug.LogWarningFormat("Warning: no height specified after 'Image {0}'{1}\n",paramn,DescribeLocation());
			}
			while(true)
			{
				param=GameUtils.ReadToken(text, ref SourcePos, true, false);
				if(param.Length==0)
				{
					break;
				}
				
				if(param.Equals("Rounded", StringComparison.OrdinalIgnoreCase))
				{
					if(Display.HoverSkin!=null)
					{
						Debug.LogWarningFormat("Warning: 'Rounded' can't be specified after 's-' in 'Image {0}'{1}\n",paramn,DescribeLocation());
					}
					Display.Flags|=MenuElement.MenuFlags.Rounded;
				}
				else
				if(GameUtils.StartsWithIgnoreCase(param,"s-",0))
				{
					// 's-' picks the hover skin: the name after the prefix, or the main image
					// again when the token is only 's-'.
					Display.HoverSkin=param.Length>2 ? MenuImage.GetImage(param.Substring(2), true, false) : MenuImage.GetImage(paramn, true, false);
					
					Display.Flags|=MenuElement.MenuFlags.NoSymbolSelected;
				}
				else
				if(GameUtils.StartsWithIgnoreCase(param,"CacheSize",0))
				{
					param=GameUtils.ReadToken(text, ref SourcePos, true, false);
					// CacheSize takes the next token as a leading integer for the element's
					// resource cache.
					Display.ResourceLoader=new ResourceCache(GameUtils.ParseLeadingInt(param, 0));
				}
				else
				{
					Debug.LogWarningFormat("Warning: unknown parameter '{0}' specified after 'Image {1}'{2}\n",param,paramn,DescribeLocation());
				}
				
			}	// End of while loop
		}
		else
		{
			Debug.LogWarningFormat("Warning: no width specified after 'Image {0}'{1}\n",paramn,DescribeLocation());
		}

		if(IsExImage)
		{
			if(Display.NameSource != null)
			{
				if((Display.Flags&MenuElement.MenuFlags.ImageEx)!=0)
				{
					Debug.LogWarningFormat("Warning: 'Image' specified more than once{0}\n",DescribeLocation());
				}
				else
				{
					Debug.LogWarningFormat("Warning: 'Object3d' can't be specified with ImageEx in the same item ({0})\n",DescribeLocation());
				}
			}
			// ImageEx compiles the name into NameSource, the same field Object3d uses, which is
			// why each one warns when the other was already given.
			Display.NameSource=Evaluator.Compile(paramn, null);
			Display.Flags|=MenuElement.MenuFlags.ImageEx;
		}
		else
		{
			Display.LoadSkin(paramn);
		}

		
		char FirstChar, FirstChar2;	// To compute later
		
		FirstChar=GameUtils.CharAtOrZero(paramStrW,0);
		FirstChar2=GameUtils.CharAtOrZero(paramStrH,0);
		// A size whose first character passes IsPathStart is compiled into SizeSources, and the
		// bounds take its current value; both slots are built even if only one axis is a path.
		if(GameUtils.IsPathStart(FirstChar) || GameUtils.IsPathStart(FirstChar2))
		{
			Display.SizeSources=new ConfigNode[2]{ConfigNode.Create(null),ConfigNode.Create(null)};
			Display.SizeSources[0].Evaluate(paramStrW,this,Menu);
			Display.SizeSources[1].Evaluate(paramStrH,this,Menu);
			
			Display.Bounds.width=Display.SizeSources[0].AsFloat();
			Display.Bounds.height=Display.SizeSources[1].AsFloat();
		}
		float noimage_width=Display.Bounds.height;
		// AspectRatio is width over height, so 200 by 100 gives 2; a zero height gives 1.
		Display.AspectRatio=noimage_width!=0 ? Display.Bounds.width/noimage_width:1.0f;

		return SourcePos;
	}


	public int ParseObject3d(string text, int SourcePos, bool AlignCenter, n.CMenu Menu)
	{
		String paramn;
		// Same flow as ParseImage without percent sizes or options: the name is compiled into
		// NameSource, shared with ImageEx, and an empty label takes the raw name.
		paramn=GameUtils.ReadToken(text, ref SourcePos, true, false);
		if(paramn.Length==0)
		{
			Debug.LogWarningFormat("Warning: no name specified after 'Object3d'{0}\n",DescribeLocation());
			return SourcePos;
		}
		if(Display.NameSource!=null)
		{
			if((Display.Flags&MenuElement.MenuFlags.ImageEx)!=0)
			{
				Debug.LogWarningFormat("Warning: 'Object3d' can't be specified with ImageEx in the same item ({0})\n",DescribeLocation());
			}
			else
			{
				Debug.LogWarningFormat("Warning: 'Object3d' specified more than once{0}\n",DescribeLocation());
			}
			
		}
		
		Display.NameSource=Evaluator.Compile(paramn, null);
		if(Display.Label.Length==0)
		{
			Display.Label=paramn;
		}
		
		if(!AlignCenter)
		{
			Display.BaseStyle.HorizontalAlign=GuiHelper.Alignment.Near;
			Display.BaseStyle.VerticalAlign=GuiHelper.Alignment.Near;
		}
		
		string param;
		param=GameUtils.ReadToken(text, ref SourcePos, true, false);
		String paramStrW=string.Empty;
		String paramStrH=string.Empty;
		if(param.Length>0)
		{
			Display.Bounds.width=Menu.ParseFloat(param);
			paramStrW=param;
			param=GameUtils.ReadToken(text, ref SourcePos, true, false);
			if(param.Length>0)
			{
				Display.Bounds.height=Menu.ParseFloat(param);
				paramStrH=param;
			}
			else
			{
				Debug.LogWarningFormat("Warning: no height specified after 'Object3d {0}'{1}\n",paramn,DescribeLocation());
			}
		}
		else
		{
			Debug.LogWarningFormat("Warning: no width specified after 'Object3d {0}'{1}\n",paramn,DescribeLocation());
		}
		
		// To compute later
		char FirstChar, FirstChar2;

		FirstChar=GameUtils.CharAtOrZero(paramStrW, 0);
		FirstChar2=GameUtils.CharAtOrZero(paramStrH, 0);
		if(GameUtils.IsPathStart(FirstChar) || GameUtils.IsPathStart(FirstChar2))
		{
			Display.SizeSources=new ConfigNode[2]{ConfigNode.Create(null),ConfigNode.Create(null)};
			Display.SizeSources[0].Evaluate(paramStrW,this,Menu);
			Display.SizeSources[1].Evaluate(paramStrH,this,Menu);
			
			Display.Bounds.width=Display.SizeSources[0].AsFloat();
			Display.Bounds.height=Display.SizeSources[1].AsFloat();
		}
		float noimage_width=Display.Bounds.height;
		Display.AspectRatio=noimage_width!=0 ? Display.Bounds.width/noimage_width:1.0f;

		return SourcePos;
	}


	// Evaluate the ShowIf/SelectableIf conditions
	public bool UpdateVisibility()
	{
		// ShowState and SelectState start at -1, meaning no condition of that kind was seen, which
		// leaves the related flags as they are.
		int ShowState=-1;
		int SelectState=-1;
		// List 0 is the value list, so conditions start at list 1.
		for(int i=1; i<ListCount; i++)
		{
			ConfigAccessor list=GetActionList(i);
			if(list.Condition!=ConfigAccessor.ConditionType.ShowIf && list.Condition!=ConfigAccessor.ConditionType.SelectableIf)
			{
				continue;
			}
			list.ResolveVariables();
			int IfValid;
			// The cfg value is read as a float and tested inclusively against nodes 0 and 1; a
			// '!Not' list inverts its own result.
			float vc=(float)list.GetDouble(-1);
			if(vc>=list.GetDouble(0) && vc<=list.GetDouble(1))
			{
				IfValid=1;
			}
			else
			{
				IfValid=0;
			}
			if((list.Flags&ConfigAccessor.ConditionFlags.Not)!=0)
			{
				IfValid=IfValid==0 ? 1:0;
			}
			// The first list of each kind sets the state; later ones AND into it unless the later
			// list carries '!Or'. A passing ShowIf followed by a failing ShowIf with '!Or' gives
			// 1|0, so the item stays shown.
			int state=list.Condition==ConfigAccessor.ConditionType.ShowIf ? ShowState:SelectState;
			if(state==-1)
			{
				state=IfValid;
			}
			else
			if((list.Flags&ConfigAccessor.ConditionFlags.Or)!=0)
			{
				state|=IfValid;
			}
			else
			{
				state&=IfValid;
			}
			if(list.Condition==ConfigAccessor.ConditionType.ShowIf)
			{
				ShowState=state;
			}
			else
			{
				SelectState=state;
			}
		}

		// An item marked by 'apply' is hidden while the root item lacks RequiresApply, and shown
		// when the root has it and no ShowIf decided otherwise.
		if((Flags&ItemFlag.RequiresApply)!=0)
		{
			if((MenuManager.RootItem.Flags&ItemFlag.RequiresApply)==0)
			{
				ShowState=0;
			}
			else
			if(ShowState==-1)
			{
				ShowState=1;
			}
		}

		// A passing show state clears Hidden and gives Selectable back to items that have actions
		// and are not Unselectable. A SelectableIf result then overrides that, and Hidden always
		// clears Selectable.
		if(ShowState!=-1)
		{
			if(ShowState==0)
			{
				Flags|=ItemFlag.Hidden;
			}
			else
			{
				Flags&=~ItemFlag.Hidden;
				if(ActionCount!=0 && (Flags&ItemFlag.Unselectable)==0)
				{
					Flags|=ItemFlag.Selectable;
				}
			}
		}
		if(SelectState!=-1)
		{
			if(SelectState==0)
			{
				Flags&=~ItemFlag.Selectable;
			}
			else
			{
				Flags|=ItemFlag.Selectable;
			}
		}
		if((Flags&ItemFlag.Hidden)!=0)
		{
			Flags&=~ItemFlag.Selectable;
		}
		return (Flags&ItemFlag.Hidden)==0;
	}

	public bool UpdateSubMenu(bool Changed=false, n.CMenu Menu=null)
	{
		// Passes this item's parameters to the submenu and enters it when needed. It returns true
		// only when OnEnter was called, or true at once when the name still matches no menu.
		bool Entered=false;
		if(SubMenu==null)
		{
			SubMenu=MenuManager.FindMenu(ActionList.GetString(0));
			Changed=true;
			if(SubMenu==null)
			{
				return Changed;
			}
		}
		// The submenu slot is acquired before its entries are written.
		SubMenu.AcquireSlot();
		// Parameter i comes from ActionList node 4+i. With EnterParam 2 and nodes 4 and 5 present,
		// entries 0 and 1 take them; an entry with no node and a nonzero value is reset to 0,
		// which counts as a change.
		for(int i=0; i<SubMenu.EnterParam; i++)
		{
			int idx=4+i;
			if(idx<ActionList.NodeCount)
			{
				Changed|=SubMenu.CurrentSlot.UpdateEntryFromValue(i, ActionList.GetNode(idx));
			}
			else
			if(SubMenu.CurrentSlot.Entries[i].GetDouble(false)!=0d)
			{
				SubMenu.CurrentSlot.SetEntryNumber(i, 0d);
				Changed=true;
			}
		}
		// The submenu is entered when node 3 is 0, meaning not yet entered, when anything changed,
		// or when it always runs OnEnter; otherwise it is only made the displayed menu.
		if(ActionList.GetDouble(3)==0d || Changed || (SubMenu.Flags&n.CMenu.MenuFlags.OnEnterAlways)!=0)
		{
			// OnEnter gets true only when it is re-entered with no change. A false result makes
			// MenuManager skip the next frame.
			if(!SubMenu.OnEnter(ActionList.GetDouble(3)!=0d && !Changed))
			{
				MenuManager.SkipNextFrame=true;
			}
			Entered=true;
		}
		else
		{
			MenuManager.SetDisplayedMenu(SubMenu);
		}
		return Entered;
	}

	public bool HasAbsoluteDelta()
	{
		// When an action's cfg was copied into the item, that action's AbsDelta bit decides;
		// otherwise the item's own bit does.
		if(CopiedActionIndex>=0)
		{
			return (Actions[CopiedActionIndex].Flags&ItemFlag.AbsDelta)!=0;
		}
		return (Flags&ItemFlag.AbsDelta)!=0;
	}

	public MenuItem.MenuAction AddAction()
	{
		// Prepends a fresh action and counts it in both the item's and the global totals; callers
		// fill Kind, Flags and Parameters.
		ActionCount++;
		CreatedActionCount++;

		MenuItem.MenuAction a=new MenuItem.MenuAction();
		a.Next=LastAction;
		LastAction=a;
		return a;
	}

	public MenuItem.MenuAction GetActionAt(int i)	// Get Actions[i]
	{
		// The chain runs newest first, so index i counted from the first parsed action is
		// ActionCount-1-i steps away: with 3 actions, GetActionAt(0) walks 2 steps to the oldest.
		i=ActionCount-1-i;
		MenuItem.MenuAction a=LastAction;
		for(int j=0; j<i; j++)
		{
			a=a.Next;
		}
		return a;
	}

	public int ParseItem(string text, int SourcePos, n.CMenu Menu)
	{
		// Parses the braced item block and finalizes the item. Each line's command is offered
		// first to MenuManager's HandleItemAction hook, then matched against the keywords below;
		// unknown ones warn. Locals gather what the closing steps need: alignment, whether the
		// item is shown, shrinking, OnEnter and OnExit, CopyAction (the action whose cfg becomes
		// the item's value, -1 for none) and the count of render-only actions.
		int pos=GameUtils.FindOpenBrace(text, GameUtils.NextLineStart(text, SourcePos));
		bool AlignSet=false;
		bool DoLayout=true;
		bool OnEnterSet=false;
		bool NoShrink=false;
		bool Shown=false;
		int CopyAction=-1;
		int RenderActionCount=0;
		int OnExitMode=0;
		// The statics are set before the bracket check so every warning below names this menu and
		// item.
		CurrentMenu=Menu;
		CurrentItem=this;
		if(pos<0)
		{
			Debug.LogWarningFormat("Warning: no opening bracket in item of menu '{0}'\n",Menu.ArrayFactory);
			return SourcePos;
		}
		pos=GameUtils.NextLineStart(text, pos);
		while(true)	// Loop item keywords
		{
			SourcePos=pos;
			pos=GameUtils.NextLineStart(text, SourcePos);
			if(SourcePos<0)
			{
				Debug.LogWarningFormat("Warning: End of file before end in item '{0}/{1}'\n",Menu.ArrayFactory,Display.Label);
				return SourcePos;
			}
			char FirstChar=text[SourcePos];
			if(FirstChar=='}')
			{
				SourcePos=pos;
				break;
			}
			string cmd=Menu.ReadPreprocessorLine(text, ref SourcePos, ref pos);
			if(cmd==null)
			{
				continue;
			}
			if(MenuManager.Instance.HandleItemAction(this, ref cmd, text, ref SourcePos, Menu, ref CopyAction, ref pos, ref DoLayout))
			{
				continue;
			}
			if(cmd=="onaction")
			{
				pos=ParseOnAction(text, SourcePos, Menu);
			}
			else
			if(cmd=="onactionif" || cmd=="onactionifnot" || cmd=="onrenderif" || cmd=="onrenderifnot")
			{
				// When a control keyword set CopyAction to 0 and this condition is about to be
				// action 0, CopyAction moves to 1, so the copied value comes from the first action
				// inside the block.
				if(CopyAction==0 && ActionCount==0)
				{
					CopyAction++;
				}
				MenuItem.MenuAction action=AddAction();
				action.Flags=0;
				action.Parameters=CreateActionList(0);
				action.Kind=ActionKind.OnActionIf;
				if(cmd=="onactionifnot" || cmd=="onrenderifnot")
				{
					action.Flags|=ItemFlag.Reversed;
				}
				if(cmd=="onrenderif" || cmd=="onrenderifnot")
				{
					Flags|=ItemFlag.OnRender;
					action.Flags|=ItemFlag.OnRender;
				}
				SourcePos=GameUtils.SkipBlanks(text, SourcePos);
				char ch=GameUtils.CharAtOrZero(text, SourcePos);
				// Everything after '#', up to one character before the next line start, is an
				// expression. A trailing '!OnEnter' is cut off first, and SourcePos is left at the
				// end of that text.
				if(ch=='#')	// Expression up to the end of the line
				{
					cmd=text.Substring(SourcePos+1, pos-1-(SourcePos+1));
					if(cmd.EndsWith("!OnEnter", StringComparison.OrdinalIgnoreCase))
					{
						cmd=cmd.Substring(0, cmd.Length-"!OnEnter".Length);
						action.Flags|=ItemFlag.OnEnter;
						Flags|=ItemFlag.OnEnter;
					}
					action.Parameters.ParseText(cmd, this, Menu, -2);
					action.Parameters.Flags|=ConfigAccessor.ConditionFlags.Expression;
					SourcePos=pos-1;
				}
				else
				{
					// Otherwise a cfg target and a comparison value follow. ReadToken is called
					// with false here, and a leading quote also counts as a value. A second token
					// is parsed as another value unless it is '!OnEnter'; with no second token and
					// no value in node 0, the first token is parsed again.
					SourcePos=ParseCfgTarget(action.Parameters, text, SourcePos, Menu);
					action.Flags|=ItemFlag.HasCfgTarget;
					SourcePos=GameUtils.SkipBlanks(text, SourcePos);
					ch=GameUtils.CharAtOrZero(text, SourcePos);
					cmd=GameUtils.ReadToken(text, ref SourcePos, false, false);
					if(cmd.Length>0 || ch=='"')
					{
						action.Parameters.ParseText(cmd, this, Menu, -2);
						string s=GameUtils.ReadToken(text, ref SourcePos, true, false);
						if(s.Length>0)
						{
							if(s.Equals("!OnEnter", StringComparison.OrdinalIgnoreCase))
							{
								action.Flags|=ItemFlag.OnEnter;
								Flags|=ItemFlag.OnEnter;
							}
							else
							{
								action.Parameters.ParseText(s, this, Menu, -2);
							}
						}
						else
						if(!action.Parameters.HasValue(0))
						{
							action.Parameters.ParseText(cmd, this, Menu, -2);
						}
					}
					else
					{
						Debug.LogWarningFormat("Warning: no Value specified for 'OnActionIf' {0}\n",DescribeLocation());
					}
				}
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				if(cmd.Equals("!OnEnter", StringComparison.OrdinalIgnoreCase))
				{
					action.Flags|=ItemFlag.OnEnter;
					Flags|=ItemFlag.OnEnter;
				}
				// The number of actions the block added is appended to the condition's parameters,
				// so a three-line block stores 3.
				int FirstAction=ActionCount;
				MenuItem.MenuAction Last=LastAction;
				pos=ParseOnAction(text, SourcePos, Menu);
				action.Parameters.SetDouble(ActionCount-FirstAction, -2);	// Number of conditional actions
				// The test reads the item's flags, so once any onrender block or onrenderif has
				// been parsed, the actions of later onactionif blocks are marked OnRender too. The
				// +1 counts the condition action itself.
				if((Flags&ItemFlag.OnRender)!=0)
				{
					for(action=LastAction; action!=Last; action=action.Next)
					{
						action.Flags|=ItemFlag.OnRender;
					}
					RenderActionCount+=ActionCount-FirstAction+1;
				}
			}
			else
			if(cmd=="onrender")
			{
				// Every action of an onrender block runs in the render pass only; if all of the
				// item's actions do, the closing steps make it unselectable.
				Shown=true;
				Flags|=ItemFlag.OnRender;
				int FirstAction=ActionCount;
				MenuItem.MenuAction Last=LastAction;
				pos=ParseOnAction(text, SourcePos, Menu);
				for(MenuItem.MenuAction action=LastAction; action!=Last; action=action.Next)
				{
					action.Flags|=ItemFlag.OnRender;
				}
				RenderActionCount+=ActionCount-FirstAction;
			}
			else
			if(cmd=="text")
			{
				SourcePos=ParseText(text, SourcePos, Menu, TextTarget.Text);
			}
			else
			if(cmd=="helptext")
			{
				SourcePos=ParseText(text, SourcePos, Menu, TextTarget.HelpText);
			}
			else
			if(cmd=="defaulthelpmessage")
			{
				Flags|=ItemFlag.DefaultHelpMessage;
				// This item becomes the menu's hover item, whose text a help box with no text of
				// its own draws.
				Menu.HoverItem=this;
			}
			else
			if(cmd=="helpbox")
			{
				Shown=true;
				Flags|=ItemFlag.HelpBox;
				// A help box labelled 'Tooltip' becomes MenuManager's secondary item; the label
				// must already be set by an earlier line.
				if(Display.Label.Equals("Tooltip", StringComparison.OrdinalIgnoreCase))
				{
					MenuManager.SecondaryItem=this;
				}
			}
			else
			if(cmd=="add")
			{
				SourcePos=Menu.ReadVariableAssignment(text, SourcePos, true);
			}
			else
			if(cmd=="pos")
			{
				Shown=true;
				AlignSet=ParsePosition(text, ref SourcePos, Menu, AlignSet, "Pos");
			}
			else
			if(cmd=="pad")
			{
				SourcePos=Menu.ReadPadding(text, SourcePos, Display.BaseStyle, Display.Label);
			}
			else
			if(cmd=="font")
			{
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				if(cmd.Length>0)
				{
					TextLabel font=Menu.FindFont(cmd);
					if(font!=null)
					{
						// The font's style replaces the base style. The alignment saved beforehand
						// is put back when it was set explicitly, and the font's background image
						// replaces the old one.
						GuiHelper.Alignment AlignX=Display.BaseStyle.HorizontalAlign;
						GuiHelper.Alignment AlignY=Display.BaseStyle.VerticalAlign;
						Display.BaseStyle.CopyStyle(font);
						Display.ActiveStyle=font.FontStyle;
						if(AlignSet)
						{
							Display.BaseStyle.HorizontalAlign=AlignX;
							Display.BaseStyle.VerticalAlign=AlignY;
						}
						if(Display.BaseBackground!=null)
						{
							Display.BaseBackground.Release();
						}
						Display.BaseBackground=font.TextKey.Length>0 ? MenuImage.GetImage(font.TextKey, true, false) : null;
						
						cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
						if(cmd.Length>0)
						{
							if(cmd.Equals("NoChange", StringComparison.OrdinalIgnoreCase))
							{
								Display.Flags|=MenuElement.MenuFlags.NoFontChange;
							}
							else
							if(cmd.Equals("NoSizeChange", StringComparison.OrdinalIgnoreCase))
							{
								Display.Flags|=MenuElement.MenuFlags.NoFontSizeChange;
							}
							else
							if(cmd.Equals("OnlyBgChange", StringComparison.OrdinalIgnoreCase))
							{
								Display.Flags|=MenuElement.MenuFlags.OnlyBgChange;
							}
							else
							{
								Debug.LogWarningFormat("Warning: unknown command '{0}' specified after 'font' {1}\n",cmd,DescribeLocation());
							}
						}
					}
					else
					{
						Debug.LogWarningFormat("Warning: unknown font '{0}' specified {1}\n",cmd,DescribeLocation());
					}
				}
				else
				{
					Debug.LogWarningFormat("Warning: no name specified after 'Font' {0}\n",DescribeLocation());
				}
				// AlignSet turns true even when the font is missing, so a 'font' line always
				// blocks the default-font alignment later.
				AlignSet=true;
			}
			else
			if(cmd=="fontselected")
			{
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				if(cmd.Length>0)
				{
					TextLabel font=Menu.FindFont(cmd);
					if(font!=null)
					{
						// The old selected style's texture is released before a new style is built
						// from the font.
						if(Display.MenuContext!=null && Display.MenuContext.Texture!=null)
						{
							Display.MenuContext.Texture.Release();
						}
						Display.MenuContext=new TextLabel(font);
					}
					else
					{
						Debug.LogWarningFormat("Warning: unknown font '{0}' specified {1}\n",cmd,DescribeLocation());
					}
				}
				else
				{
					Debug.LogWarningFormat("Warning: no name specified after 'FontSelected' {0}\n",DescribeLocation());
				}
			}
			else
			if(cmd=="color")
			{
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				WidgetStyle style=Display.BaseStyle;

				// '#selected' targets the selected style made by 'fontselected'. Without one it
				// warns and falls back to the base style.
				if(cmd.Equals("#selected", StringComparison.OrdinalIgnoreCase))
				{
					if(Display.MenuContext!=null)
					{
						style=Display.MenuContext;
					}
					else
					{
						Debug.LogWarningFormat("Warning: 'Color #Selected' must be specified after 'FontSelected'{0}\n",DescribeLocation());
					}
					cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				}
				if(cmd.Length>0)
				{
					bool HasBorder=false;
					// '.' keeps a colour unchanged. Without a third colour, the border copies the
					// background, so 'Color A B' gives a border equal to A.
					if(cmd!=".")
					{
						style.BackgroundColor=n.CMenu.ParseColorValue(cmd);
					}
					
					cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
					if(cmd.Length>0)
					{
						if(cmd!=".")
						{
							style.TextColor=n.CMenu.ParseColorValue(cmd);
						}
						
						cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
						if(cmd.Length>0)
						{
							if(cmd!=".")
							{
								style.BorderColor=n.CMenu.ParseColorValue(cmd);
							}
							HasBorder=true;
						}
					}
					if(!HasBorder)
					{
						style.BorderColor=style.BackgroundColor;
					}
				}
				else
				{
					Debug.LogWarningFormat("Warning: no color specified after 'Color'{0}\n",DescribeLocation());
				}
			}
			else
			if(cmd=="shadertime")
			{
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				if(cmd.Length>0)
				{
					// The ShaderTime value is stored in Display.Spacing.
					Display.Spacing=Menu.ParseFloat(cmd);
				}
				else
				{
					Debug.LogWarningFormat("Warning: no Time specified after 'ShaderTime' {0}\n",DescribeLocation());
				}
			}
			else
			if(cmd=="rotate")
			{
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				if(cmd.Length>0)
				{
					Display.Rotation=Menu.ParseFloat(cmd);
				}
				else
				{
					Debug.LogWarningFormat("Warning: no angle specified after 'Rotate' {0}\n",DescribeLocation());
				}
			}
			else
			if(cmd=="selected")
			{
				// The menu's slot 0 and focus index point at this item, whose index is the menu's
				// current ItemCount.
				Menu.ItemSlots[0]=this;
				Menu.FocusedItemIndex=Menu.ItemCount;
			}
			else
			if(cmd=="selectedonenter")
			{
				Menu.ReturnItem=this;
			}
			else
			if(cmd=="image")
			{
				SourcePos=ParseImage(text, SourcePos, AlignSet, Menu, false, false);
			}
			else
			if(cmd=="imageex")
			{
				SourcePos=ParseImage(text, SourcePos, AlignSet, Menu, false, true);
			}
			else
			if(cmd=="imagelang")
			{
				SourcePos=ParseImage(text, SourcePos, AlignSet, Menu, true, false);
			}
			else
			if(cmd=="object3d")
			{
				SourcePos=ParseObject3d(text, SourcePos, AlignSet, Menu);
			}
			else
			if(cmd=="timealpha")
			{
				Display.Flags|=MenuElement.MenuFlags.TimeAlpha;
				Display.AnimationTimer=CreateActionList(0);
				SourcePos=Display.AnimationTimer.ParseValueText(text, SourcePos, this, Menu, -2, false);
				SourcePos=Display.AnimationTimer.ParseValueText(text, SourcePos, this, Menu, -2, false);
			}
			else
			if(cmd=="defaultback")
			{
				// Marks this item as the menu's back item (slot 3) and reads the next token into
				// the menu's ScrollOffset.
				Menu.ItemSlots[3]=this;
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				Menu.ScrollOffset=Menu.ParseFloat(cmd);
			}
			else
			if(cmd=="nodefaultback")
			{
				if(Menu.ItemSlots[3]==this)
				{
					Menu.ItemSlots[3]=null;
				}
			}
			else
			if(cmd=="checkbutton")
			{
				if(ControlType!=ItemType.None)
				{
					Debug.LogWarningFormat("Warning: type defined more than once {0}\n",DescribeLocation());
				}
				ControlType=ItemType.CheckButton;
				// CopyAction 0 makes the item's value come from the cfg of its first action with a
				// cfg target.
				CopyAction=0;
				SourcePos=ParseCheckButtonImages(text, SourcePos, "On", "Off", Menu, true);
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				if(cmd.Length>0 && cmd[0]!='!')
				{
					if(GameUtils.StartsWithIgnoreCase(cmd, "#Action", 0))
					{
						// '#Action2' sets CopyAction to 2, counted from 0 by GetActionAt; the copy
						// warnings print it as 3.
						CopyAction=int.Parse(cmd.Substring(7));
					}
					else
					{
						CopyAction=-1;
						string section=MenuManager.PassThrough(cmd);
						cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
						if(cmd.Length==0)
						{
							Debug.LogWarningFormat("Warning: no Name specified for section '{0}' after 'CheckButton' {1}\n",section,DescribeLocation());
						}
						else
						{
							// A section and name pair binds the value list straight to that ini
							// entry, created with 0 if absent, and sets node 1 to 1, so Activate
							// draws state 0 while the entry holds 1.
							ActionList.CurrentEntry=CGameSys.GetOrCreateIniEntry(section, MenuManager.PassThrough(cmd), 0d, true);
							ActionList.SetDouble(1d, 1);	// checked at 1, as a ToggleCfg's second value
						}
					}
					cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				}
				if(cmd.Length>0 && cmd[0]=='!' && cmd.Equals("!NoFontCopy", StringComparison.OrdinalIgnoreCase))
				{
					Flags|=ItemFlag.NoFontCopy;
				}
			}
			else
			if(cmd=="slidebutton" || cmd=="cyclebutton" || cmd=="pressbutton")
			{
				if(ControlType!=ItemType.None)
				{
					Debug.LogWarningFormat("Warning: type defined more than once {0}\n",DescribeLocation());
				}
				if(cmd=="cyclebutton")
				{
					Flags|=ItemFlag.Cycle;
				}
				// Slide and cycle buttons share SlideButton, which gets Reversed at the end; cycle
				// adds Cycle.
				ControlType=cmd=="pressbutton" ? ItemType.PressButton:ItemType.SlideButton;
				CopyAction=0;
				int StartPos=SourcePos;
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				if(cmd.Length>0)
				{
					// A token MenuManager does not take as a value-text mode is re-read from
					// StartPos as the bar and knob image names.
					if(!MenuManager.Instance.TryParseItemType(ref ValueTextMode, cmd))
					{
						SourcePos=ParseCheckButtonImages(text, StartPos, "SlideBar", "SlideButton", Menu, false);
					}
					// Unless the token is '#ImageGiSize', an ImageGi slider lends its own style
					// and bounds to the image item it shows.
					if(ValueTextMode==TextMode.ImageGi && !cmd.Equals("#ImageGiSize", StringComparison.OrdinalIgnoreCase))
					{
						Display.Flags|=MenuElement.MenuFlags.UseOwnSize;
					}
					// IniEntry mode reads the next token as the entry whose key Activate extends
					// with the value index; TextList mode reads a value list as secondary text.
					if(ValueTextMode==TextMode.IniEntry && Display.ValueSource==null)
					{
						cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
						Display.ValueSource=ConfigNode.Create(null);
						Display.ValueSource.Evaluate(cmd, this, Menu);
					}
					else
					if(ValueTextMode==TextMode.TextList && Display.ValueSource==null)
					{
						SourcePos=ParseText(text, SourcePos, Menu, TextTarget.ValueList);
					}
					while(true)
					{
						cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
						if(cmd.Length==0)
						{
							break;
						}
						// Later tokens may set the copy action index or the AbsoluteValue flag;
						// every other token is skipped.
						if(GameUtils.StartsWithIgnoreCase(cmd, "#Action", 0))
						{
							CopyAction=int.Parse(cmd.Substring(7));
						}
						else
						if(GameUtils.StartsWithIgnoreCase(cmd, "!AbsoluteValue", 0))
						{
							Flags|=ItemFlag.AbsoluteValue;
						}
					}
				}
			}
			else
			if(cmd=="vertical")
			{
				Display.Flags|=MenuElement.MenuFlags.Vertical;
			}
			else
			if(cmd=="arrow")
			{
				Display.Flags|=MenuElement.MenuFlags.NoSymbolSelected|MenuElement.MenuFlags.ArrowBack|MenuElement.MenuFlags.ArrowForward;
			}
			else
			if(cmd=="arrowleft" || cmd=="arrowup")
			{
				Display.Flags|=MenuElement.MenuFlags.NoSymbolSelected|MenuElement.MenuFlags.ArrowBack;
			}
			else
			if(cmd=="arrowright" || cmd=="arrowdown")
			{
				Display.Flags|=MenuElement.MenuFlags.NoSymbolSelected|MenuElement.MenuFlags.ArrowForward;
			}
			else
			if(cmd=="invisible")
			{
				Flags|=ItemFlag.Hidden;
			}
			else
			if(cmd.Equals("submenuif", StringComparison.OrdinalIgnoreCase))
			{
				// 'submenuif' adds a ShowIf condition, then parses the submenu name and parameters
				// from the rest of the line.
				SourcePos=ParseShowIf(text, SourcePos, cmd, Menu, false);
				SourcePos=ParseSubMenu(text, SourcePos, cmd, Menu);
			}
			else
			if(cmd=="submenu")
			{
				SourcePos=ParseSubMenu(text, SourcePos, cmd, Menu);
			}
			else
			if(cmd=="showif" || cmd=="showifnot")
			{
				Shown=true;
				SourcePos=ParseShowIf(text, SourcePos, cmd, Menu, cmd=="showifnot");
			}
			else
			if(cmd=="selectableif" || cmd=="selectableifnot")
			{
				Shown=true;
				SourcePos=ParseSelectableIf(text, SourcePos, cmd, Menu, cmd=="selectableifnot");
				Display.Flags|=MenuElement.MenuFlags.SelectableIf;
			}
			else
			if(cmd=="help")
			{
				Flags|=ItemFlag.Help;
			}
			else
			if(cmd=="maxtextpixelperline")
			{
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				// The width is multiplied by an optional second factor, so '300 1.5' gives 450;
				// the closing steps subtract the layout borders.
				Display.MaxLineWidth=Menu.ParseFloat(cmd);
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				if(cmd.Length>0)
				{
					Display.MaxLineWidth*=Menu.ParseFloat(cmd);
				}
			}
			else
			if(cmd=="shrinktomaxpixel")
			{
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				// The width is multiplied by an optional factor; it also sets NoShrink, so the
				// closing steps subtract the borders from it.
				Display.ContentWidth=Menu.ParseFloat(cmd);
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				if(cmd.Length>0)
				{
					Display.ContentWidth*=Menu.ParseFloat(cmd);
				}
				NoShrink=true;
			}
			else
			if(cmd=="noshrink")
			{
				NoShrink=true;
			}
			else
			if(cmd=="noimageselected")
			{
				Display.Flags|=MenuElement.MenuFlags.NoImageSelected;
			}
			else
			if(cmd=="nosymbolselected")
			{
				Display.Flags|=MenuElement.MenuFlags.NoSymbolSelected;
			}
			else
			if(cmd=="symbolselected")
			{
				Display.Flags&=~MenuElement.MenuFlags.NoSymbolSelected;
				Display.BaseStyle.Disabled=false;
			}
			else
			if(cmd=="unselectable")
			{
				Flags|=ItemFlag.Unselectable;
			}
			else
			if(cmd=="life")
			{
				Flags|=ItemFlag.Life;
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				// Seconds become milliseconds, so 2.5 gives 2500; an empty token parses first and
				// warns afterwards.
				LifeTimeMs=Mathf.FloorToInt(Menu.ParseFloat(cmd) * 1000f);
				if(cmd.Length==0)
				{
					Debug.LogWarningFormat("Warning: missing time after 'life' {0}\n",DescribeLocation());
				}
			}
			else
			if(cmd=="onenter")
			{
				// The closing steps give the OnEnter bit to the item and every one of its actions;
				// '!Always' also marks the menu.
				OnEnterSet=true;
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				if(cmd.Equals("!Real", StringComparison.OrdinalIgnoreCase))
				{
					Flags|=ItemFlag.OnEnterRealOnly;
				}
				else
				if(cmd.Equals("!Always", StringComparison.OrdinalIgnoreCase))
				{
					Flags|=ItemFlag.OnEnterAlways;
					Menu.Flags|=n.CMenu.MenuFlags.OnEnterAlways;
				}
				else
				if(cmd.Length>0)
				{
					Debug.LogWarningFormat("Warning: unknown param '{0}' specified after 'OnEnter' {1}\n",cmd,DescribeLocation());
				}
			}
			else
			if(cmd=="onexit")
			{
				// OnExitMode 1 is a plain OnExit, and -1 restricts it to the real-only variant.
				OnExitMode=1;
				cmd=GameUtils.ReadToken(text, ref SourcePos, true, false);
				if(cmd.Equals("!Real", StringComparison.OrdinalIgnoreCase))
				{
					OnExitMode=-1;
				}
				else
				if(cmd.Length>0)
				{
					Debug.LogWarningFormat("Warning: unknown param '{0}' specified after 'OnExit' {1}\n",cmd,DescribeLocation());
				}
			}
			else
			if(cmd=="nosubmenureset")
			{
				Flags|=ItemFlag.NoSubMenuReset;
			}
			else
			if(cmd=="scrolldown")
			{
				Flags|=ItemFlag.ScrollDown;
			}
			else
			if(cmd=="scrollup")
			{
				Flags|=ItemFlag.ScrollUp;
			}
			else
			if(cmd=="break")
			{
				Debug.LogWarningFormat("Break from '{0}' {1} [For Debugging]\n",cmd,DescribeLocation());
			}
			else
			if(cmd=="bg")
			{
				Display.PrimaryLink=ParseBackground(text, ref SourcePos, Menu);
			}
			else
			if(cmd=="bgs")
			{
				Display.SecondaryLink=ParseBackground(text, ref SourcePos, Menu);
				Display.Flags|=MenuElement.MenuFlags.NoSymbolSelected;
			}
			else
			if(cmd=="norenderposupdate")
			{
				Display.Flags|=MenuElement.MenuFlags.NoRenderPosUpdate;
			}
			else
			if(cmd=="activatedbypreviousitem")
			{
				// Gives the previous item, or the named one, an ActivateNext action pointing at
				// this item and marks it ActivatedByNext. This item must have no actions yet, and
				// the target must also have none.
				if(Menu.ItemCount>0)
				{
					if(ActionCount==0)
					{
						string name=GameUtils.ReadToken(text, ref SourcePos, true, false);
						MenuItem previous;
						if(name.Length==0)
						{
							previous=PreviousItem;
						}
						else
						{
							previous=Menu.FindItemByName(name, false, false);
						}
						if(previous==null)
						{
							Debug.LogWarningFormat("Warning: couldn't find item '{0}' specified after '{1}' in item without any action {2}\n",name,cmd,DescribeLocation());
						}
						else
						if(previous.ActionCount==0)
						{
							MenuItem.MenuAction action=previous.AddAction();
							action.Kind=ActionKind.ActivateNext;
							action.Flags=0;
							action.Parameters=CreateActionList(1);
							ConfigNode node=action.Parameters.GetNode(0);
							node.Payload=new Evaluator.ObjectNode(this);
							previous.Flags|=ItemFlag.ActivatedByNext;
						}
						else
						if(previous.ActionCount==1 && previous.LastAction.Kind==ActionKind.ActivateNext)
						{
							Debug.LogWarningFormat("Warning: the previous item has already been referenced by a '{0}' from another item{1}\n",cmd,DescribeLocation());
						}
						else
						{
							Debug.LogWarningFormat("Warning: '{0}' should be specified for a previous item without any action{1}\n",cmd,DescribeLocation());
						}
					}
					else
					{
						Debug.LogWarningFormat("Warning: '{0}' should be specified before any OnAction {1} already has some Actions\n",cmd,DescribeLocation());
					}
				}
				else
				{
					Debug.LogWarningFormat("Warning: '{0}' specified but there's no previous item {1}\n",cmd,DescribeLocation());
				}
			}
			else
			if(cmd=="selectedfrompreviousitem")
			{
				// Adds to this item a SelectFromPrevious action pointing at the previous item.
				// Activate draws this item as selected whenever that item is current, and the item
				// itself becomes unselectable.
				if(Menu.ItemCount>0)
				{
					if(ActionCount==0)
					{
						string name=GameUtils.ReadToken(text, ref SourcePos, true, false);
						MenuItem previous;
						if(name.Length==0)
						{
							previous=PreviousItem;
						}
						else
						{
							previous=Menu.FindItemByName(name, false, false);
						}
						if(previous==null)
						{
							Debug.LogWarningFormat("Warning: couldn't find item '{0}' specified after '{1}' in item without any action {2}\n",name,cmd,DescribeLocation());
						}
						else
						{
							MenuItem.MenuAction action=AddAction();
							action.Kind=ActionKind.SelectFromPrevious;
							action.Flags=0;
							action.Parameters=CreateActionList(1);
							ConfigNode node=action.Parameters.GetNode(0);
							node.Payload=new Evaluator.ObjectNode(previous);
							Flags|=ItemFlag.Unselectable|ItemFlag.SelectedFromPrevious;
							Display.Flags|=MenuElement.MenuFlags.NoSymbolSelected;
						}
					}
					else
					{
						Debug.LogWarningFormat("Warning: '{0}' should be specified before any OnAction {1} already has some Actions\n",cmd,DescribeLocation());
					}
				}
				else
				{
					Debug.LogWarningFormat("Warning: '{0}' specified but there's no previous item {1}\n",cmd,DescribeLocation());
				}
			}
			else
			if(cmd=="connectto3dobject")
			{
				// The segment read by ReadSegment is compiled, and its text form is used later as
				// the scene object name.
				ConnectedObject=Evaluator.Compile(GameUtils.ReadSegment(text, ref SourcePos, true, '\uFFFF', false), null);
			}
			else
			if(cmd=="selectblock")
			{
				while(true)
				{
					// Each following token blocks navigation in one direction; an unknown word
					// warns and the loop goes on.
					string op = GameUtils.ReadToken(text, ref SourcePos, true, false).ToLowerInvariant();
					if(op.Length==0)
					{
						break;
					}
					switch (op)
					{
						case "up":
							Display.Flags |= MenuElement.MenuFlags.BlockUp;
							break;
						case "down":
							Display.Flags |= MenuElement.MenuFlags.BlockDown;
							break;
						case "left":
							Display.Flags |= MenuElement.MenuFlags.BlockLeft;
							break;
						case "right":
							Display.Flags |= MenuElement.MenuFlags.BlockRight;
							break;
						default:
							Debug.LogWarningFormat("Warning: unknown specified direction '{0}' for 'SelectBlock'{1}\n", op, DescribeLocation());
							break;
					}
				}
			}
			else
			{
				Debug.LogWarningFormat("Warning: '{0}' is not a recognized keyword {1}\n",cmd,DescribeLocation());
			}
		}

		// CopiedActionIndex stays -1 unless the copy step below succeeds.
		CopiedActionIndex=-1;
		if(OnEnterSet)
		{
			Flags|=ItemFlag.OnEnter;
			// OnEnter and OnExit give their bit to every action of the item, including actions
			// parsed before the keyword.
			for(MenuItem.MenuAction action=LastAction; action!=null; action=action.Next)
			{
				action.Flags|=ItemFlag.OnEnter;
			}
			if(Display.Label.Length==0)
			{
				Display.Label="OnEnter";
			}
		}
		if(OnExitMode!=0)
		{
			Flags|=ItemFlag.OnExit;
			if(OnExitMode==-1)
			{
				Flags|=ItemFlag.OnExitRealOnly;
			}
			for(MenuItem.MenuAction action=LastAction; action!=null; action=action.Next)
			{
				action.Flags|=ItemFlag.OnExit;
			}
			if(Display.Label.Length==0)
			{
				Display.Label="OnExit";
			}
		}
		// Slide buttons are drawn with FocusedAlt; an action with '!Negative' or '!Positive'
		// clears this in the copy step.
		if(ControlType==ItemType.SlideButton)
		{
			Flags|=ItemFlag.Reversed;
		}
		if(CopyAction!=-1)	// Copy the Cfg reference of an action into the item
		{
			if(CopyAction<ActionCount)
			{
				int FirstIndex=CopyAction;
				MenuItem.MenuAction source=GetActionAt(CopyAction);
				// The scan moves forward from CopyAction to the first action with a cfg target. If
				// none is found, it returns to the requested action, which then warns.
				for(; (source.Flags&ItemFlag.HasCfgTarget)==0 && CopyAction<ActionCount; CopyAction++, source=GetActionAt(CopyAction))
				{
				}
				if(CopyAction==ActionCount)
				{
					CopyAction=FirstIndex;
					source=GetActionAt(CopyAction);
				}
				if((source.Flags&ItemFlag.HasCfgTarget)!=0)
				{
					ConfigAccessor parameters=source.Parameters;
					if((source.Flags&(ItemFlag.Negative|ItemFlag.Positive))!=0)
					{
						Flags&=~ItemFlag.Reversed;
					}
					// The item's value list takes the action's condition, flags, entry and
					// variables, so it reads the same cfg the action writes.
					ActionList.Condition=parameters.Condition;
					ActionList.Flags=parameters.Flags;
					ActionList.CurrentEntry=parameters.CurrentEntry;
					ActionList.LeftVariable=parameters.LeftVariable;
					ActionList.RightVariable=parameters.RightVariable;
					// A NumberCfg list is reduced to its range: values 4 1 9 set node 0 to 1 and
					// node 1 to 9.
					if(source.Kind==ActionKind.NumberCfg)	// Min and max of the values
					{
						int count=source.Parameters.NodeCount;
						float value=source.Parameters.GetFloat(0);
						ActionList.SetDouble(value, 0);
						ActionList.SetDouble(value, 1);
						for(int i=1; i<count; i++)
						{
							value=(float)source.Parameters.GetDouble(i);
							if(value<ActionList.GetDouble(0))
							{
								ActionList.SetDouble(value, 0);
							}
							else
							if(value>ActionList.GetDouble(1))
							{
								ActionList.SetDouble(value, 1);
							}
						}
					}
					else
					{
						// For other kinds, up to three payloads (min, max and step) are assigned
						// to the value list's nodes 0 to 2.
						for(int i=0; i<Mathf.Min(3, parameters.NodeCount); i++)
						{
							ActionList.GetNode(i).Payload=parameters.GetNode(i).Payload;
						}
					}
					CopiedActionIndex=CopyAction;
				}
				else
				{
					Debug.LogWarningFormat("Warning: can't copy Action {0:D} coz it doesn't reference a [Section/Name]; {1}\n",CopyAction+1,DescribeLocation());
				}
			}
			else
			{
				Debug.LogWarningFormat("Warning: can't copy Action {0:D}; only {1:D} Action(s) {2}\n",CopyAction+1,ActionCount,DescribeLocation());
			}
		}
		// LineHeight is scaled by Height, so 1.2 with Height 20 gives 24.
		Display.BaseStyle.LineHeight*=Display.BaseStyle.Height;
		// When all actions are render actions, the item has nothing to trigger, so it becomes
		// unselectable.
		if(RenderActionCount!=0 && RenderActionCount==ActionCount)
		{
			Flags|=ItemFlag.Unselectable;
		}
		if(Display.BaseStyle.Disabled)
		{
			Display.Flags|=MenuElement.MenuFlags.NoSymbolSelected;
		}
		// A plain item with no shown keyword is hidden when it has no actions, or when it has
		// neither text nor skin.
		if(!Shown && ControlType==ItemType.None)
		{
			if(ActionCount==0 || Display.TextSource==null && Display.Skin==null)
			{
				Flags|=ItemFlag.Hidden;
			}
		}
		// Shrinking is switched off through BaseStyle.Visible. A set ContentWidth loses the layout
		// borders and is floored at 0: 300 with MinX 10 and MaxX 10 gives 280.
		if(NoShrink)
		{
			Display.BaseStyle.Visible=false;
			if(Display.ContentWidth!=0f)	// Take border into account
			{
				Display.ContentWidth=Mathf.Max(0f, Display.ContentWidth-(Display.BaseStyle.Layout.MinX+Display.BaseStyle.Layout.MaxX));
			}
		}
		else
		if(Display.Skin!=null && Display.BaseStyle.Visible)
		{
			// A visible skinned item without NoShrink takes its content width from the right edge
			// of its bounds minus the borders.
			Display.ContentWidth=Display.Bounds.xMax-(Display.BaseStyle.Layout.MinX+Display.BaseStyle.Layout.MaxX);
		}
		// Without explicit alignment, and with OptionFlagD on, both axes take the 'Default' font's
		// alignment.
		if(!AlignSet && MenuManager.OptionFlagD)
		{
			TextLabel DefaultFont=Menu.FindFont("Default");
			if(DefaultFont!=null)
			{
				Display.BaseStyle.HorizontalAlign=DefaultFont.HorizontalAlign;
				Display.BaseStyle.VerticalAlign=DefaultFont.VerticalAlign;
			}
		}
		// An item with secondary text shows it even when unselectable, unless SelectableIf
		// controls its state.
		if(Display.HasSecondaryText() && (Display.Flags&MenuElement.MenuFlags.SelectableIf)==0)
		{
			Display.Flags|=MenuElement.MenuFlags.ShowIfUnselectable;
		}
		if(Display.MaxLineWidth!=0f)	// Take border into account
		{
			Display.MaxLineWidth=Mathf.Max(0f, Display.MaxLineWidth-(Display.BaseStyle.Layout.MinX+Display.BaseStyle.Layout.MaxX));
		}
		Finish(DoLayout);
		return SourcePos;
	}

	public void Clear()
	{
		// Releases the images this item owns (skin, hover skin, background and SetImage payloads)
		// and drops links and the 3D object; the other parsed state stays until Reset.
		if(Display.Skin!=null)
		{
			Display.Skin.Release();
			Display.Skin=null;
		}
		if(Display.HoverSkin!=null)
		{
			Display.HoverSkin.Release();
			Display.HoverSkin=null;
		}
		if(Display.BaseBackground!=null)
		{
			Display.BaseBackground.Release();
			Display.BaseBackground=null;
		}
		for(int i=0; i<ActionCount; i++)
		{
			MenuItem.MenuAction action=Actions[i];
			if(action.Kind==ActionKind.SetImage)
			{
				ConfigNode node=action.Parameters.GetNode(0);
				Evaluator.ObjectNode payload=node.Payload as Evaluator.ObjectNode;
				if(payload!=null)
				{
					MenuImage image=payload.Payload as MenuImage;
					image.Release();
				}
			}
		}
		Display.PrimaryLink=null;
		Display.SecondaryLink=null;
		ConnectedObject=null;
		ActionCount=0;
	}

	public void Reset()
	{
		// Returns every parsed field to its default and rebuilds the value list as one list with
		// nodes 0 to 2, ready for a new ParseItem.
		ControlType=ItemType.None;
		BaseControlType=ItemType.None;
		Display.TextSource=null;
		Display.SecondaryTextSource=null;
		Display.Origin.x=Display.Origin.y=0f;
		Display.Bounds.width=Display.Bounds.height=0f;
		Display.ValueSource=Display.FormatValue=null;
		Display.TextOverride=Display.SecondaryTextOverride=null;
		Display.Spacing=0f;
		Display.MaxLineWidth=Display.ContentWidth=Display.Rotation=0f;
		Display.TextExtent=Display.Bounds.position=Vector2.zero;
		SubMenu=null;
		Actions=null;
		ActionCount=0;
		Flags=0;
		LifeTimeMs=0;
		ValueTextMode=TextMode.Value;
		Display.PrimaryLink=null;
		Display.SecondaryLink=null;
		Display.Flags=0;
		Display.NameSource=null;
		ListCount=0;
		ActionList=null;
		AddActionList(3);
	}

	public void Finish(bool DoLayout)
	{
		// A TextList slider whose text holds '{0}' switches to FormattedTextList, which Activate
		// formats with the looked-up value text.
		if(ControlType==ItemType.SlideButton && ValueTextMode==TextMode.TextList && Display.TextSource!=null && Display.TextSource.Texts[0].IndexOf("{0}")!=-1)
		{
			ValueTextMode=TextMode.FormattedTextList;
		}
		Display.BaseStyle.Alignment=WidgetStyle.FontAlign.Default;
		// The GUI font is switched to the item's style for layout, then restored to the saved
		// font.
		BigFontStyle OldFont=GuiHelper.m_Font;
		Display.ActiveStyle.CopyStyle(Display.BaseStyle);
		GuiHelper.SetFont(Display.ActiveStyle);
		// A value with no text of its own is shown through '{0}' with FormatText, except for
		// IniEntry and TextList sliders, which build their text in Activate.
		if(Display.ValueSource!=null && Display.TextSource==null && Display.TextOverride==null && ValueTextMode!=TextMode.IniEntry)
		{
			if(ControlType!=ItemType.SlideButton || ValueTextMode!=TextMode.TextList)
			{
				Display.TextOverride="{0}";
				Display.Flags|=MenuElement.MenuFlags.FormatText;
			}
		}
		if(DoLayout)
		{
			Display.UpdateLayout(null, true);
		}
		GuiHelper.SetFont(OldFont);
		// Hidden or Unselectable items lose Selectable; others with actions gain it. Any item
		// still not selectable then gets Unselectable, so an item with no actions ends up
		// Unselectable.
		if((Flags&(ItemFlag.Hidden|ItemFlag.Unselectable))!=0)
		{
			Flags&=~ItemFlag.Selectable;
		}
		else
		if(ActionCount!=0 && (Flags&ItemFlag.Unselectable)==0)
		{
			Flags|=ItemFlag.Selectable;
		}
		if((Flags&ItemFlag.Selectable)==0)
		{
			Flags|=ItemFlag.Unselectable;
		}
		// Items with state elements or percent-sized skins are marked DynamicLayout.
		if(CheckStates[0]!=null || Display.Skin!=null && (Display.Flags&(MenuElement.MenuFlags.WidthPercent|MenuElement.MenuFlags.HeightPercent))!=0)
		{
			Flags|=ItemFlag.DynamicLayout;
		}
	}

	public string ApplyDisplay(MenuElement element, MenuItem item=null)
	{
		// Activate calls this on MenuManager's editor item to push another element's help text
		// into it.
		return Display.ResolveTarget(element, item);
	}

	public C3dMenuObject GetConnected3dObject(ItemSlot slot=ItemSlot.None, bool b=true)
	{
		// Finds the scene object named by ConnectedObject, adding a C3dMenuObject when the object
		// has none, and caches the result by name in the shared dictionary.
		if(ConnectedObject==null)
		{
			return null;
		}
		if(slot!=ItemSlot.None)
		{
			// With a slot given, MenuManager resolves that slot first, before the name is
			// evaluated.
			MenuManager.ResolveItem(slot, true);
		}
		string name=ConnectedObject.ToText();
		C3dMenuObject obj;
		if(!CGameSys.m_StringToSceneGameObject.TryGetValue(name, out obj))
		{
			GameObject go=GameObject.Find(name);
			if(go!=null)
			{
				obj=go.GetComponent<C3dMenuObject>();
				if(obj==null)
				{
					obj=go.AddComponent<C3dMenuObject>();
				}
				CGameSys.m_StringToSceneGameObject.Add(name, obj);
			}
			else
			if(!MenuManager.IsSwitching)
			{
				Debug.LogWarningFormat("Can't find ConnectTo3dObject '{0}'{1}", name, DescribeItem());
				// A miss outside menu switching warns once and caches null, so later calls skip
				// GameObject.Find; during switching nothing is cached and the lookup is tried
				// again next time.
				CGameSys.m_StringToSceneGameObject.Add(name, null);
			}
		}
		return obj;
	}

	// Render the item and handle its selection
	public bool Activate(n.CMenu Menu, Vector2 pos, bool Selected=false, bool DoRender=true)
	{
		// Draws the item for one frame and handles its input. It returns false when OnRender
		// actions fail or the current menu changed during the submenu's frame. Help items draw
		// nothing while the help entry is 0. Text fields are saved first and restored at the end,
		// because value text is written into Display each frame.
		CurrentItem=this;
		if((Flags&ItemFlag.Help)!=0 && MenuManager.HelpEntry.GetDouble()==0d)
		{
			return true;
		}
		MenuElement element;
		MenuElement.MenuFlags RenderFlags=0;
		float value;
		LangEntry SavedText=Display.TextSource;
		string SavedOverride=Display.TextOverride;
		bool StyleSaved=false;
		string ValueText=null;
		if((Flags&ItemFlag.HelpBox)!=0)
		{
			// A help box registers itself as the editor item. With no text of its own it draws the
			// menu's hover item: that element is saved into TempElement, overwritten with this
			// display, drawn forced, then restored.
			MenuManager.EditorItem=this;
			if(Display.TextSource==null && Menu.HoverItem!=null && DoRender)
			{
				element=Menu.HoverItem.Display;
				TempElement.CopyFrom(element);
				element.CopyFrom(Display);
				element.Render(Menu, pos, MenuElement.MenuFlags.Forced);
				element.CopyFrom(TempElement);
				return true;
			}
		}
		// Variables are resolved before UpdateVisibility reads the condition lists and the value
		// list.
		ActionList.ResolveVariables();
		UpdateVisibility();
		// A visible submenu draws its menu at this item's origin, switching screen mode around the
		// call when it differs, then restores the displayed menu and shrink margins.
		if(ControlType==ItemType.SubMenu)
		{
			if((Flags&ItemFlag.Hidden)==0)
			{
				bool Changed=false;
				if(SubMenu==null)
				{
					SubMenu=MenuManager.FindMenu(ActionList.GetString(0));
					Changed=true;
				}
				if(SubMenu!=null)
				{
					n.CMenu displayed=MenuManager.DisplayedMenu;
					n.CMenu current=MenuManager.CurrentMenu;
					UpdateSubMenu(Changed, Menu);
					// In a non-render pass, when this item is the focused item of its menu, the
					// submenu records that menu as its slot-0 owner.
					if(!DoRender && this==Menu.ItemSlots[0])
					{
						SubMenu.SlotOwners[0]=Menu;
					}
					// The menu changed during UpdateSubMenu, so the rest of this frame is
					// abandoned.
					if(MenuManager.CurrentMenu!=current)
					{
						return false;
					}
					SubMenu.HoverItem=Menu.HoverItem;
					Display.UpdateAnchors();
					bool SwitchScreen=DoRender && MenuManager.CurrentScreenMode!=SubMenu.GetScreenMode();
					if(SwitchScreen)
					{
						MenuManager.ApplyMenuScreen(SubMenu, false);
					}
					SubMenu.ProcessFrame(Display.Origin+pos, Selected, DoRender, true);
					if(SwitchScreen)
					{
						MenuManager.ApplyMenuScreen(Menu, false);
					}
					MenuManager.SetDisplayedMenu(displayed);
					GuiHelper.m_ShrinkLx=displayed.ShrinkLeft;
					GuiHelper.m_ShrinkRx=displayed.ShrinkRight;
					// A visible back item in the submenu makes this item the parent's back item
					// when the parent has none.
					if(Menu.ItemSlots[3]==null && SubMenu.ItemSlots[3]!=null && (SubMenu.ItemSlots[3].Flags&ItemFlag.Hidden)==0)
					{
						Menu.ItemSlots[3]=this;
						Menu.Flags|=n.CMenu.MenuFlags.HasBack;
					}
				}
				else
				if(ActionList.GetDouble(3)==0d)
				{
					Debug.LogWarningFormat("Warning: can't find SubMenu '{0}'{1}\n",ActionList.GetString(0),DescribeState());
				}
				// Node 3 marks the submenu as entered, so the next frame only redisplays it; when
				// hidden, node 3 resets and a later showing enters it again.
				ActionList.SetDouble(1d, 3);
			}
			else
			{
				ActionList.SetDouble(0d, 3);
				// A hidden focused submenu hands focus on through MoveSelection(0).
				if(this==Menu.ItemSlots[0] && Selected)
				{
					MenuManager.CurrentItem=this;
					MenuManager.NavigationMenu=Menu;
					MenuManager.MoveSelection(0);
				}
			}
			return true;
		}
		if((Flags&ItemFlag.Hidden)!=0 || !DoRender)
		{
			// A hidden or non-rendered item that is selected moves the selection on, then restores
			// the displayed menu and shrink margins.
			if(Selected)
			{
				n.CMenu displayed=MenuManager.DisplayedMenu;
				MenuManager.CurrentItem=this;
				MenuManager.NavigationMenu=Menu;
				MenuManager.MoveSelection(0);
				MenuManager.SetDisplayedMenu(displayed);
				GuiHelper.m_ShrinkLx=displayed.ShrinkLeft;
				GuiHelper.m_ShrinkRx=displayed.ShrinkRight;
			}
			return true;
		}
		if((Flags&ItemFlag.Life)!=0)
		{
			// Past its life time the item hides itself for good; Hidden is not cleared again here.
			if(GameUtils.ScaledTime>MenuManager.StartTime+LifeTimeMs*0.001f)
			{
				Flags|=ItemFlag.Hidden;
				return true;
			}
			MenuManager.IsMouseHeld=false;
		}
		// Render-pass actions run before drawing, with RenderPass and OnRender as the filter;
		// their failure ends the frame with false.
		if((Flags&ItemFlag.OnRender)!=0 && !MenuManager.ProcessItemActions(this, ItemSlot.None, 0, ItemFlag.RenderPass|ItemFlag.OnRender, null, 0))
		{
			return false;
		}
		// The hook may take over pointer handling and drawing entirely for this frame.
		if(MenuManager.Instance.HandleItemPointer(this, pos, ref RenderFlags, Selected, Menu))
		{
			return true;
		}
		bool FromPrevious=false;
		if((Flags&ItemFlag.SelectedFromPrevious)!=0)
		{
			// The previous item is stored as node 0 of action 0. While that item is current, this
			// one draws as selected. FromPrevious is true only when it was not selected already,
			// so CurrentItem stays with the other item.
			Evaluator.ObjectNode node=Actions[0].Parameters.GetNode(0).Payload as Evaluator.ObjectNode;
			MenuItem previous=node.Payload as MenuItem;
			if(previous==MenuManager.CurrentItem)
			{
				FromPrevious=!Selected;
				Selected=true;
			}
		}
		if(Selected)
		{
			// Reversed items, slide buttons and SlideCfg items, draw with FocusedAlt instead of
			// Focused.
			if(DoRender && !FromPrevious)
			{
				MenuManager.CurrentItem=this;
			}
			if((Flags&ItemFlag.Reversed)!=0)
			{
				RenderFlags|=MenuElement.MenuFlags.FocusedAlt;
			}
			else
			{
				RenderFlags|=MenuElement.MenuFlags.Focused;
			}
		}
		if((Flags&ItemFlag.Selectable)!=0)
		{
			RenderFlags|=MenuElement.MenuFlags.Selectable;
		}
		int PrevDirection=0;
		int Direction=0;
		// Resolved again because the OnRender actions above may have changed the values.
		ActionList.ResolveVariables();
		bool LayoutDone=false;
		switch(ControlType)
		{
		default:
			if((Display.Flags&MenuElement.MenuFlags.FormatText)!=0)
			{
				RenderFlags|=MenuElement.MenuFlags.Forced;
				// FormatText items rebuild their text each frame from the format and the value:
				// 'Score {0}' with 12 gives 'Score 12'; the end of the call restores the saved
				// text.
				Display.TextOverride=string.Format(Display.GetPrimaryText(), Display.ValueSource.AsDouble());
				Display.TextSource=null;
			}
			element=Display;
			break;
		case ItemType.CheckButton:
			// State 0 is drawn while the value equals node 1, the value the check button stores as
			// checked.
			if(ActionList.GetDouble(-1)==ActionList.GetDouble(1))
			{
				element=CheckStates[0];
			}
			else
			{
				element=CheckStates[1];
			}
			// With a separate state element, the item's own skin is drawn first, or only its
			// anchors updated. The state element is placed after the item's origin and text extent
			// and takes its style unless NoFontCopy is set.
			if(element!=Display)
			{
				if(Display.Skin!=null)
				{
					PrevDirection=Display.Render(Menu, pos, RenderFlags);
				}
				else
				{
					Display.UpdateAnchors();
				}
				pos+=Display.Origin;
				pos+=Display.TextExtent;
				if((Flags&ItemFlag.NoFontCopy)==0)
				{
					element.ActiveStyle=Display.ActiveStyle;
					element.BaseStyle.CopyStyle(Display.BaseStyle);
					element.Flags&=~(MenuElement.MenuFlags.NoFontChange|MenuElement.MenuFlags.NoFontSizeChange|MenuElement.MenuFlags.OnlyBgChange|MenuElement.MenuFlags.NoSymbolSelected);
					element.Flags|=Display.Flags&(MenuElement.MenuFlags.NoFontChange|MenuElement.MenuFlags.NoFontSizeChange|MenuElement.MenuFlags.OnlyBgChange|MenuElement.MenuFlags.NoSymbolSelected);
				}
				element.ActiveStyle.CopyStyle(element.BaseStyle);
				GuiHelper.SetFont(element.ActiveStyle);
				element.UpdateLayout(null, true);
				LayoutDone=true;
			}
			break;
		case ItemType.SlideButton:
		case ItemType.PressButton:
		{
			if(Display.TextSource!=null)
			{
				ValueText=Display.TextSource.GetText(false);
			}
			// The bar is drawn first; the knob then takes the item's style and keeps its own
			// alignment. RenderFlags is cleared, so only the bar gets focus flags.
			if(CheckStates[0]!=null)	// Slide bar and its button
			{
				DebugAssert.Assert(CheckStates[1]!=null, string.Empty);
				Display.UpdateAnchors();
				pos+=Display.Origin;
				element=CheckStates[0];
				element.ActiveStyle=Display.ActiveStyle;
				element.BaseStyle.CopyStyle(Display.BaseStyle);
				element.ActiveStyle.CopyStyle(element.BaseStyle);
				GuiHelper.SetFont(element.ActiveStyle);
				element.UpdateLayout(null, true);
				PrevDirection=element.Render(Menu, pos, RenderFlags);
				if((element.Flags&MenuElement.MenuFlags.Vertical)!=0)
				{
					pos.y-=element.TextExtent.y;
				}
				else
				{
					pos.x-=element.TextExtent.x;
				}
				element=CheckStates[1];
				GuiHelper.Alignment AlignX=element.BaseStyle.HorizontalAlign;
				GuiHelper.Alignment AlignY=element.BaseStyle.VerticalAlign;
				element.ActiveStyle=Display.ActiveStyle;
				element.BaseStyle.CopyStyle(Display.BaseStyle);
				RenderFlags=0;
				element.BaseStyle.HorizontalAlign=AlignX;
				element.BaseStyle.VerticalAlign=AlignY;
				element.ActiveStyle.CopyStyle(element.BaseStyle);
				GuiHelper.SetFont(element.ActiveStyle);
				element.UpdateLayout(null, true);
				LayoutDone=true;
				// The value maps to 0..1 over the range; with AbsDelta, the range is trimmed to
				// whole steps. Min 0, max 10, step 3 give range 9, and value 6 gives 0.67. The
				// knob centre is then offset by 0.67 times bar minus knob size plus half a knob:
				// 120+10 for 200 and 20.
				value=(float)ActionList.GetDouble(-1);
				float min=(float)ActionList.GetDouble(0);
				float range=(float)ActionList.GetDouble(1)-min;
				if(HasAbsoluteDelta())
				{
					float step=(float)ActionList.GetDouble(2);
					if(step!=0f)
					{
						range-=range%step;
					}
				}
				value=Mathf.Clamp01((value-min)/range);
				if((element.Flags&MenuElement.MenuFlags.Vertical)!=0)
				{
					range=CheckStates[1].Bounds.height;
					pos.y+=value*(CheckStates[0].Bounds.height-range)+range*0.5f;
				}
				else
				{
					range=CheckStates[1].Bounds.width;
					pos.x+=value*(CheckStates[0].Bounds.width-range)+range*0.5f;
				}
				MenuElement.SharedScale=value;
			}
			else
			{
				value=(float)ActionList.GetDouble(-1);
				element=Display;
				bool SetText=true;
				// These modes turn the value into a one-based index, 0 meaning not found, then
				// into text or an image name.
				if(ValueTextMode==TextMode.TextList || ValueTextMode==TextMode.FormattedTextList || ValueTextMode==TextMode.Index || ValueTextMode==TextMode.ImageGi || ValueTextMode==TextMode.IniEntry)
				{
					// Index of the value (1 based)
					int index;
					int ActionIdx=CopiedActionIndex;
					if(ActionIdx!=-1 && Actions[ActionIdx].Kind==ActionKind.StringCfg)
					{
						Actions[ActionIdx].Parameters.ResolveVariables();
						// StringCfg keeps its own position in node 1, so the index is that plus
						// one.
						index=Actions[ActionIdx].Parameters.GetInt(1)+1;
					}
					else
					if(ActionIdx!=-1 && Actions[ActionIdx].Kind==ActionKind.NumberCfg)
					{
						// AbsoluteValue takes the rounded value as the index. Otherwise the value
						// is matched against the list within 1e-05: with values 4 1 9 and value 1
						// the index is 2, and an absent value gives 0.
						if((Flags&ItemFlag.AbsoluteValue)!=0)
						{
							index=Mathf.RoundToInt(value);
						}
						else
						{
							Actions[ActionIdx].Parameters.ResolveVariables();
							int count=Actions[ActionIdx].Parameters.NodeCount;
							index=0;
							for(; index<count; index++)
							{
								if(Mathf.Abs((float)Actions[ActionIdx].Parameters.GetDouble(index)-value)<1e-05f)
								{
									break;
								}
							}
							if(index>=count)
							{
								index=0;
							}
							else
							{
								index++;
							}
						}
					}
					else
					if(ActionIdx!=-1 && Actions[ActionIdx].Kind==ActionKind.ToggleCfg)
					{
						// A toggle gives 1 at node 0's value and 2 otherwise; SetCfg and CatCfg
						// give 1 for zero and 2 for nonzero.
						index=value==ActionList.GetDouble(0) ? 1:2;
					}
					else
					if(ActionIdx!=-1 && (Actions[ActionIdx].Kind==ActionKind.SetCfg || Actions[ActionIdx].Kind==ActionKind.CatCfg))
					{
						index=(value!=0f ? 1:0)+1;
					}
					else
					{
						// Step falls back to the full range. Min 0, max 4, step 0 give step 4;
						// value 3 gives scale 0.75 and index 3+1=4, while AbsDelta with step 2
						// gives 1+1=2. An index below 0, or above step when not stepped, becomes
						// 0.
						float step=ActionList.GetFloat(2);
						if(step==0f)
						{
							step=Mathf.Abs(ActionList.GetFloat(1)-ActionList.GetFloat(0));
						}
						MenuElement.SharedScale=(value-ActionList.GetFloat(0))/(ActionList.GetFloat(1)-ActionList.GetFloat(0));
						if((Flags&ItemFlag.AbsoluteValue)!=0)
						{
							index=Mathf.RoundToInt(value);
						}
						else
						{
							bool Stepped=HasAbsoluteDelta();
							if(Stepped)
							{
								index=Mathf.FloorToInt((value-ActionList.GetFloat(0))/Mathf.Abs(step));
							}
							else
							{
								index=Mathf.RoundToInt(step*MenuElement.SharedScale);
							}
							if(index<0 || index>step && !Stepped)
							{
								index=0;
							}
							else
							{
								index++;
							}
						}
					}

					bool TextDone=false;
					// The index minus one is added digit by digit, without carry, to the end of
					// the entry key: 'Slot00' with index 12 becomes 'Slot11'. That entry's text or
					// number becomes the value text, or the raw value when it is absent.
					if(ValueTextMode==TextMode.IniEntry && Display.ValueSource!=null)
					{
						Evaluator.EntryNode entry=Display.ValueSource.Payload as Evaluator.EntryNode;
						if(entry!=null && entry.Lookup.CurrentEntry.Section!=null)
						{
							// Entry name ends with the index
							ConfigAccessor lookup=entry.Lookup;
							TextBuffer.Length=0;
							TextBuffer+=lookup.CurrentEntry.Key;
							int CharIdx=TextBuffer.Length-1;
							index--;
							for(; index>0 && CharIdx>=0; index/=10, CharIdx--)
							{
								TextBuffer.builder[CharIdx]=(char)(TextBuffer.builder[CharIdx]+index%10);
							}
							n.IniFile.CEntry ini=GameUtils.Config.GetEntry(lookup.CurrentEntry.Section.Name, TextBuffer.ToString(), false);
							if(ini==null)
							{
								ValueText+=GameUtils.FormatNumber(value);
							}
							else
							if(!ini.IsParsed() && ini.Value!=null)
							{
								if(ValueText==null || ValueText.Length==0)
								{
									element.TextOverride=ini.Value;
									SetText=false;
								}
								else
								{
									ValueText+=ini.Value;
								}
							}
							else
							if(ValueText!=null)
							{
								ValueText+=GameUtils.FormatNumber(ini.NumericValue);
							}
							else
							{
								ValueText=GameUtils.FormatNumber(ini.NumericValue);
							}
							TextDone=true;
						}
					}
					if(!TextDone)
					{
						// ImageGi adds the index minus one to the label's last two digits:
						// 'Icon00' with index 3 gives 'Icon02'. The menu item of that name is
						// drawn in this item's place, and index 1 leaves the item drawing its own
						// display.
						if(ValueTextMode==TextMode.ImageGi)
						{
							// Item whose name ends with the index
							TextBuffer.Length=0;
							index--;
							if(index!=0)
							{
								TextBuffer+=element.Label;
								int len=TextBuffer.Length;
								if(index>=99)
								{
									if(index>=999)
									{
										index++;
										TextBuffer.builder[len-2]=(char)('0'+index/1000);
										TextBuffer.builder[len-1]=(char)('0'+index/100%10);
										TextBuffer+=(char)('0'+index/10%10);
										TextBuffer+=(char)('0'+index%10);
									}
									else
									{
										index++;
										TextBuffer.builder[len-2]=(char)('0'+index/100);
										TextBuffer.builder[len-1]=(char)('0'+index/10%10);
										TextBuffer+=(char)('0'+index%10);
									}
								}
								else
								{
									TextBuffer.builder[len-1]=(char)(TextBuffer.builder[len-1]+index%10);
									if(TextBuffer.builder[len-1]>'9')
									{
										TextBuffer.builder[len-1]=(char)(TextBuffer.builder[len-1]-10);
										TextBuffer.builder[len-2]++;
									}
									TextBuffer.builder[len-2]=(char)(TextBuffer.builder[len-2]+index/10);
								}
								MenuItem target=Menu.FindItemByName(TextBuffer.ToString(), false, false);
								if(target!=null)
								{
									Display.UpdateAnchors();
									pos+=Display.Origin+Display.TextExtent;
									element=target.Display;
									if((Display.Flags&MenuElement.MenuFlags.SelectableIf)!=0)
									{
										element.Flags|=MenuElement.MenuFlags.SelectableIf;
									}
									if((Display.Flags&MenuElement.MenuFlags.UseOwnSize)!=0)
									{
										SavedStyle.CopyStyle(element.BaseStyle);
										SavedBounds=element.Bounds;
										StyleSaved=true;
										element.BaseStyle.CopyStyle(Display.BaseStyle);
										element.Bounds=Display.Bounds;
									}
								}
								else
								{
									Debug.LogWarningFormat("Warning: can't find Item '{0}' for ImageGI in Item '{1}'\n",TextBuffer.ToString(),element.Label);
								}
							}
							else
							{
								TextBuffer+="00";
							}
						}
						else
						if(ValueTextMode!=TextMode.Index)
						{
							// Localized text whose code ends with the index
							TextBuffer.Length=0;
							// The label's trailing two digits, when its last character is a digit,
							// are added to the index and removed, then two or three digits are
							// appended. 'Mode01' with index 3 looks up 'Mode04', and 'Quality'
							// with index 2 looks up 'Quality02'.
							TextBuffer+=element.Label;
							int len=TextBuffer.Length;
							if(TextBuffer.builder[len-1]>='0' && TextBuffer.builder[len-1]<='9')
							{
								index+=TextBuffer.builder[len-1]-'0'+(TextBuffer.builder[len-2]-'0')*10;
								TextBuffer.Length-=2;
							}
							if(index>=100)
							{
								TextBuffer+=(char)('0'+index/100%10);
							}
							TextBuffer+=(char)('0'+index/10%10);
							TextBuffer+=(char)('0'+index%10);
							string localized=MenuManager.GetLocalizedString(TextBuffer.ToString(), false, false);
							// FormattedTextList passes the looked-up text, or the number when none
							// is found, into the saved item text together with the two bound
							// texts.
							if(ValueTextMode==TextMode.FormattedTextList)
							{
								if(localized==null)
								{
									if(ValueText!=null)
									{
										ValueText+=GameUtils.FormatNumber(value);
									}
									else
									{
										ValueText=GameUtils.FormatNumber(value);
									}
									localized=ValueText;
								}
								element.TextOverride=string.Format(SavedText.GetText(false), localized, element.GetBoundText(0), element.GetBoundText(1));
								SetText=false;
							}
							else
							if(localized==null)
							{
								if(ValueText!=null)
								{
									ValueText+=GameUtils.FormatNumber(value);
								}
								else
								{
									ValueText=GameUtils.FormatNumber(value);
								}
							}
							else
							if(element.ValueSource!=null)
							{
								// With a value source, the looked-up text is used as a format for
								// the two bound texts; an empty value text is replaced by it, and
								// other value text gets it appended.
								element.TextOverride=string.Format(localized, element.GetBoundText(0), element.GetBoundText(1));
								SetText=false;
							}
							else
							if(ValueText==null || ValueText.Length==0)
							{
								element.TextOverride=localized;
								SetText=false;
							}
							else
							{
								ValueText+=localized;
							}
						}
					}
				}
				else
				if(ValueTextMode==TextMode.Percent)
				{
					// Percent of the range, rounded half up: min 0, max 8, value 3 give '38%'.
					ValueText+=string.Format("{0:D}", (int)((value-ActionList.GetDouble(0))*100d/(ActionList.GetDouble(1)-ActionList.GetDouble(0))+0.5));
					ValueText+="%";
				}
				else
				if(ValueTextMode!=TextMode.None)
				{
					int ActionIdx=CopiedActionIndex;
					if(ActionIdx!=-1 && Actions[ActionIdx].Kind==ActionKind.JoyCfg)
					{
						// The joystick number comes from the character right after the section
						// prefix: a '2' there gives 1, and a bare prefix gives -1.
						string section=ActionList.CurrentEntry.Section.Name;
						int joystick=section.Length>CGameSys.es_JoystickSection.Length ? section[CGameSys.es_JoystickSection.Length]-'1':-1;
						ValueText+=MenuElement.DescribeInputBinding(ActionList.CurrentEntry.GetString3(string.Empty, false), joystick);
					}
					else
					if(ActionIdx!=-1 && (Actions[ActionIdx].Kind==ActionKind.KeyCfg || Actions[ActionIdx].Kind==ActionKind.AnyKeyCfg))
					{
						KeyCode key;
						string name=ActionList.GetString(-1);
						int modifier=0;
						// A name ending in a space and a digit from 0 to 5 carries a modifier:
						// 'Space 2' gives 'Space' with modifier 2.
						if(name.Length>2 && name[name.Length-2]==' ')
						{
							char last=name[name.Length-1];
							if(last>='0' && last<='5')
							{
								name=name.Substring(0, name.Length-2);
								modifier=last-'0';
							}
						}
						// A known key name is replaced by the canonical name for its key code
						// before DescribeKey; a key code with no name shows '<KeyNotFound>'.
						if(InputState.KeyCodesByName.TryGetValue(name, out key) && !InputState.NamesByKeyCode.TryGetValue(key, out name))
						{
							name="<KeyNotFound>";
						}
						else
						{
							name=InputState.DescribeKey(name, modifier);
						}
						ValueText+=name;
					}
					else
					{
						ValueText+=ActionList.GetString(-1);
					}
				}
				else
				{
					// With no value text mode, value text is written only when the item has a text
					// source.
					SetText=Display.TextSource!=null;
				}
				if(SetText)
				{
					element.TextOverride=ValueText;
				}
				element.ActiveStyle.CopyStyle(element.BaseStyle);
				GuiHelper.SetFont(element.ActiveStyle);
				element.UpdateLayout(null, true);
				LayoutDone=true;
			}
			break;
		}
		}
		// A link chosen by selection state forces the render when no layout ran this frame; help
		// boxes are always forced.
		MenuElement.ChildLink link=element.SelectLink(Selected);
		if((Flags&ItemFlag.HelpBox)!=0 || !LayoutDone && link!=null)
		{
			RenderFlags|=MenuElement.MenuFlags.Forced;
		}
		Direction=element.Render(Menu, pos, RenderFlags);
		// A nonzero render result from the element or the bar counts as interaction for selectable
		// items and for items activated by the next one.
		if(PrevDirection!=0 || Direction!=0)
		{
			if((Flags&ItemFlag.Selectable)!=0 || (Flags&ItemFlag.ActivatedByNext)!=0)
			{
				bool Activated=true;
				if((Flags&ItemFlag.ActivatedByNext)!=0)
				{
					// The next item is read from node 0 of action 0. It must be visible and
					// selectable. With input allowed, no lock, and the next item focused, the
					// click area is the previous clip rect widened by half the panel on each side:
					// 400 left and right and 300 up and down for an 800 by 600 panel. A pointer
					// inside it blocks activation.
					Evaluator.ObjectNode node=Actions[0].Parameters.GetNode(0).Payload as Evaluator.ObjectNode;
					MenuItem next=node.Payload as MenuItem;
					if((next.Flags&ItemFlag.Selectable)==0 || (next.Flags&ItemFlag.Hidden)!=0)
					{
						Activated=false;
					}
					else
					if(Menu.AllowInput && Menu.ItemSlots[0]==next && !MenuManager.IsLocked)
					{
						Rect area=MenuManager.PreviousClipRect;
						float dx=MenuManager.PanelRect.width*0.5f;
						float dy=MenuManager.PanelRect.height*0.5f;
						area.x-=dx;
						area.width+=dx*2f;
						area.y-=dy;
						area.height+=dy*2f;
						if(area.Contains(MenuManager.LastMousePos))
						{
							Activated=false;
						}
					}
					if(Activated)
					{
						Menu.ItemSlots[1]=next;
					}
				}
				if(Activated)
				{
					bool Entered=false;
					// A pointer action is always triggered. The refresh and navigation direction
					// are skipped when either result is -2, and the bar's direction wins over the
					// knob's.
					MenuManager.TriggerMenuAction(ItemSlot.Pointer, true, ItemSlot.Any, false);
					if(PrevDirection!=-2 && Direction!=-2)
					{
						Entered=MenuManager.TriggerMenuAction(ItemSlot.Refresh, true, ItemSlot.Any, false);
						MenuManager.ResetFocus=true;
						if(Entered)
						{
							MenuManager.RefreshRequested=true;
							MenuManager.ClipRect=MenuElement.HitRect;
							MenuManager.IsLocked=(Flags&ItemFlag.ActivatedByNext)!=0;
						}
						if(PrevDirection!=0)
						{
							MenuManager.NavDirection=PrevDirection;
						}
						else
						{
							MenuManager.NavDirection=Direction;
						}
					}
					if((Flags&ItemFlag.ActivatedByNext)!=0)
					{
						// After triggering, slot 1 points back at this item.
						Menu.ItemSlots[1]=this;
					}
				}
			}
		}
		// The per-frame value text is dropped and the parsed text restored, so the next frame
		// starts from the script's text.
		Display.TextSource=SavedText;
		Display.TextOverride=SavedOverride;
		// A default help message pushes its help text into an editor item that has no text of its
		// own.
		if((Flags&ItemFlag.DefaultHelpMessage)!=0 && Display.HasSecondaryText() && MenuManager.EditorItem!=null && MenuManager.EditorItem.Display.TextSource==null)
		{
			MenuManager.EditorItem.ApplyDisplay(Display, null);
			MenuElement.ActionConsumed=true;
		}
		// A help box with a pending redraw and no help pushed this frame clears its text and the
		// pending item.
		if((Flags&ItemFlag.HelpBox)!=0 && MenuManager.RedrawRequested && !MenuElement.ActionConsumed)
		{
			ClearPending();
		}
		// The borrowed style and bounds go back to the ImageGi target element.
		if(StyleSaved)
		{
			element.BaseStyle.CopyStyle(SavedStyle);
			element.Bounds=SavedBounds;
		}
		if(this==MenuManager.PendingItem && element.HasSecondaryText() && MenuManager.EditorItem!=null)
		{
			// The pending item pushes its help text when it is selectable or shows help while
			// unselectable.
			if((RenderFlags&MenuElement.MenuFlags.Selectable)!=0 || (Display.Flags&MenuElement.MenuFlags.ShowIfUnselectable)!=0)
			{
				MenuManager.EditorItem.ApplyDisplay(element, null);
				MenuElement.ActionConsumed=true;
			}
		}
		return true;
	}

	public void ReleaseResources()
	{
		// Releasing resources is the same as Clear.
		Clear();
	}

	public void ClearPending()
	{
		// Drops the help text shown in this item and clears MenuManager's pending item.
		Display.TextOverride=null;
		Display.TextSource=null;
		MenuManager.PendingItem=null;
	}

	/// <summary>
	/// Shared context that CreateActionList passes by ref to each new ActionContext built for a
	/// list.
	/// </summary>
	public static ActionContext ActionContext=null;
	public static ActionContext ContextBackup=null;
	/// <summary>
	/// Shared empty entry that every new list starts pointing at until a cfg target replaces it.
	/// </summary>
	public static n.IniFile.CEntry EmptyIniEntry=new n.IniFile.CEntry();
	public static ConfigAccessor EmptyParamList=new ConfigAccessor();
	/// <summary>
	/// Scratch objects shared by all items; Activate and ImageGi save into them and restore from
	/// them within one call.
	/// </summary>
	private static readonly MenuElement TempElement=new MenuElement();
	private static TextBuilder TextBuffer=new TextBuilder();
	private static readonly WidgetStyle SavedStyle=new WidgetStyle();

	/// <summary>
	/// State and option bits of the item; UpdateVisibility and Finish recompute Hidden, Selectable
	/// and Unselectable from them.
	/// </summary>
	public ItemFlag Flags;
	public ItemType ControlType;
	public ItemType BaseControlType;
	/// <summary>
	/// Value display mode for slide and press buttons; Finish may switch TextList to
	/// FormattedTextList.
	/// </summary>
	public TextMode ValueTextMode;

	/// <summary>
	/// State and option bits of an item and of its actions. An action with OnRender runs only in the render pass,
	/// whose filter carries that bit too.
	/// </summary>
	[Flags]
	public enum ItemFlag : long
	{
		Hidden = 1L << 0,
		Selectable = 1L << 1,
		Unselectable = 1L << 2,
		RequiresApply = 1L << 3,
		Cycle = 1L << 4,
		AbsDelta = 1L << 5,
		NoMod = 1L << 6,
		Negative = 1L << 7,
		Positive = 1L << 8,
		OnEnter = 1L << 9,
		OnExit = 1L << 10,
		OnEnterAlways = 1L << 11,
		OnEnterRealOnly = 1L << 12,
		OnExitRealOnly = 1L << 13,
		Reversed = 1L << 14,
		RenderPass = 1L << 15,
		Triggered = 1L << 16,
		Update = 1L << 17,
		HasCfgTarget = 1L << 18,
		NoSubMenuReset = 1L << 19,
		Help = 1L << 20,
		HelpBox = 1L << 21,
		DefaultHelpMessage = 1L << 22,
		DynamicLayout = 1L << 23,
		Life = 1L << 24,
		ActivatedByNext = 1L << 25,
		SelectedFromPrevious = 1L << 26,
		AbsoluteValue = 1L << 28,
		NoFontCopy = 1L << 29,
		Floor = 1L << 30,
		Barrier = 1L << 31,
		HideAfterExit = 1L << 32,
		KeepMenu = 1L << 33,
		Pressed = 1L << 34,
		Held = 1L << 35,
		Silent = 1L << 36,
		Analog = 1L << 37,
		ScrollUp = 1L << 38,
		ScrollDown = 1L << 39,
		/// <summary>
		/// OnRender takes bit 27, the gap between SelectedFromPrevious and AbsoluteValue, though it
		/// is listed last.
		/// </summary>
		OnRender = 1L << 27,
	}

	/// <summary>
	/// Control type set by ParseItem keywords or ParseSubMenu; Activate switches its drawing on it,
	/// and None is a plain item.
	/// </summary>
	public enum ItemType
	{
		None,
		CheckButton,
		SlideButton,
		PressButton,
		SubMenu,
	}

	/// <summary>
	/// How a slider or cycle button shows its value: a number, a percent, a text <Label>NN, a formatted text,
	/// another item's image <Label>NN, that image at its size, or an ini entry.
	/// </summary>
	public enum TextMode
	{
		None,
		Value,
		Percent,
		TextList,
		FormattedTextList,
		Index,
		ImageGi,
		IniEntry,
	}

	/// <summary>
	/// Which text ParseText fills; HelpText's format flag is FormatText shifted by its value.
	/// </summary>
	public enum TextTarget
	{
		Text = 0,
		HelpText = 1,
		ValueList = 2,
	}

	/// <summary>
	/// The last three kinds have no command word: ParseItem creates them for onactionif blocks and
	/// for the previous-item keywords.
	/// </summary>
	public enum ActionKind
	{
		None,
		Menu,
		ConfirmBox,
		Exit,
		StartGame,
		StopGame,
		RestartGame,
		MenuBack,
		MenuExit,
		SetCfg,
		ToggleCfg,
		SlideCfg,
		ListCfg,
		NumberCfg,
		StringCfg,
		BoundCfg,
		KeyCfg,
		SetKeyCfg,
		JoyCfg,
		SetJoyCfg,
		TextCfg,
		FileNameCfg,
		EditCfg,
		CycleProfile,
		CycleDemo,
		CatCfg,
		MulAddMulCfg,
		DivCfg,
		GetNbNetworkProvider,
		HostSession,
		GetSessionStatus,
		GetNbHostedGame,
		GetPings,
		CheckNewBuild,
		GetServerList,
		PingServerList,
		ConnectionTest,
		GetStringLang,
		SetStringFormat,
		Print,
		SetLangCfg,
		NamedUsedCfg,
		GiveReputation,
		SetCdKey,
		Register,
		CheckTrial,
		Encrypt,
		Decrypt,
		GetShortcutInfo,
		SetLangCfgRt,
		AnyKeyCfg,
		JoinSession,
		GetListSize,
		GetListEntry,
		SlideVideoHertz,
		SlideVideoSize,
		RestoreCfg,
		SaveCfg,
		Apply,
		RestartSound,
		UpdateFxVolume,
		UpdateMusicVolume,
		UpdateVideo,
		UpdateDisplay,
		UpdateRenderState,
		UpdateControllers,
		UpdateMouse,
		UpdateCursor,
		UpdateProfile,
		UpdateLastHiscore,
		Restart,
		FindBestMode,
		SelectNext,
		GiveUp,
		Select,
		SelectNextVisible,
		SaveIni,
		RestoreIni,
		MenuSave,
		MenuRestore,
		SaveIniSection,
		LoadIniSection,
		SaveAllIniSectionFromRoot,
		LoadAllIniSectionFromRoot,
		GetIniInfo,
		EmitVideoMode,
		EmitVideoDevice,
		ResetHelpText,
		ResetSubMenus,
		Function,
		DoNotSaveSection,
		ResetTime,
		SysOpen,
		DeleteProfile,
		Render,
		CloseSession,
		SetNetworkPort,
		SetNetworkLag,
		GetHostInfo,
		GetServerInfo,
		BanClient,
		StopAction,
		ClearCfg,
		SetMaxChatLine,
		AddChatMessage,
		Pause,
		SetColor,
		SetColorBg,
		SetColorImg,
		SetImage,
		BuzzSound,
		PlaySound,
		InstantRepeat,
		SetAltLanguage,
		Break,
		Crash,
		Log,
		CopyToClipboard,
		SetDefaultShortcuts,
		OpenDataPrivacyUrl,
		UpdateAnalytics,
		HideMouseThisFrame,
		OnActionIf,
		ActivateNext,
		SelectFromPrevious,
	}

	public partial class MenuAction
	{
		public ActionKind Kind;
		public ItemFlag Flags;
		/// <summary>
		/// Values and cfg target of the action, made by CreateActionList; null for kinds that read
		/// nothing.
		/// </summary>
		public ConfigAccessor Parameters;
		/// <summary>
		/// Points to the action parsed before this one; the first parsed action ends the chain with
		/// null.
		/// </summary>
		public MenuItem.MenuAction Next;
		public MenuAction()
		{
		}
	}
}
