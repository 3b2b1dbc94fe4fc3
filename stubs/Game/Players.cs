/*
 * Stand-in for the game's players: the player manager (a singleton) with the living players, the
 * ghosts of the fallen ones and each client's display colour, the player and the ghost (owned by
 * a client through Netcode).
 */
using Unity.Netcode;
using UnityEngine;

public class GameplayPlayerManager : Singleton<GameplayPlayerManager>
{
    public Il2CppSystem.Collections.Generic.List<GameplayPlayer>? AlivePlayers { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<PlayerGhost>? PlayerGhosts { get; set; } = new();

    /// <summary>What each client is shown as; a host fills it.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<ulong, PlayerDisplayInfo> PlayerDisplayInfos { get; } = new();

    public PlayerDisplayInfo? GetPlayerDisplayInfo(ulong clientId) =>
        PlayerDisplayInfos.ContainsKey(clientId) ? PlayerDisplayInfos[clientId] : null;
}

public class PlayerDisplayInfo : Il2CppSystem.Object
{
    public Color Color { get; set; }
}

public class GameplayPlayer : NetworkBehaviour
{
    /// <summary>The turning model; the body is the player's own transform.</summary>
    public Transform? visualTransform { get; set; }

    public Vector3 GetPosition() => transform.position;
}

public class PlayerGhost : NetworkBehaviour { }
