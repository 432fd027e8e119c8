/*
 * A pickup anchored at a fixed point that bobs up and down. Its opacity fades in, stays full,
 * flashes, fades out, and the pickup expires at 15 seconds of age. The image is loaded by type
 * from the Pickups asset folder and drawn at 2.5 times its pixel size, centred on Position. Age
 * only advances inside UpdateHover, so opacity and expiry depend on that method being called every
 * frame. Once the pickup is collected or expired, both age and position freeze. Dispose releases
 * the loaded image.
 */
namespace DesktopGalleonReborn.Game.Battle;

public sealed class BattlePowerUp : System.IDisposable
{
    private readonly System.Drawing.PointF basePosition;

    /// <summary>
    /// Advanced only by UpdateHover and compared against LifetimeSeconds and the opacity phase
    /// boundaries.
    /// </summary>
    private float ageSeconds;

    private float hoverPhase;

    private const float LifetimeSeconds = 15.0f;

    private const float FadeInDurationSeconds = 1.5f;

    private const float FlashDurationSeconds = 1.6f;

    /// <summary>
    /// The fade-out starts at 12.5 seconds and lasts 2.5, so it reaches zero opacity at exactly 15
    /// seconds, the same moment IsExpired becomes true.
    /// </summary>
    private const float FadeOutDurationSeconds = 2.5f;

    private const int FlashCount = 8;

    private const float DisplayScale = 2.5f;

    public BattlePowerUpType Type { get; }

    public System.Drawing.PointF Position { get; private set; }

    public bool IsExpired => ageSeconds >= LifetimeSeconds;

    /// <summary>
    /// Opacity phases by age: a linear ramp from 0 to 1.5 seconds, full from 1.5 to 10.9, flashing
    /// from 10.9 to 12.5, then fading to zero. For example, at an age of 0.75 the progress is 0.5,
    /// and 127.5 rounds to 128 under Math.Round's round-half-to-even rule.
    /// </summary>
    public byte Opacity
    {
        get
        {
            if (ageSeconds < FadeInDurationSeconds)
            {
                float fadeInProgress = System.Math.Clamp(ageSeconds / FadeInDurationSeconds, 0f, 1f);

                return (byte)System.Math.Clamp(System.Math.Round(fadeInProgress * 255f), 0, 255);
            }

            const float flashStart = 10.9f;
            const float flashEnd = 12.5f;

            if (ageSeconds >= flashStart && ageSeconds < flashEnd)
            {
                float flashProgress = ageSeconds - flashStart;
                float cyclesPerSecond = 5.0f;

                // Five sine cycles per second over the 1.6 second window make 8 cycles. The
                // positive half of each 0.2 second cycle shows at 255, and the negative half drops
                // to 51, which is 0.2 times 255.
                float brightCycle = System.MathF.Sin(flashProgress * cyclesPerSecond * System.MathF.PI * 2f);

                float opacityMultiplier = brightCycle >= 0f ? 1.0f : 0.20f;

                return (byte)System.Math.Clamp(System.Math.Round(opacityMultiplier * 255f), 0, 255);
            }

            const float fadeOutStart = 12.5f;

            if (ageSeconds >= fadeOutStart)
            {
                // Example: at an age of 13.75 the progress is 0.5, giving (1 - 0.5) × 255 = 127.5,
                // which rounds to 128.
                float fadeOutProgress = System.Math.Clamp((ageSeconds - fadeOutStart) / FadeOutDurationSeconds, 0f, 1f);

                return (byte)System.Math.Clamp(
                    System.Math.Round((1f - fadeOutProgress) * 255f),
                    0,
                    255);
            }

            return 255;
        }
    }

    public System.Drawing.Image Image { get; }

    public bool Collected { get; private set; }

    public System.Drawing.SizeF DisplaySize =>
        new System.Drawing.SizeF(
            Image.Width * DisplayScale,
            Image.Height * DisplayScale);

    public System.Drawing.RectangleF Bounds
    {
        get
        {
            System.Drawing.SizeF size = DisplaySize;

            return new System.Drawing.RectangleF(
                Position.X - size.Width / 2f,
                Position.Y - size.Height / 2f,
                size.Width,
                size.Height);
        }
    }

    public BattlePowerUp(
        BattlePowerUpType type,
        System.Drawing.PointF position)
    {
        Type = type;
        basePosition = position;
        Position = position;

        // A random starting angle in the range 0 to 2π, so pickups created together bob out of
        // step.
        hoverPhase =
            (float)(Random.Shared.NextDouble()
                    * System.Math.PI
                    * 2d);

        string pickupsDirectory =
            System.IO.Path.Combine(
                AppContext.BaseDirectory,
                "Assets",
                "Images",
                "PowerUps",
                "Pickups");

        string imageFileName =
            GetPickupFileName(type);

        string imagePath =
            System.IO.Path.Combine(
                pickupsDirectory,
                imageFileName);

        // Checking first makes a missing asset fail here, with the file name in the message,
        // instead of later during drawing.
        if (!System.IO.File.Exists(imagePath))
        {
            throw new System.IO.FileNotFoundException(
                $"Required power-up asset was not found: {imageFileName}",
                imagePath);
        }

        Image = System.Drawing.Image.FromFile(imagePath);
    }

    public void Collect()
    {
        Collected = true;
    }

    public void UpdateHover(float deltaSeconds)
    {
        if (Collected || IsExpired)
        {
            return;
        }

        ageSeconds += deltaSeconds;

        // The phase advances at 2.4 radians per second, about 2.6 seconds per bob. Y stays within
        // 10 of the base position and X never changes.
        hoverPhase += 2.4f * deltaSeconds;

        float offset =
            System.MathF.Sin(hoverPhase) * 10f;

        Position = new System.Drawing.PointF(
            basePosition.X,
            basePosition.Y + offset);
    }

    public void Draw(System.Drawing.Graphics graphics)
    {
        if (Collected)
        {
            return;
        }

        graphics.DrawImage(
            Image,
            Bounds);
    }

    /// <summary>
    /// Maps each power-up type to its image file. Any type without a case throws
    /// ArgumentOutOfRangeException, and the constructor does not catch it.
    /// </summary>
    private static string GetPickupFileName(
        BattlePowerUpType type)
    {
        return type switch
        {
            BattlePowerUpType.Gold =>
                "GOLD.PNG",

            BattlePowerUpType.Life =>
                "LIFE.PNG",

            BattlePowerUpType.WindBoost =>
                "WINDBOOST.PNG",

            BattlePowerUpType.WindDirection =>
                "WINDDIRECTION.PNG",

            BattlePowerUpType.Defense1 =>
                "SHIELD1.PNG",

            BattlePowerUpType.Defense2 =>
                "SHIELD2.PNG",

            BattlePowerUpType.Defense3 =>
                "SHIELD3.PNG",

            BattlePowerUpType.Health1 =>
                "HEALTH1.PNG",

            BattlePowerUpType.Health2 =>
                "HEALTH2.PNG",

            BattlePowerUpType.Health3 =>
                "HEALTH3.PNG",

            BattlePowerUpType.DoubleDamage =>
                "DOUBLEDAMAGE.PNG",

            BattlePowerUpType.GoldenCannons =>
                "SPECIALCANNONS.PNG",

            BattlePowerUpType.FireCannons =>
                "FIRICON.PNG",

            BattlePowerUpType.GhostCannons =>
                "GHOSTAMMO.PNG",

            _ =>
                throw new ArgumentOutOfRangeException(
                    nameof(type))
        };
    }

    public void Dispose()
    {
        Image.Dispose();
    }
}
