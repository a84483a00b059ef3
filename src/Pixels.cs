/*
 * Represents image frames as positioned bitmaps that are decoded only when asked for, and builds
 * new frames by trimming, scaling, flipping, color-keying, shadowing, padding or layering existing
 * ones. Most operations follow the same path: load the source bitmap, work on a packed 32-bit ARGB
 * array or a Graphics surface, then hand the result to Cel.Image. Cel.Image stores the result as
 * PNG bytes behind a new loader, so every later Bitmap() call decodes a fresh copy that the caller
 * must dispose. Pixels supplies the shared size limit, the pixel array copying, integer upscaling,
 * 565 conversion and matching colors to a 256-entry palette.
 */
using System;
using System.Security.Cryptography;

namespace SoldaLin
{
    /// <summary>
    /// 一帧的位图视图：尺寸、站位，以及按需读取位图的委托（read 为 null 即空帧）。
    /// </summary>
    internal sealed class Cel
    {
        public readonly int W;
        public readonly int H;
        public readonly int X;
        public readonly int Y;

        private readonly Func<System.Drawing.Bitmap> read;      // 调用方自行释放
        private readonly Func<System.Drawing.Bitmap> preview;   // 预览用的位图（null=沿用 read），也由调用方释放

        /// <summary>
        /// Gives the object that owns the loader delegate when that object is a FrameBlock, and
        /// null for empty frames or for loaders made by Image, which are lambdas.
        /// </summary>
        internal FrameBlock Block => read?.Target as FrameBlock;

        public bool Empty => read == null;

        //非空帧必须带合法宽高（空帧不校验）
        public Cel(int w = 0, int h = 0, int x = 0, int y = 0, Func<System.Drawing.Bitmap> loader = null, Func<System.Drawing.Bitmap> thumbnail = null)
        {
            W = w;
            H = h;
            X = x;
            Y = y;
            read = loader;
            preview = thumbnail;
            if (loader != null) Pixels.Check(w, h);
        }

        /// <summary>
        /// An empty frame still returns a new 1×1 bitmap, so callers can dispose the result the
        /// same way in every case.
        /// </summary>
        public System.Drawing.Bitmap Bitmap() => Empty ? new System.Drawing.Bitmap(1, 1) : read();

        /// <summary>有预览位图时优先用预览，否则读原图</summary>
        public System.Drawing.Bitmap Thumbnail() => preview != null ? preview() : Bitmap();

        /// <summary>
        /// Returns the same instance when the position is unchanged; otherwise the copy shares both
        /// delegates, so Block and the loaded pixels stay the same.
        /// </summary>
        public Cel At(int x, int y) => x == X && y == Y ? this : new Cel(W, H, x, y, read, preview);

        /// <summary>站位、尺寸相同且读取委托相同，即视为同一帧。</summary>
        public bool SameFrame(Cel other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (X != other.X || Y != other.Y || W != other.W || H != other.H) return false;
            // Delegate equality compares target and method, so two frames built by separate Image
            // calls never match, even when their pixels are equal.
            return Equals(read, other.read);
        }

        public System.Drawing.Rectangle Bounds => new System.Drawing.Rectangle(X, Y, W, H);

        /// <summary>
        /// Encodes the bitmap to PNG once, so the caller may dispose b afterwards; each call to the
        /// new frame's loader decodes its own copy.
        /// </summary>
        public static Cel Image(System.Drawing.Bitmap b, int x = 0, int y = 0)
        {
            byte[] data;
            using (var ms = new System.IO.MemoryStream())
            {
                b.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                data = ms.ToArray();
            }
            return new Cel(b.Width, b.Height, x, y, () => Pixels.Decode(data));
        }

        /// <summary>裁掉透明边（black=黑色像素也当作空白裁掉）</summary>
        public Cel Trim(bool black)
        {
            if (Empty) return this;
            using (var bmp = Bitmap())
            {
                // The index math below assumes the loaded bitmap is exactly W pixels wide. With
                // W=5, index 12 gives x=2, y=2.
                int[] px = Pixels.Get(bmp);
                int l = W, t = H, r = -1, b = -1;
                for (int i = 0; i < px.Length; i++)
                {
                    if ((uint)px[i] >> 24 == 0) continue;
                    if (black && (px[i] & 0xFFFFFF) == 0) continue;
                    int xx = i % W, yy = i / W;
                    if (xx < l) l = xx; if (xx > r) r = xx;
                    if (yy < t) t = yy; if (yy > b) b = yy;
                }
                // No pixel survived the tests, so the result is an empty frame and the old
                // position is dropped.
                if (r < 0) return new Cel();
                using (var cut = bmp.Clone(System.Drawing.Rectangle.FromLTRB(l, t, r + 1, b + 1), System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    return Image(cut, X + l, Y + t);
            }
        }

        /// <summary>缩放到 k·100%（k=1 原样）。pixelExact=整倍数时逐像素复制（锐利）；否则双立方</summary>
        public Cel Scale(double k, bool pixelExact = true)
        {
            if (Empty || k == 1) return this;
            if (k <= 0 || k > 10) throw new ArgumentOutOfRangeException("缩放比例");
            // Sizes are rounded, and Math.Round rounds halves to even: W=7, k=1.5 gives 10.5,
            // which becomes 10, never less than 1.
            int w = Math.Max(1, (int)Math.Round(W * k));
            int h = Math.Max(1, (int)Math.Round(H * k));
            Pixels.Check(w, h);
            //整倍数放大走整数展开（逐像素复制），而非 Graphics.DrawImage 的浮点采样
            if (pixelExact && k >= 2 && k == (int)k)
            {
                // Nothing is expanded here; the loader repeats the expansion on every call. With
                // k=3 a 4×2 frame at (1,1) becomes 12×6 at (3,3).
                int factor = (int)k;
                return new Cel(w, h, checked(X * factor), checked(Y * factor), () =>
                {
                    using (var src = Bitmap()) return Pixels.Expand(src, factor);
                }, () => Thumbnail());
            }
            using (var src = Bitmap())
            using (var b = new System.Drawing.Bitmap(w, h))
            using (var g = System.Drawing.Graphics.FromImage(b))
            using (var attrs = new System.Drawing.Imaging.ImageAttributes())
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                //边沿镜像取样，避免吸进源外的颜色
                attrs.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                g.DrawImage(src, new System.Drawing.Rectangle(0, 0, w, h), 0, 0, W, H, System.Drawing.GraphicsUnit.Pixel, attrs);
                // The position is rounded apart from the size, so edges of separately scaled
                // frames can drift by a pixel.
                return Image(b, (int)Math.Round(X * k), (int)Math.Round(Y * k));
            }
        }

        /// <summary>完全黑像素变成透明</summary>
        public Cel ColorKey()
        {
            if (Empty) return this;
            using (var bmp = Bitmap())
            {
                int[] px = Pixels.Get(bmp);
                // Any pixel whose RGB is zero becomes fully transparent, whatever its alpha was.
                for (int i = 0; i < px.Length; i++) if ((px[i] & 0xFFFFFF) == 0) px[i] = 0;
                using (var b = Pixels.Make(W, H, px)) return Image(b, X, Y);
            }
        }

        /// <summary>水平翻转</summary>
        public Cel Flip()
        {
            if (Empty) return this;
            using (var bmp = Bitmap())
            {
                bmp.RotateFlip(System.Drawing.RotateFlipType.RotateNoneFlipX);
                // Mirrors the frame around x=0: a frame covering x 3..12 (X=3, W=10) ends up
                // covering -13..-4.
                return Image(bmp, -X - W, Y);
            }
        }

        /// <summary>地面阴影：按 percent% 的不透明度压成黑影，高度减半并向右倾斜，底边与原帧对齐</summary>
        public Cel Shadow(int percent)
        {
            if (Empty) return this;
            // Example: W=4, H=5 gives a 6×3 shadow; each pair of source rows shares one shadow
            // row.
            int w = W + H / 2, h = (H + 1) / 2;
            Pixels.Check(w, h);
            using (var bmp = Bitmap())
            {
                int[] src = Pixels.Get(bmp);
                var dst = new int[w * h];
                for (int yy = 0; yy < H; yy++)
                    for (int xx = 0; xx < W; xx++)
                    {
                        // Rows nearer the top move further right: with H=5, row 0 shifts by 2 and
                        // row 4 by 0, which makes the slant.
                        int at = (yy / 2) * w + xx + (H - 1 - yy) / 2;
                        int a = (int)((uint)src[yy * W + xx] >> 24) * percent / 100;
                        // Keeps only the larger alpha when two source pixels land on the same
                        // spot; RGB stays 0, so the shadow is black.
                        dst[at] = Math.Max((int)((uint)dst[at] >> 24), a) << 24;
                    }
                // Moving Y down by H minus the shadow height lines up the shadow's bottom edge
                // with the frame's.
                using (var b = Pixels.Make(w, h, dst)) return Image(b, X, Y + H - b.Height);
            }
        }

        /// <summary>所有非空帧的合并范围（全空时按 1×1）</summary>
        public static System.Drawing.Rectangle Extent(System.Collections.Generic.IEnumerable<Cel> frames)
        {
            var rect = System.Drawing.Rectangle.Empty;
            foreach (var f in frames)
                if (!f.Empty) rect = rect.IsEmpty ? f.Bounds : System.Drawing.Rectangle.Union(rect, f.Bounds);
            // When every frame is empty, Rectangle.Empty stays, so a 1×1 area at the origin is
            // returned instead.
            if (rect.IsEmpty) return new System.Drawing.Rectangle(0, 0, 1, 1);
            Pixels.Check(rect.Width, rect.Height);
            return rect;
        }

        /// <summary>紧贴内容的组合图</summary>
        public static Cel Composite(params Cel[] frames)
        {
            // Checked first so that a set of only empty frames gives an empty frame rather than a
            // 1×1 image.
            if (System.Linq.Enumerable.All(frames, f => f.Empty)) return new Cel();
            var rect = Extent(frames);
            using (var b = new System.Drawing.Bitmap(rect.Width, rect.Height))
            {
                using (var g = System.Drawing.Graphics.FromImage(b))
                    foreach (var f in frames) if (!f.Empty) using (var layer = f.Bitmap()) g.DrawImage(layer, f.X - rect.Left, f.Y - rect.Top, layer.Width, layer.Height);
                return Image(b, rect.X, rect.Y);
            }
        }

        /// <summary>铺到指定范围（空白处透明）</summary>
        public Cel Pad(System.Drawing.Rectangle bounds)
        {
            Pixels.Check(bounds.Width, bounds.Height);
            using (var b = new System.Drawing.Bitmap(bounds.Width, bounds.Height))
            using (var g = System.Drawing.Graphics.FromImage(b))
            {
                // Even an empty frame yields a non-empty, fully transparent image of the requested
                // size.
                if (!Empty)
                    using (var layer = Bitmap()) g.DrawImage(layer, X - bounds.X, Y - bounds.Y, layer.Width, layer.Height);
                return Image(b, bounds.X, bounds.Y);
            }
        }
    }

    internal static class Pixels
    {
        // 单边不超过 16384，总像素不超过 2^26
        public static void Check(int w, int h)
        {
            if (w <= 0 || h <= 0 || w > 16384 || h > 16384 || (long)w * h > 67108864L) throw new System.IO.InvalidDataException("图像尺寸超出范围 " + w + " × " + h);
        }

        /// <summary>指针按有符号偏移移动</summary>
        public static IntPtr Offset(IntPtr p, int offset) => new IntPtr(p.ToInt64() + offset);

        /// <summary>用最近邻把位图整数倍放大（返回值由调用方释放）</summary>
        public static System.Drawing.Bitmap Expand(System.Drawing.Bitmap source, int factor)
        {
            // checked makes an overflowing product throw before Check looks at the size.
            int w = checked(source.Width * factor), h = checked(source.Height * factor);
            Check(w, h);
            var output = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                var row = new int[source.Width];
                var wide = new int[w];
                var src = source.LockBits(new System.Drawing.Rectangle(0, 0, source.Width, source.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    var dest = output.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    try
                    {
                        // h / factor is the source height. Each source row is read once, each
                        // pixel is repeated factor times across, and the widened row is written to
                        // factor rows: factor 2 turns a,b into a,a,b,b on two rows.
                        for (int y = 0; y < h / factor; y++)
                        {
                            System.Runtime.InteropServices.Marshal.Copy(Offset(src.Scan0, y * src.Stride), row, 0, row.Length);
                            int i = 0;
                            for (int x = 0; x < row.Length; x++)
                                for (int k = 0; k < factor; k++) wide[i++] = row[x];
                            for (int k = 0; k < factor; k++)
                                System.Runtime.InteropServices.Marshal.Copy(wide, 0, Offset(dest.Scan0, (y * factor + k) * dest.Stride), w);
                        }
                    }
                    finally { output.UnlockBits(dest); }
                }
                finally { source.UnlockBits(src); }
                return output;
            }
            catch { output.Dispose(); throw; }
        }

        public static System.Drawing.Bitmap Decode(byte[] data)
        {
            using (var ms = new System.IO.MemoryStream(data))
            using (var b = new System.Drawing.Bitmap(ms))
            {
                // The size is checked on the decoded image too, so data that decodes to an
                // oversized image is rejected.
                Check(b.Width, b.Height);
                // Returns a 32-bit ARGB copy made before the stream and the decoded bitmap are
                // disposed.
                return b.Clone(new System.Drawing.Rectangle(0, 0, b.Width, b.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            }
        }

        public static int[] Get(System.Drawing.Bitmap b)
        {
            var d = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                var px = new int[b.Width * b.Height];
                // Copies row by row through Stride so the array is tightly packed and pixel (x,y)
                // is at y*Width+x.
                for (int y = 0; y < b.Height; y++)
                    System.Runtime.InteropServices.Marshal.Copy(Offset(d.Scan0, y * d.Stride), px, y * b.Width, b.Width);
                return px;
            }
            finally { b.UnlockBits(d); }
        }

        public static System.Drawing.Bitmap Make(int w, int h, int[] pixels)
        {
            // pixels must hold at least w*h values in row-major order; they are copied into the
            // locked bits in one call.
            Check(w, h);
            var b = new System.Drawing.Bitmap(w, h);
            var d = b.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try { System.Runtime.InteropServices.Marshal.Copy(pixels, 0, d.Scan0, w * h); }
            finally { b.UnlockBits(d); }
            return b;
        }

        /// <summary>565 转 32 位不透明色</summary>
        public static int RGB(int v)
        {
            int r = (v >> 11 & 31), g = (v >> 5 & 63), b = v & 31;
            // Each channel is scaled to 0..255, so the full 5-bit or 6-bit value maps to 255:
            // 0xFFFF becomes opaque white.
            return unchecked((int)0xFF000000) | r * 255 / 31 << 16 | g * 255 / 63 << 8 | b * 255 / 31;
        }

        /// <summary>32 位转 565：Alpha 低于 128 的像素记为 0（透明），其余结果至少为 1。</summary>
        public static int To565(int c)
        {
            if ((uint)c >> 24 < 128) return 0;
            // Takes the top 5, 6 and 5 bits of red, green and blue. Opaque black would give 0,
            // which means transparent, so it is raised to 1.
            return Math.Max(1, c >> 8 & 0xF800 | c >> 5 & 0x7E0 | c >> 3 & 0x1F);
        }

        public static int[] DefaultColors()
        {
            const string B64 = "AAAAgAAAAIAAgIAAAACAgACAAICAwMDAVYCXnbnIe3NzLSkpWlJSY1paQjk5HRgYGBAQKRgYEAgI8nlx4Wdf/1pa/zEx1lpSlBAAlCkYOQgAcxAAtRgAvWNSQhgQ/6qZWhAAczkppUoxlHtzvVIxUiEQezEYLRgQjEoxlCkAvTEAxnNSazEYxmtCzkoApWM5WjEYKhAAFQgAOhgACAAAKQAASgAAnQAA3AAA3gAA+wAAnHNSlGtKc0opUjEYjEoYiEQRSiEAIRgQ1pRaxmsh72sA/3cApZSEQjEhGBAIKRgIIRAAOSkYjGM5QikQa0IYe0oYlEoAjIR7a2NaSkI5KSEYRjkptaWUe2tazrGUpYxzjHNatZRz1qVz76VK78aMe2NCa1Y5vZRaYzkA1satUkIplGMY79atpYxjY1pKvaV7WkIYvYwxNTEplIRje2tKpYxaWkopnHs5QjEQ760hGBAAKSEAnGsAlIRaUkIYa1ope2MhnHsh3qUAWlI5MSkQzr17Y1o5lIRKxqUpEJwYQoxKMYxCEJQpCBgQCBgYCCkQGEIppbWta3NzGCkpGEJKMUJKY8beRN3/jNbvc2s599459++M9+cAa2taWoylObXvSpzOMYS1MVJr3t7Wvb21jIyE9/feAAgYCBg5CBApCBgACCkAAFKlAHveEClKEDlrEFKMIVqlEDFaEEKEMVKEGCExSlp7UmulKTljEEreKSkhSko5KSkYSkope3tCnJxKWlopQkIUOTkAWVkAyjUsa3MhKTEAMTkQMTkYQkoAUmMYWnMpMUoYGCEAGDEAGDkQY4RKa71KY7VKY71KWpxKSow5Y8ZKY9ZKUoRKMXMpY8ZaUr1KEP8AGCkYSohKSudKAFoAAIgAAJQAAN4AAO4AAPsASlqUY3O1e4zWa3vWd4j/xsbOlJScnJTGMTE5KRiEGACESkJSUkJ7Y1pzzrX3jHucdyLM3ar/8LQq3wCf4xez//vwoKCkgICA/wAAAP8A//8AAAD//wD/AP//////";
            var raw = Convert.FromBase64String(B64);
            var palette = new int[256];
            // Entry 0 is left as 0 and is reserved for transparent; raw must hold at least 768
            // bytes, three per entry.
            for (int i = 1; i < 256; i++)
                palette[i] = unchecked((int)0xFF000000) | raw[i * 3] << 16 | raw[i * 3 + 1] << 8 | raw[i * 3 + 2];
            return palette;
        }
        public static byte Nearest(int c, int[] palette, System.Collections.Generic.Dictionary<int, byte> map)
        {
            // Pixels with alpha under 128 map to index 0, which matches To565.
            if ((uint)c >> 24 < 128) return 0;
            // The cache key keeps only the top 5 bits of each channel, so close colors reuse the
            // first match found for their key.
            int key = c & 0xF8F8F8;
            if (map.TryGetValue(key, out var known)) return known;
            int best = int.MaxValue;
            for (int i = 1; i < palette.Length; i++)
            {
                int p = palette[i];
                int r = (c >> 16 & 255) - (p >> 16 & 255), g = (c >> 8 & 255) - (p >> 8 & 255), b = (c & 255) - (p & 255);
                // Squared channel differences weighted 2 for red, 3 for green and 1 for blue; an
                // exact match ends the search early.
                int d = r * r * 2 + g * g * 3 + b * b;
                if (d < best) { best = d; known = (byte)i; if (d == 0) break; }
            }
            // Because the search starts at 1, known is only left at 0 if the palette has a single
            // entry.
            map[key] = known;
            return known;
        }
    }
}
