/*
 * Gathers, once per frame, the map pieces, progress counts, zones and timers for whichever level
 * objectives are running. Scan is the entry point. At most once per LookupSeconds it re-finds the
 * active objective managers and hunt targets through Lookup. Every call it then clears the
 * per-frame lists and runs one scanner per objective kind, each in its own try, and finally
 * snapshots the timers. ClaimPointer only matches pieces that Add registered during this frame's
 * Scan, so it must be called after Scan. PieceIcon and IsPointedAt read what ClaimPointer stored.
 * IsHuntTarget marks pointed-at hunt targets the same way.
 * Reset drops all cached state and forces a lookup on the next Scan.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Il2CppInterop.Runtime;
using UnityEngine;
using Vector2 = System.Numerics.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace SpellBrigadeMinimap;

/// <summary>
/// Everything drawn on the map about the level's own objectives: the objects an objective wants
/// (berries to collect, crates to push into their zone, animals to herd into theirs, statues
/// to smash, goo to clean up), and the shapes around them (those zones).
/// </summary>
internal sealed class ObjectivePieces
{
    // The objective list is looked up once a second rather than every frame: it almost never
    // changes and Il2Cpp list scans aren't free.
    private const float LookupSeconds = 1f;

    /// <summary>
    /// The active instance of each objective kind as found by the last Lookup, or null when none is
    /// running. They persist between lookups, so each scanner re-checks isDespawning every frame.
    /// </summary>
    private CollectObjectiveManager collect;
    private PushObjectiveManager push;
    private HerdingObjectiveManager herd;
    private PetrifiedEnemiesObjectiveManager petrified;
    private CleanObjectiveManager clean;
    private OrderObjective order;
    private CaptureObjectiveManager capture;
    private SacrificeObjectiveManager sacrifice;
    private HuntTargetObjective hunt;
    /// <summary>
    /// Starts at 0, so the first Scan with a non-negative time always runs a lookup.
    /// </summary>
    private float nextLookup;
    /// <summary>
    /// Keys of one-time info messages already written by Once. Reset never clears it, so each
    /// message appears at most once for the life of this instance.
    /// </summary>
    private readonly HashSet<string> logged = new HashSet<string>();
    /// <summary>
    /// Reused buffers that Spawned fills during Lookup, so no new lists are allocated per lookup.
    /// </summary>
    private readonly List<ObjectiveManagerBase> managerScratch = new List<ObjectiveManagerBase>();
    private readonly List<HuntTarget> huntScratch = new List<HuntTarget>();
    /// <summary>
    /// Seconds left per ping icon name, as read at timeReadAt; TimeLeft extrapolates from that
    /// moment.
    /// </summary>
    private readonly Dictionary<string, float> timeLeft = new Dictionary<string, float>();
    private float timeReadAt;

    /// <summary>The objective pieces this frame, whatever kind they are.</summary>
    public readonly List<Piece> Pieces = new List<Piece>();

    /// <summary>Per-kind progress toward a counted goal this frame.</summary>
    public readonly List<ObjectiveCount> Counts = new List<ObjectiveCount>();

    /// <summary>The map-sized shapes the objectives run in this frame.</summary>
    public readonly List<ObjectiveZone> Zones = new List<ObjectiveZone>();

    /// <summary>The destinations you're sent to during a hunt, while one is running.</summary>
    public readonly List<Piece> HuntTargets = new List<Piece>();

    /// <summary>
    /// The goo the current clean objective (if that's the one running) wants cleaned up, as a
    /// display colour; null the rest of the time.
    /// </summary>
    public Color? GooColour { get; private set; }

    /// <summary>
    /// The transforms of the pieces that belong to an objective, keyed by the transform's Il2Cpp
    /// pointer, valued by what they are. Updated as the pieces are scanned, cleared each scan.
    /// </summary>
    private readonly Dictionary<IntPtr, PieceKind> pieceTransforms = new Dictionary<IntPtr, PieceKind>();

    /// <summary>
    /// Cache of WorldScanner.KeyOf per transform pointer. It is cleared wholesale once it holds
    /// more than 1024 entries, so a key may be recomputed later.
    /// </summary>
    private readonly Dictionary<IntPtr, ulong> keys = new Dictionary<IntPtr, ulong>();

    /// <summary>
    /// The white copy of the icon each of those pieces was last claimed with, keyed the same way.
    /// </summary>
    private readonly Dictionary<IntPtr, Sprite> pieceIcons = new Dictionary<IntPtr, Sprite>();

    /// <summary>The pieces pointed at this frame, by the same pointers. Cleared each scan.</summary>
    private readonly HashSet<IntPtr> pointedPieces = new HashSet<IntPtr>();

    /// <summary>The zone the current clean objective (if that's the one running) wants cleaned up.</summary>
    public CleanObjectiveZone CleanZone { get; private set; }

    /// <summary>The order this level may test you with, kept around all level even when it hasn't started.</summary>
    public OrderObjective OrderInLevel { get; private set; }

    /// <summary>
    /// Unlike Scan, this also drops the managers, the hunt targets, the goo colour, the remembered
    /// icons and the key cache. Zeroing nextLookup makes the next Scan look the objectives up again
    /// at once. The logged set is kept.
    /// </summary>
    public void Reset()
    {
        Pieces.Clear();
        Counts.Clear();
        Zones.Clear();
        HuntTargets.Clear();
        GooColour = null;
        CleanZone = null;
        pieceTransforms.Clear();
        pointedPieces.Clear();
        pieceIcons.Clear();
        keys.Clear();
        collect = null;
        OrderInLevel = null;
        push = null;
        herd = null;
        petrified = null;
        clean = null;
        order = null;
        capture = null;
        sacrifice = null;
        hunt = null;
        timeLeft.Clear();
        nextLookup = 0f;
    }

    /// <summary>
    /// Callers pass a time on the same clock every call, since nextLookup is compared against it.
    /// </summary>
    public void Scan(float now)
    {
        if (now >= nextLookup)
        {
            nextLookup = now + LookupSeconds;
            Lookup();
        }

        // These are rebuilt on every call even when Lookup didn't run. HuntTargets and GooColour
        // are refreshed only by Lookup, so they can lag by up to LookupSeconds.
        Pieces.Clear();
        Counts.Clear();
        Zones.Clear();
        CleanZone = null;
        // Cleared so ClaimPointer matches only pieces added in this scan. pieceIcons is
        // deliberately kept, so remembered glyphs survive from frame to frame.
        pieceTransforms.Clear();
        pointedPieces.Clear();

        // Each scanner is wrapped separately, so an exception in one objective's read still lets
        // the others add their pieces, and LogOnce keeps the log from repeating every frame.
        try
        {
            ScanCollect();
        }
        catch (Exception e)
        {
            LogOnce.Error("reading the collect objective", e);
        }

        try
        {
            ScanPush();
        }
        catch (Exception e)
        {
            LogOnce.Error("reading the push objective", e);
        }

        try
        {
            ScanHerd();
        }
        catch (Exception e)
        {
            LogOnce.Error("reading the herding objective", e);
        }

        try
        {
            ScanPetrified();
        }
        catch (Exception e)
        {
            LogOnce.Error("reading the petrified enemies objective", e);
        }

        try
        {
            ScanSacrifice();
        }
        catch (Exception e)
        {
            LogOnce.Error("reading the sacrifice objective", e);
        }

        try
        {
            ScanClean();
        }
        catch (Exception e)
        {
            LogOnce.Error("reading the clean objective", e);
        }

        // Timers run after the scanners but read only the manager fields, so they cover objectives
        // without a scanner too (order, capture, hunt).
        ReadTimers(now);
    }

    /// <summary>Reads each running objective's published time limit, as seconds left.</summary>
    private void ReadTimers(float now)
    {
        // Missing timers, limits of zero or less, and timers already past their limit are skipped.
        // Those icons then get no entry, and TimeLeft returns NaN for them.
        void Read(string icon, CountDownTimer timer)
        {
            try
            {
                if (timer == null || timer.timeLimitInSeconds <= 0f || timer.IsTimeLimitReached())
                {
                    return;
                }

                timeLeft[icon] = timer.GetTimeLeftInSeconds();
                // Strips the shared prefix for the log text, e.g. "ui_ping_objective_collect"
                // becomes "collect". Every call below passes a name with that prefix.
                Once("timer-" + icon, $"Objective {icon.Substring("ui_ping_objective_".Length)} has a time limit of {timer.timeLimitInSeconds:0} s.");
            }
            catch (Exception e)
            {
                LogOnce.Error("reading an objective's time limit", e);
            }
        }

        // Cleared first, so an objective that ended or lost its limit drops out rather than
        // keeping its last reading.
        timeLeft.Clear();
        timeReadAt = now;
        Read("ui_ping_objective_collect", collect != null && !collect.isDespawning ? collect.GetTimeLimitTimer() : null);
        Read("ui_ping_objective_push", push != null && !push.isDespawning ? push.GetTimeLimitTimer() : null);
        Read("ui_ping_objective_herding", herd != null && !herd.isDespawning ? herd.GetTimeLimitTimer() : null);
        Read("ui_ping_objective_petrifiedenemies", petrified != null && !petrified.isDespawning ? petrified.GetTimeLimitTimer() : null);
        Read("ui_ping_objective_clean", clean != null && !clean.isDespawning ? clean.GetTimeLimitTimer() : null);
        Read("ui_ping_objective_order", order != null && !order.isDespawning ? order.GetTimeLimitTimer() : null);
        Read("ui_ping_objective_capture", capture != null && !capture.isDespawning ? capture.GetTimeLimitTimer() : null);
        Read("ui_ping_objective_hunttarget", hunt != null && !hunt.isDespawning ? hunt.GetTimeLimitTimer() : null);
        Read("ui_ping_objective_sacrifice", sacrifice != null && !sacrifice.hasEnded ? sacrifice.GetTimeLimitTimer() : null);
    }

    /// <summary>Seconds left on the game clock for an objective's icon, or NaN when it has no limit.</summary>
    public float TimeLeft(string icon, float now)
    {
        if (icon == null)
        {
            return float.NaN;
        }

        // The push objective publishes one timer and marks it twice; the herding one likewise.
        if (icon == "ui_ping_objective_push_zone")
        {
            icon = "ui_ping_objective_push";
        }
        else if (icon == "ui_ping_objective_herding_zone")
        {
            icon = "ui_ping_objective_herding";
        }

        // Extrapolates from the last read: 30 s left read at 10.0 and asked at 10.5 gives 29.5.
        return timeLeft.TryGetValue(icon, out float left) ? left - (now - timeReadAt) : float.NaN;
    }

    /// <summary>
    /// Called with a transform that is pointed at. If that transform, or one of up to three of its
    /// parents, is one of the objective pieces this frame read, the piece is claimed (and marked
    /// as pointed at when shown), and the given icon is remembered for it as a white copy.
    ///
    /// Returns true when the transform was a piece, so the caller doesn't also have to resolve it as an
    /// entity.
    /// </summary>
    public bool ClaimPointer(Transform t, bool shown, Sprite icon)
    {
        // Checks t and then at most three ancestors (four steps), stopping early at the root.
        // Because t itself climbs, the pointer stored below is the matched piece's own transform,
        // not the one originally pointed at.
        for (int up = 0; up < 4 && t != null; up++, t = t.parent)
        {
            if (pieceTransforms.TryGetValue(t.Pointer, out _))
            {
                if (shown)
                {
                    // Only a shown pointer marks the piece, which is what IsPointedAt reports.
                    pointedPieces.Add(t.Pointer);
                }

                if (icon != null)
                {
                    // A null white copy leaves any icon remembered earlier in place.
                    Sprite white = IconRecolor.White(icon, t);
                    if (white != null)
                    {
                        // Over 256 entries the whole cache is dropped. Pieces then fall back to
                        // the generic glyph until they are claimed again.
                        if (pieceIcons.Count > 256)
                        {
                            pieceIcons.Clear();
                        }

                        pieceIcons[t.Pointer] = white;
                    }
                }

                // Returns true for any piece match, shown or not and with or without an icon.
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The glyph to put on a piece's marker: the icon remembered for the piece, or the generic
    /// glyph for the kind.
    /// </summary>
    public Sprite PieceIcon(Transform piece, PieceKind kind)
    {
        // Falls back to the kind's generic white glyph when there is no transform, no remembered
        // entry, or a null one.
        return piece != null && pieceIcons.TryGetValue(piece.Pointer, out Sprite own) && own != null ? own : GameIcons.White(GameIcons.PieceName(kind));
    }

    /// <summary>True when one of the objective pieces is pointed at this frame.</summary>
    public bool IsPointedAt(Transform pieceTarget)
    {
        // Reflects only ClaimPointer calls since the last Scan cleared pointedPieces.
        return pieceTarget != null && pointedPieces.Contains(pieceTarget.Pointer);
    }

    /// <summary>
    /// True when a pointer's target is one of the hunt targets. A shown pointer marks it as
    /// pointed at, as ClaimPointer does for pieces, so discovery finds it.
    /// </summary>
    public bool IsHuntTarget(Transform target, bool shown)
    {
        foreach (Piece h in HuntTargets)
        {
            if (h.Target == null || h.Target.Pointer != target.Pointer) continue;
            if (shown) pointedPieces.Add(target.Pointer);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Finds the objective managers that are running, and the hunt targets.
    /// </summary>
    private void Lookup()
    {
        // Every slot is emptied first, so an objective that has gone away stops being scanned.
        collect = null;
        push = null;
        herd = null;
        petrified = null;
        clean = null;
        order = null;
        capture = null;
        sacrifice = null;
        hunt = null;
        OrderInLevel = null;
        // Set when any hunt objective is in the list, active or not; it only widens or narrows the
        // hunt target query below.
        bool huntActive = false;

        try
        {
            // Fills managerScratch with the tracked managers, passing the unscaled time and the
            // lookup interval.
            Spawned.Objectives.Active(Time.unscaledTime, LookupSeconds, managerScratch);
            for (int i = 0; i < managerScratch.Count; i++)
            {
                ObjectiveManagerBase m = managerScratch[i];
                if (m == null)
                {
                    continue;
                }

                // Short-circuits at the first type the manager casts to. Take returns true on a
                // cast even when its slot is already filled, so a second manager of the same kind
                // never falls through to the order or hunt checks.
                if (Take(m, ref collect) || Take(m, ref push) || Take(m, ref herd) || Take(m, ref petrified)
                    || Take(m, ref clean) || Take(m, ref capture) || Take(m, ref sacrifice))
                {
                    continue;
                }

                OrderObjective o = m.TryCast<OrderObjective>();
                if (o != null)
                {
                    // OrderInLevel keeps the first order objective found even when it is inactive,
                    // while order holds only an active one.
                    if (OrderInLevel == null)
                    {
                        OrderInLevel = o;
                    }

                    if (order == null)
                    {
                        order = Active(o);
                    }

                    continue;
                }

                HuntTargetObjective h = m.TryCast<HuntTargetObjective>();
                if (h != null)
                {
                    huntActive = true;
                    if (hunt == null)
                    {
                        hunt = Active(h);
                    }
                }
            }
        }
        catch (Exception e)
        {
            LogOnce.Error("finding the objectives", e);
        }

        try
        {
            // Refreshed only here, once per lookup, using the clean manager just assigned above.
            GooColour = ReadGooColour();
        }
        catch (Exception e)
        {
            LogOnce.Error("reading the clean objective's goo colour", e);
            GooColour = null;
        }

        // Cleared before the try, so a failed query leaves no hunt targets rather than stale ones.
        HuntTargets.Clear();
        try
        {
            // Passes the lookup interval while a hunt objective exists, and twice that otherwise.
            Spawned.HuntTargets.Active(Time.unscaledTime, huntActive ? LookupSeconds : 2 * LookupSeconds, huntScratch);
            for (int i = 0; i < huntScratch.Count; i++)
            {
                if (huntScratch[i] == null || !huntScratch[i].isActiveAndEnabled)
                {
                    continue;
                }

                Transform t = huntScratch[i].transform;
                // Hunt targets are not registered in pieceTransforms, so ClaimPointer never
                // matches them.
                HuntTargets.Add(new Piece { Target = t, Kind = PieceKind.Hunt, Key = KeyFor(t) });
            }

            if (HuntTargets.Count > 0)
            {
                Once("hunt", $"Hunt objective: {HuntTargets.Count} target(s).");
            }
        }
        catch (Exception e)
        {
            LogOnce.Error("finding hunt targets", e);
        }
    }

    /// <summary>
    /// Returns true whenever the manager is a T, but fills the slot only while it is empty and only
    /// with an active instance. An inactive first match leaves the slot free for a later active
    /// one.
    /// </summary>
    private static bool Take<T>(ObjectiveManagerBase manager, ref T slot) where T : ObjectiveManagerBase
    {
        T cast = manager.TryCast<T>();
        if (cast == null)
        {
            return false;
        }

        if (slot == null)
        {
            slot = Active(cast);
        }

        return true;
    }

    /// <summary>
    /// Returns null unless a running clean objective has a zone. The colour is read once per
    /// lookup, not per frame.
    /// </summary>
    private Color? ReadGooColour()
    {
        if (clean == null || clean.isDespawning)
        {
            return null;
        }

        CleanObjectiveZone zone = clean.cleanZone;
        if (zone == null)
        {
            return null;
        }

        // initialColor is the goo's colour (green gunk, red bilge...).
        Color c = zone.initialColor;
        Once("clean", $"Clean objective: {zone.cleanZoneVariant} goo, colours {Show(zone.initialColor)}, {Show(zone.initialColor1)}, {Show(zone.initialColor2)}.");

        // Alpha is forced to opaque so the marker is always visible, whatever the goo's own alpha.
        c.a = 1f;
        float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        if (max < 0.01f)
        {
            return new Color(0.5f, 0.42f, 0.62f); // a black goo variant would draw nothing; use the house colour instead
        }

        // Scales all channels so the brightest one reaches 0.55: (0.2, 0.4, 0.1) has max 0.4,
        // scale 1.375, giving (0.275, 0.55, 0.1375). Colours whose max is 0.55 or more are left
        // unchanged.
        if (max < 0.55f)
        {
            // Dim colours read as a grey blob at marker size, so lift them, keeping the hue.
            c = new Color(c.r * 0.55f / max, c.g * 0.55f / max, c.b * 0.55f / max, 1f);
        }

        return c;
    }

    private static string Show(Color c)
    {
        return $"({c.r:0.##}, {c.g:0.##}, {c.b:0.##}, {c.a:0.##})";
    }

    /// <summary>
    /// Returns null for a missing or inactive behaviour, so callers treat both as not running.
    /// </summary>
    private static T Active<T>(T behaviour) where T : Behaviour
    {
        return behaviour != null && behaviour.isActiveAndEnabled ? behaviour : null;
    }

    /// <summary>
    /// Caches the key per transform pointer, so WorldScanner.KeyOf runs once per transform until
    /// the cache is cleared.
    /// </summary>
    private ulong KeyFor(Transform t)
    {
        if (!keys.TryGetValue(t.Pointer, out ulong key))
        {
            if (keys.Count > 1024)
            {
                keys.Clear();
            }

            keys[t.Pointer] = key = WorldScanner.KeyOf(t);
        }

        return key;
    }

    /// <summary>
    /// Registers the piece both in Pieces and in pieceTransforms, which is what lets ClaimPointer
    /// recognise it this frame.
    /// </summary>
    private void Add(Transform t, PieceKind kind, bool done = false, bool hasGoal = false, Vector2 goal = default, ulong goalKey = 0)
    {
        Pieces.Add(new Piece { Target = t, Kind = kind, Done = done, HasGoal = hasGoal, Goal = goal, Key = KeyFor(t), GoalKey = goalKey });
        pieceTransforms[t.Pointer] = kind;
    }

    private void ScanCollect()
    {
        if (collect == null || collect.isDespawning)
        {
            return;
        }

        // The berries still out there: unpicked ones.
        var berries = collect.currentCollectables;
        int outThere = 0;
        if (berries != null)
        {
            for (int i = 0; i < berries.Count; i++)
            {
                Collectable b = berries[i];
                // Inactive or already picked-up collectables are not drawn and don't count as out
                // there.
                if (b != null && b.isActiveAndEnabled && !b.hasBeenPickedUp)
                {
                    Add(b.transform, PieceKind.Mushroom);
                    outThere++;
                }
            }
        }

        // Berries actually picked up.
        int got = collect.currentCollectedAmount.Value;
        int total = collect.totalCollectablesTarget;
        // With nothing out and no target set, no count is shown at all.
        if (outThere == 0 && total <= 0)
        {
            return;
        }

        // Total is raised to the collected amount, so 7 collected against a target of 5 shows 7/7
        // rather than overshooting.
        Counts.Add(new ObjectiveCount { Kind = PieceKind.Mushroom, Done = got, Total = Math.Max(total, got) });
        Once("collect", $"Collect objective: {outThere} mushrooms out, {got}/{total} collected.");
    }

    private void ScanPush()
    {
        if (push == null || push.isDespawning)
        {
            return;
        }

        var pushables = push.spawnedPushables;
        // With no spawned pushables, neither a zone nor a count is added.
        if (pushables == null || pushables.Count == 0)
        {
            return;
        }

        UnityEngine.Vector3 centerWorld = push.transform.position;
        // The map plane uses world x and z; height is dropped.
        Vector2 center = new Vector2(centerWorld.x, centerWorld.z);
        float radius = push.zoneRadius;
        ulong zoneKey = KeyFor(push.transform);
        Zones.Add(new ObjectiveZone { Center = center, Radius = radius, World = centerWorld, Key = zoneKey, Icon = "ui_ping_objective_push_zone" });

        for (int i = 0; i < pushables.Count; i++)
        {
            PushObjectivePushable b = pushables[i];
            if (b == null || !b.isActiveAndEnabled)
            {
                continue;
            }

            UnityEngine.Vector3 p = b.transform.position;
            // Done is computed here from distance, inclusive of the edge: a crate at (3,4) with
            // the zone centre at (0,0) and radius 5 is done. The count below uses the game's own
            // tally instead, so the two can disagree.
            bool done = Vector2.Distance(new Vector2(p.x, p.z), center) <= radius;
            Add(b.transform, PieceKind.Crate, done, hasGoal: true, goal: center, goalKey: zoneKey);
        }

        // Falls back to the spawned count when the target total is unset.
        int total = push.totalPushables > 0 ? push.totalPushables : pushables.Count;
        Counts.Add(new ObjectiveCount { Kind = PieceKind.Crate, Done = push.numberOfPushablesInZone.Value, Total = total });
        Once("push", $"Push objective: zone at {centerWorld.x:0},{centerWorld.z:0} radius {radius:0.#}, {pushables.Count} objects.");
    }

    private void ScanHerd()
    {
        if (herd == null || herd.isDespawning)
        {
            return;
        }

        var targets = herd.currentHerdingTargets;
        if (targets == null || targets.Count == 0)
        {
            return;
        }

        // The zone key comes from the manager's transform, even when the pen position comes from
        // the animals.
        ulong penKey = KeyFor(herd.transform);
        Vector3 penWorld = herd.transform.position;
        bool penKnown = false;
        for (int i = 0; i < targets.Count; i++)
        {
            HerdingTarget a = targets[i];
            if (a == null || !a.isActiveAndEnabled)
            {
                continue;
            }

            // Each animal knows where its pen is and whether it's standing in it.
            penWorld = a.zonePosition;
            penKnown = true;
            Add(a.transform, PieceKind.Herd, done: a.IsInZone, hasGoal: true, goal: new Vector2(penWorld.x, penWorld.z), goalKey: penKey);
        }

        // The pen is where the animals say it is, or at the manager when none of them is active.
        if (!penKnown)
        {
            penWorld = herd.transform.position;
        }

        Vector2 pen = new Vector2(penWorld.x, penWorld.z);
        // Every pen uses the same fixed radius from HerdingObjectiveManager.
        Zones.Add(new ObjectiveZone { Center = pen, Radius = HerdingObjectiveManager.ZoneRadius, World = penWorld, Key = penKey, Icon = "ui_ping_objective_herding_zone" });

        // Falls back to the number of listed targets when the target count is unset.
        int total = herd.numberOfHuntingTargets > 0 ? herd.numberOfHuntingTargets : targets.Count;
        Counts.Add(new ObjectiveCount { Kind = PieceKind.Herd, Done = herd.herdingTargetsInTrigger.Value, Total = total });
        Once("herd", $"Herding objective: pen at {pen.X:0},{pen.Y:0} radius {HerdingObjectiveManager.ZoneRadius:0.#}, {targets.Count} animals.");
    }

    private void ScanPetrified()
    {
        if (petrified == null || petrified.isDespawning)
        {
            return;
        }

        // Statues are counted as standing while active; broken ones drop out of the list or go
        // inactive.
        var statues = petrified.petrifiedEnemies;
        int standing = 0;
        if (statues != null)
        {
            for (int i = 0; i < statues.Count; i++)
            {
                PetrifiedEnemy s = statues[i];
                if (s != null && s.isActiveAndEnabled)
                {
                    Add(s.transform, PieceKind.Statue);
                    standing++;
                }
            }
        }

        int broken = petrified.currentKilledAmount.Value;
        int total = petrified.totalPetrifiedEnemiesTarget;
        if (standing == 0 && total <= 0)
        {
            return;
        }

        // As with collecting, the total is never below the broken count.
        Counts.Add(new ObjectiveCount { Kind = PieceKind.Statue, Done = broken, Total = Math.Max(total, broken) });
        Once("petrified", $"Petrified enemies objective: {standing} standing, {broken}/{total} broken.");
    }

    private void ScanSacrifice()
    {
        // Uses hasEnded rather than isDespawning. Sacrifice adds only a zone, with no pieces and
        // no count.
        if (sacrifice == null || sacrifice.hasEnded)
        {
            return;
        }

        SacrificePoint point = sacrifice.activeSacrificePoint;
        if (point == null || !point.isActiveAndEnabled || point.isDespawning)
        {
            return;
        }

        float radius = point.radius;
        // A zero or negative radius draws nothing.
        if (radius <= 0f)
        {
            return;
        }

        Vector3 p = point.transform.position;
        Zones.Add(new ObjectiveZone { Center = new Vector2(p.x, p.z), Radius = radius, World = p, Key = KeyFor(point.transform), Icon = "ui_ping_objective_sacrifice" });
        Once("sacrifice", $"Sacrifice objective: {point.GetIl2CppType().Name} at {p.x:0},{p.z:0} radius {radius:0.#}.");
    }

    private void ScanClean()
    {
        if (clean == null || clean.isDespawning)
        {
            return;
        }

        // Only an active zone is drawn; CleanZone stays null otherwise.
        CleanObjectiveZone zone = clean.cleanZone;
        if (zone == null || !zone.isActiveAndEnabled)
        {
            return;
        }

        BoxCollider trigger = zone.zoneTrigger;
        if (trigger == null)
        {
            return;
        }

        // The region the goo lies in: centred on the box, spanning its size under the object's
        // scale and turned around Y.
        Transform t = trigger.transform;
        // The box centre is in the collider's local space, so it is moved into world space first.
        Vector3 worldCenter = t.TransformPoint(trigger.center);
        Vector3 lossyScale = t.lossyScale;
        // Abs keeps a negatively scaled axis from giving a negative size: size x 4 and z 2 under
        // scale x 2 and z -1 gives 8 by 2.
        Vector2 size = new Vector2(Mathf.Abs(trigger.size.x * lossyScale.x), Mathf.Abs(trigger.size.z * lossyScale.z));
        // Degenerate boxes are skipped.
        if (size.X <= 0.01f || size.Y <= 0.01f)
        {
            return;
        }

        // Radius is half the diagonal, i.e. the circle enclosing the box: an 8 by 6 box gets
        // radius 5. Turn is the world Y rotation that the box is drawn with.
        Zones.Add(new ObjectiveZone
        {
            Center = new Vector2(worldCenter.x, worldCenter.z),
            Radius = size.Length() * 0.5f,
            World = worldCenter,
            Key = KeyFor(zone.transform),
            Icon = "ui_ping_objective_clean",
            Box = true,
            Size = size,
            Turn = t.eulerAngles.y
        });

        // Only the one that's actually running.
        CleanZone = zone;
        Once("clean-zone", $"Clean objective: goo patch at {worldCenter.x:0},{worldCenter.z:0}, {size.X:0.#} x {size.Y:0.#}, turned {t.eulerAngles.y:0}, bounds {zone.GetBounds()}.");
    }

    /// <summary>
    /// Writes the message only the first time its key is seen.
    /// </summary>
    private void Once(string key, string message)
    {
        if (logged.Add(key))
        {
            Mod.Log.LogInfo(message);
        }
    }
}
