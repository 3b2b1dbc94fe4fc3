/*
 * Plain data for one tracked point: the transform it follows, its kind, key, look and shown flag,
 * with objective, boss and downed kinds clamped to the edge.
 */
using SpellBrigadeMinimap.Core;
using UnityEngine;

namespace SpellBrigadeMinimap
{
    internal sealed class Poi
    {
        public Transform Target;
        public PoiKind Kind;
        public ulong Key;
        public Sprite Sprite;
        public Color Color;
        public OrderObjectiveInteractable Pillar;
        public bool Shown;

        public Sprite WhiteSprite;

        public bool ClampToEdge => Kind == PoiKind.Objective || Kind == PoiKind.Boss || Kind == PoiKind.Downed;
    }
}
