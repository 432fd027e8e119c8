/*
 * Shows a borderless, always-on-top about panel centred on a given screen, drawn from image and
 * font files under the application's Assets folder. The constructor loads these assets, then sizes
 * and places the form and wires two mouse handlers. OnPaint draws the panel, a wind arrow turned a
 * quarter turn and a "Return to Game" label. Every mouse move or press first pushes the optional
 * overlay form back to the top. A left click inside the area derived from the arrow closes the
 * form.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn
{
    public class AboutForm : Form
    {
        private readonly string uiRoot;
        private Image aboutImage;
        private Image windArrow;
        private readonly PrivateFontCollection fonts;
        private Font returnFont;
        private readonly DesktopOverlayForm overlayForm;
        /// <summary>
        /// Multiplier applied by S to every layout number; S(35) is 35 × 2.25 = 78.75, which rounds
        /// to 79 pixels.
        /// </summary>
        private const float UiScale = 2.25f;
        private bool hoveringReturn;

        /// <summary>
        /// Passes the arrow image's height as the width and its width as the height, matching the
        /// arrow after OnPaint rotates it by 270 degrees.
        /// </summary>
        private Rectangle ArrowRect =>
    SR(346, 112, windArrow.Height, windArrow.Width);

        /// <summary>
        /// Clickable area inside the arrow: at 2.25 the left edge moves in by S(3) = 7 and the top
        /// by S(4) = 9, and the size shrinks by S(9) = 20 and S(8) = 18 pixels.
        /// </summary>
        private Rectangle ReturnRect =>
            new Rectangle(
                ArrowRect.X + S(3),
                ArrowRect.Y + S(4),
                ArrowRect.Width - S(9),
                ArrowRect.Height - S(8)
            );

        public AboutForm(Screen screen, DesktopOverlayForm overlayForm = null)
        {
            uiRoot = Path.Combine(
                AppContext.BaseDirectory,
                "Assets",
                "Images",
                "UI"
            );

            fonts = new PrivateFontCollection();
            this.overlayForm = overlayForm;

            Text = "Desktop Galleon Reborn";
            Icon = AppIcon.Load();
            DoubleBuffered = true;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;

            BackColor = Color.Black;
            // With black as the transparency key, black pixels in the painted images are
            // see-through, so only the artwork's shapes appear over the desktop.
            TransparencyKey = Color.Black;

            aboutImage = Image.FromFile(
                Path.Combine(uiRoot, "ABOUT.PNG")
            );

            windArrow = Image.FromFile(
                Path.Combine(uiRoot, "WIND-ARROW.PNG")
            );

            fonts.AddFontFile(
                Path.Combine(
                    AppContext.BaseDirectory,
                    "Assets",
                    "Fonts",
                    "CAPTKL__.TTF"
                )
            );

            // returnFont is built from this family, so the collection must outlive the font, which
            // Dispose respects by releasing the font first.
            FontFamily family = fonts.Families[0];

            returnFont = new Font(
                family,
                9f * UiScale,
                FontStyle.Regular
            );

           // The client area is 120 image pixels wider and 45 taller than ABOUT.PNG before
           // scaling; OnPaint stretches the image across the full width but only its own scaled
           // height.
           ClientSize = new Size(
    S(aboutImage.Width + 120),
    S(aboutImage.Height + 45)
);

            // Centres the form in the working area, then moves it down by S(35) = 79 pixels.
            Location = new Point(
                screen.WorkingArea.Left +
                    (screen.WorkingArea.Width - Width) / 2,
                screen.WorkingArea.Top +
                    (screen.WorkingArea.Height - Height) / 2 +
                    S(35)
            );

            MouseMove += (_, e) =>
            {
                KeepShipOnTop();

                bool hovering =
                    ReturnRect.Contains(e.Location);

                // Invalidates only when the pointer crosses the ReturnRect border, not on every
                // move.
                if (hovering != hoveringReturn)
                {
                    hoveringReturn = hovering;
                    Invalidate();
                }

                Cursor = hovering
                    ? Cursors.Hand
                    : Cursors.Default;
            };

            MouseDown += (_, e) =>
            {
                KeepShipOnTop();

                if (
                    e.Button == MouseButtons.Left &&
                    ReturnRect.Contains(e.Location)
                )
                {
                    Close();
                }
            };
        }

        private int S(int value)
        {
            return (int)Math.Round(value * UiScale);
        }

        private Rectangle SR(int x, int y, int w, int h)
        {
            return new Rectangle(
                S(x),
                S(y),
                S(w),
                S(h)
            );
        }

        /// <summary>
        /// Because this form is also topmost, the overlay is raised again; nothing happens when no
        /// overlay was passed or it has been disposed.
        /// </summary>
        private void KeepShipOnTop()
        {
            if (overlayForm == null || overlayForm.IsDisposed)
                return;

            overlayForm.TopMost = true;
            overlayForm.BringToFront();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            e.Graphics.InterpolationMode =
                System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            e.Graphics.SmoothingMode =
                System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            e.Graphics.DrawImage(
                aboutImage,
                new Rectangle(
                    0,
                    0,
                    S(aboutImage.Width + 120),
                    S(aboutImage.Height)
                )
            );

            // RotateFlip changes the image it is called on, so each paint rotates a disposable
            // clone; rotating windArrow itself would add another quarter turn on every repaint.
            using (Image arrow = (Image)windArrow.Clone())
            {
                arrow.RotateFlip(RotateFlipType.Rotate270FlipNone);

                e.Graphics.DrawImage(
                    arrow,
                    ArrowRect
                );

                using (SolidBrush brush = new SolidBrush(
                    Color.FromArgb(235, 225, 180)
                ))
                {
                    // The label uses its own coordinates rather than ArrowRect: S(305) = 686, and
                    // S(138) = 310.5, which Math.Round takes to the even value 310.
                    e.Graphics.DrawString(
                        "Return to Game",
                        returnFont,
                        brush,
                        S(305),
                        S(138)
                    );
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                aboutImage.Dispose();
                windArrow.Dispose();
                returnFont.Dispose();
                fonts.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
