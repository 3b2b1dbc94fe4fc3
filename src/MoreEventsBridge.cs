/*
 * Fills a caller-supplied list with minimap event markers read by reflection from another loaded
 * assembly. The first Collect call runs Resolve, which finds that assembly and caches its field
 * handles once; later calls reuse them. Each marker becomes an EventMarker in world XZ. Follow
 * markers are placed at their network object's current position, and ring or safe kinds are
 * flagged as zones. Any exception while reading turns markers off for the session and logs one
 * error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace SpellBrigadeMinimap;

/// <summary>
/// Draws the event markers that the MoreEvents mod paints in the world. MoreEvents is another mod, not
/// game data, so its marker list (MoreEvents.Net.Current.Markers) is read through reflection. If that mod
/// changed its marker shape, event markers are turned off rather than taking the minimap down.
/// </summary>
internal sealed class MoreEventsBridge
{
    /// <summary>
    /// Compared with the marker's Kind converted to int. Only kind 1 is placed by network object,
    /// and only 0 and 3 count as zones.
    /// </summary>
    private const int KindRing = 0, KindFollow = 1, KindSafe = 3;

    /// <summary>
    /// resolved makes Resolve run at most once. available is true only if every field was found,
    /// and a read failure clears it permanently.
    /// </summary>
    private bool resolved, available;
    private FieldInfo current, markers;
    private FieldInfo kind, pos, radius, netId, color;

    public void Collect(List<EventMarker> output)
    {
        // Clearing first means callers get an empty list whenever markers are unavailable or the
        // state is null.
        output.Clear();
        if (!resolved) Resolve();
        if (!available) return;
        try
        {
            object state = current.GetValue(null);
            if (state == null) return;
            if (markers.GetValue(state) is not System.Collections.IList list) return;
            foreach (object marker in list)
            {
                if (marker == null) continue;
                int k = Convert.ToInt32(kind.GetValue(marker));

                // Markers are painted solid.
                var c = (Color)color.GetValue(marker);
                c.a = 1f;

                if (k == KindFollow)
                {
                    // Follow markers get no radius. A marker whose object isn't among the spawned
                    // objects is skipped on this call.
                    if (TryNetworkObjectPosition((ulong)netId.GetValue(marker), out Vector3 world))
                    {
                        output.Add(new EventMarker
                        {
                            Pos = new System.Numerics.Vector2(world.x, world.z),
                            Color = c,
                        });
                    }
                    continue;
                }
                var p = (Vector3)pos.GetValue(marker);

                output.Add(new EventMarker
                {
                    Pos = new System.Numerics.Vector2(p.x, p.z),
                    Radius = (float)radius.GetValue(marker),
                    Color = c,
                    Zone = k == KindRing || k == KindSafe,
                });
            }
        }
        catch (Exception e)
        {
            // This is never retried, because resolved stays true and Resolve won't run again.
            available = false;
            LogOnce.Error("reading MoreEvents markers (event markers turned off)", e);
        }
    }

    // Looks the followed object up among the spawned network objects; false when it isn't known.
    private static bool TryNetworkObjectPosition(ulong id, out Vector3 position)
    {
        position = default;
        var nm = NetworkManager.Singleton;
        if (nm == null || nm.SpawnManager == null) return false;

        Il2CppSystem.Collections.Generic.Dictionary<ulong, NetworkObject> spawned = nm.SpawnManager.SpawnedObjects;
        // Checking ContainsKey before the indexer avoids a missing-key exception.
        if (spawned == null || !spawned.ContainsKey(id)) return false;

        NetworkObject networkObject = spawned[id];
        if (networkObject == null) return false;

        position = networkObject.transform.position;
        return true;
    }

    private void Resolve()
    {
        // Set before the lookup so a missing assembly or field isn't searched for again on every
        // call.
        resolved = true;
        Assembly asm = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "MoreEvents");
        if (asm == null)
        {
            Mod.Log.LogInfo("MoreEvents isn't installed; event markers are off.");
            return;
        }
        Type net = asm.GetType("MoreEvents.Net");
        Type state = asm.GetType("MoreEvents.EventState");
        Type marker = asm.GetType("MoreEvents.Marker");
        // Fields are matched whether static or instance and public or not.
        const BindingFlags anyField = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        current = net?.GetField("Current", anyField);
        markers = state?.GetField("Markers", anyField);
        kind = marker?.GetField("Kind", anyField);
        pos = marker?.GetField("Pos", anyField);
        radius = marker?.GetField("Radius", anyField);
        netId = marker?.GetField("NetId", anyField);
        color = marker?.GetField("Color", anyField);

        available = current != null && markers != null && kind != null && pos != null
                    && radius != null && netId != null && color != null;
        if (available) Mod.Log.LogInfo("MoreEvents found; showing its event markers.");
        else LogOnce.Warn("moreevents-shape",
                "MoreEvents is installed but its marker fields changed; event markers are off.");
    }
}
