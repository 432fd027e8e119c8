namespace DesktopGalleonReborn.Game.Battle;

/// <summary>
/// The eight compass directions the battle wind blows toward, clockwise from North; callers cast it by number.
/// </summary>
public enum BattleWindDirection
{
    North,
    NorthEast,
    East,
    SouthEast,
    South,
    SouthWest,
    West,
    NorthWest
}
