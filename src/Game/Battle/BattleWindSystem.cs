/*
 * Turns the angle between a ship's heading and the wind's compass heading into a speed multiplier.
 * Within 115 degrees the ship gets full speed. Past that, speed eases down quadratically to 0.22
 * when the ship heads directly opposite the wind heading.
 */
namespace DesktopGalleonReborn.Game.Battle;

public static class BattleWindSystem
{
    private const float MinimumSpeedMultiplier = 0.22f;
    private const float MaximumSpeedMultiplier = 1.00f;

    public static float GetMovementMultiplier(
        float shipHeading,
        BattleWindDirection windDirection)
    {
        float windHeading = GetWindHeading(windDirection);

        float angleBetweenHeading =
            MathF.Abs(
                NormalizeAngleDifference(
                    shipHeading - windHeading));

        if (angleBetweenHeading <= 115f)
        {
            return MaximumSpeedMultiplier;
        }

        // Maps 115 to 180 degrees onto 0 to 1. For example, 147.5 degrees gives 0.5, squared to
        // 0.25, and 1 - 0.78 × 0.25 = 0.805. At 180 degrees the result is 1 - 0.78 = 0.22, the
        // minimum.
        float directHeadWindAmount =
            (angleBetweenHeading - 115f) / 65f;

        directHeadWindAmount =
            Math.Clamp(directHeadWindAmount, 0f, 1f);

        float easedAmount =
            directHeadWindAmount * directHeadWindAmount;

        return MaximumSpeedMultiplier - (0.78f * easedAmount);
    }

    public static float GetWindHeading(BattleWindDirection direction)
    {
        // Enum values without a case fall back to 0 degrees, the same as North.
        return direction switch
        {
            BattleWindDirection.North => 0f,
            BattleWindDirection.NorthEast => 45f,
            BattleWindDirection.East => 90f,
            BattleWindDirection.SouthEast => 135f,
            BattleWindDirection.South => 180f,
            BattleWindDirection.SouthWest => 225f,
            BattleWindDirection.West => 270f,
            BattleWindDirection.NorthWest => 315f,
            _ => 0f
        };
    }

    /// <summary>
    /// C#'s % keeps the sign of the dividend, so the result ends up between -180 and 180. For
    /// example, -350 stays -350 after the remainder and becomes 10, while 350 becomes -10.
    /// </summary>
    private static float NormalizeAngleDifference(float difference)
    {
        difference %= 360f;

        if (difference > 180f)
        {
            difference -= 360f;
        }

        if (difference < -180f)
        {
            difference += 360f;
        }

        return difference;
    }
}
