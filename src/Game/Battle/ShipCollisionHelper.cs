using System;
using System.Drawing;

namespace DesktopGalleonReborn.Game.Battle;

/// <summary>
/// Performs collision tests between battle ships and projectiles.
///
/// Ships are represented by a hull-only collision capsule rather than the
/// transparent PNG bounding box. The capsule is:
///
///   • aligned to the ship's heading;
///   • narrower than the rendered sprite;
///   • centred on the ship's middle;
///   • intentionally misshapen so it excludes the transparent front/rear
///     corners of the PNG's tall white rotation box.
///
/// Ship-to-ship collisions are capsule-versus-capsule collisions. Projectile
/// collisions are point-versus-capsule collisions.
/// </summary>
public static class ShipCollisionHelper
{
    // The visible hull of the boat, not the tall white rotation box.
    //
    // Length controls how much of the PNG's front-to-back bounding box is used.
    // Width controls how fat the collision capsule is.
    private const float HullLengthScale = 0.62f;
    /// <summary>
    /// With a 100 by 200 sprite, the hull is 124 long and 34 wide, giving a radius of 17 and a
    /// spine half-length of 45.
    /// </summary>
    private const float HullWidthScale = 0.34f;

    /// <summary>
    /// Tests collision between two ships.
    ///
    /// Finds the closest points between the two hull segments. If the distance
    /// between those closest points is less than the two-ship separation bound,
    /// the hulls are joined.
    ///
    /// The returned direction is the normal used to separate the first ship from
    /// the second ship. The second ship should receive the opposite of that
    /// direction. The returned penetration is the amount of overlap
    /// that must be removed by physically moving one or both ships away from the
    /// join.
    /// </summary>
    public static ShipCollisionResult TestShipCollision(
        PointF firstPosition,
        float firstHeading,
        SizeF firstSpriteSize,
        PointF secondPosition,
        float secondHeading,
        SizeF secondSpriteSize)
    {
        // Both capsules come from the same sprite-to-hull mapping, so ships of equal size always
        // get equal capsules whatever their headings.
        GetHullCapsule(
            firstPosition,
            firstHeading,
            firstSpriteSize,
            out PointF firstHullStart,
            out PointF firstHullEnd,
            out float firstHullRadius);

        GetHullCapsule(
            secondPosition,
            secondHeading,
            secondSpriteSize,
            out PointF secondHullStart,
            out PointF secondHullEnd,
            out float secondHullRadius);

        // The contact test reduces to the distance between the two spines, because each capsule is
        // its spine widened by its radius.
        FindClosestPointsBetweenSegments(
            firstHullStart,
            firstHullEnd,
            secondHullStart,
            secondHullEnd,
            out PointF firstClosestPoint,
            out PointF secondClosestPoint);

        float collisionX = secondClosestPoint.X - firstClosestPoint.X;
        float collisionY = secondClosestPoint.Y - firstClosestPoint.Y;
        float distanceSquared = (collisionX * collisionX) + (collisionY * collisionY);
        float separationBound = firstHullRadius + secondHullRadius;

        // Squared values are compared so that no square root is taken for the common case of ships
        // that are apart. Exactly touching capsules count as apart.
        if (distanceSquared >= (separationBound * separationBound))
            return ShipCollisionResult.None;

        float distance = MathF.Sqrt(distanceSquared);
        float directionX;
        float directionY;

        // Below this distance the spines cross or meet, and dividing by the distance would give an
        // unstable or infinite normal.
        if (distance > 0.001f)
        {
            directionX = collisionX / distance;
            directionY = collisionY / distance;
        }
        else
        {
            // When the spines touch, the centre-to-centre direction still pushes the ships apart
            // in a sensible way.
            float fallbackX = secondPosition.X - firstPosition.X;
            float fallbackY = secondPosition.Y - firstPosition.Y;
            float fallbackLength = MathF.Sqrt((fallbackX * fallbackX) + (fallbackY * fallbackY));

            if (fallbackLength > 0.001f)
            {
                directionX = fallbackX / fallbackLength;
                directionY = fallbackY / fallbackLength;
            }
            else
            {
                // Ships sharing one centre still need a unit normal, so an arbitrary +X axis is
                // used and callers never receive a zero direction.
                directionX = 1f;
                directionY = 0f;
            }
        }

        // This is always positive here. For example, radii 17 and 17 with spines 20 apart give an
        // overlap of 14.
        float penetration = separationBound - distance;

        return new ShipCollisionResult(
            true,
            directionX,
            directionY,
            penetration);
    }

    /// <summary>
    /// Tests whether a projectile has struck a ship's hull.
    ///
    /// The ship is represented by a narrow, heading-aligned capsule inside the
    /// hull, so the hit target is neither circular nor bounding-box based.
    /// </summary>
    public static bool TestProjectileCollision(
        PointF projectilePosition,
        PointF shipPosition,
        float shipHeading,
        SizeF shipSize)
    {
        // Heading 0 points up on screen, matching the mapping used by GetHullCapsule.
        float forwardRadians = (shipHeading - 90f) * MathF.PI / 180f;
        float forwardX = MathF.Cos(forwardRadians);
        float forwardY = MathF.Sin(forwardRadians);

        // These ratios differ from HullWidthScale and HullLengthScale, and hullWidth is used as a
        // full radius here, so the projectile target is not the same shape as the ship-to-ship
        // capsule.
        float hullWidth = shipSize.Width * 0.27f;
        float hullLength = MathF.Max(hullWidth, shipSize.Height * 0.42f);
        // For a 100 by 200 sprite, the width is 27, the length is 84, and the half-length is 57. A
        // zero half-length turns the capsule into a circle.
        float segmentHalfLength = MathF.Max(0f, hullLength - hullWidth);

        PointF hullStart = new(
            shipPosition.X - (forwardX * segmentHalfLength),
            shipPosition.Y - (forwardY * segmentHalfLength));

        PointF hullEnd = new(
            shipPosition.X + (forwardX * segmentHalfLength),
            shipPosition.Y + (forwardY * segmentHalfLength));

        float segmentX = hullEnd.X - hullStart.X;
        float segmentY = hullEnd.Y - hullStart.Y;
        float segmentLengthSquared = (segmentX * segmentX) + (segmentY * segmentY);
        float projectedAmount = 0f;

        // A segment of almost zero length would cause a division by near zero, so the hull start
        // point is used on its own instead.
        if (segmentLengthSquared > 0.0001f)
        {
            projectedAmount =
                (((projectilePosition.X - hullStart.X) * segmentX)
                + ((projectilePosition.Y - hullStart.Y) * segmentY))
                / segmentLengthSquared;

            // Clamping keeps the closest point on the spine, so the rounded ends are measured from
            // the endpoints.
            projectedAmount = Math.Clamp(projectedAmount, 0f, 1f);
        }

        float closestX = hullStart.X + (segmentX * projectedAmount);
        float closestY = hullStart.Y + (segmentY * projectedAmount);

        float deltaX = projectilePosition.X - closestX;
        float deltaY = projectilePosition.Y - closestY;
        float distanceSquared = (deltaX * deltaX) + (deltaY * deltaY);

        // A projectile exactly on the boundary counts as a hit.
        return distanceSquared <= (hullWidth * hullWidth);
    }

    /// <summary>
    /// Converts a ship sprite and heading into a narrow hull capsule segment.
    ///
    /// The segment lies along the ship's longitudinal axis. Its radius is half the
    /// collision capsule width, so the total collision shape is intentionally
    /// misshapen: long and narrow instead of square, tall, or circular.
    /// </summary>
    private static void GetHullCapsule(
        PointF position,
        float heading,
        SizeF spriteSize,
        out PointF start,
        out PointF end,
        out float radius)
    {
        // The longer sprite side is treated as the ship's length whatever the sprite's
        // orientation, so square sprites give equal values.
        float rotationBoxLength = MathF.Max(spriteSize.Width, spriteSize.Height);
        float rotationBoxWidth = MathF.Min(spriteSize.Width, spriteSize.Height);

        float hullLength = rotationBoxLength * HullLengthScale;
        float hullWidth = rotationBoxWidth * HullWidthScale;

        radius = hullWidth / 2f;

        // Capsule endpoints are inset by one radius, so the outer ends are
        // rounded rather than becoming sharp rectangular corners.
        float segmentHalfLength = MathF.Max(0f, (hullLength / 2f) - radius);

        // Heading 0 faces up in screen-space coordinates, so a rotation offset
        // of -90 degrees maps the heading onto the forward direction.
        float gameForwardRadians = (heading - 90f) * MathF.PI / 180f;
        float forwardX = MathF.Cos(gameForwardRadians);
        float forwardY = MathF.Sin(gameForwardRadians);

        start = new PointF(
            position.X - (forwardX * segmentHalfLength),
            position.Y - (forwardY * segmentHalfLength));

        end = new PointF(
            position.X + (forwardX * segmentHalfLength),
            position.Y + (forwardY * segmentHalfLength));
    }

    /// <summary>
    /// Finds the closest pair of points between two finite line segments.
    ///
    /// It handles all ordinary collision shapes:
    ///
    ///   • ship nose touching another ship's side;
    ///   • ship side meeting another ship's side;
    ///   • end-to-end collisions;
    ///   • glancing collisions where only part of one boat's spine is close.
    ///
    /// The algorithm is a standard clamped segment-segment projection.
    /// </summary>
    private static void FindClosestPointsBetweenSegments(
        PointF firstStart,
        PointF firstEnd,
        PointF secondStart,
        PointF secondEnd,
        out PointF firstClosest,
        out PointF secondClosest)
    {
        float firstDeltaX = firstEnd.X - firstStart.X;
        float firstDeltaY = firstEnd.Y - firstStart.Y;
        float secondDeltaX = secondEnd.X - secondStart.X;
        float secondDeltaY = secondEnd.Y - secondStart.Y;

        float startDeltaX = firstStart.X - secondStart.X;
        float startDeltaY = firstStart.Y - secondStart.Y;

        float firstLengthSquared =
            (firstDeltaX * firstDeltaX) + (firstDeltaY * firstDeltaY);

        float secondLengthSquared =
            (secondDeltaX * secondDeltaX) + (secondDeltaY * secondDeltaY);

        // This is the dot product of the second direction with the offset between the two starts.
        // It is reused by every branch below.
        float secondProjection =
            (secondDeltaX * startDeltaX) + (secondDeltaY * startDeltaY);

        float firstAmount;
        float secondAmount;

        if (firstLengthSquared <= 0.0001f && secondLengthSquared <= 0.0001f)
        {
            // Both segments are effectively points.
            firstAmount = 0f;
            secondAmount = 0f;
        }
        else if (firstLengthSquared <= 0.0001f)
        {
            // The first hull segment has become a point. Only the second segment
            // needs to be clamped.
            firstAmount = 0f;
            secondAmount = Math.Clamp(secondProjection / secondLengthSquared, 0f, 1f);
        }
        else
        {
            float firstProjection =
                (firstDeltaX * startDeltaX) + (firstDeltaY * startDeltaY);

            if (secondLengthSquared <= 0.0001f)
            {
                // The second hull segment has become a point.
                secondAmount = 0f;
                // When the second segment is a point, the first-segment parameter is the
                // projection of secondStart onto the first segment, which is why the sign is
                // negated.
                firstAmount = Math.Clamp(-firstProjection / firstLengthSquared, 0f, 1f);
            }
            else
            {
                // Ordinary capsule-core test. Both hull spines are finite line
                // segments, so bow-to-bow, bow-to-side, and side-to-side glancing
                // impacts all produce nearest-neighbour contact points here.
                float combinedProjection =
                    (firstDeltaX * secondDeltaX) + (firstDeltaY * secondDeltaY);

                float denominator =
                    (firstLengthSquared * secondLengthSquared)
                    - (combinedProjection * combinedProjection);

                // A denominator near zero means the spines are parallel, so there is no single
                // closest pair.
                if (MathF.Abs(denominator) > 0.0001f)
                {
                    firstAmount = Math.Clamp(
                        ((combinedProjection * secondProjection)
                        - (firstProjection * secondLengthSquared)) / denominator,
                        0f,
                        1f);
                }
                else
                {
                    // Nearly parallel hull spines. Choose the first segment's
                    // start and project it onto the second segment.
                    firstAmount = 0f;
                }

                // This is the best second parameter for the chosen firstAmount. If it falls off
                // the segment, it is clamped, and the first parameter is recomputed against that
                // endpoint.
                secondAmount =
                    ((combinedProjection * firstAmount) + secondProjection)
                    / secondLengthSquared;

                if (secondAmount < 0f)
                {
                    secondAmount = 0f;
                    firstAmount = Math.Clamp(-firstProjection / firstLengthSquared, 0f, 1f);
                }
                else if (secondAmount > 1f)
                {
                    secondAmount = 1f;
                    firstAmount = Math.Clamp(
                        (combinedProjection - firstProjection) / firstLengthSquared,
                        0f,
                        1f);
                }
            }
        }

        firstClosest = new PointF(
            firstStart.X + (firstDeltaX * firstAmount),
            firstStart.Y + (firstDeltaY * firstAmount));

        secondClosest = new PointF(
            secondStart.X + (secondDeltaX * secondAmount),
            secondStart.Y + (secondDeltaY * secondAmount));
    }
}
