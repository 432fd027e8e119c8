/*
 * Pairs one spawn definition with the enemy ship built from it and the overlay form that shows it.
 * All three are fixed for the object's lifetime.
 */
namespace DesktopGalleonReborn.Game.Battle;

public sealed class ActiveEnemy
{
    public EnemySpawnDefinition Definition { get; }

    public EnemyShip Ship { get; }

    public EnemyShipOverlayForm Overlay { get; }

    public ActiveEnemy(
        EnemySpawnDefinition definition,
        EnemyShip ship,
        EnemyShipOverlayForm overlay)
    {
        Definition = definition;
        Ship = ship;
        Overlay = overlay;
    }
}
