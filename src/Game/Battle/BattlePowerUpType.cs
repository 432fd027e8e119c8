namespace DesktopGalleonReborn.Game.Battle;

/// <summary>
/// Kind of pickup that floats up during a battle.
/// </summary>
public enum BattlePowerUpType
{
    Gold,
    Life,
    WindBoost,
    WindDirection,
    Defense1,
    Defense2,
    Defense3,
    Health1,
    Health2,
    Health3,
    DoubleDamage,
    GoldenCannons,
    FireCannons,
    GhostCannons
}
