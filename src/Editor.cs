/*
 * Decodes the game's ZL and WTL texture data and block-compressed images (8-byte colour blocks, or
 * 16-byte blocks with 4-bit or interpolated alpha), and encodes pixels into 16-byte
 * interpolated-alpha blocks. It also enlarges a bitmap region with a fixed-point four-tap filter
 * plus a diagonal correction, and reads image entries from ZIP archives, including traditionally
 * encrypted ones. ReadZL and ReadWTL locate or unpack block data and hand it to Decode. Decode
 * shares Pitch, Ramp and Alpha with Encode, so both agree on the block layout. ZipImages.Read
 * walks the entries from DirectoryOf, decrypts with Unseal when flagged, inflates, checks CRC-32
 * and decodes each image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Linq;
namespace SoldaLin
{
    enum ImportMode { Append, Overwrite, Insert, Selected }
    /// <summary>
    /// Every method here is static and no state is kept between calls.
    /// </summary>
    static class Texture
    {
        /// <summary>
        /// Counts 4-pixel blocks across one dimension. Without power it rounds up, so width 10
        /// gives 3. With power it returns the smallest power of two whose four-fold covers the
        /// width, so width 20 gives 8 rather than 5, and width 0 gives 1.
        /// </summary>
        static int Pitch(int width, bool power)
        {
            if (!power)
                return (width + 3) / 4;
            int pitch = 1;
            while (pitch * 4 < width)
                pitch *= 2;
            return pitch;
        }

        /// <summary>
        /// Reads a ZL index: a data-start value, then a packed word with the version in its top 7
        /// bits and the entry count in the low 25 bits, then one record per entry. Each present,
        /// non-empty entry becomes a frame built by source.Frame from its block range and a
        /// decoding callback. Absent or zero-sized entries become empty cels, so list positions
        /// stay aligned with the file's entries.
        /// </summary>
        public static List<Cel> ReadZL(BinaryReader r, FileSource source)
        {
            int dataTop = r.ReadInt32();
            int packed = r.ReadInt32();
            int version = unchecked((int)((uint)packed >> 25));
            int count = packed & 0x1ffffff;
            // Rejects versions above 1, counts outside 1..1,000,000, and a data start too small
            // for the count or lying past the last four bytes of the stream.
            if (version > 1 || count < 1 || count > Pack.Cap || dataTop < 4 + count || dataTop > r.BaseStream.Length - 4)
                throw new InvalidDataException("仅支持 Zircon ZL v0 / v1 独立主图层。");
            var images = new List<Cel>();
            for (int i = 0; i < count; i++)
            {
                // A false flag byte marks an absent entry whose record is only that byte.
                if (!r.ReadBoolean())
                {
                    images.Add(new Cel(0, 0, 0, 0, null, null));
                    continue;
                }
                int offset = r.ReadInt32();
                int width = r.ReadInt16(), height = r.ReadInt16(), cx = r.ReadInt16(), cy = r.ReadInt16();
                // Thirteen more record bytes are skipped; a short read means the index was
                // truncated.
                if (r.ReadBytes(13).Length != 13)
                    throw new EndOfStreamException();
                if (width == 0 || height == 0)
                {
                    images.Add(new Cel(0, 0, 0, 0, null, null));
                    continue;
                }

                Pixels.Check(width, height);
                // Unpadded block count times block size: version 0 uses 8-byte blocks and version
                // 1 uses 16-byte ones, so a 10x6 version 1 image needs 3*2*16 = 96 bytes.
                int size = Pitch(width, false) * Pitch(height, false) * (version == 0 ? 8 : 16);
                // The long cast keeps offset plus size from overflowing before the comparison with
                // the stream length.
                if (offset < 4 + dataTop || (long)offset + size > r.BaseStream.Length)
                    throw new InvalidDataException("ZL 索引越界。");
                // The callback decodes version 0 as type 1 and version 1 as type 5, both with the
                // same unpadded pitch used for size.
                images.Add(source.Frame(offset, size, width, height, cx, cy, buf => Decode(buf, width, height, version == 0 ? 1 : 5, false), null));
            }
            return images;
        }

        /// <summary>
        /// Decodes a WTL texture of the given type, with block rows laid out at the power-of-two
        /// pitch from Pitch(w, true) unless a v2 payload unpacks to the unpadded size. Only types
        /// 1, 3 and 5 are accepted, with 0 read as 1.
        /// </summary>
        public static Bitmap ReadWTL(byte[] bytes, int w, int h, int type, bool v2)
        {
            if (type == 0)
                type = 1; // Legacy: the type field zero means DXT1.
            switch (type)
            {
                case 1: // 与经典 DXT1 对应；DXT3 = 3、DXT5 = 5。
                case 3:
                case 5:
                    int pitch = Pitch(w, true);
                    int rows = Pitch(h, false);
                    if (v2)
                    {
                        // IO.Unzip receives the padded byte count for this type. A result of
                        // exactly that length is decoded with the padded pitch; any other length
                        // is decoded as unpadded, and Decode throws if that does not fit either.
                        // For w=20, h=8 and type 1 this is 128 bytes padded against 80 unpadded.
                        byte[] blocks = IO.Unzip(bytes, pitch * rows * (type == 1 ? 8 : 16), "raw", 0);
                        return Decode(blocks, w, h, type, blocks.Length == pitch * rows * (type == 1 ? 8 : 16));
                    }

                    // v1 is run-length coded: each 8-byte header alternates
                    // runs of skipped and stored blocks; stored runs are
                    // followed by their raw 8-byte blocks.
                    int src = 0, dst = 0;
                    // Eight bytes per block for every type, since v1 data is decoded as type 1
                    // below. The array starts zeroed, so a block whose last four bytes are set to
                    // 255 has equal zero endpoints and selects palette entry 3, which Ramp makes
                    // transparent in non-opaque mode.
                    byte[] stream = new byte[pitch * rows * 8];
                    while (src < bytes.Length && dst < pitch * rows)
                    {
                        int pair = src;
                        src += 8;
                        if (src > bytes.Length)
                            throw new EndOfStreamException();
                        // Even header bytes count skipped blocks and odd ones count stored blocks.
                        // A header starting 2,3 skips two blocks, then copies the next three
                        // 8-byte blocks from the input.
                        for (int i = 0; i < 8; i++)
                        {
                            int count = bytes[pair + i];
                            if ((i & 1) != 0 && count > 0)
                            {
                                // A stored run must fit both in the remaining input and in the
                                // block grid.
                                if (src + 8 * count > bytes.Length || dst + count > pitch * rows)
                                    throw new InvalidDataException("WTL 色块长度无效。");
                                Buffer.BlockCopy(bytes, src, stream, dst * 8, count * 8);
                                src += 8 * count;
                            }
                            else
                            {
                                // Skipped runs are clamped to the grid, but dst still advances by
                                // the full count, which ends the outer loop once the grid is
                                // passed.
                                for (int j = dst; j < Math.Min(dst + count, pitch * rows); j++)
                                    for (int k = 4; k < 8; k++)
                                        stream[j * 8 + k] = 255; // A skipped block decodes as transparent.
                            }
                            dst += count;
                        }
                    }
                    // Blocks that the input never reached are made transparent as well.
                    for (int j = dst; j < pitch * rows; j++)
                        for (int k = 4; k < 8; k++)
                            stream[j * 8 + k] = 255;
                    return Decode(stream, w, h, 1, true);
                default:
                    throw new InvalidDataException("未支持此 WTL 纹理类型。");
            }
        }

        /// <summary>
        /// Blends two colours channel by channel as (c*(denom-n) + d*n)/denom with integer
        /// division, and forces alpha to 255. For red 255 against 0 with n=1 and denom=3, the
        /// result is 170.
        /// </summary>
        static int Mix(int c, int d, int n, int denom)
        {
            int a = unchecked((int)0xff000000);
            for (int i = 0; i < 24; i += 8)
                a |= ((((c >> i) & 255) * (denom - n) + ((d >> i) & 255) * n) / denom) << i;
            return a;
        }

        /// <summary>
        /// Fills a block's colour palette from two 16-bit endpoints converted by Pixels.RGB. Opaque
        /// mode, or a first endpoint numerically greater than the second, gives two colours
        /// interpolated in thirds. Otherwise entry 2 is the midpoint and entry 3 is 0, fully
        /// transparent.
        /// </summary>
        static void Ramp(int[] colors, int a, int b, bool opaque)
        {
            colors[0] = Pixels.RGB(a);
            colors[1] = Pixels.RGB(b);
            if (opaque || a > b)
            {
                colors[2] = Mix(colors[0], colors[1], 1, 3);
                colors[3] = Mix(colors[0], colors[1], 2, 3);
            }
            else
            {
                colors[2] = Mix(colors[0], colors[1], 1, 2);
                colors[3] = 0;
            }
        }

        /// <summary>
        /// Fills the 8-entry alpha palette. If a &gt; b, six values are interpolated in sevenths;
        /// otherwise four are interpolated in fifths and entries 6 and 7 are fixed at 0 and 255.
        /// For a=200 and b=60, entry 2 is (6*200+60)/7 = 180.
        /// </summary>
        static void Alpha(int[] t, int a, int b)
        {
            t[0] = a;
            t[1] = b;
            int ratio = a > b ? 7 : 5;
            for (int i = 1; i < ratio; i++)
                t[1 + i] = ((ratio - i) * a + i * b) / ratio;
            if (ratio == 5)
            {
                t[6] = 0;
                t[7] = 255;
            }
        }

        /// <summary>
        /// Type 1 blocks are 8 bytes; types 3 and 5 place an 8-byte alpha half in front of the
        /// 8-byte colour half. The length must equal the pitch from Pitch(w, power) times the
        /// unpadded row count times the block size.
        /// </summary>
        public static Bitmap Decode(byte[] blocks, int w, int h, int type, bool power)
        {
            int pitch = Pitch(w, power);
            int size = type == 1 ? 8 : 16;
            if (blocks.Length != pitch * Pitch(h, false) * size)
                throw new InvalidDataException("纹理大小不匹配。");
            int[] pixels = new int[w * h];
            int[] colors = new int[4];
            int[] alphas = new int[8];
            for (int y0 = 0; y0 < h; y0 += 4)
            {
                for (int x0 = 0; x0 < w; x0 += 4)
                {
                    // Blocks are stored row by row, pitch blocks per row, so padding columns past
                    // the image are never read.
                    int offset = (y0 / 4 * pitch + x0 / 4) * size;
                    ulong indices = 0;
                    if (type != 1)
                    {
                        // For type 3 these 64 bits are sixteen 4-bit alphas. For type 5 the first
                        // two bytes are endpoints and the remaining 48 bits hold sixteen 3-bit
                        // indices.
                        indices = BitConverter.ToUInt64(blocks, offset);
                        if (type == 5)
                        {
                            Alpha(alphas, blocks[offset], blocks[offset + 1]);
                            indices >>= 16;
                        }
                        offset += 8;
                    }
                    // Types 3 and 5 force the four-colour palette, so only type 1 can select the
                    // transparent entry.
                    Ramp(colors, BitConverter.ToUInt16(blocks, offset), BitConverter.ToUInt16(blocks, offset + 2), type != 1);
                    // Sixteen 2-bit colour indices, lowest bits first, for the pixels in row-major
                    // order within the block.
                    uint color = BitConverter.ToUInt32(blocks, offset + 4);
                    for (int i = 0; i < 16; i++)
                    {
                        int x = x0 + (i & 3), y = y0 + (i >> 2), tint = colors[color & 3];
                        color >>= 2;
                        if (type == 3)
                        {
                            // Multiplying by 17 spreads 4 bits over 0..255, so 15 becomes 255.
                            tint = (tint & 0xffffff) | ((int)(indices & 15) * 17 << 24);
                            indices >>= 4;
                        }
                        if (type == 5)
                        {
                            tint = (tint & 0xffffff) | (alphas[indices & 7] << 24);
                            indices >>= 3;
                        }
                        if (x < w && y < h) // Blocks may extend past the image edge.
                            pixels[y * w + x] = tint;
                    }
                }
            }
            return Pixels.Make(w, h, pixels);
        }
        /// <summary>
        /// Squared RGB distance; alpha is ignored.
        /// </summary>
        static int Dist(int a, int b)
        {
            int dr = ((a >> 16) & 255) - ((b >> 16) & 255);
            int dg = ((a >> 8) & 255) - ((b >> 8) & 255);
            int db = (a & 255) - (b & 255);
            return dr * dr + dg * dg + db * db;
        }

        /// <summary>
        /// Encodes 32-bit ARGB pixels into 16-byte type 5 blocks, which Decode reads with type 5
        /// and the same power flag. Colour endpoints are the two visible pixels farthest apart, and
        /// alpha endpoints are the block's alpha range. Each pixel then takes its nearest palette
        /// entries.
        /// </summary>
        public static byte[] Encode(int[] pixels, int w, int h, bool power)
        {
            int pitch = Pitch(w, power);
            byte[] blocks = new byte[pitch * Pitch(h, false) * 16];
            int[] pixel = new int[16], colors = new int[4], alphas = new int[8];
            for (int y0 = 0; y0 < h; y0 += 4)
            {
                for (int x0 = 0; x0 < w; x0 += 4)
                {
                    int offset = (y0 / 4 * pitch + x0 / 4) * 16;
                    int max = 0, min = 255, a = 0, b = 0, worst = -1;
                    for (int i = 0; i < 16; i++)
                    {
                        int x = x0 + (i & 3), y = y0 + (i >> 2);
                        // Pixels outside the image count as 0, so in edge blocks they pull min
                        // alpha down to 0.
                        int tint = pixel[i] = x < w && y < h ? pixels[y * w + x] : 0;
                        int alpha = (int)((uint)tint >> 24);
                        max = Math.Max(max, alpha);
                        min = Math.Min(min, alpha);
                        if (alpha == 0)
                            continue;
                        // Comparing a pixel with itself gives distance 0, which beats the initial
                        // -1. A block with one visible pixel therefore uses it for both endpoints,
                        // and a fully transparent block keeps both at 0.
                        for (int j = 0; j <= i; j++)
                            if ((int)((uint)pixel[j] >> 24) != 0)
                            {
                                int diff = Dist(tint, pixel[j]);
                                if (diff > worst)
                                {
                                    worst = diff;
                                    a = tint;
                                    b = pixel[j];
                                }
                            }
                    }
                    // Packs to 5:6:5 by keeping the top 5, 6 and 5 bits of red, green and blue;
                    // pure red 0xFFFF0000 gives 0xF800.
                    int c = ((a >> 8) & 0xf800) | ((a >> 5) & 0x7e0) | ((a >> 3) & 31);
                    int d = ((b >> 8) & 0xf800) | ((b >> 5) & 0x7e0) | ((b >> 3) & 31);
                    // The larger value goes first. Ramp then runs in opaque mode, so all four
                    // entries are colours in either order.
                    if (c < d)
                    {
                        int t = c;
                        c = d;
                        d = t;
                    }
                    // max is never below min, so the palette uses sevenths unless every alpha in
                    // the block is equal.
                    Alpha(alphas, max, min);
                    Ramp(colors, c, d, true);
                    // Alpha endpoints fill the low 16 bits and the 3-bit indices start at bit 16.
                    // Colour endpoints fill the low 32 bits and the 2-bit indices start at bit 32,
                    // matching the shifts in Decode.
                    ulong alphaBits = (uint)(max | (min << 8));
                    ulong colorBits = (uint)(c | (d << 16));
                    for (int i = 0; i < 16; i++)
                    {
                        int tint = pixel[i];
                        int alpha = (int)((uint)tint >> 24);
                        int ai = 0, ci = 0;
                        // Ties keep the lower index, since only a strictly smaller difference
                        // replaces the current choice.
                        for (int j = 1; j < 8; j++)
                            if (Math.Abs(alpha - alphas[j]) < Math.Abs(alpha - alphas[ai]))
                                ai = j;
                        for (int j = 1; j < 4; j++)
                            if (Dist(tint, colors[j]) < Dist(tint, colors[ci]))
                                ci = j;
                        alphaBits |= (ulong)ai << (16 + 3 * i);
                        colorBits |= (ulong)ci << (32 + 2 * i);
                    }
                    // Both halves are written little-endian, alpha half first.
                    for (int i = 0; i < 8; i++)
                    {
                        blocks[offset + i] = (byte)(alphaBits >> (8 * i));
                        blocks[offset + i + 8] = (byte)(colorBits >> (8 * i));
                    }
                }
            }
            return blocks;
        }
    }

    /// <summary>
    /// Enlarges a bitmap region with a four-tap filter in 1/1024 fixed point. It adds a diagonal
    /// term for each 2x2 source cell and clamps each result to the range of its four nearest source
    /// pixels.
    /// </summary>
    static class Thumbnail
    {
        /// <summary>
        /// One output position along an axis. L, A, B and R are the offsets of the taps before, at,
        /// after and two after the nearest source position, already multiplied by the pitch. W0..W3
        /// are their weights, and Fraction is the distance past A.
        /// </summary>
        struct Axis
        {
            public int L, A, B, R, W0, W1, W2, W3;
            public double Fraction;
        }

        /// <summary>
        /// Fixed-point unit; the four weights of each step sum to it.
        /// </summary>
        const int One = 1 << 10;

        /// <summary>
        /// Maps each output pixel centre to source coordinates as (p+0.5)*count/target-0.5 and
        /// derives cubic weights from the fractional part. W2 takes the remainder, so the weights
        /// sum exactly to One. At fraction 0.5, as when halving, the weights are -90, 602, 602,
        /// -90. Taps past either edge are clamped to the first or last source pixel.
        /// </summary>
        static Axis[] Steps(int count, int target, int pitch)
        {
            Axis[] steps = new Axis[target];
            for (int position = 0; position < target; position++)
            {
                double offset = (position + 0.5) * count / target - 0.5;
                int nearest = (int)Math.Floor(offset);
                double fraction = offset - nearest, t = 1 - fraction;
                int left = (int)Math.Round(-0.7 * fraction * t * t * One);
                int right = (int)Math.Round(-0.7 * fraction * fraction * t * One);
                int here = (int)Math.Round((1 - 2.3 * fraction * fraction + 1.3 * fraction * fraction * fraction) * One);
                steps[position] = new Axis
                {
                    L = pitch * Math.Max(0, nearest - 1), A = pitch * Math.Max(0, nearest),
                    B = pitch * Math.Min(count - 1, nearest + 1), R = pitch * Math.Min(count - 1, nearest + 2),
                    W0 = left, W1 = here, W2 = One - left - here - right, W3 = right, Fraction = fraction
                };
            }
            return steps;
        }

        /// <summary>
        /// Weighted difference of two pixels in 32bppPArgb memory order (blue, green, red, alpha):
        /// alpha counts triple and green double.
        /// </summary>
        static int Difference(int[] p, int i, int j)
        {
            return Math.Abs(p[i + 3] - p[j + 3]) * 3 + Math.Abs(p[i] - p[j])
                + 2 * Math.Abs(p[i + 1] - p[j + 1]) + Math.Abs(p[i + 2] - p[j + 2]);
        }

        /// <summary>
        /// Copies the region as premultiplied ARGB into one int per byte, four per pixel, with rows
        /// packed tightly whatever the stride. UnlockBits runs even if a copy fails.
        /// </summary>
        static int[] Read(Bitmap b, Rectangle area)
        {
            BitmapData data = b.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            int[] pixels = new int[area.Width * area.Height * 4];
            try
            {
                byte[] row = new byte[area.Width * 4];
                int at = 0;
                for (int y = 0; y < area.Height; y++)
                {
                    Marshal.Copy(Pixels.Offset(data.Scan0, data.Stride * y), row, 0, row.Length);
                    for (int i = 0; i < row.Length; i++)
                        pixels[at++] = row[i];
                }
            }
            finally
            {
                b.UnlockBits(data);
            }
            return pixels;
        }

        /// <summary>
        /// The first pass filters each source row horizontally to w columns, with values kept at
        /// 1024 times scale. The second pass filters those columns vertically, adds the diagonal
        /// correction and scales back down by 2^20.
        /// </summary>
        public static Bitmap Enlarge(Bitmap b, Rectangle area, int w, int h)
        {
            int width = area.Width, height = area.Height;
            int[] p = Read(b, area);
            // xs offsets step 4 ints per pixel within a source row; ys offsets step whole rows of
            // the w-wide intermediate buffer.
            Axis[] xs = Steps(width, w, 4), ys = Steps(height, h, w * 4);
            int[] pass = new int[height * w * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < w; x++)
                {
                    Axis s = xs[x];
                    int q = (y * w + x) * 4, row = y * width * 4;
                    for (int i = 0; i < 4; i++, q++, row++)
                        pass[q] = p[row + s.L] * s.W0 + p[row + s.A] * s.W1
                            + p[row + s.B] * s.W2 + p[row + s.R] * s.W3;
                }
            // For each 2x2 source cell, compares the top-left/bottom-right pair with the
            // top-right/bottom-left pair. The result lies in (-1, 1) and is positive when the
            // first diagonal is more alike: anti 0 and flow 300 give 0.75. The last row and column
            // stay 0.
            double[] asymmetry = new double[width * height];
            for (int y = 0; y < height - 1; y++)
                for (int x = 0; x < width - 1; x++)
                {
                    int a = (y * width + x) * 4, below = a + width * 4;
                    int anti = Difference(p, a, below + 4), flow = Difference(p, a + 4, below);
                    asymmetry[a / 4] = (double)(flow - anti) / (anti + flow + 100);
                }
            int[] final = new int[w * h];
            for (int y = 0; y < h; y++)
            {
                Axis v = ys[y];
                // Dividing a ys offset by the intermediate row width recovers the source row
                // index, which is then rescaled to a row of the source array.
                int up = (v.A / (4 * w)) * 4 * width, down = (v.B / (4 * w)) * 4 * width;
                for (int x = 0; x < w; x++)
                {
                    Axis u = xs[x];
                    int q = up + u.A, r = up + u.B, s = down + u.A, t = down + u.B;
                    double asym = asymmetry[q >> 2], a = u.Fraction, c = v.Fraction;
                    // The limit is 0 at all four corners of the cell and peaks at 0.25 in its
                    // centre, so the correction fades out at source pixel positions.
                    double limit = asym >= 0 ? Math.Min(a, c) - a * c : a * c - Math.Max(0, a + c - 1);
                    int diagonal = (int)(asym * limit * 0.92 * One), rgb = 0, clampedAlpha = 255, finalAlpha = 255;
                    // Alpha, byte 3, is handled first so the colour channels can use it.
                    // clampedAlpha and finalAlpha then hold the alpha before and after its
                    // contrast step; both start at 255.
                    for (int ch = 3; ch >= 0; ch--)
                    {
                        int k = x * 4 + ch, topLeft = p[q + ch], topRight = p[r + ch], bottomLeft = p[s + ch], bottomRight = p[t + ch];
                        // Each filter pass multiplies by 1024, so the cross term is shifted by 10
                        // to match. Adding 1<<19 rounds, and the shift by 20 returns to byte
                        // scale. Shift binds looser than addition, so that shift applies to the
                        // whole sum.
                        int value = pass[k + v.L] * v.W0 + pass[k + v.A] * v.W1
                            + pass[k + v.B] * v.W2 + pass[k + v.R] * v.W3
                            + ((topLeft + bottomRight - topRight - bottomLeft) * diagonal << 10) + (1 << 19) >> 20;
                        int low = Math.Min(Math.Min(topLeft, topRight), Math.Min(bottomLeft, bottomRight));
                        int high = Math.Max(Math.Max(topLeft, topRight), Math.Max(bottomLeft, bottomRight));
                        // Colour sharpening applies only where the pixel's alpha is at least 235
                        // and its four neighbours differ by 30 or more. It moves the value away
                        // from their mean by 3/16 of its distance.
                        if (ch != 3 && high - low >= 30 && clampedAlpha >= 235)
                            value += (value * 4 - topLeft - topRight - bottomLeft - bottomRight) * 3 >> 6;
                        value = Math.Max(low, Math.Min(high, value));
                        if (ch == 3)
                        {
                            clampedAlpha = value;
                            // Where the neighbours' alpha spread exceeds 144, alpha is pushed away
                            // from 128 in proportion to that spread: spread 200 and value 150 give
                            // 150 + 4 = 154.
                            if (high - low > 144)
                                value = Math.Max(low, Math.Min(high, value + ((value - 128) * (high - low) >> 10)));
                            finalAlpha = value;
                        }
                        else
                        {
                            // Rescale the premultiplied colour to the adjusted alpha.
                            if (finalAlpha != clampedAlpha && clampedAlpha > 0)
                                value = (value * finalAlpha + (clampedAlpha >> 1)) / clampedAlpha;
                            // A premultiplied channel may not exceed its alpha.
                            value = Math.Min(finalAlpha, value);
                        }
                        // Shifting in alpha, red, green and blue gives 0xAARRGGBB, whose
                        // little-endian bytes match the 32bppPArgb layout.
                        rgb = (rgb << 8) | value;
                    }
                    final[y * w + x] = rgb;
                }
            }
            // Copying the whole array at Scan0 relies on the stride being exactly w*4, which holds
            // for 32 bits per pixel.
            Bitmap output = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            BitmapData data = output.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try { Marshal.Copy(final, 0, data.Scan0, final.Length); }
            finally { output.UnlockBits(data); }
            return output;
        }
    }
    /// <summary>
    /// Reads image entries from a ZIP archive. The central directory supplies names, sizes and
    /// offsets, and each local header is skipped to reach the data, which is then decrypted,
    /// inflated and verified by CRC-32 before decoding.
    /// </summary>
    static class ZipImages
    {
        /// <summary>
        /// Standard CRC-32 table for the reflected polynomial 0xEDB88320; Next also uses it for the
        /// key updates of traditional ZIP encryption.
        /// </summary>
        static readonly uint[] crc = BuildTable();
        static uint[] BuildTable()
        {
            uint[] t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c >> 1) ^ ((c & 1) == 0 ? 0 : 0xedb88320);
                t[n] = c;
            }
            return t;
        }
        /// <summary>
        /// True only when the file starts with the ZIP local file header signature; files shorter
        /// than four bytes fail before any read.
        /// </summary>
        public static bool Recognizes(string path)
        {
            using (FileStream stream = IO.Open(path))
            using (BinaryReader r = new BinaryReader(stream))
                return stream.Length >= 4 && r.ReadUInt32() == 0x04034b50;
        }

        static uint Next(uint s, byte b)
        {
            return (s >> 8) ^ crc[(byte)(s ^ b)];
        }

        static PakPrompt Failed()
        {
            return new PakPrompt("密码未通过校验，或压缩数据已损坏。请核对本包的密码。");
        }

        /// <summary>
        /// Decrypts the whole buffer in place with traditional PKWARE ZIP encryption, keyed by the
        /// password's UTF-8 bytes. Each byte is XORed with a keystream byte, and the plaintext is
        /// fed back into the keys. Byte 11 of the 12-byte encryption header must equal the entry's
        /// check byte, and the returned 12 is where file data begins. One matching byte does not
        /// prove the password, so Read also checks the CRC.
        /// </summary>
        static int Unseal(byte[] bytes, byte check, string key)
        {
            if (String.IsNullOrEmpty(key))
                throw new PakPrompt("这个 ZIP 图片包需要密码。请填写本包密码或导入密码本。");
            if (bytes.Length < 12)
                throw new InvalidDataException("ZIP 文件头不完整。");
            uint a = 0x12345678, b = 0x23456789, c = 0x34567890;
            Action<byte> mix = v =>
            {
                a = Next(a, v);
                b = unchecked((b + (byte)a) * 134775813 + 1);
                c = Next(c, (byte)(b >> 24));
            };
            foreach (byte v in Encoding.UTF8.GetBytes(key))
                mix(v);
            for (int i = 0; i < bytes.Length; i++)
            {
                uint stream = c | 2;
                bytes[i] ^= (byte)(stream * (stream ^ 1) >> 8);
                mix(bytes[i]);
            }
            if (bytes[11] != check)
                throw Failed();
            return 12;
        }

        static void Require(bool pass)
        {
            if (!pass)
                throw new InvalidDataException("ZIP 图片包结构不完整、尺寸过大或压缩方式暂不支持。");
        }

        /// <summary>
        /// Central directory data kept for each image entry: Start is the local header offset,
        /// Bytes the stored size, Size the uncompressed size, and Check the byte the encryption
        /// header must end with.
        /// </summary>
        sealed class Entry
        {
            public string Name;
            public int Start, Bytes, Size, Method, Flags;
            public uint Crc;
            public byte Check;
        }

        /// <summary>
        /// Finds the end-of-central-directory record by scanning back over at most 22 + 65535
        /// bytes, accepting only a record whose comment length reaches exactly the end of the file.
        /// It then reads every central directory record and keeps the image entries that pass the
        /// size and method limits. It throws if none remain.
        /// </summary>
        static List<Entry> DirectoryOf(BinaryReader r)
        {
            Stream stream = r.BaseStream;
            int tail = (int)Math.Min(65557, stream.Length);
            stream.Position = stream.Length - tail;
            byte[] bytes = r.ReadBytes(tail);
            int record = tail - 22;
            while (record >= 0 && (BitConverter.ToUInt32(bytes, record) != 0x06054b50
                || record + 22 + BitConverter.ToUInt16(bytes, record + 20) != tail))
                record--;
            Require(record >= 0);
            int count = BitConverter.ToUInt16(bytes, record + 10);
            int directory = BitConverter.ToInt32(bytes, record + 16);
            // Zero and 65535 entries are both rejected, and the directory offset must lie inside
            // the file.
            Require(count > 0 && count < ushort.MaxValue && directory > 0 && directory < stream.Length);
            stream.Position = directory;
            long declared = 0;
            var entries = new List<Entry>();
            for (int i = 0; i < count; i++)
            {
                // After the signature come two skipped version fields, then flags, method,
                // modification time (date skipped), CRC, both sizes and three lengths; the 8 bytes
                // after them are disk number and attributes.
                Require(r.ReadUInt32() == 0x02014b50);
                r.ReadUInt32();
                Entry item = new Entry();
                item.Flags = r.ReadUInt16();
                item.Method = r.ReadUInt16();
                ushort time = r.ReadUInt16();
                r.ReadUInt16();
                item.Crc = r.ReadUInt32();
                item.Bytes = r.ReadInt32();
                item.Size = r.ReadInt32();
                int name = r.ReadUInt16(), extra = r.ReadUInt16(), note = r.ReadUInt16();
                stream.Position += 8;
                item.Start = r.ReadInt32();
                // Flag bit 11 marks UTF-8 names; other names are read with code page 936.
                item.Name = ((item.Flags & 0x800) != 0 ? Encoding.UTF8 : Encoding.GetEncoding(936)).GetString(r.ReadBytes(name));
                // The reader moves past the extra field and comment before any skip, so it stays
                // on the next record.
                stream.Position += extra + note;
                // Entries that are not images are skipped.
                if (item.Name.Contains("\0") || !IO.Raster(item.Name))
                    continue;
                // 30 is the fixed local header size, so data that would run past the file is
                // rejected even before name and extra lengths are counted.
                Require(item.Bytes > 0 && item.Size > 0 && item.Bytes <= 100000000
                    && item.Size <= 100000000 && item.Start >= 0
                    && item.Start + 30L + item.Bytes <= stream.Length);
                // Uncompressed sizes of all kept entries may total at most 0x20000000 bytes (512
                // MiB).
                declared += item.Size;
                Require(declared <= 0x20000000);
                // Method 99 and flag bit 6 mark AES or strong encryption, which Unseal cannot
                // read.
                if (item.Method == 99 || (item.Flags & 0x40) != 0)
                    throw new InvalidDataException("AES 或强加密 ZIP 请先用配套工具导出图片。");
                Require(item.Method == 0 || item.Method == 8);
                // With a data descriptor (flag bit 3) the check byte is the high byte of the
                // modification time; otherwise it is the CRC's high byte.
                item.Check = (item.Flags & 8) != 0 ? (byte)(time >> 8) : (byte)(item.Crc >> 24);
                entries.Add(item);
            }
            if (entries.Count == 0)
                throw new InvalidDataException("ZIP 中没有可导入的图片。");
            return entries;
        }

        /// <summary>
        /// True when any image entry has flag bit 0, the encryption flag; DirectoryOf has already
        /// dropped non-image entries.
        /// </summary>
        public static bool Encrypted(string path)
        {
            using (FileStream stream = IO.Open(path))
            using (BinaryReader r = new BinaryReader(stream))
                return DirectoryOf(r).Any(e => (e.Flags & 1) != 0);
        }

        /// <summary>
        /// Returns one cel per image entry, ordered by IO.Natural of the name with case ignored.
        /// Stored or deflated data must yield exactly the declared size, with nothing left over,
        /// and must match the recorded CRC-32.
        /// </summary>
        public static List<Cel> Read(string path, string password)
        {
            var items = new List<Cel>();
            using (FileStream stream = IO.Open(path))
            using (BinaryReader r = new BinaryReader(stream))
            {
                foreach (Entry entry in DirectoryOf(r).OrderBy(x => IO.Natural(x.Name), StringComparer.OrdinalIgnoreCase))
                {
                    stream.Position = entry.Start;
                    Require(r.ReadUInt32() == 0x04034b50);
                    // Skips to the name and extra lengths at offset 26 of the local header; these
                    // are read here because they can differ from the central directory.
                    stream.Position += 22;
                    int skip = r.ReadUInt16() + r.ReadUInt16();
                    stream.Position += skip;
                    byte[] original = r.ReadBytes(entry.Bytes);
                    Require(original.Length == entry.Bytes);
                    bool encrypted = (entry.Flags & 1) != 0;
                    // Unseal's prompt exceptions are thrown outside the try below, so a missing or
                    // mismatched password is reported directly.
                    int data = encrypted ? Unseal(original, entry.Check, password) : 0;
                    byte[] raw = new byte[entry.Size];
                    // InvalidDataException covers Require failures and corrupt Deflate data; Mono
                    // reports corrupt Deflate data as IOException, caught for encrypted entries.
                    try
                    {
                        using (MemoryStream input = new MemoryStream(original, data, original.Length - data))
                        using (Stream compressed = entry.Method == 8 ? new DeflateStream(input, CompressionMode.Decompress) : (Stream)input)
                        {
                            // A read of 0 before raw is full means the data is truncated.
                            for (int at = 0; at < raw.Length; )
                            {
                                int n = compressed.Read(raw, at, raw.Length - at);
                                Require(n > 0);
                                at += n;
                            }
                            Require(compressed.ReadByte() < 0);
                        }
                        // CRC-32 starts at all ones and is complemented at the end.
                        uint sum = uint.MaxValue;
                        foreach (byte b in raw)
                            sum = Next(sum, b);
                        Require(~sum == entry.Crc);
                    }
                    catch (InvalidDataException)
                    {
                        if (encrypted)
                            throw Failed(); // Encrypted Deflate failed its CRC/structure check.
                        throw;
                    }
                    catch (IOException) when (encrypted)
                    {
                        throw Failed();
                    }
                    // The bitmap is disposed once Cel.Image returns.
                    using (Bitmap bitmap = Pixels.Decode(raw))
                        items.Add(Cel.Image(bitmap, 0, 0));
                }
            }
            return items;
        }
    }
}
namespace System
{
    /// <summary>
    /// Delegate types declared under the System namespace with the framework's names, taking zero
    /// to five arguments and returning nothing (Action) or the last type argument (Func).
    /// </summary>
    internal delegate void Action();
    internal delegate void Action<A, B>(A a, B b);
    internal delegate void Action<A, B, C>(A a, B b, C c);
    internal delegate void Action<A, B, C, D>(A a, B b, C c, D d);
    internal delegate R Func<R>();
    internal delegate R Func<A, R>(A a);
    internal delegate R Func<A, B, R>(A a, B b);
    internal delegate R Func<A, B, C, D, E, R>(A a, B b, C c, D d, E e);
}
