using CyvaNia.Sim.Ai;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Commands;

/// <summary>
/// Scripted spawn of a new vessel. <paramref name="weapons"/> resolves the class's loadout —
/// when null, the vessel spawns unarmed. <paramref name="aircraft"/> and <paramref name="side"/>
/// are passed on to the vessel. <paramref name="aiRole"/> attaches an AI when given; null
/// leaves the vessel controlled by ordinary orders or the player. Land-based vessels are
/// anchored to the ground and must spawn on land.
/// </summary>
public sealed class SpawnVesselCommand(
    VesselSpec spec,
    double x,
    double y,
    double heading,
    IReadOnlyDictionary<string, WeaponSpec>? weapons = null,
    string? aiRole = null,
    IReadOnlyList<(double X, double Y)>? waypoints = null,
    IReadOnlyDictionary<string, AircraftSpec>? aircraft = null,
    int side = 0) : SimCommand
{
    private static readonly Dictionary<string, WeaponSpec> NoWeapons = new();

    internal override void Apply(SimState state)
    {
        // Checked before an entity ID is drawn, so this rejection leaves NextEntityId unchanged.
        if (waypoints is not null && aiRole != "convoy")
        {
            throw new DataException(spec.Id,
                $"ai role '{aiRole ?? "none"}' does not follow waypoints — only 'convoy' does");
        }

        // A shared empty dictionary stands in for a null loadout, so Vessel always receives a
        // non-null map.
        var vessel = new Vessel(state.NextEntityId++, spec, x, y, heading, weapons ?? NoWeapons, aircraft, side);
        if (spec.IsLandBased)
        {
            var groundHeight = state.TerrainQuery.HeightAt(x, y);
            // Zero counts as water level and is refused; negative infinity is reported as open
            // water.
            if (groundHeight <= 0.0)
            {
                throw new DataException(spec.Id,
                    $"{spec.Class} must spawn on land or a pad — terrain height at ({x}, {y}) is " +
                    $"{(double.IsNegativeInfinity(groundHeight) ? "open water" : $"{groundHeight} m")}");
            }

            vessel.AnchorToGround(groundHeight);
        }

        // Switch arms are tried in order, so the emplacement guard must stay above the escort,
        // convoy and torpedo_run arms or those would match first.
        vessel.Ai = aiRole switch
        {
            null => null,
            "escort" or "convoy" or "torpedo_run" when spec.IsEmplacement =>
                throw new DataException(spec.Id,
                    $"ai role '{aiRole}' cannot steer a static emplacement (use brawler or none)"),
            "escort" => new EscortAi(x, y),
            "convoy" => new ConvoyAi(waypoints ?? throw new DataException(spec.Id, "ai role 'convoy' requires waypoints")),
            "brawler" => new BrawlerAi(),
            "ambush" or "crew" => CommandedAi.Defend(),
            "torpedo_run" => new TorpedoRunAi(x, y),
            _ => throw new DataException(spec.Id,
                $"unknown ai role '{aiRole}' (known: escort, convoy, brawler, ambush, crew, torpedo_run)"),
        };

        // The vessel joins state only after every check passes, so a throw never leaves a
        // half-built vessel in the sim.
        state.Vessels.Add(vessel);
    }
}
