/*
 * Moves animation frames between disk and the editor. Import sorts image paths naturally, reads an
 * optional two-number placement file for each image and splits multi-frame images into separate
 * cels. A folder with frames.csv is instead rebuilt row by row from that list, which is the same
 * list Export writes. Export writes everything into a uniquely named temporary folder and renames
 * it into place only after every frame is written. Frame data can be packed as raw deflate, gzip
 * or a zlib stream with an Adler-32 trailer, and unpacking is bounded. FrameBlock and FileSource
 * let cels read their bytes from a resource file on demand and, before that file changes, either
 * keep an old frame's bytes or forward it to its newly saved block.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Linq;

namespace SoldaLin {
    internal static class IO {
        /// <summary>
        /// Lazy: the reader stays open until enumeration finishes or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<string> Lines(string path) {
            using(var file = new StreamReader(path)) { string line;
                while((line = file.ReadLine()) != null) yield return line;
            }
        }
        /// <summary>
        /// Sharing ReadWrite and Delete lets reads proceed while another handle is writing,
        /// replacing or deleting the file.
        /// </summary>
        public static FileStream Open(string path) { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
        public static byte[] Bytes(string path, long offset, int size) {
            using(var input = Open(path)) {
                // Rejects a negative range, an oversized request or a range running past the end
                // of the file before anything is read.
                if(offset < 0 || size < 0 || size > 135000000 || offset + size > input.Length)
                    throw new InvalidDataException("帧索引或数据长度异常。");
                input.Position = offset;
                using(var reader = new BinaryReader(input)) {
                    byte[] raw = reader.ReadBytes(size);
                    // ReadBytes returns fewer bytes at end of stream, so a short result is treated
                    // as truncation rather than returned.
                    if(raw.Length != size) throw new EndOfStreamException();
                    return raw;
                }
            }
        }
        public static uint Checksum(byte[] raw) {
            uint a = 1, b = 0;
            // Adler-32: a is 1 plus the byte sum and b is the sum of every running a, both modulo
            // 65521. For bytes {1, 2}, a becomes 2 then 4, b becomes 2 then 6, and the result is
            // 0x00060004.
            foreach(byte x in raw) { a = (a + x) % 65521; b = (a + b) % 65521; }
            return (b << 16) | a;
        }
        public static byte[] Zip(byte[] raw, string method) {
            using(var output = new MemoryStream()) {
                // "z" wraps the deflate data in a zlib stream: two header bytes here and a
                // four-byte checksum after it.
                if(method == "z") { output.WriteByte(0x78); output.WriteByte(0x9C);}
                // leaveOpen is true, so disposing the compressor flushes its final block into
                // output without closing it before the trailer and ToArray.
                using(Stream deflate = method == "gz"
                    ? (Stream)new GZipStream(output, CompressionMode.Compress, true)
                    : new DeflateStream(output, CompressionMode.Compress, true)) deflate.Write(raw, 0, raw.Length);
                if(method == "z") {
                    uint sum = Checksum(raw);
                    // Writes the checksum most significant byte first (shifts 24, 16, 8, 0), the
                    // order Unzip checks.
                    for(int i = 24; i >= 0; i -= 8) output.WriteByte((byte)(sum >> i));
                }
                return output.ToArray();
            }
        }
        /// <summary>
        /// skip is the position of the compressed data in data. limit caps the unpacked size, and
        /// exceeding it throws rather than truncating.
        /// </summary>
        public static byte[] Unzip(byte[] data, int limit, string method, int skip = 0) {
            if(limit <= 0 || limit > 150000000) throw new InvalidDataException("压缩尺寸异常。");
            int header = method == "z" ? 2 : 0;
            // zlib header rule: the low nibble of the first byte must be 8 (deflate), and the two
            // bytes read as a big-endian number must divide by 31. At least six bytes are needed
            // for the header plus trailer.
            if(header > 0 && (data.Length < skip + 6
                || (data[skip] & 15) != 8 || (data[skip] * 256 + data[skip + 1]) % 31 != 0))
                throw new InvalidDataException("无法识别此压缩格式。");
            // With a zlib stream, 3 * header removes 6 bytes: the 2 header bytes at the start and
            // the 4 checksum bytes at the end.
            using(var input = new MemoryStream(data, skip + header, data.Length - skip - 3 * header)) {
                using(Stream deflate = method == "gz"
                    ? (Stream)new GZipStream(input, CompressionMode.Decompress)
                    : new DeflateStream(input, CompressionMode.Decompress))
                using(var output = new MemoryStream()) {
                    var block = new byte[16384]; int count;
                    while((count = deflate.Read(block, 0, block.Length)) > 0) {
                        // Checked before each write, so the output never grows past limit even
                        // when the stream claims more.
                        if(output.Length + count > limit) throw new InvalidDataException("帧大小不匹配。");
                        output.Write(block, 0, count);
                    }
                    byte[] raw = output.ToArray();
                    if(header > 0) {
                        uint sum = Checksum(raw);
                        for(int i = 0; i < 4; i++)
                            if((byte)(sum >> (8 * i)) != data[data.Length - 1 - i])
                                throw new InvalidDataException("图像压缩校验失败。");
                    }
                    return raw;
                }
            }
        }
        /// <summary>
        /// Pads each run of digits to 12 characters so numbers sort by value: "f2" becomes
        /// "f000000000002" and sorts before "f000000000010".
        /// </summary>
        public static string Natural(string path) { return Regex.Replace(path, @"\d+", m => m.Value.PadLeft(12, '0')); }
        public static string Ext(string p) { return Path.GetExtension(p).ToLowerInvariant(); }
        public static bool Raster(string p) { return new[] { ".png", ".bmp", ".gif", ".jpg", ".jpeg", ".tif", ".tiff", ".uib", ".mmap" }.Contains(Ext(p)); }
        public static List<Cel> LoadImages(IEnumerable<string> paths) {
            var list = new List<Cel>();
            foreach(var path in paths.OrderBy(Natural, StringComparer.OrdinalIgnoreCase)) {
                int sx = 0, sy = 0;
                // First looks in a Placements subfolder, then beside the image. The first file
                // holding exactly two integers sets the offset, and otherwise the offset stays
                // 0,0.
                foreach(string sidecar in new[] { Path.Combine(Path.Combine(Path.GetDirectoryName(path),"Placements"), Path.GetFileNameWithoutExtension(path) + ".txt"), Path.ChangeExtension(path, ".txt") }) {
                    // Files over 128 bytes are skipped without being read.
                    if(!File.Exists(sidecar) || new FileInfo(sidecar).Length > 128) continue;
                    var match = Regex.Match(File.ReadAllText(sidecar), @"^\s*(-?\d+)[\s,;]+(-?\d+)\s*$");
                    // Accepts separators of whitespace, commas or semicolons, so the "X\r\nY" text
                    // Export writes parses back.
                    if(match.Success) { sx = int.Parse(match.Groups[1].Value); sy = int.Parse(match.Groups[2].Value); break; }
                }
                using(var file = Open(path))
                using(Image image = Image.FromStream(file)) {
                    Pixels.Check(image.Width, image.Height);
                    // Every frame of a multi-frame image (GIF, TIFF) becomes its own cel, and each
                    // frame gets the same placement offset.
                    var dim = new FrameDimension(image.FrameDimensionsList[0]);
                    int frames = image.GetFrameCount(dim);
                    for(int i = 0; i < frames; i++) {
                        image.SelectActiveFrame(dim, i);
                        // Each frame is drawn at its pixel size, whatever its stored resolution, into
                        // a fresh bitmap, which detaches it from the file stream and from the active
                        // frame selection.
                        using(var copy = new Bitmap(image.Width, image.Height))
                        using(Graphics g = Graphics.FromImage(copy)) { g.DrawImage(image, 0, 0, image.Width, image.Height); list.Add(Cel.Image(copy, sx, sy)); }
                    }
                }
            }
            // Zero frames after all paths is an error, so callers never get an empty list.
            if(list.Count == 0) throw new InvalidDataException("未找到可导入的图片。");
            return list;
        }
        public static List<Cel> Folder(string folder, bool sub) {
            string csv = Path.Combine(folder, "frames.csv");
            // Without frames.csv, the folder is plain images: either top-level raster files or a
            // recursive scan.
            if(!File.Exists(csv)) return LoadImages(sub ? Scan(folder, true) : Directory.GetFiles(folder).Where(Raster));
            var list = new List<Cel>();
            // Skips the header line. Each row is index,file,x,y,width,height as Export writes it.
            foreach(string line in Lines(csv).Skip(1)) {
                string[] p = line.Split(',');
                // The file column must be empty or a digits-only name with one of the listed
                // extensions, so a row cannot point outside the folder.
                if(p.Length < 6 || !Regex.IsMatch(p[1], @"^(?:[0-9]+\.(?:png|bmp|jpg|tif|mmap|uib))?$", RegexOptions.IgnoreCase))
                    throw new InvalidDataException("frames.csv 内容不符合导出格式。");
                int x = int.Parse(p[2]), y = int.Parse(p[3]);
                // An empty file name or a zero width and height gives an empty cel that keeps only
                // its offset. Otherwise the first frame of the named image is placed at x,y.
                list.Add(p[1] == "" || p[4] == "0" && p[5] == "0" ? new Cel(0, 0, x, y, null, null)
                    : LoadImages(new[]{ Path.Combine(folder, p[1])})[0].At(x, y));
            }
            return list;
        }
        internal static void WriteMap(string path, Bitmap b) {
            // Builds an 8-bit indexed BMP. Rows are padded to a multiple of 4 bytes (width 5 gives
            // stride 8), and each pixel is mapped to the default palette through Pixels.Nearest
            // with one cache shared by all pixels.
            int width = b.Width, height = b.Height, stride = (width + 3) & ~3; var pixels = Pixels.Get(b); var pal = Pixels.DefaultColors(); var cache = new Dictionary<int, byte>();
            using(var writer = new BinaryWriter(File.Create(path))) {
                // 1078 is the pixel data offset: a 14-byte file header, a 40-byte info header and
                // 256 four-byte palette entries.
                writer.Write((ushort)0x4d42); writer.Write(1078 + stride * height); writer.Write(0); writer.Write(1078);
                writer.Write(40); writer.Write(width); writer.Write(height); writer.Write((short)1); writer.Write((short)8);
                writer.Write(0); writer.Write(stride * height); writer.Write(2835); writer.Write(2835); writer.Write(256); writer.Write(0);
                foreach(int color in pal) writer.Write(color & 0xffffff);
                var row = new byte[stride];
                // BMP rows are stored bottom-up. Padding bytes past width are never written and
                // stay zero.
                for (int y = height - 1; y >= 0; y--) {
                    for (int x = 0; x < width; x++) row[x] = Pixels.Nearest(pixels[y * width + x], pal, cache);
                    writer.Write(row);
                }
            }
        }
        public static void Export(string folder, IList<Cel> list, int[] indexes, string ext, int digits, bool skipEmpty, Action<int> step) {
            // Refuses an existing target, so an earlier export is never merged or overwritten.
            if(Directory.Exists(folder) || File.Exists(folder)) throw new IOException("目标已存在，请使用新名称。");
            // Everything is written under a GUID-suffixed sibling folder and moved into place at
            // the end. A failed export therefore leaves no partial target folder.
            string temp = folder + "." + Guid.NewGuid().ToString("N") + ".writing";
            Directory.CreateDirectory(Path.Combine(temp, "Placements"));
            try {
            using(var sw = new StreamWriter(Path.Combine(temp, "frames.csv"), false, Encoding.UTF8)) {
                sw.WriteLine("index,file,x,y,width,height");
                int count = 0;
                foreach(int i in indexes) {
                    // digits zero-pads the index (7 with 4 digits gives "0007"). An empty cel with
                    // skipEmpty gets no image and no placement file, but still gets a CSV row.
                    Cel cel = list[i]; string name = i.ToString("D" + digits), file = cel.Empty && skipEmpty ? "" : name + ext;
                    if (file != "") {
                        using (Bitmap bitmap = cel.Bitmap()) {
                            if (ext == ".mmap") WriteMap(Path.Combine(temp, file), bitmap);
                            else bitmap.Save(Path.Combine(temp, file), ext == ".png" ? ImageFormat.Png : ext == ".jpg" ? ImageFormat.Jpeg : ext == ".tif" ? ImageFormat.Tiff : ImageFormat.Bmp);
                        }
                        File.WriteAllText(Path.Combine(Path.Combine(temp, "Placements"), name + ".txt"), cel.X + "\r\n" + cel.Y);
                    }
                    sw.WriteLine("{0},{1},{2},{3},{4},{5}", i, file, cel.X, cel.Y, cel.W, cel.H);
                    // step receives the running count of processed indexes, starting at 1.
                    if (step != null) step(++count);
                }
            }
            Directory.Move(temp, folder);
            } catch { if(Directory.Exists(temp)) Directory.Delete(temp, true); throw; }
        }
        /// <summary>
        /// Walks the tree with an explicit stack and yields files lazily. Folders that cannot be
        /// listed are skipped rather than ending the scan.
        /// </summary>
        public static IEnumerable<string> Scan(string folder, bool images) {
            var stack = new Stack<string>(); stack.Push(folder);
            while(stack.Count > 0) {
                string d = stack.Pop(); string[] files;
                try {
                        files = Directory.GetFiles(d);
                        foreach(string sub in Directory.GetDirectories(d))
                            if((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0) stack.Push(sub);
                    } catch(UnauthorizedAccessException) { continue; }
                    catch(IOException) { continue; }
                foreach(string file in files)
                    if(images ? Raster(file) : Pack.Listed.Contains(Ext(file))) yield return file;
            }
        }
    }
    // Every frame remembers its file range and rebuilds its pixels when needed.
    internal sealed class FrameBlock {
        /// <summary>
        /// next links a replaced block to its successor. retained holds this block's own bytes once
        /// its file range is no longer valid.
        /// </summary>
        private FileSource file; private readonly long offset; private readonly int size; private Func<byte[], Bitmap> decode, preview; private FrameBlock next; private byte[] retained;
        internal FrameBlock(FileSource owner, long pos, int count, Func<byte[], Bitmap> full, Func<byte[], Bitmap> small) {
            file = owner; offset = pos; size = count; decode = full; preview = small;
        }
        /// <summary>
        /// Follows next to the last block and points this block straight at it. With A→B→C, A.Live
        /// returns C and A then links directly to C.
        /// </summary>
        internal FrameBlock Live { get { var block = this; while (block.next != null) block = block.next; if (block != this) next = block; return block; } }
        /// <summary>
        /// After forwarding, every read goes to target, so the file reference, kept bytes and
        /// decoders are released.
        /// </summary>
        internal void Forward(FrameBlock target) { next = target; file = null; retained = null; decode = preview = null; }
        internal void Retain(BinaryReader input) {
            // Bytes are read once; later calls keep the first copy.
            if (retained != null) return;
            input.BaseStream.Position = offset;
            byte[] raw = input.ReadBytes(size);
            if (raw.Length != size) throw new EndOfStreamException("无法读完整的历史帧，已取消保存。");
            retained = raw;
        }
        private Bitmap Read(bool small) {
            FrameBlock block = Live;
            // Kept bytes are cloned so a decoder cannot change the copy later reads depend on.
            byte[] raw = block.retained == null ? IO.Bytes(block.file.Path, block.offset, block.size) : (byte[])block.retained.Clone();
            // Falls back to the full decoder when no preview decoder was given.
            return (small && block.preview != null ? block.preview : block.decode)(raw);
        }
        internal Bitmap Load() { return Read(false); }
        internal Bitmap Preview() { return Read(true); }
    }
    internal sealed class FileSource {
        public string Path;
        private readonly List<FrameBlock> blocks;
        public FileSource(string path, bool track = false) {
            Path = path;
            // Only a tracking source records its blocks, and only a tracking source can later
            // prepare history.
            if (track) blocks = new List<FrameBlock>();
        }
        internal Cel Frame(long offset, int size, int w, int h, int x, int y, Func<byte[], Bitmap> full, Func<byte[], Bitmap> small = null) {
            var block = new FrameBlock(this, offset, size, full, small);
            if (blocks != null) blocks.Add(block);
            // The cel loads pixels through the block, so forwarding or keeping bytes later changes
            // what the cel reads without touching the cel.
            return new Cel(w, h, x, y, block.Load, block.Preview);
        }
        /// <summary>
        /// edited and saved are matched by index, so saved needs at least edited.Count entries.
        /// Each edited block's current end of chain is linked to the block at the same position in
        /// saved.
        /// </summary>
        internal Action PrepareHistory(IList<Cel> edited, IList<Cel> saved) {
            var links = new Dictionary<FrameBlock, FrameBlock>();
            for (int i = 0; i < edited.Count; i++) {
                FrameBlock old = edited[i].Block, now = saved[i].Block;
                if (old != null && now != null) links[old.Live] = now;
            }
            // Every tracked block without a saved successor reads its bytes now through one shared
            // reader, while the file still holds its old data.
            if (blocks.Count > 0)
                using (var input = new BinaryReader(IO.Open(Path)))
                    foreach (FrameBlock block in blocks) if (!links.ContainsKey(block)) block.Retain(input);
            // The returned action forwards linked blocks and empties the list. Until it runs, no
            // block is redirected.
            return delegate {
                FrameBlock next;
                foreach (FrameBlock block in blocks)
                    if (links.TryGetValue(block, out next)) block.Forward(next);
                blocks.Clear();
            };
        }
    }
}
