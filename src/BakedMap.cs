using UnityEngine;

namespace SpellBrigadeMinimap;

/// <summary>
/// A level's baked minimap texture and the world area it covers.
/// </summary>
internal sealed class BakedMap
{
    public Texture2D Texture;
    public float OriginX, OriginZ, WorldWidth, WorldHeight;

    public void Destroy()
    {
        // Texture is nulled afterwards, so a second Destroy does nothing.
        if (Texture != null) UnityEngine.Object.Destroy(Texture);
        Texture = null;
    }
}
