/*
 * Immutable description of one enemy to spawn: its type, sail color, spawn condition and a hull
 * fraction for the previous enemy, stored within 0..1 with a default of 0.25.
 */
using System;

namespace DesktopGalleonReborn.Game.Battle
{
    public sealed class EnemySpawnDefinition
    {
        public EnemyShip.EnemyShipType ShipType { get; }

        public EnemySailColor SailColor { get; }

        public EnemySpawnCondition SpawnCondition { get; }

        public float PreviousEnemyHullThreshold { get; }

        public EnemySpawnDefinition(
            EnemyShip.EnemyShipType enemyType,
            EnemySailColor sailColor,
            EnemySpawnCondition spawnCondition,
            float previousEnemyHullThreshold = 0.25f,
            float spawnDelaySeconds = 0.0f)
        {
            ShipType = enemyType;
            SailColor = sailColor;
            SpawnCondition = spawnCondition;
            // Out-of-range values are clamped, so 1.5 becomes 1 and -0.2 becomes 0.
            PreviousEnemyHullThreshold = Math.Clamp(
                previousEnemyHullThreshold,
                0.0f,
                1.0f);
        }
    }
}
