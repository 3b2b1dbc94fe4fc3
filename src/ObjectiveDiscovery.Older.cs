using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using SpellBrigadeMinimap.Core;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SpellBrigadeMinimap;

/// <summary>
/// "You have to see it first".
///
/// The minimap shows only <i>discovered</i> objects. An object counts as discovered once it has been
/// on screen. It also counts once the game has pointed at it with its own HUD icon.
///
/// Co-op: every find is sent to the other players over Netcode's named-message channel
/// (<see cref="ObjectiveDiscovery.MessageName"/>). The host keeps the joint set and re-announces it
/// now and then, so a player who connects late catches up.
/// </summary>
internal sealed class ObjectiveDiscovery
{
    /// <summary>
    /// Keys of every object anybody in the session has found, merged with what other players send.
    /// </summary>
    private readonly DiscoverySet known = new();

    private const string MessageName = "SpellBrigadeMinimap.Discovered";
    private const ulong ServerClientId = 0; // CustomMessagingManager.ServerClientId

    /// <summary>The fringe of the screen, on every side, that does not count as on screen.</summary>
    private const float ScreenMargin = 0.04f;

    /// <summary>The host repeats everything it knows, in case a packet was lost or somebody connected while it
    /// was being sent.</summary>
    private const float RebroadcastSeconds = 10f;

    /// <summary>
    /// Converted once and reused for every session's messaging manager.
    /// </summary>
    private static CustomMessagingManager.HandleNamedMessageDelegate handler;
    /// <summary>
    /// The static receive handler merges into this instance, which is the one ticking most
    /// recently.
    /// </summary>
    private static ObjectiveDiscovery current;

    /// <summary>
    /// Native pointer of the messaging manager the handler is registered on; zero while not
    /// connected.
    /// </summary>
    private nint registeredOn;
    private float nextRebroadcast;
    private int foundLogs;
    private const int MaxFoundLogs = 40;

    /// <summary>Whether somebody has already seen this object.</summary>
    public bool IsKnown(ulong key) => known.Contains(key);

    public void Reset()
    {
        known.Clear();
        nextRebroadcast = 0;
        foundLogs = 0;
    }
    /// <param name="now">The map's clock, which times the host's rebroadcast.</param>
    public void Tick(float now, System.Collections.Generic.List<Poi> pois, ObjectivePieces pieces)
    {
        // Set on every tick so messages land in the instance that is running now; until the first
        // tick they are dropped.
        current = this;

        NetworkManager nm = null;
        try
        {
            nm = NetworkManager.Singleton;
            EnsureHandler(nm);
        }
        catch (System.Exception ex) { LogOnce.Error("setting up objective sharing", ex); }

        Camera cam = Camera.main;

        // The map's own things: found once they are on screen or the game points at them.
        foreach (var poi in pois)
        {
            // Only these kinds wait to be found; the rest are not gated.
            if (poi.Kind != PoiKind.Shrine
                && poi.Kind != PoiKind.Pickup && poi.Kind != PoiKind.Health) continue;
            if (poi.Target == null || known.Contains(poi.Key)) continue;

            bool onScreen = cam != null && OnScreen(cam, poi.Target.position);
            if (!onScreen && !poi.Shown) continue;

            known.Add(poi.Key);
            // The counter grows past the cap, so after 40 finds nothing more is logged until
            // Reset.
            if (foundLogs++ < MaxFoundLogs)
                Mod.Log.LogInfo($"{poi.Kind} '{poi.Target.name}' found: " +
                    $"{(onScreen ? "on screen" : "the game points at it")}.");
            // A single find goes out as its key in lowercase hex, so 255 is sent as "ff".
            Share(nm, poi.Key.ToString("x"));
        }

        // Objective pieces the same way, and each find is announced over the network.
        foreach (var piece in pieces.Pieces) TryFind(piece, pieces, cam, nm);
        foreach (var piece in pieces.HuntTargets) TryFind(piece, pieces, cam, nm);
        // The objective zones count as found once they have been on screen.
        foreach (var zone in pieces.Zones)
        {
            // Zones are found only by being on screen, so nothing is found without a camera.
            if (known.Contains(zone.Key) || cam == null) continue;
            if (!OnScreen(cam, zone.World)) continue;
            known.Add(zone.Key);
            if (foundLogs++ < MaxFoundLogs)
                Mod.Log.LogInfo($"{(zone.Icon == "ui_ping_objective_push_zone" ? "Push zone" : "Herding pen")} found: on screen.");
            Share(nm, zone.Key.ToString("x"));
        }

        // The host tells the new arrivals, and everybody else, what it knows.
        if (Hosting(nm) && known.Count > 0 && now >= nextRebroadcast)
        {
            // Rescheduled before sending, so a send that fails is retried ten seconds later and
            // not on every frame. The first rebroadcast comes as soon as anything is known,
            // because Reset sets this to zero.
            nextRebroadcast = now + RebroadcastSeconds;
            // The whole set can outgrow one packet, hence the fragmented delivery; single finds
            // use the plain sequenced channel.
            Send(nm, known.Serialize(), toServer: false);
        }
    }

    private void TryFind(Piece piece, ObjectivePieces pieces, Camera cam, NetworkManager nm)
    {
        if (piece.Target == null || known.Contains(piece.Key)) return;

        bool onScreen = cam != null && OnScreen(cam, piece.Target.position);
        if (!onScreen && !pieces.IsPointedAt(piece.Target)) return;

        known.Add(piece.Key);
        if (foundLogs++ < MaxFoundLogs)
            Mod.Log.LogInfo($"{piece.Kind} '{piece.Target.name}' found: " +
                $"{(onScreen ? "on screen" : "the game points at it")}.");
        Share(nm, piece.Key.ToString("x"));
    }

    /// <summary>Whether a spot in the world is on screen, inside a small margin on every side.</summary>
    private static bool OnScreen(Camera cam, Vector3 world)
    {
        var p = cam.WorldToScreenPoint(world);
        if (p.z <= 0) return false; // behind the camera
        float w = Screen.width, h = Screen.height;
        // The upper edge is written as 0.96, which is one minus the margin, so changing
        // ScreenMargin moves only the lower edges. At 1920 wide, x must fall between 76.8 and
        // 1843.2.
        return p.x >= w * ScreenMargin && p.x <= w * 0.96f
            && p.y >= h * ScreenMargin && p.y <= h * 0.96f;
    }

    // Netcode's named messages: a player sends its finds to the server, and the server sends them on
    // to everybody.

    private static bool Connected(NetworkManager nm) =>
        nm != null && nm.IsListening && nm.CustomMessagingManager != null;
    private static bool Hosting(NetworkManager nm) => Connected(nm) && nm.IsServer;

    /// <summary>Tells everybody else what somebody has just seen.</summary>
    private static void Share(NetworkManager nm, string payload)
    {
        if (!Connected(nm)) return; // solo
        // A client goes through the server. The host sends its own finds straight to everybody.
        Send(nm, payload, toServer: !nm.IsServer);
    }

    private static void Send(NetworkManager nm, string payload, bool toServer)
    {
        try
        {
            // Two bytes per character, since they are written wide, plus room for the length. A
            // 16-character key needs 96 bytes.
            using var writer = new FastBufferWriter(payload.Length * 2 + 64, Allocator.Temp, -1);
            writer.WriteValueSafe(payload, oneByteChars: false);

            var messages = nm.CustomMessagingManager;
            if (toServer) messages.SendNamedMessage(MessageName, ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            else messages.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
        catch (System.Exception ex) { LogOnce.Error("sharing found objectives", ex); }
    }

    private void EnsureHandler(NetworkManager nm)
    {
        // Cleared on disconnect, so the next connection registers again even if it reuses the same
        // manager.
        if (!Connected(nm)) { registeredOn = System.IntPtr.Zero; return; }

        var messages = nm.CustomMessagingManager;
        if (registeredOn == messages.Pointer) return;

        handler ??= DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
            (System.Action<ulong, FastBufferReader>)OnReceived);

        // The earlier session's registration (a host's stopping does not remove it) and ours must not
        // both fire.
        messages.RegisterNamedMessageHandler(MessageName, handler);
        registeredOn = messages.Pointer;
    }

    private static void OnReceived(ulong sender, FastBufferReader reader)
    {
        try
        {
            // The reader is only good inside the handler, so the keys are taken out before anything else.
            reader.ReadValueSafe(out string payload, oneByteChars: false);

            var self = current;
            if (self == null) return;

            // Only keys not already known are counted.
            int fresh = self.known.Merge(payload);

            // The host passes anything new on to everybody.
            var nm = NetworkManager.Singleton;
            // Only new keys are relayed, so host and clients do not echo the same payload back and
            // forth. The relay goes to everybody, including the sender.
            if (fresh > 0 && Hosting(nm)) Send(nm, payload, toServer: false);
        }
        catch (System.Exception ex) { LogOnce.Error("receiving found objectives", ex); }
    }
}
