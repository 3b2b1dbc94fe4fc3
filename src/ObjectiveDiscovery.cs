/*
 * Records which objectives the local player has found, meaning on screen inside a margin or
 * indicated by the game's pointer, as keys in a DiscoverySet, and sends each new key to teammates
 * as a hex string over a named Netcode message. Tick runs repeatedly: it makes this instance the
 * receive target, registers the handler on the current messaging manager if needed, scans POIs,
 * objective pieces, hunt targets, zones, glyphs and trinkets, and on the host resends the whole
 * serialized set every ten seconds. Clients send finds to the server. The server merges incoming
 * payloads and relays only those that added keys.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SpellBrigadeMinimap.Core;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SpellBrigadeMinimap;

/// <summary>
/// Tells your partners about objectives you've found yourself.
///
/// THE RULE for what counts as "found": you can see it, or the game's own
/// directional arrow says it's the one you're pointed at. NOT "it's on my map."
///
/// TRANSPORT. CustomMessagingManager with a NAMED message, handler stored in a
/// static field.
/// </summary>
internal sealed class ObjectiveDiscovery
{
    private const string MessageName = "SpellBrigadeMinimap.Discovered";
    /// <summary>
    /// Named messages from clients are addressed to this id, the Netcode server's client id.
    /// </summary>
    private const ulong ServerClientId = 0UL;

    /// <summary>Objectives are few and the hunt count is capped, so re-sending the whole set once in a while is fine and self-healing (a dropped packet, a partner who joined late): union-merge on the other end does the rest.</summary>
    private const float RebroadcastSeconds = 10f;

    /// <summary>Margined away from the very edges of the screen so turning-through doesn't count.</summary>
    private const float ScreenMargin = 0.04f;

    /// <summary>
    /// When a glyph is collected, the loop runs over MagicCircleType values 0 to 6 to drop every
    /// kind key built from its place key.
    /// </summary>
    private const int GlyphKinds = 7;

    private readonly DiscoverySet known = new DiscoverySet();

    /// <summary>
    /// Static so the Il2Cpp delegate is converted only once and the same instance is reused for
    /// every registration.
    /// </summary>
    private static CustomMessagingManager.HandleNamedMessageDelegate? handler;
    /// <summary>
    /// OnReceived is static, so incoming payloads merge into whichever instance ticked last; until
    /// the first Tick they are dropped.
    /// </summary>
    private static ObjectiveDiscovery? current;
    /// <summary>
    /// The pointer of the manager the handler is registered on. A different manager, as in a new
    /// session, gets a fresh registration, and disconnecting clears this so reconnecting registers
    /// again.
    /// </summary>
    private nint registeredOn;

    private float nextRebroadcast;
    /// <summary>
    /// Caps "found" log lines at MaxFoundLogs until the next Reset; the counter still increments
    /// past the cap.
    /// </summary>
    private int foundLogs;
    private const int MaxFoundLogs = 40;

    public bool IsKnown(ulong key) => known.Contains(key);

    public void Reset()
    {
        known.Clear();
        // Zero means the host rebroadcasts on the first tick that has anything known.
        nextRebroadcast = 0f;
        foundLogs = 0;
    }

    public void Tick(float now, List<Poi> pois, ObjectivePieces pieces,
        List<RitualCircleDot> glyphs, List<TrinketDot> trinkets)
    {
        current = this;

        NetworkManager? nm = null;
        // A setup failure is logged and scanning still runs. Share and Send do nothing while not
        // connected.
        try
        {
            nm = NetworkManager.Singleton;
            EnsureHandler(nm);
        }
        catch (Exception ex) { LogOnce.Error("setting up objective sharing", ex); }

        Camera? cam = Camera.main;

        foreach (Poi p in pois)
        {
            // Only these three kinds are shared. p.Shown, the game's pointer, counts as found even
            // off screen.
            bool sharable = p.Kind == PoiKind.Objective || p.Kind == PoiKind.Pickup || p.Kind == PoiKind.Health;
            if (!sharable || p.Target == null || known.Contains(p.Key)) continue;

            bool seen = cam != null && OnScreen(cam, p.Target.position);
            if (!seen && !p.Shown) continue;

            known.Add(p.Key);
            if (foundLogs++ < MaxFoundLogs)
                Mod.Log.LogInfo($"{p.Kind} '{p.Target.name}' found: {(seen ? "on screen" : "the game points at it")}.");
            Share(nm, p.Key.ToString("x"));
        }

        // Objective pieces and hunt targets: a found piece or target is kept.
        foreach (Piece pc in pieces.Pieces) TryFind(pc, pieces, cam, nm);
        foreach (Piece pc in pieces.HuntTargets) TryFind(pc, pieces, cam, nm);

        // The objective zones: found once their world position is on screen.
        foreach (ObjectiveZone z in pieces.Zones)
        {
            // Zones have no pointer check; only visibility counts.
            if (known.Contains(z.Key) || cam == null || !OnScreen(cam, z.World)) continue;
            known.Add(z.Key);
            if (foundLogs++ < MaxFoundLogs) Mod.Log.LogInfo($"{ZoneName(z.Icon)} found: on screen.");
            Share(nm, z.Key.ToString("x"));
        }

        // The glyphs.
        foreach (RitualCircleDot g in glyphs)
        {
            // This runs before the visibility check, so a collected glyph forgets its kind even
            // off screen. The place key stays known.
            if (g.State == GlyphState.Collected)
            {
                for (int i = 0; i < GlyphKinds; i++)
                    known.Remove(WorldScanner.KindKeyOf(g.Key, (MagicCircleType)i));
            }
            if (cam == null || !OnScreen(cam, g.World)) continue;
            // The place itself is found as soon as you can see it; WHICH glyph is THEN
            // reported as known.
            if (!known.Contains(g.Key))
            {
                known.Add(g.Key);
                Share(nm, g.Key.ToString("x"));
            }
            // A collected glyph's kind is never re-added, so the removal above sticks.
            if (g.State == GlyphState.Collected || known.Contains(g.KindKey)) continue;

            known.Add(g.KindKey);
            if (foundLogs++ < MaxFoundLogs) Mod.Log.LogInfo($"Glyph {g.Type} ({g.State}) found: on screen.");
            Share(nm, g.KindKey.ToString("x"));
        }

        // And the trinket beacons.
        foreach (TrinketDot t in trinkets)
        {
            if (known.Contains(t.Key) || cam == null || !OnScreen(cam, t.World)) continue;

            known.Add(t.Key);
            if (foundLogs++ < MaxFoundLogs) Mod.Log.LogInfo($"Trinket '{t.Name}' found: on screen.");
            Share(nm, t.Key.ToString("x"));
        }

        // For example, with nextRebroadcast at 20 and now at 25, the set is sent and the next send
        // waits until 35. Only the host does this.
        if (Hosting(nm) && known.Count > 0 && now >= nextRebroadcast)
        {
            nextRebroadcast = now + RebroadcastSeconds;
            Send(nm, known.Serialize(), toServer: false);
        }
    }

    private void TryFind(Piece piece, ObjectivePieces pieces, Camera? cam, NetworkManager? nm)
    {
        // Once known, a piece is never rechecked, so a found target stays found.
        if (piece.Target == null || known.Contains(piece.Key)) return;

        bool seen = cam != null && OnScreen(cam, piece.Target.position);
        if (!seen && !pieces.IsPointedAt(piece.Target)) return;

        known.Add(piece.Key);
        if (foundLogs++ < MaxFoundLogs)
            Mod.Log.LogInfo($"{piece.Kind} '{piece.Target.name}' found: {(seen ? "on screen" : "the game points at it")}.");
        Share(nm, piece.Key.ToString("x"));
    }

    private static bool OnScreen(Camera cam, Vector3 world)
    {
        Vector3 s = cam.WorldToScreenPoint(world);
        // A negative or zero z means the point is behind the camera, where x and y mirror onto the
        // screen.
        if (s.z <= 0f) return false;   // behind the camera
        float w = Screen.width, h = Screen.height;
        // At 1920 pixels wide with a 0.04 margin, x must lie between 76.8 and 1843.2.
        return s.x >= w * ScreenMargin && s.x <= w * (1f - ScreenMargin)
            && s.y >= h * ScreenMargin && s.y <= h * (1f - ScreenMargin);
    }

    // ---- transport ---------------------------------------------------------

    private static bool Connected(NetworkManager? nm) =>
        nm != null && nm.IsListening && nm.CustomMessagingManager != null;

    private static bool Hosting(NetworkManager? nm) => Connected(nm) && nm!.IsServer;

    /// <summary>Clients go to the server, which re-broadcasts to everyone.</summary>
    private static void Share(NetworkManager? nm, string payload)
    {
        if (!Connected(nm)) return;
        // The host sends straight to all clients. A client sends to the server, which relays.
        Send(nm, payload, toServer: !nm!.IsServer);
    }

    private static void Send(NetworkManager? nm, string payload, bool toServer)
    {
        try
        {
            // The capacity allows two bytes per character plus 64 bytes.
            using var writer = new FastBufferWriter(payload.Length * 2 + 64, Allocator.Temp);

            writer.WriteValueSafe(payload);

            CustomMessagingManager cmm = nm!.CustomMessagingManager;
            // Single keys go reliably in order. The full set, which can grow past one packet, uses
            // the fragmented channel.
            if (toServer)
                cmm.SendNamedMessage(MessageName, ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            else
                cmm.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
        catch (Exception ex) { LogOnce.Error("sharing found objectives", ex); }
    }

    private void EnsureHandler(NetworkManager? nm)
    {
        if (!Connected(nm)) { registeredOn = IntPtr.Zero; return; }

        CustomMessagingManager cmm = nm!.CustomMessagingManager;
        // The same manager means the handler is already registered there.
        if (registeredOn == cmm.Pointer) return;

        handler ??= DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
            OnReceived);
        cmm.RegisterNamedMessageHandler(MessageName, handler);
        registeredOn = cmm.Pointer;
    }

    private static void OnReceived(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out string payload);
            ObjectiveDiscovery? d = current;
            if (d == null) return;

            // Merge returns how many keys were new to this player.
            int added = d.known.Merge(payload);

            // Relay onward (host only - a client never forwards).
            NetworkManager? nm = NetworkManager.Singleton;
            // A payload that adds nothing is not relayed, so repeated sets stop at the host
            // instead of circulating.
            if (added > 0 && Hosting(nm)) Send(nm, payload, toServer: false);
        }
        catch (Exception ex) { LogOnce.Error("receiving found objectives", ex); }
    }

    /// <summary>
    /// Maps a zone's icon name to a label used only in log lines. Unknown icons get a generic name.
    /// </summary>
    private static string ZoneName(string icon) => icon switch
    {
        "ui_ping_objective_push_zone" => "Push zone",
        "ui_ping_objective_herding_zone" => "Herding pen",
        "ui_ping_objective_sacrifice" => "Sacrifice circle",
        "ui_ping_objective_clean" => "Goo patch",
        _ => "Objective zone",
    };
}
