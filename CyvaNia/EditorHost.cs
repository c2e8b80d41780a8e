using Godot;
using CyvaNia.Sim;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Terrain;

namespace CyvaNia;

/// <summary>Scenario editor root.</summary>
/// <remarks>
/// A spawn palette, a live inspector (heading as compass degrees, AI role,
/// objective flag, radius/height for pads and blocks, delete) and
/// drag-to-move with the mouse for anything on the flat map. Save writes a
/// real missions/*.yaml; PlayTest writes what the editor holds (validated
/// first) to <b>missions/_editor_preview.yaml</b> and runs it. Terrain is
/// terrain_gen-only, shown as a generated height preview.
/// </remarks>
public partial class EditorHost : Node3D {
    /// <summary>The reserved runner slot — underscore-prefixed, so the mission
    /// list never offers it.</summary>
    public const string PreviewPath = "missions/_editor_preview.yaml";

    /// <summary>Static: the editor scene frees itself the moment PlayTest runs,
    /// so a per-instance field would reset to "new" the very frame the preview
    /// mission comes back.</summary>
    private static string? _lastLoadedId;

    /// <summary>
    /// Kind plus Index name a spec entry: Index is its position in that kind's list, and -1 for the
    /// player. Any removal shifts later indices, which is why every delete is followed by
    /// RebuildScene.
    /// </summary>
    private sealed record Entity(string Kind, int Index, Node3D Node);

    private MissionSpec _mission = null!;
    private Dictionary<string, VesselSpec> _vessels = new();
    private Dictionary<string, AircraftSpec> _aircraft = new();
    private readonly List<Entity> _entities = [];
    private Camera3D _camera = null!;
    private Tween? _toastFade;
    private Entity? _selected;
    private bool _dragging;
    /// <summary>Waypoint placement is a mode, not a default click action: the
    /// same mouse clicks select, drag and PLACE in this editor.</summary>
    private bool _placingWaypoint;

    public override void _Ready() {
        _camera = GetNode<Camera3D>("Camera");
        // Data-only specs in the editor instance: no Godot node creation.
        _vessels = Directory.GetFiles(GamePaths.DataPath("vessels"), "*.yaml")
            .Select(VesselLoader.LoadFile).ToDictionary(v => v.Id);
        _aircraft = Directory.GetFiles(GamePaths.DataPath("aircraft"), "*.yaml")
            .Select(AircraftLoader.LoadFile).ToDictionary(a => a.Id);
        BuildPalette();
        WireUi();
        BuildTerrainPanel();
        PopulateMissionList();
        // Precedence: the environment variable, then the last loaded or saved id, then a blank
        // mission.
        string? requested = System.Environment.GetEnvironmentVariable("CYVANIA_MISSION");
        if (requested is not null) {
            LoadMission(requested);
        } else if (_lastLoadedId is not null) {
            LoadMission($"missions/{_lastLoadedId}.yaml");
        } else {
            NewMission();
        }
        Log.Info($"editor OK — mission '{_mission.DisplayName}', {_entities.Count} markers"
            + (_previewField is { } f ? $", terrain preview {f.CountX}x{f.CountY}" : ""));
    }

    private void PopulateMissionList() {
        var picker = GetNode<OptionButton>("Ui/TopBar/MissionPicker");
        picker.Clear();
        picker.AddItem("— load mission —");
        foreach (string path in Directory.GetFiles(GamePaths.DataPath("missions"), "*.yaml").OrderBy(p => p)) {
            string id = Path.GetFileNameWithoutExtension(path);
            // Never list the reserved preview slot.
            if (!id.StartsWith('_')) picker.AddItem(id);
        }
        // A save lists the missions again, so the handler is taken off before it is added.
        picker.ItemSelected -= OnMissionPicked;
        picker.ItemSelected += OnMissionPicked;
    }

    private void OnMissionPicked(long index) {
        // Item 0 is the "load mission" header and loads nothing.
        if (index > 0) LoadMission($"missions/{GetNode<OptionButton>("Ui/TopBar/MissionPicker").GetItemText((int)index)}.yaml");
    }

    private void NewMission() {
        _mission = new MissionSpec {
            Id = "new_mission", Schema = MissionLoader.SupportedSchema, DisplayName = "New Mission",
            Map = new MissionSpec.MapSpec { Size = 8000, SeaState = 1 },
            Player = new MissionSpec.PlayerSpec { Vessel = "uboat_type7", Heading = Mathf.Pi / 2 },
            Objectives = new MissionSpec.ObjectivesSpec { Win = "sink_all_targets", Lose = "player_sunk" },
        };
        RebuildScene();
    }

    private void LoadMission(string relative) {
        _mission = MissionCatalogue.LoadRelative(relative);
        _lastLoadedId = _mission.Id;
        RebuildScene();
    }

    private void Save() {
        string typedName = GetNode<LineEdit>("Ui/TopBar/MissionName").Text.Trim();
        if (typedName.Length > 0) _mission.DisplayName = typedName;
        _mission.Map.SeaState = GetNode<SpinBox>("Ui/TopBar/SeaState").Value;
        // The id is kept unless it is empty or the default, in which case it comes from the
        // display name. Writing it back makes later saves reuse the same file even if the name is
        // changed.
        string id = _mission.Id.Length > 0 && _mission.Id != "new_mission"
            ? _mission.Id : SlugFrom(_mission.DisplayName);
        _mission.Id = id;
        try {
            // The same validation the game loader runs, so a hand-edit in the
            // YAML pane cannot save a mission the game would reject.
            string yaml = MissionWriter.WriteValidated(_mission, MissionCatalogue.Biomes);
            // An existing mission with the same id is overwritten.
            File.WriteAllText(GamePaths.DataPath($"missions/{id}.yaml"), yaml);
            _lastLoadedId = id;
            // Warnings are only reported; they never block a save.
            int warnings = RefreshWarnings();
            Toast(warnings > 0
                ? $"saved missions/{id}.yaml — {warnings} authoring warning(s)"
                : $"saved missions/{id}.yaml");
            PopulateMissionList();
        } catch (DataException error) {
            Toast($"NOT SAVED — {error.Message}");
        }
    }

    private void PlayTest() {
        // PlayTest: write the edited mission to the reserved preview slot and
        // run it. It is validated first — a mission you cannot save should
        // not run.
        try {
            string yaml = MissionWriter.WriteValidated(_mission, MissionCatalogue.Biomes);
            // Only the preview slot is written and _lastLoadedId is unchanged. On return, _Ready
            // reloads missions/{_lastLoadedId}.yaml, or starts a new mission if nothing was loaded
            // or saved.
            File.WriteAllText(GamePaths.DataPath(PreviewPath), yaml);
        } catch (DataException error) {
            Toast($"CANNOT PLAY — {error.Message}");
            return;
        }
        // These are static, so they must be set before the scene change frees this editor.
        SimHost.MissionPath = PreviewPath;
        SimHost.ReturnScene = "res://editor.tscn";   // Esc / SORTIE ends come back here
        GetTree().ChangeSceneToFile("res://main.tscn");
    }

    /// <summary>A file-name-safe mission id from the display name.</summary>
    private static string SlugFrom(string displayName) {
        char[] chars = displayName.ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray();
        // Example: "North Sea Run!" becomes "north_sea_run_" and is trimmed to "north_sea_run".
        // IsLetterOrDigit also keeps non-ASCII letters, and a name with no letters or digits gives
        // "unnamed_mission".
        string slug = new string(chars).Trim('_');
        return slug.Length > 0 ? slug : "unnamed_mission";
    }

    private void RebuildScene() {
        // QueueFree frees the nodes at the end of the frame. The list is cleared at once so
        // picking can never hit a marker that is about to go.
        foreach (Entity old in _entities) old.Node.QueueFree();
        _entities.Clear();
        _selected = null;
        // Only slot 0 is shown and edited. This requires the spec to have at least one player
        // slot.
        MissionSpec.PlayerSpec player = _mission.PlayerSlots[0];
        AddEntity("player", -1, VesselMarker(player.Vessel, isPlayer: true),
            player.X, player.Y, player.Heading);
        for (int i = 0; i < _mission.Spawns.Count; i++) {
            MissionSpec.SpawnSpec spawn = _mission.Spawns[i];
            var (wx, wy) = SpawnWorld(spawn);
            AddEntity("spawn", i, VesselMarker(spawn.Vessel, isPlayer: false), wx, wy, spawn.Heading);
        }
        List<MissionSpec.TerrainSpec> blocks = _mission.Map.Terrain ?? [];
        for (int i = 0; i < blocks.Count; i++) {
            MissionSpec.TerrainSpec block = blocks[i];
            AddEntity("block", i, BlockMarker(block), block.X, block.Y, 0);
        }
        List<MissionSpec.PadSpec> pads = _mission.Map.TerrainGen?.Pads ?? [];
        for (int i = 0; i < pads.Count; i++) {
            AddEntity("pad", i, PadMarker(pads[i]), pads[i].X, pads[i].Y, 0);
        }
        List<MissionSpec.PropSpec> props = _mission.Map.Props ?? [];
        for (int i = 0; i < props.Count; i++) {
            AddEntity("prop", i, PropMarker(props[i]), props[i].X, props[i].Y, 0);
        }
        List<MissionSpec.NavPointSpec> nav = _mission.Map.NavPoints ?? [];
        for (int i = 0; i < nav.Count; i++) {
            AddEntity("nav", i, SimpleMarker(new Color(0.3f, 0.95f, 0.6f), 16f), nav[i].X, nav[i].Y, 0);
        }
        List<MissionSpec.AircraftSpawnSpec> aircraft = _mission.Aircraft ?? [];
        for (int i = 0; i < aircraft.Count; i++) {
            AddEntity("aircraft", i, SimpleMarker(new Color(0.55f, 0.8f, 1f), 12f),
                aircraft[i].X, aircraft[i].Y, aircraft[i].Heading);
        }
        GetNode<LineEdit>("Ui/TopBar/MissionName").Text = _mission.DisplayName;
        GetNode<SpinBox>("Ui/TopBar/SeaState").Value = _mission.Map.SeaState;
        SyncTerrainPanel();
        RefreshTerrainPreview();
        RefreshInspector();
    }

    /// <summary>Rebuild the markers (positions may have moved on the spec side)
    /// but keep the inspector pointed at the same entity.</summary>
    private void RebuildSceneKeepSelection() {
        Entity? was = _selected;
        RebuildScene();
        if (was is not null) {
            // Reselection by Kind and Index holds only while that list's order is unchanged, as it
            // is for the radius, height and regenerate edits that call this.
            _selected = _entities.FirstOrDefault(e => e.Kind == was.Kind && e.Index == was.Index);
            RefreshInspector();
        }
    }

    private void AddEntity(string kind, int index, Node3D node, double x, double y, double heading) {
        // Map (x, y) sits on the sea plane at world (x, 0, -y).
        node.Position = new Vector3((float)x, 0, (float)-y);
        // Heading is stored in radians in the map frame and applied directly as the Y rotation.
        // NewMission's π/2 is compass 0°, north.
        node.Rotation = new Vector3(0, (float)heading, 0);
        AddChild(node);
        _entities.Add(new Entity(kind, index, node));
    }

    /// <summary>The vessel's own scene as its marker, plus a ring on the
    /// player's slot.</summary>
    private Node3D VesselMarker(string specId, bool isPlayer) {
        var scene = GD.Load<PackedScene>($"res://vessels/{specId}.tscn");
        Node3D marker = scene.Instantiate<Node3D>();
        if (isPlayer) {
            // Lifted to y = 1, above the terrain preview plane at 0.5.
            marker.AddChild(new MeshInstance3D {
                Mesh = new TorusMesh { InnerRadius = 55, OuterRadius = 60 },
                Position = new Vector3(0, 1, 0),
                MaterialOverride = Unshaded(new Color(0.4f, 1f, 0.5f, 0.6f)),
            });
        }
        return marker;
    }

    private static Node3D PropMarker(MissionSpec.PropSpec prop) {
        var colour = prop.Type == "buoy" ? new Color(0.85f, 0.25f, 0.1f) : new Color(0.45f, 0.42f, 0.38f);
        // Rocks scale from 30 m by the prop's Scale; buoys are always 8 m.
        float size = prop.Type == "buoy" ? 8f : 30f * (float)prop.Scale;
        return SimpleMarker(colour, size);
    }

    /// <summary>A landing pad: a flat translucent gold disc of the pad's radius
    /// just above its height.</summary>
    private static Node3D PadMarker(MissionSpec.PadSpec pad) {
        var marker = new Node3D();
        marker.AddChild(new MeshInstance3D {
            Mesh = new CylinderMesh { TopRadius = (float)pad.Radius, BottomRadius = (float)pad.Radius,
                Height = 1.5f, RadialSegments = 24 },
            Position = new Vector3(0, (float)pad.Height + 1f, 0),
            MaterialOverride = Unshaded(new Color(1f, 0.75f, 0.2f, 0.45f)),
        });
        return marker;
    }

    /// <summary>A terrain block: a pale translucent column, as wide and as tall
    /// as declared.</summary>
    private static Node3D BlockMarker(MissionSpec.TerrainSpec block) {
        var marker = new Node3D();
        marker.AddChild(new MeshInstance3D {
            Mesh = new CylinderMesh { TopRadius = (float)block.Radius * 0.7f,
                BottomRadius = (float)block.Radius, Height = (float)block.Height, RadialSegments = 12 },
            Position = new Vector3(0, (float)block.Height / 2, 0),
            MaterialOverride = Unshaded(new Color(0.75f, 0.78f, 0.82f, 0.4f)),
        });
        return marker;
    }

    private static Node3D SimpleMarker(Color colour, float size) {
        var marker = new Node3D();
        marker.AddChild(new MeshInstance3D {
            Mesh = new CylinderMesh { TopRadius = size * 0.2f, BottomRadius = size, Height = size, RadialSegments = 7 },
            Position = new Vector3(0, size / 2, 0),
            MaterialOverride = Unshaded(colour),
        });
        return marker;
    }

    private static StandardMaterial3D Unshaded(Color colour) => new() {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = colour.A < 1 ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled,
        AlbedoColor = colour,
    };

    // --- spawn menu, placement, inspector ---

    private void BuildPalette() {
        var palette = GetNode<VBoxContainer>("Ui/Palette/Items");
        foreach (string id in _vessels.Keys.OrderBy(k => k)) {
            AddPaletteButton(palette, $"+ {id}", () => {
                // New vessel spawns start with AI "none" at the camera focus. A refused placement
                // leaves the spawn out of the mission entirely.
                var spawn = new MissionSpec.SpawnSpec { Vessel = id, Ai = "none" };
                if (ApplySpawnPlacement(spawn, _vessels[id], CameraFocus().X, CameraFocus().Y) is null) {
                    Toast($"NOT PLACED — {id} needs land or a pad (that's open water)");
                    return;
                }
                _mission.Spawns.Add(spawn);
                RebuildScene();
            });
        }
        AddPaletteButton(palette, "+ buoy", () => AddProp("buoy"));
        AddPaletteButton(palette, "+ rock", () => AddProp("rock"));
        AddPaletteButton(palette, "+ terrain block", () => {
            (_mission.Map.Terrain ??= []).Add(new MissionSpec.TerrainSpec {
                X = CameraFocus().X, Y = CameraFocus().Y, Radius = 120, Height = 60,
            });
            RebuildScene();
        });
        AddPaletteButton(palette, "+ pad", () => {
            // Pads live inside terrain_gen, so there is nowhere to store one without it.
            if (_mission.Map.TerrainGen is not { } gen) {
                Toast("pads need terrain_gen — tick 'generate terrain' first");
                return;
            }
            (gen.Pads ??= []).Add(new MissionSpec.PadSpec {
                X = CameraFocus().X, Y = CameraFocus().Y, Radius = 60, Height = 2,
            });
            RebuildScene();
        });
        AddPaletteButton(palette, "+ nav point", () => {
            (_mission.Map.NavPoints ??= []).Add(new MissionSpec.NavPointSpec {
                Name = "NAV", X = CameraFocus().X, Y = CameraFocus().Y,
            });
            RebuildScene();
        });
        foreach (string id in _aircraft.Keys.OrderBy(k => k)) {
            AddPaletteButton(palette, $"+ {id}", () => {
                var (x, y) = CameraFocus();
                (_mission.Aircraft ??= []).Add(new MissionSpec.AircraftSpawnSpec {
                    Type = id, X = x, Y = y, Waypoints = [new MissionSpec.WaypointSpec { X = x + 800, Y = y }],
                });
                RebuildScene();
            });
        }
    }

    private void AddProp(string type) {
        (_mission.Map.Props ??= []).Add(new MissionSpec.PropSpec { Type = type, X = CameraFocus().X, Y = CameraFocus().Y });
        RebuildScene();
    }

    private static void AddPaletteButton(VBoxContainer palette, string label, Action onPressed) {
        var button = new Button { Text = label };
        button.Pressed += () => onPressed();
        palette.AddChild(button);
    }

    private void WireUi() {
        GetNode<Button>("Ui/TopBar/New").Pressed += NewMission;
        GetNode<Button>("Ui/TopBar/Save").Pressed += Save;
        GetNode<Button>("Ui/TopBar/Play").Pressed += PlayTest;
        GetNode<Button>("Ui/TopBar/Back").Pressed += () => GetTree().ChangeSceneToFile("res://menu.tscn");
        GetNode<HSlider>("Ui/Inspector/Rows/Heading").ValueChanged += OnHeadingChanged;
        var aiRole = GetNode<OptionButton>("Ui/Inspector/Rows/AiRole");
        foreach (string role in AiRoles) aiRole.AddItem(role);
        aiRole.ItemSelected += OnAiChanged;
        GetNode<SpinBox>("Ui/Inspector/Rows/RadiusBox").ValueChanged += OnRadiusChanged;
        GetNode<SpinBox>("Ui/Inspector/Rows/HeightMBox").ValueChanged += OnHeightMChanged;
        GetNode<CheckBox>("Ui/Inspector/Rows/Objective").Toggled += OnObjectiveToggled;
        // Add waypoint arms placement; the next map click appends a stop to the
        // selected spawn's (or aircraft's) track.
        GetNode<Button>("Ui/Inspector/Rows/AddWaypoint").Pressed +=
            () => { _placingWaypoint = true; Toast("click the map to place a waypoint"); };
        GetNode<Button>("Ui/Inspector/Rows/Delete").Pressed += DeleteSelected;
    }

    /// <summary>A short-lived message that fades out.</summary>
    private void Toast(string message) {
        var label = GetNode<Label>("Ui/Toast");
        label.Text = message;
        // Resetting to opaque lets a label that has already faded show again; it then holds for
        // 2.5 s and fades over 1 s.
        label.Modulate = Colors.White;
        // An earlier toast's fade is stopped so it can't fade this message early.
        _toastFade?.Kill();
        Tween fade = _toastFade = label.CreateTween();
        fade.TweenInterval(2.5);
        fade.TweenProperty(label, "modulate:a", 0f, 1.0);
    }

    private (double X, double Y) CameraFocus() => (_camera.Position.X, -_camera.Position.Z);

    public override void _UnhandledInput(InputEvent @event) {
        if (@event is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left) {
            if (button.Pressed) {
                var at = MouseOnSea(button.Position);
                // A click in waypoint mode only places the waypoint; the selection and drag state
                // are left as they were.
                if (_placingWaypoint) { PlaceWaypoint(at); return; }
                SelectAt(at);
                _dragging = _selected is not null;
            } else {
                if (_dragging) OnDragReleased();
                _dragging = false;
            }
            // A left-button event never reaches the wheel branch below.
            return;
        }
        if (@event is InputEventMouseMotion motion && _dragging && _selected is not null) {
            MoveSelected(MouseOnSea(motion.Position));
            return;
        }
        if (@event is InputEventMouseButton wheel && wheel.Pressed) {
            switch (wheel.ButtonIndex) {
                case MouseButton.WheelUp:
                    // Zoom moves in 200 m steps, clamped to an altitude of 300–6000 m.
                    _camera.Position = new Vector3(_camera.Position.X, Mathf.Max(300, _camera.Position.Y - 200), _camera.Position.Z);
                    break;
                case MouseButton.WheelDown:
                    _camera.Position = new Vector3(_camera.Position.X, Mathf.Min(6000, _camera.Position.Y + 200), _camera.Position.Z);
                    break;
            }
        }
    }

    public override void _Process(double delta) {
        // Arrows pan the overview; speed scales with altitude.
        Vector2 pan = new(
            Input.GetAxis("helm_port", "helm_starboard"),
            Input.GetAxis("telegraph_up", "telegraph_down")   // up = north = -z
        );
        if (pan != Vector2.Zero) {
            // Pan speed is 0.8 × altitude per second, e.g. 800 m/s at 1000 m up, so the
            // screen-space pan rate stays similar across zoom levels.
            float speed = (float)(_camera.Position.Y * 0.8 * delta);
            _camera.Position += new Vector3(pan.X * speed, 0, pan.Y * speed);
        }
    }

    /// <summary>Intersect the cursor ray with the sea plane (y = 0).</summary>
    private (double X, double Y) MouseOnSea(Vector2 screen) {
        Vector3 origin = _camera.ProjectRayOrigin(screen);
        Vector3 normal = _camera.ProjectRayNormal(screen);
        // t scales the ray from the camera origin down to y = 0; with the camera above the sea and
        // looking down, normal.Y is negative and t is positive.
        float t = -origin.Y / normal.Y;
        Vector3 hit = origin + normal * t;
        return (hit.X, -hit.Z);
    }

    /// <summary>Nearest marker in metres (world→map: y is -z), within an
    /// altitude-scaled pick window floored at 120 m.</summary>
    private void SelectAt((double X, double Y) at) {
        Entity? best = null;
        // The window is 120 m plus 5% of camera altitude, e.g. 220 m at 2000 m. It shrinks to each
        // closer hit, so the nearest marker wins and a tie keeps the earlier one.
        double bestDist = 120 + _camera.Position.Y * 0.05;
        foreach (Entity e in _entities) {
            // Picking uses the marker node's position, which for a pad-anchored spawn is already
            // its world position.
            float wx = e.Node.Position.X, wy = -e.Node.Position.Z;
            double d = Math.Sqrt((wx - at.X) * (wx - at.X) + (wy - at.Y) * (wy - at.Y));
            if (d < bestDist) { best = e; bestDist = d; }
        }
        _selected = best;
        RefreshInspector();
    }

    private void MoveSelected((double X, double Y) at) {
        if (_selected is null) return;
        _selected.Node.Position = new Vector3((float)at.X, 0, (float)-at.Y);
        switch (_selected.Kind) {
            case "player": _mission.PlayerSlots[0].X = at.X; _mission.PlayerSlots[0].Y = at.Y; break;
            // The spec is left untouched while the marker follows the cursor, so on a refused drop
            // SpawnWorld still yields the last accepted spot to snap back to.
            case "spawn": break;   // settled by FinalizeSpawnDrag on release
            // Anchored spawns store offsets from this pad, so in the spec they move with it.
            case "pad": _mission.Map.TerrainGen!.Pads![_selected.Index].X = at.X; _mission.Map.TerrainGen.Pads[_selected.Index].Y = at.Y; break;
            case "block": _mission.Map.Terrain![_selected.Index].X = at.X; _mission.Map.Terrain[_selected.Index].Y = at.Y; break;
            case "prop": _mission.Map.Props![_selected.Index].X = at.X; _mission.Map.Props[_selected.Index].Y = at.Y; break;
            case "nav": _mission.Map.NavPoints![_selected.Index].X = at.X; _mission.Map.NavPoints[_selected.Index].Y = at.Y; break;
            case "aircraft": _mission.Aircraft![_selected.Index].X = at.X; _mission.Aircraft[_selected.Index].Y = at.Y; break;
        }
    }

    /// <summary>The drag has ended: settle a dragged spawn against the pads and
    /// terrain it was dropped on, refresh the terrain preview for a moved pad,
    /// and re-run the authoring warnings for a moved block.</summary>
    private void OnDragReleased() {
        if (_selected?.Kind == "spawn") {
            FinalizeSpawnDrag();
            return;
        }
        // A moved pad changes the terrain key and so regenerates the preview, and its anchored
        // spawns' markers move with it. Blocks are not part of the field, so only the warnings
        // need rerunning.
        if (_selected?.Kind is "pad") RebuildSceneKeepSelection();
        else if (_selected?.Kind is "block") RefreshWarnings();
    }

    /// <summary>Settle a dropped spawn: its marker goes where placement put it,
    /// or back to its last valid spot when the drop was refused.</summary>
    private void FinalizeSpawnDrag() {
        MissionSpec.SpawnSpec spawn = _mission.Spawns[_selected!.Index];
        // A spawn whose vessel id has no loaded spec is not settled here.
        if (!_vessels.TryGetValue(spawn.Vessel, out VesselSpec? spec)) return;
        var world = (X: (double)_selected.Node.Position.X, Y: (double)-_selected.Node.Position.Z);
        // The positional pattern matches only a non-null result. Null means the drop was refused
        // and the spawn spec was not changed.
        if (ApplySpawnPlacement(spawn, spec, world.X, world.Y) is var (px, py)) {
            _selected.Node.Position = new Vector3((float)px, 0, (float)-py);
        } else {
            // The spawn was not changed on refusal, so this is the position it had before the
            // drag.
            var (ox, oy) = SpawnWorld(spawn);   // last valid world position
            _selected.Node.Position = new Vector3((float)ox, 0, (float)-oy);
            Toast($"NOT MOVED — {spawn.Vessel} needs land or a pad (that's open water)");
        }
        RefreshWarnings();
        RefreshInspector();
    }

    private void PlaceWaypoint((double X, double Y) at) {
        // The mode is disarmed by any click, including one that finds nothing suitable selected.
        _placingWaypoint = false;
        var wp = new MissionSpec.WaypointSpec { X = at.X, Y = at.Y };
        // Waypoints are appended whatever the spawn's role. OnAiChanged drops them when the role
        // is set to anything but convoy.
        if (_selected?.Kind == "spawn") {
            var spawn = _mission.Spawns[_selected.Index];
            (spawn.Waypoints ??= []).Add(wp);
            Toast("waypoint added");
            return;
        }
        if (_selected?.Kind == "aircraft") {
            // Aircraft spawns always start with one waypoint from the palette, so this list is not
            // lazily created like a spawn's.
            _mission.Aircraft![_selected.Index].Waypoints.Add(wp);
            Toast("waypoint added");
            return;
        }
        Toast("select a convoy spawn or aircraft first");
    }

    private void DeleteSelected() {
        if (_selected is null || _selected.Kind == "player") { Toast("cannot delete the player slot"); return; }
        switch (_selected.Kind) {
            case "spawn": _mission.Spawns.RemoveAt(_selected.Index); break;
            case "prop": _mission.Map.Props!.RemoveAt(_selected.Index); break;
            case "nav": _mission.Map.NavPoints!.RemoveAt(_selected.Index); break;
            case "aircraft": _mission.Aircraft!.RemoveAt(_selected.Index); break;
            case "block": _mission.Map.Terrain!.RemoveAt(_selected.Index); break;
            // Pads go through DeletePad so that spawn anchors to them are re-pointed before the
            // indices shift.
            case "pad": DeletePad(_selected.Index); break;
        }
        RebuildScene();
    }

    /// <summary>Delete a landing pad and keep spawns honest about it: a spawn
    /// anchored to the removed pad drops back to its world position, and every
    /// @pad:N reference above it renumbers to keep pointing at the same pad.</summary>
    private void DeletePad(int index) {
        MissionSpec.TerrainGenSpec gen = _mission.Map.TerrainGen!;
        foreach (MissionSpec.SpawnSpec? spawn in _mission.Spawns) {
            if (spawn.At is null || !spawn.At.StartsWith("pad:")) continue;
            if (!int.TryParse(spawn.At[4..], out int n)) continue;
            if (n == index) {
                (double x, double y) = SpawnWorld(spawn);
                spawn.At = null;
                spawn.X = x;
                spawn.Y = y;
            } else if (n > index) {
                spawn.At = $"pad:{n - 1}";
            }
        }
        gen.Pads!.RemoveAt(index);
        // An emptied list becomes null, so the spec never carries an empty pads list.
        if (gen.Pads.Count == 0) gen.Pads = null;
    }

    private void RefreshInspector() {
        GetNode<PanelContainer>("Ui/Inspector").Visible = _selected is not null;
        if (_selected is null) return;
        var title = GetNode<Label>("Ui/Inspector/Rows/SelTitle");
        var heading = GetNode<HSlider>("Ui/Inspector/Rows/Heading");
        var role = GetNode<OptionButton>("Ui/Inspector/Rows/AiRole");
        var objective = GetNode<CheckBox>("Ui/Inspector/Rows/Objective");
        var radius = GetNode<SpinBox>("Ui/Inspector/Rows/RadiusBox");
        var heightM = GetNode<SpinBox>("Ui/Inspector/Rows/HeightMBox");
        bool isSpawn = _selected.Kind == "spawn";
        // Pads and blocks are the only kinds with a radius and a height, and the only ones without
        // a heading.
        bool isArea = _selected.Kind is "pad" or "block";
        role.Visible = isSpawn;
        objective.Visible = isSpawn;
        GetNode<Button>("Ui/Inspector/Rows/AddWaypoint").Visible = isSpawn || _selected.Kind == "aircraft";
        // Areas (pads, terrain blocks) are circles with radius+height; nothing
        // else carries those fields, and areas have no heading.
        GetNode<Label>("Ui/Inspector/Rows/HeadingLabel").Visible = !isArea;
        heading.Visible = !isArea;
        GetNode<Label>("Ui/Inspector/Rows/RadiusLabel").Visible = isArea;
        radius.Visible = isArea;
        GetNode<Label>("Ui/Inspector/Rows/HeightMLabel").Visible = isArea;
        heightM.Visible = isArea;
        switch (_selected.Kind) {
            case "player":
                title.Text = $"PLAYER — {_mission.PlayerSlots[0].Vessel}";
                // SetValueNoSignal keeps this refresh from firing OnHeadingChanged and writing the
                // value straight back.
                heading.SetValueNoSignal(Compass(_mission.PlayerSlots[0].Heading));
                break;
            case "spawn": {
                MissionSpec.SpawnSpec s = _mission.Spawns[_selected.Index];
                title.Text = s.At is null ? $"{s.Vessel}" : $"{s.Vessel} @ {s.At}";
                heading.SetValueNoSignal(Compass(s.Heading));
                role.Select(Array.IndexOf(AiRoles, s.Ai));
                objective.SetPressedNoSignal(s.ObjectiveTarget);
                break;
            }
            case "prop": title.Text = $"prop: {_mission.Map.Props![_selected.Index].Type}"; break;
            case "nav": title.Text = $"nav: {_mission.Map.NavPoints![_selected.Index].Name}"; break;
            case "aircraft":
                title.Text = $"aircraft: {_mission.Aircraft![_selected.Index].Type}";
                heading.SetValueNoSignal(Compass(_mission.Aircraft[_selected.Index].Heading));
                break;
            case "pad": {
                MissionSpec.PadSpec pad = _mission.Map.TerrainGen!.Pads![_selected.Index];
                title.Text = $"pad {_selected.Index}";
                radius.SetValueNoSignal(pad.Radius);
                heightM.SetValueNoSignal(pad.Height);
                break;
            }
            case "block": {
                MissionSpec.TerrainSpec block = _mission.Map.Terrain![_selected.Index];
                title.Text = "terrain block";
                radius.SetValueNoSignal(block.Radius);
                heightM.SetValueNoSignal(block.Height);
                break;
            }
        }
    }

    /// <summary>Inspector edits of a pad's or block's radius / height — the
    /// inspector refresh itself cannot reach here (it only pushes values with
    /// SetValueNoSignal), so a live edit rebuilds the markers to match.</summary>
    private void OnRadiusChanged(double value) {
        switch (_selected?.Kind) {
            // Marker meshes are sized from the spec when they are built, so the markers must be
            // rebuilt to show the new value.
            case "pad": _mission.Map.TerrainGen!.Pads![_selected.Index].Radius = value; RebuildSceneKeepSelection(); break;
            case "block": _mission.Map.Terrain![_selected.Index].Radius = value; RebuildSceneKeepSelection(); break;
        }
    }

    private void OnHeightMChanged(double value) {
        switch (_selected?.Kind) {
            case "pad": _mission.Map.TerrainGen!.Pads![_selected.Index].Height = value; RebuildSceneKeepSelection(); break;
            case "block": _mission.Map.Terrain![_selected.Index].Height = value; RebuildSceneKeepSelection(); break;
        }
    }

    private void OnHeadingChanged(double compassDegrees) {
        // The inverse of Compass: compass 0° (north) gives π/2 and compass 90° (east) gives 0.
        float heading = Mathf.DegToRad(90f - (float)compassDegrees);
        switch (_selected?.Kind) {
            case "player": _mission.PlayerSlots[0].Heading = heading; break;
            case "spawn": _mission.Spawns[_selected.Index].Heading = heading; break;
            case "aircraft": _mission.Aircraft![_selected.Index].Heading = heading; break;
            default: return;
        }
        _selected.Node.Rotation = new Vector3(0, heading, 0);
    }

    private void OnAiChanged(long index) {
        if (_selected?.Kind != "spawn") return;
        MissionSpec.SpawnSpec spawn = _mission.Spawns[_selected.Index];
        // The index maps straight into AiRoles because WireUi added the items in that array's
        // order.
        string role = AiRoles[(int)index];
        // Instant parity with the loader (which would otherwise reject at
        // load): a static emplacement cannot be ordered anywhere, so escort
        // and convoy are refused for it.
        if (role is "escort" or "convoy" && _vessels.TryGetValue(spawn.Vessel, out VesselSpec? spec)
            && spec.IsEmplacement) {
            Toast($"'{role}' cannot steer a static emplacement — use brawler or none");
            // Re-reading the spec puts the picker back on the role the spawn still has.
            RefreshInspector();
            return;
        }
        spawn.Ai = role;
        // Waypoints are a convoy track only; switching the role away sheds
        // them so a spawn can never silently carry a stale track.
        if (spawn.Ai != "convoy") spawn.Waypoints = null;
    }

    private void OnObjectiveToggled(bool on) {
        if (_selected?.Kind == "spawn") _mission.Spawns[_selected.Index].ObjectiveTarget = on;
    }

    /// <summary>Heading (radians, map frame) → compass degrees (0 = north, clockwise).</summary>
    private static double Compass(double heading) => Mathf.PosMod(90d - Mathf.RadToDeg((float)heading), 360d);

    // --- terrain (terrain_gen section + height preview) ---

    /// <summary>The terrain panel's param rows: key into _terrainParams, label,
    /// and spin range — seeded by BuildTerrainPanel and synced by
    /// SyncTerrainPanel.</summary>
    private static readonly (string Key, string Label, double Min, double Max, double Step)[] TerrainParamRows = [
        ("center_x", "centre x", -50000, 50000, 10),
        ("center_y", "centre y", -50000, 50000, 10),
        ("radius", "radius", 100, 20000, 50),
        ("peak", "peak", 1, 1000, 1),
        ("detail", "detail", 0, 200, 1),
        ("noise_scale", "noise scale", 10, 5000, 10),
        ("octaves", "octaves", 1, 8, 1),
        ("shelf_depth", "shelf depth", 0, 50, 0.5),
        ("shelf_width", "shelf width", 1, 5000, 1),
        ("sea_depth", "sea depth", 1, 1000, 1),
        ("rocks", "rocks", 0, 500, 1),
        ("flora", "flora", 0, 2000, 10),
        ("caldera_depth", "caldera depth", 0, 1000, 0.5),
    ];

    private readonly Dictionary<string, SpinBox> _terrainParams = [];

    /// <summary>Shore-arc warning range: a @pad: spawn with no open water in
    /// this reach has a mountainside between it and the sea.</summary>
    private const double ShoreArcRange = 150;

    /// <summary>The generated height field the preview paints; null without
    /// terrain_gen.</summary>
    private TerrainFieldSnapshot? _previewField;

    /// <summary>The preview's rock scatter, painted as small dark dots.</summary>
    private IReadOnlyList<TerrainPreview.RockPreview> _previewRocks = [];

    /// <summary>What built _previewField/_previewRocks — compared in
    /// RefreshTerrainPreview so it doesn't regenerate on every RebuildScene.</summary>
    private string _previewSpecKey = "";

    private MeshInstance3D? _previewMesh;
    private CheckBox _terrainEnabled = null!;
    private LineEdit _terrainSeed = null!;
    private LineEdit _terrainBiome = null!;

    /// <summary>The side-panel TERRAIN section (terrain_gen only): a generate
    /// checkbox, seed/biome, the param spin boxes, and a Regenerate button.</summary>
    private void BuildTerrainPanel() {
        VBoxContainer rows = GetNode<VBoxContainer>("Ui/TerrainPanel/Scroll/Rows");
        rows.AddChild(new Label { Text = "TERRAIN (terrain_gen)", HorizontalAlignment = HorizontalAlignment.Center });
        _terrainEnabled = new CheckBox { Text = "generate terrain" };
        _terrainEnabled.Toggled += OnTerrainEnabledToggled;
        rows.AddChild(_terrainEnabled);
        // These defaults appear until a mission with terrain_gen is synced into the panel.
        _terrainSeed = AddTerrainTextRow(rows, "seed", "1");
        _terrainBiome = AddTerrainTextRow(rows, "biome", "north_atlantic");
        foreach (var (key, label, min, max, step) in TerrainParamRows) {
            // Explicit bounds: Range defaults MaxValue to 100.
            var spin = new SpinBox { MinValue = min, MaxValue = max, Step = step,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            var row = new HBoxContainer();
            var header = new Label { Text = label, CustomMinimumSize = new Vector2(96, 0) };
            header.Modulate = new Color(1, 1, 1, 0.7f);
            row.AddChild(header);
            row.AddChild(spin);
            rows.AddChild(row);
            _terrainParams[key] = spin;
        }
        var regenerate = new Button { Text = "Regenerate" };
        regenerate.Pressed += OnRegeneratePressed;
        rows.AddChild(regenerate);
    }

    /// <summary>A labelled LineEdit row for the terrain_gen section (mirrors the
    /// param spin rows: one per line).</summary>
    private static LineEdit AddTerrainTextRow(VBoxContainer rows, string label, string initial) {
        var row = new HBoxContainer();
        var header = new Label { Text = label, CustomMinimumSize = new Vector2(96, 0) };
        header.Modulate = new Color(1, 1, 1, 0.7f);
        row.AddChild(header);
        var edit = new LineEdit { Text = initial, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddChild(edit);
        rows.AddChild(row);
        return edit;
    }

    /// <summary>Push the spec's terrain_gen section into the panel's controls.</summary>
    private void SyncTerrainPanel() {
        MissionSpec.TerrainGenSpec? gen = _mission.Map.TerrainGen;
        // No signal, so syncing never runs OnTerrainEnabledToggled and rewrites the spec.
        _terrainEnabled.SetPressedNoSignal(gen is not null);
        // With no terrain_gen the seed, biome and param boxes keep whatever they last showed,
        // either the defaults or the previous mission's values. Ticking the checkbox then adopts
        // those values.
        if (gen is null) return;
        _terrainSeed.Text = gen.Seed.ToString();
        _terrainBiome.Text = gen.Biome;
        // A SpinBox clamps values to its row's Min/Max. The clamped value is what
        // ReadTerrainSpecFromPanel later writes back into the spec.
        foreach ((string key, SpinBox spin) in _terrainParams) spin.SetValueNoSignal(GetTerrainParam(gen.Params, key));
    }

    /// <summary>Read the panel back into a fresh TerrainGenSpec (preserving the
    /// editor-owned pads list). Null when the seed field isn't a parseable
    /// unsigned integer — a toast says so and the panel is left alone.</summary>
    private MissionSpec.TerrainGenSpec? ReadTerrainSpecFromPanel() {
        if (!ulong.TryParse(_terrainSeed.Text.Trim(), out ulong seed)) {
            Toast($"terrain: seed '{_terrainSeed.Text}' is not an unsigned integer");
            return null;
        }
        var gen = new MissionSpec.TerrainGenSpec {
            Seed = seed,
            Biome = _terrainBiome.Text.Trim(),
            Pads = _mission.Map.TerrainGen?.Pads,
        };
        foreach ((string key, SpinBox spin) in _terrainParams) SetTerrainParam(gen.Params, key, spin.Value);
        return gen;
    }

    /// <summary>TerrainGenParamsSpec's fields by panel key.</summary>
    private static double GetTerrainParam(MissionSpec.TerrainGenParamsSpec p, string key) => key switch {
        "center_x" => p.CenterX, "center_y" => p.CenterY, "radius" => p.Radius, "peak" => p.Peak,
        "detail" => p.Detail, "noise_scale" => p.NoiseScale, "octaves" => p.Octaves,
        "shelf_depth" => p.ShelfDepth, "shelf_width" => p.ShelfWidth, "sea_depth" => p.SeaDepth,
        "rocks" => p.Rocks, "flora" => p.Flora, "caldera_depth" => p.CalderaDepth,
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, "unknown terrain param key"),
    };

    private static void SetTerrainParam(MissionSpec.TerrainGenParamsSpec p, string key, double value) {
        switch (key) {
            case "center_x": p.CenterX = value; break;
            case "center_y": p.CenterY = value; break;
            case "radius": p.Radius = value; break;
            case "peak": p.Peak = value; break;
            case "detail": p.Detail = value; break;
            case "noise_scale": p.NoiseScale = value; break;
            case "octaves": p.Octaves = value; break;
            case "shelf_depth": p.ShelfDepth = value; break;
            case "shelf_width": p.ShelfWidth = value; break;
            case "sea_depth": p.SeaDepth = value; break;
            case "rocks": p.Rocks = value; break;
            case "flora": p.Flora = value; break;
            case "caldera_depth": p.CalderaDepth = value; break;
            default: throw new ArgumentOutOfRangeException(nameof(key), key, "unknown terrain param key");
        }
    }

    private void OnTerrainEnabledToggled(bool on) {
        if (!on) {
            // Disabling terrain drops every spawn anchor with it: a pad-bound
            // spawn cannot exist without its terrain, and leaving it would
            // make the loader reject the very spec Save writes. The dropped
            // spawn lands where it stood in the world.
            foreach (MissionSpec.SpawnSpec? spawn in _mission.Spawns.Where(s => s.At is not null)) {
                (double x, double y) = SpawnWorld(spawn);
                spawn.At = null;
                spawn.X = x;
                spawn.Y = y;
            }
            _mission.Map.TerrainGen = null;
            RebuildScene();
            return;
        }
        // Turning terrain on: the mission becomes terrain_gen with the panel's
        // controls as its values.
        MissionSpec.TerrainGenSpec? gen = ReadTerrainSpecFromPanel();
        if (gen is null) {
            // The checkbox reverts without a signal, so the off branch does not run and strip the
            // spawn anchors.
            _terrainEnabled.SetPressedNoSignal(false);
            return;
        }
        _mission.Map.TerrainGen = gen;
        RebuildScene();
    }

    private void OnRegeneratePressed() {
        // Regenerate only edits an existing terrain_gen; turning it on is the
        // checkbox's job.
        if (_mission.Map.TerrainGen is null) {
            Toast("terrain: tick 'generate terrain' first");
            return;
        }
        MissionSpec.TerrainGenSpec? gen = ReadTerrainSpecFromPanel();
        if (gen is null) return;
        _mission.Map.TerrainGen = gen;
        RegenerateTerrain(announce: true);
        // RebuildSceneKeepSelection reaches RefreshTerrainPreview, but the key set in
        // RegenerateTerrain already matches, so it does not generate a second time.
        RebuildSceneKeepSelection();
    }

    /// <summary>Recompute the preview field only when the terrain spec changed
    /// (signature: seed|biome|every param|every pad) — cheap, but RebuildScene
    /// runs on every spawn drag and roster edit.</summary>
    private void RefreshTerrainPreview() {
        MissionSpec.TerrainGenSpec? gen = _mission.Map.TerrainGen;
        if (gen is null) {
            _previewField = null;
            _previewRocks = [];
            _previewSpecKey = "";
            UpdatePreviewMesh();
            RefreshWarnings();
            return;
        }
        if (TerrainSpecKey(gen) != _previewSpecKey) RegenerateTerrain(announce: false);
        RefreshWarnings();
    }

    /// <summary>Run the terrain generator on the spec, keep the field and its
    /// rocks, and paint them.</summary>
    private void RegenerateTerrain(bool announce) {
        MissionSpec.TerrainGenSpec gen = _mission.Map.TerrainGen!;
        try {
            (TerrainFieldSnapshot field, IReadOnlyList<TerrainPreview.RockPreview> rocks) = TerrainPreview.Generate(gen);
            _previewField = field;
            _previewRocks = rocks;
            _previewSpecKey = TerrainSpecKey(gen);
            UpdatePreviewMesh();
            RefreshWarnings();   // the field changed, so may the shore-arc warnings
            if (announce) Toast($"terrain regenerated — {rocks.Count} rocks, {field.Flora.Length} trees");
        } catch (DataException error) {
            Toast($"terrain NOT generated — {error.Message}");
        }
    }

    /// <summary>
    /// Pads are part of the key because the generator takes them. A moved or resized pad therefore
    /// regenerates the preview, while a moved block does not.
    /// </summary>
    private static string TerrainSpecKey(MissionSpec.TerrainGenSpec gen) =>
        $"{gen.Seed}|{gen.Biome}|"
        + string.Join(",", TerrainParamRows.Select(r => GetTerrainParam(gen.Params, r.Key)))
        + "|" + string.Join(";", (gen.Pads ?? []).Select(p => $"{p.X},{p.Y},{p.Radius},{p.Height}"));

    /// <summary>The terrain preview: one unshaded flat plane just above the sea,
    /// textured with the generated field's height bands and the rock scatter as
    /// small dark dots.</summary>
    private void UpdatePreviewMesh() {
        _previewMesh?.QueueFree();
        _previewMesh = null;
        if (_previewField is not { } field || _mission.Map.TerrainGen is not { } gen) return;
        var img = Image.CreateEmpty(field.CountX, field.CountY, false, Image.Format.Rgb8);
        // Image rows run top-down while map y runs north: flip the rows.
        for (int y = 0; y < field.CountY; y++)
            for (int x = 0; x < field.CountX; x++)
                img.SetPixel(x, field.CountY - 1 - y, BandColor(field.Heights[y * field.CountX + x], gen.Params));
        // Each rock is a 3×3 dark dot.
        var rockDot = new Color(0.32f, 0.30f, 0.28f);
        foreach (TerrainPreview.RockPreview rock in _previewRocks) {
            // World metres to texel, truncated. Example: OriginX -4000, CellSize 20 and rock X 100
            // give column 205. Dot pixels outside the image are skipped below.
            int dotX = (int)((rock.X - field.OriginX) / field.CellSize), dotY = (int)((rock.Y - field.OriginY) / field.CellSize);
            for (int y = dotY - 1; y <= dotY + 1; y++)
                for (int x = dotX - 1; x <= dotX + 1; x++)
                    if (x >= 0 && y >= 0 && x < field.CountX && y < field.CountY)
                        img.SetPixel(x, field.CountY - 1 - y, rockDot);
        }
        // The samples are cell corners, so the plane spans from the first to the last sample.
        // Example: 401 columns at 20 m give 8000 m.
        float w = (float)((field.CountX - 1) * field.CellSize), depth = (float)((field.CountY - 1) * field.CellSize);
        _previewMesh = new MeshInstance3D {
            Mesh = new PlaneMesh { Size = new Vector2(w, depth) },
            // The field's centre in sim (OriginX + w/2, OriginY + d/2), with y = -z.
            Position = new Vector3((float)field.OriginX + w / 2, 0.5f, -((float)field.OriginY + depth / 2)),
            MaterialOverride = new StandardMaterial3D {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoTexture = ImageTexture.CreateFromImage(img),
                TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
            },
        };
        AddChild(_previewMesh);
    }

    /// <summary>Per-texel band colour: three sea bands by depth (shelf, mid,
    /// deep), then coast sand and land bands by fraction of the peak height.</summary>
    private static Color BandColor(double h, MissionSpec.TerrainGenParamsSpec p) {
        if (h <= 0) {
            // Example: ShelfDepth 10 and SeaDepth 200 give a shelf down to -11, mid depth to -120
            // and deep below that. If ShelfDepth + 1 reaches 0.6 × SeaDepth, the mid band never
            // shows.
            if (h > -(p.ShelfDepth + 1)) return new Color(0.25f, 0.55f, 0.65f);   // shelf
            if (h > -p.SeaDepth * 0.6) return new Color(0.1f, 0.28f, 0.45f);      // mid depth
            return new Color(0.04f, 0.13f, 0.26f);                                 // deep
        }
        if (h <= 2) return new Color(0.78f, 0.71f, 0.5f);                          // coast: pale sand
        // Example: a peak of 400 gives green up to 100, olive to 220, grey to 320 and summit
        // above.
        if (h <= p.Peak * 0.25) return new Color(0.28f, 0.52f, 0.3f);              // lowland green
        if (h <= p.Peak * 0.55) return new Color(0.42f, 0.47f, 0.33f);             // upland olive
        if (h <= p.Peak * 0.8) return new Color(0.47f, 0.46f, 0.44f);              // slope: grey rock
        return new Color(0.92f, 0.93f, 0.95f);                                     // summit
    }

    /// <summary>Effective relief at a point: the generated field plus every
    /// terrain block whose column covers it.</summary>
    private double EffectiveHeightAt(double x, double y) {
        // With no preview field the start is negative infinity, so only blocks can lift a point
        // above the sea. A block counts as absolute height, and only where it is taller than the
        // field.
        double h = _previewField?.HeightAt(x, y) ?? double.NegativeInfinity;
        foreach (MissionSpec.TerrainSpec? block in _mission.Map.Terrain ?? []) {
            double dx = x - block.X, dy = y - block.Y;
            if (dx * dx + dy * dy <= block.Radius * block.Radius && block.Height > h) h = block.Height;
        }
        return h;
    }

    /// <summary>Where a spawn sits in world metres: slot positions are
    /// pad-centre-relative under an @pad: anchor (the loader adds the pad
    /// centre), plain world metres otherwise.</summary>
    private (double X, double Y) SpawnWorld(MissionSpec.SpawnSpec spawn) {
        // A malformed anchor, an out-of-range slot or a mission without pads falls through, and
        // the stored X/Y are then taken as world metres.
        if (spawn.At is not null && spawn.At.StartsWith("pad:")
            && int.TryParse(spawn.At["pad:".Length..], out int slot)
            && _mission.Map.TerrainGen?.Pads is { } pads && slot >= 0 && slot < pads.Count)
            return (pads[slot].X + spawn.X, pads[slot].Y + spawn.Y);
        return (spawn.X, spawn.Y);
    }

    /// <summary>Settle a spawn against what lies under (wx, wy): it snaps onto
    /// the nearest pad within 2.5× (land-based) or 1.5× (otherwise) that pad's
    /// radius — land-based types skip pads at or below sea level and are
    /// clamped inside 0.9× the radius — and is stored pad-relative; otherwise it
    /// keeps the world position, unless a land-based type was dropped on open
    /// water. Returns the new world position, or null (spawn untouched) for
    /// that refused drop.</summary>
    private (double X, double Y)? ApplySpawnPlacement(MissionSpec.SpawnSpec spawn, VesselSpec spec,
        double wx, double wy) {
        List<MissionSpec.PadSpec> pads = _mission.Map.TerrainGen?.Pads ?? [];
        int bestPad = -1;
        double bestDist = double.MaxValue;
        for (int i = 0; i < pads.Count; i++) {
            // Land-based types never anchor to a pad at or below sea level. Such a pad is not even
            // a candidate, so the next pad out may win instead.
            if (spec.IsLandBased && pads[i].Height <= 0) continue;
            double dx = wx - pads[i].X, dy = wy - pads[i].Y;
            double d = Math.Sqrt(dx * dx + dy * dy);
            if (d < bestDist) { bestPad = i; bestDist = d; }
        }
        // Example: a pad of radius 60 catches a land-based drop within 150 m and any other type
        // within 90 m. With no eligible pad the snap is 0 and the next test fails.
        double snap = bestPad >= 0 ? pads[bestPad].Radius * (spec.IsLandBased ? 2.5 : 1.5) : 0;
        if (bestPad >= 0 && bestDist <= snap) {   // landed on a pad
            MissionSpec.PadSpec pad = pads[bestPad];
            double ox = wx - pad.X, oy = wy - pad.Y;
            // Only land-based types are clamped; for the rest the limit equals the distance, so
            // the offset stays as dropped. Example: with a pad of radius 60, a truck dropped 100 m
            // from its centre is pulled in to 54 m, scaling the offset by 0.54. The bestDist > 0
            // test keeps a drop on the exact centre from dividing by zero.
            double padLimit = spec.IsLandBased ? pad.Radius * 0.9 : bestDist;
            if (bestDist > padLimit && bestDist > 0) { ox *= padLimit / bestDist; oy *= padLimit / bestDist; }
            // (At/X/Y mutate and the caller refreshes warnings/inspector.)
            spawn.At = $"pad:{bestPad}";
            spawn.X = ox;
            spawn.Y = oy;
            return (pad.X + ox, pad.Y + oy);
        }
        // Off a pad, a land-based type needs relief above 0 at the drop point, from the generated
        // field or a block. Every other type is accepted anywhere.
        if (spec.IsLandBased && EffectiveHeightAt(wx, wy) <= 0)
            return null;
        spawn.At = null;
        spawn.X = wx;
        spawn.Y = wy;
        return (wx, wy);
    }

    /// <summary>Live authoring warnings (the loader's rules, told early): a
    /// land-based spawn on a pad with no open water within ShoreArcRange, and,
    /// when any ground vessel is spawned, consecutive pads farther apart than
    /// their radii combined (its trucks stall in the gap). Returns the count
    /// and repaints the warning panel.</summary>
    private int RefreshWarnings() {
        var warnings = new List<string>();
        List<MissionSpec.PadSpec>? pads = _mission.Map.TerrainGen?.Pads;
        // Both checks need pads and a generated field. Without a field, for example after a failed
        // generation, no warnings are listed.
        if (pads is { Count: > 0 } && _previewField is { } field) {
            foreach (MissionSpec.SpawnSpec spawn in _mission.Spawns) {
                if (!_vessels.TryGetValue(spawn.Vessel, out VesselSpec? spec) || !spec.IsLandBased) continue;
                if (spawn.At is null || !spawn.At.StartsWith("pad:")) continue;
                if (!int.TryParse(spawn.At["pad:".Length..], out int n)) continue;
                // An anchor that points past the last pad is skipped rather than flagged.
                if (n >= pads.Count) continue;
                if (!AnyWaterNear(field, pads[n].X, pads[n].Y, ShoreArcRange))
                    warnings.Add($"shore-arc: {spawn.Vessel} on pad {n} is >{ShoreArcRange:0} m "
                        + $"from open water — its guns may shell their own mountainside");
            }
            // A ground convoy runs pad to pad: a gap wider than the two pads'
            // combined radii is flagged.
            bool anyGround = _mission.Spawns.Any(s =>
                _vessels.TryGetValue(s.Vessel, out VesselSpec? v) && v.IsGround);
            if (anyGround)
                for (int n = 0; n + 1 < pads.Count; n++) {
                    double dx = pads[n + 1].X - pads[n].X, dy = pads[n + 1].Y - pads[n].Y;
                    double gap = Math.Sqrt(dx * dx + dy * dy);
                    if (gap > pads[n].Radius + pads[n + 1].Radius)
                        warnings.Add($"track: pads {n}→{n + 1} are {gap:0} m apart but stamp only "
                            + $"{pads[n].Radius + pads[n + 1].Radius:0} m — trucks will stall in the gap");
                }
        }
        GetNode<Label>("Ui/Warnings").Text = string.Join("\n", warnings.Select(w => $"⚠ {w}"));
        return warnings.Count;
    }

    /// <summary>Is there an open-sea (height ≤ 0) point within range of
    /// (cx, cy)? A window reaching past the field's edge counts as water.</summary>
    private static bool AnyWaterNear(TerrainFieldSnapshot field, double cx, double cy, double range) {
        // The window is in cell indices, rounded outward. Example: range 150, CellSize 20 and cx
        // 1000 m past OriginX give x cells 42 to 58.
        int minX = (int)Math.Floor((cx - range - field.OriginX) / field.CellSize);
        int maxX = (int)Math.Ceiling((cx + range - field.OriginX) / field.CellSize);
        int minY = (int)Math.Floor((cy - range - field.OriginY) / field.CellSize);
        int maxY = (int)Math.Ceiling((cy + range - field.OriginY) / field.CellSize);
        if (minX < 0 || minY < 0 || maxX >= field.CountX || maxY >= field.CountY) return true;   // field edge
        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++) {
                double dx = field.OriginX + x * field.CellSize - cx;
                double dy = field.OriginY + y * field.CellSize - cy;
                // Only samples inside the circle of radius range count; the square window is just
                // the bound.
                if (dx * dx + dy * dy <= range * range && field.Heights[y * field.CountX + x] <= 0) return true;
            }
        return false;
    }

    /// <summary>
    /// The order here is the AiRole picker's item order, and OnAiChanged indexes back into it, so
    /// reordering changes what each item sets.
    /// </summary>
    private static readonly string[] AiRoles = ["none", "escort", "convoy", "brawler"];
}
