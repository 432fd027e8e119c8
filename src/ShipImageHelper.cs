/*
 * Produces recoloured copies of ship sprites by finding green sail pixels and replacing them with
 * a chosen sail colour, and also builds red-tinted frames for critical damage. Each public method
 * copies the source into a working bitmap and walks every pixel into a new 32-bit
 * premultiplied-alpha bitmap of the same size. It then disposes the copy and returns the new
 * bitmap, which the caller owns. The player overload reads its colour from
 * ShipProfile.SailColorIndex, while the enemy overload takes an EnemySailColor. Both recolouring
 * paths convert back to RGB through FromHsv.
 */
using System.Drawing;
using System.Drawing.Imaging;
using DesktopGalleonReborn.Core;
using DesktopGalleonReborn.Game.Battle;
using System;

namespace DesktopGalleonReborn
{
    public static class ShipImageHelper
    {
        private static readonly Color DefaultSail = Color.FromArgb(245, 238, 205);

        /// <summary>
        /// Indices 0 to 4 map to fixed colours; any other index falls back to the default parchment
        /// colour.
        /// </summary>
        public static Color GetSailColor()
        {
            return ShipProfile.SailColorIndex switch
            {
                0 => DefaultSail,
                1 => Color.FromArgb(245, 245, 245),
                2 => Color.FromArgb(5, 5, 5),
                3 => Color.FromArgb(190, 35, 35),
                4 => Color.FromArgb(35, 40, 150),
                _ => DefaultSail
            };
        }

        public static Bitmap RecolorGreenSails(Image source)
        {
            var original = new Bitmap(source);
            var result = new Bitmap(
                original.Width,
                original.Height,
                PixelFormat.Format32bppPArgb
            );

            Color sailColor = GetSailColor();
            float targetHue = sailColor.GetHue();
            float targetSaturation = sailColor.GetSaturation();

            for (int y = 0; y < original.Height; y++)
            {
                for (int x = 0; x < original.Width; x++)
                {
                    Color pixel = original.GetPixel(x, y);

                    // Fully transparent pixels are copied unchanged and skip the colour tests.
                    if (pixel.A == 0)
                    {
                        result.SetPixel(x, y, pixel);
                        continue;
                    }

                    float hue = pixel.GetHue();
                    float saturation = pixel.GetSaturation();
                    // Brightness here is the HSV value, the largest channel divided by 255,
                    // whereas GetHue and GetSaturation follow the HSL model.
                    float brightness = Math.Max(
                        pixel.R,
                        Math.Max(pixel.G, pixel.B)
                    ) / 255f;

                    // A pixel counts as sail when it is green-hued (70 to 165 degrees), saturated
                    // enough, not too dark, and has green as its largest channel. For (40, 160,
                    // 60), hue is 130, saturation 0.6 and brightness about 0.63, so the pixel is
                    // recoloured.
                    bool isSailPixel =
                        hue >= 70f &&
                        hue <= 165f &&
                        saturation >= 0.22f &&
                        brightness >= 0.16f &&
                        pixel.G >= pixel.R &&
                        pixel.G >= pixel.B;

                    if (!isSailPixel)
                    {
                        result.SetPixel(x, y, pixel);
                        continue;
                    }

                    Color recolored;

                    // Indices 0, 1 and 2 use a fixed hue and saturation with scaled brightness.
                    // Every other index, including ones GetSailColor does not list, keeps the
                    // pixel's brightness and takes hue and saturation from GetSailColor. Shading
                    // survives because brightness always comes from the original pixel.
                    if (ShipProfile.SailColorIndex == 0)
{
    recolored = FromHsv(
    45f,
    0.22f,
    Math.Min(1f, brightness * 1.2f),
    pixel.A
);
}
else if (ShipProfile.SailColorIndex == 1)
{
    recolored = FromHsv(
    0f,
    0f,
    Math.Min(1f, brightness * 1.35f),
    pixel.A
);
}
else if (ShipProfile.SailColorIndex == 2)
{
    recolored = FromHsv(
    0f,
    0f,
    brightness * 0.55f,
    pixel.A
);
}
else
{
    // For index 3 the target (190, 35, 35) has hue 0 and saturation about 0.69, so the pixel (40,
    // 160, 60) becomes roughly (160, 49, 49).
    recolored = FromHsv(
    targetHue,
    targetSaturation,
    brightness,
    pixel.A
);
}

result.SetPixel(x, y, recolored);
                }
            }

            original.Dispose();
            return result;
        }

       public static Bitmap RecolorGreenSails(
    Image source,
    EnemySailColor sailColor
)
{
    var original = new Bitmap(source);
    var result = new Bitmap(
        original.Width,
        original.Height,
        PixelFormat.Format32bppPArgb
    );

    // Colours other than White, Black and Red fall to a near-white whose saturation is zero, so
    // FromHsv returns grey at the pixel's own brightness.
    Color targetColor = sailColor switch
    {
        EnemySailColor.White => DefaultSail,
        EnemySailColor.Black => Color.FromArgb(5, 5, 5),
        EnemySailColor.Red => Color.FromArgb(190, 35, 35),
        _ => Color.FromArgb(245, 245, 245)
    };

    float targetHue = targetColor.GetHue();
    float targetSaturation = targetColor.GetSaturation();

    for (int y = 0; y < original.Height; y++)
    {
        for (int x = 0; x < original.Width; x++)
        {
            Color pixel = original.GetPixel(x, y);

            if (pixel.A == 0)
            {
                result.SetPixel(x, y, pixel);
                continue;
            }

            float hue = pixel.GetHue();
            float saturation = pixel.GetSaturation();
            float brightness =
                Math.Max(pixel.R, Math.Max(pixel.G, pixel.B)) / 255f;

            bool isSailPixel =
                hue >= 70f &&
                hue <= 165f &&
                saturation >= 0.22f &&
                brightness >= 0.16f &&
                pixel.G >= pixel.R &&
                pixel.G >= pixel.B;

            if (!isSailPixel)
            {
                result.SetPixel(x, y, pixel);
                continue;
            }

            // White ignores targetColor and uses the same parchment formula as player index 0, and
            // Black darkens like index 2. Every other colour keeps the pixel's brightness and
            // takes the target's hue and saturation.
            Color recolored =
                sailColor == EnemySailColor.White
                    ? FromHsv(45f, 0.22f, Math.Min(1f, brightness * 1.2f), pixel.A)
                    : sailColor == EnemySailColor.Black
                        ? FromHsv(0f, 0f, brightness * 0.55f, pixel.A)
                        : FromHsv(targetHue, targetSaturation, brightness, pixel.A);

            result.SetPixel(x, y, recolored);
        }
    }

    original.Dispose();
    return result;
}
        /// <summary>
        /// Unlike the recolour methods, this tints every opaque pixel: the sail test only chooses
        /// orange over red for sail pixels, and redOnly makes them all red.
        /// </summary>
        public static Bitmap CreateCriticalDamageFrame(
    Image source,
    bool redOnly = false
)
{
    var original = new Bitmap(source);
    var result = new Bitmap(
        original.Width,
        original.Height,
        PixelFormat.Format32bppPArgb
    );

    for (int y = 0; y < original.Height; y++)
    {
        for (int x = 0; x < original.Width; x++)
        {
            Color pixel = original.GetPixel(x, y);

            if (pixel.A == 0)
            {
                result.SetPixel(x, y, pixel);
                continue;
            }

            float hue = pixel.GetHue();
            float saturation = pixel.GetSaturation();
            float brightness =
                Math.Max(pixel.R, Math.Max(pixel.G, pixel.B)) / 255f;

            bool isGreenSail =
                hue >= 70f &&
                hue <= 165f &&
                saturation >= 0.22f &&
                brightness >= 0.16f &&
                pixel.G >= pixel.R &&
                pixel.G >= pixel.B;

            Color damaged;

            if (redOnly)
            {
                damaged = Color.FromArgb(
                    pixel.A,
                    255,
                    55,
                    55
                );
            }
            else if (isGreenSail)
            {
                // Parchment / flame-coloured sail
                damaged = Color.FromArgb(
                    pixel.A,
                    255,
                    115,
                    30
                );
            }
            else
            {
                // Everything else: hull, mast, gunports...
                damaged = Color.FromArgb(
                    pixel.A,
                    255,
                    55,
                    55
                );
            }

            // Blends a quarter of each original channel with three quarters of the tint and keeps
            // alpha. The sail pixel (40, 160, 60) becomes (201, 126, 38), where 37.5 rounds to the
            // even value 38.
            int r = (int)Math.Round(
                pixel.R * 0.25f + damaged.R * 0.75f
            );
            int g = (int)Math.Round(
                pixel.G * 0.25f + damaged.G * 0.75f
            );
            int b = (int)Math.Round(
                pixel.B * 0.25f + damaged.B * 0.75f
            );

            Color finalColor = Color.FromArgb(
                pixel.A,
                Math.Clamp(r, 0, 255),
                Math.Clamp(g, 0, 255),
                Math.Clamp(b, 0, 255)
            );

            result.SetPixel(x, y, finalColor);
        }
    }

    original.Dispose();
    return result;
}

        private static Color FromHsv(
    float hue,
    float saturation,
    float value,
    int alpha
)
{
    // Clamping value to 0 to 1 keeps the brightness multipliers above from pushing any channel
    // past 255.
    value = Math.Max(0f, Math.Min(1f, value));
    saturation = Math.Max(0f, Math.Min(1f, saturation));

    // Zero saturation short-circuits to grey and ignores the hue.
    if (saturation <= 0f)
    {
        int gray = Clamp((int)(value * 255));

        return Color.FromArgb(
            alpha,
            gray,
            gray,
            gray
        );
    }

    // Hue is split into one of six 60-degree sectors plus a fraction within that sector; hue 360
    // gives sector 6, which the modulo maps back to sector 0 (red).
    float h = hue / 60f;
    int sector = (int)Math.Floor(h);
    float fraction = h - sector;

    float p = value * (1f - saturation);
    float q = value * (1f - saturation * fraction);
    float t = value * (1f - saturation * (1f - fraction));

    float r;
    float g;
    float b;

    switch (sector % 6)
    {
        case 0:
            r = value;
            g = t;
            b = p;
            break;

        case 1:
            r = q;
            g = value;
            b = p;
            break;

        case 2:
            r = p;
            g = value;
            b = t;
            break;

        case 3:
            r = p;
            g = q;
            b = value;
            break;

        case 4:
            r = t;
            g = p;
            b = value;
            break;

        // Handles sector 5, which runs from magenta back to red.
        default:
            r = value;
            g = p;
            b = q;
            break;
    }

    // Channels are truncated rather than rounded before being clamped to 0 to 255.
    return Color.FromArgb(
        alpha,
        Clamp((int)(r * 255)),
        Clamp((int)(g * 255)),
        Clamp((int)(b * 255))
    );
}

private static int Clamp(int value)
{
    return Math.Max(0, Math.Min(255, value));
}
    }
}
