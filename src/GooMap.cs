/*
 * Turns a cleaning zone's goo coverage into an 84-pixel square sprite. Sample probes the zone on a
 * 28 by 28 grid rotated with the zone's box and marks each cell as goo or clear. It then paints
 * goo cells white with dark edges into a pixel buffer and uploads that to one texture and sprite,
 * made on the first call and reused after. Update samples again every RefreshSeconds, at once for
 * a new zone, and gives up for good after a failure.
 */
using SpellBrigadeMinimap.Core;
using UnityEngine;

namespace SpellBrigadeMinimap;

// The goo inside an objective zone, read off the zone itself and drawn as a small sprite: white
// where there is goo, with a dark edge where it ends.
sealed class GooMap
{
    // One test per cell of a Cells x Cells grid over the zone; each cell is Scale x Scale pixels.
    const int Cells = 28;
    const float RefreshSeconds = 0.4f;
    const int Scale = 3;
    const int Size = 84;
    // The share of a cell that has to be covered for it to count as goo.
    const float GooThreshold = 0.35f;

    static readonly Rgba Edge = new(28, 22, 36, 255);

    public Sprite Sprite { get; private set; }

    Texture2D texture;
    readonly bool[,] goo = new bool[Cells, Cells];
    readonly PixelBuffer pixels = new(Size, Size);
    float nextRefresh;

    nint lastZone;
    bool broken;

    /// <summary>
    /// Pixels outside the buffer count as clear, so goo that reaches the sprite's border gets a
    /// dark edge there. Pixel (5, 7) reads cell (1, 2).
    /// </summary>
    bool Goo(int x, int y) => x >= 0 && y >= 0 && x < Size && y < Size && goo[x / Scale, y / Scale];

    /// <summary>
    /// Keeps Sprite showing the goo of this zone, sampled again every RefreshSeconds, and at once
    /// for a new zone. False without a zone, and for good after a failure, so the caller keeps its
    /// plain fill.
    /// </summary>
    public bool Update(CleanObjectiveZone zone, in ObjectiveZone box, float now)
    {
        if (broken || zone == null) return false;
        if (zone.Pointer == lastZone && now < nextRefresh) return true;
        lastZone = zone.Pointer;
        nextRefresh = now + RefreshSeconds;
        try { Sample(zone, in box); }
        catch (System.Exception ex)
        {
            broken = true;
            LogOnce.Error("drawing the goo (zones keep their plain fill)", ex);
            return false;
        }
        return true;
    }

    // Tests each cell's centre, turned with the zone, then draws the cells that hold goo.
    void Sample(CleanObjectiveZone zone, in ObjectiveZone box)
    {
        var turn = box.Turn * Mathf.Deg2Rad;
        var sin = Mathf.Sin(turn);
        var cos = Mathf.Cos(turn);
        var cellWidth = box.Size.X / Cells;
        var cellDepth = box.Size.Y / Cells;
        // Half the larger cell side, so each probe roughly covers its own cell.
        var radius = Mathf.Max(cellWidth, cellDepth) * 0.5f;
        for (var row = 0; row < Cells; row++)
        {
            for (var col = 0; col < Cells; col++)
            {
                // Cell centres are measured from the zone's middle. With a width of 28, column 0
                // sits at -13.5 and column 27 at 13.5. Both offsets are then rotated by the zone's
                // turn about the vertical axis.
                var across = (col + 0.5f) * cellWidth - box.Size.X * 0.5f;
                var along = (row + 0.5f) * cellDepth - box.Size.Y * 0.5f;
                var at = new Vector3(
                    box.World.x + across * cos + along * sin,
                    box.World.y,
                    box.World.z - across * sin + along * cos);
                goo[col, row] = zone.GetSludgeFactor(at, radius) >= GooThreshold;
            }
        }

        pixels.Clear();
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
            {
                if (!goo[x / Scale, y / Scale]) continue;
                var edge = !Goo(x - 1, y) || !Goo(x + 1, y) || !Goo(x, y - 1) || !Goo(x, y + 1);
                pixels.SetPixel(x, y, edge ? Edge : Rgba.White);
            }
        }

        if (!texture)
        {
            texture = SpriteFactory.ToTexture(pixels, FilterMode.Bilinear, true);
            Sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            Sprite.hideFlags = HideFlags.HideAndDontSave;
            return;
        }
        SpriteFactory.Upload(texture, pixels, true);
    }
}
