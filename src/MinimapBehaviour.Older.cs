/*
 * A Unity component creates the MinimapView in Start, hidden. Each LateUpdate calls Tick, and any
 * exception from Tick is logged once and hides the view. StartRun first clears the previous run
 * through EndRun, then records the RunManager's pointer and resets the scanner, debug images,
 * timers and spawn point, and clamps the radius to the configured bounds. HandleKeys flips the
 * hidden flag and scales the radius by ZoomStep within the bounds.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace SpellBrigadeMinimap;

/// <summary>
/// Drives the minimap: builds the view on start and draws it every frame, with keys to
/// toggle and zoom it.
/// </summary>
public partial class MinimapBehaviour : MonoBehaviour
{
    /// <summary>The zoom buttons step in x1.25 / x0.8: three in to halve the radius.</summary>
    private const float ZoomStep = 1.25f;
    private const float SettleSeconds = 1.0f;
    private const float SettleFallbackSeconds = 6.0f;
    /// <summary>Between the searches for the spawn point.</summary>
    private const float SpawnPointRetrySeconds = 1.0f;

    /// <summary>
    /// view stays null if building it failed, and then LateUpdate does nothing.
    /// </summary>
    private MinimapView view;
    private readonly WorldScanner scanner = new WorldScanner();
    private readonly NavMeshMapper mapper = new NavMeshMapper();
    private readonly MoreEventsBridge moreEventsBridge = new MoreEventsBridge();
    private readonly ObjectiveDiscovery discovery = new ObjectiveDiscovery();
    private readonly List<EventMarker> markers = new List<EventMarker>();

    /// <summary>
    /// runPtr holds the native pointer of the current RunManager, and is zero between runs.
    /// </summary>
    private nint runPtr;
    private float radius;
    private float nextSpawnPointSearch;
    private Vector3? spawnPoint;
    private bool hidden;

    /// <summary>
    /// A value of -1 means not yet reached. StartRun sets both back to it.
    /// </summary>
    private float runStartedAt = -1f;
    private float groundedSince = -1f;

    public MinimapBehaviour(nint ptr) : base(ptr)
    {
    }

    private void Start()
    {
        // The radius is not clamped here; StartRun clamps it when a run begins.
        radius = Mod.Settings.Radius.Value;
        try
        {
            view = new MinimapView(Mod.Settings);
            view.SetVisible(false);
        }
        catch (Exception e)
        {
            LogOnce.Error("building the minimap UI", e);
        }
    }

    private void LateUpdate()
    {
        if (view == null)
        {
            return;
        }
        try
        {
            Tick();
        }
        catch (Exception e)
        {
            LogOnce.Error("drawing the minimap", e);
            view.SetVisible(false);
        }
    }

    /// <summary>
    /// The game's own "objective spawn point". Found lazily and then remembered for the run;
    /// until it turns up, the search is retried about once a second.
    /// </summary>
    private bool TryFindSpawnPoint(float now, out Vector3 point)
    {
        // The search runs at most once per SpawnPointRetrySeconds. For example, a miss at now =
        // 3.2 means the next search is at 4.2. Once a point is found, no further search runs until
        // StartRun clears it.
        if (!spawnPoint.HasValue && now >= nextSpawnPointSearch)
        {
            nextSpawnPointSearch = now + SpawnPointRetrySeconds;
            var found = FindObjectOfType<ObjectiveSpawnPoint>();
            if (found != null)
            {
                spawnPoint = found.transform.position;
            }
        }
        point = spawnPoint ?? Vector3.zero;
        return spawnPoint.HasValue;
    }

    private void StartRun(RunManager rm)
    {
        EndRun();
        runPtr = rm.Pointer;
        scanner.ResetRun(rm);
        DebugImages.BeginRun();
        runStartedAt = groundedSince = -1f;
        spawnPoint = null;
        nextSpawnPointSearch = 0f;
        var cfg = Mod.Settings;
        radius = Mathf.Clamp(cfg.Radius.Value, cfg.MinRadius.Value, cfg.MaxRadius.Value);
    }

    private void EndRun()
    {
        runPtr = IntPtr.Zero;
        view.SetMap(null);
        mapper.Reset();
        discovery.Reset();
    }

    private void HandleKeys(MinimapConfig cfg)
    {
        var kb = Keyboard.current;
        if (kb == null)
        {
            return;
        }
        if (Pressed(kb, cfg.ToggleKey.Value))
        {
            hidden = !hidden;
        }
        if (Pressed(kb, cfg.ZoomInKey.Value))
        {
            // Each bound applies on one side only. For example, a radius of 40 zooms in to 32 and
            // then 25.6, stopping at MinRadius.
            radius = Mathf.Max(cfg.MinRadius.Value, radius / ZoomStep);
        }
        if (Pressed(kb, cfg.ZoomOutKey.Value))
        {
            radius = Mathf.Min(cfg.MaxRadius.Value, radius * ZoomStep);
        }
    }

    private static bool Pressed(Keyboard kb, string keyName)
    {
        // The key name is parsed case-insensitively every frame. An empty name, an unknown name or
        // None disables that binding.
        if (string.IsNullOrEmpty(keyName) || !Enum.TryParse(keyName, true, out Key key) || key == Key.None)
        {
            return false;
        }
        KeyControl control = kb[key];
        // wasPressedThisFrame is true only on the frame the key goes down, so holding a key does
        // not repeat.
        return control != null && control.wasPressedThisFrame;
    }

    private static float CameraYaw()
    {
        var cam = Camera.main;
        // The yaw is in degrees (0 to 360), and 0 when there is no main camera.
        return cam != null ? cam.transform.eulerAngles.y : 0f;
    }
}
