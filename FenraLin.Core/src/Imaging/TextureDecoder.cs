using System;
using LibreMetaverse;
using LibreMetaverse.Assets;
using LibreMetaverse.Imaging;

namespace FenraLin.Imaging;

/// <summary>RGBA8 pixels, four bytes a pixel, row by row, and whether any of
/// them is less than opaque.</summary>
public sealed record DecodedTexture(int Width, int Height, bool HasAlpha, byte[] Rgba);

/// <summary>Turns JPEG2000 texture data into RGBA pixels, and shrinks them.</summary>
public static class TextureDecoder
{
    /// <summary>Shrinks to at most <paramref name="max"/> on the larger side
    /// by area averaging, the colours weighted by their alpha; a texture
    /// already small enough comes back as it is.</summary>
    public static DecodedTexture Shrink(DecodedTexture t, int max)
    {
        // Capped at 1 so a texture is never enlarged.
        double f = Math.Min(1.0, (double)max / Math.Max(t.Width, t.Height));
        if (f >= 1.0) return t;

        int w = Math.Max(1, (int)Math.Round(t.Width * f));
        int h = Math.Max(1, (int)Math.Round(t.Height * f));
        var o = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            int y0 = y * t.Height / h, y1 = Math.Max(y0 + 1, (y + 1) * t.Height / h);
            for (int x = 0; x < w; x++)
            {
                int x0 = x * t.Width / w, x1 = Math.Max(x0 + 1, (x + 1) * t.Width / w);
                long r = 0, g = 0, b = 0, a = 0, n = 0;
                for (int j = y0; j < y1; j++)
                {
                    int j0 = j * t.Width * 4;
                    for (int i = x0; i < x1; i++)
                    {
                        int p = j0 + i * 4, al = t.Rgba[p + 3];
                        // Colour is weighted by alpha so fully transparent pixels add no colour to
                        // the average.
                        r += t.Rgba[p] * al; g += t.Rgba[p + 1] * al; b += t.Rgba[p + 2] * al;
                        a += al;
                        n++;
                    }
                }
                int q = (y * w + x) * 4;
                // A fully transparent block keeps colour 0, which the zeroed array already holds.
                if (a > 0) { o[q] = (byte)(r / a); o[q + 1] = (byte)(g / a); o[q + 2] = (byte)(b / a); }
                // Alpha is averaged over all pixels of the block, n never being zero.
                o[q + 3] = (byte)(a / n);
            }
        }
        return new DecodedTexture(w, h, t.HasAlpha, o);
    }

    /// <summary>null when the data doesn't decode or decodes to an empty image.
    /// Missing colour channels are filled from the first one there is.</summary>
    public static DecodedTexture? Decode(byte[] j2c)
    {
        var t = new AssetTexture(UUID.Zero, j2c);
        if (!t.Decode() || t.Image is not { Width: > 0, Height: > 0 } img) return null;

        int n = img.Width * img.Height;
        // With no red channel the bump channel stands in, and with neither the image comes out
        // black.
        var red = img.Red ?? img.Bump ?? new byte[n];
        var green = img.Green ?? red;
        var blue = img.Blue ?? red;
        var alpha = img.Channels.HasFlag(ManagedImage.ImageChannels.Alpha) ? img.Alpha : null;
        var rgba = new byte[n * 4];
        bool cut = false;
        for (int i = 0, o = 0; i < n; i++, o += 4)
        {
            rgba[o] = red[i]; rgba[o + 1] = green[i]; rgba[o + 2] = blue[i];
            // No alpha channel means fully opaque.
            byte a = alpha?[i] ?? 255;
            rgba[o + 3] = a;
            if (a != 255) cut = true;
        }
        return new DecodedTexture(img.Width, img.Height, cut, rgba);
    }
}
