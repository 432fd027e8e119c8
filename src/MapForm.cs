/*
 * Shows a borderless window covering one screen, with the campaign map stretched over it and
 * progress marks drawn on top. Each paint reads the campaign progress again: one completion mark
 * for each finished battle, in battle order, plus a treasure X for each unlocked treasure. Marker
 * positions are fractions of the client size and marker sizes are scaled against a 2880 by 1620
 * reference, so the layout follows the screen size. Escape closes the form, and Dispose releases
 * the three images loaded in the constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn
{
    public sealed class MapForm : Form
    {
        private readonly Screen targetScreen;
        private readonly Image mapImage;

        public MapForm(Screen screen)
        {
            targetScreen = screen;

            Text = "Desktop Galleon Reborn";
            Icon = AppIcon.Load();

            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
            AutoSize = false;
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Normal;
            // Uses the screen's full Bounds, not its working area, so the map also covers the
            // taskbar area.
            SetBounds(targetScreen.Bounds.X, targetScreen.Bounds.Y, targetScreen.Bounds.Width, targetScreen.Bounds.Height);
            TopMost = false;
            ShowInTaskbar = false;
            // Lets the form's KeyDown see key presses even when a child control has focus, so
            // Escape reaches OnMapFormKeyDown.
            KeyPreview = true;
            BackColor = Color.Black;

            var mapPath = System.IO.Path.Combine(
        AppContext.BaseDirectory,
        "Assets",
        "Images",
        "UI",
        "MAP.JPG");

            mapImage = Image.FromFile(mapPath);

            var completionMarkerPath = System.IO.Path.Combine(
                AppContext.BaseDirectory,
                "Assets",
                "Images",
                "UI",
                "O.PNG");

            completionMarkerImage =
                Image.FromFile(completionMarkerPath);
                var treasureXPath =
                System.IO.Path.Combine(
                    AppContext.BaseDirectory,
                    "Assets",
                    "Images",
                    "UI",
                    "XMAP.PNG");

            treasureXImage =
                Image.FromFile(treasureXPath);
            KeyDown += OnMapFormKeyDown;
        }

        /// <summary>
        /// Applies the screen bounds again once the window is shown, so its final position and size
        /// are the target screen's even if showing it changed them.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            SetBounds(
                targetScreen.Bounds.X,
                targetScreen.Bounds.Y,
                targetScreen.Bounds.Width,
                targetScreen.Bounds.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            e.Graphics.InterpolationMode =
                System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            e.Graphics.PixelOffsetMode =
                System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            // The map is stretched to the client area without keeping its aspect ratio, the same
            // area the fractional marker positions are measured against.
            e.Graphics.DrawImage(
                mapImage,
                new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));

            DrawCampaignProgress(e.Graphics);
        }

        private readonly Image completionMarkerImage;
        private readonly Image treasureXImage;

        /// <summary>
        /// Completion mark positions in battle order; for N completed battles, DrawCampaignProgress
        /// draws the first N. Each entry holds the centre as fractions of client width and height,
        /// then width and height multipliers.
        /// </summary>
        private static readonly MapMarkerDefinition[] BattleMarkers =
        [
            new(0.139f, 0.460617f, 1.85f, 1.25f), // Battle 1
            new(0.184f, 0.42f, 1.97f, 1.25f), // Battle 2
            new(0.228f, 0.377f, 1.97f, 1.25f), // Battle 3

            new(0.510f, 0.202f, 1.95f, 1.27f), // Battle 4
            new(0.577f, 0.185f, 1.95f, 1.24f), // Battle 5
            new(0.660f, 0.184f, 1.95f, 1.25f), // Battle 6

            new(0.777f, 0.565f, 1.95f, 1.25f), // Battle 7
            new(0.701f, 0.669f, 1.95f, 1.25f), // Battle 8
            new(0.605f, 0.747f, 1.95f, 1.27f), // Battle 9
        ];

        /// <summary>
        /// Treasure X positions, each drawn only when its treasure flag is set.
        /// </summary>
        private static readonly MapMarkerDefinition
            PortRoyalTreasureMarker =
            new(
                0.360f,
                0.535f,
                2.35f,
                2.20f);

        private static readonly MapMarkerDefinition
            TortugaTreasureMarker =
            new(
                0.663f,
                0.385f,
                2.35f,
                2.20f);

        private static readonly MapMarkerDefinition
            DelFuegoTreasureMarker =
            new(
                0.640f,
                0.820f,
                2.35f,
                2.20f);
        private void DrawCampaignProgress(Graphics graphics)
        {
            // Clamping keeps the loop inside the array: a count above 9 draws all nine marks, and
            // a negative count draws none.
            int completedBattles =
                Math.Clamp(
                    Game.Battle.CampaignProgress.CompletedBattleCount,
                    0,
                    BattleMarkers.Length);

            for (int i = 0; i < completedBattles; i++)
            {
                DrawMapMarker(
                    graphics,
                    completionMarkerImage,
                    BattleMarkers[i]);
            }

            if (Game.Battle.CampaignProgress.PortRoyalTreasureUnlocked)
            {
                DrawMapMarker(
                    graphics,
                    treasureXImage,
                    PortRoyalTreasureMarker);
            }

            if (Game.Battle.CampaignProgress.TortugaTreasureUnlocked)
            {
                DrawMapMarker(
                    graphics,
                    treasureXImage,
                    TortugaTreasureMarker);
            }

            if (Game.Battle.CampaignProgress.DelFuegoTreasureUnlocked)
            {
                DrawMapMarker(
                    graphics,
                    treasureXImage,
                    DelFuegoTreasureMarker);
            }
        }
        /// <summary>
        /// Sizes a marker as image size times the marker's multiplier times the ratio of client
        /// size to the 2880 by 1620 reference, then centres it at the fractional point. On a 1920
        /// by 1080 client both ratios are 2/3, so a 60-pixel-wide mark with WidthScale 1.95 is 78
        /// pixels wide, and Battle 1 is centred near (266.9, 497.5).
        /// </summary>
        private void DrawMapMarker(
    Graphics graphics,
    Image markerImage,
    MapMarkerDefinition marker)
        {
            const float referenceWidth = 2880f;
            const float referenceHeight = 1620f;

            float scaleX =
                ClientSize.Width / referenceWidth;

            float scaleY =
                ClientSize.Height / referenceHeight;

            float width =
                markerImage.Width
                * marker.WidthScale
                * scaleX;

            float height =
                markerImage.Height
                * marker.HeightScale
                * scaleY;

            float centerX =
                ClientSize.Width * marker.X;

            float centerY =
                ClientSize.Height * marker.Y;

            // Subtracting half the size makes the computed point the rectangle's centre rather
            // than its top-left corner.
            RectangleF rect =
                new(
                    centerX - width / 2f,
                    centerY - height / 2f,
                    width,
                    height);

            graphics.DrawImage(
                markerImage,
                rect);
        }

        /// <summary>
        /// Keys other than Escape are ignored; Escape is marked handled and its key press
        /// suppressed before the form closes.
        /// </summary>
        private void OnMapFormKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Escape)
                return;

            e.Handled = true;
            e.SuppressKeyPress = true;

            Close();
        }

        /// <summary>
        /// Only on the disposing path, detaches the key handler and disposes the map and both
        /// marker images, then lets the base class release the window.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                KeyDown -= OnMapFormKeyDown;
                mapImage.Dispose();
                completionMarkerImage.Dispose();
                treasureXImage.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Immutable marker placement: X and Y are the centre as fractions of client width and
        /// height, and WidthScale and HeightScale multiply the marker image's pixel size before the
        /// reference scaling.
        /// </summary>
        private readonly struct MapMarkerDefinition
        {
            public float X { get; }
            public float Y { get; }
            public float WidthScale { get; }
            public float HeightScale { get; }

            public MapMarkerDefinition(float x, float y, float widthScale, float heightScale)
            {
                X = x;
                Y = y;
                WidthScale = widthScale;
                HeightScale = heightScale;
            }
        }
    }
}
