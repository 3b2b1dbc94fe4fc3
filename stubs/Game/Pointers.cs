/*
 * Stand-in for the game's screen pointers: the manager (a singleton) with the pointer shown for
 * each tracked transform and its pointer prefabs, the pointer with its kind, flags, icons and
 * animator, and the objective pointer timing settings.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Data holders only: nothing here computes anything except the hashed IsShown animator parameter,
/// so a host fills the manager's pointer map and prefabs and reaches the manager through the
/// Singleton Instance it sets.
/// </summary>
public enum PointerType { Unknown, OutsideLevel, Config, OtherPlayer, Boss, Downed, Danger, Health, Pickup, BSPickup, Secret }

public enum ScreenPointerBehaviour { Hidden, Shown }

public class ScreenPointerManager : Singleton<ScreenPointerManager>
{
    /// <summary>The pointer at each tracked transform.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<Transform, ScreenPointer>? activePointers { get; set; } = new();
    public GameObject? objectiveScreenPointerPrefab { get; set; }
    public GameObject? objectiveComponentScreenPointerPrefab { get; set; }
    public GameObject? objectiveComponentScreenHintPointerPrefab { get; set; }
    public GameObject? bossScreenPointerPrefab { get; set; }
    public GameObject? defeatedPlayerScreenPointerPrefab { get; set; }
    public GameObject? pingLocationScreenPointerPrefab { get; set; }
    public GameObject? pingDangerScreenPointerPrefab { get; set; }
}

public class ScreenPointer : MonoBehaviour
{
    public PointerType pointerType { get; set; }
    public bool isHighlighted { get; set; }
    public bool wasShown { get; set; }
    public ScreenPointerAnimationPlayer? animationPlayer { get; set; }
    public Il2CppSystem.Collections.Generic.List<Image>? iconImages { get; set; } = new();
    public ScreenPointerBehaviour offScreenBehaviour { get; set; }
    public ScreenPointerBehaviour onScreenBehaviour { get; set; }
    public ScreenPointerBehaviour highlightOffScreenBehaviour { get; set; }
    public ScreenPointerBehaviour highlightOnScreenBehaviour { get; set; }
}

public class ScreenPointerAnimationPlayer : MonoBehaviour
{
    public static readonly int IsShownParameter = Animator.StringToHash("IsShown");

    public Animator? animator { get; set; }
}

public class ObjectivePointerTimingConfiguration : ScriptableObject
{
    public float SingleplayerShowAfterDelay { get; set; }
    public float MultiplayerShowAfterDelay { get; set; }
    public float MultiplayerShowAfterDelayForFastObjectiveDirectionPointerTrait { get; set; }
    public ObjectiveComponentPointerTiming? HerdingObjectiveComponentPointerTiming { get; set; }
    public ObjectiveComponentPointerTiming? PushObjectiveComponentPointerTiming { get; set; }
    public ObjectiveComponentPointerTiming? PetrifiedEnemiesObjectiveComponentPointerTiming { get; set; }
}

public class ObjectiveComponentPointerTiming : Il2CppSystem.Object
{
    public float ShowObjectiveComponentDelay { get; set; }
    public float ShowObjectiveComponentDelayFast { get; set; }
}
