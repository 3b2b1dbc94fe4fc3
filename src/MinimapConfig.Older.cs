/*
 * Declares the minimap's settings as BepInEx config entries, grouped into the General, Layout,
 * Look, View, Layers and Debug sections of the config file. The constructor binds each entry once
 * against the given ConfigFile. A value already saved in the file is used as is, and the default
 * given here fills in any entry the file lacks. Other code reads each entry's Value, and one entry
 * gets a one-off default migration right after it is bound.
 */
using BepInEx.Configuration;

namespace SpellBrigadeMinimap;

// The minimap's settings, bound to the BepInEx config file.
internal sealed class MinimapConfig
{
    /// <summary>
    /// The fields are readonly and set only in the constructor. Holding the entries rather than
    /// copies of their values lets readers see any later change to an entry's Value.
    /// </summary>
    public readonly ConfigEntry<bool> Enabled;
    /// <summary>
    /// The three key settings are kept as plain strings, and nothing here checks that a name is a
    /// valid key.
    /// </summary>
    public readonly ConfigEntry<string> ToggleKey;
    public readonly ConfigEntry<string> ZoomInKey;
    public readonly ConfigEntry<string> ZoomOutKey;
    /// <summary>
    /// Enum-typed entries such as this one are written to the file by the enum member's name.
    /// </summary>
    public readonly ConfigEntry<ScreenCorner> Corner;
    public readonly ConfigEntry<MapShape> Shape;
    public readonly ConfigEntry<MapStyle> Style;
    public readonly ConfigEntry<bool> HighlightObstacles;
    public readonly ConfigEntry<bool> TrimOutsideArena;
    public readonly ConfigEntry<bool> PaintFromGameView;
    public readonly ConfigEntry<bool> LiftDarkGround;
    public readonly ConfigEntry<string> ObstacleKeywords;
    public readonly ConfigEntry<string> TintKeywords;
    /// <summary>
    /// Each float entry below is bound with an AcceptableValueRange, which BepInEx uses to clamp
    /// the value into that range. Each range covers only its own entry, and no relation between
    /// entries is checked here.
    /// </summary>
    public readonly ConfigEntry<float> Size;
    public readonly ConfigEntry<float> Margin;
    public readonly ConfigEntry<float> BottomOffset;
    public readonly ConfigEntry<float> Opacity;
    public readonly ConfigEntry<float> Radius;
    public readonly ConfigEntry<float> MinRadius;
    public readonly ConfigEntry<float> MaxRadius;
    public readonly ConfigEntry<float> BigEnemyHealth;
    public readonly ConfigEntry<float> HeavyEnemyHealth;
    public readonly ConfigEntry<bool> RotateWithCamera;
    public readonly ConfigEntry<bool> AvoidGameHud;
    public readonly ConfigEntry<bool> ShowEnemies;
    public readonly ConfigEntry<bool> ShowObjectives;
    public readonly ConfigEntry<bool> ShowPickups;
    public readonly ConfigEntry<bool> ShowTeammates;
    public readonly ConfigEntry<bool> ShowMoreEvents;
    public readonly ConfigEntry<bool> ShowMapFeatures;
    public readonly ConfigEntry<bool> HideUndiscoveredObjectives;
    public readonly ConfigEntry<bool> SaveDebugImages;

    /// <summary>
    /// Each Bind call is identified by its section and key pair, not by its position in this
    /// constructor. Renaming either one makes BepInEx treat it as a new entry with the default
    /// value, and the value users had saved under the old name is no longer read.
    /// </summary>
    public MinimapConfig(ConfigFile f)
    {
        Enabled = f.Bind("General", "Enabled", true, "Show the minimap during runs.");
        ToggleKey = f.Bind("General", "ToggleKey", "M", "Key that hides or shows the minimap (Unity Input System key name, e.g. M, Tab, F6).");
        ZoomInKey = f.Bind("General", "ZoomInKey", "Equals", "Key that zooms in.");
        ZoomOutKey = f.Bind("General", "ZoomOutKey", "Minus", "Key that zooms out.");

        Corner = f.Bind("Layout", "Corner", ScreenCorner.BottomRight, "Screen corner for the minimap.");
        Shape = f.Bind("Layout", "Shape", MapShape.Round, "Round or square minimap.");
        Style = f.Bind("Look", "Style", MapStyle.Pixelated, "Pixelated: a pixel-art picture of the level itself, taken at the start of each run. Flat: plain colours for ground and obstacles.");
        HighlightObstacles = f.Bind("Look", "HighlightObstacles", true, "Pixelated style: draw a rim around obstacles (rocks, trees, walls) so they stand out.");
        TrimOutsideArena = f.Bind("Look", "TrimOutsideArena", true, "Hide the ground beyond the arena's walls (where enemies come from). Turn off if a map loses parts it shouldn't.");
        PaintFromGameView = f.Bind("Look", "PaintFromGameView", false, "Experimental: recolour the minimap every few seconds with what the game camera shows. Off by default: the map keeps changing while you play.");
        // The keyword list is one comma-separated string, and this class does not split it. Per
        // its description, a word only counts for scenery at least 1 unit tall.
        ObstacleKeywords = f.Bind("Look", "ObstacleKeywords", "rock,boulder,border,wall,cliff,pillar,stone,volcano,vulcano", "Scenery at least 1 unit tall whose material, mesh or object name contains one of these words is drawn as an obstacle (things you can't walk through), even if the game keeps its collider elsewhere. Pebbles, grass, bushes, flowers and trees never count. Comma-separated.");
        LiftDarkGround = f.Bind("Look", "LiftDarkGround", true, "Pixelated style: brighten the darkest patches of ground toward the map's lighter ground, so only obstacles are near-black. Helps on the fire and astral maps.");
        TintKeywords = f.Bind("Look", "TintKeywords", "deathbush:962434", "Pixelated style: scenery whose material, mesh or object name contains the word is coloured on the map, as word:RRGGBB. Comma-separated (e.g. deathbush:962434).");
        // This runs after binding, so it compares against the value actually loaded from the file.
        // Only a user who still has the exact earlier default gets the new one. Any edited list,
        // even one that pairs deathbush with another colour or adds more words, is left as is.
        if (TintKeywords.Value == "deathbush:C8343C")
            TintKeywords.Value = "deathbush:962434"; // replace the earlier default with the current one
        // The default is 220 pixels at 1080p, within 100 to 600. A saved value of 700 would be
        // clamped to 600.
        Size = f.Bind("Layout", "Size", 220f, new ConfigDescription("Side length in pixels at 1080p.", new AcceptableValueRange<float>(100f, 600f)));
        Margin = f.Bind("Layout", "Margin", 16f, new ConfigDescription("Gap from the screen edges in pixels at 1080p.", new AcceptableValueRange<float>(0f, 200f)));
        // This only adds to Margin when the map sits in a bottom corner. With the defaults, that
        // gives 16 pixels at the sides and 16 plus 30 below.
        BottomOffset = f.Bind("Layout", "BottomOffset", 30f, new ConfigDescription("Extra gap below the minimap in a bottom corner, so it sits above the game's text bar (pixels at 1080p).", new AcceptableValueRange<float>(0f, 400f)));
        AvoidGameHud = f.Bind("Layout", "AvoidGameHud", true, "Move the minimap out of the way of the game's HUD in its corner (collected artifacts, the revive counter, other mods' panels), and back when they're gone.");
        Opacity = f.Bind("Layout", "Opacity", 0.85f, new ConfigDescription("Opacity of the whole minimap.", new AcceptableValueRange<float>(0.2f, 1f)));

        // Radius 40 is only the zoom a run starts with. MinRadius is clamped to 5..500 and
        // MaxRadius to 5..1000, each on its own, so these bounds do not keep MinRadius below
        // MaxRadius or Radius between them.
        Radius = f.Bind("View", "Radius", 40f, new ConfigDescription("World units shown from the center to the edge when a run starts.", new AcceptableValueRange<float>(5f, 500f)));
        MinRadius = f.Bind("View", "MinRadius", 15f, new ConfigDescription("Closest zoom (world units).", new AcceptableValueRange<float>(5f, 500f)));
        MaxRadius = f.Bind("View", "MaxRadius", 120f, new ConfigDescription("Farthest zoom (world units).", new AcceptableValueRange<float>(5f, 1000f)));
        RotateWithCamera = f.Bind("View", "RotateWithCamera", true, "Turn the map so up on the minimap is up on screen. Off = world-fixed.");

        ShowEnemies = f.Bind("Layers", "ShowEnemies", true, "Enemies by rank: red circles for the swarm, orange triangles for bigger ones, pink squares for heavy ones, purple stars for mini-bosses (elites, the Hydra's healers, the Hoarder); bosses get their own icon.");
        // With the defaults of 3 and 8, and a swarm base health of 10, the description means that
        // an enemy with base health 30 is drawn orange and one with 80 is drawn as a pink square.
        BigEnemyHealth = f.Bind("Layers", "BigEnemyHealth", 3f, new ConfigDescription("An enemy is drawn as a bigger (orange) one when its base health is at least this many times that of the swarm (the weakest common enemy).", new AcceptableValueRange<float>(1.5f, 50f)));
        // The two ranges overlap (1.5 to 50 and 2 to 100), so the bounds alone do not keep this
        // value above BigEnemyHealth, as the description asks.
        HeavyEnemyHealth = f.Bind("Layers", "HeavyEnemyHealth", 8f, new ConfigDescription("An enemy is drawn as a heavy one (pink square) when its base health is at least this many times that of the swarm. Should be more than BigEnemyHealth.", new AcceptableValueRange<float>(2f, 100f)));
        ShowObjectives = f.Bind("Layers", "ShowObjectives", true, "Objectives, the boss, downed teammates and danger pings.");
        ShowPickups = f.Bind("Layers", "ShowPickups", true, "Artifact, health and magnet pickups the game points at.");
        ShowTeammates = f.Bind("Layers", "ShowTeammates", true, "Other players.");
        ShowMoreEvents = f.Bind("Layers", "ShowMoreEvents", true, "MoreEvents targets and zones (only when MoreEvents is installed).");
        ShowMapFeatures = f.Bind("Layers", "ShowMapFeatures", true, "Geysers on the ice map (yellow bursts), tornadoes on the fire map (following them as they move) and teleport portals (bright when open).");
        // This defaults to true, so pieces and pickups stay hidden until they have been
        // discovered, unless a user turns it off.
        HideUndiscoveredObjectives = f.Bind("Layers", "HideUndiscoveredObjectives", true, "Only show an objective, each of its pieces (every mushroom, object to push, llama, statue and hunt target on its own), its zone or pen, and each pickup (artifacts, magnets, potions), once someone in the party has had it on screen, or once the game points at it from the edge of the screen. Discoveries are shared with other players who run this mod, through the host.");

        // This is off by default. As the description states, turning it on writes PNG files on
        // every run.
        SaveDebugImages = f.Bind("Debug", "SaveDebugImages", false, "Save the level picture, the game-view colour sample and the finished minimap as PNGs in BepInEx/minimap-debug each run.");
    }
}
