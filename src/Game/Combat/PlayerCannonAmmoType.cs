namespace DesktopGalleonReborn.Game.Combat;

/// <summary>
/// Ammunition of a player cannonball; Regular is the default.
/// </summary>
public enum PlayerCannonAmmoType
{
    Regular,
    Golden,
    Fire,
    Ghost,
    Double
}
