using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SpellBrigadeMinimap.Core;
using Vector3 = UnityEngine.Vector3;

namespace SpellBrigadeMinimap;

/// <summary>
/// Reads the positions of players, enemies, map pointers and map features off the game's objects.
/// Runs once a frame on the main thread; each kind is rescanned at its own interval.
/// </summary>
internal sealed class WorldScanner
{
    /// <summary>
    /// Static and never cleared: after one animator read throws, the animator is skipped for every
    /// pointer for the rest of the process, across runs.
    /// </summary>
    static bool animatorBroken;

    /// <summary>The local player's facing on the ground plane. Kept from the last frame when it can't be read.</summary>
    public Vector2 Facing = new(0f, 1f);

    public bool HasCenter;
    public Vector2 Center;
    /// <summary>World height of the player.</summary>
    public float CenterY;

    /// <summary>
    /// The output lists are readonly and refilled in place, so readers hold the same list objects
    /// from frame to frame.
    /// </summary>
    public readonly List<PlayerDot> Players = [];
    public readonly List<EnemyDot> Enemies = [];
    public readonly List<Poi> Pois = [];
    public readonly List<FeatureDot> Features = [];
    /// <summary>Positions of the tornadoes, read every frame.</summary>
    public readonly List<Vector2> Tornadoes = [];
    public readonly List<GeyserDot> Geysers = [];
    /// <summary>Per geyser instance: its controller, its position, its cycle timings, and when it last went off.</summary>
    sealed class TrackedGeyser
    {
        public GeyserController? Controller;
        public Vector2 Pos;
        public bool WasTriggered;
        public float EruptSeconds;   // build-up + active
        public float CycleSeconds;   // build-up + active + cooldown
        /// <summary>
        /// Below zero means never triggered.
        /// </summary>
        public float TriggeredAt = -1f;
    }
    /// <summary>
    /// Keyed by the controller's native object pointer.
    /// </summary>
    readonly Dictionary<nint, TrackedGeyser> geysers = [];

    // Enemy types that the run's elite configurations can spawn.
    readonly HashSet<int> eliteTypes = [];

    // --- map icons, pointers and objective pieces ---

    public readonly ObjectivePieces Objectives = new();
    readonly PointerNotes notes = new();

    // --- which objective marker is an order-objective pillar ---

    // Pillar ids that already have their own pointer, so the fallback skips them (set each poi scan).
    readonly HashSet<nint> pillarsWithPointers = [];
    // Pointer target -> its pillar (cached; the pillars don't move).
    readonly Dictionary<nint, OrderObjectiveInteractable> pillarOfTarget = [];

    // --- bosses, elites and their health ---

    /// <summary>Enemies ranked as bosses; all others are in <see cref="Enemies"/> with their rank.</summary>
    public readonly List<Vector2> Bosses = [];
    public readonly List<PointedEnemy> PointedEnemies = [];

    readonly Dictionary<nint, Enemy> enemyOfTarget = [];
    readonly Dictionary<nint, bool> pieceObjectTargets = [];

    /// <summary>
    /// Used until the first ResetRun, which rebuilds it from the settings. The arguments sit where
    /// ResetRun passes the big and heavy health factors and the swarm size.
    /// </summary>
    EnemyRanker ranker = new(3f, 8f, SwarmMinCount);
    sealed class EnemyTypeInfo
    {
        public int Type;
        public float BaseHealth = 0f;
        public bool Boss;
        public bool MiniBoss;
    }
    /// <summary>Classification per enemy type. The base health and boss flag never change for a type.</summary>
    readonly Dictionary<int, EnemyTypeInfo> typeInfo = [];
    /// <summary>
    /// Holds this scan's enemies between the observe pass and the rank pass.
    /// </summary>
    readonly List<(Vector3 Pos, EnemyTypeInfo Info)> scanned = [];

    const float GhostTurnDistance = 0.02f;
    const float EnemyInterval = 1f / 15f;

    // The ranker's swarm size.
    const int SwarmMinCount = 5;
    const float PoiInterval = 0.2f;
    const float FeatureInterval = 1f;
    const int MaxEnemies = 1500;

    float nextEnemyScan, nextPoiScan, nextFeatureScan;
    bool featuresLogged;

    // --- the order objective's mushrooms ---

    OrderObjective? orderObjective;
    float nextOrderLookup;
    bool orderLogged;

    // The own ghost's last position: while the local player is a ghost, the facing follows its
    // movement (steps under GhostTurnDistance are ignored).
    Vector3 lastGhostPos;
    bool ghostPosValid;

    /// <summary>A new run: forget the previous run's objects, read the new run's elite types.</summary>
    public void ResetRun(RunManager rm)
    {
        eliteTypes.Clear();
        Bosses.Clear();

        orderObjective = null;
        Objectives.Reset();
        GameIcons.Reset();
        notes.Reset();
        nextOrderLookup = 0f;
        orderLogged = false;
        pillarOfTarget.Clear();
        ghostPosValid = false;
        typeInfo.Clear();
        // Rebuilt every run, so settings changes apply at run start and no swarm data carries over
        // from the previous run.
        ranker = new EnemyRanker(Mod.Settings.BigEnemyHealth.Value, Mod.Settings.HeavyEnemyHealth.Value, SwarmMinCount);
        PointedEnemies.Clear();
        enemyOfTarget.Clear();
        pieceObjectTargets.Clear();
        Players.Clear();
        Enemies.Clear();
        Pois.Clear();
        Features.Clear();
        Tornadoes.Clear();
        tornadoTransforms.Clear();
        Geysers.Clear();
        geysers.Clear();
        geyserLogs = 0;
        featuresLogged = false;
        // Zero makes the first Tick of the run scan everything at once.
        nextEnemyScan = nextPoiScan = nextFeatureScan = 0f;
        HasCenter = false;

        // Null configurations are skipped inside AddElites. A type listed in several
        // configurations is stored once.
        AddElites(rm.Configuration);
        AddElites(rm.verdantMeadowsConfiguration);
        AddElites(rm.frozenAncientsConfiguration);
        AddElites(rm.pyrestormPitConfiguration);
        AddElites(rm.astralPlanesConfiguration);
    }

    /// <summary>Once per frame, on Unity's main thread.</summary>
    public void Tick(float now, bool wantEnemies, bool wantPois, bool wantFeatures)
    {
        ScanPlayers();

        // Only the output lists are cleared. The tracked geysers and tornado transforms are kept,
        // so turning features back on resumes from them until the next scan.
        if (!wantFeatures)
        {
            Features.Clear();
            Tornadoes.Clear();
            Geysers.Clear();
        }
        else
        {
            // Geysers, portals and tornadoes are looked up once a second; the tornadoes' positions
            // and the geysers' states are tracked every frame.
            if (now >= nextFeatureScan)
            {
                // The next time counts from now, not from the missed deadline, so a slow frame
                // delays later scans instead of bunching them.
                nextFeatureScan = now + FeatureInterval;
                ScanFeatures();
            }
            TrackTornadoes();
            TrackGeysers();
        }

        if (!wantEnemies)
        {
            Enemies.Clear();
            Bosses.Clear();
        }
        else if (now >= nextEnemyScan)
        {
            nextEnemyScan = now + EnemyInterval;
            ScanEnemies();
        }

        if (!wantPois)
        {
            Pois.Clear();
            // PointedEnemies is filled by ScanPois, so it goes with the pois.
            PointedEnemies.Clear();
        }
        else if (now >= nextPoiScan)
        {
            nextPoiScan = now + PoiInterval;
            ScanPois();
        }
    }

    void AddElites(RunConfiguration cfg)
    {
        try
        {
            if (cfg == null)
            {
                return;
            }

            Il2CppSystem.Collections.Generic.List<EliteEnemyConfiguration> configs = cfg.EliteEnemies;
            if (configs == null)
            {
                return;
            }

            for (int i = 0; i < configs.Count; i++)
            {
                EliteEnemyConfiguration c = configs[i];
                if (c == null)
                {
                    continue;
                }

                Il2CppSystem.Collections.Generic.List<EliteEnemyConfiguration.WeightedEnemy> weighted = c.weightedEnemies;
                if (weighted == null)
                {
                    continue;
                }

                for (int e = 0; e < weighted.Count; e++)
                {
                    EliteEnemyConfiguration.WeightedEnemy w = weighted[e];
                    if (w != null)
                    {
                        eliteTypes.Add((int)w.Enemy);
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            LogOnce.Error("reading elite enemy types", ex);
        }
    }

    // The local player (the map's center and facing) and the teammates.
    void ScanPlayers()
    {
        Players.Clear();

        GameplayPlayerManager? mgr = Singleton<GameplayPlayerManager>.Instance;
        if (mgr == null)
        {
            HasCenter = false;
            return;
        }

        bool gotLocal = false;

        // Living players: the owned one is the center, the others are teammates.
        Il2CppSystem.Collections.Generic.List<GameplayPlayer> alive = mgr.AlivePlayers;
        if (alive != null)
        {
            for (int i = 0; i < alive.Count; i++)
            {
                GameplayPlayer? p = alive[i];
                if (p == null || !p.isActiveAndEnabled)
                {
                    continue;
                }

                Vector3 pos = p.GetPosition();
                if (p.IsOwner)
                {
                    gotLocal = true;
                    // Forgets the ghost trail while alive, so the next ghost frame doesn't turn
                    // the facing along the jump from the last ghost spot.
                    ghostPosValid = false;
                    Center = new Vector2(pos.x, pos.z);
                    CenterY = pos.y;

                    // visualTransform when set, else the root transform.
                    UnityEngine.Transform tr = p.visualTransform != null ? p.visualTransform : p.transform;
                    Vector3 fw = tr.forward;
                    // A forward vector that is nearly vertical (horizontal length under 0.01)
                    // gives no usable direction, so the previous facing is kept. Facing is not
                    // normalized here; its length is the horizontal part of forward.
                    if (fw.x * fw.x + fw.z * fw.z > 1e-4f)
                    {
                        Facing = new Vector2(fw.x, fw.z);
                    }
                }
                else
                {
                    Players.Add(new PlayerDot
                    {
                        Pos = new Vector2(pos.x, pos.z),
                        Color = ColorOf(mgr, p.OwnerClientId),
                    });
                }
            }
        }

        // Ghosts: the own ghost is the center while there is no living own player; the others are
        // teammates' ghosts.
        Il2CppSystem.Collections.Generic.List<PlayerGhost>? ghosts = mgr.PlayerGhosts;
        if (ghosts != null)
        {
            for (int i = 0; i < ghosts.Count; i++)
            {
                PlayerGhost? g = ghosts[i];
                if (g == null || !g.isActiveAndEnabled)
                {
                    continue;
                }

                Vector3 gp = g.transform.position;
                if (g.IsOwner)
                {
                    if (!gotLocal)
                    {
                        gotLocal = true;
                        Center = new Vector2(gp.x, gp.z);
                        CenterY = gp.y;
                        if (ghostPosValid)
                        {
                            float dx = gp.x - lastGhostPos.x;
                            float dz = gp.z - lastGhostPos.z;
                            // Compares squared lengths: steps of 0.02 units or less (squared
                            // 0.0004) leave the facing unchanged. Facing takes the step's length,
                            // not a unit length.
                            if (dx * dx + dz * dz > GhostTurnDistance * GhostTurnDistance)
                            {
                                Facing = new Vector2(dx, dz);
                            }
                        }

                        lastGhostPos = gp;
                        ghostPosValid = true;
                    }
                }
                else
                {
                    Players.Add(new PlayerDot
                    {
                        Pos = new Vector2(gp.x, gp.z),
                        Color = ColorOf(mgr, g.OwnerClientId),
                        Ghost = true,
                    });
                }
            }
        }

        // Once set, HasCenter stays true when a frame finds neither a living own player nor an own
        // ghost, and Center keeps its last value. Only a missing manager or ResetRun clears it.
        HasCenter = gotLocal || HasCenter;
    }

    static readonly UnityEngine.Color DefaultTeammate = new(0.3f, 0.85f, 1f, 1f);

    // The color the game shows a client in, made opaque; the default when the client's display
    // info is missing or can't be read.
    static UnityEngine.Color ColorOf(GameplayPlayerManager mgr, ulong clientId)
    {
        try
        {
            PlayerDisplayInfo? info = mgr.GetPlayerDisplayInfo(clientId);
            if (info != null)
            {
                UnityEngine.Color c = info.Color;
                // Alpha is forced to 1, so a transparent game colour still draws.
                c.a = 1f;
                return c;
            }
        }
        catch (System.Exception ex)
        {
            LogOnce.Error("reading player colors", ex);
        }

        return DefaultTeammate;
    }

    /// <summary>Sorts the live enemies into ranked dots and bosses.</summary>
    void ScanEnemies()
    {
        Enemies.Clear();
        Bosses.Clear();

        Il2CppSystem.Collections.Generic.List<Enemy>? all = Enemy.AllEnemies;
        if (all == null)
        {
            return;
        }

        // Enemies past the first 1500 in the game's list are neither observed by the ranker nor
        // drawn.
        int n = System.Math.Min(all.Count, MaxEnemies);

        scanned.Clear();
        for (int i = 0; i < n; i++)
        {
            Enemy? e = all[i];
            if (e == null || !e.isActiveAndEnabled)
            {
                continue;
            }

            EnemyTypeInfo info = InfoFor(e);
            // Every enemy is observed before any is ranked, because the rank depends on the swarm
            // health that EndScan settles from the whole scan.
            ranker.Observe(info.Type, info.BaseHealth);
            scanned.Add((e.transform.position, info));
        }

        float swarmBase = ranker.SwarmHealth;
        ranker.EndScan();
        if (ranker.SwarmHealth != swarmBase)
        {
            Mod.Log.LogInfo($"Swarm enemies have {ranker.SwarmHealth:0.#} base health; {Mod.Settings.BigEnemyHealth.Value:0.#}x that or more is drawn as a big enemy, {Mod.Settings.HeavyEnemyHealth.Value:0.#}x as a heavy one.");
        }

        foreach ((Vector3 pos, EnemyTypeInfo info) in scanned)
        {
            Vector2 pos2 = new(pos.x, pos.z);

            EnemyRank rank = ranker.Rank(info.BaseHealth, info.Boss, info.MiniBoss);
            if (rank == EnemyRank.Boss)
            {
                Bosses.Add(pos2);
            }
            else
            {
                Enemies.Add(new EnemyDot { Pos = pos2, Rank = rank });
            }
        }
    }

    EnemyTypeInfo InfoFor(Enemy e)
    {
        EnemyType type = e.EnemyType;
        int key = (int)type;
        // The health is read once per type, from the first instance seen. If no container is found
        // or the read throws, BaseHealth stays 0 and that stays cached until ResetRun clears
        // typeInfo.
        if (typeInfo.TryGetValue(key, out EnemyTypeInfo info))
        {
            return info;
        }

        info = new EnemyTypeInfo { Type = key };
        try
        {
            // The type's base health and boss flag (EnemyHealthContainer, on the enemy object or
            // below it).
            EnemyHealthContainer? h = e.GetComponent<EnemyHealthContainer>()
                                      ?? e.GetComponentInChildren<EnemyHealthContainer>();
            if (h != null)
            {
                info.BaseHealth = h.maxHealth;
                info.Boss = h.isBoss;
            }
        }
        catch (System.Exception ex)
        {
            LogOnce.Error("reading an enemy's health", ex);
        }

        string name = type.ToString();
        info.MiniBoss = eliteTypes.Contains(key) || type == EnemyType.Sdarot_DraculaAI || type == EnemyType.Sdarot_EliteKing
                        || name.StartsWith("Elite", StringComparison.Ordinal);
        typeInfo[key] = info;

        // loggedTypes is static and ResetRun doesn't clear it, so each type is logged once per
        // process, not once per run.
        if (loggedTypes.Add(key))
        {
            Mod.Log.LogInfo($"Enemy {name}: base health {info.BaseHealth:0.#}{(info.Boss ? ", boss" : "")}{(info.MiniBoss ? ", mini-boss" : "")}.");
        }

        return info;
    }

    // Enemy types already logged.
    static readonly HashSet<int> loggedTypes = [];

    // --- objective pieces and other map pointers ----------------------------------------------

    /// <summary>The map icons, plus a fallback for the order objective's pillars.</summary>
    void ScanPois()
    {
        Pois.Clear();
        PointedEnemies.Clear();
        // Must be emptied before the pointer loop fills it, because the pillar fallback below
        // reads it after the loop.
        pillarsWithPointers.Clear();
        // Runs before the loop, because both the pillar check and the fallback read
        // orderObjective.
        RefreshOrderObjective();
        float now = UnityEngine.Time.unscaledTime;
        Objectives.Scan(now);

        // The pointers the game shows, read off the manager's activePointers.
        ScreenPointerManager? pm = Singleton<ScreenPointerManager>.Instance;
        // Set up before any Observe call in this scan.
        notes.Setup(pm);
        Il2CppSystem.Collections.Generic.Dictionary<UnityEngine.Transform, ScreenPointer>? apActive = pm != null ? pm.activePointers : null;
        if (apActive != null)
        {
            Il2CppSystem.Collections.Generic.Dictionary<UnityEngine.Transform, ScreenPointer>.Enumerator apEnum = apActive.GetEnumerator();
            while (apEnum.MoveNext())
            {
                Il2CppSystem.Collections.Generic.KeyValuePair<UnityEngine.Transform, ScreenPointer> apItem = apEnum.Current;
                UnityEngine.Transform? target = apItem.Key;
                ScreenPointer? sp = apItem.Value;
                if (target == null || sp == null)
                {
                    continue;
                }

                // Whether the pointer is shown right now.
                bool revealed = IsShowing(sp);

                if (!TryKind(sp.pointerType, out PoiKind kind))
                {
                    notes.Observe(target, sp, revealed, "a player (drawn as a teammate)", now);
                    continue;
                }

                UnityEngine.Sprite? sprite = FirstIcon(sp, out UnityEngine.Color tint);
                if (kind == PoiKind.Objective)
                {
                    // Every objective sprite is offered, including those a branch below then
                    // claims or skips.
                    GameIcons.Offer(sprite);
                }

                // An objective piece: claimed by the objective list by its sprite, or recognized by
                // the components on its target, or a hunt target.
                if (kind == PoiKind.Objective && Objectives.ClaimPointer(target, revealed, sprite))
                {
                    notes.Observe(target, sp, revealed, "an objective piece (drawn as its piece icon)", now);
                    continue;
                }
                if (kind == PoiKind.Objective && IsPieceObject(target))
                {
                    notes.Observe(target, sp, revealed, "an objective piece not listed yet (skipped)", now);
                    continue;
                }
                if (kind == PoiKind.Objective && Objectives.IsHuntTarget(target, revealed))
                {
                    notes.Observe(target, sp, revealed, "a hunt target (drawn as the game's hunt icon)", now);
                    continue;
                }

                // A danger or boss pointer on an enemy: drawn as the pointed enemy's rank mark.
                if ((kind == PoiKind.Danger || kind == PoiKind.Boss)
                    && TryEnemyPointer(target, revealed, out EnemyRank rank))
                {
                    notes.Observe(target, sp, revealed, $"an enemy ({rank}, drawn as its mark)", now);
                    continue;
                }
                notes.Observe(target, sp, revealed, kind.ToString(), now);

                var poi = new Poi
                {
                    Target = target,
                    Kind = kind,
                    // The tint is the pointer icon's own colour; white when no icon has a sprite.
                    Key = KeyOf(target), Shown = revealed, Sprite = sprite,
                    Color = sprite != null ? tint : UnityEngine.Color.white,
                };
                if (kind == PoiKind.Objective)
                {
                    // Objective icons also get a plain white copy of the sprite.
                    poi.WhiteSprite = IconRecolor.White(sprite, target);
                }

                // An objective pointer on an order-objective pillar is drawn as that pillar; the
                // fallback below does not double it.
                if (kind == PoiKind.Objective && orderObjective != null)
                {
                    OrderObjectiveInteractable? pillar = PillarOf(target);
                    if (pillar != null)
                    {
                        poi.Pillar = pillar;
                        // Records the pillar's native pointer, the same value the fallback tests
                        // with io.Pointer.
                        pillarsWithPointers.Add(pillar.Pointer);
                    }
                }

                Pois.Add(poi);
            }
        }

        // The order objective's mushrooms that have no pointer of their own, from the objective's
        // list.
        try
        {
            Il2CppSystem.Collections.Generic.List<OrderObjectiveInteractable>? interactables = orderObjective != null ? orderObjective.interactableObjects : null;
            if (interactables != null)
            {
                for (int i = 0; i < interactables.Count; i++)
                {
                    OrderObjectiveInteractable? io = interactables[i];
                    if (io == null || !io.isActiveAndEnabled || pillarsWithPointers.Contains(io.Pointer))
                    {
                        continue;
                    }
                    // Fallback pillars carry no sprite, and Shown is left at its default.
                    Poi poi = new()
                    {
                        Target = io.transform,
                        Kind = PoiKind.Objective,
                        Color = UnityEngine.Color.white,
                        Key = KeyOf(io.transform), Pillar = io,
                    };
                    Pois.Add(poi);
                }
            }
        }
        catch (Exception ex)
        {
            LogOnce.Error("reading the order objective's mushrooms", ex);
        }
    }

    // --- the order objective ----------------------------------------------------------------------

    // The order objective is looked up once per second.
    void RefreshOrderObjective()
    {
        float now = UnityEngine.Time.unscaledTime;
        if (now >= nextOrderLookup)
        {
            // The lookup repeats every second whether or not it found anything, replacing the held
            // objective each time.
            nextOrderLookup = now + 1f;
            try
            {
                orderObjective = UnityEngine.Object.FindObjectOfType<OrderObjective>();
            }
            catch (System.Exception ex)
            {
                LogOnce.Error("finding the order objective", ex);
                orderObjective = null;
            }
            if (orderObjective != null && !orderLogged)
            {
                orderLogged = true;
                Il2CppSystem.Collections.Generic.List<OrderObjectiveInteractable> list = orderObjective.interactableObjects;
                Mod.Log.LogInfo($"Order objective found with {(list == null ? 0 : list.Count)} mushrooms.");
            }
        }

        // A held objective that can no longer be read is dropped.
        if (orderObjective == null)
        {
            return;
        }
        // Checked on every poi scan, not only on the once-a-second lookup.
        try { _ = orderObjective.transform; } catch { orderObjective = null; }
    }

    // The pointer's pillar, cached per pointer target: the hierarchy under a pointer doesn't change,
    // and the pointers are what are scanned (a handful at a time).
    OrderObjectiveInteractable? PillarOf(UnityEngine.Transform target)
    {
        nint ptr = target.Pointer;
        if (pillarOfTarget.TryGetValue(ptr, out OrderObjectiveInteractable? pillar))
        {
            return pillar;
        }
        try
        {
            pillar = target.GetComponentInParent<OrderObjectiveInteractable>();
        }
        catch
        {
            pillar = null;
        }
        // A null result is cached too, so targets without a pillar are not searched again until
        // ResetRun.
        pillarOfTarget[ptr] = pillar;
        return pillar;
    }

    /// <summary>Finds the geysers, the teleport portals and the tornadoes.</summary>
    void ScanFeatures()
    {
        Features.Clear();

        int portalCount = 0, openCount = 0;

        try
        {
            Il2CppArrayBase<GeyserController> all = UnityEngine.Object.FindObjectsOfType<GeyserController>();
            // Geysers not found active in this scan are removed below, so a geyser that comes back
            // starts with fresh timings and no trigger history.
            var seen = new System.Collections.Generic.HashSet<nint>();
            for (int i = 0; i < all.Length; i++)
            {
                GeyserController? g = all[i];
                if (g == null || !g.isActiveAndEnabled)
                {
                    continue;
                }

                seen.Add(g.Pointer);
                // A geyser seen before keeps its position and trigger time from first sight; its
                // timings are not read again.
                if (!geysers.ContainsKey(g.Pointer))
                {
                    Vector3 p = g.transform.position;
                    // Negative timings are clamped to 0. For build-up 1.5, active 2 and cooldown
                    // -1, EruptSeconds and CycleSeconds are both 3.5.
                    float erupt = System.Math.Max(0f, g.buildUpTimeInSeconds) + System.Math.Max(0f, g.activeTimeInSeconds);
                    geysers[g.Pointer] = new TrackedGeyser { Controller = g, Pos = new Vector2(p.x, p.z), EruptSeconds = erupt, CycleSeconds = erupt + System.Math.Max(0f, g.cooldownTimeInSeconds) };
                    // Logs only when this geyser is the only one tracked, normally the first found
                    // in a run.
                    if (geysers.Count == 1)
                    {
                        Mod.Log.LogInfo($"Geyser timing: build-up {g.buildUpTimeInSeconds:0.##} s, active {g.activeTimeInSeconds:0.##} s, cooldown {g.cooldownTimeInSeconds:0.##} s.");
                    }
                }
            }

            // The keys are copied first, because removing from a Dictionary while enumerating its
            // keys throws.
            foreach (nint key in geysers.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                geysers.Remove(key);
            }
        }
        catch (Exception ex)
        {
            LogOnce.Error("finding geysers", ex);
        }

        void AddPortal(Portal portal, bool isOpen)
        {
            Vector3 wp = portal.transform.position;
            Features.Add(new FeatureDot { Pos = new Vector2(wp.x, wp.z), Kind = FeatureKind.Portal, Active = isOpen });
            portalCount++;
            if (isOpen)
            {
                openCount++;
            }
        }

        // The geysers counted for the log.
        int geyserCount = geysers.Count;

        // A portal is open when the orchestrator lists its index as active and it isn't closing;
        // without an orchestrator's list, every portal found counts as open.
        try
        {
            PortalOrchestrator? orchestrator = UnityEngine.Object.FindObjectOfType<PortalOrchestrator>();
            Il2CppSystem.Collections.Generic.List<Portal>? list = orchestrator != null ? orchestrator.portals : null;
            Il2CppSystem.Collections.Generic.List<int>? activeIndices = orchestrator != null ? orchestrator.activePortalIndices : null;
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    Portal portal = list[i];
                    if (portal == null || !portal.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    // activePortalIndices holds positions in the orchestrator's portals list, so i
                    // must count every entry, including skipped ones.
                    bool isOpen = activeIndices != null && activeIndices.Contains(i) && !portal.isClosing;
                    AddPortal(portal, isOpen);
                }
            }
            else
            {
                Il2CppArrayBase<Portal> all = UnityEngine.Object.FindObjectsOfType<Portal>();
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null)
                    {
                        AddPortal(all[i], true);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogOnce.Error("finding teleport portals", ex);
        }

        // The tornadoes move, so only their transforms are kept here; TrackTornadoes reads their
        // positions every frame.
        tornadoTransforms.Clear();
        try
        {
            Il2CppArrayBase<Tornado> all = UnityEngine.Object.FindObjectsOfType<Tornado>();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].isActiveAndEnabled)
                {
                    tornadoTransforms.Add(all[i].transform);
                }
            }
        }
        catch (Exception ex)
        {
            LogOnce.Error("finding tornadoes", ex);
        }

        // Logged once per run, and only after something has been found.
        if (!featuresLogged && (geyserCount > 0 || portalCount > 0 || tornadoTransforms.Count > 0))
        {
            featuresLogged = true;
            Mod.Log.LogInfo($"Map features: {geyserCount} geysers, {portalCount} portals ({openCount} open), {tornadoTransforms.Count} tornadoes.");
        }
    }

    /// <summary>Refresh the geyser dots from the live controllers; log their first few state changes.</summary>
    void TrackGeysers()
    {
        Geysers.Clear();
        // Uses scaled game time, unlike the unscaled time used for pointers, so the cycle stops
        // while the game is paused.
        float now = UnityEngine.Time.time;

        foreach (TrackedGeyser tg in geysers.Values.ToList())
        {
            try
            {
                GeyserController c = tg.Controller!;
                // A destroyed controller compares equal to null under Unity's operator; the catch
                // below covers reads that throw.
                if (c == null)
                {
                    continue;
                }

                bool triggered = c.isTriggered;
                // float.MaxValue makes the first trigger edge always start a cycle, since it is
                // never below CycleSeconds.
                float since = tg.TriggeredAt < 0f ? float.MaxValue : now - tg.TriggeredAt;

                // A trigger edge starts a new cycle only once the previous cycle is over; edges
                // inside it belong to the same eruption.
                if (triggered && !tg.WasTriggered && since >= tg.CycleSeconds)
                {
                    tg.TriggeredAt = now;
                    since = 0f;
                    // One counter serves both messages: trigger messages stop after the counter
                    // reaches 4 and reset messages after it reaches 8.
                    if (geyserLogs++ < 4)
                    {
                        Mod.Log.LogInfo($"Geyser at {tg.Pos.X:0},{tg.Pos.Y:0} went off.");
                    }
                }
                else if (!triggered && tg.WasTriggered)
                {
                    if (geyserLogs++ < 8)
                    {
                        Mod.Log.LogInfo($"Geyser at {tg.Pos.X:0},{tg.Pos.Y:0} reset after {since:0.0} s.");
                    }
                }

                tg.WasTriggered = triggered;

                // With build-up 2 s, active 3 s and cooldown 5 s, EruptSeconds is 5 and
                // CycleSeconds is 10. At 4 s since the trigger it is Erupting and at 7 s it is
                // Charging. At 12 s it is Resting, unless the controller still reports triggered,
                // which keeps it Charging. A geyser never triggered has since at MaxValue, so it
                // is Resting.
                GeyserState state = since < tg.EruptSeconds ? GeyserState.Erupting : since < tg.CycleSeconds || triggered ? GeyserState.Charging : GeyserState.Resting;
                Geysers.Add(new GeyserDot { Pos = tg.Pos, State = state });
            }
            catch
            {
                // a geyser torn down between scans
            }
        }
    }

    readonly List<UnityEngine.Transform> tornadoTransforms = [];
    int geyserLogs;

    void TrackTornadoes()
    {
        Tornadoes.Clear();

        for (int i = 0; i < tornadoTransforms.Count; i++)
        {
            try
            {
                UnityEngine.Transform? t = tornadoTransforms[i];
                // A destroyed transform compares equal to null; reads that throw are caught below.
                if (t == null)
                {
                    continue;
                }

                Vector3 p = t.position;
                Tornadoes.Add(new Vector2(p.x, p.z));
            }
            catch
            {
                // a tornado that was destroyed
            }
        }
    }

    // Whether a pointer is shown right now.
    static bool IsShowing(ScreenPointer sp)
    {
        try
        {
            // Highlighted or already shown counts as shown; otherwise the animator decides.
            if (sp.isHighlighted || sp.wasShown)
            {
                return true;
            }

            return AnimatorShows(sp);
        }
        catch (System.Exception ex)
        {
            LogOnce.Error("reading whether a screen pointer is shown", ex);
            return false;
        }
    }

    /// <summary>The pointer animator's shown flag, used when neither highlight nor wasShown is up.</summary>
    internal static bool AnimatorShows(ScreenPointer sp)
    {
        if (animatorBroken)
        {
            return false;
        }

        try
        {
            ScreenPointerAnimationPlayer? ap = sp.animationPlayer;
            UnityEngine.Animator? anim = ap != null ? ap.animator : null;
            return anim != null && anim.isActiveAndEnabled && anim.GetBool(ScreenPointerAnimationPlayer.IsShownParameter);
        }
        catch (System.Exception ex)
        {
            // One broken animator usually repeats for every pointer: done once, falling back to the
            // highlight and wasShown.
            animatorBroken = true;
            LogOnce.Error("reading a pointer's animator (falling back to its highlight and wasShown)", ex);
            return false;
        }
    }

    /// <summary>
    /// Whether a pointer is on an enemy that gets a rank marker. Bosses don't (they are drawn with
    /// the other bosses), nor do pointers on anything that isn't an enemy. A shown pointer's enemy is
    /// added to <see cref="PointedEnemies"/>.
    /// </summary>
    bool TryEnemyPointer(UnityEngine.Transform target, bool shown, out EnemyRank rank)
    {
        // The rank is Small on every false return.
        rank = EnemyRank.Small;
        try
        {
            nint key = target.Pointer;
            // A cached enemy whose Unity object was destroyed has a non-null reference but
            // compares equal to null under Unity's operator, so the lookup is redone. A cached
            // null stays, so a target that isn't an enemy is not looked up again.
            if (!enemyOfTarget.TryGetValue(key, out Enemy? enemy) || (enemy is not null && enemy == null))
            {
                // The cache is dropped whole once it passes 512 targets, which bounds its size
                // without tracking which entries are stale.
                if (enemyOfTarget.Count > 512)
                {
                    enemyOfTarget.Clear();
                }

                enemy = target.GetComponentInParent<Enemy>();
                enemyOfTarget[key] = enemy;
            }
            if (enemy == null)
            {
                return false;
            }

            EnemyTypeInfo info = InfoFor(enemy);
            rank = ranker.Rank(info.BaseHealth, info.Boss, info.MiniBoss);

            // Returning false lets a boss pointer fall through to the generic pointer path below,
            // so it is drawn as a Boss poi.
            if (rank == EnemyRank.Boss)
            {
                return false;
            }

            // A pointer that isn't shown still returns true, so it is not drawn as a generic poi,
            // but it adds no pointed enemy.
            if (shown)
            {
                PointedEnemies.Add(new PointedEnemy { Target = enemy.transform, Rank = rank });
            }
            return true;
        }
        catch (System.Exception ex)
        {
            LogOnce.Error("checking whether a pointer is on an enemy", ex);
            return false;
        }
    }

    /// <summary>
    /// Whether the pointer's target belongs to an objective piece: a collectable, a herding target,
    /// a pushable or a petrified enemy. Cached per target.
    /// </summary>
    bool IsPieceObject(UnityEngine.Transform target)
    {
        nint key = target.Pointer;
        if (pieceObjectTargets.TryGetValue(key, out bool cached))
        {
            return cached;
        }

        try
        {
            cached = target.GetComponentInParent<Collectable>() != null
                     || target.GetComponentInParent<HerdingTarget>() != null
                     || target.GetComponentInParent<PushObjectivePushable>() != null
                     || target.GetComponentInParent<PetrifiedEnemy>() != null;
        }
        catch (System.Exception ex)
        {
            LogOnce.Error("checking whether a pointer is on an objective piece", ex);
            cached = false;
        }

        // Dropped whole past 1024 entries to bound the cache.
        if (pieceObjectTargets.Count > 1024)
        {
            pieceObjectTargets.Clear();
        }
        pieceObjectTargets[key] = cached;
        return cached;
    }

    /// <summary>The first usable sprite among a pointer's icon images, with that image's colour.</summary>
    static UnityEngine.Sprite? FirstIcon(ScreenPointer sp, out UnityEngine.Color color)
    {
        // White when no image has a sprite.
        color = UnityEngine.Color.white;
        Il2CppSystem.Collections.Generic.List<UnityEngine.UI.Image>? images = sp.iconImages;
        if (images != null)
        {
            for (int i = 0; i < images.Count; i++)
            {
                UnityEngine.UI.Image? img = images[i];
                if (img != null && img.sprite != null)
                {
                    color = img.color;
                    return img.sprite;
                }
            }
        }
        return null;
    }

    /// <summary>A stable key per objective body: its NetworkObjectId when it is a networked object, else its position.</summary>
    internal static ulong KeyOf(UnityEngine.Transform t)
    {
        try
        {
            Unity.Netcode.NetworkObject? no = t.GetComponentInParent<Unity.Netcode.NetworkObject>();
            if (no != null)
            {
                // The key comes from the nearest parent NetworkObject, so pieces under the same
                // network object share one key.
                return no.NetworkObjectId; // small integers, disjoint from the position keys
            }
        }
        catch (System.Exception ex)
        {
            LogOnce.Error("identifying an objective", ex);
        }
        // Also used when the NetworkObject lookup throws.
        return KeyOfPosition(t.position);
    }

    /// <summary>
    /// Bit 63 marks position keys.
    /// </summary>
    const ulong PositionFlag = 1UL << 63;

    /// <summary>
    /// A key from the world position alone: high bit set, so it never equals a network object id;
    /// rounded to whole units, so the same spot always gives the same key.
    /// </summary>
    internal static ulong KeyOfPosition(Vector3 p)
    {
        // Keeps the low 28 bits of each rounded coordinate: x goes to bits 28 to 55, z to bits 0
        // to 27, and the flag sits in bit 63. For (10.4, y, -3.6), x is 10 and z is -4, which
        // wraps to 0xFFFFFFC, so the key is 0x80000000AFFFFFFC. Coordinates that differ by a
        // multiple of 2^28 give the same key. Math.Round rounds halves to even, so both 2.5 and
        // 1.5 give 2.
        ulong x = (ulong)(long)System.Math.Round(p.x) & 0xFFFFFFFUL;
        ulong z = (ulong)(long)System.Math.Round(p.z) & 0xFFFFFFFUL;
        return PositionFlag | (x << 28) | z;
    }

    static bool TryKind(PointerType t, out PoiKind kind)
    {
        switch (t)
        {
            case PointerType.Config:
                kind = PoiKind.Objective; return true;
            case PointerType.Health:
                kind = PoiKind.Health; return true;
            case PointerType.Pickup:
            case PointerType.Secret:
                kind = PoiKind.Pickup; return true;
            case PointerType.Danger:
                kind = PoiKind.Danger; return true;
            case PointerType.Downed:
                kind = PoiKind.Downed; return true;
            case PointerType.Boss:
                kind = PoiKind.Boss; return true;
            case PointerType.OtherPlayer: // teammates are drawn by ScanPlayers
            default:
                // A pointer type not listed here is only noted, never drawn as a poi.
                kind = default;
                return false;
        }
    }
}
