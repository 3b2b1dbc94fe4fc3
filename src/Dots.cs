/*
 * The records the scanner, the bridges and the objective pieces hand to the view and to
 * discovery, one per thing drawn. Positions on the ground plane are (world x, world z).
 */
using SpellBrigadeMinimap.Core;
using UnityEngine;
using Vector2 = System.Numerics.Vector2;

namespace SpellBrigadeMinimap;

/// <summary>A MoreEvents marker: a point, or a zone of the given radius.</summary>
internal struct EventMarker
{
    public Vector2 Pos;
    public float Radius;
    public Color Color;
    public bool Zone;
}

/// <summary>A Trinkets pickup; Icon may be null.</summary>
internal struct TrinketDot
{
    public ulong Key;
    public Vector3 World;
    public Color Color;
    public Sprite Icon;
    public string Name;
}

internal struct PlayerDot
{
    public Vector2 Pos;
    public Color Color;
    public bool Ghost;
}

internal struct EnemyDot
{
    public Vector2 Pos;
    public EnemyRank Rank;
}

/// <summary>An enemy the game points at, followed by its transform.</summary>
internal struct PointedEnemy
{
    public Transform Target;
    public EnemyRank Rank;
}

internal struct FeatureDot
{
    public Vector2 Pos;
    public FeatureKind Kind;
    public bool Active;
}

internal struct GeyserDot
{
    public Vector2 Pos;
    public GeyserState State;
}

/// <summary>
/// A glyph circle. Key is its spot and KindKey its spot and type; TimeLeft and Duration are NaN
/// while it is not timed, and GameColor is null while it is switched off.
/// </summary>
internal struct RitualCircleDot
{
    public Vector2 Pos;
    public Vector3 World;
    public float Radius;
    public MagicCircleType Type;
    public GlyphState State;
    public float TimeLeft, Duration, StartsIn;
    public ulong Key, KindKey;
    public Color? GameColor;
}

/// <summary>One objective piece; a piece with a goal is on its way to Goal, the zone GoalKey.</summary>
internal struct Piece
{
    public Transform Target;
    public PieceKind Kind;
    public ulong Key;
    public bool Done;
    public bool HasGoal;
    public Vector2 Goal;
    public ulong GoalKey;
}

/// <summary>Progress toward an objective's counted goal, drawn as "Done/Total".</summary>
internal struct ObjectiveCount
{
    public PieceKind Kind;
    public int Done, Total;
}

/// <summary>
/// An objective's zone: a circle of Radius around Center, or with Box a Size box turned Turn
/// degrees about the vertical. Icon is the game's ping icon name for it.
/// </summary>
internal struct ObjectiveZone
{
    public Vector2 Center;
    public Vector3 World;
    public float Radius;
    public ulong Key;
    public string Icon;
    public bool Box;
    public Vector2 Size;
    public float Turn;
}
