using Godot;
using CyvaNia.Sim;
using CyvaNia.Sim.Commands;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;
using CyvaNia.Sim.Terrain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaNia;

/// <summary>
/// The simulation seam. Implemented in C# because the simulation is C#;
/// called from GDScript. Owns the ECS world, the tick-rate
/// accumulator (two loops, same world, decoupled), and hands immutable
/// snapshots to the read-only render layer.
/// </summary>
public partial class SimHost : Node3D
{
    /// <summary>
    /// Left-click soft-select pick. Returns the id of the nearest hostile
    /// vessel within the click-pick radius of <paramref name="screenPos"/>, projected from its
    /// 3D node (vessels live in the render node) at chart altitude. 0 = empty-sea
    /// deselect. Presentation interface, like GetMapData; the target itself still goes through
    /// the command queue.
    /// </summary>
    public int DesignateAt(Vector2 screenPos)
    {
        var cam = GetViewport().GetCamera3D();
        // Seaside view uses CombatDesignateAt (cursor screen anchors + mast-plane ray); beach does not designate.
        if (cam == null || cam.GlobalPosition.Y <= 400f)
            return 0;
        var hit = PickHostile(screenPos);
        // A result without an id key means no hostile was within the pick radius, which is the
        // empty-sea deselect.
        if (!hit.ContainsKey("id")) return 0;
        int vesselId = hit["id"].AsInt32();
        // Cursor-over-hostile auto-assigns every own gun on CanEngageSurface
        // that is still Targeted with no target.
        var player = _current?.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
        // The hostile is still returned for selection when there is no player vessel or it has no
        // mounts. Only the auto-assign is skipped.
        if (player == null || player.Mounts.IsDefaultOrEmpty)
            return vesselId;
        foreach (var m in player.Mounts)
        {
            // Only surface-capable guns still Targeted with no target are queued. Guns already given
            // another mode or a target keep their orders.
            if (m.CanEngageSurface && m.Mode == FireMode.Targeted && m.DesignatedTargetId == 0)
                EnqueuePlayer(new DesignateTargetCommand(PlayerVesselId, m.HardpointId, vesselId));
        }
        return vesselId;
    }

    /// <summary>Player mount rows for the mast Mounts diagram; shape pinned in SimBridge.</summary>
    public Godot.Collections.Array GetPlayerMounts()
    {
        var mounts = new Godot.Collections.Array();
        // Without a snapshot this returns an empty array, the same as for a vessel with no mounts.
        if (_current == null) return mounts;
        var player = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
        if (player == null || player.Mounts.IsDefaultOrEmpty) return mounts;
        foreach (var m in player.Mounts)
        {
            mounts.Add(new Godot.Collections.Dictionary
            {
                ["hardpoint_id"] = m.HardpointId,
                ["weapon_id"] = m.WeaponId,
                ["weapon_type"] = m.WeaponType,
                ["mode"] = m.Mode.ToString(),
                ["designated_target"] = m.DesignatedTargetId,
                ["firing_at"] = m.FiringAtId,
                ["loaded"] = m.LoadedTubes,
                ["total"] = m.TubesTotal,
                ["reserve"] = m.Reserve,
                ["reload_fraction"] = m.ReloadFraction,
                ["disabled"] = m.Disabled,
                ["can_engage_air"] = m.CanEngageAir,
                ["can_engage_surface"] = m.CanEngageSurface,
                ["has_ammo_variants"] = m.HasAmmoVariants,
                ["selected_ammo"] = m.SelectedAmmo.ToString(),
                ["loaded_ammo"] = m.LoadedAmmo.ToString(),
                ["ap_rounds"] = m.ApRounds,
                ["he_rounds"] = m.HeRounds,
            });
        }
        return mounts;
    }

    /// <summary>Control-Screen soft-select vessel id (0 = player); set by GDScript before GetCommandedDamage.</summary>
    public void SetCommandedVessel(int id) => _commandedVesselId = id;

    /// <summary>
    /// Damage + station status for the labeled damage diagram. Exported here, not SimBridge — the snapshot is a
    /// C# type (see the GetMapData rationale). Shape pinned there too.
    /// </summary>
    public Godot.Collections.Dictionary GetPlayerDamage() => VesselDamage(PlayerVesselId);

    /// <summary>Damage + mounts for the ship the Control Screen is commanding (soft-select 2 target). Same shape as GetPlayerDamage.</summary>
    public Godot.Collections.Dictionary GetCommandedDamage()
    {
        // Zero and the player's own id both return an empty dictionary. The player's damage is
        // read through GetPlayerDamage.
        if (_commandedVesselId == 0 || _commandedVesselId == PlayerVesselId)
            return new Godot.Collections.Dictionary();
        return VesselDamage(_commandedVesselId);
    }

    private Godot.Collections.Dictionary VesselDamage(int vesselId)
    {
        if (_current == null) return new Godot.Collections.Dictionary();
        var vessel = _current.Vessels.FirstOrDefault(v => v.Id == vesselId);
        if (vessel == null) return new Godot.Collections.Dictionary();
        var mounts = new Godot.Collections.Array();
        if (!vessel.Mounts.IsDefaultOrEmpty)
            foreach (var m in vessel.Mounts)
                mounts.Add(new Godot.Collections.Dictionary
                {
                    ["hardpoint_id"] = m.HardpointId,
                    ["weapon_id"] = m.WeaponId,
                    ["weapon_type"] = m.WeaponType,
                    ["disabled"] = m.Disabled,
                    ["can_engage_surface"] = m.CanEngageSurface,
                    ["can_engage_air"] = m.CanEngageAir,
                });
        // A missing spec leaves spec null, so class becomes "" and the name falls back to SpecId.
        _vesselSpecs.TryGetValue(vessel.SpecId, out var spec);
        return new Godot.Collections.Dictionary
        {
            ["id"] = vessel.Id,
            ["spec_id"] = vessel.SpecId,
            ["class"] = spec?.Class ?? "",
            ["name"] = spec is { DisplayName: not "" } ? spec.DisplayName : vessel.SpecId,
            ["hp"] = vessel.Hp,
            ["max_hp"] = vessel.MaxHp,
            ["hp_fraction"] = vessel.MaxHp > 0 ? Mathf.Clamp(vessel.Hp / vessel.MaxHp, 0, 1) : 0,
            ["flooding"] = vessel.Flooding,
            ["engine_damaged"] = vessel.EngineDamaged,
            ["rudder_damaged"] = vessel.RudderDamaged,
            ["mounts"] = mounts,
        };
    }

    // Player vessel's side id — the same scenario data that builds vessel nodes (SideRed/SideBlue),
    // mapped CLIENT-SIDE in the map snapshot below; no sim rule reads sides.
    private int PlayerSide() =>
        _current?.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId)?.Side ?? 0;

    /// <summary>
    /// Side 0 on either the player or the vessel counts as hostile, so an unsided scenario shows
    /// every contact as hostile.
    /// </summary>
    private bool HostileToPlayer(VesselSnapshot vessel) => Iff.Hostile(PlayerSide(), vessel.Side);

    /// <summary>
    /// The mission's hand-authored terrain blocks: rock columns of the block's radius rising to its
    /// crown, the same cylinders the sim collides with.
    /// </summary>
    private void SpawnTerrain(IReadOnlyList<MissionSpec.TerrainSpec>? blocks)
    {
        foreach (var block in blocks ?? System.Array.Empty<MissionSpec.TerrainSpec>())
        {
            AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh
                {
                    TopRadius = (float)block.Radius,
                    BottomRadius = (float)block.Radius,
                    Height = (float)block.Height,
                    RadialSegments = 16,
                },
                // Sim Y maps to world -Z; the column stands on the surface.
                Position = new Vector3((float)block.X, (float)block.Height / 2f, (float)-block.Y),
                MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.35f, 0.33f, 0.3f, 1.0f) },
            });
        }
    }

    /// <summary>
    /// The generated island. The heightfield becomes chunk meshes coloured by the biome's
    /// palette bands (plain rock without a biome), each flora point a placeholder billboard
    /// sharing the one flora material, and the land mask goes to the map. Nothing without a field.
    /// </summary>
    private void SpawnTerrainField(TerrainFieldSnapshot? field)
    {
        if (field == null) return;
        BuildTerrainFieldMap(field);

        BiomePaletteSpec? palette = _biome?.Palette;
        var gen = _mission.Map.TerrainGen?.Params ?? new MissionSpec.TerrainGenParamsSpec();
        // Bands by height: seabed below the shelf, shelf, a 2 m shore, then lowland, slope and peak
        // by fraction of the generated peak.
        Color Band(double h) => palette == null
            ? new Color(0.35f, 0.33f, 0.3f)
            : new Color(h <= -gen.ShelfDepth ? palette.Seabed : h <= 0 ? palette.Shelf : h <= 2 ? palette.Shore
                : h <= gen.Peak * 0.25 ? palette.Lowland : h <= gen.Peak * 0.8 ? palette.Slope : palette.Peak);
        var ground = new StandardMaterial3D { VertexColorUseAsAlbedo = true };
        foreach (var chunk in TerrainChunker.Build(field))
        {
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            // The chunker already gives Godot axes: height in Y, sim Y negated into Z.
            arrays[(int)Mesh.ArrayType.Vertex] = chunk.Vertices.Select(v => new Vector3((float)v.X, (float)v.Y, (float)v.Z)).ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = chunk.Normals.Select(n => new Vector3((float)n.X, (float)n.Y, (float)n.Z)).ToArray();
            arrays[(int)Mesh.ArrayType.Color] = chunk.Vertices.Select(v => Band(v.Y)).ToArray();
            arrays[(int)Mesh.ArrayType.Index] = chunk.Indices.ToArray();
            var mesh = new ArrayMesh();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            AddChild(new MeshInstance3D { Mesh = mesh, MaterialOverride = ground });
        }

        if (field.Flora.IsDefaultOrEmpty) return;
        var flora = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            Mesh = new QuadMesh { Size = new Vector2(FloraPlaceholderHeight * 0.6f, FloraPlaceholderHeight) },
            InstanceCount = field.Flora.Length,
        };
        for (int i = 0; i < field.Flora.Length; i++)
        {
            var f = field.Flora[i];
            float size = (float)f.Scale;
            // Stood on the terrain height Z, so the quad's centre is half its height above it.
            flora.SetInstanceTransform(i, new Transform3D(Basis.Identity.Scaled(new Vector3(size, size, size)),
                new Vector3((float)f.X, (float)f.Z + FloraPlaceholderHeight * size / 2f, (float)-f.Y)));
        }
        AddChild(new MultiMeshInstance3D { Multimesh = flora, MaterialOverride = GD.Load<Material>(FloraMaterialPath) });
    }

    // Land/sea binary map for the diagram tile layer. Subsample to a ~56-cell grid so blob count stays O(shipped terrain patch).
    private void BuildTerrainFieldMap(TerrainFieldSnapshot terrain)
    {
        // Stride is chosen so the longer side keeps about 56 samples. For example, 200 x 120 cells
        // gives stride 200 / 56 = 3. Math.Max keeps it at 1 for small fields, since a zero stride
        // would never advance the loops.
        int stride = Math.Max(1, Math.Max(terrain.CountX, terrain.CountY) / 56);
        // Ceiling division keeps a sample for a partial last block. With 200 columns and stride 3
        // this gives (200 + 2) / 3 = 67 columns, and 120 rows gives 40.
        int cols = (terrain.CountX + stride - 1) / stride;
        int rows = (terrain.CountY + stride - 1) / stride;
        var mask = new byte[cols * rows];
        int land = 0;
        for (int cy = 0, gridY = 0; cy < terrain.CountY; cy += stride, gridY++)
        {
            for (int cx = 0, gridX = 0; cx < terrain.CountX; cx += stride, gridX++)
            {
                // Only the top-left cell of each stride block is sampled. A height of exactly 0
                // counts as land.
                bool isLand = terrain.Heights[cy * terrain.CountX + cx] >= 0;
                mask[gridY * cols + gridX] = (byte)(isLand ? 1 : 0);
                if (isLand) land++;
            }
        }
        // With no land sampled, _terrainFieldMap is not assigned, so it keeps its previous value.
        // While it is null, GetMapData leaves out terrain_field.
        if (land == 0)
            return; // default field is empty or all water — no tile land features
        _terrainFieldMap = new Godot.Collections.Dictionary
        {
            ["origin_x"] = terrain.OriginX,
            ["origin_y"] = terrain.OriginY,
            ["cell"] = terrain.CellSize * stride,
            ["cols"] = cols,
            ["rows"] = rows,
            ["mask"] = mask,
        };
    }

    /// <summary>
    /// World-view minimap data (per-mission scope): contacts
    /// with hostile/designated/submerged flags, MoveOrder nav points, terrain, wind, map size and
    /// player pose. Presentation interface — sim studies must not depend on it (this is
    /// also why the dict is built here, not in SimBridge: SimSnapshot is a C# type).
    /// </summary>
    public Godot.Collections.Dictionary GetMapData()
    {
        var data = new Godot.Collections.Dictionary();
        if (_current == null) return data;
        int designatedId = PlayerDesignatedTargetId();

        var contacts = new Godot.Collections.Array();
        var playerVessel = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);

        foreach (var vessel in _current.Vessels)
        {
            contacts.Add(new Godot.Collections.Dictionary
            {
                ["x"] = vessel.X,
                ["y"] = vessel.Y,
                ["heading"] = vessel.Heading,
                ["is_player"] = vessel.Id == PlayerVesselId,
                ["hostile"] = HostileToPlayer(vessel),
                ["designated"] = designatedId != 0 && vessel.Id == designatedId,
                ["submerged"] = vessel.Depth > 1.0,
            });
        }
        data["contacts"] = contacts;

        if (playerVessel != null)
            data["player"] = new Godot.Collections.Dictionary
                { ["x"] = playerVessel.X, ["y"] = playerVessel.Y, ["heading"] = playerVessel.Heading };

        var navPoints = new Godot.Collections.Array();
        // The fourth tuple field is not exported to the map.
        foreach (var (name, x, y, _) in _navPoints)
            navPoints.Add(new Godot.Collections.Dictionary { ["name"] = name, ["x"] = x, ["y"] = y });
        data["nav_points"] = navPoints;

        var blocks = new Godot.Collections.Array();
        // Without a mission the terrain list is empty, and map_size below becomes 0.
        foreach (var spec in _mission?.Map.Terrain ?? new List<MissionSpec.TerrainSpec>())
            blocks.Add(new Godot.Collections.Dictionary { ["x"] = spec.X, ["y"] = spec.Y, ["radius"] = spec.Radius });
        data["terrain_blocks"] = blocks;

        if (_terrainFieldMap != null)
            data["terrain_field"] = _terrainFieldMap;

        data["wind"] = GetWind();

        data["map_size"] = _mission?.Map.Size ?? 0.0;

        return data;
    }

    /// <summary>The mission wind for the map: <c>from</c>, the bearing it blows from in radians
    /// (sim convention), or an empty dictionary when the mission sets no wind.</summary>
    private Godot.Collections.Dictionary GetWind()
    {
        var wind = new Godot.Collections.Dictionary();
        if (_current?.WindFrom is double from) wind["from"] = from;
        return wind;
    }

    /// <summary>Player carrier deck occupancy + stock board; {} unless the player vessel carries a Deck.</summary>
    public Godot.Collections.Dictionary GetPlayerAirGroup() => GetCarrierAirGroup(PlayerVesselId);

    /// <summary>Commanded vessel carrier deck (soft-select 2); {} unless that vessel carries a Deck.</summary>
    public Godot.Collections.Dictionary GetCarrierAirGroup(int vesselId)
    {
        // Non-carriers return only is_carrier = false, so callers can test that one key before
        // reading any others.
        var none = new Godot.Collections.Dictionary { ["is_carrier"] = false };
        var carrier = _current?.Vessels.FirstOrDefault(v => v.Id == vesselId);
        var deck = carrier?.Deck;
        if (deck == null)
            return none;

        var stock = new Godot.Collections.Array();
        foreach (var entry in deck.Stock)
            stock.Add(new Godot.Collections.Dictionary
            {
                ["aircraft"] = entry.AircraftSpecId,
                ["remaining"] = entry.Remaining,
            });

        var spots = new Godot.Collections.Array();
        foreach (var spot in deck.Spots)
            spots.Add(new Godot.Collections.Dictionary
            {
                ["index"] = spot.Index,
                ["occupied"] = spot.Occupied,
                ["aircraft"] = spot.AircraftSpecId ?? "",
                ["wing"] = spot.WingId,
                ["progress"] = spot.LaunchProgress,
            });

        var rearm = new Godot.Collections.Array();
        if (!deck.Rearm.IsDefaultOrEmpty)
            foreach (var entry in deck.Rearm)
                rearm.Add(new Godot.Collections.Dictionary
                {
                    ["aircraft"] = entry.AircraftSpecId,
                    ["seconds_left"] = entry.SecondsLeft,
                });

        // Wings in the air on this carrier's side — one row per (wing, aircraft spec) group.
        // Wing 0 = ownerless: a wrecked carrier's wingmates are not backed by it.
        var airborne = new Godot.Collections.Array();
        // Deck was non-null above, so _current is non-null here.
        foreach (var group in _current!.Aircraft
                     .Where(a => a.WingId != 0 && a.Side == carrier.Side)
                     .GroupBy(a => (a.WingId, a.SpecId))
                     .OrderBy(g => g.Key))
            airborne.Add(new Godot.Collections.Dictionary
            {
                ["wing"] = group.Key.WingId,
                ["aircraft"] = group.Key.SpecId,
                ["count"] = group.Count(),
                ["fuel_min"] = group.Min(a => a.FuelSeconds),
                ["returning"] = group.Count(a => a.Mode == "Returning"),
            });

        return new Godot.Collections.Dictionary
        {
            ["is_carrier"] = true,
            ["stock"] = stock,
            ["spots"] = spots,
            ["pending_wings"] = deck.PendingWings,
            ["state"] = deck.State,
            ["marshal_count"] = deck.MarshalCount,
            ["wave_offs"] = deck.WaveOffs,
            ["hold_reason"] = deck.HoldReason,
            ["rearm"] = rearm,
            ["airborne"] = airborne,
        };
    }

    /// <summary>
    /// Project the cursor ray onto the y=0 sea plane: returns sentry coordinates
    /// in the sim frame (Vector2(x, -z)) — the placement-orb preview + scout-order
    /// destination. At a camera height of 400 or below there is no meaningful click target.
    /// </summary>
    public Godot.Collections.Dictionary ScreenToSea(Vector2 screenPos)
    {
        var invalid = new Godot.Collections.Dictionary
            { ["valid"] = false, ["x"] = 0.0, ["y"] = 0.0 };
        var cam = GetViewport().GetCamera3D();
        // Only the chart camera above a height of 400 projects onto the sea plane here.
        if (cam == null || cam.GlobalPosition.Y <= 400f)
            return invalid;
        var from = cam.ProjectRayOrigin(screenPos);
        var dir = cam.ProjectRayNormal(screenPos);
        // A ray parallel to the sea, or pointing up from a camera above it, never meets it. This
        // also keeps the division below from going by zero.
        if (Mathf.IsZeroApprox(dir.Y) || dir.Y > 0f)
            return invalid;
        // The ray reaches the y = 0 sea plane where origin height plus t times the ray's height
        // step is zero. For example, a camera at height 100 with dir.Y = -0.5 gives t = 200, a
        // point 200 units along the ray.
        float t = -from.Y / dir.Y;
        var hit = from + dir * t;
        return new Godot.Collections.Dictionary
        {
            ["valid"] = true,
            ["x"] = (double)hit.X,
            ["y"] = (double)-hit.Z,
        };
    }

    // Clickable body scales with altitude; the picked MARKER screen position is the click-effect anchor.
    private static float PickRadiusScale(Camera3D camera) =>
        Mathf.Clamp(1f + camera.GlobalPosition.Y / 900f, 1f, 3f);

    // Result keys sx/sy/radius are the hovered marker's SCREEN frame for the combat HUD anchor.
    private static void SetHoverAnchor(Godot.Collections.Dictionary result, Vector2 screen, float radius)
    {
        result["sx"] = screen.X;
        result["sy"] = screen.Y;
        result["radius"] = radius;
    }

    /// <summary>
    /// Non-destructive combat-view hover pick: own gun mounts, own and friendly vessel
    /// nodes, and friendly airborne wings by WingId. No selection side effects — Enter/LMB replays the
    /// exact same NEAREST sequence to commit. Outputs the hovered marker's SCREEN anchor + pick radius.
    /// </summary>
    public Godot.Collections.Dictionary PickCommandable(Vector2 screenPos)
    {
        var result = new Godot.Collections.Dictionary();
        var camera = GetViewport().GetCamera3D();
        if (camera == null || _current == null) return result;

        int playerSide = PlayerSide();
        float scale = PickRadiusScale(camera);
        int bestPriority = int.MaxValue;
        float bestDistance = float.MaxValue;
        int bestId = int.MaxValue;

        // The nearest candidate wins; an equal distance goes to the lower priority, then the
        // lower id. A winner replaces whatever the previous best wrote into the result.
        void TryCommit(int priority, float dist, int tieId, Action apply)
        {
            if ((dist, priority, tieId).CompareTo((bestDistance, bestPriority, bestId)) >= 0) return;
            bestDistance = dist;
            bestPriority = priority;
            bestId = tieId;
            result.Clear();
            apply();
        }

        // Own mount anchors: a sea weapon's hover body is the pivot mid-hull, so the
        // silhouette test lands ON the ship, not on a +12 m dome. Compared against vessels and
        // wings by the same screen rule; ties go to the mount (player-owned priority).
        var playerVessel = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
        if (playerVessel != null && !playerVessel.Mounts.IsDefaultOrEmpty)
        {
            int mi = 0;
            foreach (var m in playerVessel.Mounts)
            {
                // The index advances before the silent-gun skip. It therefore stays the mount's
                // 1-based position in Mounts, not a count of pickable mounts.
                mi++;
                if (!m.CanEngageSurface) continue; // silent guns show no hover anchor
                var anchor = GunSightAnchor(m.HardpointId);
                float mountRadius = MountPickRadiusPx * scale;
                if (!anchor.IsFinite() || !TryScreenDistSq(anchor, out float md, screenPos)
                    || md > mountRadius * mountRadius)
                    continue;
                // The value is copied into a local so the lambda captures this mount's id rather
                // than the loop variable.
                string hardpointId = m.HardpointId;
                var ms = camera.UnprojectPosition(anchor);
                // Priority 0 = own gun; tie-break id = 1-based mount index.
                TryCommit(0, md, mi, () =>
                {
                    result["hardpoint_id"] = hardpointId;
                    SetHoverAnchor(result, ms, mountRadius);
                });
            }
        }

        foreach (var vessel in _current.Vessels)
        {
            bool playerOwned = vessel.Id == PlayerVesselId;
            // The player's own vessel is always a candidate. Any other vessel qualifies only when
            // the player has a side and the vessel shares it.
            if (!playerOwned && (playerSide == 0 || vessel.Side != playerSide)) continue;
            float vesselRadius = VesselPickRadiusPx * scale;
            if (!_vesselNodes.TryGetValue(vessel.Id, out var node)
                || !TryScreenDistSq(node.GlobalPosition, out var distSq, screenPos)
                || distSq > vesselRadius * vesselRadius)
                continue;
            int id = vessel.Id;
            var ns = camera.UnprojectPosition(node.GlobalPosition);
            TryCommit(playerOwned ? 1 : 3, distSq, id, () =>
            {
                result["id"] = id;
                SetHoverAnchor(result, ns, vesselRadius);
            });
        }

        // Aircraft (friendly-only, matching TryDesignateAircraftScreen): air attack targeting for the sea
        // battery stays out of scope, so hostile aircraft pickers would hover a ring the commit ignores.
        if (playerSide != 0)
        {
            foreach (var aircraft in _current.Aircraft)
            {
                // Ownerless aircraft (wing 0) and aircraft not on the player's side are never
                // hover targets.
                if (aircraft.WingId == 0 || aircraft.Side != playerSide) continue;
                float wingRadius = WingPickRadiusPx * scale;
                if (!_aircraftNodes.TryGetValue(aircraft.Id, out var anode)
                    || !TryScreenDistSq(anode.GlobalPosition, out var wingDistSq, screenPos)
                    || wingDistSq > wingRadius * wingRadius)
                    continue;
                int wingId = aircraft.WingId;
                var wingScreen = camera.UnprojectPosition(anode.GlobalPosition);
                // The tie-break id is the wing id, so every member of a wing commits to the same
                // result.
                TryCommit(2, wingDistSq, wingId, () =>
                {
                    result["kind"] = "wing";
                    result["wing_id"] = wingId;
                    SetHoverAnchor(result, wingScreen, wingRadius);
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Squared screen distance from <paramref name="screen"/> to where <paramref name="world"/>
    /// projects; false, with no distance, when there is no camera or the point is behind it.
    /// </summary>
    private bool TryScreenDistSq(Vector3 world, out float distSq, Vector2 screen)
    {
        distSq = 0f;
        var camera = GetViewport().GetCamera3D();
        if (camera == null || camera.IsPositionBehind(world)) return false;
        distSq = camera.UnprojectPosition(world).DistanceSquaredTo(screen);
        return true;
    }

    /// <summary>
    /// Live screen position + validity for a pinned hover target: the HUD board
    /// follows the body through camera orbit/zoom. "mount" anchors the GUN SIGHT
    /// pixel; <paramref name="hardpointId"/> carries the pinned mount.
    /// </summary>
    public Godot.Collections.Dictionary GetScreenAnchor(string kind, int id, string hardpointId)
    {
        var result = new Godot.Collections.Dictionary
            { ["valid"] = false, ["on_screen"] = false };
        var camera = GetViewport().GetCamera3D();
        if (camera == null || _current == null) return result;

        Vector3? pos = null;
        switch (kind)
        {
            case "mount":
                var anchor = GunSightAnchor(hardpointId);
                if (anchor.IsFinite())
                    pos = anchor;
                break;
            case "vessel":
                // A node alone is not enough; the vessel must also exist in the current snapshot.
                if (_vesselNodes.TryGetValue(id, out var vnode) && _current.Vessels.Any(v => v.Id == id))
                    pos = vnode.GlobalPosition;
                break;
            case "wing":
                pos = WingCentroid(id);
                break;
        }
        if (pos == null) return result;

        result["valid"] = true;
        // A point behind the camera has no usable screen projection, so the zero vector is
        // reported and on_screen stays false.
        bool behind = camera.IsPositionBehind(pos.Value);
        var screen = behind ? Vector2.Zero : camera.UnprojectPosition(pos.Value);
        var view = GetViewport().GetVisibleRect();
        result["on_screen"] = !behind && view.HasPoint(screen);
        result["x"] = screen.X;
        result["y"] = screen.Y;
        return result;
    }

    // Wing body = two cube multimeshes; live centroid = mean of member body positions.
    private Vector3? WingCentroid(int wingId)
    {
        var sum = Vector3.Zero;
        int n = 0;
        foreach (var aircraft in _current!.Aircraft)
        {
            if (aircraft.WingId != wingId || !_aircraftNodes.TryGetValue(aircraft.Id, out var node)) continue;
            sum += node.GlobalPosition;
            n++;
        }
        // Returns null when no member of the wing has a node, and GetScreenAnchor then reports
        // invalid.
        return n > 0 ? sum / n : null;
    }

    /// <summary>
    /// Local 1:N slow-mo command channel: scales ONLY
    /// the interpolation alpha — the sim advances at normal cadence. Presentation state, not sim
    /// state. Non-host/MP-client and cadet clients get the lock.
    /// </summary>
    public void SetCommandSlowMo(bool active) => _commandSlowMo = active && !TimeControlLocked;

    /// <summary>
    /// Nav-tool MoveOrder: replaces, or appends
    /// to, the vessel's waypoint route. Geometry validates the click (own side, raycast hit);
    /// route legality is sim-side — Options + non-destroyer only — so all clients see the same
    /// rejection. Travel itself is the existing PlayerMovement controller, unchanged by this path.
    /// </summary>
    public void OrderMove(int vesselId, Godot.Collections.Array points, double telegraph, bool append)
    {
        // The capacity is preset to the point count. Each Variant is read as a Vector2 and passed
        // on unchanged as an (X, Y) pair.
        var list = new List<(double X, double Y)>(points.Count);
        foreach (Variant p in points)
        {
            var v = p.AsVector2();
            list.Add((v.X, v.Y));
        }
        // The order is queued, not applied, so the sim decides whether the route is legal.
        EnqueuePlayer(new SetMoveOrderCommand(vesselId, list, telegraph, append));
    }
}
