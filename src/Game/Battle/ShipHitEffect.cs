using System;
using System.Drawing;

namespace DesktopGalleonReborn.Game.Battle;

/// <summary>
/// A short visual burst shown where one or more projectiles struck a ship.
///
/// The effect is purely cosmetic and lasts for just under one second.
///
/// A ship effect can be attached to that ship's rotating stern overlay
/// object. When attached, ForwardOffset and RightOffset are measured in the
/// object's own local coordinate system, where +ForwardOffset points out of the
/// rear of the ship and +RightOffset points towards the ship's starboard side.
/// </summary>
public sealed class ShipHitEffect
{
    /// <summary>
    /// Duration of the visual impact effect, in seconds.
    /// </summary>
    public const float DurationSeconds = 0.9f;

    /// <summary>
    /// Screen position of the surface impact, in battle-map coordinates.
    /// </summary>
    public PointF Position { get; }

    /// <summary>
    /// Offset from the ship's rear stern overlay along that object's own
    /// local "out of the ship" axis.
    ///
    /// Positive values move the effect behind the boat. Negative values move it
    /// inwards towards the bow.
    /// </summary>
    public float ForwardOffset { get; }

    /// <summary>
    /// Offset from the ship's rear stern overlay along that object's own
    /// local "towards starboard" axis.
    ///
    /// Positive values move the effect towards the right side of the rotating
    /// rear surface object. Negative values move it towards the port/left side.
    /// </summary>
    public float RightOffset { get; }

    /// <summary>
    /// True when this effect is attached to a ship's rotating stern overlay
    /// object, meaning the owner should render it inside that stern overlay.
    /// </summary>
    public bool IsAttachedToShip { get; }

    /// <summary>
    /// Seconds elapsed since this effect was created.
    /// </summary>
    public float AgeSeconds { get; set; }

    /// <summary>
    /// Renderer scale multiplier for this effect.
    /// </summary>
    public float Scale { get; }

    /// <summary>
    /// Normalised animation progress in the range 0.0 to 1.0.
    /// </summary>
    public float Progress =>
        Math.Clamp(AgeSeconds / DurationSeconds, 0f, 1f);

    /// <summary>
    /// True once the effect has completed its fade and should be removed.
    /// </summary>
    public bool IsFinished =>
        AgeSeconds >= DurationSeconds;

    /// <summary>
    /// This creates a detached effect at a fixed map position. The offsets stay zero because they
    /// only have meaning when the effect is attached.
    /// </summary>
    public ShipHitEffect(PointF position, float scale = 1f)
    {
        Position = position;
        Scale = scale;
        ForwardOffset = 0f;
        RightOffset = 0f;
        IsAttachedToShip = false;
    }

    /// <summary>
    /// Creates a ship-attached effect using the target ship's
    /// stern overlay as the coordinate origin.
    /// </summary>
    public ShipHitEffect(float forwardOffset, float rightOffset, float scale)
    {
        // Position is unused for attached effects, because the renderer places them from the
        // overlay offsets.
        Position = PointF.Empty;
        ForwardOffset = forwardOffset;
        RightOffset = rightOffset;
        Scale = scale;
        IsAttachedToShip = true;
    }
}
