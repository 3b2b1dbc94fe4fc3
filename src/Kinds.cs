/*
 * The plug-in's enumerations: the settings users pick from in the config file, and the kinds and
 * states the scanner hands to the view and to discovery.
 */
namespace SpellBrigadeMinimap;

internal enum ScreenCorner { TopLeft, TopRight, BottomLeft, BottomRight }

internal enum MapShape { Round, Square }

/// <summary>The config file stores these names, so renaming one resets users' choice.</summary>
internal enum MapStyle { Pixelated, Flat }

internal enum EdgePointerMode { GameOnly, Objectives, Everything }

internal enum PoiKind { Objective, Boss, Downed, Danger, Health, Pickup }

/// <summary>MinimapView indexes its piece sprites by this, so the order is theirs.</summary>
internal enum PieceKind { Mushroom, Crate, Herd, Statue, Hunt }

internal enum FeatureKind { Portal }

internal enum GeyserState { Idle, Erupting, Recharging }

/// <summary>
/// Ordered from quiet to busy: where two glyphs share a spot, the larger value is shown.
/// </summary>
internal enum GlyphState { Inactive, Collected, Idle, Next, Charging, Working }
