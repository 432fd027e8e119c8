namespace DesktopGalleonReborn.Game.Battle;

/// <summary>
/// Cannon power-up the player's ship carries; None is the default.
/// </summary>
public enum PlayerCannonPowerUp
{
    None,
    Golden,
    Fire,
    Double,
    Ghost
}
