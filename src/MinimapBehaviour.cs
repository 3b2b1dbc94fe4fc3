/*
 * Runs the minimap as a Unity component. Start reads the starting radius and builds the
 * MinimapView hidden. LateUpdate then calls Tick every frame, and if a frame throws it hides the
 * view and logs through LogOnce. StartRun clears the per-run state (run pointer, zoom radius,
 * cached spawn point and timers), and it always calls EndRun first so the previous run's map,
 * mapper and discovery state are dropped. HandleKeys polls the keyboard to toggle visibility, step
 * the zoom within the configured limits and, when enabled, start debug objectives as host. Start
 * reads Mod.Settings outside its try block, so the settings must exist before this component
 * starts.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SpellBrigadeMinimap;

/// <summary>
/// Drives the minimap during a run: builds the view, handles the toggle and zoom keys and
/// redraws the map every frame.
/// </summary>
public partial class MinimapBehaviour : MonoBehaviour
{
    private const float ZoomStep = 1.25f;

    private const float SettleSeconds = 1f;
    private const float SettleFallbackSeconds = 6f;
    private const float SpawnPointRetrySeconds = 1f;

    private MinimapView? view;
    private IntPtr runPtr;
    private float radius;
    private float nextSpawnPointSearch;
    private float nextDraw;
    private Vector3? spawnPoint;
    private bool hidden;
    private readonly WorldScanner scanner = new();
    private readonly NavMeshMapper mapper = new();
    private readonly MoreEventsBridge moreEventsBridge = new();
    private readonly ObjectiveDiscovery discovery = new();
    private readonly List<EventMarker> markers = new();
    private readonly TrinketsBridge trinketsBridge = new();
    private readonly List<TrinketDot> trinkets = new();
    private float runStartedAt = -1f;
    private float groundedSince = -1f;

    public MinimapBehaviour(IntPtr ptr) : base(ptr) { }

    private void Start()
    {
        radius = Mod.Settings!.Radius.Value;
        try
        {
            view = new MinimapView(Mod.Settings!);
            view!.SetVisible(false);
        }
        catch (Exception ex) { LogOnce.Error("building the minimap UI", ex); }
    }

    private void LateUpdate()
    {
        // The view stays null when Start failed to build it, and then nothing is drawn for the
        // rest of the component's life.
        if (view == null) return;
        try { Tick(); }
        catch (Exception ex)
        {
            // The view is hidden after a failure, but the next LateUpdate still calls Tick.
            LogOnce.Error("drawing the minimap", ex);
            view!.SetVisible(false);
        }
    }

    /// <summary>
    /// The objective spawn point may not exist yet when the run starts. Searched for once a
    /// second until it shows up; once found it is kept for the run.
    /// </summary>
    private bool TryFindSpawnPoint(float now, out Vector3 point)
    {
        // The search runs at most once per SpawnPointRetrySeconds, and never again once a point is
        // cached. The first call searches at once because nextSpawnPointSearch starts at 0.
        if (!spawnPoint.HasValue && now >= nextSpawnPointSearch)
        {
            nextSpawnPointSearch = now + SpawnPointRetrySeconds;
            var found = UnityEngine.Object.FindObjectOfType<ObjectiveSpawnPoint>();
            if (found != null) spawnPoint = found.transform.position;
        }
        // While nothing has been found, point is Vector3.zero and the method returns false.
        point = spawnPoint.GetValueOrDefault();
        return spawnPoint.HasValue;
    }

    private void StartRun(RunManager rm)
    {
        // EndRun dereferences view, so StartRun must only be called once the view was built.
        EndRun();
        runPtr = rm.Pointer;
        scanner.ResetRun(rm);
        Spawned.NewRun(Time.unscaledTime);
        DebugImages.BeginRun();
        runStartedAt = groundedSince = -1f;
        spawnPoint = null;
        nextSpawnPointSearch = 0f;
        // For example, Radius 10 with limits of 15 to 120 starts the run at 15.
        var cfg = Mod.Settings!;
        // The starting radius stays within the zoom limits.
        radius = Mathf.Clamp(cfg.Radius.Value, cfg.MinRadius.Value, cfg.MaxRadius.Value);
    }

    private void EndRun()
    {
        runPtr = IntPtr.Zero;
        view!.SetMap(null);
        mapper.Reset();
        discovery.Reset();
    }

    [HideFromIl2Cpp]
    private void HandleKeys(MinimapConfig cfg)
    {
        var kb = Keyboard.current;
        if (kb == null) return;
        if (Pressed(kb, cfg.ToggleKey.Value)) hidden = !hidden;
        // Zooming in from 40 with MinRadius 15 gives 32, 25.6, 20.48, 16.38 and then 15 instead of
        // 13.1. Zooming out from 100 with MaxRadius 120 gives 120 instead of 125.
        if (Pressed(kb, cfg.ZoomInKey.Value)) radius = Mathf.Max(cfg.MinRadius.Value, radius / ZoomStep);
        if (Pressed(kb, cfg.ZoomOutKey.Value)) radius = Mathf.Min(cfg.MaxRadius.Value, radius * ZoomStep);
        // Only Ctrl+Shift chords count, so a plain R or G never starts anything.
        if (cfg.ObjectiveHotkeys.Value && kb.ctrlKey.isPressed && kb.shiftKey.isPressed)
        {
            if (kb.rKey.wasPressedThisFrame) StartObjective(Objective.Sacrifice);
            if (kb.gKey.wasPressedThisFrame) StartObjective(Objective.Glue);
        }
    }

    /// <summary>
    /// Debug hotkey: start an objective on demand, as the host only. Refused while another
    /// objective runs. Testing only: a debug objective still running when a wave starts its
    /// own stops the game from starting that one.
    /// </summary>
    [HideFromIl2Cpp]
    private static void StartObjective(Objective kind)
    {
        try
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            var dir = NetworkSingleton<ObjectiveDirector>.Instance;
            // Only the server may start an objective; clients, and a run with no director, just
            // log a warning.
            if (nm == null || !nm.IsServer || dir == null)
            {
                Mod.Log!.LogWarning($"Can't start a {kind} objective: not the host or no run.");
                return;
            }
            var active = dir.ActiveObjective;
            if (active != null)
            {
                Mod.Log!.LogInfo($"Debug: not starting a {kind} objective, one is already running ({active.GetNameTerm()}).");
                return;
            }
            dir.StartObjective(kind);
            Mod.Log!.LogInfo($"Debug: started a {kind} objective.");
        }
        catch (Exception ex) { Mod.Log!.LogError($"Debug: starting a {kind} objective failed: {ex}"); }
    }

    private static bool Pressed(Keyboard kb, string keyName)
    {
        // Names are matched case-insensitively against the Input System Key enum, so "m" and "M"
        // both mean Key.M. Empty, unknown or None names never count as pressed.
        if (string.IsNullOrEmpty(keyName) || !Enum.TryParse<Key>(keyName, true, out var key) || key == Key.None) return false;
        var control = kb[key];
        return control != null && control.wasPressedThisFrame;
    }

    private static float CameraYaw()
    {
        var cam = Camera.main;
        return cam != null ? cam.transform.eulerAngles.y : 0f;
    }
}
