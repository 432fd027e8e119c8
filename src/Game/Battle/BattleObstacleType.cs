namespace DesktopGalleonReborn.Game.Battle;

/// <summary>
/// Kind of hazard placed on the battle sea.
/// </summary>
public enum BattleObstacleType
{
    StormCloud,
    SpinningBarrel
}
