/*
 * One small level built as the game would build it: a run, a walled arena of walkable ground with
 * a door to the ground outside, rocks, a pillar, a bush, scorched ground and a river, the local
 * player with a teammate and a ghost, enemies of several base healths with an elite and a boss,
 * the jellyfish event, a running objective with its pieces and zone, an order objective's pillars,
 * the game's screen pointers, a HUD text in the game's font, a geyser, a portal set, a tornado and
 * glyph circles, and a HUD panel of the game's in the minimap's corner. Kinds that the plug-in
 * hooks are created through their Awake. The teammate's machine is a second network peer that
 * prints what the plug-in sends it, and GiveMods fills the other mods' stand-ins once the host has
 * loaded them.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using MoreEvents;
using SpellBrigadeTrinkets;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace SpellBrigadeMinimap.Example;

public sealed class Level
{
    /// <summary>Half the arena's side; the wall stands from there to Wall further out.</summary>
    public const float Arena = 20f, Wall = 2f, Outside = 8f;

    public GameplayPlayer Player = null!;
    public Camera Camera = null!;
    public RunManager Run = null!;
    public NetworkManager Network = null!;
    /// <summary>The teammate's machine: the host when the local player is a client, else a client.</summary>
    public NetworkManager Teammate = null!;
    public ObjectiveDirector Director = null!;
    public readonly List<Enemy> Enemies = new();

    /// <summary>Builds the level; the local player is the host unless <paramref name="asClient" />.</summary>
    public static Level Build(bool asClient = false)
    {
        var level = new Level();
        level.Network = Make<NetworkManager>("NetworkManager", Vector3.zero);
        if (asClient) level.Network.StartClient();
        else level.Network.StartHost();
        NetworkManager.Singleton = level.Network;
        BuildTeammatePeer(level, asClient);

        BuildGround();
        level.Camera = Make<Camera>("Main Camera", new Vector3(0f, 24f, -14f));
        level.Camera.gameObject.tag = "MainCamera";
        level.Camera.transform.rotation = Quaternion.Euler(60f, 0f, 0f);

        var config = new RunConfiguration();
        var elites = new EliteEnemyConfiguration();
        elites.weightedEnemies!.Add(new EliteEnemyConfiguration.WeightedEnemy { Enemy = EnemyType.Sdarot_EliteKing });
        config.EliteEnemies!.Add(elites);
        level.Run = Make<RunManager>("RunManager", Vector3.zero);
        level.Run.Configuration = level.Run.verdantMeadowsConfiguration = config;
        Singleton<RunManager>.Instance = level.Run;
        level.Director = Make<ObjectiveDirector>("ObjectiveDirector", Vector3.zero);
        NetworkSingleton<ObjectiveDirector>.Instance = level.Director;
        Make<ObjectiveSpawnPoint>("ObjectiveSpawnPoint", new Vector3(10f, 0f, 10f));

        BuildPlayers(level, level.Network.LocalClientId);
        BuildEnemies(level);
        BuildObjective(level);
        BuildFeatures();
        BuildHud(level);
        BuildMarkers(level);
        return level;
    }

    private static T Make<T>(string name, Vector3 at) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = at;
        return go.AddComponent<T>();
    }

    /// <summary>A piece of scenery: a renderer in its colour, and a collider when solid.</summary>
    private static GameObject Scenery(string name, Vector3 centre, Vector3 size, Color color, bool solid)
    {
        var go = new GameObject(name);
        go.transform.position = centre;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.bounds = new Bounds(centre, size);
        renderer.sharedMaterial = new Material(Shader.Find("Standard")) { color = color };
        if (solid) go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    /// <summary>
    /// Ground at height 0: the arena, the ring outside the wall, and a door in the east wall that
    /// joins them. The wall itself has no walkable ground. The ground's picture reaches a unit past
    /// its NavMesh, as a level's art reaches past the edge of where one can walk.
    /// </summary>
    private static void BuildGround()
    {
        float a = Arena, w = Arena + Wall, o = Arena + Wall + Outside;
        NavMesh.Walkable.Clear();
        void Ground(float x0, float z0, float x1, float z1)
        {
            NavMesh.Walkable.Add(new Bounds(new Vector3((x0 + x1) / 2f, -0.5f, (z0 + z1) / 2f), new Vector3(x1 - x0, 1f, z1 - z0)));
            Scenery("Ground", new Vector3((x0 + x1) / 2f, -0.5f, (z0 + z1) / 2f), new Vector3(x1 - x0 + 2f, 1f, z1 - z0 + 2f),
                new Color(0.35f, 0.55f, 0.3f), false);
        }
        Ground(-a, -a, a, a);
        Ground(-o, w, o, o);
        Ground(-o, -o, o, -w);
        Ground(-o, -w, -w, w);
        Ground(w, -w, o, w);
        Ground(a, -2f, w, 2f);

        var wallColor = new Color(0.4f, 0.38f, 0.36f);
        Scenery("ArenaWall_North", new Vector3(0f, 1.5f, a + Wall / 2f), new Vector3(2f * w, 3f, Wall), wallColor, true);
        Scenery("ArenaWall_South", new Vector3(0f, 1.5f, -a - Wall / 2f), new Vector3(2f * w, 3f, Wall), wallColor, true);
        Scenery("ArenaWall_West", new Vector3(-a - Wall / 2f, 1.5f, 0f), new Vector3(Wall, 3f, 2f * a), wallColor, true);
        Scenery("ArenaWall_East", new Vector3(a + Wall / 2f, 1.5f, 11f), new Vector3(Wall, 3f, 18f), wallColor, true);
        Scenery("ArenaWall_East", new Vector3(a + Wall / 2f, 1.5f, -11f), new Vector3(Wall, 3f, 18f), wallColor, true);

        var rock = new Color(0.5f, 0.5f, 0.52f);
        Scenery("Rock_01", new Vector3(-8f, 1f, 6f), new Vector3(4f, 2f, 4f), rock, true);
        Scenery("Boulder_02", new Vector3(9f, 1f, -7f), new Vector3(5f, 2f, 3f), rock, true);
        Scenery("DeathBush_01", new Vector3(-6f, 0.5f, -10f), new Vector3(3f, 1f, 3f), new Color(0.3f, 0.15f, 0.35f), false);

        var river = Make<River>("River", new Vector3(0f, 0.05f, 14f));
        river.riverRenderer = river.gameObject.AddComponent<LineRenderer>();
        river.riverRenderer.bounds = new Bounds(new Vector3(0f, 0.05f, 14f), new Vector3(2f * a, 0.1f, 2f));
        river.riverRenderer.sharedMaterial = new Material(Shader.Find("Water")) { color = new Color(0.2f, 0.4f, 0.9f) };
        BuildMapScenery();
    }

    /// <summary>
    /// Scenery for the level map's settings: a stone pillar whose collider the game keeps elsewhere,
    /// so only its name makes it an obstacle, and a patch of scorched, dark ground.
    /// </summary>
    private static void BuildMapScenery()
    {
        Scenery("StonePillar", new Vector3(0f, 1.5f, 8f), new Vector3(2f, 3f, 2f), new Color(0.55f, 0.5f, 0.45f), false);
        Scenery("Scorch", new Vector3(12f, 0.01f, -14f), new Vector3(4f, 0.02f, 4f), new Color(0.1f, 0.09f, 0.08f), false);
    }

    private static void BuildPlayers(Level level, ulong localId)
    {
        var players = Make<GameplayPlayerManager>("GameplayPlayerManager", Vector3.zero);
        Singleton<GameplayPlayerManager>.Instance = players;
        level.Player = Make<GameplayPlayer>("Player", Vector3.zero);
        level.Player.OwnerClientId = localId;
        var teammate = Make<GameplayPlayer>("Teammate", new Vector3(5f, 0f, 3f));
        teammate.OwnerClientId = localId == 0 ? 1UL : 0UL;
        var ghost = Make<PlayerGhost>("Ghost", new Vector3(-4f, 0f, -3f));
        ghost.OwnerClientId = 2;
        players.AlivePlayers!.Add(level.Player);
        players.AlivePlayers.Add(teammate);
        players.PlayerGhosts!.Add(ghost);
        players.PlayerDisplayInfos[teammate.OwnerClientId] = new PlayerDisplayInfo { Color = new Color(0.2f, 0.9f, 0.3f) };
        players.PlayerDisplayInfos[2] = new PlayerDisplayInfo { Color = new Color(0.9f, 0.8f, 0.2f) };
    }

    /// <summary>One enemy of the given type and health, listed in Enemy.AllEnemies.</summary>
    public static Enemy AddEnemy(Level level, EnemyType type, float health, Vector3 at, bool boss = false)
    {
        var enemy = Make<Enemy>(type.ToString(), at);
        enemy.EnemyType = type;
        var container = enemy.gameObject.AddComponent<EnemyHealthContainer>();
        container.maxHealth = health;
        container.isBoss = boss;
        Enemy.AllEnemies!.Add(enemy);
        level.Enemies.Add(enemy);
        return enemy;
    }

    /// <summary>A swarm of ten, a big, a heavy, an elite and a boss.</summary>
    private static void BuildEnemies(Level level)
    {
        // A type of its own for each rank: the plug-in reads health once per type and counts
        // Bonegrip and Jellyfish as mini-bosses.
        for (int i = 0; i < 10; i++) AddEnemy(level, EnemyType.Skeleton, 10f, new Vector3(-12f + i, 0f, 12f));
        AddEnemy(level, EnemyType.Sdarot_DraculaAI, 40f, new Vector3(12f, 0f, 2f));
        AddEnemy(level, EnemyType.Golem, 100f, new Vector3(14f, 0f, -2f));
        AddEnemy(level, EnemyType.Sdarot_EliteKing, 30f, new Vector3(-14f, 0f, -4f));
        AddEnemy(level, EnemyType.Warlord, 5000f, new Vector3(0f, 0f, -15f), boss: true);
    }

    /// <summary>A push objective: three pieces to push into its zone, with the game's pointers.</summary>
    private static void BuildObjective(Level level)
    {
        var pointers = Make<ScreenPointerManager>("ScreenPointerManager", Vector3.zero);
        Singleton<ScreenPointerManager>.Instance = pointers;

        var push = Host.Awake(Make<PushObjectiveManager>("PushObjective", new Vector3(10f, 0f, 10f)));
        push.zoneRadius = 4f;
        push.totalPushables = 3;
        push.timeLimitTimer = new CountDownTimer { timeLimitInSeconds = 90f, startTime = 0f };
        level.Director.ActiveObjective = push;
        for (int i = 0; i < 3; i++)
        {
            var piece = Make<PushObjectivePushable>("Pushable", new Vector3(4f + 3f * i, 0f, -4f));
            push.spawnedPushables!.Add(piece);
            Point(pointers, piece.transform, PointerType.Unknown);
        }
        Point(pointers, Make<Transform>("ArtifactPickup", new Vector3(-15f, 0f, 15f)), PointerType.Pickup);
        Point(pointers, Make<Transform>("HealthPickup", new Vector3(-2f, 0f, 28f)), PointerType.Health);
    }

    private static void Point(ScreenPointerManager pointers, Transform target, PointerType type)
    {
        var pointer = Make<ScreenPointer>("ScreenPointer", Vector3.zero);
        pointer.pointerType = type;
        pointer.wasShown = true;
        pointers.activePointers![target] = pointer;
    }

    /// <summary>
    /// The jellyfish event's jellyfish with its trail, a big enemy off the map that the game
    /// points at, an order objective's three pillars lit in a fixed order, and a HUD text in the
    /// game's font.
    /// </summary>
    private static void BuildMarkers(Level level)
    {
        var jelly = Make<JellyfishEventEnemyController>("Jellyfish", new Vector3(14f, 0f, -6f));
        jelly.enemyHealthContainer = jelly.gameObject.AddComponent<EnemyHealthContainer>();
        jelly.enemyHealthContainer.maxHealth = 20f;
        Host.Awake(jelly);
        var trail = Make<JellyfishDamageTrail>("JellyfishTrail", Vector3.zero);
        for (int i = 1; i <= 3; i++)
        {
            trail.Segments!.Add(Make<JellyfishDamageTrailSegment>("Segment", new Vector3(14f + i, 0f, -6f - 2f * i)));
        }
        Host.Awake(trail);

        var far = AddEnemy(level, EnemyType.Sdarot_DraculaAI, 40f, new Vector3(-24f, 0f, -46f));
        Point(Singleton<ScreenPointerManager>.Instance, far.transform, PointerType.Danger);

        var order = Make<OrderObjective>("OrderObjective", new Vector3(-8f, 0f, -8f));
        var determiner = new SimonSaysOrderDeterminer { sequencePosition = 1 };
        for (int i = 0; i < 3; i++)
        {
            var pillar = Make<OrderObjectiveInteractable>("OrderPillar", new Vector3(-12f + 4f * i, 0f, -8f));
            order.interactableObjects!.Add(pillar);
            determiner.determinedOrder!.Add((i + 2) % 3);
        }
        order.interactableObjects![2].state = OrderObjectiveInteractableState.CORRECT;
        order.currentOrderDeterminer = determiner;
        Host.Awake(order);

        Make<TMPro.TextMeshProUGUI>("HudText", Vector3.zero).font = new TMPro.TMP_FontAsset { name = "GameFont SDF" };
    }

    private static void BuildFeatures()
    {
        var geyser = Make<GeyserController>("Geyser", new Vector3(-10f, 0f, -14f));
        geyser.buildUpTimeInSeconds = 2f;
        geyser.activeTimeInSeconds = 3f;
        geyser.cooldownTimeInSeconds = 10f;

        var portals = Host.Awake(Make<PortalOrchestrator>("Portals", Vector3.zero));
        foreach (var at in new[] { new Vector3(-16f, 0f, 0f), new Vector3(16f, 0f, 16f) })
        {
            portals.portals!.Add(Host.Awake(Make<Portal>("Portal", at)));
        }
        portals.activePortalIndices!.Add(0);

        Host.Awake(Make<Al.Fire.Tornado>("Tornado", new Vector3(6f, 0f, -12f)));

        var glyphs = Host.Awake(Make<MagicCircleController>("MagicCircles", Vector3.zero));
        var types = new[] { MagicCircleType.InvertGravity, MagicCircleType.NullifyDamage };
        for (int i = 0; i < types.Length; i++)
        {
            var circle = Make<MagicCircle>("MagicCircle", new Vector3(-14f + 6f * i, 0f, 8f));
            circle.magicCircleType = types[i];
            circle.radius = 2f;
            circle.magicCircleConfiguration = new MagicCircleConfiguration();
            circle.magicCircleConfiguration.MagicCircleEffectActiveDuration = 5f;
            glyphs.magicCircles!.Add(Host.Awake(circle));
        }
    }

    /// <summary>The message name the plug-in shares its finds under.</summary>
    private const string Discovered = "SpellBrigadeMinimap.Discovered";

    /// <summary>
    /// The key the plug-in gives the Trinkets pickup behind the camera (its id with bit 62 set), in
    /// the hex the plug-in sends: the teammate's find.
    /// </summary>
    public const string TeammateFind = "4000000000000002";

    /// <summary>Plays the teammate's copy of the plug-in on its own peer: prints what arrives for it.</summary>
    private static void BuildTeammatePeer(Level level, bool asClient)
    {
        level.Teammate = Make<NetworkManager>("TeammateNetworkManager", Vector3.zero);
        if (asClient) level.Teammate.StartHost();
        else level.Teammate.StartClient();
        level.Teammate.CustomMessagingManager!.RegisterNamedMessageHandler(Discovered,
            DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
                (Action<ulong, FastBufferReader>)((sender, reader) =>
                {
                    reader.ReadValueSafe(out string payload);
                    Console.WriteLine($"[teammate] from {sender}: {payload}");
                }))!);
    }

    /// <summary>Sends finds as the teammate's plug-in would: a client to the host, the host to all.</summary>
    public void TeammateSends(string payload)
    {
        using var writer = new FastBufferWriter(payload.Length * 2 + 64, Allocator.Temp);
        writer.WriteValueSafe(payload);
        var messages = Teammate.CustomMessagingManager!;
        if (Teammate.IsServer) messages.SendNamedMessageToAll(Discovered, writer);
        else messages.SendNamedMessage(Discovered, 0UL, writer);
    }

    /// <summary>
    /// Gives the other mods' stand-ins, once the host has loaded them, what they hold in this level:
    /// a MoreEvents ring, a followed network object and a safe zone, and two Trinkets pickups, one
    /// in view and one behind the camera.
    /// </summary>
    public void GiveMods()
    {
        var target = Make<NetworkObject>("EventTarget", new Vector3(-10f, 0f, 0f));
        target.Spawn();
        Net.Current = new EventState
        {
            Markers =
            {
                new Marker { Kind = MarkerKind.Ring, Pos = new Vector3(0f, 0f, 6f), Radius = 5f, Color = new Color(1f, 0.3f, 0.8f, 0.5f) },
                new Marker { Kind = MarkerKind.Follow, NetId = target.NetworkObjectId, Color = new Color(0.3f, 1f, 1f) },
                new Marker { Kind = MarkerKind.Safe, Pos = new Vector3(-12f, 0f, -8f), Radius = 3f, Color = new Color(0.6f, 1f, 0.2f) },
            },
        };
        TrinketsApi.Lying.Add(new Pickup { Id = 1, At = new Vector3(-4f, 0f, 4f), Color = new Color(1f, 0.6f, 0.1f), Name = "Lucky Coin" });
        TrinketsApi.Lying.Add(new Pickup { Id = 2, At = new Vector3(8f, 0f, -30f), Color = new Color(0.5f, 0.4f, 1f), Name = "Old Key" });
    }

    /// <summary>The game's panel of collected artifacts, in the bottom right corner where the map sits.</summary>
    public Image HudPanel = null!;

    private static void BuildHud(Level level)
    {
        var canvas = new GameObject("GameHud").AddComponent<Canvas>();
        level.HudPanel = new GameObject("ArtifactsPanel").AddComponent<Image>();
        var rt = level.HudPanel.rectTransform;
        rt.SetParent(canvas.transform, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 0f);
        rt.anchoredPosition = new Vector2(-16f, 16f);
        rt.sizeDelta = new Vector2(240f, 64f);
    }
}
