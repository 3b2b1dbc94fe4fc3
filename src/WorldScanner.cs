/*
 * Samples the running game each frame for a minimap. It reads the local player's centre and
 * facing, teammates and ghosts, enemies ranked by base health, bosses, points of interest from the
 * game's screen pointers, and portals, geysers, tornadoes and glyph circles. Tick is the per-frame
 * entry: players are read on every call, while features, enemies and pointers run on their own
 * timers and clear their output lists when switched off. ResetRun must be called when a run
 * starts; it drops every cached object and pointer-keyed cache and rebuilds the elite types and
 * the ranker. Every game read is wrapped so a failure is logged once or skipped instead of thrown.
 */
using Il2CppInterop.Runtime;
using SpellBrigadeMinimap.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Vector2 = System.Numerics.Vector2;
using Vector3 = UnityEngine.Vector3;
using Tornado = Al.Fire.Tornado;

namespace SpellBrigadeMinimap
{
    /// <summary>Reads the game's own state each frame. Never throws into the game.</summary>
    internal sealed class WorldScanner
    {
        /// <summary>
        /// Tick compares its caller's clock against these, so an interval of 1/15 s means a scan at
        /// 10.0 sets the next one for about 10.067.
        /// </summary>
        const float EnemyInterval  = 1f / 15f;
        const float PoiInterval    = 1f / 5f;
        const float FeatureInterval = 1f;

        /// <summary>The most enemies read per scan. Beyond this we stop.</summary>
        const int MaxEnemies = 1500;

        /// <summary>
        /// Both are on the ground plane, with x from world x and Y from world z. Facing starts
        /// pointing along +z so the map has a direction before any reading, and it is only replaced
        /// by a reading with a usable horizontal part.
        /// </summary>
        public Vector2 Center, Facing = new Vector2(0, 1);
        /// <summary>
        /// The height of the local player or ghost, kept apart because the map itself is flat.
        /// </summary>
        public float CenterY;
        /// <summary>
        /// Once set, ScanPlayers keeps this true even on frames that find neither a live player nor
        /// a ghost. Only a missing player manager or ResetRun clears it.
        /// </summary>
        public bool HasCenter;

        /// <summary>
        /// These output lists are rebuilt from scratch by their scans, so readers always see the
        /// result of the latest scan.
        /// </summary>
        public readonly List<PlayerDot> Players = new List<PlayerDot>();
        public readonly List<EnemyDot> Enemies = new List<EnemyDot>();
        public readonly List<Poi> Pois = new List<Poi>();

        // What this level's elites are made of, read off the run's own elite groups.
        readonly HashSet<int> eliteTypes = new HashSet<int>();
        /// <summary>
        /// Shared with the pointer scan: it is scanned first, then asked whether each objective
        /// pointer is one of its pieces or the hunt target, and it supplies the order objective.
        /// </summary>
        public readonly ObjectivePieces Objectives = new ObjectivePieces();
        /// <summary>
        /// Set up at the start of every pointer scan and told, for each pointer, what it was taken
        /// to be.
        /// </summary>
        readonly PointerNotes notes = new PointerNotes();
        /// <summary>
        /// Native pointers of the mushrooms that already got a point from a screen pointer during
        /// this scan. The second pass uses it to avoid drawing them twice, and it is cleared at the
        /// start of every ScanPois.
        /// </summary>
        readonly HashSet<IntPtr> pillarsWithPointers = new HashSet<IntPtr>();
        /// <summary>
        /// Keyed by the target transform's native pointer. Null results are cached as well, so a
        /// target with no mushroom above it is not searched again until ResetRun.
        /// </summary>
        readonly Dictionary<IntPtr, OrderObjectiveInteractable> pillarOfTarget = new Dictionary<IntPtr, OrderObjectiveInteractable>();
        /// <summary>
        /// One counter shared by both kinds of geyser log line: going-off lines are written while
        /// it is under 4 and reset lines while it is under 8.
        /// </summary>
        int geyserLogs;
        public readonly List<Vector2> TrailDots = new List<Vector2>();
        /// <summary>
        /// Refilled at most once a second by AddJellyfish and read again on every enemy scan in
        /// between.
        /// </summary>
        readonly List<JellyfishEventEnemyController> jellyfish = new List<JellyfishEventEnemyController>();
        readonly List<JellyfishDamageTrail> jellyTrails = new List<JellyfishDamageTrail>();
        /// <summary>
        /// ResetRun sets all three to zero, so the first Tick after a reset runs every enabled scan
        /// at once.
        /// </summary>
        float nextEnemyScan, nextPoiScan, nextFeatureScan;
        bool featuresLogged;

        /// <summary>
        /// Fetched again from Objectives on every pointer scan. It is null when the level has none
        /// or when touching it throws.
        /// </summary>
        OrderObjective orderObjective;
        bool orderLogged;

        /// <summary>Bosses, drawn apart from the other enemies.</summary>
        public readonly List<Vector2> Bosses = new List<Vector2>();

        // Teammates when we can't ask the game for their colours.
        static readonly UnityEngine.Color DefaultTeammate = new UnityEngine.Color(0.3f, 0.85f, 1f);


        // A dead player's facing comes from how the ghost moves, so small steps are ignored.
        const float GhostTurnDistance = 0.02f; // below this a reading is jitter
        /// <summary>
        /// The previous frame's ghost position. It is only meaningful while ghostPosValid is set,
        /// and that flag is cleared whenever the live player is found or the run resets. This keeps
        /// the first ghost frame after a death from turning the map toward an old position.
        /// </summary>
        Vector3 lastGhostPos;
        bool ghostPosValid;

        // Enemies whose screen pointer is shown, with their rank.
        public readonly List<PointedEnemy> PointedEnemies = new List<PointedEnemy>();

        // ---- enemies -----------------------------------------------------

        const int SwarmMinCount = 5;

        /// <summary>
        /// Keyed by the EnemyType value as an int, so each type's health container is read once per
        /// run. Jellyfish use the same key space.
        /// </summary>
        readonly Dictionary<int, EnemyTypeInfo> typeInfo = new Dictionary<int, EnemyTypeInfo>();
        /// <summary>
        /// ResetRun replaces this with a ranker built from the BigEnemyHealth and HeavyEnemyHealth
        /// settings, so these starting values only apply until the first reset.
        /// </summary>
        EnemyRanker ranker = new EnemyRanker(3f, 8f, SwarmMinCount);

        // Enemies outside Enemy.AllEnemies, read differently.
        float nextJellyLookup;
        bool jellyLogged;

        // Enemy types already logged.
        static readonly HashSet<int> loggedTypes = new HashSet<int>();
        /// <summary>
        /// First-pass results of ScanEnemies: position and type info for each enemy, ranked only
        /// after the ranker has seen the whole scan.
        /// </summary>
        readonly List<(Vector3 pos, EnemyTypeInfo info)> scanned = new List<(Vector3, EnemyTypeInfo)>();
        /// <summary>
        /// Filled by OrderReader.TryRead with indices into the order objective's mushroom list, in
        /// the order the round wants. A mushroom's place in this list plus one is the number it is
        /// shown with.
        /// </summary>
        readonly List<int> order = new List<int>();
        /// <summary>
        /// Cleared as a whole once it holds more than 512 entries, which bounds its growth over a
        /// long run.
        /// </summary>
        readonly Dictionary<IntPtr, Enemy> enemyOfTarget = new Dictionary<IntPtr, Enemy>();
        bool orderNumbersLogged;
        /// <summary>
        /// Holds both true and false answers. It is cleared as a whole once it passes 1024 entries.
        /// </summary>
        readonly Dictionary<IntPtr, bool> pieceObjectTargets = new Dictionary<IntPtr, bool>();

        /// <summary>
        /// One instance per enemy type per run, shared by every enemy of that type. It is never
        /// changed after it is cached.
        /// </summary>
        sealed class EnemyTypeInfo
        {
            public int Type;
            /// <summary>
            /// Stays 0 when no health container is found or reading it throws.
            /// </summary>
            public float BaseHealth;
            public bool Boss;
            public bool MiniBoss;
        }

        const float SlowLookupSeconds = 3f;     // geyser/portal scene searches
        const float GeyserRecheckSeconds = 90f; // geysers only need another look if a new level adds some

        /// <summary>
        /// Counts geyser lookups so that the first four are followed by short waits and later ones
        /// by the long recheck. With feature scans about a second apart, lookups come at roughly 0,
        /// 3, 6, 9 and 12 seconds, and the next is about 90 seconds later.
        /// </summary>
        int geyserLookups = 0;

        /// <summary>
        /// ScanFeatures does only one of these three lookups per call, geysers first, so a due
        /// portal or circle lookup waits for a later feature scan.
        /// </summary>
        float nextGeyserLookup, nextPortalLookup, nextCircleLookup;


        /// <summary>
        /// Once found, FindPortals returns at once. ScanFeatures drops it when reading its portals
        /// throws, so it gets looked up again.
        /// </summary>
        PortalOrchestrator portalOrchestrator;           // the current level's (many Spell Bridges), or none
        readonly List<Tornado> tornadoScratch = new List<Tornado>();
        readonly List<PortalOrchestrator> orchestratorScratch = new List<PortalOrchestrator>();
        readonly List<MagicCircleController> controllerScratch = new List<MagicCircleController>();
        readonly List<Portal> loosePortals = new List<Portal>();
        /// <summary>
        /// Reused by both FindGeysers and FindRitualCircles; each clears it before filling it.
        /// </summary>
        readonly HashSet<IntPtr> seenScratch = new HashSet<IntPtr>();
        readonly List<IntPtr> goneScratch = new List<IntPtr>();
        /// <summary>The level's teleport portals right now.</summary>
        public readonly List<FeatureDot> Features = new List<FeatureDot>();
        /// <summary>
        /// Rebuilt every frame from tornadoTransforms, which are found only once a second.
        /// </summary>
        public readonly List<Vector2> Tornadoes = new List<Vector2>();

        /// <summary>The level's ritual circles (glyphs) with their timing.</summary>
        public readonly List<RitualCircleDot> RitualCircles = new List<RitualCircleDot>();

        /// <summary>One per circle confirmed to be a ritual circle.</summary>
        sealed class TrackedCircle
        {
            public MagicCircle Circle;
            /// <summary>
            /// c * 100 + i for a circle reached through a controller's array, and -1 otherwise. It
            /// only shows up in the glyph log.
            /// </summary>
            public int Index = -1;
            /// <summary>
            /// -1 means the circle is not in that state. TrackRitualCircles stamps the time when
            /// the state begins and clears it when the state ends.
            /// </summary>
            public float WorkingSince = -1f; // when it began applying its effect (time.time)
            public float ChargingSince = -1f; // when it began charging
        }

        /// <summary>
        /// Keyed by the circle's native pointer. FindRitualCircles adds to it and prunes it;
        /// TrackRitualCircles reads it every frame.
        /// </summary>
        readonly Dictionary<IntPtr, TrackedCircle> ritualCircles = new Dictionary<IntPtr, TrackedCircle>();
        /// <summary>
        /// World units between circle centres; the merge compares squared distances, so two circles
        /// up to 9 squared units apart become one dot.
        /// </summary>
        const float SameSpot = 3f;
        /// <summary>
        /// These throttle LogGlyphDetails: one log at most every ten seconds, and at most
        /// MaxGlyphLogs per run.
        /// </summary>
        float nextGlyphLog;
        int glyphLogs;
        const int MaxGlyphLogs = 15;
        /// <summary>
        /// Makes the glyph summary line appear once per run, on the first frame that has any
        /// tracked circles.
        /// </summary>
        bool circlesLogged;
        /// <summary>
        /// Static, so ResetRun does not clear it. Once an animator read throws, pointers are judged
        /// by their flags for the rest of the process.
        /// </summary>
        static bool animatorBroken;

        // ---- geysers -----------------------------------------------------

        /// <summary>Geysers only carry the steam during the first part of their cycle.</summary>
        public readonly List<GeyserDot> Geysers = new List<GeyserDot>();
        /// <summary>
        /// Keyed by the controller's native pointer. Entries keep their trigger state across
        /// lookups and are removed only when a lookup no longer finds them.
        /// </summary>
        readonly Dictionary<IntPtr, TrackedGeyser> geysers = new Dictionary<IntPtr, TrackedGeyser>();

        sealed class TrackedGeyser
        {
            public GeyserController Controller;
            public Vector2 Pos;
            public bool WasTriggered;
            /// <summary>
            /// Example: build-up 2 s, active 3 s and cooldown 5 s give EruptSeconds 5 and
            /// CycleSeconds 10.
            /// </summary>
            public float EruptSeconds, CycleSeconds; // seconds after going off that the steam runs, and one cycle, buildup included
            /// <summary>
            /// -1 until the first going-off, which makes the first rising flag always count.
            /// </summary>
            public float TriggeredAt = -1f;          // when this round's steam started, in time.time
        }

        // ---- frame -------------------------------------------------------

        public void ResetRun(RunManager rm)
        {
            // Emptied here and filled again below from the run's configurations, so elites from an
            // earlier run don't carry over.
            eliteTypes.Clear();

            Bosses.Clear();

            // OrderObjective references don't survive a new level load.
            orderObjective = null;
            // The objective pieces and the icon and colour helpers hold per-run state of their
            // own, so they are reset together with this scanner.
            Objectives.Reset();
            GameIcons.Reset();
            GlyphColors.Reset();
            GlyphIcons.Reset();
            notes.Reset();
            orderLogged = false;
            orderNumbersLogged = false;
            circlesLogged = false;
            glyphLogs = 0;
            nextGlyphLog = 0; pillarOfTarget.Clear(); ghostPosValid = false;
            // The static loggedTypes is left as it is, so each enemy type is still logged only
            // once per process.
            typeInfo.Clear();
            // Built from the current settings, so a change to the health multipliers takes effect
            // at the next run.
            ranker = new EnemyRanker(Mod.Settings.BigEnemyHealth.Value, Mod.Settings.HeavyEnemyHealth.Value, SwarmMinCount);

            PointedEnemies.Clear();
            enemyOfTarget.Clear();
            jellyfish.Clear(); jellyTrails.Clear(); TrailDots.Clear();
            nextJellyLookup = 0f; jellyLogged = false;
            pieceObjectTargets.Clear();

            Players.Clear();
            Enemies.Clear();
            Pois.Clear();
            Features.Clear();
            Tornadoes.Clear(); tornadoTransforms.Clear(); Geysers.Clear(); geysers.Clear(); geyserLogs = 0;
            featuresLogged = false;
            nextEnemyScan = nextPoiScan = nextFeatureScan = 0f;
            // Zeroing the lookup count brings back the quick geyser lookups for the new level.
            geyserLookups = 0; nextGeyserLookup = nextPortalLookup = nextCircleLookup = 0f;
            portalOrchestrator = null; loosePortals.Clear();
            HasCenter = false;
            // Every listed level configuration is added, so the elite set is the union over all of
            // them; null configurations are skipped inside AddElites.
            AddElites(rm.Configuration);
            AddElites(rm.verdantMeadowsConfiguration);
            AddElites(rm.frozenAncientsConfiguration);
            AddElites(rm.pyrestormPitConfiguration);
            AddElites(rm.astralPlanesConfiguration);
            AddElites(rm.swampConfiguration);
            ritualCircles.Clear(); RitualCircles.Clear();
        }

        /// <summary>
        /// now is the caller's clock and only drives the three timers. A disabled category has its
        /// outputs cleared so nothing stale is drawn, and its timer is left as it is, so switching
        /// it back on usually scans on the next call.
        /// </summary>
        public void Tick(float now, bool wantEnemies, bool wantPois, bool wantFeatures)
        {
            ScanPlayers(); // always: this is what draws you and keeps the map turning

            if (!wantFeatures)
            {
                Features.Clear(); Tornadoes.Clear(); Geysers.Clear(); RitualCircles.Clear();
            }
            else
            {
                // The feature scan only refreshes which objects are tracked. The three trackers
                // below turn them into dots every frame.
                if (now >= nextFeatureScan) { nextFeatureScan = now + FeatureInterval; ScanFeatures(now); }
                TrackTornadoes();   // these move, so they are read every frame
                TrackGeysers();
                TrackRitualCircles();
            }

            // Only the drawn trail dots are cleared; the jellyfish lists themselves are kept for
            // when enemies are switched back on.
            if (!wantEnemies) { Enemies.Clear(); Bosses.Clear(); TrailDots.Clear(); }
            else if (now >= nextEnemyScan) { nextEnemyScan = now + EnemyInterval; ScanEnemies(); }

            // PointedEnemies is filled only during ScanPois, so it is cleared together with the
            // points.
            if (!wantPois) { Pois.Clear(); PointedEnemies.Clear(); }
            else if (now >= nextPoiScan) { nextPoiScan = now + PoiInterval; ScanPois(); }
        }

        /// <summary>Reads which enemies make up this run's elite groups, once, when it starts.</summary>
        void AddElites(RunConfiguration cfg)
        {
            // Adds the Enemy value of every entry in both weighted lists of every elite group,
            // cast to int to match the typeInfo keys. Null groups and entries are skipped.
            try
            {
                if (cfg == null) return;
                var groups = cfg.EliteEnemies;
                if (groups == null) return;
                for (int i = 0; i < groups.Count; i++)
                {
                    var g = groups[i];
                    if (g == null) continue;
                    var weighted = g.weightedEnemies;
                    if (weighted != null) for (int j = 0; j < weighted.Count; j++) if (weighted[j] != null) eliteTypes.Add((int)weighted[j].Enemy);
                    var afterFirstCycle = g.weightedEnemiesAfterFirstCycle;
                    if (afterFirstCycle != null) for (int j = 0; j < afterFirstCycle.Count; j++) if (afterFirstCycle[j] != null) eliteTypes.Add((int)afterFirstCycle[j].Enemy);
                }
            }
            catch (Exception e) { LogOnce.Error("reading elite enemy types", e); }
        }

        /// <summary>
        /// Live players are read first and ghosts after them, so a live local player always wins
        /// the centre over the local ghost. Remote players and ghosts go into Players with their
        /// display colour.
        /// </summary>
        void ScanPlayers()
        {
            Players.Clear();
            var mgr = Singleton<GameplayPlayerManager>.Instance;
            // Without the manager there is nothing to centre on, so the map is marked as having no
            // centre.
            if (mgr == null) { HasCenter = false; return; }

            bool hasCenter = false;
            var alive = mgr.AlivePlayers;
            if (alive != null)
            {
                for (int i = 0; i < alive.Count; i++)
                {
                    var p = alive[i];
                    if (p == null || !p.isActiveAndEnabled) continue;
                    Vector3 pos = p.GetPosition();

                    // IsOwner marks the player object this client owns, which is the local player.
                    if (p.IsOwner)
                    {
                        hasCenter = true;
                        ghostPosValid = false; // you're here now, not a ghost
                        Center = new Vector2(pos.x, pos.z);
                        CenterY = pos.y;
                        // The visual transform can pivot; the player's own transform is the body.
                        var vt = p.visualTransform;
                        Vector3 f = (vt != null ? vt : p.transform).forward;
                        // A forward almost straight up or down keeps the previous facing. For
                        // example f = (0.005, 0.99, 0.005) gives 0.00005, under the 1e-4 limit.
                        if (f.x * f.x + f.z * f.z > 1e-4f) Facing = new Vector2(f.x, f.z);
                    }
                    else
                    {
                        Players.Add(new PlayerDot { Pos = new Vector2(pos.x, pos.z), Color = ColorOf(mgr, p.OwnerClientId) });
                    }
                }
            }

            var ghosts = mgr.PlayerGhosts;
            if (ghosts != null)
            {
                for (int i = 0; i < ghosts.Count; i++)
                {
                    var g = ghosts[i];
                    if (g == null || !g.isActiveAndEnabled) continue;
                    // Ghosts are placed by their transform, while live players use GetPosition.
                    Vector3 pos = g.transform.position;

                    if (g.IsOwner)
                    {
                        // A ghost spawns on the body, so this counting as the local player is what
                        // lets a dead player get a dot and a map. The two readings can disagree and
                        // fight, so only one of them gets to be the centre.
                        if (!hasCenter)
                        {
                            hasCenter = true;
                            Center = new Vector2(pos.x, pos.z);
                            CenterY = pos.y;
                            if (ghostPosValid)
                            {
                                // GhostTurnDistance is compared squared, so the limit is 0.0004. A
                                // step of dx 0.01, dz 0.01 gives 0.0002 and is ignored, while dx
                                // 0.03 gives 0.0009 and sets facing to (0.03, 0).
                                float dx = pos.x - lastGhostPos.x, dz = pos.z - lastGhostPos.z;
                                if (dx * dx + dz * dz > GhostTurnDistance * GhostTurnDistance)
                                    Facing = new Vector2(dx, dz);
                            }
                            // This is stored on every frame, ignored steps included, so the limit
                            // applies per frame: a ghost drifting less than 0.02 units per frame
                            // never turns the map.
                            lastGhostPos = pos;
                            ghostPosValid = true;
                        }
                    }
                    else
                    {
                        Players.Add(new PlayerDot { Pos = new Vector2(pos.x, pos.z), Color = ColorOf(mgr, g.OwnerClientId), Ghost = true });
                    }
                }
            }

            // Keeps the centre from earlier frames when this frame found no local player or ghost.
            HasCenter = hasCenter || HasCenter;
        }

        // The colour the game itself shows for each player.
        static UnityEngine.Color ColorOf(GameplayPlayerManager mgr, ulong clientId)
        {
            // Alpha is forced to 1 so a translucent display colour still draws solid. A null info
            // or a failed read falls back to DefaultTeammate.
            try
            {
                var info = mgr.GetPlayerDisplayInfo(clientId);
                if (info != null) { var c = info.Color; c.a = 1f; return c; }
            }
            catch (Exception e) { LogOnce.Error("reading player colors", e); }
            return DefaultTeammate;
        }

        /// <summary>
        /// Works in two passes. The first reads up to MaxEnemies entries and shows each one to the
        /// ranker, then jellyfish are added. After the ranker settles, the second pass ranks every
        /// collected enemy and sorts it into Bosses or Enemies.
        /// </summary>
        void ScanEnemies()
        {
            Enemies.Clear();
            Bosses.Clear();
            var list = Enemy.AllEnemies;
            if (list == null) return;

            // The cap counts list entries, inactive ones included, so fewer than MaxEnemies may
            // end up drawn.
            int n = Math.Min(list.Count, MaxEnemies);
            scanned.Clear();
            for (int i = 0; i < n; i++)
            {
                var e = list[i];
                if (e == null || !e.isActiveAndEnabled) continue;

                var info = InfoFor(e);
                // Called once per enemy rather than once per type.
                ranker.Observe(info.Type, info.BaseHealth);
                scanned.Add((e.transform.position, info));
            }

            // Enemies the Jellyfish event keeps outside Enemy.AllEnemies.
            AddJellyfish();

            // The ranking settles once per scan, at the end, so a dot doesn't change size mid-scan.
            float before = ranker.SwarmHealth;
            ranker.EndScan();
            // The swarm baseline is logged only when this scan changed it.
            if (ranker.SwarmHealth != before)
                Mod.Log.LogInfo($"Swarm enemies have {ranker.SwarmHealth:0.#} base health; " +
                    $"{Mod.Settings.BigEnemyHealth.Value:0.#}x that or more is drawn as a big enemy, " +
                    $"{Mod.Settings.HeavyEnemyHealth.Value:0.#}x as a heavy one.");

            foreach (var (pos, info) in scanned)
            {
                var v = new Vector2(pos.x, pos.z);
                var rank = ranker.Rank(info.BaseHealth, info.Boss, info.MiniBoss);

                // Boss-ranked enemies go only into Bosses and never get an EnemyDot.
                if (rank == EnemyRank.Boss) Bosses.Add(v);
                else Enemies.Add(new EnemyDot { Pos = v, Rank = rank });
            }
        }

        /// <summary>Jellyfish and their trails, looked up once a second so the scan stays light.</summary>
        void AddJellyfish()
        {
            // Uses unscaled time, unlike the Tick clock, so the once-a-second lookup keeps its
            // pace whatever the game's time scale is.
            float now = Time.unscaledTime;
            if (now >= nextJellyLookup)
            {
                nextJellyLookup = now + 1f;
                try
                {
                    Spawned.Jellyfish.Active(now, 2f, jellyfish);
                    Spawned.JellyTrails.Active(now, 2f, jellyTrails);
                }
                catch (Exception e) { LogOnce.Error("finding the jellyfish", e); }

                // Logged once per run, the first time any jellyfish is found.
                if (!jellyLogged && jellyfish.Count > 0)
                {
                    jellyLogged = true;
                    Mod.Log.LogInfo($"Jellyfish event: {jellyfish.Count} jellyfish, {jellyTrails.Count} trails.");
                }
            }

            // Jellyfish are added to scanned but not passed to ranker.Observe, so they are ranked
            // without moving the swarm baseline. Each one sits in its own try, so a destroyed
            // jellyfish doesn't stop the rest.
            foreach (var j in jellyfish)
            {
                try
                {
                    if (j == null || !j.isActiveAndEnabled) continue;
                    var info = JellyfishInfo(j);
                    scanned.Add((j.transform.position, info));
                }
                catch { }
            }

            // The trail is to a fast jellyfish what a wake is to a ship, so it is a dot of its own.
            TrailDots.Clear();
            // Every active segment of every active trail becomes a dot. A trail that throws is
            // skipped whole.
            foreach (var trail in jellyTrails)
            {
                try
                {
                    if (trail == null || !trail.isActiveAndEnabled) continue;
                    var segs = trail.Segments;
                    if (segs == null) continue;
                    for (int i = 0; i < segs.Count; i++)
                    {
                        var s = segs[i];
                        if (s == null || !s.isActiveAndEnabled) continue;
                        var p = s.transform.position;
                        TrailDots.Add(new Vector2(p.x, p.z));
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Cached under the Jellyfish type key, with health from the first jellyfish read. MiniBoss
        /// is left false here. InfoFor writes the same key, so whichever of the two reads the type
        /// first decides the shared entry.
        /// </summary>
        EnemyTypeInfo JellyfishInfo(JellyfishEventEnemyController j)
        {
            const int type = (int)EnemyType.Jellyfish;
            if (typeInfo.TryGetValue(type, out var info)) return info;

            info = new EnemyTypeInfo { Type = type };
            try
            {
                var health = j.enemyHealthContainer;
                if (health != null) { info.BaseHealth = health.maxHealth; info.Boss = health.isBoss; }
            }
            catch (Exception e) { LogOnce.Error("reading a jellyfish's health", e); }

            typeInfo[type] = info;
            if (loggedTypes.Add(type))
                Mod.Log.LogInfo($"Enemy Jellyfish: base health {info.BaseHealth:0.#}.");
            return info;
        }

        /// <summary>
        /// Type info for an enemy, cached per type for the run. Health comes from the enemy's
        /// container and the mini-boss flag from the rules below, so later enemies of the same type
        /// cost only a lookup.
        /// </summary>
        EnemyTypeInfo InfoFor(Enemy e)
        {
            EnemyType type = e.EnemyType;
            int key = (int)type;
            if (typeInfo.TryGetValue(key, out var info)) return info;

            info = new EnemyTypeInfo { Type = key };
            try
            {
                // Some enemies put the health container on a child of the root, and GetComponent
                // won't look there.
                var health = e.GetComponent<EnemyHealthContainer>() ?? e.GetComponentInChildren<EnemyHealthContainer>();
                if (health != null)
                {
                    info.BaseHealth = health.maxHealth;
                    info.Boss = health.isBoss;
                }
            }
            catch (Exception ex) { LogOnce.Error("reading an enemy's health", ex); }

            string name = type.ToString();
            // A type counts as a mini-boss when it is in this run's elite set, is Jellyfish or
            // Bonegrip, or its enum name starts with "Elite" under an ordinal comparison.
            info.MiniBoss = eliteTypes.Contains(key) || type == EnemyType.Jellyfish || type == EnemyType.Bonegrip ||
                            name.StartsWith("Elite", StringComparison.Ordinal);

            typeInfo[key] = info;
            // loggedTypes is static, so each type is logged once per process, not once per run.
            if (loggedTypes.Add(key))
                Mod.Log.LogInfo($"Enemy {name}: base health {info.BaseHealth:0.#}{(info.Boss ? ", boss" : "")}{(info.MiniBoss ? ", mini-boss" : "")}.");
            return info;
        }


        /// <summary>
        /// Each pointer is claimed by the first rule that fits. Unmapped types are left to
        /// ScanPlayers. Objective pointers go to objective pieces, then to pieces not listed yet,
        /// which are skipped, then to the hunt target. Danger and boss pointers on non-boss enemies
        /// are drawn as enemy marks. Everything else becomes a Poi. Mushrooms without pointers and
        /// the order numbers come after the loop.
        /// </summary>
        void ScanPois()
        {
            Pois.Clear();
            PointedEnemies.Clear();
            pillarsWithPointers.Clear();
            // Must come before the loop: only a current order objective lets objective pointers
            // look for their mushroom.
            RefreshOrderObjective();

            float now = UnityEngine.Time.unscaledTime;
            // Run before the pointer loop, which then asks Objectives about each objective
            // pointer.
            Objectives.Scan(now); // the hunt target and the objective pieces
            var sm = Singleton<ScreenPointerManager>.Instance;
            notes.Setup(sm);

            var dict = sm != null ? sm.activePointers : null;
            if (dict != null)
            {
                foreach (var kv in dict)
                {
                    var target = kv.Key;
                    var sp = kv.Value;
                    if (target == null || sp == null) continue;

                    // The game keeps recycled pointers alive with this flag off, so it is the only
                    // thing saying whether anyone still sees it.
                    bool shown = IsShowing(sp);
                    // Pointer types that TryKind doesn't map never become points; teammates are
                    // drawn by ScanPlayers instead.
                    if (!TryKind(sp.pointerType, out PoiKind kind)) { notes.Observe(target, sp, shown, "a player (drawn as a teammate)", now); continue; }

                    // Objective pickups and the things you have to herd into place all wear
                    // the same objective mark, so which one this is is read off the thing it
                    // tracks.
                    var icon = FirstIcon(sp, out var iconColor);
                    // Every objective icon is offered, including those whose pointers are claimed
                    // below.
                    if (kind == PoiKind.Objective) GameIcons.Offer(icon);
                    if (kind == PoiKind.Objective && Objectives.ClaimPointer(target, shown, icon))
                    {
                        notes.Observe(target, sp, shown, "an objective piece (drawn as its piece icon)", now);
                        continue;
                    }
                    // A piece Objectives has not claimed yet is skipped instead of being drawn as
                    // a plain objective.
                    if (kind == PoiKind.Objective && IsPieceObject(target))
                    {
                        notes.Observe(target, sp, shown, "an objective piece not listed yet (skipped)", now);
                        continue;
                    }

                    if (kind == PoiKind.Objective && Objectives.IsHuntTarget(target, shown))
                    {
                        notes.Observe(target, sp, shown, "a hunt target (drawn as the game's hunt icon)", now);
                        continue;
                    }

                    // TryEnemyPointer returns false for bosses, so a boss pointer falls through
                    // and is drawn as a Boss point.
                    if ((kind == PoiKind.Danger || kind == PoiKind.Boss) &&
                        TryEnemyPointer(target, shown, out var enemyRank))
                    {
                        notes.Observe(target, sp, shown, $"an enemy ({enemyRank}, drawn as its mark)", now);
                        continue;
                    }

                    notes.Observe(target, sp, shown, kind.ToString(), now);
                    // Without an icon, the point's colour falls back to white.
                    var poi = new Poi
                    {
                        Target = target,
                        Kind = kind, Key = KeyOf(target),
                        Shown = shown,
                        Sprite = icon,
                        Color = icon != null ? iconColor : UnityEngine.Color.white,
                    };
                    if (kind == PoiKind.Objective) poi.WhiteSprite = IconRecolor.White(icon, target);
                    // Only while an order objective exists. The mushroom's pointer is noted so the
                    // second pass below skips it.
                    if (kind == PoiKind.Objective && orderObjective != null)
                    {
                        var pillar = PillarOf(target);
                        if (pillar != null) { poi.Pillar = pillar; pillarsWithPointers.Add(pillar.Pointer); }
                    }
                    Pois.Add(poi);
                }
            }

            // Mushrooms of the order objective that have no pointer of their own are still drawn.
            try
            {
                // Second pass: every active mushroom that didn't get a point from a pointer is
                // added with no sprite and Shown left false.
                var list = orderObjective != null ? orderObjective.interactableObjects : null;
                if (list != null)
                    for (int i = 0; i < list.Count; i++)
                    {
                        var pillar = list[i];
                        if (pillar == null || !pillar.isActiveAndEnabled) continue;
                        if (pillarsWithPointers.Contains(pillar.Pointer)) continue;

                        Pois.Add(new Poi { Target = pillar.transform, Kind = PoiKind.Objective, Color = UnityEngine.Color.white, Key = KeyOf(pillar.transform), Pillar = pillar });
                    }
            }
            catch (Exception e) { LogOnce.Error("reading the order objective's mushrooms", e); }

            // Where the order stands.
            try { NumberPillars(); }
            catch (Exception e) { LogOnce.Error("reading the order objective's order", e); }
        }

        /// <summary>
        /// Numbers the mushrooms in the order the round wants them, and marks the next one when
        /// the order is fixed.
        /// </summary>
        void NumberPillars()
        {
            // Each point that has a mushroom gets its place in the read order plus one. With a
            // fixed order, the mushroom whose place equals the number already lit is marked as
            // next.
            if (orderObjective == null) return;
            var list = orderObjective.interactableObjects;
            if (list == null || list.Count == 0) return;

            // On a failed read no numbers are set, and the points keep the defaults they were
            // built with.
            if (!OrderReader.TryRead(orderObjective, order, out int taken, out bool fixedOrder)) return;

            if (!orderNumbersLogged)
            {
                orderNumbersLogged = true;
                Mod.Log.LogInfo($"Order objective: {(fixedOrder ? "fixed order" : "random order")}, " +
                                $"{order.Count} of {list.Count} places known, {taken} lit.");
            }

            foreach (var poi in Pois)
            {
                if (poi.Pillar == null) continue;
                int idx = IndexOf(list, poi.Pillar);
                if (idx < 0) continue;

                // Example: order [2, 0, 3] and a mushroom at list index 0 give rank 1, so
                // OrderNumber 2. With taken 1 and a fixed order it is the next one.
                int rank = order.IndexOf(idx);
                if (rank < 0) continue;

                poi.OrderNumber = rank + 1;
                poi.NextInOrder = fixedOrder && rank == taken;
            }
        }

        /// <summary>
        /// Compares native pointers rather than managed references. Returns -1 when the mushroom is
        /// not in the list.
        /// </summary>
        static int IndexOf(Il2CppSystem.Collections.Generic.List<OrderObjectiveInteractable> list, OrderObjectiveInteractable pillar)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && list[i].Pointer == pillar.Pointer) return i;
            return -1;
        }

        // Guarded with a cheap access: a round that ended leaves its cache dangling, and a dead
        // reference is not null.
        void RefreshOrderObjective()
        {
            orderObjective = Objectives.OrderInLevel;
            if (orderObjective != null && !orderLogged)
            {
                orderLogged = true;
                var list = orderObjective.interactableObjects;
                Mod.Log.LogInfo($"Order objective found with {list?.Count ?? 0} mushrooms.");
            }

            if (orderObjective != null)
            {
                // If touching the reference throws, it is dropped for this scan; the next scan
                // fetches it again from Objectives.
                try { _ = orderObjective.transform; }
                catch { orderObjective = null; }
            }
        }

        /// <summary>The mushroom a pointer's objective is, for the levels whose pointers hang on their children. Cached per target.</summary>
        OrderObjectiveInteractable PillarOf(Transform target)
        {
            // GetComponentInParent looks at the target itself and then its ancestors. The answer,
            // null included, is cached per target.
            var ptr = target.Pointer;
            if (pillarOfTarget.TryGetValue(ptr, out var cached)) return cached;
            OrderObjectiveInteractable pillar;
            try { pillar = target.GetComponentInParent<OrderObjectiveInteractable>(); }
            catch { pillar = null; }
            pillarOfTarget[ptr] = pillar;
            return pillar;
        }

        /// <summary>
        /// Runs about once a second. It does at most one slow lookup, rebuilds the portal dots from
        /// the current orchestrator or the loose portals, rebuilds the tornado list, and writes a
        /// one-time summary.
        /// </summary>
        void ScanFeatures(float now)
        {
            Features.Clear();

            // One slow scene search per scan: geysers first, then portals, then circles.
            if (now >= nextGeyserLookup)
            {
                geyserLookups++;
                // The first four lookups set a 3 s wait and later ones 90 s, so a level's geysers
                // are found quickly and then rarely rechecked.
                nextGeyserLookup = now + (geyserLookups <= 4 ? SlowLookupSeconds : GeyserRecheckSeconds);
                FindGeysers();
            }
            else if (now >= nextPortalLookup) { nextPortalLookup = now + SlowLookupSeconds; FindPortals(now); }
            else if (now >= nextCircleLookup) { nextCircleLookup = now + SlowLookupSeconds; FindRitualCircles(now); }

            int geyserCount = geysers.Count;
            int portalCount = 0, openCount = 0;

            // Adds a portal dot and keeps the counts used by the summary log.
            void AddPortal(Portal portal, bool open)
            {
                Vector3 p = portal.transform.position;
                Features.Add(new FeatureDot { Pos = new Vector2(p.x, p.z), Kind = FeatureKind.Portal, Active = open });
                portalCount++;
                if (open) openCount++;
            }

            try
            {
                var portals = portalOrchestrator != null ? portalOrchestrator.portals : null;
                var active = portalOrchestrator != null ? portalOrchestrator.activePortalIndices : null;
                if (portals != null)
                {
                    for (int i = 0; i < portals.Count; i++)
                    {
                        var p = portals[i];
                        if (p == null || !p.gameObject.activeInHierarchy) continue;
                        // Open means listed in activePortalIndices and not closing. For example,
                        // five portals with active indices {1, 3} and portal 3 closing leave only
                        // portal 1 open.
                        bool open = active != null && active.Contains(i) && !p.isClosing;
                        AddPortal(p, open);
                    }
                }
                else
                {
                    // A portal with no orchestrator ahead of it is there on its own.
                    // Nothing here says which of those are already used up.
                    for (int i = 0; i < loosePortals.Count; i++)
                        if (loosePortals[i] != null && loosePortals[i].gameObject.activeInHierarchy)
                            AddPortal(loosePortals[i], true);
                }
            }
            catch (Exception e)
            {
                // Both portal sources are dropped and the lookup timer is zeroed, so the next
                // feature scan searches again.
                LogOnce.Error("reading teleport portals", e);
                // An orchestrator that went away without telling us. Look again rather than
                // holding the stale one for the rest of the run.
                portalOrchestrator = null;
                loosePortals.Clear();
                nextPortalLookup = 0f;
            }

            // Rebuilt once a second here; TrackTornadoes reads the positions of whatever is listed
            // in between.
            tornadoTransforms.Clear(); // TrackTornadoes reads these every frame
            try
            {
                Spawned.Tornadoes.Active(now, 1f, tornadoScratch);
                for (int i = 0; i < tornadoScratch.Count; i++)
                    tornadoTransforms.Add(tornadoScratch[i].transform);
            }
            catch (Exception e) { LogOnce.Error("finding tornadoes", e); }

            // Circles are looked up last, so a set circle timer means every lookup has run once.
            if (!featuresLogged && nextCircleLookup > 0f)
            {
                // The summary waits until something has been found and is then written once per
                // run.
                if (geyserCount > 0 || portalCount > 0 || tornadoTransforms.Count > 0 || ritualCircles.Count > 0)
                {
                    featuresLogged = true;
                    Mod.Log.LogInfo($"Map features: {geyserCount} geysers, {portalCount} portals ({openCount} open), {tornadoTransforms.Count} tornadoes, {ritualCircles.Count} ritual circles.");
                }
            }
        }

        /// <summary>Finds the level's geysers and drops the ones that are gone.</summary>
        void FindGeysers()
        {
            // New geysers get their timing read once and stored; geysers seen before keep their
            // trigger state. Any geyser not found this time is removed.
            try
            {
                var found = UnityEngine.Object.FindObjectsOfType<GeyserController>();
                seenScratch.Clear();
                for (int i = 0; i < found.Length; i++)
                {
                    var g = found[i];
                    if (g == null || !g.isActiveAndEnabled) continue;
                    seenScratch.Add(g.Pointer);
                    if (!geysers.ContainsKey(g.Pointer))
                    {
                        Vector3 p = g.transform.position;
                        // Negative timings are clamped to zero, so EruptSeconds and CycleSeconds
                        // are never negative.
                        float build = Math.Max(0f, g.buildUpTimeInSeconds);
                        float play = Math.Max(0f, g.activeTimeInSeconds);
                        geysers[g.Pointer] = new TrackedGeyser
                        {
                            Controller = g,
                            Pos = new Vector2(p.x, p.z),
                            EruptSeconds = build + play,          // steam runs through the build-up
                            CycleSeconds = build + play + Math.Max(0f, g.cooldownTimeInSeconds),
                        };
                        // Logged when the dictionary holds exactly one entry, that is when the
                        // first geyser is added.
                        if (geysers.Count == 1)
                            Mod.Log.LogInfo($"Geyser timing: build-up {g.buildUpTimeInSeconds:0.##} s, active {g.activeTimeInSeconds:0.##} s, cooldown {g.cooldownTimeInSeconds:0.##} s.");
                    }
                }
                // Keys to remove are collected first because a Dictionary can't be changed while
                // its keys are being enumerated.
                goneScratch.Clear();
                foreach (var key in geysers.Keys) if (!seenScratch.Contains(key)) goneScratch.Add(key);
                for (int i = 0; i < goneScratch.Count; i++) geysers.Remove(goneScratch[i]);
            }
            catch (Exception e) { LogOnce.Error("finding geysers", e); }
        }

        /// <summary>
        /// Teleport portals (Spell Bridges). A round has many and the game picks which are up,
        /// so they come off an orchestrator's activePortalIndices; without one, the loose portals
        /// in the scene are used.
        /// </summary>
        void FindPortals(float now)
        {
            try
            {
                if (portalOrchestrator != null) return; // all found; they don't move
                Spawned.PortalOrchestrators.Active(now, SlowLookupSeconds, orchestratorScratch);
                // Only the first orchestrator found is used.
                portalOrchestrator = orchestratorScratch.Count > 0 ? orchestratorScratch[0] : null;

                loosePortals.Clear();
                // Loose portals are looked up only when there is no orchestrator, so the two
                // sources never mix.
                if (portalOrchestrator != null) return; // they come off its list

                Spawned.Portals.Active(now, SlowLookupSeconds, loosePortals);
            }
            catch (Exception e)
            {
                LogOnce.Error("finding teleport portals", e);
            }
        }


        /// <summary>The level's magic circles: those of its circle controllers, then any other active ones.</summary>
        void FindRitualCircles(float now)
        {
            try
            {
                var seen = seenScratch;

                // Records the circle as seen and makes or updates its entry. An existing entry
                // keeps its timing stamps, and only its index is overwritten.
                void Track(MagicCircle circle, int index)
                {
                    // A circle whose scene is not valid is skipped before it is marked seen, so a
                    // tracked one in that state is pruned below.
                    if (circle == null || !circle.gameObject.scene.IsValid()) return; // not in this level (or gone)
                    seen.Add(circle.Pointer);
                    if (!ritualCircles.TryGetValue(circle.Pointer, out var rec)) ritualCircles[circle.Pointer] = rec = new TrackedCircle { Circle = circle };
                    // -1 for one not reachable through a controller's array
                    rec.Index = index;
                }

                seen.Clear();

                // 1. The controllers' circles, in their own order.
                Spawned.CircleControllers.Active(now, SlowLookupSeconds, controllerScratch);

                var controllers = controllerScratch;
                for (int c = 0; c < controllers.Count; c++)
                {
                    var list = controllers[c] != null ? controllers[c].magicCircles : null;
                    if (list == null) continue;
                    // Example: controller 1, circle 2 gives index 102.
                    for (int i = 0; i < list.Count; i++) Track(list[i], c * 100 + i);
                }

                // 2. The rest: any other active circle in this level.
                var scene = Spawned.Circles.All(now, SlowLookupSeconds);
                for (int i = 0; i < scene.Count; i++)
                {
                    bool active;
                    // A destroyed entry throws on this read and is skipped.
                    try { active = scene[i].isActiveAndEnabled; } catch { continue; }
                    // Circles already tracked through a controller are skipped here, so they keep
                    // their controller index.
                    if (active && !seen.Contains(scene[i].Pointer)) Track(scene[i], -1);
                }
                // Circles found by neither source this time are removed, along with their timing.
                goneScratch.Clear();
                foreach (var key in ritualCircles.Keys) if (!seen.Contains(key)) goneScratch.Add(key);
                for (int i = 0; i < goneScratch.Count; i++) ritualCircles.Remove(goneScratch[i]);
            }
            catch (Exception e) { LogOnce.Error("finding ritual circles", e); }

        }

        /// <summary>
        /// Uses scaled game time, so a paused game freezes the geyser cycle. Example with Erupt 5
        /// and Cycle 10 after going off at 100: at 103 it is Erupting, at 107 Recharging, and at
        /// 111 Idle, or Recharging if the flag is still up.
        /// </summary>
        void TrackGeysers()
        {
            Geysers.Clear();
            float now = UnityEngine.Time.time;
            foreach (var t in geysers.Values)
            {
                try
                {
                    // A rising triggered flag starts a round of steam, unless the last round's
                    // cycle is still running.
                    if (t.Controller == null) continue;

                    bool trig = t.Controller.isTriggered;
                    // No going-off yet gives the largest age, so the first rising flag always
                    // passes the cycle check.
                    float age = t.TriggeredAt < 0 ? float.MaxValue : now - t.TriggeredAt;
                    // A rising flag while the previous cycle is still running is ignored and
                    // doesn't restart the timing.
                    if (trig && !t.WasTriggered && age >= t.CycleSeconds)
                    {
                        t.TriggeredAt = now;
                        age = 0f;
                        if (geyserLogs++ < 4)
                            Mod.Log.LogInfo($"Geyser at {t.Pos.X:0},{t.Pos.Y:0} went off.");
                    }
                    else if (!trig && t.WasTriggered)
                    {
                        // The flag dropping is only logged.
                        if (geyserLogs++ < 8)
                            Mod.Log.LogInfo($"Geyser at {t.Pos.X:0},{t.Pos.Y:0} reset after {age:0.0} s.");
                    }
                    // Stored every frame so the next frame can see a rising or falling edge.
                    t.WasTriggered = trig;

                    var state = age < t.EruptSeconds ? GeyserState.Erupting
                              : age < t.CycleSeconds || trig ? GeyserState.Recharging
                              : GeyserState.Idle;
                    Geysers.Add(new GeyserDot { Pos = t.Pos, State = state });
                }
                catch { /* destroyed between scans; the next lookup fixes the list */ }
            }
        }

        /// <summary>The level's glyph circles as map dots, with their state and time left.</summary>
        void TrackRitualCircles()
        {
            RitualCircles.Clear();
            if (ritualCircles.Count == 0) return;

            float now = UnityEngine.Time.time;
            int glyphsCharging = 0;
            foreach (var e in ritualCircles.Values)
            {
                try
                {
                    var c = e.Circle;
                    if (c == null) continue;

                    // Active means enabled in the hierarchy and not despawning; processing also
                    // needs the effect to be applying.
                    bool active = c.isActiveAndEnabled && !c.isDespawning;
                    // isApplyingEffect: the circle is working right now.
                    bool processing = active && c.isApplyingEffect;
                    if (!processing) e.WorkingSince = -1f;
                    else if (e.WorkingSince < 0f) e.WorkingSince = now;
                    // Counts circles that are on but not applying their effect; the idle rule and
                    // the log below use this count.
                    if (active && !processing) glyphsCharging++;

                    // NaN means there is no timing for this circle, either because it is inactive
                    // or because the matching duration is not positive.
                    float timeLeft = float.NaN;
                    var cfg = c.magicCircleConfiguration;
                    float duration = float.NaN;
                    bool charging = active && !processing;
                    if (!charging) e.ChargingSince = -1f;
                    else if (e.ChargingSince < 0f) e.ChargingSince = now;
                    // Timed on our own clock: the effect's duration while working, the charge
                    // time while charging.
                    if (processing && cfg != null && cfg.MagicCircleEffectActiveDuration > 0f)
                    {
                        duration = cfg.MagicCircleEffectActiveDuration;
                        timeLeft = duration - (now - e.WorkingSince);
                    }
                    else if (charging && c.chargeTime > 0f)
                    {
                        duration = c.chargeTime;
                        timeLeft = c.chargeTime - (now - e.ChargingSince);
                    }

                    var state = processing ? GlyphState.Working : active ? GlyphState.Charging : GlyphState.Inactive;

                    var p = GlyphCenter(c);
                    // Key comes from the circle's centre; KindKey is worked out again after
                    // merging, because merging can change Key.
                    RitualCircles.Add(new RitualCircleDot
                    {
                        Pos = new Vector2(p.x, p.z),
                        Radius = c.CalculateWorldRadius(),
                        Type = c.magicCircleType, State = state,
                        TimeLeft = timeLeft,
                        Duration = duration,
                        Key = KeyOfPosition(p),
                        World = p,
                        KindKey = KindKeyOf(KeyOfPosition(p), c.magicCircleType),
                        // The colour the game paints this circle; none while it is switched off.
                        GameColor = active ? GlyphColors.Of(c) : null,
                        StartsIn = float.NaN,
                    });
                }
                catch { /* destroyed between scans; the next lookup fixes the list */ }
            }

            // When nearly every circle is switched on without working, they are shown resting
            // rather than charging.
            if (glyphsCharging > 1 && glyphsCharging >= ritualCircles.Count - 1)
                for (int i = 0; i < RitualCircles.Count; i++)
                {
                    var r = RitualCircles[i];
                    if (r.State == GlyphState.Charging) { r.State = GlyphState.Idle; RitualCircles[i] = r; }
                }

            MergeGlyphSpots();

            if (!circlesLogged)
            {
                circlesLogged = true;
                Mod.Log.LogInfo($"Glyphs: {ritualCircles.Count} in the level at {RitualCircles.Count} spots, {glyphsCharging} switched on and not working.");
            }
            LogGlyphDetails(now);
        }

        // Kind and spot in one number: the circle type goes into the top byte, above the spot's
        // low 56 bits.
        internal static ulong KindKeyOf(ulong spot, MagicCircleType type) => spot | ((((ulong)((int)type + 1) & 0x7F)) << 56);

        /// <summary>Joins circles that stand within SameSpot of each other into one dot.</summary>
        void MergeGlyphSpots()
        {
            // j counts down so that RemoveAt(j) never shifts an entry not yet compared. The merged
            // result goes back at i and is compared with the rest.
            for (int i = 0; i < RitualCircles.Count; i++)
                for (int j = RitualCircles.Count - 1; j > i; j--)
                {
                    var a = RitualCircles[i];
                    var b = RitualCircles[j];
                    if (Vector2.DistanceSquared(a.Pos, b.Pos) <= SameSpot * SameSpot)
                    {
                        // The state with the larger enum value wins.
                        var keep = b.State > a.State ? b : a; // show the busier state
                        keep.Key = Math.Min(a.Key, b.Key);    // the smaller key, so every machine picks the same
                        RitualCircles[i] = keep;
                        RitualCircles.RemoveAt(j);
                    }
                }
            // Example: Key k and a type whose value is 2 put 3 in bits 56 to 62. The 0x7F mask
            // leaves bit 63 from KeyOfPosition unchanged.
            for (int i = 0; i < RitualCircles.Count; i++)
            {
                var r = RitualCircles[i];
                r.KindKey = KindKeyOf(r.Key, r.Type);
                RitualCircles[i] = r;
            }
        }

        /// <summary>For mapping this on another level: the circles, where they are and what each has going on.</summary>
        void LogGlyphDetails(float now)
        {
            // Ten-second throttle, a limited number of times per run.

            if (glyphLogs >= MaxGlyphLogs || now < nextGlyphLog) return;
            // The timer and count advance before the try, so a log that throws still uses up one
            // of the fifteen.
            nextGlyphLog = now + 10f;
            glyphLogs++;

            try
            {
                // The server's own clock, so anything seen later can be fitted onto one timeline.
                // NaN before anyone is connected.
                double serverTime = double.NaN;
                var nm = NetworkManager.Singleton;
                // Stays NaN when there is no NetworkManager.
                if (nm != null) serverTime = nm.ServerTime.Time;

                var sb = new System.Text.StringBuilder();
                sb.Append($"Glyph check {glyphLogs}: time {now:0.0}, server {serverTime:0.0}, you at {Center.X:0},{Center.Y:0}.");
                foreach (var e in ritualCircles.Values)
                {
                    var c = e.Circle;
                    if (c == null) continue;
                    var lp = c.transform.position;
                    var centre = GlyphCenter(c);
                    string extra = $", centre {centre.x:0},{centre.z:0}";
                    // Any failure reading the base visual just leaves it out of the line.
                    try { var bv = c.baseVisual; if (bv != null) { var b = bv.transform.position; extra += $", visual at {b.x:0},{b.z:0} {(bv.gameObject.activeInHierarchy ? "shown" : "hidden")}"; } } catch { }
                    sb.Append($"\n  #{e.Index} '{c.name}' {c.magicCircleType} at {lp.x:0},{lp.z:0} r {c.CalculateWorldRadius():0.#}{extra}; active {c.gameObject.activeInHierarchy}, enabled {c.enabled}, applying {c.isApplyingEffect}, despawning {c.isDespawning}, spawn {c.spawnTimestamp:0.0}, effect {c.startEffectTimestamp:0.0}, despawn {c.startDespawnTimestamp:0.0}, charge {c.chargeTime:0.0}");
                }
                // What the map draws.
                foreach (var d in RitualCircles)
                    sb.Append($"\n  drawn: {d.Type} at {d.Pos.X:0},{d.Pos.Y:0} {d.State}");
                Mod.Log.LogInfo(sb.ToString());
            }
            catch (Exception e) { LogOnce.Error("logging the glyphs", e); }
        }

        /// <summary>Where this circle's centre really is: its collider, else its base visual, else its transform.</summary>
        static Vector3 GlyphCenter(MagicCircle c)
        {
            // Each source has its own try, so one that throws falls through to the next; the
            // transform is the last resort.
            try { var col = c.circleCollider; if (col != null) return col.bounds.center; } catch { }
            try { var bv = c.baseVisual; if (bv != null) return bv.transform.position; } catch { }
            return c.transform.position;
        }


        /// <summary>Tornadoes found by the last feature scan; their positions are read every frame.</summary>
        readonly List<Transform> tornadoTransforms = new List<Transform>();

        /// <summary>
        /// A tornado whose transform is null or throws is skipped for this frame; the next feature
        /// scan rebuilds the list.
        /// </summary>
        void TrackTornadoes()
        {
            Tornadoes.Clear();
            for (int i = 0; i < tornadoTransforms.Count; i++)
                try
                {
                    var t = tornadoTransforms[i]; if (t == null) continue;
                    var p = t.position;
                    Tornadoes.Add(new Vector2(p.x, p.z));
                }
                catch { }
        }

        // ---- pointers ----------------------------------------------------

        /// <summary>Whether the game shows this pointer: its highlight or wasShown flag, else its animator.</summary>
        static bool IsShowing(ScreenPointer sp)
        {
            try
            {
                // The flags are checked first, and the animator is read only when both are off.
                if (sp.isHighlighted || sp.wasShown) return true;

                // Otherwise the pointer's own animator says whether it is shown.
                return AnimatorShows(sp);
            }
            catch (Exception e) { LogOnce.Error("reading whether a screen pointer is shown", e); return false; }
        }

        /// <summary>Once the animator can't be read, it is not tried again and the flags decide alone.</summary>
        internal static bool AnimatorShows(ScreenPointer sp)
        {
            // The flag is set on the first failure and never cleared, so later calls return false
            // without touching the animator.
            if (animatorBroken) return false;
            try
            {
                var player = sp.animationPlayer;
                var anim = player != null ? player.animator : null;
                return anim != null && anim.isActiveAndEnabled && anim.GetBool(ScreenPointerAnimationPlayer.IsShownParameter);
            }
            catch (Exception e)
            {
                animatorBroken = true;
                LogOnce.Error("reading a pointer's animator (falling back to its highlight and wasShown)", e);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the pointer's target belongs to a non-boss enemy, with its rank, so
        /// the caller draws it as an enemy mark. Only shown pointers add to PointedEnemies, but
        /// hidden ones are still claimed and never become points.
        /// </summary>
        bool TryEnemyPointer(Transform target, bool shown, out EnemyRank rank)
        {
            rank = EnemyRank.Small;
            try
            {
                // GetComponentInParent isn't cheap, so it is looked up once per target; an enemy
                // that has been destroyed is looked up again.
                var ptr = target.Pointer;
                // A cached entry that isn't a C# null but compares equal to null under Unity's
                // overloaded equality is a destroyed enemy and is looked up again. A cached true
                // null is kept.
                if (!enemyOfTarget.TryGetValue(ptr, out var e) || ((object)e != null && e == null))
                {
                    // Cleared as a whole past 512 entries, so a long run doesn't grow it without
                    // limit.
                    if (enemyOfTarget.Count > 512) enemyOfTarget.Clear();
                    e = target.GetComponentInParent<Enemy>();
                    enemyOfTarget[ptr] = e;
                }
                if (e == null) return false;

                var info = InfoFor(e);
                rank = ranker.Rank(info.BaseHealth, info.Boss, info.MiniBoss);

                // A boss needs no special casing: the callers pass on to their other branches.
                if (rank == EnemyRank.Boss) return false;

                if (shown) PointedEnemies.Add(new PointedEnemy { Target = e.transform, Rank = rank });
                return true;
            }
            catch (Exception e) { LogOnce.Error("checking whether a pointer is on an enemy", e); return false; }
        }

        /// <summary>Whether a pointer is on an objective piece. Remembered per object: this runs for every objective pointer on every list refresh.</summary>
        bool IsPieceObject(Transform target)
        {
            // Answers, false ones included, are cached per target transform until the cache passes
            // 1024 entries or the run resets.
            var ptr = target.Pointer;
            if (pieceObjectTargets.TryGetValue(ptr, out var isPiece)) return isPiece;
            try
            {
                isPiece = target.GetComponentInParent<Collectable>() != null
                    || target.GetComponentInParent<HerdingTarget>() != null
                    || target.GetComponentInParent<PushObjectivePushable>() != null
                    || target.GetComponentInParent<PetrifiedEnemy>() != null;
            }
            catch (Exception e)
            {
                LogOnce.Error("checking whether a pointer is on an objective piece", e);
                isPiece = false;
            }
            if (pieceObjectTargets.Count > 1024) pieceObjectTargets.Clear();
            pieceObjectTargets[ptr] = isPiece;
            return isPiece;
        }

        /// <summary>
        /// The colour is taken from the same image as the sprite. With no sprite it stays white and
        /// null is returned.
        /// </summary>
        static Sprite FirstIcon(ScreenPointer sp, out UnityEngine.Color color)
        {
            color = UnityEngine.Color.white;
            var imgs = sp.iconImages;
            if (imgs != null)
                for (int i = 0; i < imgs.Count; i++)
                {
                    var img = imgs[i];
                    if (img != null && img.sprite != null) { color = img.color; return img.sprite; }
                }
            return null;
        }

        /// <summary>
        /// A networked object, found on the target or an ancestor, gets its network id. Anything
        /// else gets a key from its rounded position.
        /// </summary>
        internal static ulong KeyOf(Transform t)
        {
            try
            {
                // A networked object's id is the same on every machine.
                var no = t.GetComponentInParent<NetworkObject>();
                if (no != null) return no.NetworkObjectId;
            }
            catch (Exception e) { LogOnce.Error("identifying an objective", e); }
            return KeyOfPosition(t.position); // not networked: where it stands
        }

        /// <summary>The spot as one number, so the same place always gets the same key.</summary>
        internal static ulong KeyOfPosition(Vector3 p)
        {
            // Rounded to whole units, 28 bits per axis, with bit 63 set to keep it apart from
            // network ids and clear of the kind tag in KindKeyOf.
            ulong x = (ulong)((long)Math.Round(p.x) & 0x0FFFFFFF);
            ulong z = (ulong)((long)Math.Round(p.z) & 0x0FFFFFFF);
            return 0x8000000000000000 | (x << 28) | z;
        }

        /// <summary>
        /// OutsideLevel and Unknown pointers count as objectives. Any type not listed returns false
        /// and is not drawn as a point.
        /// </summary>
        static bool TryKind(PointerType t, out PoiKind kind)
        {
            switch (t)
            {
                case PointerType.OutsideLevel:
                case PointerType.Unknown:
                    kind = PoiKind.Objective; return true;
                case PointerType.Boss:    kind = PoiKind.Boss; return true;
                case PointerType.Downed:  kind = PoiKind.Downed; return true;
                case PointerType.Danger:  kind = PoiKind.Danger; return true;
                case PointerType.Health:  kind = PoiKind.Health; return true;
                case PointerType.Pickup:
                case PointerType.BSPickup: kind = PoiKind.Pickup; return true;
                default: kind = PoiKind.Objective; return false;
            }
        }
    }
}
