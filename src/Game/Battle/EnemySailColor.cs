namespace DesktopGalleonReborn.Game.Battle;

/// <summary>
/// Sail colour of an enemy ship.
/// </summary>
public enum EnemySailColor
{
    White,
    Black,
    Red
}
