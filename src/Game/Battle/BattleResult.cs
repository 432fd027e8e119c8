namespace DesktopGalleonReborn.Game.Battle;

/// <summary>
/// Outcome of a battle session.
/// </summary>
public enum BattleResult
{
    InProgress,
    Victory,
    Defeat
}
