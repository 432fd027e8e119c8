/*
 * Draws a draggable, scaled battle HUD panel onto a Graphics surface and turns clicks on its tabs
 * and buttons into events. Game code pushes state in through the Set methods, which clamp each
 * value to the range the drawing code expects. Draw then paints the layers in a fixed order,
 * placing each one with SR, which scales local coordinates by HudScale and offsets them by the
 * panel position. InitializePosition places the panel once near the bottom-right corner.
 * BeginDrag, ContinueDrag and EndDrag move it, and ClampToBattleArea keeps it inside the area,
 * while every hit test rebuilds its rectangle from the current position.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using DesktopGalleonReborn.Game.Battle;

namespace DesktopGalleonReborn;

public sealed class BattleHud
{
	/// <summary>
	/// Every layout constant below is in unscaled image pixels, measured from the panel's top-left
	/// corner. S multiplies by this factor and rounds, so a tab 69 units wide becomes round(155.25)
	/// = 155 screen pixels.
	/// </summary>
	private const float HudScale = 2.25f;
	/// <summary>
	/// These margins are applied in screen pixels as they stand and are not passed through S.
	/// </summary>
	private const int StartingRightMargin = 25;
	private const int StartingBottomMargin = 25;
	private const float MapTabX = 106.0f;
	/// <summary>
	/// A negative Y places the tab 3 units above the panel. S(-3) rounds -6.75 to -7, so the tabs
	/// are drawn and clickable in a strip above Bounds.
	/// </summary>
	private const float MapTabY = -3.0f;
	private const float MapTabWidth = 69.0f;
	private const float MapTabHeight = 23.0f;
	private const float PauseTabX = 173.0f;
	private const float PauseTabY = -3.0f;
	private const float PauseTabWidth = 84.0f;
	private const float PauseTabHeight = 23.0f;
	private const float HideButtonX = 243.45f;
	private const float HideButtonY = 45.1f;
	private const float HideButtonWidth = 22.0f;
	private const float HideButtonHeight = 23.0f;
	private const float CloseButtonX = 241.0f;
	private const float CloseButtonY = 19.0f;
	private const float CloseButtonWidth = 23.0f;
	private const float CloseButtonHeight = 23.0f;
	private const float GoldTextX = 123.0f;
	private const float GoldTextY = 30.0f;
	private const float GoldTextWidth = 89.0f;
	private const float GoldTextHeight = 18.0f;
	private const float CannonIconX = 93.0f;
	private const float CannonIconY = 56.0f;
	private const float CannonIconWidth = 18.0f;
	private const float CannonIconHeight = 18.0f;
	private const float HullIconX = 95.0f;
	private const float HullIconY = 90.0f;
	private const float HullIconWidth = 18.0f;
	private const float HullIconHeight = 18.0f;
	/// <summary>
	/// There are three fixed life slots from left to right, and DrawLives fills them according to
	/// the current count.
	/// </summary>
	private const float Life1X = 9.0f;
	private const float Life2X = 36.0f;
	private const float Life3X = 62.0f;
	private const float LifeY = 79.0f;
	private const float LifeWidth = 36.0f;
	private const float LifeHeight = 33.0f;
	private const float CannonMeterX = 120.0f;
	private const float CannonMeterY = 59.0f;
	private const float CannonMeterWidth = 99.0f;
	private const float CannonMeterHeight = 8.0f;
	private const float WindMeterX = 120.0f;
	private const float WindMeterY = 77.0f;
	private const float WindMeterWidth = 99.0f;
	private const float WindMeterHeight = 8.0f;
	private const float HullMeterX = 120.0f;
	private const float HullMeterY = 94.0f;
	private const float HullMeterWidth = 99.0f;
	private const float HullMeterHeight = 8.0f;

	private readonly Image backgroundImage;
	private readonly Image mapTabImage;
	private readonly Image pauseTabImage;
	private readonly Image windArrowImage;
	private readonly Image shipDamageMeterImage;
	private readonly Image windGustMeterImage;
	private readonly Image cannonWarmupMeterImage;
	private readonly Image regularCannonsImage;
	private readonly Image shipLifeImage;
	/// <summary>
	/// The collection is kept as a field next to the family taken from it, because the family comes
	/// from this collection.
	/// </summary>
	private readonly PrivateFontCollection fonts = new();
	private readonly FontFamily hudFontFamily;

	private readonly Image healthHudImage;
	private readonly Image shieldHud1Image;
	private readonly Image shieldHud2Image;
	private readonly Image shieldHud3Image;
	private readonly Image doubleDamageHudImage;
	private readonly Image goldenCannonsHudImage;
	private readonly Image ghostCannonsHudImage;
	private readonly Image fireCannonsHudImage;
	private readonly Image cannonCountBoxImage;

	/// <summary>
	/// These displayed values are written only through the Set methods, so they are already clamped
	/// when Draw reads them.
	/// </summary>
	private int displayedGold;
	private int displayedDefenseCharges;
	private PlayerCannonPowerUp displayedCannonPowerUp;
	private int displayedCannonPowerUpVolleys;

	private BattleWindDirection windDirection;
	/// <summary>
	/// Before any setter is called, the meters start full and three lives are shown.
	/// </summary>
	private float hullPercent = 1.0f;
	private float windPercent = 1.0f;
	private float cannonPercent = 1.0f;
	private int displayedLives = 3;

	/// <summary>
	/// The panel's top-left corner in battle-area pixels, stored as floats. Bounds rounds these
	/// values each time it is read.
	/// </summary>
	private float x;
	private float y;
	private bool dragging;
	/// <summary>
	/// The mouse position relative to the panel's corner when the drag began. ContinueDrag
	/// subtracts it so the panel does not jump under the cursor.
	/// </summary>
	private Point dragOffset;
	/// <summary>
	/// With this flag set, InitializePosition takes effect only once, and later calls with a new
	/// area size are ignored.
	/// </summary>
	private bool positionInitialized;

	/// <summary>
	/// The panel size is the background image's pixel size scaled by HudScale, so layout depends on
	/// that image file.
	/// </summary>
	public int Width => S(backgroundImage.Width);
	public int Height => S(backgroundImage.Height);
	/// <summary>
	/// Bounds is rebuilt from x and y on every access, so it follows drags at once.
	/// </summary>
	public Rectangle Bounds => new((int)Math.Round(x), (int)Math.Round(y), Width, Height);
	public bool IsDragging => dragging;

	public event Action? MapClicked;
	public event Action? PauseClicked;
	public event Action? CloseClicked;
	public event Action? HideClicked;

	/// <summary>
	/// Asset folders are resolved under the application base directory. Any missing image makes
	/// LoadRequiredImage throw, so the constructor fails instead of producing a partial HUD. The
	/// HUD font is the first family found in the single font file it loads.
	/// </summary>
	public BattleHud()
	{
		string root = AppContext.BaseDirectory;
		string battleHudFolder = Path.Combine(root, "Assets", "Images", "UI");
		string fontsFolder = Path.Combine(root, "Assets", "Fonts");

		backgroundImage = LoadRequiredImage(battleHudFolder, "BATTLEHUD.PNG");
		mapTabImage = LoadRequiredImage(battleHudFolder, "MAPTAB.PNG");
		pauseTabImage = LoadRequiredImage(battleHudFolder, "PAUSETAB.PNG");
		windArrowImage = LoadRequiredImage(battleHudFolder, "WIND-ARROW.PNG");
		shipDamageMeterImage = LoadRequiredImage(battleHudFolder, "SHIPDAMAGEMETER.PNG");
		windGustMeterImage = LoadRequiredImage(battleHudFolder, "WINDGUSTMETER.PNG");
		cannonWarmupMeterImage = LoadRequiredImage(battleHudFolder, "CANNONWARMUPMETER.PNG");
		regularCannonsImage = LoadRequiredImage(battleHudFolder, "REGULARCANNONS.PNG");
		shipLifeImage = LoadRequiredImage(battleHudFolder, "SHIP_LIFE.PNG");

		healthHudImage = LoadRequiredImage(battleHudFolder, "HEALTHHUD.PNG");

		string powerUpHudFolder = Path.Combine(
			root, "Assets", "Images", "PowerUps", "HUD");

		doubleDamageHudImage = LoadRequiredImage(
			powerUpHudFolder, "DOUBLEDAMAGE_HUD.PNG");

		goldenCannonsHudImage = LoadRequiredImage(
			powerUpHudFolder, "GOLDENCANNONBALLS.PNG");

		ghostCannonsHudImage = LoadRequiredImage(
			powerUpHudFolder, "GHOSTAMMOHUD.PNG");

		fireCannonsHudImage = LoadRequiredImage(
			powerUpHudFolder, "FIREBALLS.PNG");

		cannonCountBoxImage = LoadRequiredImage(
			battleHudFolder, "TEXTINPUTBOX.PNG");

		shieldHud1Image = LoadRequiredImage(powerUpHudFolder, "SHIELDHUD_1.PNG");
		shieldHud2Image = LoadRequiredImage(powerUpHudFolder, "SHIELDHUD_2.PNG");
		shieldHud3Image = LoadRequiredImage(powerUpHudFolder, "SHIELDHUD_3.PNG");

		fonts.AddFontFile(Path.Combine(fontsFolder, "CAPTKL__.TTF"));
		hudFontFamily = fonts.Families[0];
	}

	/// <summary>
	/// The existence check comes first so that the exception names the missing asset and carries
	/// its full path.
	/// </summary>
	private static Image LoadRequiredImage(string folder, string fileName)
	{
		string path = Path.Combine(folder, fileName);

		if (!File.Exists(path))
		{
			throw new FileNotFoundException(
				"Required battle HUD asset was not found: " + fileName,
				path);
		}

		return Image.FromFile(path);
	}

	/// <summary>
	/// Math.Round here rounds halves to the even integer. For example, S(1) = round(2.25) = 2,
	/// S(14.2f) = round(31.95) = 32 and S(2) = round(4.5) = 4.
	/// </summary>
	private static int S(float value)
	{
		return (int)Math.Round(value * HudScale);
	}

	/// <summary>
	/// Each coordinate is scaled and rounded on its own, then offset by Bounds. For MapTabX, 106 ×
	/// 2.25 = 238.5 rounds to 238, so the rectangle edges can differ by a pixel from scaling the
	/// sum.
	/// </summary>
	private Rectangle SR(float localX, float localY, float width, float height)
	{
		return new Rectangle(
			Bounds.X + S(localX),
			Bounds.Y + S(localY),
			S(width),
			S(height));
	}

	public void SetDisplayedGold(int gold)
	{
		// A negative gold amount is shown as 0.
		displayedGold = Math.Max(0, gold);
	}	

	public void SetWindDirection(BattleWindDirection direction)
	{
		windDirection = direction;
	}	
	
	 /// <summary>
	 /// Percentages are clamped to 0..1 here, and DrawMeter clamps them again.
	 /// </summary>
	 public void SetWindBoostPercent(float percent)
    {
        windPercent = Math.Clamp(percent, 0.0f, 1.0f);
    }

    public void SetCannonRechargePercent(float percent)
    {
        cannonPercent = Math.Clamp(percent, 0.0f, 1.0f);
    }

    public void SetHullPercent(float percent)
    {
        hullPercent = Math.Clamp(percent, 0.0f, 1.0f);
    }

    public void SetDisplayedLives(int lives)
    {
        // The count is limited to 0..3 so it never exceeds the three life slots.
        displayedLives = Math.Clamp(lives, 0, 3);
    }

	public void SetDefenseCharges(int charges)
	{
		// The range 0..3 matches the three shield images, and 0 falls back to the health image in
		// DrawStatusIcons.
		displayedDefenseCharges = Math.Clamp(charges, 0, 3);
	}

	/// <summary>
	/// The volley count cannot go below 0. The counter is drawn only when a power-up other than
	/// None is set and at least one volley remains.
	/// </summary>
	public void SetCannonPowerUp(
		PlayerCannonPowerUp powerUp,
		int volleysRemaining)
	{
		displayedCannonPowerUp = powerUp;
		displayedCannonPowerUpVolleys = Math.Max(0, volleysRemaining);
	}

	/// <summary>
	/// Puts the panel 25 pixels in from the right and bottom edges. If the area is smaller than the
	/// panel, the result is negative and ClampToBattleArea moves it to 0.
	/// </summary>
	public void InitializePosition(Size battleAreaSize)
	{
		if (positionInitialized)
		{
			return;
		}

		x = battleAreaSize.Width - Width - StartingRightMargin;
		y = battleAreaSize.Height - Height - StartingBottomMargin;

		ClampToBattleArea(battleAreaSize);
		positionInitialized = true;
	}

	private void ClampToBattleArea(Size battleAreaSize)
	{
		// The maximum is kept at 0 or above so Math.Clamp never gets a maximum below its minimum,
		// which would throw. A panel wider than the area is pinned to x = 0.
		float maxX = Math.Max(0, battleAreaSize.Width - Width);
		float maxY = Math.Max(0, battleAreaSize.Height - Height);

		x = Math.Clamp(x, 0, maxX);
		y = Math.Clamp(y, 0, maxY);
	}

	/// <summary>
	/// The quality modes are set on the caller's Graphics and left in place. The order of the Draw
	/// calls matters, since each layer paints over the ones before it, with the background first.
	/// </summary>
	public void Draw(Graphics graphics)
	{
		graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
		graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
		graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

		DrawBackground(graphics);
		DrawTabs(graphics);
		DrawCompassArrow(graphics);
		DrawGold(graphics);
		DrawLives(graphics);
		DrawStatusIcons(graphics);
		DrawMeters(graphics);
	}

	private void DrawBackground(Graphics graphics)
	{
		graphics.DrawImage(backgroundImage, Bounds);
	}

	private void DrawTabs(Graphics graphics)
	{
		graphics.DrawImage(mapTabImage, SR(MapTabX, MapTabY, MapTabWidth, MapTabHeight));
		graphics.DrawImage(pauseTabImage, SR(PauseTabX, PauseTabY, PauseTabWidth, PauseTabHeight));
	}

	/// <summary>
	/// Returns a rotation in degrees, which GDI+ applies clockwise because its y axis points down.
	/// Any unlisted direction gives 0.
	/// </summary>
	private float GetCompassArrowAngle()
    {
        return windDirection switch
        {
            BattleWindDirection.North => 1.0f,
            BattleWindDirection.NorthEast => 45.0f,
            BattleWindDirection.East => 90.0f,
            BattleWindDirection.SouthEast => 138.0f,
            BattleWindDirection.South => 183.0f,
            BattleWindDirection.SouthWest => 225.0f,
            BattleWindDirection.West => 272.0f,
            BattleWindDirection.NorthWest => 318.0f,
            _ => 0.0f
        };
    }

    /// <summary>
    /// Returns the arrow's centre in unscaled local coordinates for each direction. Any unlisted
    /// direction falls back to the centre point.
    /// </summary>
    private PointF GetCompassArrowPosition()
    {
        return windDirection switch
        {
            BattleWindDirection.North => new PointF(49.0f, 14.0f),
            BattleWindDirection.NorthEast => new PointF(64.0f, 21.0f),
            BattleWindDirection.East => new PointF(71.0f, 35.0f),
            BattleWindDirection.SouthEast => new PointF(64.0f, 50.0f),
            BattleWindDirection.South => new PointF(49.0f, 56.0f),
            BattleWindDirection.SouthWest => new PointF(32.0f, 50.0f),
            BattleWindDirection.West => new PointF(27.0f, 35.0f),
            BattleWindDirection.NorthWest => new PointF(33.0f, 21.0f),
            _ => new PointF(40.0f, 34.0f)                              // center
        };
    }

		/// <summary>
		/// The origin is moved to the arrow's centre before rotating, and the image is drawn at
		/// minus half its size. This makes it spin about its own centre, 68 by 68 pixels since
		/// S(30) = 68.
		/// </summary>
		private void DrawCompassArrow(Graphics graphics)
    {
        PointF localPosition = GetCompassArrowPosition();

        float cx = Bounds.X + S(localPosition.X);
        float cy = Bounds.Y + S(localPosition.Y);

        float arrowWidth = S(30.0f);
        float arrowHeight = S(30.0f);

        // Saving and restoring the state undoes the translate and rotate, so later layers are
        // drawn unrotated.
        GraphicsState state = graphics.Save();

        graphics.TranslateTransform(cx, cy);
        graphics.RotateTransform(GetCompassArrowAngle());

        graphics.DrawImage(
            windArrowImage,
            -arrowWidth / 2.0f,
            -arrowHeight / 2.0f,
            arrowWidth,
            arrowHeight);

        graphics.Restore(state);
    }

	private void DrawGold(Graphics graphics)
	{
		Rectangle textBounds = SR(GoldTextX, GoldTextY, GoldTextWidth, GoldTextHeight);
		// The text box is nudged down by S(1) = 2 pixels. The font below is S(14.2f) = 32 pixels
		// tall.
		textBounds.Offset(0, S(1.0f));

		using Font font = new Font(hudFontFamily, S(14.2f), FontStyle.Regular, GraphicsUnit.Pixel);
        using StringFormat format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap
        };

        using Brush shadow = new SolidBrush(Color.FromArgb(220, 0, 0, 0));
        using Brush gold = new SolidBrush(Color.FromArgb(245, 232, 190));

        // The shadow is the same text shifted 2 pixels right and down and drawn first, so the gold
        // text lands on top of it.
        Rectangle shadowBounds = textBounds;
        shadowBounds.Offset(S(1.0f), S(1.0f));

        string goldText = displayedGold.ToString();

        graphics.DrawString(
            goldText,
            font,
            shadow,
            shadowBounds,
            format);

        graphics.DrawString(
            goldText,
            font,
            gold,
            textBounds,
            format);
    }

	/// <summary>
	/// Each slot is drawn once the count reaches it, so 2 lives fill the first two slots and 0
	/// draws none.
	/// </summary>
	private void DrawLives(Graphics graphics)
    {
        if (displayedLives >= 1)
        {
            graphics.DrawImage(
                shipLifeImage,
                SR(Life1X, LifeY, LifeWidth, LifeHeight));
        }

        if (displayedLives >= 2)
        {
            graphics.DrawImage(
                shipLifeImage,
                SR(Life2X, LifeY, LifeWidth, LifeHeight));
        }

        if (displayedLives >= 3)
        {
            graphics.DrawImage(
                shipLifeImage,
                SR(Life3X, LifeY, LifeWidth, LifeHeight));
        }
    }

	/// <summary>
	/// Golden cannons are drawn at HullIconX, 2 units to the right of the usual spot. Fire cannons
	/// get an enlarged 24-unit box (54 pixels) raised 3 units. Every other power-up uses the chosen
	/// image at the standard cannon rectangle.
	/// </summary>
	private void DrawStatusIcons(Graphics graphics)
	{
		Image cannonImage = displayedCannonPowerUp switch
		{
			PlayerCannonPowerUp.Double => doubleDamageHudImage,
			PlayerCannonPowerUp.Golden => goldenCannonsHudImage,
			PlayerCannonPowerUp.Ghost => ghostCannonsHudImage,
			PlayerCannonPowerUp.Fire => fireCannonsHudImage,
			_ => regularCannonsImage
		};

		Rectangle cannonBounds = SR(
			CannonIconX,
			CannonIconY,
			CannonIconWidth,
			CannonIconHeight);

		if (displayedCannonPowerUp ==
			PlayerCannonPowerUp.Golden)
		{
			Rectangle goldenIconBounds = SR(
				HullIconX,
				CannonIconY,
				CannonIconWidth,
				CannonIconHeight);

			graphics.DrawImage(
				goldenCannonsHudImage,
				goldenIconBounds);
		}
		else if (
			displayedCannonPowerUp ==
			PlayerCannonPowerUp.Fire)
		{
			Rectangle fireIconBounds = SR(
				CannonIconX,
				CannonIconY - 3.0f,
				24.0f,
				24.0f);

			// The source rectangle leaves out a 2-pixel border on each side of the image, so only
			// its inner part is scaled into the larger box.
			Rectangle fireSourceBounds =
				new Rectangle(
					2,
					2,
					fireCannonsHudImage.Width - 4,
					fireCannonsHudImage.Height - 4);

			graphics.DrawImage(
				fireCannonsHudImage,
				fireIconBounds,
				fireSourceBounds.X,
				fireSourceBounds.Y,
				fireSourceBounds.Width,
				fireSourceBounds.Height,
				GraphicsUnit.Pixel);
		}
		else
		{
			graphics.DrawImage(cannonImage, cannonBounds);
		}

		// The number of defense charges selects a shield image, and 0 or any other value shows the
		// plain health image.
		Image shieldImage = displayedDefenseCharges switch
		{
			3 => shieldHud3Image,
			2 => shieldHud2Image,
			1 => shieldHud1Image,
			_ => healthHudImage
		};

		graphics.DrawImage(
			shieldImage,
			SR(HullIconX, HullIconY, HullIconWidth, HullIconHeight));

		if (displayedCannonPowerUp !=
			PlayerCannonPowerUp.None &&
			displayedCannonPowerUpVolleys > 0)
		{
			DrawCannonPowerUpCounter(graphics);
		}
	}

	/// <summary>
	/// Draws a small box left of the cannon icon with the remaining volleys in it. The text is
	/// shifted down by S(2) = round(4.5) = 4 pixels, and the shadow sits a further 2 pixels right
	/// and down.
	/// </summary>
	private void DrawCannonPowerUpCounter(Graphics graphics)
	{
		Rectangle counterBounds = SR(
			82.0f,
			58.0f,
			15.0f,
			13.0f);

		graphics.DrawImage(
			cannonCountBoxImage,
			counterBounds);

		using Font font = new Font(
			hudFontFamily,
			S(10.5f),
			FontStyle.Regular,
			GraphicsUnit.Pixel);

		using StringFormat format = new StringFormat
		{
			Alignment = StringAlignment.Center,
			LineAlignment = StringAlignment.Center
		};

		using Brush shadow =
			new SolidBrush(Color.Black);

		using Brush gold =
			new SolidBrush(Color.FromArgb(245, 232, 190));

		Rectangle textBounds = counterBounds;
		textBounds.Offset(0, S(2.0f));

		Rectangle shadowBounds = textBounds;
		shadowBounds.Offset(S(1.0f), S(1.0f));

		string volleysText =
			displayedCannonPowerUpVolleys.ToString();

		graphics.DrawString(
			volleysText,
			font,
			shadow,
			shadowBounds,
			format);

		graphics.DrawString(
			volleysText,
			font,
			gold,
			textBounds,
			format);
	}

	/// <summary>
	/// The three meters share one image-and-clip routine and differ only in their image, row and
	/// percentage.
	/// </summary>
	private void DrawMeters(Graphics graphics)
    {
        DrawMeter(
            graphics,
            cannonWarmupMeterImage,
            SR(CannonMeterX, CannonMeterY, CannonMeterWidth, CannonMeterHeight),
            cannonPercent);

        DrawMeter(
            graphics,
            windGustMeterImage,
            SR(WindMeterX, WindMeterY, WindMeterWidth, WindMeterHeight),
            windPercent);

        DrawMeter(
            graphics,
            shipDamageMeterImage,
            SR(HullMeterX, HullMeterY, HullMeterWidth, HullMeterHeight),
            hullPercent);
    }

    /// <summary>
    /// The meter image is revealed from the left by clipping rather than stretched. Zero draws
    /// nothing, and 0.995 or more shows the full width. Otherwise the width is rounded and kept at
    /// least 1 pixel: with S(99) = 223, 0.5 gives round(111.5) = 112, and 0.001 gives 0, which is
    /// raised to 1.
    /// </summary>
    private static void DrawMeter(
        Graphics graphics,
        Image meterImage,
        Rectangle destinationBounds,
        float percent)
    {
        percent = Math.Clamp(percent, 0.0f, 1.0f);

        if (percent <= 0.0f)
        {
            return;
        }

        int visibleWidth;

        if (percent >= 0.995f)
        {
            visibleWidth = destinationBounds.Width;
        }
        else
        {
            visibleWidth = Math.Clamp(
                (int)Math.Round(destinationBounds.Width * percent),
                1,
                destinationBounds.Width);
        }

        Rectangle visibleBounds = new Rectangle(
            destinationBounds.X,
            destinationBounds.Y,
            visibleWidth,
            destinationBounds.Height);

        // Saving and restoring the state puts back the caller's clip, so drawing after the meter
        // is not cut to its rectangle.
        GraphicsState state = graphics.Save();

        graphics.SetClip(visibleBounds);
        graphics.DrawImage(meterImage, destinationBounds);

        graphics.Restore(state);
    }

	/// <summary>
	/// Each hit test rebuilds its rectangle through SR from the current position. The close and
	/// hide buttons have no images of their own and are areas on the background.
	/// </summary>
	public bool IsMapTabAtPoint(Point mousePosition)
	{
		return SR(MapTabX, MapTabY, MapTabWidth, MapTabHeight).Contains(mousePosition);
	}

	public bool IsPauseTabAtPoint(Point mousePosition)
	{
		return SR(PauseTabX, PauseTabY, PauseTabWidth, PauseTabHeight).Contains(mousePosition);
	}

	public bool IsCloseButtonAtPoint(Point mousePosition)
	{
		return SR(CloseButtonX, CloseButtonY, CloseButtonWidth, CloseButtonHeight).Contains(mousePosition);
	}

	public bool IsHideButtonAtPoint(Point mousePosition)
	{
		return SR(HideButtonX, HideButtonY, HideButtonWidth, HideButtonHeight).Contains(mousePosition);
	}

	/// <summary>
	/// The tests run in a fixed order and the first hit wins. It returns true for a hit even when
	/// no handler is subscribed, and false lets the caller handle the click.
	/// </summary>
	public bool HandleClick(Point mousePosition)
	{
		if (IsMapTabAtPoint(mousePosition))
		{
			MapClicked?.Invoke();
			return true;
		}

		if (IsPauseTabAtPoint(mousePosition))
		{
			PauseClicked?.Invoke();
			return true;
		}

		if (IsCloseButtonAtPoint(mousePosition))
		{
			CloseClicked?.Invoke();
			return true;
		}

		if (IsHideButtonAtPoint(mousePosition))
		{
			HideClicked?.Invoke();
			return true;
		}

		return false;
	}

	/// <summary>
	/// This checks Bounds only, so the tab strip above the panel is not counted.
	/// </summary>
	public bool Contains(Point point)
	{
		return Bounds.Contains(point);
	}

	/// <summary>
	/// Presses on a tab or button never start a drag, so a click on them is not taken as a move.
	/// Points outside Bounds are refused. Otherwise the grab offset is recorded.
	/// </summary>
	public bool BeginDrag(Point mousePosition)
	{
		if (IsMapTabAtPoint(mousePosition) ||
			IsPauseTabAtPoint(mousePosition) ||
			IsCloseButtonAtPoint(mousePosition) ||
			IsHideButtonAtPoint(mousePosition))
		{
			return false;
		}

		if (!Contains(mousePosition))
		{
			return false;
		}

		dragging = true;
		dragOffset = new Point(
			mousePosition.X - Bounds.X,
			mousePosition.Y - Bounds.Y);

		return true;
	}

	/// <summary>
	/// The new corner is the mouse position minus the grab offset, then clamped to the area. For
	/// example, grabbing at (500,400) with Bounds at (450,380) stores (50,20), so moving to
	/// (600,450) puts the corner at (550,430).
	/// </summary>
	public bool ContinueDrag(Point mousePosition, Size battleAreaSize)
	{
		if (!dragging)
		{
			return false;
		}

		x = mousePosition.X - dragOffset.X;
		y = mousePosition.Y - dragOffset.Y;

		ClampToBattleArea(battleAreaSize);
		return true;
	}

	/// <summary>
	/// Returns true only if a drag was active, so extra mouse-up events are reported as not
	/// handled.
	/// </summary>
	public bool EndDrag()
	{
		if (!dragging)
		{
			return false;
		}

		dragging = false;
		return true;
	}
}
