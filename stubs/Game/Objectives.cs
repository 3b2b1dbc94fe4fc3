/*
 * Stand-in for the game's objectives: the manager base (whose Awake the plug-in hooks) with its
 * time limit, one manager per objective kind with the pieces it tracks (mushrooms to collect,
 * objects to push, animals to herd, statues, the sacrifice circle, the goo zone, the order
 * objective's mushrooms and how their order is decided) and the hunt targets (hooked too). A host
 * makes them, fills their lists and counters and calls Awake, as the game would on creating one.
 */
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class ObjectiveManagerBase : NetworkBehaviour
{
    public bool isDespawning { get; set; }
    public CountDownTimer? timeLimitTimer { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }

    public CountDownTimer? GetTimeLimitTimer() => timeLimitTimer;

    /// <summary>The objective's name as the game's text tables know it.</summary>
    public string GetNameTerm() => "objective_" + GetType().Name;
}

/// <summary>Counts down on the game clock from startTime.</summary>
public class CountDownTimer : Il2CppSystem.Object
{
    public float timeLimitInSeconds { get; set; }
    public float startTime { get; set; }

    public float GetTimeLeftInSeconds() => timeLimitInSeconds - (Time.time - startTime);
    public bool IsTimeLimitReached() => GetTimeLeftInSeconds() <= 0f;
}

public class CollectObjectiveManager : ObjectiveManagerBase
{
    public Il2CppSystem.Collections.Generic.List<Collectable>? currentCollectables { get; set; } = new();
    public NetworkVariable<int> currentCollectedAmount { get; } = new();
    public int totalCollectablesTarget { get; set; }
}

public class Collectable : MonoBehaviour
{
    public bool hasBeenPickedUp { get; set; }
}

public class PushObjectiveManager : ObjectiveManagerBase
{
    public Il2CppSystem.Collections.Generic.List<PushObjectivePushable>? spawnedPushables { get; set; } = new();
    public float zoneRadius { get; set; }
    public int totalPushables { get; set; }
    public NetworkVariable<int> numberOfPushablesInZone { get; } = new();
}

public class PushObjectivePushable : MonoBehaviour { }

public class HerdingObjectiveManager : ObjectiveManagerBase
{
    public const float ZoneRadius = 6f;

    public Il2CppSystem.Collections.Generic.List<HerdingTarget>? currentHerdingTargets { get; set; } = new();
    public int numberOfHuntingTargets { get; set; }
    public NetworkVariable<int> herdingTargetsInTrigger { get; } = new();
}

public class HerdingTarget : MonoBehaviour
{
    /// <summary>Where the pen is.</summary>
    public Vector3 zonePosition { get; set; }
    public bool IsInZone { get; set; }
}

public class PetrifiedEnemiesObjectiveManager : ObjectiveManagerBase
{
    public Il2CppSystem.Collections.Generic.List<PetrifiedEnemy>? petrifiedEnemies { get; set; } = new();
    public NetworkVariable<int> currentKilledAmount { get; } = new();
    public int totalPetrifiedEnemiesTarget { get; set; }
}

public class PetrifiedEnemy : MonoBehaviour { }

public class SacrificeObjectiveManager : ObjectiveManagerBase
{
    public bool hasEnded { get; set; }
    public SacrificePoint? activeSacrificePoint { get; set; }
}

public class SacrificePoint : MonoBehaviour
{
    public float radius { get; set; }
    public bool isDespawning { get; set; }
}

public enum CleanZoneVariant { Green, Red, Black }

public class CleanObjectiveManager : ObjectiveManagerBase
{
    public CleanObjectiveZone? cleanZone { get; set; }
}

public class CleanObjectiveZone : MonoBehaviour
{
    public CleanZoneVariant cleanZoneVariant { get; set; }
    public Color initialColor { get; set; }
    public Color initialColor1 { get; set; }
    public Color initialColor2 { get; set; }
    public BoxCollider? zoneTrigger { get; set; }
    /// <summary>How much goo covers the zone, from 0 (clean) to 1.</summary>
    public float sludgeFactor { get; set; } = 1f;

    public Bounds GetBounds() => zoneTrigger!.bounds;

    /// <summary>The goo around a spot: the zone's sludge inside its trigger box, none outside.</summary>
    public float GetSludgeFactor(Vector3 position, float radius) => GetBounds().Contains(position) ? sludgeFactor : 0f;
}

public class CaptureObjectiveManager : ObjectiveManagerBase { }

public class OrderObjective : ObjectiveManagerBase
{
    public Il2CppSystem.Collections.Generic.List<OrderObjectiveInteractable>? interactableObjects { get; set; } = new();
    public IOrderDeterminer? currentOrderDeterminer { get; set; }
}

/// <summary>An earlier game build named the two outcomes Completed and Failed.</summary>
public enum OrderObjectiveInteractableState { NONE, CORRECT, WRONG, Completed = CORRECT, Failed = WRONG }

public class OrderObjectiveInteractable : MonoBehaviour
{
    public OrderObjectiveInteractableState state { get; set; }
}

/// <summary>How the order objective decides its order; the step reached so far is sequencePosition.</summary>
public class IOrderDeterminer : Il2CppSystem.Object
{
    public int sequencePosition { get; set; }

    public int GetSequencePosition() => sequencePosition;
}

/// <summary>The whole order, fixed up front.</summary>
public class SimonSaysOrderDeterminer : IOrderDeterminer
{
    public Il2CppSystem.Collections.Generic.List<int>? determinedOrder { get; set; } = new();
}

/// <summary>The order, decided by chance press by press.</summary>
public class RandomOrderDeterminer : IOrderDeterminer
{
    public Il2CppSystem.Collections.Generic.List<int>? correctOrder { get; set; } = new();
}

public class HuntTargetObjective : ObjectiveManagerBase { }

public class HuntTarget : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}
