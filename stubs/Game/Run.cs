/*
 * Stand-in for the game's run classes: its singletons (the static Instance a host sets when it
 * makes one), the RunManager with its level configurations and their elite groups, the objective
 * director that starts objectives, and the objective spawn point.
 */
using System;
using Unity.Netcode;
using UnityEngine;

public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T? Instance { get; set; }
}

public class NetworkSingleton<T> : NetworkBehaviour where T : NetworkBehaviour
{
    public static T? Instance { get; set; }
}

public class RunManager : Singleton<RunManager>
{
    /// <summary>The running level's configuration.</summary>
    public RunConfiguration? Configuration { get; set; }
    public RunConfiguration? verdantMeadowsConfiguration { get; set; }
    public RunConfiguration? frozenAncientsConfiguration { get; set; }
    public RunConfiguration? pyrestormPitConfiguration { get; set; }
    public RunConfiguration? astralPlanesConfiguration { get; set; }
    public RunConfiguration? swampConfiguration { get; set; }
}

public class RunConfiguration : ScriptableObject
{
    public Il2CppSystem.Collections.Generic.List<EliteEnemyConfiguration>? EliteEnemies { get; set; } = new();
}

public class EliteEnemyConfiguration : ScriptableObject
{
    public class WeightedEnemy : Il2CppSystem.Object
    {
        public EnemyType Enemy { get; set; }
    }

    public Il2CppSystem.Collections.Generic.List<WeightedEnemy>? weightedEnemies { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<WeightedEnemy>? weightedEnemiesAfterFirstCycle { get; set; } = new();
}

public enum Objective { Sacrifice, Glue }

public class ObjectiveDirector : NetworkSingleton<ObjectiveDirector>
{
    public ObjectiveManagerBase? ActiveObjective { get; set; }

    /// <summary>Makes the objective's manager on a new object (its Awake run) and makes it the active one.</summary>
    public void StartObjective(Objective objective)
    {
        var go = new GameObject(objective + " objective");
        ObjectiveManagerBase manager = objective switch
        {
            Objective.Sacrifice => go.AddComponent<SacrificeObjectiveManager>(),
            Objective.Glue => go.AddComponent<CleanObjectiveManager>(),
            _ => throw new ArgumentOutOfRangeException(nameof(objective)),
        };
        manager.Awake();
        ActiveObjective = manager;
    }
}

public class ObjectiveSpawnPoint : MonoBehaviour { }
