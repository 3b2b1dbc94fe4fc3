/*
 * The stat glyph kinds the minimap draws a fallback sprite for, one per magic circle kind and in
 * the same order, so a circle's kind indexes the sprites built from these values directly.
 */
namespace SpellBrigadeMinimap.Core
{
    /// <summary>Glyph shapes in the order of the circle kinds; Dark draws the crescent.</summary>
    public enum GlyphShape { Speed, FireRate, Heal, Acid, Ice, Damage, Dark }
}
