/*
 * A miss marker at a point. Its age, advanced by the caller, gives Progress from 0 to 1 over two
 * seconds.
 */
namespace DesktopGalleonReborn.Game.Combat;

public sealed class CannonMissEffect
{
    public const float DurationSeconds = 2.0f;

    public float X { get; set; }
    public float Y { get; set; }

    public float AgeSeconds { get; set; }

    public float Progress => Math.Clamp(AgeSeconds / DurationSeconds, 0f, 1f);

    public bool IsFinished => AgeSeconds >= DurationSeconds;
}
