/*
 * Stand-in for the MoreEvents mod, a BepInEx plug-in: the event state it shares (Net.Current) and
 * the markers in it, with only the fields the minimap reads. It paints nothing itself; a host puts
 * the markers of its level in Net.Current.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace MoreEvents;

[BepInPlugin("modder_one.MoreEvents", "MoreEvents", "1.0.0")]
public class Plugin : BasePlugin
{
    public override void Load() { }
}

public static class Net
{
    /// <summary>The running events' state; null while there is none.</summary>
    public static EventState? Current;
}

public class EventState
{
    public List<Marker> Markers = new();
}

/// <summary>Value 2 is left unnamed.</summary>
public enum MarkerKind { Ring = 0, Follow = 1, Safe = 3 }

/// <summary>A ring or safe zone at Pos of Radius, or a followed network object by NetId.</summary>
public class Marker
{
    public MarkerKind Kind;
    public Vector3 Pos;
    public float Radius;
    public ulong NetId;
    public Color Color;
}
