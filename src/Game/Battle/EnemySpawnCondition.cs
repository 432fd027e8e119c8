namespace DesktopGalleonReborn.Game.Battle;

/// <summary>
/// When a queued enemy of an encounter enters the battle.
/// </summary>
public enum EnemySpawnCondition
{
    Immediately,
    PreviousEnemyDestroyed,
    PreviousEnemyLowHull,
    AnyEnemyDestroyed,
    LastRemainingEnemyLowHull,
    AnyActiveEnemyLowHullOrDestroyed,
    GhostShipOrPreviousEnemyLowHull
}
