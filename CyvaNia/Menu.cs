using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CyvaNia.Sim.Data;
using Godot;

namespace CyvaNia;

/// <summary>Main menu — the game's front door. Wires up the handwritten
/// menu scene: the mission browser lists the shipped missions by category, and a mission button launches
/// it in this window; Options persists to user://settings.cfg and applies.</summary>
public partial class Menu : Control
{
	private const float MenuMargin = 80f;
	private const float MinMissionListHeight = 120f;
	/// <summary>
	/// This is a hard margin per edge, used for the ceilings; MenuMargin is the soft one per edge.
	/// </summary>
	private const float MenuHardMargin = 8f;
	private const int AuditReplayRows = 40;

	/// <summary>
	/// NaN means nothing has been logged yet.
	/// </summary>
	private float _loggedEffectiveScale = float.NaN;

	public override void _Ready()
	{
		// A model-shot launch goes straight to the turntable scene.
		if (System.Environment.GetEnvironmentVariable("CYVANIA_SHOT_MODEL") != null)
		{
			// The scene change is deferred, so the tree is not swapped while this node is still
			// entering it.
			GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, "res://turntable.tscn");
			return;
		}
		bool audit = System.Environment.GetEnvironmentVariable("CYVANIA_UI_AUDIT") != null;
		string browse = System.Environment.GetEnvironmentVariable("CYVANIA_REPLAY_BROWSER");
		// A mission starts straight into the game — the menu is skipped, so one env var is enough to
		// get onto a bridge. Headless runs with no capture need the same skip: left at the menu there
		// is nothing that steps the simulation, and every headless harness would time out instead of
		// running. The audit and replay-browser paths keep their own handling.
		// NetDriver.Requested comes first: a networked boot must never reach the menu even with a
		// mission or a DisplayServer name set.
		if (NetDriver.Requested)
		{
			// Settings and bindings are loaded even though the menu is skipped, so the scene
			// switched to starts with them.
			Settings.Load();
			KeyBindings.Load();
			GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, "res://netdriver.tscn");
			return;
		}
		string envMission = System.Environment.GetEnvironmentVariable("CYVANIA_MISSION");
		// The audit and the replay browser are never treated as a diagnostic launch, even when the
		// headless display server is in use.
		bool diagnosticLaunch = !audit && browse == null
			&& (envMission != null
				|| System.Environment.GetEnvironmentVariable("CYVANIA_CAPTURE_DIR") != null
				|| System.Environment.GetEnvironmentVariable("CYVANIA_REPLAY") != null
				|| Godot.DisplayServer.GetName() == "headless");
		if (diagnosticLaunch)
		{
			Settings.Load();
			KeyBindings.Load();
			// With no mission variable set, whatever SimHost.MissionPath already holds is
			// launched.
			Launch(envMission ?? SimHost.MissionPath);
			return;
		}
		Settings.Load();
		KeyBindings.Load();
		RebuildMissionList();
		GetViewport().SizeChanged += RelayoutForViewport;
		AddVersionStamp();
		GetNode<Button>("Layout/MultiplayerButton").Pressed += () => GetTree().ChangeSceneToFile("res://lobby.tscn");
		GetNode<Button>("Layout/EditorButton").Pressed += () => GetTree().ChangeSceneToFile("res://editor.tscn");
		GetNode<Button>("Layout/Quit").Pressed += () => GetTree().Quit();
		GetNode<Label>("Tip").Text = $"TIP — {KeyBindings.Resolve(RandomTip())}";
		WireOptions();
		WireProfile();
		WireReplays();
		// The first layout runs only after every panel is wired, since the caps measure the
		// panels' rows.
		RelayoutForViewport();
		// The audit runs after wiring, because it presses the real Close buttons.
		if (audit)
		{
			AuditAndQuit();
			return;
		}
		// A replay watch could not begin — say so where the user is, not only in the log.
		string failed = SimHost.FailedReplay;
		if (failed != null)
		{
			// It is cleared, so coming back to the menu later does not report the same failure
			// again.
			SimHost.FailedReplay = null;
			if (browse != null)
			{
				// In browse mode there is no user at the menu, so it exits with code 1 rather than
				// waiting.
				Log.Error($"OBS.2 browse: back at the menu — {failed} could not be played; exit 1");
				GetTree().Quit(1);
				return;
			}
			OpenReplays();
			GetNode<Label>("Replays/Rows/Hint").Text =
				$"Could not play {Path.GetFileName(failed)} — the log says why.";
			return;
		}
		if (browse != null) BrowseAndLaunch(browse);
	}

	/// <summary>Render the menu and its panels at the requested UI scale, check every screen's bounds
	/// with UiAudit against the real layout, and quit — with exit code 1 if any check failed.</summary>
	private async void AuditAndQuit()
	{
		string requested = System.Environment.GetEnvironmentVariable("CYVANIA_UI_AUDIT");
		Vector2 size = UiAudit.ReferenceViewport(requested);
		// The audit changes window settings, and an audit that left them in settings.cfg on someone's
		// machine would replace their own values. A snapshot of the file is taken here and put back
		// once the audit is done with the panels.
		bool configExisted = Godot.FileAccess.FileExists("user://settings.cfg");
		// The snapshot is taken before SetUiScale or any Close handler can write the file.
		byte[] configSnapshot = configExisted ? Godot.FileAccess.GetFileAsBytes("user://settings.cfg") : null;
		Log.Info($"ui-audit: settings — master={Settings.MasterVolume} sfx={Settings.SfxVolume} " +
			$"music={Settings.MusicVolume} ui_scale={Settings.UiScale} " +
			$"window_mode={Settings.WindowMode} " +
			$"window={Settings.WindowWidth}x{Settings.WindowHeight}");

		GetWindow().Size = (Vector2I)size;
		float? scale = UiAudit.RequestedScale(requested);
		if (scale is float s)
		{
			// Watch records only whether changing the UI scale alone raised SizeChanged. It is
			// unhooked after one frame, so later resizes are not counted.
			bool fired = false;
			void Watch() => fired = true;
			GetViewport().SizeChanged += Watch;
			Settings.SetUiScale(s);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			GetViewport().SizeChanged -= Watch;
			Log.Info($"ui-audit: ui_scale={Settings.UiScale} " +
				$"content_scale_factor fired SizeChanged: {fired}");
			// The layout is re-run by hand whatever Watch saw, so the caps never depend on
			// SizeChanged having fired.
			RelayoutForViewport();
		}
		// Two frames pass before measuring, so deferred container sorting after the resize and
		// rescale has run.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

		bool failed = false;
		scale = UiAudit.RequestedScale(requested);
		float requestedScale = scale ?? Settings.UiScale;
		float applied = Settings.AppliedUiScale;
		// The window is sized in physical pixels and the UI in logical ones. A 1920x1080 window at
		// an applied scale of 1.5 should give a 1280x720 logical viewport.
		Vector2 logical = size / applied;
		Vector2 actual = GetViewportRect().Size;
		float factor = GetWindow().ContentScaleFactor;
		// The axes may differ by a sub-pixel: the window is sized in integer logical pixels
		// (size / UiScale) and DisplayServer rounds. One logical pixel across them is scaling.
		bool contract = Mathf.Abs(logical.X - actual.X) <= 1 &&
			Mathf.Abs(logical.Y - actual.Y) <= 1 &&
			Mathf.IsEqualApprox(factor, applied);
		string capped = Mathf.IsEqualApprox(applied, requestedScale)
			? ""
			: $" (capped from {requestedScale})";
		string scaleLog = $"ui-audit: ui-scale — requested {requestedScale}, effective {applied}{capped}, " +
			$"applied {factor}, window {size.X}x{size.Y}, " +
			$"logical viewport {actual.X}x{actual.Y} " +
			$"(expected {logical.X}x{logical.Y})";
		if (contract)
		{
			Log.Info(scaleLog + " OK");
		}
		else
		{
			Log.Error(scaleLog + " FAILED — content_scale_factor is not on the window");
			failed = true;
		}

		// The prefix makes a failing line findable in the CI log grouped under its own screen.
		failed |= AuditScreen("main-menu", this, UiAudit.MainMenu);
		GetNode<PanelContainer>("Options").Visible = true;
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		failed |= AuditScreen("options", this, UiAudit.OptionsPanel);
		// Emitting Pressed runs the real Close handler, so it hides the panel and saves just as a
		// click would.
		GetNode<Button>("Options/Rows/Close").EmitSignal(BaseButton.SignalName.Pressed);
		var controls = GetNode<PanelContainer>("Controls");
		controls.Visible = true;
		RebuildBindingList();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		failed |= AuditScreen("key-bindings", this, UiAudit.ControlsPanel);
		// Each panel is hidden before the next is shown, so no two overlays are measured together.
		controls.Visible = false;
		// A real `user://replays/` is never used as the rows: a working tree keeps real recordings, and
		// writing audit fixtures into it, or deleting them, would destroy history. The panel draws from
		// the same `RebuildReplayList` either way.
		Log.Info($"ui-audit: replays — {ReplayHeader.ScanDirectory(ReplayDirectory).Count} real " +
			$"file(s) in {ReplayDirectory}; auditing a {AuditReplayRows}-row fixture instead");
		var replays = GetNode<PanelContainer>("Replays");
		replays.Visible = true;
		RebuildReplayList(AuditReplayFixture());
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		failed |= AuditScreen("replays", this, UiAudit.ReplaysPanel);
		replays.Visible = false;
		// This must come after the Options Close press above, because that handler calls
		// Settings.Save and writes the audit's values into settings.cfg.
		RestoreConfigSnapshot(configExisted, configSnapshot);
		GetTree().Quit(failed ? 1 : 0);
	}

	/// <summary>Put settings.cfg back the way the audit found it — the snapshot is the point when there
	/// is one; "remove what we wrote" is the fallback when there was no file before.</summary>
	private static void RestoreConfigSnapshot(bool existed, byte[] snapshot)
	{
		// With no file before the run, any settings.cfg present now was written by the audit, so
		// it is deleted.
		if (!existed || snapshot == null)
		{
			if (Godot.FileAccess.FileExists("user://settings.cfg"))
				DirAccess.RemoveAbsolute("user://settings.cfg");
			Log.Info("ui-audit: settings.cfg did not exist before this run — removed the one the audit wrote");
			return;
		}
		// Write mode truncates the file, so the snapshot bytes replace the audit's contents whole.
		using var file = Godot.FileAccess.Open("user://settings.cfg", Godot.FileAccess.ModeFlags.Write);
		if (file == null)
		{
			Log.Error($"ui-audit: could not restore user://settings.cfg " +
				$"({Godot.FileAccess.GetOpenError()}) — it now holds the audit's values, not yours");
			return;
		}
		file.StoreBuffer(snapshot);
		Log.Info($"ui-audit: restored user://settings.cfg ({snapshot.Length} bytes) as found");
	}

	/// <summary>Run one screen's bounds through the real layout and log the verdict.</summary>
	private bool AuditScreen(string name, Node root, UiAudit.Expect[] expected)
	{
		string report = UiAudit.Report(name, root, expected, GetViewportRect().Size);
		// A screen's verdict comes only from the report text: any ordinal "FAILED" in it marks the
		// screen as failed.
		bool bad = report.Contains("FAILED", StringComparison.Ordinal);
		if (bad) Log.Error(report);
		else Log.Info(report);
		return bad;
	}

	private static MissionSpec TryLoadMission(string path)
	{
		try
		{
			return MissionCatalogue.Load(path);
		}
		catch (Exception e)
		{
			Log.Error($"menu: skipping unreadable mission {Path.GetFileName(path)} — {e.Message}");
			return null;
		}
	}

	private void RebuildMissionList()
	{
		var list = GetNode<VBoxContainer>("Layout/Missions/List");
		foreach (Node child in list.GetChildren())
		{
			// RemoveChild first, so the old rows leave the list at once. QueueFree alone would
			// keep them as children until the end of the frame, and the height caps below would
			// still count them.
			list.RemoveChild(child);
			child.QueueFree();
		}
		// Categorised browser: the shipped mission files grouped by their `category`; files whose
		// name starts with '_' are not listed.
		var all = Directory
			.GetFiles(GamePaths.DataPath("missions"), "*.yaml")
			.Where(path => !Path.GetFileName(path).StartsWith('_'))
			.OrderBy(path => path)
			.Select(TryLoadMission)
			.OfType<MissionSpec>()
			.ToList();
		AddMissionGroup(list, "TRAINING", all.Where(m => m.Category == "training"));
		AddMissionGroup(list, "SCENARIOS", all.Where(m => m.Category == "scenario"));
		// The debug missions are marked `category: dev` and are listed only when asked for.
		if (Settings.ShowDevMissions)
			AddMissionGroup(list, "DEV / TEST", all.Where(m => m.Category == "dev"));
		// The toggle lives in the list itself so it is always reachable from the menu.
		var toggle = new CheckBox { Text = "Show dev missions", ButtonPressed = Settings.ShowDevMissions };
		toggle.Modulate = new Color(1, 1, 1, 0.6f);
		// The toggle saves at once. The rebuild removes and frees this checkbox too; QueueFree
		// defers that until after its signal returns.
		toggle.Toggled += on =>
		{
			Settings.SetShowDevMissions(on);
			Settings.Save();
			RebuildMissionList();
		};
		list.AddChild(toggle);
		// The listing only scrolls if its container is capped — otherwise it grows with every
		// shipped mission and the bottom rows become unreachable on a small window.
		CapMissionListHeight();
	}

	/// <summary>Cap the mission list to the room the layout actually has: the rest of the Layout stack
	/// is measured, and the list gets what is left of the viewport after the menu margins, never less
	/// than a usable floor and never more than the viewport minus the hard margins.</summary>
	private void CapMissionListHeight()
	{
		var layout = GetNode<VBoxContainer>("Layout");
		var missions = GetNode<ScrollContainer>("Layout/Missions");
		var list = GetNode<VBoxContainer>("Layout/Missions/List");
		float chrome = StackedHeight(layout, missions);
		// UiScale multiplies every minimum through the viewport; heights are measured in LOGICAL
		// pixels, so the available room must come out the same way at every scale.
		float viewport = LogicalViewportHeight();
		// The soft room has a floor. At a logical height of 720 with chrome 300, avail = 720 - 160
		// - 300 = 260. With chrome 600 it would be -40, which is raised to the 120 floor.
		float avail = Mathf.Max(viewport - 2 * MenuMargin - chrome, MinMissionListHeight);
		float listHeight = Mathf.Min(StackedHeight(list), avail);
		// A ceiling only: no row may leave the window, even when the floor above asks for more.
		listHeight = Mathf.Min(listHeight, Mathf.Max(viewport - 2 * MenuHardMargin - chrome, 0f));
		missions.CustomMinimumSize = new Vector2(0, listHeight);
	}

	/// <summary>The same cap for a centred overlay panel (Rows/Scroll/List): the scroll area gets what
	/// the viewport leaves after the panel's other rows and its stylebox padding, and the panel is
	/// re-centred around its new height.</summary>
	private void CapPanelHeight(string panelPath)
	{
		var panel = GetNode<PanelContainer>(panelPath);
		var rows = GetNode<VBoxContainer>(panelPath + "/Rows");
		var scroll = GetNode<ScrollContainer>(panelPath + "/Rows/Scroll");
		var list = GetNode<VBoxContainer>(panelPath + "/Rows/Scroll/List");
		StyleBox style = panel.GetThemeStylebox("panel");
		float padding = style.GetMargin(Side.Top) + style.GetMargin(Side.Bottom);
		float chrome = StackedHeight(rows, scroll) + padding;
		float viewport = LogicalViewportHeight();
		float avail = Mathf.Max(viewport - 2 * MenuMargin - chrome, MinMissionListHeight);
		float need = StackedHeight(list);
		// A list that measures zero gets the whole room, so the panel does not collapse to its
		// chrome.
		float scrollHeight = need > 0f ? Mathf.Min(need, avail) : avail;
		scrollHeight = Mathf.Min(scrollHeight, Mathf.Max(viewport - 2 * MenuHardMargin - chrome, 0f));
		// Only the height is set; any width from the scene is kept.
		scroll.CustomMinimumSize = new Vector2(scroll.CustomMinimumSize.X, scrollHeight);
		float total = scrollHeight + chrome;
		// The offsets are symmetric about the anchor, so the panel stays centred. A total of 500
		// gives -250 and +250.
		panel.OffsetTop = -total / 2f;
		panel.OffsetBottom = total / 2f;
	}

	private void RelayoutForViewport()
	{
		// The effective scale is applied first, because every cap below measures in logical pixels
		// at the applied scale.
		ApplyEffectiveUiScale();
		CapMissionListHeight();
		CapPanelHeight("Options");
		CapPanelHeight("Controls");
		CapPanelHeight("Replays");
	}

	/// <summary>Apply the largest UI scale up to the requested one at which the menu chrome and one
	/// mission row still fit the window; the requested scale itself stays in the settings.</summary>
	private void ApplyEffectiveUiScale()
	{
		var layout = GetNode<VBoxContainer>("Layout");
		var missions = GetNode<ScrollContainer>("Layout/Missions");
		float chrome = StackedHeight(layout, missions);
		// The Quit button's minimum height stands in for the height of one mission row.
		float firstRow = GetNode<Button>("Layout/Quit").GetCombinedMinimumSize().Y;
		float effective = SettingsSchema.EffectiveUiScale(
			Settings.UiScale,
			GetWindow().Size.Y,
			chrome,
			firstRow,
			MenuHardMargin);
		// The field starts as NaN, and IsEqualApprox with NaN is false, so the first call always
		// logs. After that only a change in the effective scale is logged.
		if (!Mathf.IsEqualApprox(effective, _loggedEffectiveScale))
		{
			_loggedEffectiveScale = effective;
			if (!Mathf.IsEqualApprox(effective, Settings.UiScale))
			{
				Log.Warn(
					$"ui-scale: requested {Settings.UiScale} does not fit a {GetWindow().Size.X}x{GetWindow().Size.Y} window — " +
					$"applying {effective}. Menu chrome needs {chrome} logical px " +
					$"+ {firstRow} for one mission row + {2 * MenuHardMargin} margin " +
					$"= {2 * MenuHardMargin + chrome + firstRow}; at {Settings.UiScale}x " +
					$"the logical viewport is only {GetWindow().Size.Y / Settings.UiScale}. " +
					$"The requested scale is kept and will be used on a window that fits it.");
			}
			else
			{
				Log.Info(
					$"ui-scale: applying requested {effective} " +
					$"({GetWindow().Size.X}x{GetWindow().Size.Y} window, chrome {chrome}, row {firstRow})");
			}
		}
		// This is applied on every call, not only when the logged value changes.
		Settings.ApplyEffectiveUiScale(effective);
	}

	private float LogicalViewportHeight()
	{
		float scale = Settings.AppliedUiScale;
		// If the applied scale is not positive, this falls back to the viewport rect rather than
		// dividing by it.
		return scale > 0f ? GetWindow().Size.Y / scale : GetViewportRect().Size.Y;
	}

	/// <summary>The stack height a box container asks for: each visible child's combined minimum
	/// height plus the box's separation between them. <paramref name="except"/> still counts for the
	/// separation but not for its own height.</summary>
	private static float StackedHeight(VBoxContainer box, Control except = null)
	{
		float height = 0f;
		int visible = 0;
		foreach (Node node in box.GetChildren())
		{
			if (node is not Control child || !child.Visible) continue;
			visible++;
			if (child != except)
				height += child.GetCombinedMinimumSize().Y;
		}
		if (visible <= 1) return height;
		// The excluded child still takes a gap. Three visible children with separation 4 add 8 to
		// the summed heights, and one visible child adds none.
		return height + box.GetThemeConstant("separation") * (visible - 1);
	}

	/// <summary>The build version in the top-right corner and the feedback hint in the bottom-right.</summary>
	private void AddVersionStamp()
	{
		var label = new Label { Text = BuildInfo.Version };
		label.Modulate = new Color(1, 1, 1, 0.75f);
		label.AddThemeFontSizeOverride("font_size", 14);
		AddChild(label);
		label.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopRight, Control.LayoutPresetMode.Minsize, 10);

		var tip = new Label
		{
			Text = KeyBindings.Resolve("{feedback_capture} in-mission saves feedback — zip & send the feedback + replays folders"),
		};
		tip.Modulate = new Color(1, 1, 1, 0.35f);
		tip.TooltipText = ProjectSettings.GlobalizePath("user://feedback/") + "\n" +
			ProjectSettings.GlobalizePath("user://replays/");
		tip.MouseFilter = Control.MouseFilterEnum.Stop; // a Label ignores the mouse; the path needs hover
		tip.AddThemeFontSizeOverride("font_size", 12);
		AddChild(tip);
		tip.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomRight, Control.LayoutPresetMode.Minsize, 8);
	}

	private void AddMissionGroup(VBoxContainer list, string heading, IEnumerable<MissionSpec> missions)
	{
		var group = missions.ToList();
		if (group.Count == 0) return;
		var label = new Label { Text = heading };
		label.Modulate = new Color(1, 1, 1, 0.55f);
		label.AddThemeFontSizeOverride("font_size", 13);
		list.AddChild(label);
		foreach (var mission in group)
		{
			// The launch path is built from the mission id, relative to the data directory.
			var path = $"missions/{mission.Id}.yaml";
			var button = new Button { Text = mission.DisplayName };
			button.Pressed += () => Launch(path);
			list.AddChild(button);
		}
	}

	// ─── The replay browser ─────────────────────────────────────────────────────────────────

	/// <summary>Where recordings live: `user://replays` under Godot's per-platform user-data
	/// directory — the same place feedback goes.</summary>
	private static string ReplayDirectory => ProjectSettings.GlobalizePath("user://replays");

	private void WireReplays()
	{
		var panel = GetNode<PanelContainer>("Replays");
		GetNode<Button>("Layout/ReplaysButton").Pressed += OpenReplays;
		GetNode<Button>("Replays/Rows/Buttons/Close").Pressed += () => panel.Visible = false;
		GetNode<Button>("Replays/Rows/Buttons/OpenFolder").Pressed += () =>
		{
			// The folder may not exist yet on a fresh install — make it first, so the button never
			// does nothing.
			DirAccess.MakeDirRecursiveAbsolute(ReplayDirectory);
			OS.ShellOpen(ReplayDirectory);
		};
	}

	private void OpenReplays()
	{
		GetNode<PanelContainer>("Replays").Visible = true;
		RebuildReplayList(ReplayHeader.ScanDirectory(ReplayDirectory));
	}

	/// <summary>One row per recording: what mission, when, how long. Watch relaunches the mission with
	/// the recording as its driver; the File button reveals it in the OS file manager, so a player can
	/// attach the run itself instead of re-describing it.</summary>
	private void RebuildReplayList(IReadOnlyList<ReplayHeader> replays)
	{
		var list = GetNode<VBoxContainer>("Replays/Rows/Scroll/List");
		foreach (Node child in list.GetChildren())
		{
			list.RemoveChild(child);
			child.QueueFree();
		}
		if (replays.Count == 0)
		{
			list.AddChild(new Label
			{
				Name = "Empty",
				Text = "No replays yet — play a mission and it is recorded here.",
				Modulate = new Color(1, 1, 1, 0.6f),
				HorizontalAlignment = HorizontalAlignment.Center,
			});
		}
		string build = BuildInfo.Version;
		for (int i = 0; i < replays.Count; i++)
		{
			ReplayHeader replay = replays[i];
			// A null reason means the recording can be played.
			string unplayable = replay.CannotPlayReason(MissionShipped);
			// A recording from another build stays listed and is named as such under its row.
			string otherBuild = replay.BuildNote(build);
			var row = new HBoxContainer { Name = $"Row{i}" };
			// The mission name and length take the width the column has; a long line clips.
			var watch = new Button
			{
				Name = "Watch",
				Text = $"{MissionName(replay)}  ·  {RecordedText(replay)}  ·  {replay.LengthText}",
			};
			watch.ClipText = true;
			watch.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			watch.Alignment = HorizontalAlignment.Left;
			// Unplayable rows stay listed with a disabled Watch button, and the reason is shown
			// under them.
			watch.Disabled = unplayable != null;
			watch.TooltipText = $"{Path.GetFileName(replay.Path)}\nbuild {replay.Build ?? "(not recorded)"}" +
				(replay.Verifiable ? "" : "\nno footer — the recording ended early; playback cannot verify it");
			watch.Pressed += () => LaunchReplay(replay);
			row.AddChild(watch);
			var reveal = new Button { Name = "Reveal", Text = "Show file", TooltipText = replay.Path };
			reveal.Pressed += () => OS.ShellShowInFileManager(replay.Path, true);
			row.AddChild(reveal);
			list.AddChild(row);
			// Why a row is off, in the player's own words, on a line under the row.
			string reason = unplayable != null ? "Cannot play: " + unplayable
				: otherBuild != null ? "Other build: " + otherBuild
				: null;
			if (reason != null)
			{
				var note = new Label
				{
					Name = $"Row{i}Status",
					Text = reason,
					// Warmer when it cannot play at all.
					Modulate = unplayable != null ? new Color(1f, 0.5f, 0.4f, 0.9f) : new Color(1f, 0.8f, 0.4f, 0.85f),
					AutowrapMode = TextServer.AutowrapMode.WordSmart,
				};
				note.AddThemeFontSizeOverride("font_size", 12);
				list.AddChild(note);
			}
		}
		GetNode<Label>("Replays/Rows/Hint").Text = replays.Count == 0
			? "Every mission you play is recorded."
			: $"{replays.Count} recorded — newest first. Running build {build}.";
		CapPanelHeight("Replays");
	}

	/// <summary>Whether a recording's mission path is a safe relative path to a mission that ships with
	/// the game — a recording may name any path, and an unchecked one into the data bundle must not be
	/// launched.</summary>
	private static bool MissionShipped(string relative) =>
		ReplayPlayer.UnsafeMissionPathReason(relative) == null
		&& File.Exists(GamePaths.DataPath(relative));

	private readonly Dictionary<string, string> _missionNames = new();

	/// <summary>The mission's own title, read from its YAML and cached — the browser rebuilds on every
	/// open, and `MissionCatalogue.LoadRelative` parses the whole mission each time.</summary>
	private string MissionName(ReplayHeader replay)
	{
		// A header that failed to read shows its file name instead of a mission.
		if (replay.Error != null) return Path.GetFileName(replay.Path);
		// The cache is keyed by mission path. A name that failed to load is cached as its fallback
		// too, so the failure is logged once per path.
		if (_missionNames.TryGetValue(replay.MissionPath, out string known)) return known;
		// An empty mission id falls back to the mission path.
		string name = replay.MissionId.Length > 0 ? replay.MissionId : replay.MissionPath;
		if (MissionShipped(replay.MissionPath))
		{
			try { name = MissionCatalogue.LoadRelative(replay.MissionPath).DisplayName; }
			catch (Exception e)
			{
				Log.Info($"replays: mission name for {replay.MissionPath} unavailable — {e.Message}");
			}
		}
		_missionNames[replay.MissionPath] = name;
		return name;
	}

	/// <summary>The full timestamp is more than the panel needs; the minute is what a person picks a
	/// run by.</summary>
	private static string RecordedText(ReplayHeader replay)
	{
		string stamp = replay.Started;
		return stamp == null ? "date unknown"
			: stamp.Length <= 16 ? stamp : stamp[..16];
	}

	/// <summary>Hand the selected file to the simulation host and take the ordinary mission
	/// route.</summary>
	private void LaunchReplay(ReplayHeader replay)
	{
		Log.Info($"OBS.2: watching {replay.Path} ({replay.MissionPath})");
		// The pending replay is set before the scene change, so the mission scene finds it when it
		// starts.
		SimHost.PendingReplay = replay.Path;
		Launch(replay.MissionPath);
	}

	/// <summary>Play one recorded replay straight from the browser, as a user would — the proof that
	/// the browser rows feed the right recording to the right mission.</summary>
	private async void BrowseAndLaunch(string row)
	{
		OpenReplays();
		// The rebuild queues old children to free — one frame later the rows are the ones played from.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		// A value that is not an integer falls back to row 0.
		if (!int.TryParse(row, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)) index = 0;
		foreach (Node child in GetNode<VBoxContainer>("Replays/Rows/Scroll/List").GetChildren())
		{
			string line = child switch
			{
				HBoxContainer hbox when hbox.GetNodeOrNull<Button>("Watch") is Button button
					=> $"{hbox.Name}: {button.Text}{(button.Disabled ? "  [Watch disabled]" : "")}",
				Label label => $"  {label.Text}",
				_ => null,
			};
			if (line != null) Log.Info($"OBS.2 browse: {line}");
		}
		// Rows are named Row{i} by RebuildReplayList. An index past the last row finds no node.
		var watch = GetNodeOrNull<Button>($"Replays/Rows/Scroll/List/Row{index}/Watch");
		if (watch == null || watch.Disabled)
		{
			Log.Error($"OBS.2 browse: row {index} is {(watch == null ? "not listed" : "marked unplayable")} " +
				$"in {ReplayDirectory}");
			GetTree().Quit(1);
			return;
		}
		Log.Info($"OBS.2 browse: pressing Watch on row {index} — {watch.Text}");
		// Emitting Pressed takes the same LaunchReplay path as a user's click.
		watch.EmitSignal(BaseButton.SignalName.Pressed);
	}

	/// <summary>The `CYVANIA_UI_AUDIT` fixture (`user://replays/` is never touched — see
	/// `AuditAndQuit`): headers shaped like real recordings, every third one from another build so the
	/// status line under a row is part of what is audited.</summary>
	private static List<ReplayHeader> AuditReplayFixture()
	{
		var rows = new List<ReplayHeader>();
		for (int i = 0; i < AuditReplayRows; i++)
			rows.Add(new ReplayHeader
			{
				Path = Path.Combine(ReplayDirectory, $"audit_fixture_{i:00}.jsonl"),
				FormatVersion = i == 2 ? 2 : 1,
				MissionId = "slice_convoy_01",
				MissionPath = "missions/slice_convoy_01.yaml",
				Build = i % 3 == 1 ? "audit-other-build" : BuildInfo.Version,
				Started = "2026-10-15 12:00:00",
				EndTick = 1800 + i * 30,
			});
		return rows;
	}

	public override void _Process(double delta)
	{
		// At 0.25 rad/s, one full turn of the preview takes about 25 s.
		_previewBoat?.RotateY((float)delta * 0.25f);
	}

	// ─── The profile & preview ──────────────────────────────────────────────────────────────

	private string[] _previewVessels = Array.Empty<string>();
	private Node3D _previewBoat;
	private SubViewport _preview;
	private int _previewIndex;

	/// <summary>The vessel roster is whatever vessel yaml ships; a new class needs no menu change.</summary>
	private void WireProfile()
	{
		Profile.Load();
		var panel = GetNode<PanelContainer>("Profile");
		GetNode<Button>("Layout/ProfileButton").Pressed += () => panel.Visible = true;
		// The profile is written only when the panel closes.
		GetNode<Button>("Profile/Rows/Close").Pressed += () => { panel.Visible = false; Profile.Save(); };

		_preview = GetNode<SubViewport>("Profile/Rows/PreviewFrame/Preview");
		_previewVessels = Directory.GetFiles(GamePaths.DataPath("vessels"), "*.yaml")
			.Select(p => Path.GetFileNameWithoutExtension(p))
			.OrderBy(id => id).ToArray();
		GetNode<Button>("Profile/Rows/VesselRow/PrevVessel").Pressed += () => CyclePreviewVessel(-1);
		GetNode<Button>("Profile/Rows/VesselRow/NextVessel").Pressed += () => CyclePreviewVessel(+1);

		var pattern = GetNode<OptionButton>("Profile/Rows/PatternRow/Pattern");
		foreach (string name in Profile.PatternNames) pattern.AddItem(name);
		pattern.Selected = Profile.PatternId;
		pattern.ItemSelected += id => { Profile.PatternId = (int)id; RefreshPreview(); };

		var slant = GetNode<HSlider>("Profile/Rows/SlantRow/Slant");
		slant.Value = Profile.PatternAngle;
		slant.ValueChanged += v => { Profile.PatternAngle = (float)v; RefreshPreview(); };

		var scale = GetNode<HSlider>("Profile/Rows/ScaleRow/Scale");
		scale.Value = Profile.PatternScale;
		scale.ValueChanged += v => { Profile.PatternScale = (float)v; RefreshPreview(); };

		var primary = GetNode<ColorPickerButton>("Profile/Rows/ColorsRow/Primary");
		primary.Color = Profile.PrimaryColor;
		primary.ColorChanged += c => { Profile.PrimaryColor = c; RefreshPreview(); };
		var secondary = GetNode<ColorPickerButton>("Profile/Rows/ColorsRow/Secondary");
		secondary.Color = Profile.SecondaryColor;
		secondary.ColorChanged += c => { Profile.SecondaryColor = c; RefreshPreview(); };

		var insignia = GetNode<OptionButton>("Profile/Rows/InsigniaRow/Insignia");
		foreach (string name in Profile.InsigniaNames) insignia.AddItem(name);
		insignia.Selected = Profile.InsigniaId;
		insignia.ItemSelected += id => { Profile.InsigniaId = (int)id; RefreshPreview(); };

		// If that vessel is not in the roster, the preview starts at the first one in name order.
		_previewIndex = Array.IndexOf(_previewVessels, "uboat_type7"); // a U-boat by default
		if (_previewIndex < 0) _previewIndex = 0;
		CyclePreviewVessel(0);
	}

	/// <summary>Swap the 3D preview vessel (one from the data catalogue), loaded from its packed scene.</summary>
	private void CyclePreviewVessel(int step)
	{
		// C# keeps the sign of the dividend in %, so the sum is wrapped twice. With 5 vessels,
		// index 0 and step -1 give (-1 % 5 + 5) % 5 = 4, the last vessel. Step 0 keeps the index
		// and only reloads.
		_previewIndex = ((_previewIndex + step) % _previewVessels.Length + _previewVessels.Length) % _previewVessels.Length;
		string kind = _previewVessels[_previewIndex];
		GetNode<Label>("Profile/Rows/VesselRow/VesselName").Text = kind;
		// The old boat is only queued to free; the new one is added to the SubViewport at once.
		_previewBoat?.QueueFree();
		_previewBoat = GD.Load<PackedScene>($"res://vessels/{kind}.tscn").Instantiate<Node3D>();
		_preview.AddChild(_previewBoat);

		// The camera sits at a fixed ratio of the boat's size, so every vessel is framed alike.
		var cam = GetNode<Camera3D>("Profile/Rows/PreviewFrame/Preview/PreviewCamera");
		float size = VesselHalfExtent(_previewBoat);
		// With a half extent of 40, d = 60, and the camera sits at (25.2, 13.2, 52.8), looking at
		// a point 1.2 above the origin.
		float d = size * 1.5f;
		cam.LookAtFromPosition(new Vector3(d * 0.42f, d * 0.22f, d * 0.88f), new Vector3(0, 1.2f, 0), Vector3.Up);
		RefreshPreview();
	}

	/// <summary>Half the boat's plan-view extent, from the meshes the scene is actually built of.</summary>
	private static float VesselHalfExtent(Node3D vessel)
	{
		Aabb box = default;
		bool any = false;
		foreach (Node child in vessel.GetChildren())
		{
			if (child is not MeshInstance3D mesh) continue;
			// The mesh's own transform moves its local box into vessel space. Only direct children
			// of the vessel are counted.
			Aabb aabb = mesh.Transform * mesh.GetAabb();
			box = any ? box.Merge(aabb) : aabb;
			any = true;
		}
		// The larger of X and Z is used, so beam or length decides, whichever is longer. With no
		// mesh child, 35 is used.
		return any ? Mathf.Max(box.Size.X, box.Size.Z) / 2 : 35f;
	}

	private void RefreshPreview()
	{
		// The slant row is shown only for patterns that use a slant.
		GetNode<Control>("Profile/Rows/SlantRow").Visible = Profile.PatternHasSlant(Profile.PatternId);
		if (_previewBoat != null) Profile.ApplyTo(_previewBoat);
	}

	private void WireOptions()
	{
		var panel = GetNode<PanelContainer>("Options");
		GetNode<Button>("Layout/OptionsButton").Pressed += () => panel.Visible = true;
		// Single option changes apply at once; settings are written to disk only on Close.
		GetNode<Button>("Options/Rows/Close").Pressed += () => { panel.Visible = false; Settings.Save(); };

		// Display settings change the logical viewport, so every one of them re-runs the layout caps.
		var ui = GetNode<OptionButton>("Options/Rows/Scroll/List/UiScaleRow/UiScale");
		foreach (float scale in SettingsSchema.UiScales) ui.AddItem(SettingsSchema.UiScaleLabel(scale));
		ui.Selected = SettingsSchema.UiScaleIndex(Settings.UiScale);
		ui.ItemSelected += id =>
		{
			// The id indexes UiScales because the items were added in that list's order.
			Settings.SetUiScale(SettingsSchema.UiScales[(int)id]);
			RelayoutForViewport();
		};
		var window = GetNode<OptionButton>("Options/Rows/Scroll/List/WindowModeRow/WindowMode");
		foreach (string mode in SettingsSchema.WindowModes) window.AddItem(SettingsSchema.WindowModeLabel(mode));
		window.Selected = SettingsSchema.WindowModeIndex(Settings.WindowMode);
		window.ItemSelected += id =>
		{
			Settings.SetWindowMode(SettingsSchema.WindowModes[(int)id]);
			RelayoutForViewport();
		};
		var resolution = GetNode<OptionButton>("Options/Rows/Scroll/List/ResolutionRow/Resolution");
		foreach ((int width, int height) in SettingsSchema.Resolutions)
			resolution.AddItem(SettingsSchema.FormatResolution(width, height));
		resolution.Selected = SettingsSchema.ResolutionIndex(Settings.WindowWidth, Settings.WindowHeight);
		resolution.ItemSelected += id =>
		{
			var (width, height) = SettingsSchema.Resolutions[(int)id];
			Settings.SetWindowSize(width, height);
			RelayoutForViewport();
		};

		var volume = GetNode<HSlider>("Options/Rows/Scroll/List/VolumeRow/Volume");
		volume.Value = Settings.MasterVolume;
		volume.ValueChanged += v => Settings.SetMasterVolume((float)v);

		var sfx = GetNode<HSlider>("Options/Rows/Scroll/List/SfxRow/Sfx");
		sfx.Value = Settings.SfxVolume;
		sfx.ValueChanged += v => Settings.SetSfxVolume((float)v);

		// The music bus.
		var music = GetNode<HSlider>("Options/Rows/Scroll/List/MusicRow/Music");
		music.Value = Settings.MusicVolume;
		music.ValueChanged += v => Settings.SetMusicVolume((float)v);

		var stabilized = GetNode<CheckButton>("Options/Rows/Scroll/List/StabilizedSight");
		stabilized.ButtonPressed = Settings.StabilizedSight;
		stabilized.Toggled += on => Settings.SetStabilizedSight(on);

		var enhanced = GetNode<CheckButton>("Options/Rows/Scroll/List/EnhancedHud");
		enhanced.ButtonPressed = Settings.HudEnhanced;
		enhanced.Toggled += on => Settings.SetHudEnhanced(on);

		var autoCenter = GetNode<CheckButton>("Options/Rows/Scroll/List/HelmAutoCenter");
		autoCenter.ButtonPressed = Settings.HelmAutoCenter;
		autoCenter.Toggled += on => Settings.SetHelmAutoCenter(on);

		var helmMouse = GetNode<CheckButton>("Options/Rows/Scroll/List/HelmMouse");
		helmMouse.ButtonPressed = Settings.HelmMouse;
		helmMouse.Toggled += on => Settings.SetHelmMouse(on);

		WireHelmAssist(GetNode<OptionButton>("Options/Rows/Scroll/List/HelmAssistRow/HelmAssist"));

		WireControls();
	}

	/// <summary>The helm behaviour preset as a labelled choice; the labels come from the preset data.</summary>
	private static void WireHelmAssist(OptionButton control)
	{
		foreach (var preset in HelmAssistOptions.Presets) control.AddItem(preset.Label);
		control.Selected = HelmAssistOptions.IndexOf(Settings.HelmAssistPreset);
		control.ItemSelected += id => Settings.SetHelmAssistPreset(HelmAssistOptions.IdAt((int)id));
	}

	private void WireControls()
	{
		var panel = GetNode<PanelContainer>("Controls");
		GetNode<Button>("Options/Rows/KeyBindingsButton").Pressed += () =>
		{
			GetNode<PanelContainer>("Options").Visible = false;
			panel.Visible = true;
			RebuildBindingList();
		};
		GetNode<Button>("Controls/Rows/Buttons/Close").Pressed += () =>
		{
			// A pending listen is ended before the panel hides, so no later key press rebinds
			// unseen.
			CancelListening();
			panel.Visible = false;
			GetNode<PanelContainer>("Options").Visible = true;
		};
		GetNode<Button>("Controls/Rows/Buttons/Reset").Pressed += () =>
		{
			CancelListening();
			KeyBindings.ResetToDefaults();
			// A stale conflict message would no longer apply after the reset.
			GetNode<Label>("Controls/Rows/ConflictLabel").Text = "";
			RebuildBindingList();
		};
	}

	/// <summary>One row per bound action, grouped under their headings: the action's label and a
	/// button showing its key, which starts a rebind when pressed.</summary>
	private void RebuildBindingList()
	{
		var list = GetNode<VBoxContainer>("Controls/Rows/Scroll/List");
		foreach (Node child in list.GetChildren())
		{
			list.RemoveChild(child);
			child.QueueFree();
		}
		foreach (KeyBindingTable.ActionGroup group in KeyBindings.Groups)
		{
			// Actions missing from the InputMap are not drawn, and a group with none drawn loses
			// its heading too.
			var drawn = group.Actions.Where(a => InputMap.HasAction(a.Action)).ToList();
			if (drawn.Count == 0) continue;
			var heading = new Label { Text = group.Heading };
			heading.Modulate = new Color(1, 1, 1, 0.55f);
			heading.AddThemeFontSizeOverride("font_size", 13);
			list.AddChild(heading);
			foreach (var def in drawn)
			{
				var row = new HBoxContainer();
				row.AddChild(new Label { Text = def.Label, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
				var button = new Button
				{
					Text = KeyBindings.KeyLabel(KeyBindings.ReadKey(def.Action)),
					CustomMinimumSize = new Vector2(140, 0),
				};
				button.Pressed += () => BeginListening(def.Action, button);
				row.AddChild(button);
				list.AddChild(row);
			}
		}
		CapPanelHeight("Controls");
	}

	// ── Key rebinding ────────────────────────────────────────────────────────────────────────────────

	private string _listeningAction;
	private Button _listeningButton;

	/// <summary>Press-a-key: the next key press becomes the binding, after the conflict check.
	/// Any listen already pending is ended first.</summary>
	private void BeginListening(string action, Button button)
	{
		// Cancelling first restores the previous row's label when another row is pressed
		// mid-listen.
		CancelListening();
		_listeningAction = action;
		_listeningButton = button;
		button.Text = "press a key…";
		GetNode<Label>("Controls/Rows/ConflictLabel").Text = "";
	}

	/// <summary>End any pending listen and restore the row button's key name, so a button never gets
	/// left on "press a key…".</summary>
	private void CancelListening()
	{
		if (_listeningButton != null && _listeningAction != null)
			_listeningButton.Text = KeyBindings.KeyLabel(KeyBindings.ReadKey(_listeningAction));
		_listeningAction = null;
		_listeningButton = null;
	}

	public override void _Input(InputEvent @event)
	{
		if (_listeningAction == null
			|| @event is not InputEventKey { Pressed: true, Echo: false } key) return;
		// The key is marked handled, so the press does not also reach the menu's focused controls.
		GetViewport().SetInputAsHandled();
		// Bind the PHYSICAL key, not the layout's glyph, so the binding sits on the same key on
		// every keyboard layout.
		Key typed = key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode;
		if (typed == Key.Escape) { CancelListening(); return; } // Escape cancels the capture

		string conflict = KeyBindings.FindConflict(typed, _listeningAction);
		if (conflict != null)
		{
			GetNode<Label>("Controls/Rows/ConflictLabel").Text = KeyBindings.KeyLabel(typed) +
				$" is already bound to \"{ActionLabel(conflict)}\".";
			CancelListening(); // restores the row button's key name
			return;
		}
		KeyBindings.Rebind(_listeningAction, typed);
		// The state is cleared directly, not through CancelListening, because the rebuild below
		// replaces the button anyway.
		_listeningAction = null;
		_listeningButton = null;
		GetNode<Label>("Controls/Rows/ConflictLabel").Text = "";
		RebuildBindingList(); // the new key (and any cleared older one) show on their rows now
	}

	/// <summary>The action's display label, or its id when no group defines it.</summary>
	private static string ActionLabel(string action) =>
		KeyBindings.Groups.SelectMany(g => g.Actions).FirstOrDefault(a => a.Action == action)?.Label ?? action;

	/// <summary>A random tip from the shipped tips that are unlocked by default.</summary>
	public static string RandomTip()
	{
		var tips = TipsLoader.LoadFile(GamePaths.DataPath("tips.yaml"))
			.Tips.Where(t => t.Unlock == "default").ToList();
		// Randi is unsigned, so the remainder falls in 0..Count-1. For example, 7 tips give an
		// index from 0 to 6.
		return tips[(int)(GD.Randi() % tips.Count)].Text;
	}

	/// <summary>Start the given mission in this window.</summary>
	private void Launch(string missionPath)
	{
		SimHost.MissionPath = missionPath;
		// The scene change is deferred, so it happens after the button signal that called this has
		// returned.
		GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, "res://main.tscn");
	}
}
