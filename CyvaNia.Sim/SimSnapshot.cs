using System.Collections.Immutable;
using CyvaNia.Sim.Ai;
using CyvaNia.Sim.Detection;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim;

/// <summary>One tick's read-only view of the world, one array per table.</summary>
public sealed record SimSnapshot(
    long Tick,
    double TimeSeconds,
    ImmutableArray<VesselSnapshot> Vessels,
    ImmutableArray<TorpedoSnapshot> Torpedoes,
    ImmutableArray<ShellSnapshot> Shells,
    ImmutableArray<ThrownDepthChargeSnapshot> ThrownDepthCharges,
    ImmutableArray<DetectionTrackSnapshot> Tracks,
    ImmutableArray<PingSnapshot> Pings,
    ImmutableArray<DepthChargeSnapshot> DepthCharges,
    ImmutableArray<MineSnapshot> Mines,
    ImmutableArray<DetonationSnapshot> Detonations,
    ImmutableArray<AircraftSnapshot> Aircraft,
    ImmutableArray<AircraftDownSnapshot> AircraftDowns,
    double? WindFrom);
