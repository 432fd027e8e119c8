/*
 * Shows a framed treasure-reward picture centred on a given screen's working area. The picture is
 * chosen by the TreasureReward value, and its width scales with the width of the screen. The form
 * paints its own frame and image, comes to the front and takes focus when shown, and closes on
 * Escape or a left click.
 */
using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn;

public sealed class TreasureRewardForm : Form
{
    private readonly Screen targetScreen;
    private readonly Image rewardImage;

    /// <summary>
    /// FramePadding is the gap between the window edge and the image. The frame painted in OnPaint
    /// all falls inside this gap.
    /// </summary>
    private const int FramePadding = 18;
    private const int OuterBorderWidth = 6;
    private const int InnerBorderWidth = 3;

    public TreasureRewardForm(
        Screen screen,
        TreasureReward reward)
    {
        targetScreen = screen;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        AutoSize = false;
        ShowInTaskbar = false;
        Text = "Desktop Galleon Reborn";
        Icon = AppIcon.Load();
        TopMost = true;
        KeyPreview = true;
        BackColor = Color.Black;

        string imageRoot = Path.Combine(AppContext.BaseDirectory, "Assets", "Images", "Treasure");

        // Any TreasureReward value other than the three listed throws before any image is loaded.
        string imageFileName = reward switch
        {
            TreasureReward.PortRoyal => "PORTROYAL-TREASURE.PNG",
            TreasureReward.Tortuga => "TORTUGA-TREASURE.PNG",
            TreasureReward.DelFuego => "DELFUEGO-TREASURE.PNG",
            _ => throw new ArgumentOutOfRangeException(nameof(reward))
        };

        rewardImage = Image.FromFile(Path.Combine(imageRoot, imageFileName));

        // The picture is 1200 pixels wide on a 2880-wide screen, scaled in proportion on others.
        // For example, a 1920-wide screen gives a width of 800, and a 1600 by 1200 image then gets
        // a height of 600, so the client area is 836 by 636.
        float screenScale = targetScreen.Bounds.Width / 2880f;
        int contentWidth = (int)Math.Round(1200f * screenScale);
        int contentHeight = (int)Math.Round(contentWidth * ((float)rewardImage.Height / rewardImage.Width));

        ClientSize = new Size(contentWidth + FramePadding * 2, contentHeight + FramePadding * 2);

        Rectangle workingArea = targetScreen.WorkingArea;
        Location = new Point(
            workingArea.Left + (workingArea.Width - ClientSize.Width) / 2,
            workingArea.Top + (workingArea.Height - ClientSize.Height) / 2);

        KeyDown += OnTreasureRewardKeyDown;
        MouseDown += OnTreasureRewardMouseDown;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        Graphics graphics = e.Graphics;

        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

        using SolidBrush backgroundBrush = new(Color.FromArgb(24, 18, 12));
        graphics.FillRectangle(backgroundBrush, ClientRectangle);

        using Pen outerBorderPen = new(Color.FromArgb(145, 116, 52), OuterBorderWidth);

        // The pen is centred on the rectangle's edge, so moving the rectangle in by half the
        // 6-pixel width keeps the whole stroke inside the client area.
        Rectangle outerBorderBounds = new(
            OuterBorderWidth / 2,
            OuterBorderWidth / 2,
            ClientSize.Width - OuterBorderWidth,
            ClientSize.Height - OuterBorderWidth);

        graphics.DrawRectangle(outerBorderPen, outerBorderBounds);

        using Pen innerBorderPen = new(Color.FromArgb(215, 184, 92), 2);

        Rectangle innerBorderBounds = new(
            9,
            9,
            ClientSize.Width - 19,
            ClientSize.Height - 19);

        graphics.DrawRectangle(innerBorderPen, innerBorderBounds);

        using Pen shadowPen = new(Color.FromArgb(8, 6, 4), 3);

        Rectangle imageBounds = new(
            FramePadding,
            FramePadding,
            ClientSize.Width - FramePadding * 2,
            ClientSize.Height - FramePadding * 2);

        // A 3-pixel dark outline drawn 2 pixels outside the image, which sits just inside the
        // padding.
        Rectangle shadowBounds = new(
            imageBounds.X - 2,
            imageBounds.Y - 2,
            imageBounds.Width + 3,
            imageBounds.Height + 3);

        graphics.DrawRectangle(shadowPen, shadowBounds);

        graphics.DrawImage(rewardImage, imageBounds);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        BringToFront();
        // Activating the form gives it keyboard focus, so Escape reaches OnTreasureRewardKeyDown
        // without the user clicking first.
        Activate();
    }

    private void OnTreasureRewardKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Escape)
        {
            return;
        }

        e.Handled = true;
        // The key is marked handled and its key press suppressed before the form closes.
        e.SuppressKeyPress = true;

        Close();
    }

    private void OnTreasureRewardMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // A left click anywhere on the form closes it; other buttons are ignored.
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            KeyDown -= OnTreasureRewardKeyDown;
            MouseDown -= OnTreasureRewardMouseDown;

            // rewardImage came from Image.FromFile and holds its file open until it is disposed
            // here.
            rewardImage.Dispose();
        }

        base.Dispose(disposing);
    }
}
