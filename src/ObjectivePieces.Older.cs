using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SpellBrigadeMinimap;

/// <summary>
/// What one level's major objective has out in the open, and where. The objective managers are looked
/// up once a second, and their pieces are re-read on every scan.
/// </summary>
internal sealed class ObjectivePieces
{
    private const float LookupSeconds = 1;
    /// <summary>
    /// These maps are keyed on the transform's native pointer.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<nint, PieceKind> pieceTransforms = new();
    private readonly System.Collections.Generic.Dictionary<nint, ulong> keys = new();
    private readonly System.Collections.Generic.Dictionary<nint, UnityEngine.Sprite> pieceIcons = new();
    private readonly System.Collections.Generic.HashSet<nint> pointedPieces = new();
    private readonly System.Collections.Generic.HashSet<string> logged = new();
    private CollectObjectiveManager collect;
    private PushObjectiveManager push;
    private HerdingObjectiveManager herd;
    private PetrifiedEnemiesObjectiveManager petrified;
    private CleanObjectiveManager clean;
    private float nextLookup;

    public readonly List<Piece> Pieces = new();      // on the ground, right now
    public readonly List<ObjectiveCount> Counts = new(); // progress, whether or not a piece is out
    public readonly List<ObjectiveZone> Zones = new();    // the areas the progress happens in (push zone, herding pen)
    /// <summary>
    /// Rebuilt only by Lookup, so hunt targets can be up to a second stale.
    /// </summary>
    public readonly List<Piece> HuntTargets = new();  // hunt targets, refreshed with the lookup

    /// The clean objective's goo colour, brightened for the map; null when there is no clean objective.
    public System.Nullable<UnityEngine.Color> GooColour { get; private set; }

    public void Reset()
    {
        Pieces.Clear();
        Counts.Clear();
        Zones.Clear();
        HuntTargets.Clear();
        GooColour = null;
        pieceTransforms.Clear();
        pointedPieces.Clear();
        pieceIcons.Clear();
        keys.Clear();
        collect = null;
        push = null;
        herd = null;
        petrified = null;
        clean = null;
        nextLookup = 0;
    }

    public void Scan(float now)
    {
        // Runs on the first scan too, because nextLookup starts at zero.
        if (now >= nextLookup) { nextLookup = now + LookupSeconds; Lookup(); }
        Pieces.Clear();
        Counts.Clear();
        Zones.Clear();
        // Cleared on every scan, so ClaimPointer recognises only pieces from the latest scan, and
        // a pointer lasts until the next one.
        pieceTransforms.Clear();
        pointedPieces.Clear();
        // Each objective is read in its own try, so one that throws does not blank the others.
        try { ScanCollect(); }
        catch (Exception ex) { LogOnce.Error("reading the collect objective", ex); }
        try { ScanPush(); }
        catch (Exception ex) { LogOnce.Error("reading the push objective", ex); }
        try { ScanHerd(); }
        catch (Exception ex) { LogOnce.Error("reading the herding objective", ex); }
        try { ScanPetrified(); }
        catch (Exception ex) { LogOnce.Error("reading the petrified enemies objective", ex); }
    }

    /// <summary>
    /// Called with the world thing a HUD ping icon follows, whether the ping is being shown, and its icon.
    /// Returns whether the thing is one of the objective's pieces. A shown ping marks the piece as pointed
    /// at, and the icon is remembered, recoloured, for drawing the piece.
    /// </summary>
    public bool ClaimPointer(Transform t, bool shown, Sprite icon)
    {
        // The ping may follow the piece itself or a child of it, so a few parents up are tried too.
        for (int up = 0; up < 4 && t != null; up++, t = t.parent)
        {
            if (!pieceTransforms.TryGetValue(t.Pointer, out var kind)) continue;
            if (shown) pointedPieces.Add(t.Pointer);
            // Remembered for the icon the marker is drawn with.
            if (icon != null)
            {
                var tinted = IconRecolor.White(icon, t);
                // Keyed on the piece's transform like the rest of these reads.
                if (tinted != null)
                {
                    // Past 256 entries the whole cache is dropped, and icons are tinted again on
                    // their next ping.
                    if (pieceIcons.Count > 256) pieceIcons.Clear();
                    pieceIcons[t.Pointer] = tinted;
                }
            }
            return true;
        }
        return false;
    }

    public UnityEngine.Sprite PieceIcon(UnityEngine.Transform piece, PieceKind kind)
    {
        // With no remembered ping icon, the game's icon for the piece's kind is used.
        return piece != null && pieceIcons.TryGetValue(piece.Pointer, out var icon) && icon != null
            ? icon : GameIcons.White(GameIcons.PieceName(kind));
    }

    /// <summary>Whether a discovered object is the one being marked at the moment.</summary>
    public bool IsPointedAt(Transform pieceTarget)
        => pieceTarget != null && pointedPieces.Contains(pieceTarget.Pointer);

    private void Lookup()
    {
        try
        {
            collect = Active(UnityEngine.Object.FindObjectOfType<CollectObjectiveManager>());
            push = Active(UnityEngine.Object.FindObjectOfType<PushObjectiveManager>());
            herd = Active(UnityEngine.Object.FindObjectOfType<HerdingObjectiveManager>());
            petrified = Active(UnityEngine.Object.FindObjectOfType<PetrifiedEnemiesObjectiveManager>());
            clean = Active(UnityEngine.Object.FindObjectOfType<CleanObjectiveManager>());
        }
        catch (Exception ex) { LogOnce.Error("finding the objectives", ex); }

        // Read after the managers are found, so it uses this lookup's clean manager.
        try { GooColour = ReadGooColour(); }
        catch (Exception ex) { LogOnce.Error("reading the clean objective's goo colour", ex); GooColour = null; }

        // Cleared outside the try, so a failed search leaves no hunt targets until the next
        // lookup.
        HuntTargets.Clear();
        try
        {
            var hunt = UnityEngine.Object.FindObjectsOfType<HuntTarget>();
            for (int i = 0; i < hunt.Length; i++)
            {
                if (hunt[i] == null || !hunt[i].isActiveAndEnabled) continue;
                Transform t = hunt[i].transform;
                // Hunt targets do not go through Add, so ClaimPointer never claims them and they
                // are found only by being on screen.
                HuntTargets.Add(new Piece { Target = t, Kind = PieceKind.Hunt, Key = KeyFor(t) });
            }
            if (HuntTargets.Count > 0) Once("hunt", $"Hunt objective: {HuntTargets.Count} target(s).");
        }
        catch (Exception ex) { LogOnce.Error("finding hunt targets", ex); }
    }

    /// <summary>
    /// The colour of the clean objective's goo, taken from its zone's initial colour.
    /// </summary>
    private Color? ReadGooColour()
    {
        if (clean == null || clean.isDespawning) return null;
        CleanObjectiveZone zone = clean.cleanZone;
        if (zone == null) return null;

        // The zone's three colours are logged once; the first one is used.
        Color c = zone.initialColor;
        Once("clean", $"Clean objective: {zone.cleanZoneVariant} goo, colours {Show(zone.initialColor)}, {Show(zone.initialColor1)}, {Show(zone.initialColor2)}.");

        // Alpha is forced to opaque whatever the zone's colour carries.
        c.a = 1;
        float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        if (max < 0.01f) return new Color(0.5f, 0.42f, 0.62f, 1); // black goo would not read as a tint

        // Boosted, not darkened: goo is dark and the minimap is a dark place, so a faithful
        // colour would vanish.
        if (max < 0.55f)
        {
            // Scaled so the brightest channel reaches 0.55 and the hue is kept. (0.1, 0.2, 0.4)
            // becomes (0.1375, 0.275, 0.55).
            c = new Color(c.r * 0.55f / max, c.g * 0.55f / max, c.b * 0.55f / max, 1);
        }
        return c;
    }

    private static string Show(Color c) => $"({c.r:0.##}, {c.g:0.##}, {c.b:0.##}, {c.a:0.##})";

    /// <summary>
    /// The manager if it is alive and active, otherwise null - a destroyed Unity object still exists
    /// on the managed side, and a disabled manager counts as absent too.
    /// </summary>
    private static T Active<T>(T behaviour) where T : UnityEngine.Behaviour
        => behaviour != null && behaviour.isActiveAndEnabled ? behaviour : null;

    /// <summary>A piece's networked identity, hashed once - the routes recompute every frame and the
    /// hash walk is not what a frame has to be spent on.</summary>
    private ulong KeyFor(UnityEngine.Transform t)
    {
        if (!keys.TryGetValue(t.Pointer, out var key))
        {
            // Past 1024 entries the whole cache is dropped, and keys are hashed again on demand.
            if (keys.Count > 1024) keys.Clear(); // deleted pieces come under new transforms
            keys[t.Pointer] = key = WorldScanner.KeyOf(t);
        }
        return key;
    }

    private void Add(UnityEngine.Transform t, PieceKind kind, bool done = false,
                     bool hasGoal = false, System.Numerics.Vector2 goal = default, ulong goalKey = 0)
    {
        Pieces.Add(new Piece { Target = t, Kind = kind, Done = done, HasGoal = hasGoal, Goal = goal,
                               Key = KeyFor(t), GoalKey = goalKey });
        // Registered so a HUD ping on this transform can be claimed this scan.
        pieceTransforms[t.Pointer] = kind;
    }

    private void ScanCollect()
    {
        if (collect == null || collect.isDespawning) return;

        var mushrooms = collect.currentCollectables;
        int shown = 0;
        if (mushrooms != null)
        {
            for (int i = 0; i < mushrooms.Count; i++)
            {
                Collectable m = mushrooms[i];
                if (m == null || !m.isActiveAndEnabled || m.hasBeenPickedUp) continue;
                Add(m.transform, PieceKind.Mushroom);
                shown++;
            }
        }

        int done = collect.currentCollectedAmount.Value;
        int total = collect.totalCollectablesTarget;
        // With no piece out and no target, no progress row is shown.
        if (shown == 0 && total <= 0) return;

        // Total is never below Done. A total of 0 with 2 done shows 2/2.
        Counts.Add(new ObjectiveCount { Kind = PieceKind.Mushroom, Done = done, Total = Math.Max(total, done) });
        Once("collect", $"Collect objective: {shown} mushrooms out, {done}/{total} collected.");
    }

    private void ScanPush()
    {
        if (push == null || push.isDespawning) return;

        var pushables = push.spawnedPushables;
        // With nothing spawned there is no zone either.
        if (pushables == null || pushables.Count == 0) return;

        Vector3 zoneWorld = push.transform.position;
        var zone = new System.Numerics.Vector2(zoneWorld.x, zoneWorld.z);
        float radius = push.zoneRadius;

        // The zone is the pushables' goal, keyed on the manager's own transform.
        ulong zoneKey = KeyFor(push.transform);
        // A pushable inside the zone's radius counts as done.
        Zones.Add(new ObjectiveZone { Center = zone, Radius = radius, World = zoneWorld, Key = zoneKey,
                                      Icon = "ui_ping_objective_push_zone" });

        for (int i = 0; i < pushables.Count; i++)
        {
            PushObjectivePushable p = pushables[i];
            if (p == null || !p.isActiveAndEnabled) continue;
            Vector3 w = p.transform.position;
            // Measured on the ground plane, so height is ignored; a piece exactly on the rim
            // counts as done.
            bool inZone = System.Numerics.Vector2.Distance(new System.Numerics.Vector2(w.x, w.z), zone) <= radius;
            Add(p.transform, PieceKind.Crate, done: inZone, hasGoal: true, goal: zone, goalKey: zoneKey);
        }

        int total = push.totalPushables > 0 ? push.totalPushables : pushables.Count;
        // Done comes from the game's counter, not from the inZone flags above, so the two can
        // disagree.
        Counts.Add(new ObjectiveCount { Kind = PieceKind.Crate, Done = push.numberOfPushablesInZone.Value, Total = total });
        Once("push", $"Push objective: zone at {zoneWorld.x:0},{zoneWorld.z:0} radius {radius:0.#}, {pushables.Count} objects.");
    }

    private void ScanHerd()
    {
        if (herd == null || herd.isDespawning) return;

        var targets = herd.currentHerdingTargets;
        if (targets == null || targets.Count == 0) return;

        // The pen is where the targets say it is; failing that, at the manager's own position.
        Vector3 zoneWorld = herd.transform.position;
        var zone = new System.Numerics.Vector2();
        ulong zoneKey = KeyFor(herd.transform);
        bool haveZone = false;
        for (int i = 0; i < targets.Count; i++)
        {
            HerdingTarget t = targets[i];
            if (t == null || !t.isActiveAndEnabled) continue;
            // Each target carries its own pen position. The zone ends up where the last active
            // target says.
            zoneWorld = t.zonePosition;
            zone = new System.Numerics.Vector2(zoneWorld.x, zoneWorld.z);
            haveZone = true;
            Add(t.transform, PieceKind.Herd, done: t.IsInZone, hasGoal: true, goal: zone, goalKey: zoneKey);
        }
        if (!haveZone) zoneWorld = herd.transform.position;
        zone = new System.Numerics.Vector2(zoneWorld.x, zoneWorld.z);
        Zones.Add(new ObjectiveZone { Center = zone, Radius = HerdingObjectiveManager.ZoneRadius, World = zoneWorld, Key = zoneKey,
                                      Icon = "ui_ping_objective_herding_zone" });

        // Falls back to the number of listed targets when the manager reports none.
        int total = herd.numberOfHuntingTargets > 0 ? herd.numberOfHuntingTargets : targets.Count;
        Counts.Add(new ObjectiveCount { Kind = PieceKind.Herd, Done = herd.herdingTargetsInTrigger.Value, Total = total });
        Once("herd", $"Herding objective: pen at {zone.X:0},{zone.Y:0} radius {HerdingObjectiveManager.ZoneRadius:0.#}, {targets.Count} animals.");
    }

    private void ScanPetrified()
    {
        if (petrified == null || petrified.isDespawning) return;

        var enemies = petrified.petrifiedEnemies;
        int shown = 0;
        if (enemies != null)
        {
            for (int i = 0; i < enemies.Count; i++)
            {
                PetrifiedEnemy e = enemies[i];
                if (e == null || !e.isActiveAndEnabled) continue;
                Add(e.transform, PieceKind.Statue);
                shown++;
            }
        }

        int done = petrified.currentKilledAmount.Value;
        int total = petrified.totalPetrifiedEnemiesTarget;
        if (shown == 0 && total <= 0) return;

        Counts.Add(new ObjectiveCount { Kind = PieceKind.Statue, Done = done, Total = Math.Max(total, done) });
        Once("petrified", $"Petrified enemies objective: {shown} standing, {done}/{total} broken.");
    }

    private void Once(string key, string message)
    {
        // Never cleared by Reset, so each message appears once per game run.
        if (logged.Add(key)) Mod.Log.LogInfo(message);
    }
}
