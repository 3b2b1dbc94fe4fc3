/*
 * Builds a screen-space minimap overlay once and redraws it every frame from scanner data. Render
 * is the per-frame entry point. It first moves the frame clear of the game's HUD through
 * ApplyLayout. It then places the baked map texture under a player-centred MapView. Next it fills
 * the zone pool, paints enemies into one CPU pixel buffer that is uploaded as a texture, and fills
 * the icon pool, so hierarchy order decides what sits on top. Targets off the map go through
 * DrawPoint, DrawIcon or DrawGlyphIcon, which pin them to the rim with EdgePin or PlacePointer.
 * The shared fields round, now and lift, set by ApplyLayout and Render, steer every helper.
 */
using BepInEx;
using SpellBrigadeMinimap.Core;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SpellBrigadeMinimap;

/// <summary>
/// Screen-space overlay. Its own Canvas (overlay mode) so it stays visible even when
/// the player hides the game's UI; the pixel buffers are uploaded once a frame.
/// </summary>
internal sealed class MinimapView
{
    /// <summary>
    /// The enemy texture is 192 by 192 pixels and stretched over the whole panel, so DrawEnemies
    /// converts panel units with pxPerUnit = 192 / (2 × halfSize); a halfSize of 98 gives about
    /// 0.98 pixels per unit.
    /// </summary>
    private const int DotTextureSize = 192;

    // Enemy markers: one filled shape and colour per rank.
    private static readonly float[] RankRadius =
        [1.85f, 4f, 3.9f, 5.6f];
    /// <summary>
    /// Parallel to RankRadius: the fill loop runs over RankRadius.Length but reads RankColor, and
    /// Render clamps pinned ranks with RankColor.Length, so both arrays need the same length.
    /// </summary>
    private static readonly Rgba[] RankColor =
        [
            new(235, 64, 52, 255),
            new(255, 150, 40, 255),
            new(240, 78, 168, 255),
            new(180, 90, 255, 255),
        ];
    /// <summary>
    /// Painted first and wider than the fill, so the fill laid on top leaves a dark rim of
    /// DotOutline pixels around each enemy.
    /// </summary>
    private static readonly Rgba EnemyOutline = new(20, 20, 22, 235);

    // Trail dots left where enemies were.
    private static readonly Rgba TrailColor = new(190, 28, 36, 175);
    /// <summary>
    /// Texture pixels added to the radius of circle outlines, and passed as the outline width to
    /// EnemyMarks.Fill for the other shapes.
    /// </summary>
    private const float DotOutline = 1.2f;
    /// <summary>
    /// These sizes are in canvas layout units (the scaler's 1080-high reference) and are passed to
    /// the pools as side lengths or diameters.
    /// </summary>
    private const float PinnedEnemySize = 18f;
    private const float BossSize = 26f;
    private const float TrailRadius = 1.6f;
    private const float SquareBorder = 2f;
    private const float TrinketBadge = 22f;
    private const float GeyserSize = 16f;
    private const float SpentGeyserSize = 14f;
    private const float EruptingGeyserSize = 19f;

    // Palette (the game's minimap uses its own art; these are readable approximations).
    private static readonly Color FrameColor = new(0.85f, 0.88f, 0.95f, 0.9f);
    private static readonly Color Background = new(0.09f, 0.09f, 0.10f, 0.92f);
    private static readonly Color BadgeColor = new(0.08f, 0.08f, 0.09f, 0.95f);
    private static readonly Color Cream = new Color32(253, 248, 206, 255);
    private static readonly Color HealthColor = new(0.95f, 0.25f, 0.3f, 1f);
    private static readonly Color ObjectiveColor = new(1f, 0.85f, 0.3f, 1f);
    private static readonly Color BossColor = new(0.8f, 0.2f, 1f, 1f);
    private static readonly Color DownedColor = new(1f, 0.35f, 0.35f, 1f);
    private static readonly Color DangerColor = new(1f, 0.3f, 0.2f, 1f);
    private static readonly Color PickupColor = new(0.5f, 1f, 0.6f, 1f);
    private static readonly Color PortalOpen = new(0.62f, 0.99f, 0.98f, 1f);
    private static readonly Color PortalClosed = new(0.62f, 0.99f, 0.98f, 0.35f);
    private const float PortalSize = 18f;
    private const float TornadoSize = 18f;

    /// <summary>
    /// The game-font counter path uses these Unity colours, and the pixel-font path uses the Rgba
    /// pair below with the same values (235 / 255 ≈ 0.92), so keeping both in step makes the two
    /// paths look alike.
    /// </summary>
    private static readonly Color CounterPillColor = new(24f / 255f, 24f / 255f, 26f / 255f, 0.92f);
    private static readonly Color CounterTextColor = new Color32(253, 248, 206, 255);
    private static readonly Rgba CounterText = new(253, 248, 206, 255);
    private static readonly Rgba CounterPill = new(24, 24, 26, 235);
    private static readonly Rgba OrderNumberText = new(253, 248, 206, 255);
    private static readonly Rgba OrderNumberPill = new(24, 24, 26, 235);
    // The red timer-warning tint.
    private static readonly Color WarningColor = new(1f, 0.22f, 0.16f, 1f);
    /// <summary>
    /// Used only by DrawGameFontCounter; the pixel-font path takes its height from the rendered
    /// sprite.
    /// </summary>
    private const float CounterHeight = 18f;
    private const float CounterFontSize = 15f;
    private const float CounterIcon = 16f;
    private const float PieceSize = 15f;
    private const float CrosshairSize = 26f;
    private static readonly Color GuideColor = new(0.99f, 0.97f, 0.81f, 0.55f);
    private static readonly Color DonePiece = new(1f, 1f, 1f, DoneAlpha);
    private const float GuideDotSize = 3f;
    /// <summary>
    /// A guide gets distance / 7 steps with the end points left out: a 70-unit gap gives 10 steps
    /// and 9 dots at i = 1..9.
    /// </summary>
    private const float GuideDotSpacing = 7f;
    private const float PinnedPieceSize = 18f;
    private const float GameIconSize = 18f;
    private const float ObjectiveIconSize = 22f;
    private const float ZoneIconSize = 18f;

    // The counter pills draw at twice the pixel font's resolution.
    private const int CounterScale = 2;
    /// <summary>
    /// Passed to PixelFont.Render as the left padding and reused in DrawCounters to put the kind
    /// icon inside that padding.
    /// </summary>
    private const int CounterPadLeft = 6;
    private const float GhostSize = 16f;
    private const float PillarSize = 18f;
    /// <summary>
    /// The pointer is 1.45 times the icon size and the icon inside it shrinks to 0.62: a 22-unit
    /// objective icon gets a 31.9-wide pointer and a 13.64 icon.
    /// </summary>
    private const float PointerScale = 1.45f;
    private const float PointerIconShare = 0.62f;
    private const int OrderNumberScale = 2;
    private const float OrderNumberHeight = 11f;
    /// <summary>
    /// Multiplies the drawn pillar size for the pulsing ring: an 18-unit pillar gets a ring about
    /// 34 units across.
    /// </summary>
    private const float NextRingSize = 1.9f;
    private const float GlyphIdleAlpha = 0.4f;
    private const float GlyphFillAlpha = 0.18f;
    private const float GlyphIconSize = 20f;
    private const float GlyphAreaMinShare = 1.8f;
    private const float GlyphPreGlowAlpha = 0.6f;
    private static readonly Color GlyphUnknown = new(0.78f, 0.8f, 0.74f, 1f);
    private static readonly Color GlyphBoon = new(0.47f, 0.86f, 0.55f, 1f);
    private static readonly Color GlyphHarm = new(0.96f, 0.3f, 0.28f, 1f);

    // Objective tints (see ObjectiveTint).
    private static readonly Color ObjectiveBlue = new(0.36f, 0.62f, 1f, 1f);
    private static readonly Color PenGreen = new(0.47f, 0.86f, 0.55f, 1f);
    private static readonly Color PushYellow = new(1f, 0.82f, 0.25f, 1f);
    private static readonly Color HuntGold = new(1f, 0.76f, 0.18f, 1f);
    private static readonly Color SacrificeRed = new(0.96f, 0.3f, 0.28f, 1f);
    private static readonly Color PillarIdle = ObjectiveBlue;
    private static readonly Color PillarCorrect = new(0.36f, 0.95f, 0.45f, 1f);
    private static readonly Color PillarWrong = new(1f, 0.32f, 0.3f, 1f);
    private const float ZoneRingAlpha = 0.9f;
    private const float ZoneFillAlpha = 0.15f;
    private const float DoneAlpha = 0.45f;
    private const float SacrificeFillAlpha = 0.22f;

    // The goo: alpha and lightening of the goo sprite when the box is filled in.
    private const float GooAlpha = 0.9f;
    private const float GooLighten = 0.3f;

    // HUD avoidance: gap to the game's HUD, and the furthest the map may move.
    private const float HudGap = 8f;
    /// <summary>
    /// Multiplied by the 1080 reference height in Render, this caps the HUD lift at 486 layout
    /// units.
    /// </summary>
    private const float MaxHudMoveShare = 0.45f;

    private readonly MinimapConfig cfg;
    private readonly GameObject root;
    private readonly RectTransform frame;
    private readonly RectTransform panel;
    private readonly RectTransform mapRoot;
    private readonly Image frameImg;   // square frame outline
    private readonly Image panelImg;   // circular panel outline
    private readonly Image bezel;      // fake screen corners for the round map
    private readonly RectMask2D squareMask;
    // Contains the layout too, so the corners never spill up from a round frame.
    private readonly Mask roundMask;
    private readonly CanvasGroup group;
    private readonly RawImage layout;
    private readonly IconPool zones;   // pools draw in call order, so the zones go under the icons
    private readonly IconPool icons;
    private readonly Image you;

    private readonly Texture2D dotTexture;
    /// <summary>
    /// The CPU-side image of all enemy and trail dots, cleared and repainted in every DrawEnemies
    /// call, then copied into dotTexture.
    /// </summary>
    private readonly PixelBuffer dotPixels = new(DotTextureSize, DotTextureSize);
    /// <summary>
    /// Enemy centres in texture pixels with their rank already clamped; filled during the outline
    /// pass and replayed rank by rank for the fills.
    /// </summary>
    private readonly List<(float X, float Y, int Rank)> dotSpots = new();
    private readonly GooMap goo = new();
    /// <summary>
    /// True when the last upload held no dots, which lets DrawEnemies skip re-uploading a buffer
    /// that is still empty.
    /// </summary>
    private bool dotsEmpty;
    private readonly Sprite pointer;

    // The glyph stones and glows, one per fill level (1..12), plain and filling.
    private readonly Sprite[] glyphStones, glyphGlows, glyphFillStones, glyphFillGlows;

    // Fallback kind icons for glyphs whose own icon we don't know.
    private readonly Sprite[] glyphKinds;

    private readonly Sprite square, disc, ring, arrow, diamond, roundShape;
    private readonly Sprite badgeRing, burst, burstErupting, burstSpent, portal, tornado, boss, ghost;

    // Picked per piece kind; the last one is the crosshair.
    private readonly Sprite[] pieceSprites;
    /// <summary>
    /// Built in the order Circle, Triangle, Square, Star and indexed in Render by the EnemyShape
    /// value that EnemyMarks.ShapeOf returns.
    /// </summary>
    private readonly Sprite[] enemyMarks;
    private readonly Sprite crosshair;

    /// <summary>
    /// Parent of the game-font counter texts; the pixel-font counters go through the icon pool
    /// instead.
    /// </summary>
    private readonly RectTransform counterRoot;
    /// <summary>
    /// counterTexts, counterShown and counterWidth are parallel lists grown together by
    /// EnsureCounterTexts; index i is counter row i.
    /// </summary>
    private readonly List<TextMeshProUGUI> counterTexts = new();
    /// <summary>
    /// The last text given to each label, so GetPreferredValues is only measured again when the
    /// digits change.
    /// </summary>
    private readonly List<string> counterShown = new();
    private readonly List<float> counterWidth = new();
    private readonly Dictionary<string, Sprite> counterSprites = new();
    /// <summary>
    /// Rounded pill sprites cached by their whole-pixel width, since many counters share a width.
    /// </summary>
    private readonly Dictionary<int, Sprite> pills = new();
    /// <summary>
    /// Keyed by the sprite's Il2Cpp object pointer, so each sprite's rect is read only once.
    /// </summary>
    private readonly Dictionary<nint, Vector2> spriteAspect = new();
    private readonly Dictionary<int, Sprite> orderNumbers = new();
    /// <summary>
    /// Once set, it is never cleared, so the game's font stays off for the rest of the session.
    /// </summary>
    private bool gameFontBroken;
    private bool visible = true;
    /// <summary>
    /// Starts at the square border width so the constructor can stretch the panel; ApplyLayout sets
    /// it again for the chosen shape.
    /// </summary>
    private float panelInset = SquareBorder;

    /// <summary>
    /// Null until SetMap gets a baked map; Render then skips placing the layout.
    /// </summary>
    private BakedMap map;
    /// <summary>
    /// Set by ApplyLayout and read by every inside-the-map test, so circle and square maps pick
    /// different clamps and tests.
    /// </summary>
    private bool round;
    /// <summary>
    /// Upward shift in layout units from HudAvoider, or 0 with avoidance off; ApplyLayout adds it
    /// to the frame's margin.
    /// </summary>
    private float lift;
    /// <summary>
    /// Zero before the first Render, which then falls back to unscaledDeltaTime for its step.
    /// </summary>
    private float lastRender;
    private float now;

    /// <summary>
    /// These values start at -1 so the first ApplyLayout call never matches the current config and
    /// always lays the frame out.
    /// </summary>
    private float lastSize = -1f, lastMargin = -1f, lastBottomOffset = -1f;
    private float lastLift = -1f;
    private readonly HudAvoider hud = new();
    private ScreenCorner lastCorner = (ScreenCorner)(-1);
    private MapShape lastShape = (MapShape)(-1);
    // The overlay canvas; its scale factor turns layout units into screen pixels.
    private readonly Canvas canvas;

    /// <summary>
    /// Builds every procedural sprite once, then the overlay hierarchy, and ends by laying it out.
    /// Children of the panel are added as MapRoot/Layout, Zones, Enemies, Icons, Counters, You, and
    /// later siblings draw over earlier ones. This fixed order gives the stacking Render relies on.
    /// </summary>
    public MinimapView(MinimapConfig cfg)
    {
        this.cfg = cfg;
        disc = SpriteFactory.ToSprite(ShapeSprites.Disc(32));
        ring = SpriteFactory.ToSprite(ShapeSprites.Ring(128, 0.03f));
        square = SpriteFactory.ToSprite(ShapeSprites.Square(8));
        arrow = SpriteFactory.ToSprite(ShapeSprites.Arrow(32));
        pointer = SpriteFactory.ToSprite(ShapeSprites.Pointer());

        // Thirteen slots so a fill level of 1 to 12 can index directly; slot 0 is never filled.
        glyphStones = new Sprite[13];
        glyphGlows = new Sprite[13];
        glyphFillStones = new Sprite[13];
        glyphFillGlows = new Sprite[13];
        for (int f = 1; f <= ShapeSprites.GlyphBlocks; f++)
        {
            glyphStones[f] = SpriteFactory.ToSprite(ShapeSprites.GlyphStone(64, f));
            glyphGlows[f] = SpriteFactory.ToSprite(ShapeSprites.GlyphGlow(64, f));
            // At level 12 the filling variant is the plain sprite, so a fully charged glyph looks
            // like a full one.
            glyphFillStones[f] = f == ShapeSprites.GlyphBlocks
                ? glyphStones[f] : SpriteFactory.ToSprite(ShapeSprites.GlyphStone(64, f, true));
            glyphFillGlows[f] = f == ShapeSprites.GlyphBlocks
                ? glyphGlows[f] : SpriteFactory.ToSprite(ShapeSprites.GlyphGlow(64, f, true));
        }

        // One fallback sprite per GlyphShape value in enum order; DrawGlyphIcon indexes it by the
        // circle's type number after checking the bounds.
        GlyphShape[] kinds = (GlyphShape[])System.Enum.GetValues(typeof(GlyphShape));
        glyphKinds = new Sprite[kinds.Length];
        for (int i = 0; i < kinds.Length; i++)
        {
            glyphKinds[i] = SpriteFactory.ToSprite(ShapeSprites.GlyphKind(48, kinds[i]));
        }

        diamond = SpriteFactory.ToSprite(ShapeSprites.Diamond());
        // A full-size disc behind a shaped panel, so its corners never show.
        roundShape = SpriteFactory.ToSprite(ShapeSprites.Disc(256, 0f));
        badgeRing = SpriteFactory.ToSprite(ShapeSprites.Ring(64, 0.12f));
        burst = SpriteFactory.ToSprite(ShapeSprites.Burst(48));
        burstErupting = SpriteFactory.ToSprite(ShapeSprites.Burst(48,
            new Rgba(255, 140, 30, 255), new Rgba(214, 80, 12, 255)));
        burstSpent = SpriteFactory.ToSprite(ShapeSprites.Burst(48,
            new Rgba(150, 152, 158, 255), new Rgba(112, 114, 120, 255)));
        portal = SpriteFactory.ToSprite(ShapeSprites.Portal(48));
        tornado = SpriteFactory.ToSprite(ShapeSprites.Tornado(48));
        boss = SpriteFactory.ToSprite(ShapeSprites.BossSkull(64, new Rgba(222, 58, 58, 255)));
        ghost = SpriteFactory.ToSprite(ShapeSprites.Ghost(48));
        crosshair = SpriteFactory.ToSprite(ShapeSprites.Crosshair(64));
        pieceSprites =
        [
            SpriteFactory.ToSprite(ShapeSprites.Mushroom(48)),
            SpriteFactory.ToSprite(ShapeSprites.Crate(48)),
            SpriteFactory.ToSprite(ShapeSprites.Paw(48)),
            SpriteFactory.ToSprite(ShapeSprites.Statue(48)),
            crosshair,
        ];
        enemyMarks =
        [
            SpriteFactory.ToSprite(ShapeSprites.EnemyMark(48, EnemyShape.Circle)),
            SpriteFactory.ToSprite(ShapeSprites.EnemyMark(48, EnemyShape.Triangle)),
            SpriteFactory.ToSprite(ShapeSprites.EnemyMark(48, EnemyShape.Square)),
            SpriteFactory.ToSprite(ShapeSprites.EnemyMark(48, EnemyShape.Star)),
        ];

        root = new GameObject("SpellBrigadeMinimap");
        // Keeps the overlay alive across scene loads, so it is built once per session.
        Object.DontDestroyOnLoad(root);

        canvas = root.AddComponent<Canvas>();
        // Overlay mode renders after the scene without a camera; sorting order 300 puts it above
        // overlay canvases with a lower order.
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 300;

        CanvasScaler scaler = root.AddComponent<CanvasScaler>();
        // With match set to 1 only the screen height counts: on a 2160-pixel-high screen
        // scaleFactor is 2, so every size here is in 1080-high units.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 1f;

        frameImg = UiBuilder.NewImage("Frame", root.transform);
        frameImg.color = FrameColor;
        frame = frameImg.rectTransform;

        // Render sets the group's alpha from the Opacity option; raycasts are off so the map never
        // takes clicks.
        group = frame.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;

        panelImg = UiBuilder.NewImage("Panel", frame);
        panelImg.color = Background;
        panel = panelImg.rectTransform;
        UiBuilder.Stretch(panel, panelInset);

        // Both masks sit on the panel and ApplyLayout enables exactly one: the rect mask for
        // square maps, the stencil mask for round ones.
        squareMask = panel.gameObject.AddComponent<RectMask2D>();
        // A real circle, so its corners never show; stencil behind the map layers.
        roundMask = panel.gameObject.AddComponent<Mask>();
        // The mask graphic is the panel's own background, so it must stay visible.
        roundMask.showMaskGraphic = true;

        mapRoot = UiBuilder.NewRect("MapRoot", panel);

        layout = UiBuilder.NewRawImage("Layout", mapRoot);
        // Stays off until SetMap hands in a texture.
        layout.enabled = false;

        // Created before the enemy image and the icons, so zones render underneath both.
        zones = new IconPool(UiBuilder.NewRect("Zones", panel));

        // All enemy dots are painted into one filtered texture.
        RawImage dots = UiBuilder.NewRawImage("Enemies", panel);
        UiBuilder.Stretch(dots.rectTransform, 0f);
        // Bilinear filtering softens the edges of the enemy shapes when the 192-pixel texture is
        // stretched.
        dotTexture = SpriteFactory.ToTexture(dotPixels, FilterMode.Bilinear);
        dots.texture = dotTexture;

        icons = new IconPool(UiBuilder.NewRect("Icons", panel));
        counterRoot = UiBuilder.NewRect("Counters", panel);

        // The player's arrow sits at the panel centre at a fixed 18 units; Render only turns it.
        you = UiBuilder.NewImage("You", panel);
        you.sprite = arrow;
        you.rectTransform.sizeDelta = new Vector2(18f, 18f);

        // The bezel frames the circular map like a screen; it sits outside the mask.
        bezel = UiBuilder.NewImage("Bezel", frame);
        bezel.sprite = SpriteFactory.ToSprite(ShapeSprites.Bezel());
        UiBuilder.Stretch(bezel.rectTransform, 0f);

        // The -1 sentinels make this first call always apply.
        ApplyLayout();
    }

    public void SetVisible(bool show)
    {
        // Skips repeated calls, so calling this every frame costs nothing while the state holds.
        if (show == visible) return;
        visible = show;
        root.SetActive(show);
    }

    public void SetMap(BakedMap? baked)
    {
        // Passing null hides the layout image, and Render then stops positioning it.
        map = baked;
        // Null comes when a run ends; the next run's HUD is new, so it is looked for afresh.
        if (baked == null) hud.Reset();
        layout.texture = baked?.Texture;
        layout.enabled = baked != null;
    }

    /// <param name="yaw">The player's compass yaw; the panel is rotated by it so the map turns with the player.</param>
    /// <param name="radius">How much of the world around the player the panel shows.</param>
    public void Render(WorldScanner s, List<EventMarker> markers, List<TrinketDot> trinkets,
        ObjectiveDiscovery discovery, float yaw, float radius)
    {
        // Seconds since the last Render, clamped to 0–0.25 so a pause or hitch hands HudAvoider at
        // most a quarter-second step. Unscaled time keeps it moving while the game's time scale is
        // changed.
        float dt = lastRender > 0f
            ? UnityEngine.Mathf.Clamp(Time.unscaledTime - lastRender, 0f, 0.25f) : Time.unscaledDeltaTime;
        lastRender = Time.unscaledTime;
        bool homeBottom;
        // The map's unlifted box in screen pixels, which the avoider compares with the HUD.
        var homeBox = HomeScreenBox(out homeBottom);
        // The avoider gets the canvas scale (at least 0.01, so it never divides by zero), the gap
        // and the 486-unit cap; with the option off the lift drops straight to 0.
        lift = cfg.AvoidGameHud.Value
            ? hud.Tick(Time.unscaledTime, dt, homeBox, homeBottom, canvas,
                UnityEngine.Mathf.Max(0.01f, canvas.scaleFactor), HudGap,
                1080f * MaxHudMoveShare)
            : 0f;
        // Runs every frame but returns at once unless the shape, size, margins, corner or lift
        // changed.
        ApplyLayout();

        now = Time.unscaledTime;
        group.alpha = cfg.Opacity.Value;

        // The map shows the world around the player.
        float halfSize = (cfg.Size.Value - 2f * panelInset) * 0.5f;
        var view = new MapView(s.Center, yaw, radius, halfSize);
        float scale = view.Scale;

        // The panel as a whole turns with the player; landmarks keep their place in the
        // world, so each one is placed where its world position falls under the rotation.
        mapRoot.localEulerAngles = new Vector3(0f, 0f, yaw);

        if (map != null)
        {
            // The layout is scaled to world size and offset by the map centre's distance from the
            // player in mapRoot's own space, before the rotation. A 400-wide map at scale 0.5 is
            // 200 units, and a centre 50 units east of the player puts it 25 units right.
            var rt = layout.rectTransform;
            rt.sizeDelta = new Vector2(map.WorldWidth * scale, map.WorldHeight * scale);
            float cx = map.OriginX + map.WorldWidth * 0.5f;
            float cz = map.OriginZ + map.WorldHeight * 0.5f;
            float ox = cx - s.Center.X;
            float oz = cz - s.Center.Y;
            rt.anchoredPosition = new Vector2(ox * scale, oz * scale);
        }

        // Event zones go in first so the objective art is drawn on top of them.
        zones.Begin();
        if (cfg.ShowMoreEvents.Value)
        {
            foreach (var m in markers)
            {
                // Point markers and zero-radius zones are left for the diamond pass.
                if (!m.Zone || m.Radius <= 0f) continue;
                zones.Place(ring, m.Color,
                    ToUnity(MapMath.WorldToPanel(in view, m.Pos)), m.Radius * 2f * scale);
            }
        }

        if (cfg.ShowObjectives.Value)
        {
            // The objective zones at their true world size and in their own colour.
            foreach (var zone in s.Objectives.Zones)
            {
                // What the player hasn't seen stays hidden until then.
                if (cfg.HideUndiscoveredObjectives.Value && !discovery.IsKnown(zone.Key)) continue;

                // The zone's tint goes through Warn, so a zone whose timer runs low swaps to the
                // warning colour.
                var at = ToUnity(MapMath.WorldToPanel(in view, zone.Center));
                var tint = Warn(ZoneTint(in zone, s.Objectives), zone.Icon, s.Objectives);
                if (zone.Box)
                {
                    // A box keeps its own size and turn relative to the minimap.
                    var size = new Vector2(zone.Size.X * scale, zone.Size.Y * scale);
                    // The box's own turn is taken off the map's yaw: yaw 30° and a box turned 10°
                    // draws at 20°.
                    float angle = yaw - zone.Turn;
                    // The box's floor shows the goo while there is one, otherwise a plain colour fill.
                    if (goo.Update(s.Objectives.CleanZone, in zone, now) && goo.Sprite != null)
                    {
                        zones.Place(goo.Sprite, WithAlpha(Color.Lerp(tint, Color.white, GooLighten), GooAlpha),
                            at, size, angle);
                    }
                    else
                    {
                        zones.Place(square, WithAlpha(tint, ZoneFillAlpha), at, size, angle);
                    }
                }
                else
                {
                    // The sacrifice circle gets a stronger fill.
                    float fill = zone.Icon == "ui_ping_objective_sacrifice" ? SacrificeFillAlpha : ZoneFillAlpha;
                    zones.Place(roundShape, WithAlpha(tint, fill),
                        at, zone.Radius * 2f * scale);
                    zones.Place(ring, WithAlpha(tint, ZoneRingAlpha),
                        at, zone.Radius * 2f * scale);
                }
            }
        }

        // Magic circles: a ring, with a fill while charging or working.
        if (cfg.ShowGlyphs.Value)
        {
            foreach (var c in s.RitualCircles)
            {
                // Empty circles, and circles of an unknown kind when undiscovered objectives are
                // hidden, draw no ring.
                if (!GlyphRevealed(in c, discovery)) continue;

                var at = ToUnity(MapMath.WorldToPanel(in view, c.Pos));
                float diameter = c.Radius * 2f * scale;

                // Far away a winding ring is all noise; hide it below a visible size.
                if (diameter < 36f) continue;

                var tint = GlyphTint(in c, discovery);
                // Idle circles are dim. The next one pulses between 0.2 and 0.9 at 5 radians a
                // second, about a 1.26-second period. Charging and working circles stay at 0.9.
                float alpha = c.State == GlyphState.Idle ? GlyphIdleAlpha
                    : c.State == GlyphState.Next ? 0.55f + 0.35f * UnityEngine.Mathf.Sin(now * 5f)
                    : 0.9f;
                // Working circles get a 0.18 fill and charging ones 0.09, so the two states read
                // apart under the ring.
                if (c.State == GlyphState.Working)
                {
                    zones.Place(roundShape, WithAlpha(tint, GlyphFillAlpha), at, diameter);
                }
                else if (c.State == GlyphState.Charging)
                {
                    zones.Place(roundShape, WithAlpha(tint, 0.09f), at, diameter);
                }
                zones.Place(ring, WithAlpha(tint, alpha), at, diameter);
            }
        }

        if (cfg.ShowMapFeatures.Value)
        {
            foreach (var g in s.Geysers)
            {
                if (g.State == GeyserState.Erupting) continue;    // the spout sprites stand for it now
                // One sprite while it is ready, a grey one once spent.
                DrawFeature(zones, g.State == GeyserState.Idle ? burst : burstSpent,
                    Color.white, g.Pos, in view,
                    g.State == GeyserState.Idle ? GeyserSize : SpentGeyserSize);
            }
        }

        // The zone pool is closed before the enemy texture is repainted, and that texture sits
        // between the zones and the icons.
        zones.End();

        DrawEnemies(s, in view);

        // Everything placed from here on draws above the enemies, later calls on top of earlier
        // ones.
        icons.Begin();
        if (cfg.ShowMapFeatures.Value)
        {
            foreach (var p in s.Features)
            {
                if (p.Kind != FeatureKind.Portal) continue;
                DrawFeature(icons, portal,
                    p.Active ? PortalOpen : PortalClosed, p.Pos, in view, PortalSize);
            }
        }

        // Tornadoes, and the erupting geysers over everything in the zone layer.
        if (cfg.ShowMapFeatures.Value)
        {
            foreach (var t in s.Tornadoes)
                DrawFeature(icons, tornado, Color.white, t, in view, TornadoSize);
            // Wall-clock seconds drive the shimmer, so it keeps moving while the game's time scale
            // changes.
            float seconds = Time.unscaledTime;
            foreach (var g in s.Geysers)
            {
                if (g.State != GeyserState.Erupting) continue;
                // A shimmer, not a wobble: a small quick shake and a small quick turn, so
                // the spout itself stays the thing the eye follows.
                var shake = new UnityEngine.Vector2(
                    UnityEngine.Mathf.Sin(seconds * 53f) * 1.3f,
                    UnityEngine.Mathf.Cos(seconds * 61f) * 1.1f);
                // The shake reaches at most 1.3 by 1.1 units and the tilt ±7°, fast enough to
                // shimmer without leaving the spout's spot.
                float tilt = UnityEngine.Mathf.Sin(seconds * 41f) * 7f;
                DrawFeature(icons, burstErupting, Color.white, g.Pos, in view,
                    EruptingGeyserSize, shake, tilt);
            }
        }

        if (cfg.ShowObjectives.Value)
        {
            // Pieces go before the zone icons, and both go before the POIs.
            DrawPieces(s.Objectives, in view, discovery);
            DrawZoneIcons(s.Objectives, in view, discovery);
        }

        // Boss POIs are skipped while the boss markers below already show them.
        foreach (var p in s.Pois)
        {
            // A boss POI is dropped only while boss markers exist and enemies are shown; otherwise
            // the POI stands in for the boss.
            if (p.Kind == PoiKind.Boss && s.Bosses.Count > 0 && cfg.ShowEnemies.Value) continue;
            DrawPoi(p, in view, discovery, s.Objectives);
        }

        foreach (var t in trinkets) DrawTrinket(in t, in view, discovery);

        if (cfg.ShowEnemies.Value)
        {
            foreach (var b in s.Bosses)
                DrawPoint(boss, Color.white, MapMath.WorldToPanel(in view, b), BossSize, halfSize, clamp: true);
        }

        // Pointed-at enemies off the map get their rank's mark pinned to the rim.
        if (cfg.ShowEnemies.Value)
        {
            foreach (var pointed in s.PointedEnemies)
            {
                // A Unity null test, which also catches a destroyed target.
                if (pointed.Target == null) continue;
                var wp = pointed.Target.position;
                var p = MapMath.WorldToPanel(in view, new System.Numerics.Vector2(wp.x, wp.z));
                if (round ? MapMath.IsInsideCircle(p, halfSize) : MapMath.IsInside(p, halfSize))
                    continue;    // on the map: the regular blip already shows it
                // Ranks past the table are clamped to the last colour, as DrawEnemies does for the
                // dots.
                int rank = UnityEngine.Mathf.Min((int)pointed.Rank, RankColor.Length - 1);
                var tint = RankColor[rank];
                DrawPoint(enemyMarks[(int)EnemyMarks.ShapeOf(pointed.Rank)],
                    new Color(tint.R / 255f, tint.G / 255f, tint.B / 255f, 1f), p,
                    PinnedEnemySize, halfSize, clamp: true);
            }
        }

        if (cfg.ShowObjectives.Value)
        {
            // Hunt targets: their game icon, or a crosshair.
            // safety: an entry in a quest list isn't always a live enemy reference.
            foreach (var h in s.Objectives.HuntTargets)
            {
                if (h.Target == null) continue;
                if (cfg.HideUndiscoveredObjectives.Value && !discovery.IsKnown(h.Key)) continue;
                var wp = h.Target.position;
                var p = MapMath.WorldToPanel(in view, new System.Numerics.Vector2(wp.x, wp.z));
                // Hunt targets pin to the rim in both branches: the icon path through pin: true,
                // the crosshair through clamp: true.
                var sprite = s.Objectives.PieceIcon(h.Target, PieceKind.Hunt);
                if (sprite != null)
                    DrawIcon(p, ObjectiveIconSize, halfSize,
                        Warn(HuntGold, "ui_ping_objective_hunttarget", s.Objectives), sprite, pin: true);
                else
                    DrawPoint(crosshair, Color.white, p, CrosshairSize, halfSize, clamp: true);
            }
        }

        if (cfg.ShowGlyphs.Value)
        {
            // Glyph icons go after the hunt targets and under the event diamonds and teammates.
            foreach (var c in s.RitualCircles) DrawGlyphIcon(in c, in view, discovery);
        }

        if (cfg.ShowMoreEvents.Value)
        {
            // Point markers and zero-radius zones.
            foreach (var m in markers)
            {
                if (m.Zone && m.Radius > 0f) continue;   // already placed as a coloured zone above
                var p = MapMath.WorldToPanel(in view, m.Pos);
                // Event points are fixed 16-unit diamonds in their own colour and pin to the rim.
                DrawPoint(diamond, m.Color, p, 16f, halfSize, clamp: true);
            }
        }

        if (cfg.ShowTeammates.Value)
        {
            foreach (var pl in s.Players)
            {
                var p = MapMath.WorldToPanel(in view, pl.Pos);
                // Downed teammates show as ghosts at 16 units, the others as 13-unit discs, both
                // pinned to the rim.
                DrawPoint(pl.Ghost ? ghost : disc, pl.Color, p,
                    pl.Ghost ? GhostSize : 13f, halfSize, clamp: true);
            }
        }

        // Counters are placed in the icon pool before End, so they sit over every map marker.
        if (cfg.ShowObjectives.Value) DrawCounters(s.Objectives, halfSize);
        else foreach (var t in counterTexts) t.enabled = false;   // the game-font labels sit outside the pool
        icons.End();

        // The "you are here" arrow points where the player is facing, on screen.
        you.rectTransform.localEulerAngles =
            new UnityEngine.Vector3(0, 0, MapMath.HeadingToPanelAngle(s.Facing, yaw));
    }

    private void DrawEnemies(WorldScanner s, in MapView view)
    {
        bool any = false;

        // One texture, re-uploaded only when there are dots (or it empties out that frame).
        dotPixels.Clear();
        if (cfg.ShowEnemies.Value)
        {
            float pxPerUnit = DotTextureSize / (2f * view.HalfSize);
            // Remembered per rank so the fills can be painted rank by rank below.
            dotSpots.Clear();

            // Trail dots first, under the enemies.
            foreach (var world in s.TrailDots)
            {
                var p = MapMath.WorldToPanel(in view, world);
                // The square test is used for both shapes; on a round map the panel's stencil mask
                // hides the corners of the texture.
                if (!MapMath.IsInside(p, view.HalfSize)) continue;
                any = true;
                dotPixels.FillCircle((p.X + view.HalfSize) * pxPerUnit,
                    (p.Y + view.HalfSize) * pxPerUnit, TrailRadius, TrailColor);
            }

            // Every enemy is drawn in the shape and colour of its rank, as soft-edged
            // shapes in one filtered texture. Outlines go in first.
            foreach (var e in s.Enemies)
            {
                var p = MapMath.WorldToPanel(in view, e.Pos);
                if (!MapMath.IsInside(p, view.HalfSize)) continue;
                any = true;
                float cx = (p.X + view.HalfSize) * pxPerUnit;
                float cy = (p.Y + view.HalfSize) * pxPerUnit;
                // Clamped once here and stored in dotSpots, so the fill pass only sees ranks 0 to
                // 3.
                int r = UnityEngine.Mathf.Min((int)e.Rank, RankRadius.Length - 1);
                dotSpots.Add((cx, cy, r));
                var shape = EnemyMarks.ShapeOf((EnemyRank)r);
                // Circles get their outline as a bigger dark circle, and the other shapes as
                // EnemyMarks.Fill with the outline width.
                if (shape == EnemyShape.Circle)
                {
                    dotPixels.FillCircle(cx, cy, RankRadius[r] + DotOutline, EnemyOutline);
                }
                else
                {
                    EnemyMarks.Fill(dotPixels, shape, cx, cy,
                        RankRadius[r], DotOutline, EnemyOutline);
                }
            }

            // Fills, rank by rank, so higher ranks sit on top.
            for (int rank = 0; rank < RankRadius.Length; rank++)
            {
                var shape = EnemyMarks.ShapeOf((EnemyRank)rank);
                foreach (var spot in dotSpots)
                {
                    float cx = spot.X, cy = spot.Y;
                    if (spot.Rank != rank) continue;
                    if (shape == EnemyShape.Circle)
                    {
                        dotPixels.FillCircle(cx, cy, RankRadius[rank], RankColor[rank]);
                    }
                    else
                    {
                        EnemyMarks.Fill(dotPixels, shape, cx, cy,
                            RankRadius[rank], 0f, RankColor[rank]);
                    }
                }
            }
        }

        // A frame with dots uploads, the first frame without dots uploads the cleared buffer once
        // and sets the flag, and later empty frames skip the upload.
        if (!any && dotsEmpty) return;
        SpriteFactory.Upload(dotTexture, dotPixels);
        dotsEmpty = !any;
    }

    private void DrawPoi(Poi poi, in MapView view, ObjectiveDiscovery discovery, ObjectivePieces o)
    {
        // A pillar that has been used is destroyed: the POI still points at it,
        // but there is no reference left to read from it.
        if (poi.Target == null) return;
        // Pickups and health have their own switch.
        bool isPickup = poi.Kind == PoiKind.Pickup || poi.Kind == PoiKind.Health;
        // Pickups and health answer to ShowPickups, all other kinds to ShowObjectives.
        if (isPickup ? !cfg.ShowPickups.Value : !cfg.ShowObjectives.Value) return;

        // Hide everything the player hasn't seen yet
        var known = discovery.IsKnown(poi.Key);
        // Only objectives and pickups are hidden until discovered; bosses, downed players and
        // dangers always draw.
        if ((poi.Kind == PoiKind.Objective || isPickup)
            && cfg.HideUndiscoveredObjectives.Value && !known) return;

        var wp = poi.Target.position;
        var p = MapMath.WorldToPanel(in view, new System.Numerics.Vector2(wp.x, wp.z));

        // An order pillar: tinted by its state, with its order number once it has one.
        if (poi.Pillar != null)
        {
            // The idle tint stays if reading the state throws.
            var tint = PillarIdle;
            try
            {
                tint = poi.Pillar.state switch
                {
                    OrderObjectiveInteractableState.CORRECT => PillarCorrect,
                    OrderObjectiveInteractableState.WRONG => PillarWrong,
                    _ => PillarIdle,
                };
            }
            catch { /* safety: keep the plain tint if the enum reads back oddly */ }
            tint = Warn(tint, "ui_ping_objective_order", o);
            // The icon pins when the POI is flagged as shown or edge pointers are on. The number
            // follows only if the icon was drawn, and it uses the returned spot and size, so it
            // also sits on a pinned pointer.
            if (DrawIcon(p, PillarSize, view.HalfSize, tint,
                    poi.WhiteSprite != null ? poi.WhiteSprite : GameIcons.White("ui_ping_objective_order"),
                    pin: poi.Shown || PinObjectives,
                    out var at, out float drawn)
                && cfg.ShowOrderNumbers.Value && poi.OrderNumber > 0)
            {
                DrawOrderNumber(at, drawn, poi.OrderNumber, poi.NextInOrder);
            }
            return;
        }

        if (poi.Kind == PoiKind.Objective)
        {
            // A POI inside a zone: the zone's icon stands for it.
            if (CoveredByZone(o, wp, discovery)) return;
            string name = GameIcons.NameOf(poi.Sprite);

            // The petrified-enemies POI shows the statue icon in plain white.
            bool petrified = name == "ui_ping_objective_petrifiedenemies";
            var icon = petrified ? GameIcons.Statue() : poi.WhiteSprite;
            // With no icon, the objective falls through past the pickup block to the generic sprite
            // or diamond marker.
            if (icon != null)
            {
                DrawIcon(p, ObjectiveIconSize, view.HalfSize,
                    Warn(petrified ? UnityEngine.Color.white : ObjectiveTint(name, o), name, o), icon,
                    poi.ClampToEdge);
                return;
            }
        }

        // Pickups and health: a badge with the tinted sprite.
        if (isPickup)
        {
            // Shown only while on the map, at a fixed size.
            if (!(round ? MapMath.IsInsideCircle(p, view.HalfSize) : MapMath.IsInside(p, view.HalfSize)))
                return;
            bool health = poi.Kind == PoiKind.Health;
            // Health badges are 24 units and pickups 18; the inner sprite is 70% of that (16.8 or
            // 12.6), or a half-size disc in the kind colour.
            var size = health ? 24f : 18f;
            var at = ToUnity(p);
            icons.Place(disc, BadgeColor, at, size);
            // A cream ring marks health, so it stands out from the red enemy dots.
            if (health) icons.Place(badgeRing, Cream, at, size);
            if (poi.Sprite != null) icons.Place(poi.Sprite, poi.Color, at, size * 0.7f);
            else icons.Place(disc, KindColor(poi.Kind), at, size * 0.5f);
            return;
        }

        // safety: the game's icons sometimes arrive with no sprite on them,
        // so there is a marker of its own to fall back on.
        var marker = poi.Sprite != null ? poi.Sprite : diamond;
        // The fallback diamond takes the kind colour, since a POI without a sprite has no colour
        // of its own either.
        var tintColor = poi.Sprite != null ? poi.Color : KindColor(poi.Kind);
        float markerSize = poi.Kind == PoiKind.Boss ? 24f : 20f;
        DrawPoint(marker, tintColor, p, markerSize, view.HalfSize, poi.ClampToEdge);
    }

    private void DrawTrinket(in TrinketDot t, in MapView view, ObjectiveDiscovery discovery)
    {
        if (cfg.HideUndiscoveredObjectives.Value && !discovery.IsKnown(t.Key)) return;

        var p = MapMath.WorldToPanel(in view, new System.Numerics.Vector2(t.World.x, t.World.z));
        if (!(round ? MapMath.IsInsideCircle(p, view.HalfSize) : MapMath.IsInside(p, view.HalfSize))) return;

        var at = ToUnity(p);
        icons.Place(disc, BadgeColor, at, TrinketBadge);
        icons.Place(badgeRing, t.Color, at, TrinketBadge);
        if (t.Icon != null) icons.Place(t.Icon, t.Color, at, TrinketBadge * 0.72f);
        else icons.Place(disc, t.Color, at, TrinketBadge * 0.5f);
    }

    private void DrawPieces(ObjectivePieces o, in MapView view, ObjectiveDiscovery discovery)
    {
        bool hide = cfg.HideUndiscoveredObjectives.Value;

        foreach (var piece in o.Pieces)
        {
            if (piece.Target == null) continue;

            // Undiscovered pieces stay hidden.
            if (hide && !discovery.IsKnown(piece.Key)) continue;

            // A dotted guide from the piece to its goal until it is done.
            var wp = piece.Target.position;
            var p = MapMath.WorldToPanel(in view, new System.Numerics.Vector2(wp.x, wp.z));
            // The guide needs a goal, an unfinished piece, and a known goal key when undiscovered
            // objectives are hidden.
            if (piece.HasGoal && !piece.Done && (!hide || discovery.IsKnown(piece.GoalKey)))
            {
                var goal = MapMath.WorldToPanel(in view, piece.Goal);
                var dots = (int)(System.Numerics.Vector2.Distance(p, goal) / GuideDotSpacing);
                for (int i = 1; i < dots; i++)
                {
                    var step = System.Numerics.Vector2.Lerp(p, goal, (float)i / dots);
                    // Dots outside the map shape are skipped one by one, so a guide leaving the
                    // map is cut at the rim.
                    if (!(round ? MapMath.IsInsideCircle(step, view.HalfSize) : MapMath.IsInside(step, view.HalfSize))) continue;
                    icons.Place(disc, GuideColor, ToUnity(step), GuideDotSize);
                }
            }

            // A piece pins when it is pointed at or when edge pointers cover everything.
            bool pinned = o.IsPointedAt(piece.Target) || PinPieces;
            var pick = PieceIcon(o, piece.Target, piece.Kind);
            // Hunt pieces always take this path; with no sprite, PlaceIcon draws a small tinted
            // disc instead.
            if (pick != null || piece.Kind == PieceKind.Hunt)
            {
                // The game's icon, tinted per kind of piece.
                DrawIcon(p, PinnedPieceSize, view.HalfSize,
                    Warn(PieceTint(piece.Kind, piece.Done),
                        GameIcons.PieceName(piece.Kind), o), pick, pinned);
                continue;
            }

            // Built-in marks: a done piece is dimmed to 0.45 alpha; off the map it shows only when
            // pinned, and on the map it is drawn at 15 units.
            var mark = pieceSprites[(int)piece.Kind];
            var tint = piece.Done ? DonePiece : UnityEngine.Color.white;
            if (!(round ? MapMath.IsInsideCircle(p, view.HalfSize) : MapMath.IsInside(p, view.HalfSize)))
            {
                if (pinned) DrawPoint(mark, tint, p, PinnedPieceSize, view.HalfSize, clamp: true);
                continue;
            }

            icons.Place(mark, tint, ToUnity(p), PieceSize);
        }
    }

    // Objective zones carry the game's own icon in the middle; zones without one get none.
    private void DrawZoneIcons(ObjectivePieces o, in MapView view, ObjectiveDiscovery discovery)
    {
        foreach (var zone in o.Zones)
        {
            if (cfg.HideUndiscoveredObjectives.Value && !discovery.IsKnown(zone.Key)) continue;

            var sprite = GameIcons.White(zone.Icon);
            if (sprite == null) continue;
            DrawIcon(MapMath.WorldToPanel(in view, zone.Center), ZoneIconSize,
                view.HalfSize, Warn(ZoneTint(in zone, o), zone.Icon, o), sprite, pin: true);
        }
    }

    /// <summary>
    /// Whether a POI sits near the centre of an objective zone that shows its own icon;
    /// the zone then stands for the POI.
    /// </summary>
    private bool CoveredByZone(ObjectivePieces o, UnityEngine.Vector3 w, ObjectiveDiscovery discovery)
    {
        // Only zones with a white icon that would actually be drawn can cover a POI.
        foreach (var zone in o.Zones)
        {
            float dx = w.x - zone.Center.X, dz = w.z - zone.Center.Y;
            // Only within half the radius counts.
            if (dx * dx + dz * dz > zone.Radius * zone.Radius * 0.25f) continue;
            if (GameIcons.White(zone.Icon) == null) continue;   // unknown icon: its own marker stands
            if (cfg.HideUndiscoveredObjectives.Value && !discovery.IsKnown(zone.Key)) continue;
            return true;
        }
        return false;
    }

    /// <summary>The icon for a piece: the statue icon for statues, otherwise the objective's own.</summary>
    private static UnityEngine.Sprite PieceIcon(ObjectivePieces o, UnityEngine.Transform piece, PieceKind kind)
    {
        // Statues always use the game's statue icon; other kinds ask the objective data, which may
        // return null.
        if (kind == PieceKind.Statue) return GameIcons.Statue();

        return o.PieceIcon(piece, kind);
    }

    /// <summary>One colour per kind of piece, changed or dimmed once it is done.</summary>
    private static UnityEngine.Color PieceTint(PieceKind kind, bool done)
    {
        // Crates turn from yellow to blue when done, herded pieces fade to 0.45 alpha, and statues
        // stay white so their icon keeps its art.
        return kind switch
        {
            PieceKind.Crate => done ? ObjectiveBlue : PushYellow,
            PieceKind.Herd => done ? WithAlpha(ObjectiveBlue, DoneAlpha) : ObjectiveBlue,
            PieceKind.Statue => UnityEngine.Color.white,
            PieceKind.Hunt => HuntGold,
            _ => ObjectiveBlue,
        };
    }

    /// <summary>The tint for an objective zone, by its ping icon.</summary>
    private static UnityEngine.Color ZoneTint(in ObjectiveZone z, ObjectivePieces o)
    {
        // Clean zones take the goo's colour when one is known; unknown icons get the plain
        // objective blue.
        return z.Icon switch
        {
            "ui_ping_objective_herding_zone" => PenGreen,
            "ui_ping_objective_sacrifice" => SacrificeRed,
            "ui_ping_objective_clean" => o.GooColour ?? ObjectiveBlue,
            _ => ObjectiveBlue,
        };
    }

    private static UnityEngine.Color ObjectiveTint(string icon, ObjectivePieces o)
    {
        return icon switch
        {
            "ui_ping_objective_sacrifice" => SacrificeRed,
            "ui_ping_objective_hunttarget" => HuntGold,
            "ui_ping_objective_clean" => o.GooColour ?? ObjectiveBlue,
            "ui_ping_objective_herding_zone" => PenGreen,
            "ui_ping_objective_push" => PushYellow,
            _ => ObjectiveBlue,
        };
    }

    /// <summary>
    /// Color is a struct, so the caller's value is never changed.
    /// </summary>
    private static UnityEngine.Color WithAlpha(UnityEngine.Color c, float a)
    {
        c.a = a;
        return c;
    }

    private void DrawCounters(ObjectivePieces o, float half)
    {
        // The shipped pixel font is the safe path; the game's own font is optional
        // and falls back to the pixel font when it fails.
        bool useGame = !gameFontBroken && GameFont.TryFind(Time.unscaledTime)
            && EnsureCounterTexts(o.Counts.Count);

        // Pool entries past this frame's counters go back to hidden.
        for (int j = 0; j < counterTexts.Count; j++)
        {
            bool show = useGame && j < o.Counts.Count;
            if (counterTexts[j].enabled != show) counterTexts[j].enabled = show;
        }

        for (int i = 0; i < o.Counts.Count; i++)
        {
            var count = o.Counts[i];
            // For example "3/5": done over total, which also keys the sprite cache.
            string text = count.Done + "/" + count.Total;
            if (useGame)
            {
                // On failure this counter and all later ones use the pixel font for good.
                try
                {
                    DrawGameFontCounter(i, count.Kind, text, o, half);
                    continue;
                }
                catch (System.Exception ex)
                {
                    useGame = false;
                    gameFontBroken = true;   // safety: later frames go straight to the pixel font
                    // All game-font texts, including rows already placed this frame, are hidden,
                    // because the remaining rows switch fonts.
                    foreach (var t in counterTexts) t.enabled = false;
                    LogOnce.Error("drawing a counter in the game's font (keeping the pixel font)", ex);
                }
            }

            // Cached per distinct "done/total": a handful of strings in a whole game.
            if (!counterSprites.TryGetValue(text, out var sprite))
            {
                var buf = PixelFont.Render(text, CounterScale, CounterText, CounterPill, 2, 1, CounterPadLeft);
                // Point filtering keeps the pixel font crisp.
                counterSprites[text] = sprite = SpriteFactory.ToSprite(buf, FilterMode.Point);
            }

            float width = sprite.rect.width;
            float height = sprite.rect.height;
            // Rows stack down from the top: with half 98 and a 20-high sprite, row 0 sits at y 86
            // and row 1 at y 62.
            var at = new UnityEngine.Vector2(0f, half - 12f - i * (height + 4f));
            icons.Place(sprite, UnityEngine.Color.white, at, new UnityEngine.Vector2(width, height));
            // The icon sits inside the left padding, 8 units in from the pill's left edge.
            var iconAt = at + new UnityEngine.Vector2(-width * 0.5f + CounterPadLeft + 2f, 0f);
            PlaceCounterIcon(iconAt, height - 2f, count.Kind, o);
        }
    }

    /// <summary>
    /// The counter in the game's own font: a rounded pill the width of its text, the
    /// object's icon, and the digits. The pooled texts are built once and kept.
    /// </summary>
    private void DrawGameFontCounter(int i, PieceKind kind, string text, ObjectivePieces o, float half)
    {
        // Measures the text only when it changes, then builds a pill that fits. The width is 4 +
        // 16 + 3 + text + 8, so 20 units of digits give a 51-wide pill. The label is centred in
        // the space after the icon.
        var label = counterTexts[i];
        if (counterShown[i] != text)
        {
            counterShown[i] = text;
            label.text = text;
            counterWidth[i] = UnityEngine.Mathf.Ceil(label.GetPreferredValues(text).x);
        }

        const float height = CounterHeight;
        const float pad = 4f;
        const float icon = CounterIcon;
        const float gap = 3f;
        const float edge = 8f;     // room on the right end

        float textWidth = counterWidth[i];
        int pillWidth = UnityEngine.Mathf.CeilToInt(pad + icon + gap + textWidth + edge);
        if (!pills.TryGetValue(pillWidth, out var pill))
        {
            pills[pillWidth] = pill = SpriteFactory.ToSprite(
                ShapeSprites.Pill(pillWidth, (int)height));
        }

        // Rows are 22 units apart from half − 13: with half 98 they fall at 85, 63, 41.
        var at = new UnityEngine.Vector2(0f, half - 13f - i * 22f);
        float left = at.x - pillWidth * 0.5f;
        icons.Place(pill, CounterPillColor, at, new UnityEngine.Vector2(pillWidth, height));
        // The icon's centre is one unit past the padding plus half the icon: left + 13.
        var iconAt = new UnityEngine.Vector2(left + pad + icon * 0.5f + 1f, at.y);
        PlaceCounterIcon(iconAt, icon, kind, o);

        label.rectTransform.anchoredPosition =
            new UnityEngine.Vector2(left + pad + icon + gap + textWidth * 0.5f, at.y);
        label.rectTransform.sizeDelta = new UnityEngine.Vector2(textWidth + 2f, height);
    }

    private bool EnsureCounterTexts(int n)
    {
        try
        {
            // safety: a rejected font or a broken text component just stops this path
            while (counterTexts.Count < n)
            {
                var go = new UnityEngine.GameObject("Counter");
                go.transform.SetParent(counterRoot, false);
                var text = go.AddComponent<TMPro.TextMeshProUGUI>();
                text.font = GameFont.Font;
                text.fontSize = CounterFontSize;
                text.color = CounterTextColor;
                text.alignment = TMPro.TextAlignmentOptions.Center;
                text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                text.overflowMode = TMPro.TextOverflowModes.Overflow;
                // Plain text only.
                text.richText = false;
                text.raycastTarget = false;
                text.enabled = false;
                counterTexts.Add(text);
                counterShown.Add(null);
                counterWidth.Add(0f);
            }
            return true;
        }
        catch (System.Exception ex)
        {
            // Any failure while building texts turns the game-font path off for good, and
            // DrawCounters uses the pixel font.
            gameFontBroken = true;   // safety: the game's font is not tried again
            LogOnce.Error("making the counters in the game's font (keeping the pixel font)", ex);
            return false;
        }
    }

    /// <summary>A map feature, drawn only while it is on the map; the erupting spouts add shake and tilt.</summary>
    private void DrawFeature(IconPool pool, UnityEngine.Sprite sprite, UnityEngine.Color color,
        System.Numerics.Vector2 world, in MapView view, float size,
        UnityEngine.Vector2 shake = default, float tilt = 0f)
    {
        // Shake is added after the conversion, so it is in panel units and never pins the feature.
        var p = MapMath.WorldToPanel(in view, world);
        if (!(round ? MapMath.IsInsideCircle(p, view.HalfSize) : MapMath.IsInside(p, view.HalfSize)))
            return;
        pool.Place(sprite, color, ToUnity(p) + shake, size, tilt);
    }

    /// <summary>A plain world point pinned to the rim when it isn't on the map.</summary>
    private void DrawPoint(UnityEngine.Sprite sprite, UnityEngine.Color color,
        System.Numerics.Vector2 p, float size, float half, bool clamp)
    {
        // Off the map the sprite shrinks to 80% and a 10-unit arrow sits between it and the rim,
        // turned by the same −90° offset used for the pointer.
        bool inside = round ? MapMath.IsInsideCircle(p, half) : MapMath.IsInside(p, half);
        if (inside)
        {
            icons.Place(sprite, color, ToUnity(p), size);
            return;
        }
        if (!clamp) return;

        EdgePin(p, size, half, out var at, out var arrowAt, out float angle);
        icons.Place(sprite, color, at, size * 0.8f);
        icons.Place(arrow, color, arrowAt, 10f, angle - 90f);
    }

    private void EdgePin(System.Numerics.Vector2 p, float size, float half,
        out UnityEngine.Vector2 iconAt, out UnityEngine.Vector2 arrowAt, out float angle)
    {
        System.Numerics.Vector2 at, toward;
        if (round)
        {
            MapMath.ClampToCircle(p, half, size * 0.5f + 8f, out at, out angle);
            MapMath.ClampToCircle(p, half, 5f, out toward, out _);
        }
        else
        {
            MapMath.ClampToEdge(p, half, size * 0.5f + 8f, out at, out angle);
            MapMath.ClampToEdge(p, half, 5f, out toward, out _);
        }
        iconAt = ToUnity(at);
        arrowAt = ToUnity(toward);
    }

    /// <summary>
    /// The game's white icon sprites under the same map rules as the markers.
    /// Returns whether it was drawn at all, and where and at what size.
    /// </summary>
    private void DrawIcon(System.Numerics.Vector2 p, float size, float half,
        UnityEngine.Color color, UnityEngine.Sprite white, bool pin)
    {
        // Drops the position and size outputs.
        DrawIcon(p, size, half, color, white, pin, out _, out _);
    }

    private bool DrawIcon(System.Numerics.Vector2 p, float size, float half,
        UnityEngine.Color color, UnityEngine.Sprite white, bool pin,
        out UnityEngine.Vector2 at, out float drawn)
    {
        if (round ? MapMath.IsInsideCircle(p, half) : MapMath.IsInside(p, half))
        {
            at = ToUnity(p);
            drawn = size;
            PlaceIcon(at, size, color, white);
            return true;
        }

        at = default;
        drawn = 0f;
        if (!pin) return false;

        // Off the map: a pointer on the rim in the icon's colour (cream for white icons),
        // with a smaller icon inside it.
        PlacePointer(p, size, half, color == UnityEngine.Color.white ? Cream : WithAlpha(color, 1f), out at);
        // The icon inside the pointer shrinks to 62%: 18 units become 11.16.
        drawn = size * PointerIconShare;
        PlaceIcon(at, drawn, color, white);
        return true;
    }

    /// <summary>
    /// The order number over a pillar, with a pulsing cream ring while it is the
    /// next one in order.
    /// </summary>
    private void DrawOrderNumber(UnityEngine.Vector2 at, float size, int number, bool next)
    {
        if (next)
        {
            // The ring pulses ±8% at 6 radians a second around 1.9 times the icon size.
            float pulse = 1f + 0.08f * UnityEngine.Mathf.Sin(now * 6f);
            icons.Place(ring, Cream, at, size * NextRingSize * pulse);
        }

        DrawNumberPill(at, size, number);
    }

    private void DrawNumberPill(UnityEngine.Vector2 at, float size, int number)
    {
        // Negative numbers draw nothing.
        if (number < 0) return;

        // Cached per number, so a pillar is always drawn at the same size.
        if (!orderNumbers.TryGetValue(number, out var pill))
        {
            const int scale = OrderNumberScale;
            const int outline = 1;
            // Past 256 cached numbers the cache is emptied and rebuilt as numbers come up again.
            if (orderNumbers.Count > 256) orderNumbers.Clear();   // safety cap: rebuilds fine too
            var buf = PixelFont.Render(number.ToString(), scale, OrderNumberText, OrderNumberPill, outline, 1, 0);
            orderNumbers[number] = pill = SpriteFactory.ToSprite(buf, FilterMode.Point);
        }

        var rect = pill.rect;
        // Height stays the designed badge size; the width follows the digits.
        var scaled = new UnityEngine.Vector2(
            OrderNumberHeight * rect.width / UnityEngine.Mathf.Max(1f, rect.height), OrderNumberHeight);
        // Offset up and to the right of the icon centre by half and 0.4 of its size, so it sits on
        // the icon's corner.
        icons.Place(pill, UnityEngine.Color.white, at + new UnityEngine.Vector2(size * 0.5f, size * 0.4f), scaled);
    }

    private UnityEngine.Color Warn(UnityEngine.Color color, string icon, ObjectivePieces o)
    {
        float length = cfg.TimerWarningSeconds.Value;
        if (length <= 0f || icon == null) return color;     // the option, and the unknown attribution
        if (!TimerBlink.ShowWarning(o.TimeLeft(icon, now), length)) return color;
        return WarnFor(color);
    }

    /// <summary>The tint the warning blink trades for: red, but cream over a colour already near red.</summary>
    private static UnityEngine.Color WarnFor(UnityEngine.Color color)
    {
        // A colour already in the red family would make the blink hard to see,
        // so the warning tint inside it is cream instead.
        var warn = color.r > 0.8f && color.g < 0.45f && color.b < 0.45f ? Cream : WarningColor;
        // The warning keeps the input's alpha, so faded zone fills stay faded while warning.
        warn.a = color.a;
        return warn;
    }

    /// <summary>A glyph shows once it is switched on, and only when its kind is known if that is required.</summary>
    private bool GlyphRevealed(in RitualCircleDot c, ObjectiveDiscovery discovery)
    {
        // An empty (switched-off) circle is never revealed; otherwise a circle is revealed when
        // undiscovered objectives are shown or its kind key is known.
        return c.State != GlyphState.Inactive
            && (!cfg.HideUndiscoveredObjectives.Value || discovery.IsKnown(c.KindKey));
    }

    /// <summary>
    /// The colour the game gives the glyph, or its kind's colour; unrevealed glyphs
    /// get a neutral tint. A working glyph blinks when its time runs low.
    /// </summary>
    private UnityEngine.Color GlyphTint(in RitualCircleDot c, ObjectiveDiscovery discovery)
    {
        // A revealed circle uses the game's own colour, then the per-type fallback; an unrevealed
        // one gets the neutral grey-green.
        var tint = GlyphRevealed(in c, discovery)
            ? c.GameColor ?? CircleColor(c.Type)
            : GlyphUnknown;
        // Only working circles get the timer warning, using the same seconds option as the
        // objectives.
        if (c.State != GlyphState.Working || !TimerBlink.ShowWarning(c.TimeLeft, cfg.TimerWarningSeconds.Value))
            return tint;
        return WarnFor(tint);
    }

    /// <summary>
    /// These three types get the green boon ring; every other type gets the red harm ring.
    /// </summary>
    private static bool IsBoon(MagicCircleType t)
        => t is MagicCircleType.InvertGravity or MagicCircleType.InvertVisibility
            or MagicCircleType.RemoveSlowEffects;

    private void DrawGlyphIcon(in RitualCircleDot c, in MapView view, ObjectiveDiscovery discovery)
    {
        var p = MapMath.WorldToPanel(in view, c.Pos);
        bool revealed = GlyphRevealed(in c, discovery);
        // An unrevealed circle still shows as a plain stone unless undiscovered objectives are
        // hidden and its own key is unknown.
        if (!revealed && cfg.HideUndiscoveredObjectives.Value && !discovery.IsKnown(c.Key)) return;
        var tint = GlyphTint(in c, discovery);

        // On the map the glyph is drawn in place; off the map a revealed glyph gets
        // the same rim pointer as the pieces, with the glyph inside it.
        float size = GlyphIconSize;
        UnityEngine.Vector2 at;
        // Unrevealed glyphs never pin, and revealed ones pin only while edge pointers are on.
        if (round ? MapMath.IsInsideCircle(p, view.HalfSize) : MapMath.IsInside(p, view.HalfSize))
        {
            at = ToUnity(p);
        }
        else if (revealed && PinObjectives)
        {
            PlacePointer(p, size, view.HalfSize, WithAlpha(tint, 1f), out at);
            // Inside a pointer the glyph shrinks to 15.5 units.
            size *= 0.775f;
        }
        else
        {
            return;
        }

        int kind = (int)c.Type;
        // Kind sprites are only used when revealed and when the type number indexes glyphKinds.
        bool known = revealed && kind >= 0 && kind < glyphKinds.Length;

        // The fill shown right now: charging climbs toward the cast,
        // working drains toward the end; both come from the countdown on the circle.
        int stones = ShapeSprites.GlyphBlocks;
        bool filling = known && c.State == GlyphState.Charging;
        // Charging counts the elapsed time (Duration − TimeLeft) so the stones climb; working
        // counts the time left so they drain. Other states show all 12.
        if (filling) stones = TimerBlink.StonesLeft(c.Duration - c.TimeLeft, c.Duration, ShapeSprites.GlyphBlocks);
        else if (known && c.State == GlyphState.Working) stones = TimerBlink.StonesLeft(c.TimeLeft, c.Duration, ShapeSprites.GlyphBlocks);

        // Stone, then (for known glyphs) the glow, the boon/harm ring and the glyph's own symbol.
        icons.Place(filling ? glyphFillStones[stones] : glyphStones[stones],
            UnityEngine.Color.white, at, size);
        if (!known) return;
        // Full alpha while working, and 0.6 before that, for the glow, ring and symbol alike.
        float alpha = c.State == GlyphState.Working ? 1f : GlyphPreGlowAlpha;
        icons.Place(filling ? glyphFillGlows[stones] : glyphGlows[stones], WithAlpha(tint, alpha), at, size);
        icons.Place(ring, WithAlpha(IsBoon(c.Type) ? GlyphBoon : GlyphHarm, alpha),
            at, size * 1.12f);
        // The symbol gets 0.56 of the size, 11.2 units for 20, fitted at 1.15 times that; the
        // fallback kind sprite uses 0.85 of it.
        float symbolSize = size * 0.56f;
        var sprite = GlyphIcons.For(c.Type);
        if (sprite != null)
        {
            icons.Place(sprite, new Color(1f, 1f, 1f, alpha), at,
                Fit(sprite, symbolSize * 1.15f));
            return;
        }
        icons.Place(glyphKinds[kind], WithAlpha(tint, alpha), at, symbolSize * 0.85f);
    }

    /// Circles the server sent with no colour of their own: per their rune colour.
    private static UnityEngine.Color CircleColor(MagicCircleType type) => type switch
    {
        MagicCircleType.InvertGravity => new UnityEngine.Color(0.45f, 0.9f, 1f, 1f),
        MagicCircleType.InvertVisibility => new UnityEngine.Color(1f, 0.7f, 0.3f, 1f),
        MagicCircleType.RemoveSlowEffects => new UnityEngine.Color(0.45f, 0.95f, 0.5f, 1f),
        MagicCircleType.NullifyDamage => new UnityEngine.Color(0.7f, 0.95f, 0.2f, 1f),
        MagicCircleType.DissipateSpeed => new UnityEngine.Color(0.7f, 0.85f, 1f, 1f),
        MagicCircleType.Airlock => new UnityEngine.Color(1f, 0.35f, 0.3f, 1f),
        MagicCircleType.GatherSpeed => new UnityEngine.Color(0.7f, 0.45f, 1f, 1f),
        _ => UnityEngine.Color.white,
    };

    /// <summary>
    /// Objectives and glyphs pin in any mode but GameOnly; pieces need the Everything mode.
    /// </summary>
    private bool PinObjectives => cfg.EdgePointers.Value != EdgePointerMode.GameOnly;
    private bool PinPieces => cfg.EdgePointers.Value == EdgePointerMode.Everything;

    /// <summary>A pointer on the rim, its tip toward the target, with the icon on the way toward the centre.</summary>
    private void PlacePointer(System.Numerics.Vector2 p, float iconSize, float half,
        UnityEngine.Color color, out UnityEngine.Vector2 iconAt)
    {
        // A 22-unit icon gets a 31.9-wide pointer clamped 16.95 inside the rim. The icon then
        // moves 0.1 × width, about 3.2 units, back against the pointer's angle from the apex.
        float width = iconSize * PointerScale;
        System.Numerics.Vector2 at;
        float angle;
        if (round)
        {
            MapMath.ClampToCircle(p, half, width * 0.5f + 1f, out at, out angle);
        }
        else
        {
            MapMath.ClampToEdge(p, half, width * 0.5f + 1f, out at, out angle);
        }
        var apex = ToUnity(at);
        // The pointer's shape, turned toward the target.
        icons.Place(pointer, color, apex, width, angle - 90f);

        // The icon stands a tenth of the width back along the pointer's axis.
        float radians = angle * UnityEngine.Mathf.Deg2Rad;
        var along = new UnityEngine.Vector2(UnityEngine.Mathf.Cos(radians), UnityEngine.Mathf.Sin(radians));
        const float offset = 0.5f - 0.4f;
        iconAt = apex + along * (-offset * width);
    }

    /// <summary>An icon fitted to size, or a small tinted disc when there is none.</summary>
    private void PlaceIcon(UnityEngine.Vector2 at, float size, UnityEngine.Color color,
        UnityEngine.Sprite white)
    {
        // With no sprite, a disc 60% of the size in the tint stands in.
        if (white == null)
        {
            icons.Place(disc, color, at, size * 0.6f);
            return;
        }
        icons.Place(white, color, at, Fit(white, size));
    }

    /// <summary>A piece's own icon, or the built-in mark standing in for it on counters.</summary>
    private void PlaceCounterIcon(UnityEngine.Vector2 at, float size, PieceKind kind, ObjectivePieces o)
    {
        // With no target passed, this gets the kind's general icon; hunts always take PlaceIcon,
        // so a missing hunt icon shows as a disc.
        var sprite = PieceIcon(o, null, kind);
        if (sprite != null || kind == PieceKind.Hunt)
        {
            PlaceIcon(at, size, PieceTint(kind, false), sprite);
            return;
        }
        icons.Place(pieceSprites[(int)kind], UnityEngine.Color.white, at, size);
    }

    /// <summary>The sprite framed into a square of the given size, whatever its artwork's proportions.</summary>
    private UnityEngine.Vector2 Fit(UnityEngine.Sprite s, float size)
    {
        // Normalised on the longer edge: a 64 × 32 sprite gives (1, 0.5), so it fills the square's
        // width and half its height.
        if (!spriteAspect.TryGetValue(s.Pointer, out var unit))
        {
            // Normalised on the longer edge.
            var r = s.rect;
            float longest = UnityEngine.Mathf.Max(1f, UnityEngine.Mathf.Max(r.width, r.height));
            spriteAspect[s.Pointer] = unit = new UnityEngine.Vector2(r.width / longest, r.height / longest);
        }
        return unit * size;
    }

    private static UnityEngine.Color KindColor(PoiKind kind) => kind switch
    {
        PoiKind.Boss => BossColor,
        PoiKind.Downed => DownedColor,
        PoiKind.Danger => DangerColor,
        PoiKind.Pickup => PickupColor,
        PoiKind.Health => HealthColor,
        _ => ObjectiveColor,
    };

    private void ApplyLayout()
    {
        var shape = cfg.Shape.Value;
        float size = cfg.Size.Value;
        float margin = cfg.Margin.Value;
        float bottom = cfg.BottomOffset.Value;
        var corner = cfg.Corner.Value;
        if (shape == lastShape && size == lastSize && margin == lastMargin && bottom == lastBottomOffset
            && corner == lastCorner && lift == lastLift)
            return;
        lastShape = shape; lastSize = size; lastMargin = margin; lastBottomOffset = bottom;
        lastCorner = corner; lastLift = lift;

        round = shape == MapShape.Round;
        frameImg.enabled = !round;
        panelImg.sprite = round ? roundShape : null;
        roundMask.enabled = round;
        squareMask.enabled = !round;
        bezel.enabled = round;
        // Round maps inset by 5% of the size minus one, at least 1: size 200 gives 9 and size 30
        // gives 1. Square maps use the 2-unit border.
        panelInset = round ? System.Math.Max(1f, size * 0.05f - 1f) : SquareBorder;
        UiBuilder.Stretch(panel, panelInset);

        bool right = corner is ScreenCorner.TopRight or ScreenCorner.BottomRight;
        bool top = corner is ScreenCorner.TopLeft or ScreenCorner.TopRight;
        var anchor = new Vector2(right ? 1 : 0, top ? 1 : 0);
        // Anchor and pivot both sit on the chosen corner, so the anchored position is a plain
        // offset from it. Bottom-right with margin 20, bottom offset 40 and lift 30 gives (−20,
        // 90).
        frame.anchorMin = frame.anchorMax = frame.pivot = anchor;
        frame.anchoredPosition = new Vector2(
            right ? -margin : margin,
            top ? -(margin + lift) : (margin + bottom + lift));
        frame.sizeDelta = new Vector2(size, size);
    }

    /// <summary>The home screen box of the map, for the game's HUD avoidance: plain corner margins, no lift.</summary>
    private ScreenBox HomeScreenBox(out bool bottom)
    {
        var corner = cfg.Corner.Value;
        bool right = corner is ScreenCorner.TopRight or ScreenCorner.BottomRight;
        bottom = corner is ScreenCorner.BottomLeft or ScreenCorner.BottomRight;
        float scale = System.Math.Max(0.01f, canvas.scaleFactor);
        float size = cfg.Size.Value * scale;
        float margin = cfg.Margin.Value * scale;
        float offset = (cfg.Margin.Value + cfg.BottomOffset.Value) * scale;
        float screenW = Screen.width, screenH = Screen.height;
        float x0 = right ? screenW - margin - size : margin;
        float y0 = bottom ? offset : screenH - margin - size;
        return new ScreenBox(x0, y0, x0 + size, y0 + size);
    }

    /// <summary>
    /// A field-by-field copy between the numerics and Unity vector types; panel positions are
    /// already in layout units.
    /// </summary>
    private static Vector2 ToUnity(System.Numerics.Vector2 v) => new(v.X, v.Y);
}
