using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Godot;
using CyvaNia.Net;
using CyvaNia.Sim;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;
using CyvaNia.Sim.Missions;

namespace CyvaNia
{
    /// <summary>
    /// Adapter between the pure-C# simulation and the Godot scene tree.
    /// </summary>
    public partial class SimHost : Node3D
    {
        // --- Aircraft model creation ----------------------------------------

        private Node3D CreateAircraftNode(string specId, int side)
        {
            // An unknown spec id renders as the patrol plane instead of failing to load.
            string path = "res://aircraft/" + specId + ".tscn";
            if (!ResourceLoader.Exists(path))
            {
                path = "res://aircraft/patrol_plane.tscn";
            }
            Node3D root = GD.Load<PackedScene>(path).Instantiate<Node3D>();
            (Color primary, Color secondary) = AircraftLivery(side);
            root.Call("set_palette", primary, secondary);
            // Explicit so a scene authored with a leftover pattern block loads flat.
            root.Call("set_pattern", 0, 0f, 1f);
            // Aircraft start fully surfaced.
            root.Call("set_submergence", 0f);
            // The player's national marks, on the aircraft they fly.
            if (side > 0 && side == PlayerSide())
            {
                Profile.ApplyInsignia(root);
            }
            // Every airframe gets a looping engine sound, pitched up.
            AudioStreamWav engine = GD.Load<AudioStreamWav>("res://audio/engine_loop.wav");
            engine.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
            engine.LoopEnd = engine.Data.Length / 2; // 16-bit mono: two bytes a sample
            root.AddChild(new AudioStreamPlayer3D
            {
                Stream = engine,
                MaxDistance = 2500f,
                Autoplay = true,
                VolumeDb = -14f,
                PitchScale = 1.8f,
                Bus = "SFX",
            });
            return root;
        }

        /// <summary>Side 2 gets a flat enemy drab; every other side a fixed friendly grey-green.</summary>
        private static (Color Primary, Color Secondary) AircraftLivery(int side) => side == 2
            ? (new Color(0.44f, 0.41f, 0.34f, 1f), new Color(0.30f, 0.28f, 0.23f, 1f))
            : (new Color(0.35f, 0.38f, 0.33f, 1f), new Color(0.24f, 0.26f, 0.24f, 1f));

        private void UpdateAaRig(VesselSnapshot vessel, Node3D node, double delta)
        {
            if (vessel.Mounts.IsDefaultOrEmpty)
            {
                return;
            }
            VesselSpec spec = _vesselSpecs[vessel.SpecId];
            int aaIndex = 0;
            foreach (MountSnapshot mount in vessel.Mounts)
            {
                if (!mount.CanEngageAir)
                {
                    continue;
                }

                AaRig rig = GetOrCreateAaRig(vessel, node, spec, mount.HardpointId, aaIndex);
                aaIndex++;

                // Crew show only while the deck mounts are manned and the hull is
                // surfaced; the mount itself hides once the hull is deep.
                rig.Crew.Visible = vessel.DeckMountsManned && vessel.Depth < 0.5;
                // The whole mount hides from a depth of 6 onward.
                rig.Root.Visible = vessel.Depth < 6d;

                Vector3 target;
                // TryGetTargetWorld also writes Zero on a miss; the explicit default only
                // satisfies definite assignment.
                target = default;
                bool haveTarget = false;
                bool targetVisible = mount.FiringAtId != 0 && TryGetTargetWorld(mount.FiringAtId, out target);
                if (targetVisible)
                {
                    rig.LastFiringTime = (float)_renderTime;
                    rig.LastTargetId = mount.FiringAtId;
                    haveTarget = true;
                }
                // Briefly after a burst the mount keeps tracking its last target.
                else if ((float)_renderTime - rig.LastFiringTime < AaFireHoldSeconds && rig.LastTargetId != 0 && TryGetTargetWorld(rig.LastTargetId, out target))
                {
                    haveTarget = true;
                }

                Vector3 muzzle = rig.Traverse.GlobalPosition;

                if (haveTarget)
                {
                    Vector3 aim = target - muzzle;
                    // Absolute world azimuth minus the hull's yaw gives the Traverse's
                    // local Y yaw, slewed toward at the rig's rate.
                    float worldYaw = Mathf.Atan2(-aim.Z, aim.X);
                    float targetYaw = worldYaw - node.Rotation.Y;
                    float horiz = new Vector2(aim.X, aim.Z).Length();
                    float targetPitch = Mathf.Clamp(
                        Mathf.Atan2(aim.Y, horiz),
                        TurretMaxDepression, TurretMaxElevation);

                    float newYaw = SlewAngle(rig.Traverse.Rotation.Y, targetYaw, TurretYawRate * (float)delta);
                    rig.Traverse.Rotation = new Vector3(0f, newYaw, 0f);
                    rig.Pitch = Mathf.MoveToward(rig.Pitch, targetPitch, TurretPitchRate * (float)delta);

                    // Audible tell that a battery is engaging, throttled to one cue
                    // every 0.4 s.
                    if (_renderTime - _lastAaReport > 0.4)
                    {
                        _lastAaReport = _renderTime;
                        PlayAt(_splashSound, muzzle, 1500f, -6f);
                    }
                }

                // Cradles are set every frame, so without a target they keep the last pitch rather
                // than returning to level.
                foreach (Node3D cradle in rig.Cradles)
                {
                    cradle.Rotation = new Vector3(0f, 0f, rig.Pitch);
                }

                // Streams are indexed by barrel, so the muzzle array needs at least one entry per
                // stream. The target is only read when haveTarget is set; otherwise it is
                // Vector3.Zero and ignored.
                for (var i = 0; i < rig.Tracers.Length; i++)
                {
                    Vector3 m = rig.Muzzles[i].GlobalPosition;
                    UpdateTracerStream(
                        rig.Tracers[i],
                        m,
                        target,
                        rig.DashThickness,
                        rig.DashLength,
                        haveTarget);
                }
            }
        }

        private AaRig GetOrCreateAaRig(
            VesselSnapshot vessel,
            Node3D node,
            VesselSpec spec,
            string hardpointId,
            int aaIndex)
        {
            // Rigs are cached per vessel and hardpoint. Placement and weapon lookup run only on
            // the first call; later changes to the spec or index have no effect.
            var key = (vessel.Id, hardpointId);
            if (_aaRigs.TryGetValue(key, out AaRig existing))
            {
                return existing;
            }

            Vector3 rigPos;
            Node3D hardpointNode = node.GetNodeOrNull<Node3D>(hardpointId);
            if (hardpointNode != null)
            {
                rigPos = hardpointNode.Position;
            }
            else
            {
                var anchor = node.GetNodeOrNull<Node3D>("AaMount");
                if (anchor != null)
                {
                    // Mounts step aft by 9% of hull length per index and alternate 1.2 units to
                    // one side. With a 100-unit hull, index 1 sits 9 units aft and 1.2 across.
                    rigPos = anchor.Position
                             + new Vector3(
                                 -(float)spec.Hull.Length * 0.09f * aaIndex,
                                 0f,
                                 (aaIndex % 2 == 0) ? 0f : 1.2f);
                }
                else
                {
                    // With no anchor, the position is estimated from the hull. With a 100-unit
                    // hull, index 1 lands 18 units aft, 3.4 up and 1.4 across.
                    rigPos = new Vector3(
                        -(float)spec.Hull.Length * (0.10f + 0.08f * aaIndex),
                        3.4f,
                        (aaIndex % 2 == 0) ? 0f : 1.4f);
                }
            }

            Node3D rig;
            Node3D traverse;
            Node3D crew;
            var cradles = new List<Node3D>();
            var barrelPoints = new List<Node3D>();

            // This always finds a match, because the caller passes a hardpoint taken from this
            // vessel's mounts.
            var aaMount = vessel.Mounts.First(m => m.HardpointId == hardpointId);
            _weapons.TryGetValue(aaMount.WeaponId, out WeaponSpec weapon);
            // An unknown weapon falls back to calibre 0.020 and one barrel. Math.Max keeps at
            // least one barrel even if the spec says zero.
            double calibre = weapon?.Caliber ?? 0.020;
            int barrelCount = Math.Max(1, weapon?.Aa?.Barrels ?? 1);

            var rigScene = "res://props/" + aaMount.WeaponId + ".tscn";
            if (ResourceLoader.Exists(rigScene))
            {
                rig = GD.Load<PackedScene>(rigScene).Instantiate<Node3D>();
                rig.Position = rigPos;
                traverse = rig.GetNode<Node3D>("Traverse");
                foreach (Node cradle in traverse.FindChildren("Cradle*", "Node3D", recursive: true, owned: false))
                {
                    cradles.Add((Node3D)cradle);
                }
                // Sorting muzzles by name keeps barrel i bound to the same muzzle every load.
                // Because the comparison is ordinal, "Muzzle10" sorts before "Muzzle2".
                foreach (Node muzzle in rig.FindChildren("Muzzle*", "Node3D", recursive: true, owned: false).OrderBy(n => n.Name.ToString(), StringComparer.Ordinal))
                {
                    barrelPoints.Add((Node3D)muzzle);
                }
                crew = BuildAaCrew();
                rig.AddChild(crew);
                node.AddChild(rig);
                ApplyMountLivery(rig, vessel);
            }
            else
            {
                // Broken-reference fallback: bare assembly matching the scene's pivot layout.
                rig = new Node3D { Position = rigPos };

                traverse = new Node3D();
                rig.AddChild(traverse);

                traverse.AddChild(new MeshInstance3D
                {
                    Mesh = new CylinderMesh { TopRadius = 0.5f, BottomRadius = 0.6f, Height = 1.4f },
                    MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.22f, 0.24f, 0.26f, 1f) },
                });
                var cradle = new Node3D { Position = new Vector3(-0.4f, 1.1f, 0f) };
                traverse.AddChild(cradle);
                cradles.Add(cradle);

                const float BarrelSpacing = 0.34f;
                // This centres the row on the cradle. Four barrels sit at -0.51, -0.17, 0.17 and
                // 0.51.
                float first = -(barrelCount - 1) * 0.5f * BarrelSpacing;
                var barrelMat = new StandardMaterial3D { AlbedoColor = new Color(0.18f, 0.20f, 0.22f, 1f) };
                for (int b = 0; b < barrelCount; b++)
                {
                    cradle.AddChild(new MeshInstance3D
                    {
                        Mesh = new BoxMesh { Size = new Vector3(3.2f, 0.26f, 0.26f) },
                        Position = new Vector3(1.6f, 0f, first + b * BarrelSpacing),
                        MaterialOverride = barrelMat,
                    });
                    cradle.AddChild(new Node3D { Position = new Vector3(3.2f, 0f, first + b * BarrelSpacing) });
                    // The last child is the muzzle point added just above.
                    barrelPoints.Add((Node3D)cradle.GetChild(cradle.GetChildCount() - 1));
                }

                crew = BuildAaCrew();
                rig.AddChild(crew);
                node.AddChild(rig);
            }

            // Each barrel gets its own stream anchored at its own muzzle, so multi-barrel
            // mounts fire a steady stream from every tube rather than a single burst from
            // one.
            var streams = new TracerStream[barrelCount];
            float speed = TracerSpeed(calibre);
            float spacing = TracerSpacing(calibre);
            // One barrel's emit interval, in seconds. At calibre 0.020, speed is 110 and spacing
            // is 33, giving 0.3 s. With two barrels the timers then start at 0 and 0.15.
            float phaseStep = spacing / speed;
            for (int b = 0; b < barrelCount; b++)
            {
                streams[b] = BuildTracerStream();
                streams[b].Speed = speed;
                streams[b].Spacing = spacing;
                // Stagger each barrel's emit phase so multi-barrel mounts don't fire
                // their streams in unison — interleaves them evenly across the cadence.
                streams[b].EmitTimer = (float)b / barrelCount * phaseStep;
                // The stream root hangs off the hull, not the rig. The rounds are top-level
                // anyway, so they ignore both transforms.
                node.AddChild(streams[b].Root);
            }

            var rigState = new AaRig
            {
                Root = rig,
                Traverse = traverse,
                Cradles = cradles.ToArray(),
                Muzzles = barrelPoints.ToArray(),
                Crew = crew,
                Tracers = streams,
                DashThickness = TracerThickness(calibre),
                DashLength = TracerDashLength(calibre),
            };
            _aaRigs[key] = rigState;
            return rigState;
        }

        /// <summary>Two stand-in crew figures, one either side of the mount; hidden
        /// until the mount is manned.</summary>
        private static Node3D BuildAaCrew()
        {
            var crew = new Node3D { Visible = false };
            foreach (float side in new[] { -1.1f, 1.1f })
            {
                crew.AddChild(new MeshInstance3D
                {
                    Mesh = new CapsuleMesh { Radius = 0.35f, Height = 1.7f },
                    Position = new Vector3(-1.2f, 0.85f, side),
                    MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.55f, 0.50f, 0.40f, 1f) },
                });
            }
            return crew;
        }

        private void ApplyMountLivery(Node3D root, VesselSnapshot vessel)
        {
            // Scenes without a palette method keep their authored look.
            if (!root.HasMethod("set_palette"))
            {
                return;
            }

            // Only the player's hull gets the profile pattern. Other vessels get a palette only
            // when their spec id is listed; otherwise they keep the scene default.
            if (vessel.Id == PlayerVesselId) // Player's profile
            {
                root.Call("set_palette", Profile.PrimaryColor, Profile.SecondaryColor);
                root.Call("set_pattern", Profile.PatternId, Profile.PatternAngle, Profile.PatternScale);
            }
            else if (FactionPalettes.TryGetValue(vessel.SpecId, out (Color primary, Color secondary) pair))
            {
                root.Call("set_palette", pair.primary, pair.secondary);
            }
        }

        /// <summary>Builds a tracer stream: <see cref="TracerPoolSize"/> pre-instantiated dash meshes, one per round in flight,
        /// each on its own top-level transform so a round keeps flying after
        /// the rig that fired it has turned away.</summary>
        private static TracerStream BuildTracerStream()
        {
            var root = new Node3D();
            // The pool size bounds how many rounds one barrel can have in flight at once.
            var rounds = new TracerRound[TracerPoolSize];
            for (var i = 0; i < TracerPoolSize; i++)
            {
                var mat = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    AlbedoColor = TracerPalette[i % TracerPalette.Length],
                    EmissionEnabled = true,
                    Emission = TracerPalette[i % TracerPalette.Length],
                    // Bright enough that every round reads as glowing even in
                    // full daylight.
                    EmissionEnergyMultiplier = 2.1f,
                };
                var mesh = new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = Vector3.One },
                    MaterialOverride = mat,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    TopLevel = true,
                    Visible = false,
                };
                root.AddChild(mesh);
                rounds[i] = new TracerRound { Mesh = mesh, Mat = mat };
            }
            return new TracerStream { Root = root, Rounds = rounds };
        }

        /// <summary>Advances one barrel's round stream: emits new rounds while firing,
        /// then steps every active round forward along its trajectory. When firing
        /// stops, emission just stops and the rounds already in flight fly out on
        /// their own.</summary>
        private void UpdateTracerStream(TracerStream s, Vector3 muzzle, Vector3 target, float thickness, float dashLength, bool firing)
        {
            if (firing)
            {
                Vector3 diff = target - muzzle;
                float dist = diff.Length();
                // Below 2 units the direction would come from dividing by a near-zero length.
                if (dist > 2f)
                {
                    Vector3 fwd = diff / dist;
                    float emitInterval = s.Spacing / s.Speed;
                    s.EmitTimer += _frameDelta;
                    int guard = 0;
                    // The guard caps emissions at one pool's worth per frame, since more would
                    // overwrite rounds launched in the same frame. Any leftover backlog stays in
                    // EmitTimer and is paid out on later frames.
                    while (s.EmitTimer >= emitInterval && guard++ < TracerPoolSize)
                    {
                        s.EmitTimer -= emitInterval;
                        EmitRound(s, muzzle, fwd, dist, thickness, dashLength);
                    }
                }
                // A target right at the muzzle emits nothing and leaves the timer
                // frozen rather than banking a backlog.
            }

            foreach (TracerRound round in s.Rounds)
            {
                if (!round.Active)
                {
                    continue;
                }

                // This runs whether or not the barrel is firing, so rounds already in flight
                // finish their path.
                round.Dist += s.Speed * _frameDelta;
                if (round.Dist >= round.MaxDist)
                {
                    round.Active = false;
                    round.Mesh.Visible = false;
                    continue;
                }

                float u = round.Dist / round.MaxDist;
                // OffA and OffB lie in [-1, 1). The drift therefore grows linearly from nothing at
                // the muzzle to at most 3.5 units on each perpendicular axis at MaxDist.
                Vector3 wobble = (round.PerpA * round.OffA + round.PerpB * round.OffB) * TracerSpreadRadius * u;
                // The mesh is a unit box, so the basis columns size it as thickness × thickness ×
                // dashLength, with the long edge along the flight direction.
                round.Mesh.GlobalTransform = new Transform3D(round.Orient, round.Origin + round.Dir * round.Dist + wobble);
                round.Mesh.Visible = true;
            }
        }

        /// <summary>Launches one round from the pooled slot <c>NextSlot</c> points at,
        /// cycling the shared palette each shot. The round's full trajectory is
        /// computed once here — direction, lateral wobble offsets on a deterministic
        /// noise schedule, and a constant orientation — and it travels at a fixed
        /// speed, dropping out just past the target's distance.</summary>
        private void EmitRound(TracerStream s, Vector3 muzzle, Vector3 dir, float targetDist, float thickness, float dashLength)
        {
            TracerRound round = s.Rounds[s.NextSlot];
            // The ring buffer wraps unconditionally. Once every slot is in flight, the oldest
            // round is reused mid-flight and restarts at the muzzle.
            s.NextSlot = (s.NextSlot + 1) % s.Rounds.Length;

            // Deterministic per-round basis + wobble offsets — sin-hash noise rather
            // than a random table, so identical shots replay identically.
            Vector3 up = Mathf.Abs(dir.Dot(Vector3.Up)) > 0.99f ? Vector3.Right : Vector3.Up;
            round.PerpA = (up.Cross(dir)).Normalized();
            round.PerpB = dir.Cross(round.PerpA).Normalized();
            // The offsets are seeded from ColourStep, so a stream's wobble sequence depends only
            // on how many rounds it has fired.
            round.OffA = (Hash01(s.ColourStep * 1.7f) - 0.5f) * 2f;
            round.OffB = (Hash01(s.ColourStep * 1.7f + 5.3f) - 0.5f) * 2f;

            round.Origin = muzzle;
            round.Dir = dir;
            round.Dist = 0f;
            // Slight overshoot past the target's distance so a round never stops
            // drawing the instant it reaches it.
            round.MaxDist = targetDist + 8f;
            // Basis axes are per-round, not per-stream, so a round keeps its
            // slant for its whole trajectory.
            round.Orient = new Basis(round.PerpA * thickness, round.PerpB * thickness, dir * dashLength);
            round.Active = true;

            Color c = TracerPalette[s.ColourStep % TracerPalette.Length];
            s.ColourStep++;
            round.Mat.AlbedoColor = c;
            round.Mat.Emission = c;
        }

        private static float Hash01(float x)
        {
            // Taking the fractional part keeps the result in [0, 1) for negative sines too, since
            // Floor rounds toward negative infinity.
            float v = Mathf.Sin(x) * 43758.5453f;
            return v - Mathf.Floor(v);
        }

        /// <summary>
        /// At calibre 0.020 the dash is 0.56 thick. Below about 0.0056 the 0.3 floor applies, and
        /// from about 0.0333 the 0.8 ceiling does.
        /// </summary>
        private static float TracerThickness(double caliber) =>
            Mathf.Clamp(0.2f + (float)caliber * 18f, 0.3f, 0.8f);

        /// <summary>
        /// At calibre 0.020 the dash is 4.0 long. At 0.040 it is 5.8.
        /// </summary>
        private static float TracerDashLength(double caliber) =>
            Mathf.Clamp(2.2f + (float)caliber * 90f, 2.6f, 6.5f);

        /// <summary>Game-visible tracer speed, slower for larger calibres.</summary>
        private static float TracerSpeed(double caliber) =>
            Mathf.Clamp(160f - (float)caliber * 2500f, 105f, 145f);

        /// <summary>Distance between rounds in a stream, wider for larger calibres.</summary>
        private static float TracerSpacing(double caliber) =>
            Mathf.Clamp((float)caliber * 1650f, 12f, 44f);

        // --- Gun rotation -----------------------------------------------------

        /// <summary>
        /// Turns each surface turret's yaw node to track the target the snapshot
        /// says it is engaging or has designated, or the player's held gunsight aim;
        /// with neither it returns to its rest bearing. Barrel elevation uses the
        /// sim's ballistic solution when the gun has a muzzle velocity.
        /// Visual-only (*Visualisation, not Simulation*).
        /// </summary>
        private void UpdateTurretTraverse(VesselSnapshot vessel, Node3D node, double delta)
        {
            // Specs absent from TurretNodeMap never traverse their surface turrets.
            if (vessel.Mounts.IsDefaultOrEmpty || !TurretNodeMap.TryGetValue(vessel.SpecId, out Dictionary<string, string[]> turrets))
            {
                return;
            }

            foreach (MountSnapshot mount in vessel.Mounts)
            {
                if (!mount.CanEngageSurface || !turrets.TryGetValue(mount.HardpointId, out string[] turretNames))
                {
                    continue;
                }

                // A target being fired at takes precedence over a merely designated one.
                int aimTarget = mount.FiringAtId != 0 ? mount.FiringAtId : mount.DesignatedTargetId;
                Vector3 target = Vector3.Zero;
                bool hasTarget = aimTarget != 0 && TryGetTargetWorld(aimTarget, out target);

                // Gunsight held aim, used only with nothing to engage.
                (double HeldYaw, double HeldElevation, double At) holding;
                holding = default;
                // A held aim expires PlayerAimHoldSeconds after it was recorded. It applies only
                // to the player's own hull.
                bool holdingAim = !hasTarget
                    && vessel.Id == PlayerVesselId
                    && _playerGunAim.TryGetValue(mount.HardpointId, out holding)
                    && _renderTime - holding.At < PlayerAimHoldSeconds;

                // A weapon without a muzzle velocity aims along the straight line of sight
                // instead.
                double muzzleVelocity = _weapons.TryGetValue(mount.WeaponId, out WeaponSpec gunWeapon) ? gunWeapon.Gun?.MuzzleVelocity ?? 0d : 0d;

                foreach (string name in turretNames)
                {
                    Node3D turret = node.GetNodeOrNull<Node3D>(name);
                    if (turret == null)
                    {
                        continue;
                    }

                    TurretRig rig = GetOrCreateTurretRig(vessel.Id, name, turret);

                    // With neither a held aim nor a target, both angles stay zero and the turret
                    // slews back to rest.
                    float targetYaw = 0f;
                    float targetPitch = 0f;

                    if (holdingAim)
                    {
                        // The held yaw is a world bearing, so the hull's yaw is removed to get the
                        // turret's local angle.
                        targetYaw = (float)holding.HeldYaw - node.Rotation.Y;
                        targetPitch = Mathf.Clamp((float)holding.HeldElevation,
                                                    TurretMaxDepression,
                                                    TurretMaxElevation);
                    }
                    else if (hasTarget)
                    {
                        Vector3 toTarget = target - turret.GlobalPosition;
                        targetYaw = Mathf.Atan2(-toTarget.Z, toTarget.X) - node.Rotation.Y;
                        float horizDist = new Vector2(toTarget.X, toTarget.Z).Length();
                        targetPitch = muzzleVelocity > 0
                            // Lead elevation: where the round must actually be
                            // aimed at this range, by the same solution that
                            // shaped its trace — clamped to the barrel travel.
                            ? Mathf.Clamp((float)Ballistics.ElevationFor(
                                              horizDist,
                                              muzzleVelocity),
                                          TurretMaxDepression,
                                          TurretMaxElevation)
                            : Mathf.Clamp(Mathf.Atan2(toTarget.Y, horizDist),
                                          TurretMaxDepression,
                                          TurretMaxElevation);
                    }

                    rig.Yaw = SlewAngle(rig.Yaw, targetYaw, TurretYawRate * (float)delta);
                    rig.Pitch = Mathf.MoveToward(rig.Pitch, targetPitch, TurretPitchRate * (float)delta);

                    turret.Rotation = new Vector3(0f, rig.Yaw, 0f);
                    // The elevation is rebuilt from each barrel's captured rest transform every
                    // frame, so pitch never compounds. The pivot sits 5 units along the turret's
                    // local +X.
                    var elevate = BarrelPitchXform(new Vector3(5f, 0f, 0f), rig.Pitch);
                    foreach ((Node3D barrel, Transform3D rest) in rig.Barrels)
                    {
                        barrel.Transform = elevate * rest;
                    }
                }
            }
        }

        private TurretRig GetOrCreateTurretRig(int vesselId, string turretName, Node3D turret)
        {
            var key = (vesselId, turretName);
            if (!_turretRigs.TryGetValue(key, out TurretRig rig))
            {
                (Node3D barrel, Transform3D rest)[] barrels = turret
                    .GetChildren()
                    .OfType<Node3D>()
                    .Where(c => c.Name.ToString().StartsWith("Barrel"))
                    .Select(b => (b, b.Transform))
                    .ToArray();
                rig = new TurretRig { Turret = turret, Barrels = barrels };
                _turretRigs[key] = rig;
            }
            return rig;
        }

        /// <summary>Gun-sight anchor: world position of the player's turret for the
        /// hardpoint, or <see cref="Vector3.Inf"/> when there is none.</summary>
        public Vector3 GunSightAnchor(string hardpointId)
        {
            Node3D turret = AnchorTurret(hardpointId);
            if (turret != null)
            {
                return turret.GlobalPosition;
            }
            return Vector3.Inf;
        }

        /// <summary>Resting look bearing of the player's turret for the hardpoint:
        /// the hull's heading, turned half a circle for turrets whose barrels point
        /// astern. NaN when there is no turret or no player vessel.</summary>
        public double GunSightLookBearing(string hardpointId)
        {
            Node3D turret = AnchorTurret(hardpointId);
            VesselSnapshot vessel = _current?.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
            if (turret == null || vessel == null)
            {
                return double.NaN;
            }

            // The average sign of the barrels' X offsets decides facing. A turret with no barrels
            // counts as facing forward.
            float barrelX = turret
                .GetChildren()
                .OfType<Node3D>()
                .Where(c => c.Name.ToString().StartsWith("Barrel"))
                .Select(b => b.Position.X)
                .DefaultIfEmpty(1f)
                .Average();
            if (barrelX < 0f)
            {
                // The bearing isn't wrapped and may exceed 2π.
                return vessel.Heading + Mathf.Pi;
            }
            return vessel.Heading;
        }

        /// <summary>The player's turret node for a hardpoint; with several, the one
        /// mounted highest.</summary>
        private Node3D AnchorTurret(string hardpointId)
        {
            if (_current == null || !_vesselNodes.TryGetValue(PlayerVesselId, out Node3D vesselNode))
            {
                return null;
            }

            VesselSnapshot vessel = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
            if (vessel == null
                || !TurretNodeMap.TryGetValue(vessel.SpecId, out Dictionary<string, string[]> turrets)
                || !turrets.TryGetValue(hardpointId, out string[] turretNames))
            {
                return null;
            }

            Node3D highest = null;
            foreach (string name in turretNames)
            {
                Node3D turret = vesselNode.GetNodeOrNull<Node3D>(name);
                if (turret == null)
                {
                    continue;
                }
                // Ties keep the turret listed first.
                if (highest == null || turret.GlobalPosition.Y > highest.GlobalPosition.Y)
                {
                    highest = turret;
                }
            }
            return highest;
        }

        private bool TryGetTargetWorld(int targetId, out Vector3 position)
        {
            // Vessels are checked before aircraft, so an id present in both resolves to the
            // vessel.
            if (_vesselNodes.TryGetValue(targetId, out Node3D vesselNode))
            {
                position = vesselNode.GlobalPosition;
                return true;
            }
            if (_aircraftNodes.TryGetValue(targetId, out Node3D aircraftNode))
            {
                position = aircraftNode.GlobalPosition;
                return true;
            }
            position = Vector3.Zero;
            return false;
        }

        /// <summary>Rotation about the local Z axis by <paramref name="pitch"/>, around
        /// <paramref name="pivot"/>.</summary>
        private static Transform3D BarrelPitchXform(Vector3 pivot, float pitch)
        {
            // Vector3.Back is +Z, so this pitches about the local Z axis. The pivot is moved to
            // the origin, rotated, then moved back.
            var rotate = new Transform3D(new Basis(Vector3.Back, pitch), Vector3.Zero);
            return new Transform3D(Basis.Identity, pivot) * rotate * new Transform3D(Basis.Identity, -pivot);
        }

        /// <summary>Steps an angle toward a target along the shorter way round, by at
        /// most <paramref name="maxDelta"/>.</summary>
        private static float SlewAngle(float from, float to, float maxDelta)
        {
            // AngleDifference gives the shorter signed gap. The sum isn't wrapped, so the stored
            // angle can drift past ±π; only its value modulo a full turn matters.
            float diff = Mathf.AngleDifference(from, to);
            if (Mathf.Abs(diff) <= maxDelta)
            {
                return from + diff;
            }
            return from + Mathf.Sign(diff) * maxDelta;
        }

        public string GetRandomTip() => Menu.RandomTip();

        /// <summary>True the first time only; marks the controls hint as shown.</summary>
        public bool ConsumeControlsHint()
        {
            if (Settings.ControlsHintShown)
            {
                return false;
            }
            Settings.MarkControlsHintShown();
            return true;
        }

        /// <summary>True the first time only; marks the command hint as shown.</summary>
        public bool ConsumeCommandHint()
        {
            if (Settings.CommandHintShown)
            {
                return false;
            }
            Settings.MarkCommandHintShown();
            return true;
        }

        public bool CycleTimeScale()
        {
            if (TimeControlLocked)
            {
                return false;
            }
            if (IsObserving)
            {
                _observer.CycleSpeed();
                return true;
            }
            // Speeds cycle 1, 2, 4, 8, then back to 1. Any other value also resets to 1.
            _timeScale = _timeScale switch
            {
                1 => 2,
                2 => 4,
                4 => 8,
                _ => 1,
            };
            return true;
        }

        /// <summary>The active compression for the clock readout.</summary>
        public int GetTimeScale() => IsObserving ? _observer.Speed : _timeScale;

        /// <summary>The room clock's simulated-seconds-per-wall-second, 1 until
        /// a relay start sets it.</summary>
        public double GetNetSpeed() => _netSpeed;

        /// <summary>Turn rate of the player's hull, from its vessel spec. Zero, with a
        /// one-time error, when the snapshot carries no player vessel.</summary>
        public double PlayerTurnRate()
        {
            foreach (VesselSnapshot vessel in _current.Vessels)
            {
                if (vessel.Id == PlayerVesselId)
                {
                    return _vesselSpecs[vessel.SpecId].Mobility.TurnRate;
                }
            }
            // The flag keeps this error to a single log entry for as long as it stays set.
            if (!_turnRateMissingLogged)
            {
                _turnRateMissingLogged = true;
                Log.Error($"helm is inert — no vessel with id {PlayerVesselId} (slot {_netSlot}) in the snapshot at tick {_current.Tick}; the ordered heading cannot slew");
            }
            return 0d;
        }

        /// <summary>This client's own vessel — the hull its inputs drive — from the
        /// client's slot and the slot map.</summary>
        private int PlayerVesselId => VesselOwnership.OwnVesselId(_netSlot, _slotMap);

        /// <summary>The room's reference vessel, from the slot map.</summary>
        private int NetRunReferenceVesselId => VesselOwnership.ReferenceVesselId(_slotMap);

        public int OwnVesselId() => PlayerVesselId;

        public bool IsOwnVessel(int vesselId) => VesselOwnership.IsOwnVessel(_netSlot, _slotMap, vesselId);

        /// <summary>Whether the stabilised gun sight is on.</summary>
        public bool StabilizedSightEnabled() => Settings.StabilizedSight;
    }
}
