using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace FenraLin.Imaging;

/// <summary>A minimal PNG encoder: signature + IHDR + one IDAT + IEND,
/// filter-0 rows through zlib. No interlacing, no palette, no dependencies.</summary>
public static class Png
{
    /// <summary>PNG-encodes a decoded texture, shrunk first to at most
    /// <paramref name="maxSide"/> on the larger side; returns the bytes and
    /// the size that was written.</summary>
    public static ValueTuple<byte[], int, int> Encode(DecodedTexture t, int maxSide)
    {
        var (w, h, rgba) = Shrink(t.Width, t.Height, t.Rgba, maxSide);
        return (Encode(w, h, rgba, t.HasAlpha), w, h);
    }

    /// <summary>PNG-encodes tight RGBA data, as RGBA (IHDR type 6) or, without
    /// <paramref name="alpha"/>, as RGB (type 2).</summary>
    public static byte[] Encode(int width, int height, byte[] rgba, bool alpha = true)
    {
        int bpp = alpha ? 4 : 3;
        using var o = new MemoryStream();
        // signature
        o.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        // IHDR bytes 10 to 12, compression, filter and interlace, stay 0, which PNG requires.
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        ihdr[8] = 8;                       // bit depth
        ihdr[9] = (byte)(alpha ? 6 : 2);   // color type: RGBA or RGB
        Chunk(o, "IHDR", ihdr);
        // Raw rows — one 0 before each, the "none" filter
        using (var raw = new MemoryStream())
        {
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
            {
                // Filter byte 0 at the front is never written, so it stays the "none" filter for
                // every row.
                var row = new byte[1 + width * bpp];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // The source is always 4 bytes a pixel; only the output drops alpha.
                        int s = (y * width + x) * 4, d = 1 + x * bpp;
                        row[d] = rgba[s]; row[d + 1] = rgba[s + 1]; row[d + 2] = rgba[s + 2];
                        if (alpha) row[d + 3] = rgba[s + 3];
                    }
                    z.Write(row);
                }
                // disposing `z` flushes the final DEFLATE block; `raw` holds the bytes we need
            }
            // Only read once z is disposed, or the final block would be missing.
            Chunk(o, "IDAT", raw.ToArray());
        }
        Chunk(o, "IEND", []);
        return o.ToArray();
    }

    // --- internals ------------------------------------------------------------

    /// <summary>Area-averaged shrink to at most <paramref name="maxSide"/> on
    /// the larger side; data already small enough comes back as it is</summary>
    public static ValueTuple<int, int, byte[]> Shrink(int w, int h, byte[] rgba, int maxSide)
    {
        if (w <= maxSide && h <= maxSide) return (w, h, rgba);
        // Scale factor, e.g. 1000x500 with maxSide 256 gives s = 3.906 and a 256x128 result.
        double s = (double)Math.Max(w, h) / maxSide;
        int nw = Math.Max(1, (int)Math.Round(w / s)), nh = Math.Max(1, (int)Math.Round(h / s));
        var o = new byte[nw * nh * 4];
        for (int y = 0; y < nh; y++)
        {
            // Integer division splits rows into bands; Max keeps each band at least one row when
            // shrinking little.
            int y0 = y * h / nh, y1 = Math.Max(y0 + 1, (y + 1) * h / nh);
            for (int x = 0; x < nw; x++)
            {
                int x0 = x * w / nw, x1 = Math.Max(x0 + 1, (x + 1) * w / nw);
                // k is never zero, since every band has at least one pixel.
                long r = 0, g = 0, b = 0, a = 0; long k = 0;
                for (int j = y0; j < y1; j++)
                    for (int i = x0; i < x1; i++)
                    {
                        int p = (j * w + i) * 4;
                        r += rgba[p]; g += rgba[p + 1]; b += rgba[p + 2]; a += rgba[p + 3]; k++;
                    }
                int q = (y * nw + x) * 4;
                o[q] = (byte)(r / k); o[q + 1] = (byte)(g / k); o[q + 2] = (byte)(b / k); o[q + 3] = (byte)(a / k);
            }
        }
        return (nw, nh, o);
    }

    // --- PNG plumbing ---------------------------------------------------------

    private static void Chunk(Stream s, string type, byte[] data)
    {
        // The same 4 bytes are reused afterwards for the CRC.
        Span<byte> len = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
        s.Write(len);
        var t = Encoding.ASCII.GetBytes(type);
        s.Write(t);
        s.Write(data);
        // The CRC covers type and data but not the length, starting from all ones and inverted at
        // the end.
        uint crc = Crc(Crc(0xFFFFFFFFu, t), data) ^ 0xFFFFFFFFu;
        BinaryPrimitives.WriteUInt32BigEndian(len, crc);
        s.Write(len);
    }

    private static readonly uint[] Table = MakeTable();
    private static uint[] MakeTable()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }
    private static uint Crc(uint crc, byte[] data)
    {
        foreach (byte b in data) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
