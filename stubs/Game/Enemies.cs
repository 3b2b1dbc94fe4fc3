/*
 * Stand-in for the game's enemies: every living enemy in Enemy.AllEnemies (a host adds them), its
 * type and health container, and the jellyfish event's enemies and damage trails, which stand
 * outside that list.
 */
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public enum EnemyType { Bonegrip, Jellyfish, Sdarot_DraculaAI, Sdarot_EliteKing, Skeleton, Golem, Warlord }

public class Enemy : NetworkBehaviour
{
    public static Il2CppSystem.Collections.Generic.List<Enemy>? AllEnemies { get; set; } = new();

    public EnemyType EnemyType { get; set; }
}

public class EnemyHealthContainer : MonoBehaviour
{
    public float maxHealth { get; set; }
    public bool isBoss { get; set; }
}

public class JellyfishEventEnemyController : NetworkBehaviour
{
    public EnemyHealthContainer? enemyHealthContainer { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

public class JellyfishDamageTrail : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<JellyfishDamageTrailSegment>? Segments { get; set; } = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

public class JellyfishDamageTrailSegment : MonoBehaviour { }
