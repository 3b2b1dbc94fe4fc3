/*
 * The frame driver that LateUpdate calls. It handles the keys, starts and ends runs as the game's
 * RunManager comes and goes, and, at most UpdatesPerSecond times a second while the map shows,
 * scans the game, grows the map from the player and the objective spawn point, collects the other
 * mods' markers, notes what was discovered and draws the view.
 */
using System;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace SpellBrigadeMinimap;

public partial class MinimapBehaviour
{
    [HideFromIl2Cpp]
    private void Tick()
    {
        var cfg = Mod.Settings!;
        float now = Time.unscaledTime;
        HandleKeys(cfg);

        // A run is the life of one RunManager: a new one starts a new run, none ends it.
        var rm = UnityEngine.Object.FindObjectOfType<RunManager>();
        if (rm == null)
        {
            if (runPtr != IntPtr.Zero) EndRun();
        }
        else if (rm.Pointer != runPtr)
        {
            StartRun(rm);
        }

        bool show = runPtr != IntPtr.Zero && cfg.Enabled.Value && !hidden;
        view!.SetVisible(show);
        if (!show) return;
        // 0 redraws every frame.
        if (cfg.UpdatesPerSecond.Value > 0)
        {
            if (now < nextDraw) return;
            nextDraw = now + 1f / cfg.UpdatesPerSecond.Value;
        }

        scanner.Tick(now, cfg.ShowEnemies.Value, cfg.ShowObjectives.Value || cfg.ShowPickups.Value,
            cfg.ShowMapFeatures.Value || cfg.ShowGlyphs.Value);
        if (scanner.HasCenter)
        {
            var player = new Vector3(scanner.Center.X, scanner.CenterY, scanner.Center.Y);
            if (runStartedAt < 0f) runStartedAt = now;
            // The arena the objectives use may not join the ground the player spawned on.
            mapper.SeedNear(now, player);
            if (TryFindSpawnPoint(now, out Vector3 spawn)) mapper.SeedNear(now, spawn);
            // The level picture waits until the player has stood on mapped ground for
            // SettleSeconds, or SettleFallbackSeconds into the run for one who never lands.
            if (!mapper.IsOnGround(player)) groundedSince = -1f;
            else if (groundedSince < 0f) groundedSince = now;
            bool settled = (groundedSince >= 0f && now - groundedSince >= SettleSeconds)
                || now - runStartedAt >= SettleFallbackSeconds;
            if (mapper.Tick(now, settled, player)) view.SetMap(mapper.Map);
        }

        if (cfg.ShowMoreEvents.Value) moreEventsBridge.Collect(markers);
        else markers.Clear();
        if (cfg.ShowTrinkets.Value && cfg.ShowPickups.Value) trinketsBridge.Collect(trinkets);
        else trinkets.Clear();
        discovery.Tick(now, scanner.Pois, scanner.Objectives, scanner.RitualCircles, trinkets);
        view.Render(scanner, markers, trinkets, discovery, cfg.RotateWithCamera.Value ? CameraYaw() : 0f, radius);
    }
}
