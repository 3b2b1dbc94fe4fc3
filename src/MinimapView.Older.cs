using System;
using System.Collections.Generic;
using SpellBrigadeMinimap.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using NVector2 = System.Numerics.Vector2;

namespace SpellBrigadeMinimap;

/// <summary>
/// HUD minimap overlay. One canvas with three layers: the bezel, the clipped
/// round panel, and the HUD icons on top. The enemy dots are one RawImage;
/// the icons come from reusable pools.
/// </summary>
internal sealed class MinimapView
{
    // Enemy dot radius and color per rank: red > orange > pink > purple as
    // enemies get rarer.
    private static readonly float[] RankRadius = { 1.85f, 4f, 3.9f, 5.6f };

    private static readonly Rgba[] RankColor =
    {
        new(235, 64, 52), new(255, 150, 40), new(240, 78, 168), new(180, 90, 255),
    };

    private static readonly Rgba EnemyOutline = new(20, 20, 22, 235);

    // Square outline and panel background, tints applied at runtime.
    private static readonly Color FrameColor = new(0.85f, 0.88f, 0.95f, 0.9f);
    private static readonly Color Background = new(0.09f, 0.09f, 0.1f, 0.92f);

    // Icon colors: the dark coin behind pickups, and the health pickup's ring.
    private static readonly Color BadgeColor = new(0.08f, 0.08f, 0.09f, 0.95f);
    private static readonly Color Cream = new(253f / 255, 248f / 255, 206f / 255, 1);

    // Enemy dots are drawn into one texture stretched over the panel.
    private const int DotTextureSize = 192;
    private const float DotOutline = 1.2f;

    private const float PinnedEnemySize = 18;
    private const float BossSize = 26;

    // Fallback colors per point-of-interest kind.
    private static readonly Color HealthColor = new(0.95f, 0.25f, 0.3f, 1);
    private static readonly Color ObjectiveColor = new(1, 0.85f, 0.3f, 1);
    private static readonly Color BossColor = new(0.8f, 0.2f, 1, 1);
    private static readonly Color DownedColor = new(1, 0.35f, 0.35f, 1);
    private static readonly Color DangerColor = new(1, 0.3f, 0.2f, 1);
    private static readonly Color PickupColor = new(0.5f, 1, 0.6f, 1);
    // Portal cyan, faded while the portal is inactive.
    private static readonly Color PortalOpen = new(0.62f, 0.99f, 0.98f, 1);
    private static readonly Color PortalClosed = new(0.62f, 0.99f, 0.98f, 0.35f);
    private const float PinnedPieceSize = 18;
    private const float SquareBorder = 2;

    // Dotted line from a piece to its goal while the piece is unfinished.
    private static readonly Color GuideColor = new(0.99f, 0.97f, 0.81f, 0.55f);
    private const float GuideDotSize = 3;
    private const float GuideDotSpacing = 7;

    // Tints for the game's objective icons.
    private static readonly Color ObjectiveBlue = new(0.36f, 0.62f, 1f);
    private static readonly Color PenGreen = new(0.47f, 0.86f, 0.55f);
    private static readonly Color PushYellow = new(1, 0.82f, 0.25f);
    private static readonly Color HuntGold = new(1, 0.76f, 0.18f);
    private static readonly Color SacrificeRed = new(0.96f, 0.3f, 0.28f);
    private const float GameIconSize = 18;
    private const float ObjectiveIconSize = 22;

    // The zone's own icon, standing at its center.
    private const float ZoneIconSize = 18;

    private readonly MinimapConfig cfg;

    private readonly GameObject root;
    private readonly RectTransform frame;
    private readonly RectTransform panel;
    private readonly RectTransform mapRoot;

    public MinimapView(MinimapConfig cfg)
    {
        this.cfg = cfg;

        disc = SpriteFactory.ToSprite(ShapeSprites.Disc(32, 0.12f));
        ring = SpriteFactory.ToSprite(ShapeSprites.Ring(128, 0.03f));
        arrow = SpriteFactory.ToSprite(ShapeSprites.Arrow(32));
        diamond = SpriteFactory.ToSprite(ShapeSprites.Diamond(32));
        roundShape = SpriteFactory.ToSprite(ShapeSprites.Disc(256, 0));
        badgeRing = SpriteFactory.ToSprite(ShapeSprites.Ring(64, 0.12f));
        burst = SpriteFactory.ToSprite(ShapeSprites.Burst(48));
        burstErupting = SpriteFactory.ToSprite(ShapeSprites.Burst(48,
            new Rgba(255, 140, 30), new Rgba(214, 80, 12)));
        burstSpent = SpriteFactory.ToSprite(ShapeSprites.Burst(48,
            new Rgba(150, 152, 158), new Rgba(112, 114, 120)));
        portal = SpriteFactory.ToSprite(ShapeSprites.Portal(48));
        tornado = SpriteFactory.ToSprite(ShapeSprites.Tornado(48));
        boss = SpriteFactory.ToSprite(ShapeSprites.BossSkull(64,
            new Rgba(222, 58, 58)));
        ghost = SpriteFactory.ToSprite(ShapeSprites.Ghost(48));
        crosshair = SpriteFactory.ToSprite(ShapeSprites.Crosshair(64));
        // Fallback shapes, indexed by piece kind and by enemy shape.
        pieceSprites = new[]
        {
            SpriteFactory.ToSprite(ShapeSprites.Mushroom(48)),
            SpriteFactory.ToSprite(ShapeSprites.Crate(48)),
            SpriteFactory.ToSprite(ShapeSprites.Paw(48)),
            SpriteFactory.ToSprite(ShapeSprites.Statue(48)),
            crosshair,
        };
        enemyMarks = new[]
        {
            SpriteFactory.ToSprite(ShapeSprites.EnemyMark(48, EnemyShape.Circle)),
            SpriteFactory.ToSprite(ShapeSprites.EnemyMark(48, EnemyShape.Triangle)),
            SpriteFactory.ToSprite(ShapeSprites.EnemyMark(48, EnemyShape.Square)),
            SpriteFactory.ToSprite(ShapeSprites.EnemyMark(48, EnemyShape.Star)),
        };

        root = new GameObject("SpellBrigadeMinimap");
        // The overlay is kept across scene loads and only shown or hidden through SetVisible.
        Object.DontDestroyOnLoad(root);
        canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 300;
        var scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // A match of 1 scales by height alone, so 1080 screen pixels give a scale factor of 1.
        scaler.matchWidthOrHeight = 1;

        frameImg = UiBuilder.NewImage("Frame", root.transform);
        frameImg.color = FrameColor;
        frame = frameImg.rectTransform;

        // The overlay never takes input.
        group = frame.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;

        panelImg = UiBuilder.NewImage("Panel", frame);
        panelImg.color = Background;
        panel = panelImg.rectTransform;
        // This is only a starting inset. ApplyLayout re-stretches the panel with the inset for the
        // current shape.
        UiBuilder.Stretch(panel, 2);
        // Both masks are added once. ApplyLayout keeps exactly one of them enabled, depending on
        // the shape.
        squareMask = panel.gameObject.AddComponent<RectMask2D>();
        roundMask = panel.gameObject.AddComponent<Mask>();
        // The panel's own graphic stays visible because it is also the background.
        roundMask.showMaskGraphic = true;

        mapRoot = UiBuilder.NewRect("MapRoot", panel);
        layout = UiBuilder.NewRawImage("Layout", mapRoot);
        layout.enabled = false;
        // Sibling order sets draw order in Unity UI: layout, zones, enemy dots, icons, counters,
        // then the player arrow on top. The bezel is added to the frame after the panel, so it
        // covers them all.
        zones = new IconPool(UiBuilder.NewRect("Zones", panel));
        var dots = UiBuilder.NewRawImage("Enemies", panel);
        UiBuilder.Stretch(dots.rectTransform, 0);
        // Field initializers run before this constructor body, so dotPixels already exists here.
        dotTexture = SpriteFactory.ToTexture(dotPixels);
        dots.texture = dotTexture;
        icons = new IconPool(UiBuilder.NewRect("Icons", panel));
        counterRoot = UiBuilder.NewRect("Counters", panel);

        you = UiBuilder.NewImage("You", panel);
        you.sprite = arrow;
        you.rectTransform.sizeDelta = new Vector2(18, 18);

        bezel = UiBuilder.NewImage("Bezel", frame);
        bezel.sprite = SpriteFactory.ToSprite(ShapeSprites.Bezel(384));
        UiBuilder.Stretch(bezel.rectTransform, 0);

        // The last-value fields start at -1, so this first call finds a change and builds the
        // layout.
        ApplyLayout();
    }

    public void SetVisible(bool show)
    {
        // Repeated calls with the same value skip SetActive.
        if (show == visible)
        {
            return;
        }

        visible = show;
        root.SetActive(show);
    }

    public void SetMap(BakedMap? baked)
    {
        map = baked;
        layout.texture = baked?.Texture;
        // With no baked map, the layout image is switched off rather than drawn empty.
        layout.enabled = baked != null;
    }

    public void Render(WorldScanner scan, List<EventMarker> markers, ObjectiveDiscovery discovery,
        float yaw, float radius)
    {
        if (cfg.AvoidGameHud.Value)
        {
            // The scale factor is floored at 0.01 so a zero is never passed on. The move cap is
            // 0.45 x 1080 = 486 reference units.
            lift = hud.Tick(Time.unscaledTime, Time.unscaledDeltaTime,
                HomeScreenBox(out var bottom), bottom, canvas, Mathf.Max(0.01f, canvas.scaleFactor),
                HudGap, MaxHudMoveShare * 1080);
        }
        else
        {
            // Zeroing the lift lets ApplyLayout bring the map back to its home corner when
            // avoidance is switched off.
            lift = 0;
        }

        // This must run before the half-size below is worked out, because panelInset is set inside
        // ApplyLayout. It is cheap on most frames, since it returns early unless a setting or the
        // lift has changed.
        ApplyLayout();
        group.alpha = cfg.Opacity.Value;

        // The panel inset is the frame border; the clip lives on the panel
        // itself, which doubles as the background behind the dots.
        float half = (cfg.Size.Value - 2 * panelInset) * 0.5f;
        // For example, a round map of size 200 has inset 9, so half = (200 - 18) / 2 = 91 panel
        // units from the center to the edge.
        var view = new MapView(scan.Center, yaw, radius, half);
        float scale = view.Scale;

        // Counter-rotate the map so the layout turns beneath the player; the
        // player marker (toward screen-up) points the way they face.
        mapRoot.localEulerAngles = new Vector3(0, 0, yaw);

        // The baked layout is drawn as one quad, rotated as a whole, and
        // dropped so the pixel under the player's feet sits at the panel
        // position they actually occupy.
        if (map != null)
        {
            var rt = layout.rectTransform;
            rt.sizeDelta = new Vector2(map.WorldWidth * scale, map.WorldHeight * scale);
            // This is the layout quad's center relative to the player, in world units, before
            // rotation. For example, origin -50, width 100 and player X 10 give -50 + 50 - 10 =
            // -10, so the quad is centered 10 units to the player's left. MapRoot's rotation then
            // turns it as a whole.
            float localX = map.OriginX + map.WorldWidth * 0.5f - scan.Center.X;
            float localZ = map.OriginZ + map.WorldHeight * 0.5f - scan.Center.Y;
            rt.anchoredPosition = new Vector2(localX * scale, localZ * scale);
        }

        // Zones go down first so the movable icons sit over them.
        zones.Begin();
        if (cfg.ShowMoreEvents.Value)
        {
            foreach (var m in markers)
            {
                if (m.Zone && m.Radius > 0)
                {
                    // The diameter is the world radius doubled and then scaled. For example,
                    // radius 5 at 3 panel units per world unit gives 30.
                    zones.Place(ring, m.Color, ToUnity(MapMath.WorldToPanel(view, m.Pos)),
                        m.Radius * 2f * scale);
                }
            }
        }

        // Objective zones: a faint fill and a ring, tinted per zone icon.
        if (cfg.ShowObjectives.Value)
        {
            foreach (var objectiveZone in scan.Objectives.Zones)
            {
                // Same undiscovered filter as everything else objective: the
                // zone's circle and icon would otherwise hand the player the
                // level's whole shape before they have seen any of it.
                if (cfg.HideUndiscoveredObjectives.Value && !discovery.IsKnown(objectiveZone.Key))
                {
                    continue;
                }

                var pos = ToUnity(MapMath.WorldToPanel(view, objectiveZone.Center));
                var tint = ZoneTint(objectiveZone);
                var diameter = objectiveZone.Radius * 2f * scale;

                // The fill is placed before the ring at the same diameter: a 0.15-alpha fill with
                // a 0.9-alpha ring in the zone's tint.
                zones.Place(roundShape, WithAlpha(tint, ZoneFillAlpha), pos, diameter);
                zones.Place(ring, WithAlpha(tint, ZoneRingAlpha), pos, diameter);
            }
        }

        if (cfg.ShowMapFeatures.Value)
        {
            foreach (var g in scan.Geysers)
            {
                // Erupting geysers are left out of the zones layer and drawn later in the icons
                // layer, where they shake.
                if (g.State == GeyserState.Erupting)
                {
                    continue;
                }
                DrawFeature(zones, g.State == GeyserState.Spent ? burstSpent : burst,
                    Color.white, g.Pos, view, g.State == GeyserState.Spent ? SpentGeyserSize : GeyserSize);
            }
        }
        zones.End();

        // Enemies as one texture rather than one icon each, so a big pack
        // costs a single upload instead of a hundred canvas icons.
        DrawEnemies(scan, view);

        icons.Begin();
        if (cfg.ShowMapFeatures.Value)
        {
            foreach (var f in scan.Features)
            {
                if (f.Kind != FeatureKind.Portal)
                {
                    continue;
                }
                DrawFeature(icons, portal, f.Active ? PortalOpen : PortalClosed,
                    f.Pos, view, PortalSize);
            }
        }

        // Tornadoes and erupting geysers go in the icons pool, since they move.
        if (cfg.ShowMapFeatures.Value)
        {
            foreach (var t in scan.Tornadoes)
            {
                DrawFeature(icons, tornado, Color.white, t, view, TornadoSize);
            }

            // An erupting geyser shakes and tilts in place.
            float timeNow = Time.unscaledTime;
            foreach (var g in scan.Geysers)
            {
                if (g.State != GeyserState.Erupting)
                {
                    continue;
                }
                // The shake stays within about 1.3 by 1.1 units and the tilt within 7 degrees. The
                // three frequencies differ, so the wobble does not read as a simple loop.
                var shake = new Vector2(
                    Mathf.Sin(timeNow * 53f) * 1.3f,
                    Mathf.Cos(timeNow * 61f) * 1.1f);
                DrawFeature(icons, burstErupting, Color.white, g.Pos, view,
                    EruptingGeyserSize, shake, Mathf.Sin(timeNow * 41f) * 7f);
            }
        }

        if (cfg.ShowObjectives.Value)
        {
            DrawPieces(scan.Objectives, view, discovery);
            DrawZoneIcons(scan.Objectives, view, discovery);
        }

        foreach (var p in scan.Pois)
        {
            // Bosses already drawn as skulls from the boss list are skipped here.
            if (p.Kind == PoiKind.Boss && scan.Bosses.Count > 0 && cfg.ShowEnemies.Value)
            {
                continue;
            }

            DrawPoi(p, view, discovery, scan.Objectives);
        }

        if (cfg.ShowEnemies.Value)
        {
            foreach (var b in scan.Bosses)
            {
                // Bosses are always pinned to the edge when off the panel.
                DrawPoint(boss, Color.white, MapMath.WorldToPanel(view, b), BossSize, half, clamp: true);
            }

            foreach (var e in scan.PointedEnemies)
            {
                if (e.Target == null)
                {
                    continue;
                }

                var wp = e.Target.position;
                var p = MapMath.WorldToPanel(view, new NVector2(wp.x, wp.z));
                // Only the off-panel case: a pin sitting exactly on its dot
                // would hide the true rank color under the recolored pin, and
                // the pin is redundant whenever the dot is already drawn.
                if (round
                    ? MapMath.IsInsideCircle(p, half)
                    : MapMath.IsInside(p, half))
                {
                    continue;
                }

                var rank = (int)e.Rank < RankColor.Length ? (int)e.Rank : RankColor.Length - 1;
                var c = RankColor[rank];
                DrawPoint(enemyMarks[(int)EnemyMarks.ShapeOf(e.Rank)],
                    new Color(c.R / 255f, c.G / 255f, c.B / 255f), p, PinnedEnemySize, half, clamp: true);
            }
        }

        // Hunt targets: the game's icon where it can be found, else a crosshair.
        if (cfg.ShowObjectives.Value)
        {
            foreach (var hunt in scan.Objectives.HuntTargets)
            {
                // Hunt targets with no transform, or not yet discovered, are skipped.
                if (hunt.Target == null || (cfg.HideUndiscoveredObjectives.Value
                    && !discovery.IsKnown(hunt.Key)))
                {
                    continue;
                }

                var hp = hunt.Target.position;
                var p = MapMath.WorldToPanel(view, new NVector2(hp.x, hp.z));
                var sprite = scan.Objectives.PieceIcon(hunt.Target, PieceKind.Hunt);
                if (sprite != null)
                {
                    DrawIcon(p, ObjectiveIconSize, half, HuntGold, sprite, pin: true);
                }
                else
                {
                    DrawPoint(crosshair, Color.white, p, CrosshairSize, half, clamp: true);
                }
            }
        }

        // Events without a radius draw as a diamond.
        if (cfg.ShowMoreEvents.Value)
        {
            foreach (var m in markers)
            {
                if (!m.Zone)
                {
                    DrawPoint(diamond, m.Color, MapMath.WorldToPanel(view, m.Pos), 16, half, clamp: true);
                }
            }
        }

        if (cfg.ShowTeammates.Value)
        {
            foreach (var player in scan.Players)
            {
                // Downed teammates draw as a 16-unit ghost, and the rest as a 13-unit disc.
                DrawPoint(player.Ghost ? ghost : disc, player.Color,
                    MapMath.WorldToPanel(view, player.Pos), player.Ghost ? GhostSize : 13, half, clamp: true);
            }
        }

        if (cfg.ShowObjectives.Value)
        {
            DrawCounters(scan.Objectives, half);
        }

        icons.End();

        // The player arrow turns relative to the map's rotation, so it points the way the player
        // faces.
        you.rectTransform.localEulerAngles = new Vector3(0, 0, MapMath.HeadingToPanelAngle(scan.Facing, yaw));
    }

    private void DrawEnemies(WorldScanner scan, MapView view)
    {
        bool drew = false;
        dotPixels.Clear();

        if (cfg.ShowEnemies.Value)
        {
            // Texture pixels per panel unit. With half 91 this is 192 / 182, about 1.05.
            float pixelsPerUnit = DotTextureSize / (2 * view.HalfSize);

            // Record where each dot lands first so the rank passes below can
            // draw back to front (see the outline/fill split under the loop).
            dotSpots.Clear();
            foreach (var e in scan.Enemies)
            {
                var p = MapMath.WorldToPanel(view, e.Pos);
                // This is a square test even on the round map. The panel's round mask clips
                // whatever lands in the corners.
                if (!MapMath.IsInside(p, view.HalfSize))
                {
                    continue;
                }
                drew = true;

                // This maps the panel range -half..half onto 0..192 texture pixels. For example,
                // p.X = 0 lands on pixel 96.
                float x = (p.X + view.HalfSize) * pixelsPerUnit;
                float y = (p.Y + view.HalfSize) * pixelsPerUnit;
                // Ranks past the end of the table reuse the last radius and color.
                int rank = (int)e.Rank < RankRadius.Length ? (int)e.Rank : RankRadius.Length - 1;
                dotSpots.Add((x, y, rank));

                // Every outline first: close packs overlap their rings, and an
                // outline drawn late would sit on top of a neighbor's fill.
                var shape = EnemyMarks.ShapeOf((EnemyRank)rank);
                if (shape == EnemyShape.Circle)
                {
                    dotPixels.FillCircle(x, y, RankRadius[rank] + DotOutline, EnemyOutline);
                }
                else
                {
                    EnemyMarks.Fill(dotPixels, shape, x, y, RankRadius[rank], DotOutline, EnemyOutline);
                }
            }

            // Then the fills, lowest rank first, so the rarer enemy's mark is
            // the one drawn when both of them land on one spot.
            for (int rank = 0; rank < RankRadius.Length; rank++)
            {
                var shape = EnemyMarks.ShapeOf((EnemyRank)rank);
                foreach (var s in dotSpots)
                {
                    if (s.RankIndex != rank)
                    {
                        continue;
                    }

                    if (shape == EnemyShape.Circle)
                    {
                        dotPixels.FillCircle(s.X, s.Y, RankRadius[rank], RankColor[rank]);
                    }
                    else
                    {
                        EnemyMarks.Fill(dotPixels, shape, s.X, s.Y, RankRadius[rank], 0, RankColor[rank]);
                    }
                }
            }
        }

        // Skipped when the last upload was already blank: an idle map would
        // otherwise pay for a texture upload on every HUD frame, for nothing.
        if (!drew && dotsEmpty)
        {
            return;
        }

        SpriteFactory.Upload(dotTexture, dotPixels);
        // dotsEmpty starts false, so the first frame always uploads once. After that, only a
        // change to or from blank costs an upload.
        dotsEmpty = !drew;
    }

    private bool dotsEmpty;

    private void DrawPoi(Poi poi, MapView view, ObjectiveDiscovery discovery, ObjectivePieces objective)
    {
        if (poi.Target == null)
        {
            return;
        }

        bool isPickup = poi.Kind == PoiKind.Pickup || poi.Kind == PoiKind.Health;
        // Pickups follow ShowPickups. Every other kind, including bosses, danger and downed
        // markers, follows ShowObjectives.
        if ((isPickup ? !cfg.ShowPickups.Value : !cfg.ShowObjectives.Value))
        {
            return;
        }

        bool known = discovery.IsKnown(poi.Key);
        // Only objectives and pickups wait to be discovered. Bosses, danger and downed markers
        // always show.
        if ((poi.Kind == PoiKind.Objective || isPickup)
            && cfg.HideUndiscoveredObjectives.Value && !known)
        {
            return;
        }

        var wp = poi.Target.position;
        var p = MapMath.WorldToPanel(view, new NVector2(wp.x, wp.z));

        // A herding pillar: the white ping art tinted by its state - blue
        // while idle, green when settled right, red when settled wrong.
        if (poi.Pillar != null)
        {
            Color tint = PillarIdle;
            try
            {
                switch (poi.Pillar.state)
                {
                    case OrderObjectiveInteractableState.Completed:
                        tint = PillarCorrect;
                        break;
                    case OrderObjectiveInteractableState.Failed:
                        tint = PillarWrong;
                        break;
                    default:
                        tint = PillarIdle;
                        break;
                }
            }
            catch
            {
                // An unreadable state keeps the idle tint.
            }

            // A pillar pins to the edge only when the POI asks to be shown.
            DrawIcon(p, PillarSize, view.HalfSize, tint,
                poi.WhiteSprite != null ? poi.WhiteSprite : GameIcons.White("ui_ping_objective_order"),
                poi.Shown);
            return;
        }

        if (poi.Kind == PoiKind.Objective)
        {
            // An objective inside a zone that already draws its own icon is
            // not drawn a second time.
            if (CoveredByZone(objective, wp, discovery))
            {
                return;
            }

            var icon = GameIcons.NameOf(poi.Sprite);

            // Petrified enemies use the statue art, drawn untinted.
            bool petrified = icon == "ui_ping_objective_petrifiedenemies";
            // Petrified enemies use the statue art even when the POI has its own white sprite.
            // With no art at all, the objective falls through to the generic diamond path.
            var art = petrified ? GameIcons.Statue() : poi.WhiteSprite;
            if (art != null)
            {
                DrawIcon(p, ObjectiveIconSize, view.HalfSize,
                    petrified ? Color.white : ObjectiveTint(icon, objective), art, poi.ClampToEdge);
                return;
            }
        }

        // Pickups ride a dark disc and are only drawn while on the panel.
        if (isPickup)
        {
            // Pickups are never pinned to the edge. Off the panel they are simply not drawn.
            if (round ? !MapMath.IsInsideCircle(p, view.HalfSize) : !MapMath.IsInside(p, view.HalfSize))
            {
                return;
            }

            // Health pickups are bigger and carry the cream ring.
            bool healthPickup = poi.Kind == PoiKind.Health;
            // The inner art is 70% of the disc, 16.8 or 12.6 units. The fallback inner dot is half
            // the disc.
            float size = healthPickup ? 24 : 18;

            var pos = ToUnity(p);
            icons.Place(disc, BadgeColor, pos, size);
            if (healthPickup)
            {
                icons.Place(badgeRing, Cream, pos, size);
            }
            if (poi.Sprite != null)
            {
                icons.Place(poi.Sprite, poi.Color, pos, size * 0.7f);
            }
            else
            {
                icons.Place(disc, KindColor(poi.Kind), pos, size * 0.5f);
            }
            return;
        }

        var marker = poi.Sprite != null ? poi.Sprite : diamond;
        var tintColor = poi.Sprite != null ? poi.Color : KindColor(poi.Kind);
        // Boss POIs draw at 24 units and everything else at 20.
        float markerSize = poi.Kind == PoiKind.Boss ? 24 : 20;
        DrawPoint(marker, tintColor, p, markerSize, view.HalfSize, poi.ClampToEdge);
    }

    private void DrawPieces(ObjectivePieces objective, MapView view, ObjectiveDiscovery discovery)
    {
        bool hide = cfg.HideUndiscoveredObjectives.Value;
        foreach (var piece in objective.Pieces)
        {
            if (piece.Target == null || (hide && !discovery.IsKnown(piece.Key)))
            {
                continue;
            }

            var position = piece.Target.position;
            var p = MapMath.WorldToPanel(view, new NVector2(position.x, position.z));

            if (piece.HasGoal && !piece.Done && (!hide || discovery.IsKnown(piece.GoalKey)))
            {
                // The rest of the way to the goal as a dotted line.
                var goal = MapMath.WorldToPanel(view, piece.Goal);
                // There is one dot every 7 panel units, and both ends are left out. For example, a
                // distance of 30 gives 4 steps, so dots sit at 1/4, 2/4 and 3/4, 7.5 apart.
                // Anything under 14 units draws no dots.
                int steps = (int)(NVector2.Distance(p, goal) / GuideDotSpacing);
                for (int j = 1; j < steps; j++)
                {
                    var via = NVector2.Lerp(p, goal, j / (float)steps);
                    // Each dot is tested on its own, so a guide running off the panel is cut at
                    // the edge rather than dropped.
                    if (round ? MapMath.IsInsideCircle(via, view.HalfSize)
                        : MapMath.IsInside(via, view.HalfSize))
                    {
                        icons.Place(disc, GuideColor, ToUnity(via), GuideDotSize);
                    }
                }
            }

            bool pointed = objective.IsPointedAt(piece.Target);
            // The real icon where we know it, the generic shape where the art
            // could not be found.
            var sprite = PieceIcon(objective, piece.Target, piece.Kind);
            // A mushroom with no art still takes this path. PlaceIcon then gives it a plain disc,
            // so it never uses the fallback shape.
            if (sprite != null || piece.Kind == PieceKind.Mushroom)
            {
                DrawIcon(p, PinnedPieceSize, view.HalfSize,
                    PieceTint(piece.Kind, piece.Done), sprite, pin: pointed);
            }
            else
            {
                // This array's order has to follow PieceKind's values, since the kind is used
                // straight as the index.
                var fallback = pieceSprites[(int)piece.Kind];
                var c = piece.Done ? DonePiece : Color.white;
                if (round ? !MapMath.IsInsideCircle(p, view.HalfSize) : !MapMath.IsInside(p, view.HalfSize))
                {
                    // Only pinned to the edge when attention is asked for.
                    if (pointed)
                    {
                        DrawPoint(fallback, c, p, PinnedPieceSize, view.HalfSize, clamp: true);
                    }
                    continue;
                }

                icons.Place(fallback, c, ToUnity(p), PieceSize);
            }
        }
    }

    // The zone's own icon, tinted to its game color, standing at its center.
    private void DrawZoneIcons(ObjectivePieces objective, MapView view, ObjectiveDiscovery discovery)
    {
        bool hide = cfg.HideUndiscoveredObjectives.Value;
        foreach (var zone in objective.Zones)
        {
            // The circle draws separately and must wait too; an icon with no
            // circle under it would reveal the exact center of a hidden zone.
            if (hide && !discovery.IsKnown(zone.Key))
            {
                continue;
            }

            var sprite = GameIcons.White(zone.Icon);
            if (sprite == null)
            {
                continue;
            }

            var p = MapMath.WorldToPanel(view, zone.Center);
            DrawIcon(p, ZoneIconSize, view.HalfSize, ZoneTint(zone), sprite, pin: true);
        }
    }

    // True when the point lies in the inner half of a shown zone that draws
    // its own icon, so the objective there would double it up.
    private bool CoveredByZone(ObjectivePieces objective, Vector3 point, ObjectiveDiscovery discovery)
    {
        foreach (var zone in objective.Zones)
        {
            float dx = point.x - zone.Center.X;
            float dz = point.z - zone.Center.Y;
            // This keeps only points within half the radius: dist² <= r² / 4. For example, a zone
            // of radius 10 covers points up to 5 units from its center.
            if (dx * dx + dz * dz > zone.Radius * zone.Radius * 0.25f)
            {
                continue;
            }

            // A zone with no icon art, or one still hidden, does not count as covering, so the
            // objective's own icon is drawn instead.
            if (GameIcons.White(zone.Icon) == null || (cfg.HideUndiscoveredObjectives.Value
                && !discovery.IsKnown(zone.Key)))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    // The game's glyph for a piece - null where no art could be found,
    // leaving the fallback shape.
    private static Sprite? PieceIcon(ObjectivePieces objective, Transform? piece,
        PieceKind kind) => kind == PieceKind.Statue ? GameIcons.Statue() : objective.PieceIcon(piece, kind);

    private static Color PieceTint(PieceKind kind, bool done)
    {
        switch (kind)
        {
            case PieceKind.Crate:
                return done ? ObjectiveBlue : PushYellow;
            case PieceKind.Herd:
                // Finished herd pieces keep their blue at 45% alpha.
                return done ? WithAlpha(ObjectiveBlue, DoneAlpha) : ObjectiveBlue;
            case PieceKind.Statue:
                // The statue's own art keeps its colors with no tint over it.
                return Color.white;
            case PieceKind.Hunt:
                return HuntGold;
            default:
                return ObjectiveBlue;
        }
    }

    // The game's own per-icon colors: zones and pin art are tinted per family,
    // keyed off the name standing in for the art (see GameIcons.NameOf).
    private static Color ZoneTint(in ObjectiveZone zone)
        => zone.Icon == "ui_ping_objective_herding_zone" ? PenGreen : ObjectiveBlue;

    private static Color ObjectiveTint(string icon, ObjectivePieces objective)
    {
        return icon switch
        {
            "ui_ping_objective_sacrifice" => SacrificeRed,
            "ui_ping_objective_hunttarget" => HuntGold,
            "ui_ping_objective_clean" => objective.GooColour ?? ObjectiveBlue,
            "ui_ping_objective_herding_zone" => PenGreen,
            "ui_ping_objective_push" => PushYellow,
            _ => ObjectiveBlue,
        };
    }

    private static Color WithAlpha(Color c, float a) { c.a = a; return c; }

    // Objective counters, top center. The game's font where it can be used,
    // else cached pixel-font sprites.
    private void DrawCounters(ObjectivePieces objective, float half)
    {
        // Once the game's font has failed, the broken flag keeps every later frame on the pixel
        // font. EnsureCounterTexts grows the label list first, so index i below always has a
        // label.
        bool useFont = !gameFontBroken && GameFont.TryFind(Time.unscaledTime)
            && EnsureCounterTexts(objective.Counts.Count);
        for (int i = 0; i < counterTexts.Count; i++)
        {
            bool on = useFont && i < objective.Counts.Count;
            // Labels past the current count are switched off. The flag is only written when it
            // changes.
            if (counterTexts[i].enabled != on)
            {
                counterTexts[i].enabled = on;
            }
        }

        for (int i = 0; i < objective.Counts.Count; i++)
        {
            var count = objective.Counts[i];
            string text = $"{count.Done}/{count.Total}";
            if (useFont)
            {
                try
                {
                    DrawGameFontCounter(i, count.Kind, text, objective, half);
                    continue;
                }
                catch (Exception e)
                {
                    // There is no continue here, so this same counter falls through to the pixel
                    // font, and so do all the rest this frame.
                    useFont = false;
                    gameFontBroken = true;
                    foreach (var label in counterTexts)
                    {
                        label.enabled = false;
                    }
                    LogOnce.Error("drawing a counter in the game's font (keeping the pixel font)", e);
                }
            }

            // There is one cached sprite per distinct text, such as "3/5". A repeat count reuses
            // it.
            if (!counterSprites.TryGetValue(text, out var sprite))
            {
                var pixels = PixelFont.Render(text, CounterScale, CounterText, CounterPill, 2, 1, CounterPadLeft);
                counterSprites[text] = sprite = SpriteFactory.ToSprite(pixels, FilterMode.Point);
            }

            float width = sprite.rect.width;
            float height = sprite.rect.height;
            // Rows stack down from 12 units under the top edge, each the sprite's height plus 4
            // below the last.
            var at = new Vector2(0, half - 12 - i * (height + 4));
            icons.Place(sprite, Color.white, at, new Vector2(width, height));
            var iconAt = at + new Vector2(-width * 0.5f + CounterPadLeft + 2, 0);
            PlaceCounterIcon(iconAt, height - 2, count.Kind, objective);
        }
    }

    private void DrawGameFontCounter(int i, PieceKind kind, string text, ObjectivePieces objective, float half)
    {
        var label = counterTexts[i];
        // The width is measured only when the text changes, which spares a TextMeshPro layout pass
        // every frame.
        if (counterShown[i] != text)
        {
            counterShown[i] = text;
            label.text = text;
            counterWidth[i] = Mathf.Ceil(label.GetPreferredValues(text).x);
        }

        float textWidth = counterWidth[i];
        // Left pad 4, icon 16, gap 3, text, right pad 8. For example, a 30-unit text gives a
        // 61-unit pill. Pills are cached per whole-number width.
        int width = Mathf.CeilToInt(4 + CounterIcon + 3 + textWidth + 8);
        if (!pills.TryGetValue(width, out var pill))
        {
            pills[width] = pill = SpriteFactory.ToSprite(ShapeSprites.Pill(width, (int)CounterHeight));
        }

        var center = new Vector2(0, half - 13 - i * (CounterHeight + 4));
        float left = center.x - width * 0.5f;
        icons.Place(pill, CounterPillColor, center, new Vector2(width, CounterHeight));
        var iconAt = new Vector2(left + 4 + CounterIcon * 0.5f + 1, center.y);
        PlaceCounterIcon(iconAt, CounterIcon, kind, objective);

        var rt = label.rectTransform;
        // The label is centered in the space right after the icon, and its box is kept 2 units
        // wider than the text.
        rt.anchoredPosition = new Vector2(left + 4 + CounterIcon + 3 + textWidth * 0.5f, center.y);
        rt.sizeDelta = new Vector2(textWidth + 2, CounterHeight);
    }

    private bool EnsureCounterTexts(int count)
    {
        try
        {
            while (counterTexts.Count < count)
            {
                var go = new GameObject("Counter");
                go.transform.SetParent(counterRoot, false);
                var label = go.AddComponent<TextMeshProUGUI>();
                label.font = GameFont.Font;
                label.fontSize = CounterFontSize;
                label.color = CounterTextColor;
                label.alignment = TextAlignmentOptions.Center;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Overflow;
                label.richText = false;
                label.raycastTarget = false;
                label.enabled = false;
                counterTexts.Add(label);
                // Null never equals a real text, so the first DrawGameFontCounter always sets the
                // label. The three lists grow together and share indexes.
                counterShown.Add(null);
                counterWidth.Add(0);
            }

            return true;
        }
        catch (Exception e)
        {
            // A failure to build the labels latches the pixel font for the rest of the run.
            gameFontBroken = true;
            LogOnce.Error("making the counters in the game's font (keeping the pixel font)", e);
            return false;
        }
    }

    // A map feature, drawn only while it is on the panel.
    private void DrawFeature(IconPool pool, Sprite sprite, Color color, NVector2 world, in MapView view,
        float size, Vector2 shake = default, float tilt = 0)
    {
        var p = MapMath.WorldToPanel(view, world);
        if (round ? !MapMath.IsInsideCircle(p, view.HalfSize) : !MapMath.IsInside(p, view.HalfSize))
        {
            return;
        }

        pool.Place(sprite, color, ToUnity(p) + shake, size, tilt);
    }

    // A marker at its panel position, or, when clamped, pinned to the edge
    // with an arrow pointing its way.
    private void DrawPoint(Sprite sprite, Color color, NVector2 p, float size, float half, bool clamp)
    {
        if (round ? MapMath.IsInsideCircle(p, half) : MapMath.IsInside(p, half))
        {
            icons.Place(sprite, color, ToUnity(p), size);
            return;
        }

        if (!clamp)
        {
            return;
        }

        EdgePin(p, size, half, out var iconAt, out var arrowAt, out var angle);
        icons.Place(sprite, color, iconAt, size * 0.8f);
        icons.Place(arrow, color, arrowAt, 10, angle - 90);
    }

    private void EdgePin(NVector2 p, float size, float half, out Vector2 iconAt, out Vector2 arrowAt,
        out float angle)
    {
        NVector2 icon;
        NVector2 tip;
        if (round)
        {
            // The icon sits half its size plus 8 in from the edge, and the arrow tip sits 5 in.
            // For example, an 18-unit icon is centered 17 units inside the edge.
            MapMath.ClampToCircle(p, half, size * 0.5f + 8, out icon, out angle);
            MapMath.ClampToCircle(p, half, 5, out tip, out _);
        }
        else
        {
            MapMath.ClampToEdge(p, half, size * 0.5f + 8, out icon, out angle);
            MapMath.ClampToEdge(p, half, 5, out tip, out _);
        }

        iconAt = ToUnity(icon);
        arrowAt = ToUnity(tip);
    }

    // A white game icon tinted to its color; pinned to the edge when asked.
    private void DrawIcon(NVector2 p, float size, float half, Color color, Sprite? white, bool pin)
    {
        if (round ? MapMath.IsInsideCircle(p, half) : MapMath.IsInside(p, half))
        {
            PlaceIcon(ToUnity(p), size, color, white);
            return;
        }

        if (!pin)
        {
            return;
        }

        EdgePin(p, size, half, out var iconAt, out var arrowAt, out var angle);
        PlaceIcon(iconAt, size * 0.8f, color, white);
        // White-tinted pins get a cream arrow. Faded tints, such as a finished herd piece at 0.45,
        // get a fully opaque arrow.
        icons.Place(arrow, color == Color.white ? Cream : WithAlpha(color, 1), arrowAt, 10, angle - 90);
    }

    private void PlaceIcon(Vector2 at, float size, Color color, Sprite? white)
    {
        if (white == null)
        {
            icons.Place(disc, color, at, size * 0.6f);
            return;
        }

        icons.Place(white, color, at, Fit(white, size));
    }

    private void PlaceCounterIcon(Vector2 at, float size, PieceKind kind, ObjectivePieces objective)
    {
        var sprite = PieceIcon(objective, null, kind);
        if (sprite != null || kind == PieceKind.Mushroom)
        {
            PlaceIcon(at, size, PieceTint(kind, false), sprite);
            return;
        }

        icons.Place(pieceSprites[(int)kind], Color.white, at, size);
    }

    private Vector2 Fit(Sprite sprite, float size)
    {
        // This is keyed by the native pointer, so different wrapper objects for one sprite share
        // an entry.
        if (!spriteAspect.TryGetValue(sprite.Pointer, out var aspect))
        {
            var rect = sprite.rect;
            // The longest side is floored at 1 so a zero-size rect cannot divide by zero. For
            // example, 32x16 gives (1, 0.5), so the longer side always equals the requested size.
            float longest = Mathf.Max(1, Mathf.Max(rect.width, rect.height));
            aspect = new Vector2(rect.width / longest, rect.height / longest);
            spriteAspect[sprite.Pointer] = aspect;
        }

        return aspect * size;
    }

    private static Color KindColor(PoiKind kind)
    {
        switch (kind)
        {
            case PoiKind.Boss:
                return BossColor;
            case PoiKind.Downed:
                return DownedColor;
            case PoiKind.Danger:
                return DangerColor;
            case PoiKind.Pickup:
                return PickupColor;
            case PoiKind.Health:
                return HealthColor;
            default:
                return ObjectiveColor;
        }
    }

    // Re-applies shape, size and corner only when one of them has changed.
    private void ApplyLayout()
    {
        var shape = cfg.Shape.Value;
        float size = cfg.Size.Value;
        float margin = cfg.Margin.Value;
        float bottomOffset = cfg.BottomOffset.Value;
        var corner = cfg.Corner.Value;
        // The lift is compared as well, so while the map slides clear of the game's HUD the layout
        // is reapplied on each frame the lift moves.
        if (shape == lastShape && size == lastSize && margin == lastMargin
            && bottomOffset == lastBottomOffset && corner == lastCorner && lift == lastLift)
        {
            return;
        }

        lastShape = shape;
        lastSize = size;
        lastMargin = margin;
        lastBottomOffset = bottomOffset;
        lastCorner = corner;
        lastLift = lift;

        round = shape == MapShape.Round;
        frameImg.enabled = !round;
        panelImg.sprite = round ? roundShape : null;
        roundMask.enabled = round;
        squareMask.enabled = !round;
        bezel.enabled = round;
        // The round panel sits inside the bezel by 5% of the size, less one, but never under 1.
        // For example, size 200 gives an inset of 9, and size 20 gives max(1, 0) = 1. The square
        // panel only clears the 2-unit frame border.
        panelInset = round ? Mathf.Max(1, size * 0.05f - 1) : SquareBorder;
        UiBuilder.Stretch(panel, panelInset);

        bool right = corner == ScreenCorner.TopRight || corner == ScreenCorner.BottomRight;
        bool top = corner == ScreenCorner.TopLeft || corner == ScreenCorner.TopRight;
        var anchor = new Vector2(right ? 1 : 0, top ? 1 : 0);
        frame.anchorMin = anchor;
        frame.anchorMax = anchor;
        frame.pivot = anchor;
        // A top corner moves down by the lift and a bottom corner moves up, so the lift always
        // moves the map away from its own screen edge. For example, bottom-left with margin 20,
        // offset 30 and lift 40 gives y = 90.
        frame.anchoredPosition = new Vector2(right ? -margin : margin,
            top ? -(margin + lift) : margin + bottomOffset + lift);
        frame.sizeDelta = new Vector2(size, size);
    }

    // Where the map sits on screen, in pixels, before any lift.
    private ScreenBox HomeScreenBox(out bool bottom)
    {
        var corner = cfg.Corner.Value;
        bool right = corner == ScreenCorner.TopRight || corner == ScreenCorner.BottomRight;
        bottom = corner == ScreenCorner.BottomLeft || corner == ScreenCorner.BottomRight;
        float scale = Mathf.Max(0.01f, canvas.scaleFactor);
        float size = cfg.Size.Value * scale;
        float margin = cfg.Margin.Value * scale;
        // The bottom offset only applies to bottom corners, which matches ApplyLayout.
        float bottomMargin = (cfg.Margin.Value + cfg.BottomOffset.Value) * scale;
        float width = Screen.width;
        float height = Screen.height;
        // This is in real screen pixels, so every reference size is multiplied by the canvas
        // scale. For example, at scale 2, top-right, size 200, margin 20 and a width of 3840, x =
        // 3840 - 40 - 400 = 3400.
        float x = right ? width - margin - size : margin;
        float y = bottom ? bottomMargin : height - margin - size;
        return new ScreenBox(x, y, x + size, y + size);
    }

    private static Vector2 ToUnity(NVector2 v) => new(v.X, v.Y);

    // Every icon is actual in-game UI art: the game's pixel glyphs where the
    // HUD wears them, its crisp pings for the objective pins (see GameIcons).
    private static readonly Color PillarIdle = ObjectiveBlue;
    private static readonly Color PillarCorrect = new(0.36f, 0.95f, 0.45f);
    private static readonly Color PillarWrong = new(1, 0.32f, 0.30f);

    // The counters read as cream numbers in a dark pill.
    private static readonly Color CounterPillColor = new(24f / 255, 24f / 255, 26f / 255, 0.92f);
    private static readonly Color CounterTextColor = new(253f / 255, 248f / 255, 206f / 255, 1);
    private static readonly Rgba CounterText = new(253, 248, 206, 255);
    private static readonly Rgba CounterPill = new(24, 24, 26, 235);

    // The pixel-font counters render at 2x scale.
    private const float CounterFontSize = 15;
    private const float CounterHeight = 18;
    private const float CounterIcon = 16;
    private const float PieceSize = 15;
    private const float CrosshairSize = 26;
    private const int CounterScale = 2;
    private const int CounterPadLeft = 6;

    // Fallback glyphs for pieces without game art, indexed by piece kind.
    private readonly Sprite[] pieceSprites;
    private static readonly Color DonePiece = new(1, 1, 1, DoneAlpha);

    private readonly Sprite crosshair;

    // Teammates who are down draw as a ghost.
    private readonly Sprite ghost;
    private const float GhostSize = 16;

    // Enemy marks, indexed by EnemyMarks' shapes.
    private readonly Sprite[] enemyMarks;

    private readonly Sprite roundShape;

    private readonly Sprite disc;
    private readonly Sprite ring;
    private readonly Sprite arrow;
    private readonly Sprite diamond;
    private readonly Sprite badgeRing;
    private readonly Sprite burst;
    private readonly Sprite burstErupting;
    private readonly Sprite burstSpent;
    private readonly Sprite portal;
    private readonly Sprite tornado;
    private const float GeyserSize = 16;
    private const float SpentGeyserSize = 14;
    private const float EruptingGeyserSize = 19;
    private const float PortalSize = 18;
    private const float TornadoSize = 18;
    private const float PillarSize = 18;
    private readonly Sprite boss;
    private readonly Image frameImg;
    private readonly Image panelImg;
    private readonly Image bezel;
    private readonly RectMask2D squareMask;
    private readonly Mask roundMask;
    private readonly CanvasGroup group;
    private readonly RawImage layout;
    private readonly IconPool zones;
    private readonly IconPool icons;
    private readonly RectTransform counterRoot;
    private bool gameFontBroken;
    private const float ZoneRingAlpha = 0.9f;
    private const float ZoneFillAlpha = 0.15f;
    private const float DoneAlpha = 0.45f;

    private BakedMap? map;
    private bool round;
    private float lift;
    private readonly Image you;
    private readonly Canvas canvas;
    private const float HudGap = 8;

    // The most it will ever lift, as a share of the 1080 reference height.
    private const float MaxHudMoveShare = 0.45f;
    private bool visible = true;
    private float panelInset = SquareBorder;
    private float lastSize = -1;
    private float lastMargin = -1;
    private float lastBottomOffset = -1;
    private float lastLift = -1;
    private readonly HudAvoider hud = new();
    /// <summary>
    /// These start at -1 so the first ApplyLayout call normally finds a change and applies it.
    /// </summary>
    private ScreenCorner lastCorner = (ScreenCorner)(-1);
    private MapShape lastShape = (MapShape)(-1);

    // The enemy dot texture and where this frame's dots land.
    private readonly PixelBuffer dotPixels = new(DotTextureSize, DotTextureSize);
    /// <summary>
    /// RankIndex is already clamped to the table's length.
    /// </summary>
    private readonly List<(float X, float Y, int RankIndex)> dotSpots = new();
    private readonly Texture2D dotTexture;

    // Counters use the game's font where it can be found, one text component
    // per entry; otherwise pixel-font sprites cached per text.
    private readonly Dictionary<string, Sprite> counterSprites = new();
    private readonly List<TextMeshProUGUI> counterTexts = new();
    private readonly List<string> counterShown = new();
    private readonly List<float> counterWidth = new();
    private readonly Dictionary<int, Sprite> pills = new();

    // Fit() memo: Sprite.rect is a native crossing and UI sprites never
    // change size, so the ratio is computed once per distinct sprite.
    private readonly Dictionary<IntPtr, Vector2> spriteAspect = new();
}
