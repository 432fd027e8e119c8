/*
 * Plays a looping barrel animation for a drifting obstacle. The constructor loads every
 * BARREL.*.PNG frame from the output folder in frame-number order. Update runs the base movement
 * step, then advances the frame on a fixed timer. Bounds centres the scaled current frame on
 * Position, and Dispose releases each loaded frame image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace DesktopGalleonReborn.Game.Battle;

/// <summary>
/// Sea-level hazard made from the asset pack's rotating explosive barrel effect.
///
/// The PNGs in Assets/Images/Effects/BARREL are played back as a looping
/// sequence. Its bounds are the rendered barrel's scaled sprite rectangle.
/// </summary>
public sealed class SpinningBarrel : BattleObstacle
{
    /// <summary>
    /// Scale applied to the barrel's frames when displayed.
    /// </summary>
    private const float DisplayScale = 2.5f;

    /// <summary>
    /// The constructor throws rather than leave this empty, so CurrentImage can always index it.
    /// </summary>
    private readonly Image[] frames;
    private int currentFrameIndex;
    private float animationTimerSeconds;

    /// <summary>
    /// Advances the rotating barrel sequence every 0.025 seconds.
    /// </summary>
    private const float FrameDurationSeconds = 0.025f;

    public override Image CurrentImage =>
        frames[currentFrameIndex];

    /// <summary>
    /// Rendered size after the barrel's scale-up.
    /// </summary>
    public SizeF DisplaySize =>
        new(
            CurrentImage.Width * DisplayScale,
            CurrentImage.Height * DisplayScale);

    /// <summary>
    /// The size comes from the frame being shown, so the rectangle follows that frame. A 20x16
    /// frame gives a 50x40 rectangle whose top-left is Position minus (25, 20).
    /// </summary>
    public override RectangleF Bounds =>
        new(
            Position.X - (DisplaySize.Width / 2f),
            Position.Y - (DisplaySize.Height / 2f),
            DisplaySize.Width,
            DisplaySize.Height);

    public SpinningBarrel(PointF position, PointF velocity)
        : base(BattleObstacleType.SpinningBarrel, position, velocity)
    {
        string effectDirectory = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "Images",
            "Effects",
            "BARREL");

        if (!Directory.Exists(effectDirectory))
            throw new DirectoryNotFoundException(
                $"The BARREL effect folder was not found: {effectDirectory}");

        // Frames are sorted by number rather than by name, so frame 10 follows frame 9 instead of
        // frame 1.
        string[] orderedFramePaths = Directory
            .GetFiles(effectDirectory, "BARREL.*.PNG")
            .OrderBy(GetBarrelFrameNumber)
            .ToArray();

        if (orderedFramePaths.Length == 0)
            throw new FileNotFoundException(
                $"No BARREL animation frames were found in: {effectDirectory}");

        frames = orderedFramePaths
            .Select(Image.FromFile)
            .ToArray();

        currentFrameIndex = 0;
        animationTimerSeconds = 0f;
    }

    public override void Update(float deltaSeconds, Size battleSize)
    {
        base.Update(deltaSeconds, battleSize);

        // Movement still runs first, but once the barrel is destroyed or expired the frame stays
        // where it is.
        if (IsDestroyed || IsExpired)
            return;

        animationTimerSeconds += deltaSeconds;

        // A long frame can step several times. With deltaSeconds of 0.06, the index advances twice
        // and 0.01 carries over.
        while (animationTimerSeconds >= FrameDurationSeconds)
        {
            animationTimerSeconds -= FrameDurationSeconds;
            currentFrameIndex++;

            if (currentFrameIndex >= frames.Length)
                currentFrameIndex = 0;
        }
    }

    private static int GetBarrelFrameNumber(string path)
    {
        string[] nameParts = Path
            .GetFileNameWithoutExtension(path)
            .Split('.');

        // "BARREL.12" gives 12. A name without a numeric last part gets int.MaxValue, so it sorts
        // after all numbered frames.
        return nameParts.Length >= 2 &&
            int.TryParse(nameParts[^1], out int frameNumber)
                ? frameNumber
                : int.MaxValue;
    }

    public override void Dispose()
    {
        foreach (Image frame in frames)
            frame.Dispose();
    }
}
