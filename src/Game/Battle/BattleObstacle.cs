/*
 * Base for moving objects on the battlefield. A derived type supplies bounds, image, opacity and
 * disposal. The base moves the object on each Update by velocity times elapsed seconds and flags
 * it expired once it drifts more than 250 units outside the battle area. Once destroyed or
 * expired, an object no longer moves.
 */
namespace DesktopGalleonReborn.Game.Battle;

public abstract class BattleObstacle : IDisposable
{
    public BattleObstacleType Type { get; }

    public System.Drawing.PointF Position { get; protected set; }

    public System.Drawing.PointF Velocity { get; protected set; }

    public bool IsDestroyed { get; protected set; }

    public bool IsExpired { get; protected set; }

    public abstract System.Drawing.RectangleF Bounds { get; }

    public abstract System.Drawing.Image CurrentImage { get; }

    protected BattleObstacle(
        BattleObstacleType type,
        System.Drawing.PointF position,
        System.Drawing.PointF velocity)
    {
        Type = type;
        Position = position;
        Velocity = velocity;
    }

    public virtual void Update(
        float deltaSeconds,
        System.Drawing.Size battleSize)
    {
        if (IsDestroyed || IsExpired)
        {
            return;
        }

        Position = new System.Drawing.PointF(
            x: Position.X + Velocity.X * deltaSeconds,
            y: Position.Y + Velocity.Y * deltaSeconds);

        // The comparisons are strict, so exactly -250 stays alive. For an 800-wide area, X =
        // 1050.5 expires the object.
        if (Position.X < -250f ||
            Position.Y < -250f ||
            Position.X > battleSize.Width + 250f ||
            Position.Y > battleSize.Height + 250f)
        {
            IsExpired = true;
        }
    }

    public virtual void Destroy()
    {
        IsDestroyed = true;
    }

    public virtual byte Opacity => 255;

    public abstract void Dispose();
}
