/*
 * Reads sprite packages of several container kinds into lists of Cel frames, and writes such a
 * list back into one of thirteen target formats. Load turns an index path into its main file and
 * sends folders, plain images, PAK/JPK archives and ZL files to their own readers. For the other
 * formats it builds a table of frame offsets, either from the paired index or from the file's own
 * table, reads each frame header, and passes a decode callback to FileSource.Frame. When a
 * CurrentFile is given, Load records on it the detected format slot, any reason write-back is
 * blocked and, for WZL, each frame's kind and raw byte span, which Save uses to copy unchanged
 * frames verbatim. Save writes a hidden temporary file and index, reloads them to check sizes and
 * offsets, and only then renames them into place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace SoldaLin {
	internal static class Pack {
		/// <summary>
		/// Upper bound on frame counts, used by Count and as the sanity limit for the frame count
		/// read from an index header.
		/// </summary>
		internal const int Cap = 1000000;
		public static readonly string[] Types = new[] { ".wil", ".wzl", ".miz", ".wis", ".lib", ".wtl", ".zl" };
		public static readonly string[] Listed = Types.Concat(new[] { ".pak", ".jpk", ".pdb", ".psk", ".rom", ".uib", ".mmap", ".bmp", ".gif", ".jpg", ".jpeg", ".png", ".tif", ".tiff" }).ToArray();
		/// <summary>
		/// Formats and Suffix are parallel arrays indexed by the format number fmt; for example,
		/// fmt 9 is the 8-bit palette WZL and must be saved with a .wzl name.
		/// </summary>
		public static readonly string[] Formats = { "WZL · RGB565 + WZX", "WIL · 16 位 + WIX", "WIL · 8 位 + WIX", "WIS · 8 位",
		  "MIZ · RGB565 + MIX", "LIB · Crystal v3", "ZL · Zircon v1 DXT5", "WTL · v2 DXT5", "WZL · 32 位 BGRA + WZX", "WZL · 8 位调色板 + WZX", "WZL · 16 位 + 4 位透明度 + WZX", "WIL · 32 位压缩 + WIX",
		  "PAK · GEEPAK3（同套模板）" };
		public static readonly string[] Suffix = { ".wzl", ".wil", ".wil", ".wis", ".miz", ".lib", ".zl", ".wtl", ".wzl", ".wzl", ".wzl", ".wil", ".pak" };

		/// <summary>
		/// A null result means the format keeps its offsets inside the main file.
		/// </summary>
		public static string Pair(string path) => IO.Ext(path) switch {
			".wzl" => Path.ChangeExtension(path, ".wzx"),
			".wil" => Path.ChangeExtension(path, ".wix"),
			".miz" => Path.ChangeExtension(path, ".mix"),
			_ => null
		};
		/// <summary>
		/// The inverse of Pair, so opening a .wzx, .wix or .mix loads its main file.
		/// </summary>
		public static string MainFile(string path) => IO.Ext(path) switch {
			".wzx" => Path.ChangeExtension(path, ".wzl"),
			".wix" => Path.ChangeExtension(path, ".wil"),
			".mix" => Path.ChangeExtension(path, ".miz"),
			_ => path
		};
		static void Require(bool ok, string msg = "资源数据或版本不匹配。") { if(!ok) throw new InvalidDataException(msg); }
		/// <summary>
		/// Zero counts are rejected, so an empty package fails unless a WZL with an empty index
		/// takes the early return in Load.
		/// </summary>
		static void Count(int n) => Require(n > 0 && n <= Cap, "索引数量异常或资源包为空。");
		public static List<Cel> Load(string path, CurrentFile doc = null, string password = null) {
			path = MainFile(path);
			if(Directory.Exists(path)) return IO.Folder(path, false);
			if(IO.Raster(path)) { var result = IO.LoadImages(new[] { path }); doc?.SetRaster(result); return result; }
			// With a document, frames are read through the document's own source; the read-back
			// check in Save passes no document and gets a fresh FileSource.
			var source = doc == null ? new FileSource(path) : doc.Source;
			var ext = IO.Ext(path); var pair = Pair(path);
			// ZIP packages are tested first. JPK files, a supplied password or a recognised GOM
			// archive go to the archive reader. GEEPAK3 packages must first locate a usable
			// layout, and a decode failure on them becomes a PakPrompt so the caller can ask for a
			// password.
			if(ext == ".pak" || ext == ".jpk") {
				if(ZipImages.Recognizes(path)) {
					if(doc != null) doc.Blocked = "此 ZIP 图片包仅支持读取。";
					return ZipImages.Read(path, password);
				}
				if(ext == ".jpk" || password != null || Pak.IsGom(path))
					return Pak.ReadArchive(path, source, doc, password);
				if(Pak.Family(path) == "GEEPAK3") {
					Pak.Locate(path);
					if(!Pak.CanWrite) throw new PakPrompt("请填写此翎风 PAK 的密码，或拖入密码本。");
				}
				try { return Pak.Load(path, source, doc); }
				catch(InvalidDataException) when(Pak.Family(path) == "GEEPAK3") { throw new PakPrompt("此 PAK 无法使用本套参照读取。请填写资源密码。"); }
			}
			if(!Types.Contains(ext)) throw new InvalidDataException("当前版本暂不支持 " + ext + "。可先用引擎工具导出 PNG 和坐标，再导入本程序。");
			if(pair != null && !File.Exists(pair)) throw new FileNotFoundException("缺少配套索引 " + Path.GetFileName(pair) + "，请和资源文件放在同一目录。");
			using(var fs = IO.Open(path)) using(var r = new BinaryReader(fs)) {
				// Positions and sizes below are cast to int, so the file must be under 2 GB and
				// have more than 12 bytes.
				Require(fs.Length > 12 && fs.Length < int.MaxValue, "文件为空或超出 2 GB。");
				if(ext == ".zl") {
					// The top 7 bits of the dword at offset 4 act as the version. Save writes
					// count | 0x02000000 there, which gives 0x02000000 >>> 25 = 1, so only that
					// version is marked writable as format 6.
					if(doc != null) { fs.Position = 4; int version = (int)r.ReadUInt32() >>> 25; fs.Position = 0; if(version == 1) doc.Format = 6; else doc.Blocked = "此 ZL 版本暂不支持原格式写回。"; }
					return Texture.ReadZL(r, source);
				}
				int[] pal = Pixels.DefaultColors();
				int[] sizes = null, positions;
				// innerKind starts as the extension and is replaced by "mir3", "new", "wtl1" or
				// "wtl2" for header variants; bytes is the pixel size for WIL, and palHeader is
				// extra bytes before WIL pixel data.
				var innerKind = ext; int bytes = 2, palHeader = 0;
				int count = (int)fs.Length;
				if(pair != null) {
					int header = ext == ".miz" ? 24 : 48;
					int paletteHeader = 0;
					// The first 56 header bytes select the WIL variant. A third byte of 'I' or 'H'
					// selects mir3 with a 24-byte index header. Byte 40 equal to 1 or 6, or 32 at
					// offset 48, selects "new" with a 52-byte index header. Otherwise 256 or 8 at
					// offset 48 means 8-bit pixels.
					if(ext == ".wil") {
						Require(count >= 56, "资源数据或版本不匹配。");
						var first = r.ReadBytes(56);
						int indexBytes = BitConverter.ToInt32(first, 48);
						paletteHeader = BitConverter.ToInt32(first, 44);
						if(first[2] == (byte)'I' || first[2] == (byte)'H') { innerKind = "mir3"; header = 24; paletteHeader = 0; }
						else if(first[40] == 1 || first[40] == 6 || indexBytes == 32)
							{ header = 52; innerKind = "new"; bytes = indexBytes == 32 ? 4 : 2; }
						else {
							bytes = indexBytes == 256 || indexBytes == 8 ? 1 : 2;
							// A nonzero int right after the 56-byte header means 4 extra bytes sit
							// before the palette and each frame's pixels, and the index header
							// grows to 52.
							if(count >= 60 && r.ReadInt32() != 0) { palHeader = 4; header = 52; }
							if(bytes == 1) {
								fs.Position = 56 + palHeader;
								// Palette entries are forced opaque, then entry 0 is cleared so
								// index 0 decodes as transparent.
								for(int c = 0; c < 256; c++) pal[c] = r.ReadInt32() | unchecked((int)0xff000000);
								pal[0] = 0;
							}
						}
					}
					using(var vf = new BinaryReader(IO.Open(pair))) {
						Stream stream = vf.BaseStream;
						// 4000064 is four bytes for each of Cap frames plus 64 header bytes.
						Require(stream.Length >= header && stream.Length <= 4000064, "资源数据或版本不匹配。");
						if(innerKind == "mir3") {
							stream.Position = 26;
							if(stream.Length >= 28 && vf.ReadUInt16() == 0xb13a) header = 28;
						}
						int fileFrames = -1;
						// Parsed as .wzl, or .wil that is not mir3. The frame count at index
						// offset 44 can fix the header length from the tail. For example, a
						// 448-byte index that lists 100 frames leaves 448 - 400 = 48, so the
						// header is 48.
						if(ext == ".wzl" || ext == ".wil" && innerKind != "mir3") {
							stream.Position = 44;
							int frames = vf.ReadInt32();
							// A WZL main file that repeats the same count lets the total be capped
							// to it, so surplus index entries are ignored.
							if(ext == ".wzl") { fs.Position = 44; if(r.ReadInt32() == frames) fileFrames = frames; }
							// For WIL, an unusable count falls back to the int at main-file offset
							// 44; for WZL, paletteHeader stays 0 and the tail check is skipped.
							if(frames <= 0 || frames > Cap) frames = paletteHeader;
							long tail = stream.Length - 4L * frames;
							if(frames > 0 && (tail == 48 || tail == 52 && ext == ".wil")) {
								header = (int)tail;
								if(innerKind == ".wil" && header == 52) palHeader = 4;
							}
						}
						Require((stream.Length - header) % 4 == 0, "资源数据或版本不匹配。");
						int total = (int)(stream.Length - header) / 4;
						if(fileFrames >= 0 && fileFrames < total) total = fileFrames;
						// A WZL whose index lists no frames loads as an empty list instead of
						// failing Count.
						if(total == 0 && ext == ".wzl") return new List<Cel>();
						Count(total);
						positions = new int[total];
						stream.Position = header;
						for(int i = 0; i < total; i++) positions[i] = vf.ReadInt32();
					}
				} else if(ext == ".wis") {
					Require(count >= 524, "资源数据或版本不匹配。");
					// The WIS table runs to the end of the file in 12-byte entries (offset, size,
					// unused). The last entry's offset plus size marks where the table starts,
					// because the last frame ends there. For example, 10000 bytes with the table
					// at 9940 gives 5 frames.
					fs.Position = count - 12; long offset = (long)r.ReadInt32() + r.ReadInt32();
					Require(offset >= 512 && offset <= count - 12 && (count - offset) % 12 == 0, "无法定位 WIS 索引。");
					int frames = (int)(count - offset) / 12;
					Count(frames);
					sizes = new int[frames]; positions = new int[frames];
					fs.Position = offset;
					for(int i = 0; i < frames; i++) {
						positions[i] = r.ReadInt32(); sizes[i] = r.ReadInt32(); r.ReadInt32();
					}
				} else if(ext == ".lib") {
					// LIB layout is version, count, an extra int for v3, then the offsets
					// directly.
					int v = r.ReadInt32();
					Require(v == 2 || v == 3, "仅支持 Crystal LIB v2/v3。");
					if(doc != null && v != 3) doc.Blocked = "此 LIB 版本暂不支持原格式写回。";
					int frames = r.ReadInt32(); Count(frames);
					if(v == 3) r.ReadInt32();
					positions = new int[frames];
					for(int i = 0; i < frames; i++) positions[i] = r.ReadInt32();
				} else {
					// Only WTL reaches this branch. A signature at offset 2 marks v2, whose
					// offsets sit at the end of the file; v1 offsets follow the count at offset
					// 28.
					fs.Position = 2;
					bool extended = Encoding.ASCII.GetString(r.ReadBytes(20)).TrimEnd('\0') == "ILIB v2.0-WEMADE";
					innerKind = extended ? "wtl2" : "wtl1";
					fs.Position = 28;
					int frames = r.ReadInt32();
					Count(frames);
					if(extended) fs.Position = count - frames * 4;
					positions = new int[frames];
					for(int i = 0; i < frames; i++) positions[i] = r.ReadInt32();
				}
				if(doc != null) {
					// IndexOf returns the first match, so .wzl gives 0 and .wil gives 1. The lines
					// below refine this for 8-bit and 32-bit WIL and block variants that no
					// encoder writes.
					doc.Format = Array.IndexOf(Suffix, ext);
					if(innerKind == ".wil" && bytes == 1) doc.Format = 2;
					if(innerKind == "new" && bytes == 4) doc.Format = 11;
					if(innerKind == "wtl1" || innerKind == "mir3" || innerKind == "new" && bytes != 4)
						doc.Blocked = "该资源的版本与现有编码器不一致。";
					if(ext == ".wzl") doc.WzlKinds = new int[positions.Length];
				}
				var list = new List<Cel>(positions.Length);
				int[] next = null;
				// next[i] is the offset of the next non-empty frame, or the file length, and tells
				// whether rows are padded. For example, offsets {100,0,500} in a 900-byte file
				// give next = {500,500,900}.
				if(innerKind == ".wil" || ext == ".wzl") {
					next = new int[positions.Length];
					int after = count;
					for(int i = positions.Length - 1; i >= 0; i--) { next[i] = after; if(positions[i] > 0) after = positions[i]; }
				}
				for(int i = 0; i < positions.Length; i++) {
					int p = positions[i];
					// Offsets 0 and -1 are empty slots; a placeholder keeps later frames at their
					// indices.
					if(p == 0 || p == -1) { list.Add(new Cel(0, 0, 0, 0, null, null)); continue; }
					Require(p > 0 && p <= count - 8, "帧 " + i + " 的索引越界，请确认配套的索引版本。");
					fs.Position = p;
					int mode = 0, depth = bytes, flags = 0;
					// WZL and WIS frames begin with a mode byte, a flags byte and an unused 16-bit
					// field before the geometry.
					if(ext == ".wzl" || ext == ".wis") { mode = r.ReadByte(); flags = r.ReadByte(); r.ReadInt16(); }
					int w = r.ReadInt16(), h = r.ReadInt16();
					int x = r.ReadInt16(), y = r.ReadInt16();
					if(h == 0 || w == 0) { list.Add(new Cel(0, 0, x, y, null, null)); continue; }
					Pixels.Check(w, h);
					int size = 0; long pos = fs.Position;
					switch(innerKind) {
						case ".wis": size = sizes[i] - 12; depth = 1; break;
						case ".lib": r.ReadBytes(5); size = r.ReadInt32(); pos = fs.Position; break;
						// WIL sizes are unpadded unless the gap to the next frame equals
						// 4-byte-aligned rows. For example, w=3 at 2 bytes gives 6-byte rows
						// padded to 8, so h=10 gives 80 when the gap is 80 and 60 otherwise.
						case ".wil": {
							pos += palHeader;
							size = w * h * depth;
							int padded = ((w * depth + 3) & ~3) * h;
							if(next[i] - pos == padded) size = padded;
							break;
						}
						case ".wzl": {
							// Mode 7 means 4 bytes per pixel, 5 or 6 mean 2, and others mean 1.
							// Flag bit 8 on mode 5 is renamed mode 9.
							depth = (mode & 255) == 7 ? 4 : (mode & 255) == 5 || (mode & 255) == 6 ? 2 : 1;
							size = r.ReadInt32(); pos = fs.Position; if((flags & 8) != 0 && (mode & 255) == 5) mode = 9;
							// A stored size of 0 means uncompressed pixels; adding 256 to mode
							// tells Frame to skip inflation. For example, w=5 in mode 6 gives
							// 10-byte rows padded to 12 plus 3 alpha bytes, a stride of 15.
							if(size == 0) {
								int row = w * depth, extra = (mode & 255) == 6 || (mode & 255) == 9 ? (w + 1) / 2 : 0;
								int stride = ((row + 3) & ~3) + extra;
								size = next[i] - pos == stride * h ? stride * h : (row + extra) * h;
								mode += 256;
							}
							break;
						}
						// The MIZ payload starts 4 bytes past the size field.
						case ".miz": size = r.ReadInt32(); pos = fs.Position + 4; break;
						case "new": r.ReadInt32(); size = r.ReadInt32(); pos = fs.Position; break;
						// The size is counted in 16-bit words; checked turns an overflow into an
						// exception, and an extra zero int before the data is skipped.
						case "mir3": r.ReadBytes(5); size = checked(r.ReadInt32() * 2); pos = fs.Position;
							if(pos + 4 <= count && r.ReadInt32() == 0) pos += 4; break;
						case "wtl1": r.ReadInt32(); size = r.ReadInt32() & 0xffffff; pos = fs.Position; mode = 1; break;
						case "wtl2": { r.ReadInt32(); r.ReadByte(); mode = r.ReadByte(); r.ReadInt16(); size = r.ReadInt32(); pos = fs.Position; break; }
					}
					if(size == 0) { list.Add(new Cel(0, 0, x, y, null, null)); continue; }
					Require(size > 0 && pos + size <= count, "帧 " + i + " 长度不匹配，请核对格式。");
					var cel = Frame(source, innerKind, pos, size, depth, mode, w, h, x, y, pal);
					// The per-frame slot is the Save format for that WZL kind, stored plus one so
					// 0 means unknown. The location packs the frame offset in the high 32 bits and
					// the whole record length in the low bits: 16 bytes of prefix, geometry and
					// size field, plus the payload.
					if(doc != null && ext == ".wzl") {
						int m = mode & 255; int slot = m == 7 ? 8 : m == 6 || m == 9 ? 10 : m == 5 ? 0 : 9;
						if(doc.OriginalWzl.Count == 0) doc.Format = slot;
						doc.WzlKinds[i] = slot + 1; doc.OriginalWzl[cel] = ((long)p << 32) | (uint)(size + 16);
					}
					list.Add(cel);
				}
				return list;
			}
		}
		/// <summary>
		/// Only raw payload bytes are passed; the callback turns them into a Bitmap.
		/// </summary>
		static Cel Frame(FileSource file, string kind, long pos, int size, int depth, int mode, int w, int h, int x, int y, int[] pal)
			=> file.Frame(pos, size, w, h, x, y, buf => {
				if(kind == "wtl1" || kind == "wtl2") return Texture.ReadWTL(buf, w, h, mode, kind == "wtl2");
				if(kind == "mir3") return Mir3(buf, w, h);
				int d = depth;
				if(kind == ".lib") {
					// LIB payloads gzip-inflate to top-down 32-bit pixels and must be exactly
					// w*h*4 bytes.
					var raw = IO.Unzip(buf, w * h * 4, "gz", 0);
					Require(raw.Length == w * h * 4, "资源数据或版本不匹配。");
					int[] pixels = new int[w * h]; Buffer.BlockCopy(raw, 0, pixels, 0, raw.Length);
					return Pixels.Make(w, h, pixels);
				}
				if(kind == ".wzl" || kind == ".miz") {
					// Compressed payloads inflate with a limit clamped between 65536 and
					// 149999999. For example, 100x100 gives 68192. A payload that is PNG, before
					// or after inflation, is decoded directly and must match the frame size.
					if(mode < 256 && !PNG(buf)) buf = IO.Unzip(buf, Math.Min(149999999, Math.Max(w * h * 6 + 8192, 65536)), "z", 0);
					if(PNG(buf)) { var png = Pixels.Decode(buf); if(png.Width != w || png.Height != h) { png.Dispose(); throw new InvalidDataException("PNG 尺寸与资源帧不符。"); } return png; }
				}
				if(kind == "new") {
					Require(buf.Length >= 6, "资源数据或版本不匹配。");
					// "new" payloads have a 6-byte prefix; a first byte of 8 means raw deflate
					// follows. A result of exactly w*h*2 bytes is then read as 16-bit.
					buf = buf[0] == 8 ? IO.Unzip(buf, w * h * 4 + 4 * h, "raw", 6) : buf.Skip(6).ToArray();
					if(buf.Length == w * h * 2) d = 2;
				}
				if(kind == ".wis" && mode == 1) buf = Rle(buf, w * h);
				// Modes 6 and 9 carry a 4-bit alpha block after the pixel rows, ceil(w/2) bytes
				// per row.
				bool alpha = kind == ".wzl" && ((mode & 255) == 6 || (mode & 255) == 9) && buf.Length >= w * h * 2 + (w + 1) / 2 * h;
				int raster = buf.Length - (alpha ? (w + 1) / 2 * h : 0);
				int stride = raster / h;
				Require(raster % h == 0 && (stride == w * d || stride == ((w * d + 3) & ~3)), "像素行长度不匹配，该帧可能使用了其他压缩方式。");
				int[] px = new int[w * h];
				for(int row = 0; row < h; row++) {
					// Rows are stored bottom-up, so image row 0 comes from the last stored row.
					int at = (h - row - 1) * stride;
					for(int col = 0; col < w; col++) {
						// 1 byte is a palette index, 2 bytes is a little-endian color with 0 kept
						// transparent, and 4 bytes is copied as is.
						int v = d == 1 ? pal[buf[at]] : d == 2 ? (buf[at] | buf[at + 1] << 8) is var c ? c == 0 ? 0 : Pixels.RGB(c) : 0 : BitConverter.ToInt32(buf, at);
						// Even columns use the high nibble. The nibble is scaled by 17, so 15
						// becomes 255, and mode 9 reads the alpha rows in flipped order.
						if(alpha) { int a = buf[raster + ((mode & 255) == 9 ? h - 1 - row : row) * ((w + 1) / 2) + col / 2] >> (col % 2 == 0 ? 4 : 0) & 15; v = v & 0xffffff | a * 17 << 24; }
						px[row * w + col] = v; at += d;
					}
				}
				return Pixels.Make(w, h, px);
			});
		/// <summary>
		/// Compares the first four bytes, read little-endian, with the PNG file signature.
		/// </summary>
		static bool PNG(byte[] b) => b.Length > 8 && BitConverter.ToUInt32(b, 0) == 0x474e5089;
		/// <summary>
		/// Each row starts with its length in 16-bit words, followed by (code, n) runs: 192 skips n
		/// transparent pixels, and 193 to 195 copy n 16-bit colors. Two bytes after each row are
		/// skipped.
		/// </summary>
		static Bitmap Mir3(byte[] b, int w, int h) {
			int[] px = new int[w * h]; int p = 0;
			for(int y = 0; y < h; y++) {
				int end = p + BitConverter.ToUInt16(b, p) * 2; p += 2; int x = 0;
				Require(end <= b.Length, "资源数据或版本不匹配。");
				while(p < end) {
					int code = BitConverter.ToUInt16(b, p), n = BitConverter.ToUInt16(b, p + 2); p += 4;
					Require(code >= 192 && code <= 195 && x + n <= w, "资源数据或版本不匹配。");
					if(code == 192) x += n;
					else for(int i = 0; i < n; i++) { int c = BitConverter.ToUInt16(b, p); p += 2; px[y * w + x++] = Pixels.RGB(c); }
				}
				p = end + 2;
			}
			return Pixels.Make(w, h, px);
		}
		/// <summary>
		/// Pairs of (count, value) bytes: a nonzero count repeats value count times, and a zero
		/// count copies the next value bytes literally. The output is always exactly n bytes.
		/// </summary>
		static byte[] Rle(byte[] source, int n) {
			int at = 0, to = 0; var target = new byte[n];
			while(to < n) {
				Require(at + 2 <= source.Length, "资源数据或版本不匹配。");
				int count = source[at++], value = source[at++];
				if(count == 0) {
					Require(to + value <= n && at + value <= source.Length, "资源数据或版本不匹配。");
					Array.Copy(source, at, target, to, value); at += value; to += value;
				} else {
					Require(to + count <= n, "资源数据或版本不匹配。");
					while(count-- > 0) target[to++] = (byte)value;
				}
			}
			return target;
		}

		/// <summary>
		/// Writes title as ASCII, cut or zero-padded to exactly length bytes.
		/// </summary>
		static void Header(BinaryWriter w, string title, int length) {
			var b = new byte[length]; var src = Encoding.ASCII.GetBytes(title); Array.Copy(src, b, Math.Min(length, src.Length)); w.Write(b);
		}
		public static void Save(string path, int fmt, IList<Cel> list, Action<int> step = null, CurrentFile doc = null) {
			Count(list.Count);
			Require(IO.Ext(path) == Suffix[fmt], "文件后缀与目标格式不匹配。");
			var pair = Pair(path);
			if(File.Exists(path) || pair != null && File.Exists(pair)) throw new IOException("目标文件或索引已存在。请改用新名称，原文件不会覆盖。");
			// The temporary name sits in the target folder, so the final File.Move is a rename,
			// and it is hidden behind a leading dot.
			var temp = Path.Combine(Path.GetDirectoryName(path), "." + Guid.NewGuid().ToString("N") + Suffix[fmt]);
			var tempPair = Pair(temp); bool moved = false;
			try {
				if(fmt == 12) Pak.WriteGee(temp, list, step, doc);
				else using(var fs = File.Open(temp, FileMode.CreateNew, FileAccess.Write))
				using(var w = new BinaryWriter(fs)) {
					int count = list.Count; var pos = new int[count]; var sizes = new int[count];
					int[] pal = Pixels.DefaultColors(); var lookup = new Dictionary<int, byte>();
					// Formats 0, 8, 9 and 10 are WZL variants that share the header, the per-frame
					// prefix and zlib compression.
					bool extended = fmt == 0 || fmt == 8 || fmt == 9 || fmt == 10;
					if(fmt == 11) {
						Header(w, "#ILIB v2.0-WEMADE Entertainment inc.", 40); w.Write(6); w.Write(count); w.Write(32); w.Write(0); w.Write(0);
					}
					else if(fmt <= 2 || extended) {
						Header(w, extended ? "" : "#ILIB v1.0-WEMADE Entertainment inc.", 44); w.Write(count);
						if(extended) w.Write(new byte[16]);
						else { w.Write(fmt == 1 ? 0x10000 : 0x100); w.Write(1024); foreach(var c in pal) w.Write(c & 0xffffff); }
					}
					else if(fmt == 3) w.Write(new byte[512]);
					else if(fmt == 4) { Header(w, "#ILIB v1.0-WEMADE", 20); w.Write(count); }
					else if(fmt == 5) { w.Write(3); w.Write(count); w.Write(0); w.Write(new byte[4 * count]); }
					else if(fmt == 6) {
						// Reserves the ZL table that is filled later: 4 bytes for the count word,
						// a flag byte per frame and 25 bytes per non-empty frame. For example, 3
						// frames with 2 non-empty give 57.
						int saved = 4 + count + 25 * list.Count(f => !f.Empty);
						w.Write(saved); w.Write(new byte[saved]);
					}
					else if(fmt == 7) { w.Write((ushort)0); Header(w, "ILIB v2.0-WEMADE", 26); w.Write(count); }
					int chosenFormat = fmt;
					// For WZL targets with a source document, the original file stays open so
					// untouched frames can be copied.
					using(var old = doc != null && extended ? IO.Open(doc.FileName) : null) {
					var chunk = new byte[32768];
					for(int n = 0; n < count; n++) {
					var cel = list[n];
					if(old != null) {
						// Frames still found in OriginalWzl are copied byte for byte in 32 KB
						// chunks. Other frames use their recorded kind, or the chosen format when
						// no kind was recorded.
						if(doc.OriginalWzl.TryGetValue(cel, out var location)) {
							old.Position = location >> 32; pos[n] = checked((int)fs.Position);
							for(int left = (int)location; left > 0;) {
								int read = old.Read(chunk, 0, Math.Min(left, chunk.Length));
								if(read <= 0) throw new EndOfStreamException();
								w.Write(chunk, 0, read); left -= read;
							}
							step?.Invoke(n + 1);
							continue;
						}
						fmt = n < doc.WzlKinds.Length && doc.WzlKinds[n] != 0 ? doc.WzlKinds[n] - 1 : chosenFormat;
					}
					Require(cel.X >= short.MinValue && cel.X <= short.MaxValue
						&& cel.Y >= short.MinValue && cel.Y <= short.MaxValue, "帧 " + n + " 坐标超出 16 位范围。");
					// Empty frames keep offset 0, except in WIS and LIB, which write a record for
					// every frame.
					if(!cel.Empty || fmt == 3 || fmt == 5) {
						pos[n] = checked((int)fs.Position);
						// Written little-endian, so the low byte is the mode Load reads back.
						// 0x107 gives mode 7, and 0x905 gives mode 5 with flags 9, whose bit 8
						// turns it into mode 9.
						if(extended) w.Write(fmt == 10 ? 0x905 : fmt == 9 ? 0x103 : fmt == 8 ? 0x107 : 0x105);
						else if(fmt == 3) w.Write(0);
						if(fmt != 6) { w.Write((short)cel.W); w.Write((short)cel.H); w.Write((short)cel.X); w.Write((short)cel.Y); }
						if(!cel.Empty) {
							using(var image = cel.Bitmap()) {
								int[] pixels = Pixels.Get(image);
								if(fmt == 11) {
									var raw = new byte[pixels.Length * 4];
									// Rows are flipped bottom-up and raw-deflated behind the
									// fields the "new" reader skips: an int 0, the length plus 6,
									// a byte 8 and five zero bytes.
									for(int row = 0; row < cel.H; row++) Buffer.BlockCopy(pixels, row * cel.W * 4, raw, (cel.H - 1 - row) * cel.W * 4, cel.W * 4);
									var z = IO.Zip(raw, "raw"); w.Write(0); w.Write(z.Length + 6); w.Write((byte)8); w.Write(new byte[5]); w.Write(z);
								} else if(fmt == 5) {
									var raw = new byte[pixels.Length * 4]; Buffer.BlockCopy(pixels, 0, raw, 0, raw.Length);
									var z = IO.Zip(raw, "gz"); w.Write(new byte[5]); w.Write(z.Length); w.Write(z);
								} else if(fmt == 6 || fmt == 7) {
									var raw = Texture.Encode(pixels, cel.W, cel.H, fmt == 7);
									if(fmt == 7) { var z = IO.Zip(raw, "raw"); w.Write(0); w.Write(1280); w.Write(z.Length); w.Write(z); while(fs.Position % 4 != 0) w.Write((byte)0); }
									else w.Write(raw);
								} else {
									// Pixels take 4 bytes for format 8, 1 byte for palette formats
									// 2, 3 and 9, and 2 bytes otherwise; formats 0, 4 and 9 pad
									// rows to 4 bytes.
									bool paletted = fmt == 2 || fmt == 3 || fmt == 9; int d = fmt == 8 ? 4 : paletted ? 1 : 2;
									int stride = fmt == 0 || fmt == 4 || fmt == 9 ? (cel.W * d + 3) & ~3 : cel.W * d;
									var raw = new byte[(stride + (fmt == 10 ? (cel.W + 1) / 2 : 0)) * cel.H];
									for(int y = 0; y < cel.H; y++) {
										int at = (cel.H - y - 1) * stride;
										if(fmt == 8) Buffer.BlockCopy(pixels, y * stride, raw, at, stride);
										else for(int x = 0; x < cel.W; x++) {
											int px = pixels[y * cel.W + x];
											if(paletted) raw[at++] = Pixels.Nearest(px, pal, lookup);
											else {
												int c = Pixels.To565(px);
												// Format 10 takes the color from the pixel made
												// opaque and writes the top 4 alpha bits into the
												// nibble block in flipped row order, which the mode
												// 9 reader undoes. A zero alpha also zeroes the
												// color.
												if(fmt == 10) { c = Pixels.To565(px | unchecked((int)0xff000000)); int a = (px >>> 28); raw[stride * cel.H + (cel.H - 1 - y) * ((cel.W + 1) / 2) + x / 2] |= (byte)(a << ((x & 1) == 0 ? 4 : 0)); if(a == 0) c = 0; }
												raw[at++] = (byte)c; raw[at++] = (byte)(c >> 8);
											}
										}
									}
									// MIZ adds a zero int after the length, matching the 4 bytes
									// its reader skips.
									if(extended || fmt == 4) { var z = IO.Zip(raw, "z"); w.Write(z.Length); if(fmt == 4) w.Write(0); w.Write(z); }
									else w.Write(raw);
								}
							}
						} else if(fmt == 5) w.Write(new byte[9]);
						sizes[n] = checked((int)fs.Position) - pos[n];
					}
					step?.Invoke(n + 1);
				}
				}
				// Restores the chosen format after the per-frame overrides in the WZL loop.
				fmt = chosenFormat;
				if(fmt == 3) for(int i = 0; i < count; i++) { w.Write(pos[i]); w.Write(sizes[i]); w.Write(0); }
				// The position at offset 8 is the int that Load skips for v3, and the offsets from
				// offset 12 onward fill the table reserved earlier.
				if(fmt == 5) { int p = checked((int)fs.Position); w.Write(0); fs.Position = 8; w.Write(p); foreach(int v in pos) w.Write(v); }
				if(fmt == 6) {
					// Writes the count with version bits 1 in the top 7 bits, as Load expects.
					fs.Position = 4; w.Write(count | 0x02000000);
					for(int i = 0; i < count; i++) {
						var cel = list[i]; w.Write(!cel.Empty);
						if(!cel.Empty) { w.Write(pos[i]); w.Write((short)cel.W); w.Write((short)cel.H); w.Write((short)cel.X); w.Write((short)cel.Y); w.Write(new byte[13]); }
					}
				}
				// WTL v2 offsets go at the end of the file, where the reader finds them.
				if(fmt == 7) foreach(int v in pos) w.Write(v);
				Require(fs.Length < int.MaxValue, "输出超出 2 GB。");
				// Index layout matches the readers: WIL and WZL give 48 bytes, MIZ gives 20 + 4 =
				// 24, and format 11 adds an int for 52.
				if(tempPair != null) using(var i = new BinaryWriter(File.Open(tempPair, FileMode.CreateNew, FileAccess.Write))) {
						Header(i, extended ? "" : "#INDX v1.0-WEMADE Entertainment inc.", fmt == 4 ? 20 : 44);
						i.Write(count);
						if(fmt == 11) i.Write(0);
						foreach(int v in pos) i.Write(v);
					}
			}
			// Only PAK read-back needs a document, to carry the layout that was used.
			var results = Load(temp, fmt == 12 && doc != null ? new CurrentFile(temp) { GeeLayout = doc.GeeLayout } : null);
			Require(results.Count == list.Count, "回读校验失败。");
			for(int i = 0; i < list.Count; i++) {
				var actual = results[i]; var expected = list[i];
				// Offsets of empty frames are not compared.
				Require(actual.W == expected.W && actual.H == expected.H &&
					(expected.Empty || expected.X == actual.X && expected.Y == actual.Y), "帧位置校验失败。");
			}
			// The index is moved first; moved lets the catch delete it if the main file's move
			// fails.
			if(tempPair != null) { File.Move(tempPair, pair); moved = true; }
			File.Move(temp, path);
			} catch {
				if(File.Exists(temp)) File.Delete(temp);
				if(tempPair != null && File.Exists(tempPair)) File.Delete(tempPair);
				if(moved) File.Delete(pair);
				throw;
			}
		}
	}
}
