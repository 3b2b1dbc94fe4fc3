/*
 * Stand-in for the game's level features: geysers with their timing, teleport portals and the
 * orchestrator that opens some of them, the fire map's tornadoes, the swamp's glyphs (magic
 * circles, in sets under a controller) and the river. The kinds the plug-in hooks have an Awake a
 * host calls on making one, as the game would.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class GeyserController : MonoBehaviour
{
    public bool isTriggered { get; set; }
    public float buildUpTimeInSeconds { get; set; }
    public float activeTimeInSeconds { get; set; }
    public float cooldownTimeInSeconds { get; set; }
}

public class PortalOrchestrator : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<Portal>? portals { get; set; } = new();
    /// <summary>Places in portals of the ones open now.</summary>
    public Il2CppSystem.Collections.Generic.List<int>? activePortalIndices { get; set; } = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

public class Portal : MonoBehaviour
{
    public bool isClosing { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

namespace Al.Fire
{
    public class Tornado : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }
    }
}

public enum MagicCircleType { InvertGravity, InvertVisibility, RemoveSlowEffects, NullifyDamage, DissipateSpeed, Airlock, GatherSpeed }

public class MagicCircleConfiguration : ScriptableObject
{
    public float MagicCircleEffectActiveDuration { get; set; }
}

public class MagicCircleController : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<MagicCircle>? magicCircles { get; set; } = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

public class MagicCircle : MonoBehaviour
{
    public MagicCircleType magicCircleType { get; set; }
    public MagicCircleConfiguration? magicCircleConfiguration { get; set; }
    /// <summary>The stone ring drawn on the ground, and the trigger whose bounds centre it.</summary>
    public GameObject? baseVisual { get; set; }
    public Collider? circleCollider { get; set; }
    public float radius { get; set; }
    public bool isApplyingEffect { get; set; }
    public bool isDespawning { get; set; }
    public float spawnTimestamp { get; set; }
    public float startEffectTimestamp { get; set; }
    public float startDespawnTimestamp { get; set; }
    public float chargeTime { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }

    public float CalculateWorldRadius() => radius * transform.lossyScale.x;
}

public class River : MonoBehaviour
{
    public LineRenderer? riverRenderer { get; set; }
}
