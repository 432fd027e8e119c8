/*
 * Checks battle rules on game objects alone, with no forms: the random part of PushAwayFrom, the
 * player's hull after standard enemy hits, and the enemy list of Port Royal battle 1.
 */
using DesktopGalleonReborn.Game.Battle;

namespace DesktopGalleonReborn.Tests;

public class BattleRulesTests
{
    [Fact]
    public void PushAwayFromAddsARandomBounceWithinItsBound()
    {
        var speeds = new List<float>();

        for (int i = 0; i < 40; i++)
        {
            var ship = new EnemyShip(
                EnemyShip.EnemyShipType.Interceptor,
                EnemySailColor.White,
                new Size(1920, 1080),
                new PointF(500, 500));

            // The fixed push moves X by exactly 5. The random bounce gives a velocity from 0 to
            // 4.25, and across 40 ships it must spread by more than 0.5.
            ship.PushAwayFrom(1f, 0f, 5f, randomPushStrength: 4.25f);

            Assert.Equal(505f, ship.Position.X);
            speeds.Add(ship.Velocity.X);
        }

        Assert.All(speeds, speed => Assert.InRange(speed, 0f, 4.25f));
        Assert.True(speeds.Max() - speeds.Min() > 0.5f);
    }

    [Fact]
    public void SixStandardHitsEmptyAFullHullAndFiveDoNot()
    {
        var session = new BattleSession(BattleWindDirection.North);

        for (int i = 0; i < 5; i++)
        {
            // Five hits leave more than 1 hull; the sixth brings it to exactly 0.
            session.DamagePlayer(BattleSession.StandardEnemyCannonDamage);
        }

        Assert.True(session.PlayerHull > 1f);
        session.DamagePlayer(BattleSession.StandardEnemyCannonDamage);
        Assert.Equal(0f, session.PlayerHull);
    }

    [Fact]
    public void EncounterBuildsItsSpawnDefinitions()
    {
        BattleEncounter encounter = BattleEncounter.CreatePortRoyalBattle1();

        EnemySpawnDefinition first = encounter.EnemyDefinitions[0];

        Assert.Equal(3, encounter.EnemyCount);
        Assert.Equal(EnemyShip.EnemyShipType.Interceptor, first.ShipType);
        Assert.Equal(EnemySailColor.White, first.SailColor);
        Assert.Equal(EnemySpawnCondition.Immediately, first.SpawnCondition);
        Assert.Equal(EnemySpawnCondition.PreviousEnemyDestroyed, encounter.EnemyDefinitions[1].SpawnCondition);
        Assert.Equal(0.25f, first.PreviousEnemyHullThreshold);
    }
}
