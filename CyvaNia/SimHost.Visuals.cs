using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Godot;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;
using CyvaNia.Sim;
using FileAccess = Godot.FileAccess;

namespace CyvaNia;

/// <summary>
/// Node3D host that renders the simulation's snapshots: one node per vessel,
/// plus the overlays and effects drawn around them.
/// </summary>
public partial class SimHost : Node3D
{
    private void RemoveStaleNodes()
    {
        foreach (var (id, node) in _vesselNodes)
        {
            // A vessel that has left the snapshot is gone: tear down its
            // overlays and play it out.
            if (_current.Vessels.All(v => v.Id != id))
            {
                _vesselNodes.Remove(id);
                if (_silhouettes.Remove(id, out var silhouette))
                {
                    silhouette.QueueFree();
                }
                if (_detectionRings.Remove(id, out var ring))
                {
                    ring.QueueFree();
                }
                if (_wakes.Remove(id, out var wake))
                {
                    wake.QueueFree();
                }
                if (_contactMarkers.Remove(id, out var marker))
                {
                    marker.QueueFree();
                }
                if (_headingChevrons.Remove(id, out var chevron))
                {
                    chevron.QueueFree();
                }
                // ToList copies the matching keys first, so removing entries does not modify the
                // dictionary while its key view is being enumerated.
                foreach (var key in _aaRigs.Keys.Where(k => k.Item1 == id).ToList())
                {
                    _aaRigs.Remove(key);
                }
                foreach (var key in _turretRigs.Keys.Where(k => k.Item1 == id).ToList())
                {
                    _turretRigs.Remove(key);
                }
                _engineSounds.Remove(id);
                // Death groan — the hull settling.
                PlayAt(_groanSound, node.Position, 4000f, 4.0f);
                // The vessel is gone from the current snapshot, so the previous one normally holds
                // its final state, including whether its magazine went up.
                var lastState = _previous.Vessels.FirstOrDefault(v => v.Id == id)
                    ?? _current.Vessels.FirstOrDefault(v => v.Id == id);
                if (lastState != null)
                    SpawnDeathExplosion(lastState, node.Position);

                // Tween on the dying node itself, so it keeps running after the node leaves the
                // vessel map.
                var fx = node.CreateTween();
                // Parallel mode runs the sink and the roll together. Chain then holds the free
                // until both finish, which means after the 8 s sink.
                fx.SetParallel(true);
                // Founder: sink and pitch over, then free the node.
                fx.TweenProperty(node, "position:y", node.Position.Y - 28f, 8.0)
                    .SetEase(Tween.EaseType.In);
                fx.TweenProperty(node, "rotation:z", -0.5f, 4.0);
                // QueueFree runs only after the founder animation, so the hull stays visible while
                // it goes down.
                fx.Chain().TweenCallback(Callable.From(node.QueueFree));
            }
        }
    }

    /// <summary>
    /// Death FX from the vessel's spec profile, falling back to a per-class
    /// default when the spec has none.
    /// </summary>
    private void SpawnDeathExplosion(VesselSnapshot vessel, Vector3 deathPos)
    {
        _vesselSpecs.TryGetValue(vessel.SpecId, out var spec);
        // A vessel with no spec, or a spec without a profile, falls back to its class default. A
        // missing spec falls back with an empty class, which gives the generic profile.
        var profile = spec?.ExplosionProfile ?? DefaultExplosionProfile(spec?.Class ?? "");
        var scene = profile.Fx;
        var scale = (float)profile.Scale;
        // A magazine detonation brews the bigger fireball.
        if (vessel.MagazineDetonation && profile.MagazineFx != null)
        {
            scene = profile.MagazineFx;
            // Without an explicit magazine scale the fireball is 1.6 times the base scale. A base
            // of 2.6 gives 4.16.
            scale = (float)(profile.MagazineScale ?? profile.Scale * 1.6);
        }
        // The effect is pinned just above the surface at the death point, whatever height the hull
        // was at.
        var fxPos = new Vector3(deathPos.X, 0.6f, deathPos.Z);
        FxLib.Spawn(this, scene, fxPos, scale);
        PlayAt(_explosionSound, fxPos, 7000f, 10.0f);
        // Secondary plumes from the profile, each on its own delay.
        foreach (var burst in profile.SecondaryBursts)
        {
            // A burst with no scene of its own reuses the chosen scene, so after a magazine
            // detonation its plumes are fireballs too.
            var burstScene = burst.Fx ?? scene;
            var burstScale = (float)burst.Scale;
            var burstPos = deathPos + new Vector3(
                (float)burst.Offset.X, 0.6f + (float)burst.Offset.Y, (float)burst.Offset.Z);
            // A negative delay is clamped to zero. The second argument makes the timer run even
            // while the tree is paused.
            GetTree().CreateTimer(Math.Max(0.0, burst.Delay), true).Timeout += () =>
            {
                // The timer belongs to the SceneTree and can outlive this host, so the callback
                // checks that the host is still in the tree.
                if (!IsInsideTree()) return; // host stopped mid-wreck
                FxLib.Spawn(this, burstScene, burstPos, burstScale);
                PlayAt(_explosionSound, burstPos, 6000f, 6.0f);
            };
        }
    }

    /// <summary>
    /// Per-class fallback profiles. Only cruisers, carriers, destroyers and minesweepers define a
    /// magazine fireball, and any other class string gets a surface blast at scale 2.4.
    /// </summary>
    private static VesselSpec.ExplosionProfileSpec DefaultExplosionProfile(string vesselClass) =>
        vesselClass switch
        {
            "tanker" => new VesselSpec.ExplosionProfileSpec
            {
                Fx = "explosion_fireball", Scale = 4.0,
                SecondaryBursts = new List<VesselSpec.SecondaryBurstSpec>
                {
                    new() { Delay = 0.5, Scale = 2.6, Offset = new() { X = 14.0, Z = -8.0 } },
                    new() { Delay = 1.3, Scale = 2.2, Offset = new() { X = -10.0, Z = 10.0 } },
                },
            },
            "cruiser" or "carrier" => new VesselSpec.ExplosionProfileSpec
            {
                Fx = "explosion_surface", Scale = 3.2,
                MagazineFx = "explosion_fireball", MagazineScale = 6.5,
                SecondaryBursts = new List<VesselSpec.SecondaryBurstSpec>
                {
                    new() { Delay = 0.35, Scale = 2.0, Offset = new() { X = 10.0 } },
                },
            },
            "destroyer" or "minesweeper" => new VesselSpec.ExplosionProfileSpec
            {
                Fx = "explosion_surface", Scale = 2.6,
                MagazineFx = "explosion_fireball", MagazineScale = 4.5,
            },
            "submarine" => new VesselSpec.ExplosionProfileSpec { Fx = "explosion_surface", Scale = 2.2 },
            _ => new VesselSpec.ExplosionProfileSpec { Fx = "explosion_surface", Scale = 2.4 },
        };

    private void UpdateSilhouette(VesselSnapshot vessel, Vector3 position, float yaw)
    {
        // Silhouettes are created lazily and start hidden. Each has its own material, so the
        // per-vessel alpha changes don't leak between vessels.
        if (!_silhouettes.TryGetValue(vessel.Id, out var silhouette))
        {
            silhouette = new MeshInstance3D
            {
                Mesh = new PlaneMesh { Size = new Vector2(70.0f, 9.0f) },
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    AlbedoColor = new Color(0.01f, 0.05f, 0.09f, 0.5f),
                },
            };
            silhouette.Visible = false;
            AddChild(silhouette);
            _silhouettes[vessel.Id] = silhouette;
        }

        var depth = (float)vessel.Depth;
        // Submerged only; fades out between 12m and 40m as the boat slips under.
        var show = depth > 0.5f && depth < 40.0f;
        silhouette.Visible = show;
        if (show)
        {
            var pos = new Vector2(position.X, position.Z);
            // Placed half a unit above the local wave height so the overlay sits on the water
            // rather than inside it.
            silhouette.Position = new Vector3(position.X, Ocean.SampleHeight(pos, _renderTime) + 0.5f, position.Z);
            silhouette.Rotation = new Vector3(0, yaw, 0);
            var mat = (StandardMaterial3D)silhouette.MaterialOverride;
            var c = mat.AlbedoColor;
            c.A = 0.55f * (1.0f - Mathf.Clamp((depth - 12.0f) / 28.0f, 0f, 1f));
            mat.AlbedoColor = c;
        }
    }

    private void UpdateUnderwaterTreatment()
    {
        var view = GetViewport().GetCamera3D();
        if (view == null) return;
        var cam = view.GlobalPosition;
        var underwater = cam.Y < Ocean.SampleHeight(new Vector2(cam.X, cam.Z), _renderTime);
        // These scene paths must exist under the host.
        var env = GetNode<WorldEnvironment>("Environment").Environment;
        // Fog is used only as the underwater effect. Its colour and density are set only when the
        // camera is below the wave height.
        env.FogEnabled = underwater;
        if (underwater)
        {
            env.FogLightColor = new Color(0.05f, 0.2f, 0.3f, 1.0f);
            env.FogDensity = 0.02f;
        }
        GetNode<CanvasItem>("UnderwaterTint/Tint").Visible = underwater;
    }

    /// <summary>
    /// Surface hulls ride the sea instead of floating at constant height: bob
    /// with the swell, pitch and roll with its slopes. Roll is damped with
    /// speed — full speed somewhat planes and settles on her wake line;
    /// stopped she rolls with whatever the water's doing.
    /// </summary>
    private void ApplySurfaceBob(Node3D node, ref Vector3 position, float yaw, float speedFraction)
    {
        // Heading in the XZ plane. Z is negated because sim +Y maps to world -Z.
        var heading = new Vector2(Mathf.Cos(yaw), -Mathf.Sin(yaw));
        var heel = new Vector2(-heading.Y, heading.X);
        var horiz = new Vector2(position.X, position.Z);
        const float halfLength = 20f;
        const float beam = 4f;
        var center = Ocean.SampleHeight(horiz, _renderTime);
        var bowHeight = Ocean.SampleHeight(horiz + heading * halfLength, _renderTime);
        var sternHeight = Ocean.SampleHeight(horiz - heading * halfLength, _renderTime);
        var beamHeight = Ocean.SampleHeight(horiz + heel * beam, _renderTime);
        // The node's Y is offset by the local wave height, so the caller's position is a height
        // relative to the sea.
        position.Y += center;
        // Swell response grows 0.15 per sea-state step and is capped at 1, reached at sea state
        // 6.67. Full speed cuts it to 55%. At sea state 4 that is 0.6 when stopped and 0.33 at
        // full speed.
        var riding = Mathf.Clamp(0.15f * (float)_seaState, 0f, 1.0f) * (1.0f - 0.45f * speedFraction);
        // Godot yaw is clockwise about +Y and the heading vector points
        // along -sin: positive roll = starboard down, positive pitch = bow up.
        var roll = Mathf.Atan2(bowHeight - sternHeight, 2.0f * halfLength) * riding;
        var pitch = -Mathf.Atan2(beamHeight - center, 2.0f * beam) * riding;
        node.Basis = Basis.FromEuler(new Vector3(pitch, yaw, roll)); // YXZ, Godot default
    }

    /// <summary>
    /// Mission props: buoys (tracked for later updates) and scaled rock
    /// clusters ringed with surf.
    /// </summary>
    private void SpawnProps(IReadOnlyList<MissionSpec.PropSpec> props)
    {
        foreach (var prop in props ?? System.Array.Empty<MissionSpec.PropSpec>())
        {
            // Sim Y maps to world -Z, the same mapping used for nav points.
            var pos = new Vector3((float)prop.X, 0.0f, (float)-prop.Y);
            if (prop.Type == "buoy")
            {
                var buoy = new Node3D { Position = pos };
                // Float body.
                buoy.AddChild(new MeshInstance3D
                {
                    Mesh = new CylinderMesh { TopRadius = 0.9f, BottomRadius = 1.4f, Height = 3.2f },
                    Position = new Vector3(0, 1.2f, 0),
                    MaterialOverride = new StandardMaterial3D
                    {
                        AlbedoColor = new Color(0.85f, 0.25f, 0.1f, 1.0f),
                    },
                });
                // Mast.
                buoy.AddChild(new MeshInstance3D
                {
                    Mesh = new CylinderMesh { TopRadius = 0.12f, BottomRadius = 0.12f, Height = 2.5f },
                    Position = new Vector3(0, 3.8f, 0),
                    MaterialOverride = new StandardMaterial3D
                    {
                        AlbedoColor = new Color(0.2f, 0.2f, 0.22f, 1.0f),
                    },
                });
                AddChild(buoy);
                _buoyNodes.Add(buoy);
            }
            else
            {
                // Every prop type other than "buoy" is built as a rock cluster.
                var scale = (float)prop.Scale;
                var rocks = new Node3D { Position = pos };
                foreach (var (offsetX, offsetZ, radius, height) in new[]
                {
                    (0f, 0f, 26f, 34f), (18f, 10f, 14f, 16f), (-14f, -12f, 11f, 12f),
                })
                {
                    rocks.AddChild(new MeshInstance3D
                    {
                        Mesh = new CylinderMesh
                        {
                            TopRadius = 0.5f * scale,
                            BottomRadius = radius * scale,
                            Height = height * scale,
                            RadialSegments = 7,
                        },
                        Position = new Vector3(offsetX * scale, height * scale / 2f - 3f, offsetZ * scale),
                        MaterialOverride = new StandardMaterial3D
                        {
                            AlbedoColor = new Color(0.35f, 0.33f, 0.3f, 1.0f),
                        },
                    });
                }
                // Surf ring around the base.
                rocks.AddChild(new MeshInstance3D
                {
                    Mesh = new TorusMesh { InnerRadius = 26f * scale, OuterRadius = 33f * scale },
                    Position = new Vector3(0, 0.6f, 0),
                    MaterialOverride = new StandardMaterial3D
                    {
                        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                        AlbedoColor = new Color(0.95f, 0.98f, 1.0f, 0.4f),
                    },
                });
                AddChild(rocks);
            }
        }
    }

    /// <summary>
    /// A large flat plane just under the sea surface, so the horizon beyond
    /// the ocean mesh reads as water.
    /// </summary>
    private void SpawnFarSea()
    {
        _farSea = new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(24000f, 24000f) },
            Position = new Vector3(0, FarSeaPlaneY, 0),
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = new Color(0.09f, 0.23f, 0.33f, 1.0f),
            },
        };
        AddChild(_farSea);
    }

    /// <summary>
    /// Route waypoints from the mission file, kept with their names and
    /// sim-space coordinates.
    /// </summary>
    private void SpawnNavPoints(IReadOnlyList<MissionSpec.NavPointSpec> navPoints)
    {
        foreach (var nav in navPoints ?? System.Array.Empty<MissionSpec.NavPointSpec>())
        {
            // The node uses the flipped world Z, but the tuple keeps raw sim X/Y, because guidance
            // works in sim space.
            var node = new Node3D { Position = new Vector3((float)nav.X, 0.0f, (float)-nav.Y) };
            // Inverted prism hovering over the point.
            node.AddChild(new MeshInstance3D
            {
                Mesh = new PrismMesh { Size = new Vector3(14, 14, 14) },
                Position = new Vector3(0, 16.0f, 0),
                RotationDegrees = new Vector3(180.0f, 0, 0),
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    AlbedoColor = new Color(0.3f, 0.95f, 0.6f, 0.85f),
                },
            });
            // The beam: a faint column rising from the surface, so a far-off
            // waypoint is locatable at a glance instead of a speck.
            node.AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 1.2f, BottomRadius = 1.2f, Height = 260.0f },
                Position = new Vector3(0, 130.0f, 0),
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    AlbedoColor = new Color(0.3f, 0.95f, 0.6f, 0.18f),
                },
            });
            AddChild(node);
            _navPoints.Add((nav.Name, nav.X, nav.Y, node));
        }
    }

    /// <summary>
    /// Name, bearing and range from the player's vessel to the first nav
    /// point; empty when there is no snapshot, player or nav point. Bearing
    /// is sim atan2 convention: 0 = +X (starboard), pi/2 = +Y (bow).
    /// </summary>
    public Godot.Collections.Dictionary GetNavGuidance()
    {
        // Each empty result is a fresh dictionary, so callers can tell "no guidance" by its
        // missing keys.
        if (_current == null)
        {
            return new Godot.Collections.Dictionary();
        }
        var player = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
        if (player == null || _navPoints.Count == 0)
        {
            return new Godot.Collections.Dictionary();
        }
        // Guidance always targets the first stored nav point.
        var (name, sx, sy, _) = _navPoints[0];
        var dx = sx - player.X;
        var dy = sy - player.Y;
        return new Godot.Collections.Dictionary
        {
            ["name"] = name,
            ["bearing"] = Math.Atan2(dy, dx),
            ["range"] = Math.Sqrt(dx * dx + dy * dy),
        };
    }

    /// <summary>
    /// Map dot over each vessel when viewed from altitude: white for the
    /// player, orange for others, enlarged and yellow while it is the
    /// player's designated target.
    /// </summary>
    private void UpdateContactMarker(VesselSnapshot vessel, Node3D node)
    {
        if (!_contactMarkers.TryGetValue(vessel.Id, out var marker))
        {
            marker = new MeshInstance3D
            {
                Mesh = new SphereMesh
                {
                    Radius = 1.0f,
                    Height = 2.0f,
                    RadialSegments = 8,
                    Rings = 4,
                },
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    // White self-marker, orange for contacts.
                    AlbedoColor = vessel.Id == PlayerVesselId
                        ? new Color(0.95f, 1.0f, 0.95f, 1.0f)
                        : new Color(1.0f, 0.45f, 0.35f, 1.0f),
                },
            };
            marker.Visible = false;
            AddChild(marker);
            _contactMarkers[vessel.Id] = marker;
        }

        // Scale with camera altitude so it reads at every zoom without
        // ballooning — sized as a fraction of the view height.
        var camY = GetViewport().GetCamera3D()?.GlobalPosition.Y ?? 0.0f;
        // Hidden at close range, where the hull itself is in view.
        marker.Visible = camY > 400f;
        if (!marker.Visible) return;
        const float FractionOfViewHeight = 0.012f;
        var designated = vessel.Id != PlayerVesselId && vessel.Id == PlayerDesignatedTargetId();
        // At a camera height of 500 the dot is 6 units across, or 10.2 while designated.
        var size = camY * FractionOfViewHeight;
        if (designated) size *= 1.7f;
        marker.Position = new Vector3(node.Position.X, 6.0f, node.Position.Z); // just over the surface
        marker.Scale = new Vector3(size, size, size);
        ((StandardMaterial3D)marker.MaterialOverride).AlbedoColor = designated
            ? new Color(1.0f, 0.85f, 0.3f, 1.0f)
            : vessel.Id == PlayerVesselId
                ? new Color(0.95f, 1.0f, 0.95f, 1.0f)
                : new Color(1.0f, 0.45f, 0.35f, 1.0f);
    }

    /// <summary>
    /// The player's target, resolved from the mounts: the first mount firing
    /// at something, else the first mount with a designated target.
    /// </summary>
    private int PlayerDesignatedTargetId()
    {
        var player = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
        // This also covers a default, uninitialised Mounts array. Zero means no target.
        if (player?.Mounts.IsDefaultOrEmpty ?? true)
        {
            return 0;
        }
        // Any mount that is firing wins over every designation, whatever the mount order.
        foreach (var m in player.Mounts)
        {
            if (m.FiringAtId != 0)
            {
                return m.FiringAtId;
            }
        }
        foreach (var m in player.Mounts)
        {
            if (m.DesignatedTargetId != 0)
            {
                return m.DesignatedTargetId;
            }
        }
        return 0;
    }

    /// <summary>
    /// Shared mesh for the heading chevron, built once.
    /// </summary>
    private Mesh ChevronMesh()
    {
        // Built on first use and shared by every chevron.
        if (_chevronMesh != null)
        {
            return _chevronMesh;
        }
        // Single arrowhead triangle pointing along local +X.
        var mesh = new ArrayMesh();
        var verts = new[]
        {
            new Vector3(1f, 0f, 0f), new Vector3(-0.6f, 0f, 0.7f), new Vector3(-0.6f, 0f, -0.7f),
        };
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = verts;
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        _chevronMesh = mesh;
        return _chevronMesh;
    }

    private void UpdateHeadingChevron(VesselSnapshot vessel, Node3D node)
    {
        // Only moving, non-hostile vessels other than the player, seen from
        // altitude with the enhanced HUD on.
        var want = vessel.Id != PlayerVesselId && !HostileToPlayer(vessel)
            && vessel.AiMode == "Move";
        var camY = GetViewport().GetCamera3D()?.GlobalPosition.Y ?? 0.0f;
        var visible = want && camY > 400f && Settings.HudEnhanced;
        if (!_headingChevrons.TryGetValue(vessel.Id, out var chevron))
        {
            if (!visible)
            {
                return;
            }
            // A chevron is only created once it must be shown. After that it stays and is toggled.
            chevron = new MeshInstance3D
            {
                Mesh = ChevronMesh(),
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    AlbedoColor = new Color(0.45f, 0.9f, 1.0f, 0.9f),
                },
            };
            chevron.Visible = false;
            AddChild(chevron);
            _headingChevrons[vessel.Id] = chevron;
        }
        chevron.Visible = visible;
        if (!visible)
        {
            return;
        }
        // Camera-height-scaled like the map dot: a decoration, not the
        // contact's identity.
        const float FractionOfViewHeight = 0.014f;
        var size = camY * FractionOfViewHeight;
        // Placed ahead of the hull along its heading.
        var h = node.Rotation.Y;
        // The chevron is pushed 1.6 sizes ahead of the hull along its heading. At a camera height
        // of 500 the size is 7, so the offset is 11.2.
        var ahead = new Vector3(Mathf.Cos(h), 0f, -Mathf.Sin(h)) * size * 1.6f;
        chevron.Position = new Vector3(node.Position.X, 8.0f, node.Position.Z) + ahead;
        chevron.Rotation = new Vector3(0, h, 0);
        chevron.Scale = new Vector3(size, size, size);
    }
}
