/*
 * Holds the mutable state of one map marker as public fields, with ClampToEdge computed from its
 * kind.
 */
using System.Buffers;
using System.IO.Compression;
using Al.Fire;
using BepInEx;
using BepInEx.Unity.IL2CPP.Utils;
using SpellBrigadeMinimap.Core;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;
using RawImage = UnityEngine.UI.RawImage;

namespace SpellBrigadeMinimap;

/// <summary>
/// One thing on the map: the transform it follows, its kind, and either a colour (a plain dot) or a sprite.
/// </summary>
internal sealed class Poi
{
    public Transform Target;
    public PoiKind Kind;
    public ulong Key;
    public Sprite Sprite;
    public Color Color;
    /// <summary>For objectives: the pillar the objective belongs to.</summary>
    public OrderObjectiveInteractable Pillar;
    /// <summary>The game shows its own screen pointer for it this scan.</summary>
    public bool Shown;
    /// <summary>All-white sprite, for the plain dots.</summary>
    public Sprite WhiteSprite;
    public int OrderNumber;
    public bool NextInOrder;

    /// <summary>
    /// True only for objectives, bosses and downed markers; every other kind gives false.
    /// </summary>
    public bool ClampToEdge => Kind is PoiKind.Objective or PoiKind.Boss or PoiKind.Downed;
}
