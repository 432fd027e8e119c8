using System;
using System.Drawing;
using System.IO;

namespace DesktopGalleonReborn.Game.Battle;

/// <summary>
/// Large storm cloud hazard.
///
/// It is one static sprite.
///
/// STORMCLOUD_SMALL.PNG is a mostly-transparent, pre-cropped asset. We use its
/// native dimensions as the visual bounding box and scale it up once for battle
/// rendering. Its collision box is a smaller rectangle centred inside that
/// visual bounding box.
/// </summary>
public sealed class StormCloud : BattleObstacle
{
    private const float DisplayScale = 5.75f;

    private readonly Image cloudImage;

    /// <summary>
    /// Duration, in seconds, of the fade-in run automatically applied after a
    /// storm cloud is spawned or respawned.
    ///
    /// Clouds appear gradually at their replacement map position instead of
    /// popping into existence.
    /// </summary>
    private const float FadeInDurationSeconds = 1.5f;
    /// <summary>
    /// Age starts at zero on construction, and only this age drives the fade-in.
    /// </summary>
    private float ageSeconds;

    public override Image CurrentImage =>
        cloudImage;

    public SizeF DisplaySize =>
        new(
            cloudImage.Width * DisplayScale,
            cloudImage.Height * DisplayScale);

    /// <summary>
    /// Visible rectangle used for battle rendering.
    /// </summary>
    public override RectangleF Bounds =>
        new(
            Position.X - (DisplaySize.Width / 2f),
            Position.Y - (DisplaySize.Height / 2f),
            DisplaySize.Width,
            DisplaySize.Height);

    /// <summary>
    /// Smaller rectangle used for ship collision.
    /// </summary>
    private const float CollisionWidthRatio = 0.62f;
    private const float CollisionHeightRatio = 0.55f;

    /// <summary>
    /// This uses 62% of the width and 55% of the height, so ships can overlap the cloud's
    /// translucent edges without colliding.
    /// </summary>
    public RectangleF CollisionBounds
    {
        get
        {
            float width = DisplaySize.Width * CollisionWidthRatio;
            float height = DisplaySize.Height * CollisionHeightRatio;

            return new RectangleF(
                Position.X - width / 2f,
                Position.Y - height / 2f,
                width,
                height);
        }
    }

    /// <summary>
    /// Brightens the cloud during its fade-in window after spawning.
    ///
    /// The fade uses a smoothstep curve so its brightness increase is not
    /// perceptibly linear during the visible fade window.
    /// </summary>
    public override byte Opacity
    {
        get
        {
            // At age 0.75 s the linear fade is 0.5, smoothstep gives 0.5, and the opacity is 128.
            // At 0.375 s it is 0.25, smoothstep gives 0.156, and the opacity is 40.
            float normalizedLinearFade = Math.Clamp(ageSeconds / FadeInDurationSeconds, 0f, 1f);

            // Smoothstep keeps the sprite bitmap identical while making the
            // fade rate speed up, ease into full brightness, and avoid the
            // appearance of a constant-rate fade.
            float normalizedFade =
                normalizedLinearFade * normalizedLinearFade * (3f - 2f * normalizedLinearFade);

            int currentOpacity = (int)Math.Round(normalizedFade * byte.MaxValue);
            return (byte)Math.Clamp(currentOpacity, byte.MinValue, byte.MaxValue);
        }
    }

    public StormCloud(PointF position, PointF velocity)
        : base(BattleObstacleType.StormCloud, position, velocity)
    {
        string imagePath = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "Images",
            "UI",
            "STORMCLOUD_SMALL.PNG");

        if (!File.Exists(imagePath))
            throw new FileNotFoundException(
                "Required storm cloud asset was not found: STORMCLOUD_SMALL.PNG",
                imagePath);

        // The image is loaded once per cloud and freed in Dispose.
        cloudImage = Image.FromFile(imagePath);
        ageSeconds = 0f;
    }

    public override void Update(float deltaSeconds, Size battleSize)
    {
        // Unlike the barrel, the cloud checks destroyed or expired before moving, so a finished
        // cloud neither ages nor moves.
        if (IsDestroyed || IsExpired)
            return;

        ageSeconds += deltaSeconds;
        base.Update(deltaSeconds, battleSize);
    }

    public override void Dispose()
    {
        cloudImage.Dispose();
    }
}
