/*
 * Immutable result of a ship collision test: whether the ships overlap, a normal direction and a
 * penetration depth, the same kinds of values that EnemyShip.PushAwayFrom takes.
 */
namespace DesktopGalleonReborn.Game.Battle
{
    public readonly struct ShipCollisionResult
    {
        public bool IsColliding { get; }

        public float NormalX { get; }
        public float NormalY { get; }

        public float Penetration { get; }

        public ShipCollisionResult(
            bool isColliding,
            float normalX,
            float normalY,
            float penetration)
        {
            IsColliding = isColliding;
            NormalX = normalX;
            NormalY = normalY;
            Penetration = penetration;
        }

        /// <summary>
        /// Builds a new non-colliding value with a zero normal and zero penetration on every
        /// access.
        /// </summary>
        public static ShipCollisionResult None =>
            new ShipCollisionResult(false, 0.0f, 0.0f, 0.0f);
    }
}
