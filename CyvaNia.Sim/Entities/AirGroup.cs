using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using CyvaNia.Sim.Data;

namespace CyvaNia.Sim.Entities;

/// <summary>
/// A carrier's organic air component: a deck of launch spots, a per-type
/// airframe stock, launch-on-demand, a cadence between launches, a steady-wind gate, and a marshal
/// queue of recovering aircraft. Owned by a Vessel; absent on any vessel whose spec lacks air_group.
/// </summary>
internal sealed class AirGroup
{
    // An organic wing's orbit station — beyond the merge radius, so a freshly launched wing holds loose until a
    // human expresses intent (the original geometry, back when the orbit was the wing's base behaviour).
    private const double OrbitRadius = 1200;

    private readonly VesselSpec.AirGroupSpec.DeckSpec _deck;
    private readonly Spot[] _spots;
    private readonly int _rollTicks, _cadenceInterval, _rearmTicks;
    private readonly VesselSpec.AirGroupSpec.LaunchWindSpec _launchWind;
    private readonly Dictionary<string, int> _stock = new();
    private readonly Dictionary<string, AircraftSpec> _specs = new();
    private readonly List<WingLaunch> _pending = new();
    private readonly List<RearmEntry> _rearm = new();
    private readonly List<int> _marshal = new();
    private readonly List<string> _typeOrder;
    private int _cadenceTicks;
    private int _waveOffs;
    private string _holdReason = "";

    public AirGroup(VesselSpec.AirGroupSpec spec, IReadOnlyDictionary<string, AircraftSpec> aircraft,
        string vesselId)
    {
        _deck = spec.Deck; _launchWind = spec.LaunchWind;
        // Seconds become 30 Hz ticks, rounded up so a fraction never shortens the roll. For
        // example, 2.5 s gives 75 ticks and 2.51 s gives 76.
        _rollTicks = (int)Math.Ceiling(spec.TakeoffRollSeconds * Scenario.TicksPerSecond);
        _cadenceInterval = (int)Math.Ceiling(spec.LaunchCadenceSeconds * Scenario.TicksPerSecond);
        _spots = new Spot[spec.DeckSpots];
        for (var i = 0; i < _spots.Length; i++) _spots[i] = new Spot();
        foreach (var (typeId, count) in spec.Stock)
        {
            if (!aircraft.TryGetValue(typeId, out var a))
                throw new DataException(vesselId,
                    $"air_group stocks unknown aircraft '{typeId}' — not in the provided aircraft specs");
            _stock[typeId] = count;
            _specs[typeId] = a;
        }
        _rearmTicks = (int)Math.Ceiling(spec.RearmSeconds * Scenario.TicksPerSecond);
        // Ordinal order is fixed across runs and cultures. RearmEntry stores an index into this
        // list, so it must not change after construction.
        _typeOrder = _stock.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
    }

    /// <summary>Stocks at least one aircraft of this type (drawdown).</summary>
    public bool Stocks(string aircraftId) => _specs.ContainsKey(aircraftId);

    /// <summary>Whether the wing's launch is in progress here — pending, or part-launched on a spot.</summary>
    public bool WingLaunching(int wingId) =>
        _pending.Exists(w => w.WingId == wingId) || Array.Exists(_spots, s => s.Occupied && s.WingId == wingId);

    /// <summary>Whether the aircraft is holding in this carrier's marshal queue.</summary>
    public bool IsMarshalled(int aircraftId) => _marshal.Contains(aircraftId);

    /// <summary>Marshal a separated aircraft for recovery; already queued aircraft keep their place.</summary>
    public void JoinMarshal(int aircraftId) { if (!_marshal.Contains(aircraftId)) _marshal.Add(aircraftId); }

    /// <summary>The aircraft holding the first landing slot — the carrier's Deck Officer grants it the slot, and
    /// Carrier Air Ops directs its approach: the marshal queue's front
    /// when the deck is clear, else none (0) until a spot clears.</summary>
    public int LandingSlotHolder => _marshal.Count > 0 && _spots.All(s => !s.Occupied) ? _marshal[0] : 0;

    /// <summary>The Deck Officer's waveoff: send the aircraft round for
    /// another pass — it leaves its place in the marshal queue and rejoins at the tail, no penalty. A no-op
    /// when the queue is empty or the aircraft is already last in line.</summary>
    public void WaveOff(int aircraftId)
    {
        // A wave-off of the last aircraft in line does not count toward _waveOffs.
        if (_marshal.Count == 0 || _marshal[^1] == aircraftId) return;    // already at the tail — nothing to do
        // An aircraft not in the queue is ignored and is not counted.
        if (!_marshal.Remove(aircraftId)) return;
        _marshal.Add(aircraftId);                                         // back in line for the next pass
        _waveOffs++;
    }

    /// <summary>
    /// Take an airframe off-deck to rearm, preserving its wing identity.
    /// Without a resume route it re-enters stock after <c>RearmSeconds</c>; with one it re-pends as a
    /// one-airframe wing flying that route once the rearm completes.
    /// </summary>
    public void BeginRearm(string aircraftId, int wingId = 0, int side = 0,
        IReadOnlyList<(double X, double Y)>? resumeRoute = null)
    {
        // A type this carrier does not stock gets index -1, and the rearm is dropped.
        var typeIndex = _typeOrder.IndexOf(aircraftId);
        if (typeIndex >= 0)
            _rearm.Add(new RearmEntry(typeIndex, _rearmTicks) { ResumeWingId = wingId, ResumeSide = side, ResumeRoute = resumeRoute });
    }

    /// <summary>Pend a launch of <paramref name="count"/> airframes as one wing, in pend order.
    /// Unknown types and non-positive counts are ignored.</summary>
    public void Enqueue(string aircraftId, int count, int side, WingOrder order, int wingId)
    {
        if (count <= 0 || !_specs.TryGetValue(aircraftId, out var spec)) return;
        _pending.Add(new WingLaunch(wingId, spec, side, count, order, null));
    }

    /// <summary>One air-group sub-tick, before physics: marshal pruning → rearms firing →
    /// deck spot rolls → cadence countdown → damage/wind gate → pull. The hold reason is re-derived each
    /// call so a lifted halt or a turn into the wind clears it automatically.</summary>
    public void Update(Vessel carrier, SimState state)
    {
        // Marshal first: an aircraft drops out unless it is still returning and not yet recovered.
        _marshal.RemoveAll(id => !(state.Aircraft.Find(a => a.Id == id) is { Returning: true, Recovered: false }));
        // Rearms tick and fire: returns with a held route re-pend for a second pass —
        // count 1, no stock, default order. They compete with first-pass wings for the next cadence
        // slot in pend order; their airframes already left the stock pool.
        foreach (var entry in _rearm)
        {
            // The decrement happens before the test, so an entry made with N ticks fires on the
            // Nth Update. With 0 ticks it fires on the first Update.
            if (--entry.TicksLeft > 0) continue;
            // A second pass goes back into the queue as one airframe under its old wing id with
            // the default order. Neither branch takes from stock.
            if (entry.ResumeRoute is not null)
                _pending.Add(new WingLaunch(entry.ResumeWingId, _specs[_typeOrder[entry.TypeIndex]],
                    entry.ResumeSide, 1, default, entry.ResumeRoute));
            else _stock[_typeOrder[entry.TypeIndex]]++;
        }
        // Fired entries are removed after the loop because the list cannot change while foreach
        // walks it.
        _rearm.RemoveAll(entry => entry.TicksLeft <= 0);
        // Deck spots roll; at rotation a climb-out forms at the launch datum.
        foreach (var spot in _spots)
        {
            if (!spot.Occupied) continue;
            // A spot filled at the end of one Update starts counting down on the next. A roll of 0
            // ticks still waits one Update.
            if (--spot.RollTicksLeft > 0) continue;
            // Launch reads the spot's type, wing, order and route, so it must run before Clear
            // wipes them.
            Launch(spot, carrier, state);
            spot.Clear();
        }
        // The cadence cools toward the next launch.
        if (_cadenceTicks > 0) _cadenceTicks--;
        // Hold reason: a flight-ops halt beats wind and stops all launches; re-derived each tick so both clear on their own.
        _holdReason = "";
        // A halt returns before the pull, so nothing launches. The hold reason shows only while
        // something is pending or marshalled.
        if (carrier.FlightOpsHalted)
        {
            _holdReason = _pending.Count > 0 || _marshal.Count > 0 ? "DAMAGE" : "";
            return;
        }
        else if (state.WindFrom is { } windFrom && _pending.Count > 0)
        {
            // The steady-wind launch gate.
            var offAngle = Math.Abs(SimMath.NormalizeAngle(carrier.Heading - windFrom));
            // The wind gate applies only when wind is set and a launch is pending. Heading more
            // than MaxOffAngle off the wind, or speed below MinSpeed, holds the launch. Recovery
            // is not gated by wind.
            if (offAngle > _launchWind.MaxOffAngle || carrier.Speed < _launchWind.MinSpeed)
            {
                _holdReason = "WIND";
                return;
            }
        }
        // Recovery takes the deck first: any marshalled aircraft blocks every launch, whatever the
        // cadence.
        if (_cadenceTicks > 0 || _marshal.Count > 0) return;
        var free = FreeSpot();
        if (free is null) return;
        // Pull: the first pending wing whose type still stocks an airframe — lack waits — or
        // any second-pass launch (its RouteOverride), which draws no stock: pend order,
        // never abort.
        var idx = _pending.FindIndex(w => w.RouteOverride is not null || _stock[w.Type.Id] > 0);
        if (idx < 0) return;
        var pull = _pending[idx];
        // At most one spot is filled per Update, and always the lowest free index.
        free.Occupy(pull.Type, pull.WingId, pull.Side, pull.Order, _rollTicks, pull.RouteOverride);
        if (pull.RouteOverride is null) _stock[pull.Type.Id]--;
        // A wing keeps its place in the queue until every airframe has been pulled. For example, a
        // count of 3 needs three cadence slots.
        if (--pull.CountRemaining <= 0) _pending.RemoveAt(idx);
        _cadenceTicks = _cadenceInterval;
    }

    private void Launch(Spot spot, Vessel carrier, SimState state)
    {
        // The climb-out forms at the deck's launch datum: forward of the carrier along its heading plus the deck offset.
        var heading = SimMath.NormalizeAngle(carrier.Heading + _deck.HeadingOffset);
        // The launch datum lies ForwardOffset along the combined heading. For example, at heading
        // 0 it is (X + ForwardOffset, Y).
        var x = carrier.X + _deck.ForwardOffset * SimMath.Cos(heading);
        var y = carrier.Y + _deck.ForwardOffset * SimMath.Sin(heading);
        // The wing's members already on record are stamped on the new airframe.
        var memberCount = 0;
        // This counts only members launched before this airframe, so the wing's first airframe
        // gets 0.
        foreach (var memberWingId in state.WingMembership.Values) if (memberWingId == spot.WingId) memberCount++;
        var aircraft = new Aircraft(state.NextEntityId++, spot.Type, spot.Side,
            x, y, heading, spot.RouteOverride ?? BuildRoute(spot.Order), carrier.Id, memberCount, true);
        state.Aircraft.Add(aircraft);
        // The airframe is recorded under its wing after counting, so it never counts itself.
        state.WingMembership[aircraft.Id] = spot.WingId;          // a wing is its sections
    }

    /// <summary>The wing's waypoint route for the resolved order: an orbit a rough
    /// four-point circle around the order's point, anything else that single point.</summary>
    private static IReadOnlyList<(double X, double Y)> BuildRoute(WingOrder order) => order.Kind switch
    {
        WingOrderKind.Orbit => [(order.X + OrbitRadius, order.Y), (order.X, order.Y + OrbitRadius),
            (order.X - OrbitRadius, order.Y), (order.X, order.Y - OrbitRadius)],
        _ => [(order.X, order.Y)],
    };

    private Spot? FreeSpot()
    {
        foreach (var spot in _spots) if (!spot.Occupied) return spot;
        return null;
    }

    /// <summary>Per-type stock, per-spot roll progress, and the hold reason.</summary>
    public DeckSnapshot ToSnapshot()
    {
        var spots = ImmutableArray.CreateBuilder<DeckSpotSnapshot>(_spots.Length);
        for (var i = 0; i < _spots.Length; i++)
        {
            var s = _spots[i];
            // Roll progress runs from 0 toward 1. For example, 15 of 60 ticks left gives 0.75; a
            // zero-tick roll shows 1.
            var progress = s.Occupied ? 1 - (double)s.RollTicksLeft / Math.Max(_rollTicks, 1) : 0;
            spots.Add(new DeckSpotSnapshot(i, s.Occupied, s.Occupied ? s.Type.Id : null, s.WingId, progress));
        }
        var stock = ImmutableArray.CreateBuilder<AirStockSnapshot>(_stock.Count);
        // This uses the same ordinal order as AddToHash, so snapshots and hashes list types in the
        // same order.
        foreach (var k in _stock.Keys.OrderBy(k => k, StringComparer.Ordinal))
            stock.Add(new AirStockSnapshot(k, _stock[k]));
        var rearm = ImmutableArray.CreateBuilder<AirRearmSnapshot>(_rearm.Count);
        foreach (var entry in _rearm)
            rearm.Add(new AirRearmSnapshot(_typeOrder[entry.TypeIndex], entry.TicksLeft * (1.0 / Scenario.TicksPerSecond)));
        // An occupied spot reports LAUNCHING even when aircraft are also marshalled.
        var deck = _spots.Any(s => s.Occupied) ? "LAUNCHING" : _marshal.Count > 0 ? "RECOVERING" : "READY";
        return new DeckSnapshot(spots.MoveToImmutable(), stock.MoveToImmutable(), _pending.Count,
            rearm.MoveToImmutable(), deck, _marshal.Count, _waveOffs, _holdReason);
    }

    /// <summary>
    /// The field order here is part of the hash. Reordering or adding fields changes every hash,
    /// even when the state is the same.
    /// </summary>
    public void AddToHash(ref StateHash hash)
    {
        hash.Add((ulong)_cadenceTicks);
        hash.Add((ulong)_waveOffs);
        hash.Add((ulong)_marshal.Count);
        foreach (var id in _marshal) hash.Add((ulong)id);
        // Only the counts are hashed. Their keys are fixed by the ordinal order.
        foreach (var k in _stock.Keys.OrderBy(k => k, StringComparer.Ordinal)) hash.Add((ulong)_stock[k]);
        foreach (var s in _spots)
        {
            hash.Add((ulong)(s.Occupied ? 1 : 0));
            hash.Add((ulong)s.WingId);
            hash.Add((ulong)s.RollTicksLeft);
            hash.Add((ulong)s.Side);
            hash.Add((ulong)s.Order.Kind);
            hash.Add(s.Order.X);
            hash.Add(s.Order.Y);
            AddRoute(ref hash, s.RouteOverride);
        }
        foreach (var w in _pending)
        {
            hash.Add((ulong)w.WingId); hash.Add((ulong)w.Side); hash.Add((ulong)w.CountRemaining);
            hash.Add((ulong)w.Order.Kind); hash.Add(w.Order.X); hash.Add(w.Order.Y);
            AddRoute(ref hash, w.RouteOverride);
        }
        hash.Add((ulong)_rearm.Count);
        foreach (var entry in _rearm)
        {
            hash.Add((ulong)entry.TypeIndex);
            hash.Add((ulong)entry.TicksLeft);
            hash.Add((ulong)entry.ResumeWingId); hash.Add((ulong)entry.ResumeSide);
            AddRoute(ref hash, entry.ResumeRoute);
        }
    }

    /// <summary>One second-pass route, or a presence count. The count prefix
    /// precedes the coordinates, which follow in route order.</summary>
    private static void AddRoute(ref StateHash hash, IReadOnlyList<(double X, double Y)>? route)
    {
        // A null route and an empty route both add 0 and hash the same.
        hash.Add((ulong)(route?.Count ?? 0));
        if (route is null) return;
        foreach (var (x, y) in route) { hash.Add(x); hash.Add(y); }
    }

    /// <summary>A deck position — position index from DeckSpots, not Type.</summary>
    private sealed class Spot
    {
        /// <summary>
        /// This is a field so Update can decrement it in place.
        /// </summary>
        public int RollTicksLeft;
        public bool Occupied { get; private set; }
        public AircraftSpec Type { get; private set; } = null!;
        public int WingId { get; private set; }
        public int Side { get; private set; }
        public WingOrder Order { get; private set; }
        /// <summary>A second-pass launch's recovered route — null for a first pass, whose
        /// route is built from the order at <c>Launch</c>.</summary>
        public IReadOnlyList<(double X, double Y)>? RouteOverride { get; private set; }
        public void Occupy(AircraftSpec type, int wingId, int side, WingOrder order, int rollTicks,
            IReadOnlyList<(double X, double Y)>? routeOverride = null)
        {
            Occupied = true; Type = type; WingId = wingId; Side = side; Order = order; RouteOverride = routeOverride;
            RollTicksLeft = rollTicks;
        }
        public void Clear()
        {
            // Every field is reset so a free spot always hashes to the same values.
            Occupied = false; Type = null!; WingId = 0; Side = 0; Order = default; RouteOverride = null; RollTicksLeft = 0;
        }
    }

    /// <summary>One rearming airframe: its type, remaining ticks, wing identity,
    /// side, and — for a second pass — its recovered route; firing with a route re-pends a
    /// wing rather than returning the airframe to stock.</summary>
    private sealed class RearmEntry(int typeIndex, int ticksLeft)
    {
        public int TypeIndex { get; } = typeIndex;
        public int TicksLeft { get; set; } = ticksLeft;
        public int ResumeWingId { get; init; }
        public int ResumeSide { get; init; }
        public IReadOnlyList<(double X, double Y)>? ResumeRoute { get; init; }
    }

    /// <summary>An order-resolved wing waiting for stock and a slot: count drains one pull
    /// per cadence slot — or <paramref name="routeOverride"/> marks a second pass,
    /// launching with the returned route and no new draw from stock (the gate's <c>RouteOverride is not
    /// null || Stock &gt; 0</c>).</summary>
    private sealed class WingLaunch(int wingId, AircraftSpec type, int side, int count, WingOrder order,
        IReadOnlyList<(double X, double Y)>? routeOverride = null)
    {
        public int WingId { get; } = wingId;
        public AircraftSpec Type { get; } = type;
        public int Side { get; } = side;
        public int CountRemaining { get; set; } = count;
        public WingOrder Order { get; } = order;
        public IReadOnlyList<(double X, double Y)>? RouteOverride { get; } = routeOverride;
    }
}
