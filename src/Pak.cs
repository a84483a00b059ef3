/*
 * Reads and writes the three password-protected archive kinds, numbered as Conversion.Targets:
 * 0 GEEPAK3, 1 GAMEOFMIR2 (GOM) and 2 GameLib (996PC JPK). A file holds a 12-byte magic, a
 * 16-byte reserved block that save-back keeps, a password check block, the frame count, one
 * 16-byte record per frame (offset, size, width, height, x, y; size 0 is an empty frame) and the
 * zlib-packed ARGB pixels. ArchiveKey supplies the ciphers: GEEPAK3 checks GeeHeader and XORs each
 * record with GeeRecord; GOM checks a Feedback-coded digest and Feedback-codes the record table;
 * JPK checks a digest and codes the table and pixels with the Rc stream. A GEEPAK3 opened without
 * a password uses a Layout of the same set, found by Locate or Use, or learnt from a password.
 */
namespace SoldaLin;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>Asks the user for a password; DefaultRejected is set when the default or stored one was refused.</summary>
internal sealed class PakPrompt : Exception {
    public bool DefaultRejected;
    public PakPrompt(string message) : base(message) { }
}

internal static class Pak {
    /// <summary>The cipher words of one GEEPAK3 set and the header they give.</summary>
    internal sealed class Layout {
        public readonly string Password; public readonly uint[] Words; public readonly byte[] Head;
        public Layout(string password) { Words = ArchiveKey.GeeWords(password); Password = password; Head = ArchiveKey.GeeHeader(Words); }
    }
    static readonly string[] Magic = { "GEEPAK3", "GAMEOFMIR2", "GameLib" };
    static readonly string[] Defaults = { "GEEM2", "gameofmir", null };
    const int Top = 28;
    static readonly List<Layout> known = new List<Layout>();
    static Layout current;
    public static bool CanWrite => current != null;

    sealed class Codec {
        readonly int kind; readonly byte[][] records; readonly byte[] key, state; public readonly byte[] Check;
        public Codec(int kind, Layout layout, string password) {
            this.kind = kind;
            if (kind == 0) { records = Enumerable.Range(0, 64).Select(i => ArchiveKey.GeeRecord(layout.Words, i)).ToArray(); Check = layout.Head; }
            else if (kind == 1) { key = ArchiveKey.Key(password); Check = ArchiveKey.Feedback(ArchiveKey.Digest(password), key, true); }
            else { state = ArchiveKey.RcState(password); Check = ArchiveKey.Rc(ArchiveKey.Digest(password), state); }
        }
        public byte[] Table(byte[] table, bool encode) {
            if (kind == 1) return ArchiveKey.Feedback(table, key, encode);
            if (kind == 2) return ArchiveKey.Rc(table, state);
            for (int i = 0; i < table.Length; i++) table[i] ^= records[(i >> 4) & 63][i & 15];
            return table;
        }
        public byte[] Data(byte[] data) => kind == 2 ? ArchiveKey.Rc(data, state) : data;
    }

    static byte[] Head(string path, int length) => new FileInfo(path).Length >= length ? IO.Bytes(path, 0, length) : null;
    static int Kind(string path) {
        var b = File.Exists(path) ? Head(path, 12) : null;
        if (b == null) return -1;
        string text = Encoding.ASCII.GetString(b).TrimEnd('\0');
        return Array.IndexOf(Magic, text);
    }
    public static string Family(string path) { int k = Kind(path); return k < 0 ? null : Magic[k]; }
    public static bool IsGom(string path) => Kind(path) == 1;

    /// <summary>The known layout whose header this GEEPAK3 file carries, trying the default set's password once.</summary>
    static Layout Template(string path) {
        if (Kind(path) != 0) return null;
        var head = Head(path, Top + 256); if (head == null) return null;
        var check = head.Skip(Top).ToArray();
        Func<Layout, bool> fits = l => l.Head.SequenceEqual(check);
        var found = known.FirstOrDefault(fits);
        if (found == null && !known.Any(l => l.Password == Defaults[0])) { var first = new Layout(Defaults[0]); known.Add(first); if (fits(first)) found = first; }
        return found;
    }
    /// <summary>Makes the layout of this package the one used to read and write GEEPAK3 without a password.</summary>
    public static bool Use(string path) { var layout = Template(path); if (layout != null) current = layout; return layout != null; }
    /// <summary>A folder is searched for the first GEEPAK3 package whose layout is known.</summary>
    public static void Locate(string path) {
        if (!Directory.Exists(path)) { Use(path); return; }
        foreach (string file in Directory.GetFiles(path, "*.pak", SearchOption.AllDirectories)) if (Use(file)) return;
    }

    public static List<Cel> Load(string path, FileSource source, CurrentFile doc) {
        if (Kind(path) != 0) return ReadArchive(path, source, doc, null);
        var layout = doc?.GeeLayout ?? current;
        if (layout == null) throw new InvalidDataException("没有可用的翎风 PAK 参照。");
        var list = Read(path, source, new Codec(0, layout, null), out _) ?? throw new InvalidDataException("此 PAK 与当前参照不符。");
        if (doc != null) { doc.Format = 12; doc.GeeLayout = layout; doc.GeeHead = layout.Head; }
        return list;
    }
    public static List<Cel> ReadArchive(string path, FileSource source, CurrentFile doc, string password) {
        int kind = Kind(path);
        if (kind < 0) throw new InvalidDataException("无法识别此 PAK / JPK 格式。");
        string used = password ?? Defaults[kind];
        var layout = kind == 0 ? known.FirstOrDefault(l => l.Password == used) ?? new Layout(used) : null;
        var list = Read(path, source, new Codec(kind, layout, used), out byte[] top);
        if (list == null) throw new PakPrompt(password == null ? "默认密码未通过校验。请填写此资源的密码，或拖入密码本。" : "密码未通过校验。请核对此资源的密码。") { DefaultRejected = password == null };
        if (layout != null) { if (!known.Contains(layout)) known.Add(layout); current ??= layout; }
        if (doc != null) { doc.NativeKind = kind; doc.Password = used; doc.OriginalHeader = top; doc.GeeLayout = layout; doc.GeeHead = layout?.Head; }
        return list;
    }
    /// <summary>Null when the password check block does not match.</summary>
    static List<Cel> Read(string path, FileSource source, Codec codec, out byte[] top) {
        using (var fs = IO.Open(path)) using (var r = new BinaryReader(fs)) {
            top = r.ReadBytes(Top);
            var check = r.ReadBytes(codec.Check.Length);
            if (!check.SequenceEqual(codec.Check)) return null;
            int count = r.ReadInt32();
            if (count < 0 || count > Pack.Cap || (long)count * 16 > fs.Length - fs.Position) throw new InvalidDataException("索引数量异常。");
            var table = codec.Table(r.ReadBytes(count * 16), false);
            var list = new List<Cel>(count);
            for (int i = 0; i < count; i++) {
                int at = i * 16, offset = BitConverter.ToInt32(table, at), size = BitConverter.ToInt32(table, at + 4);
                int w = BitConverter.ToUInt16(table, at + 8), h = BitConverter.ToUInt16(table, at + 10), x = BitConverter.ToInt16(table, at + 12), y = BitConverter.ToInt16(table, at + 14);
                if (size == 0) { list.Add(new Cel(w, h, x, y)); continue; }
                if (offset < 0 || size < 0 || (long)offset + size > fs.Length) throw new InvalidDataException("资源数据或版本不匹配。");
                list.Add(source.Frame(offset, size, w, h, x, y, raw => Decode(codec.Data(raw), w, h)));
            }
            return list;
        }
    }
    static System.Drawing.Bitmap Decode(byte[] raw, int w, int h) {
        var bytes = IO.Unzip(raw, w * h * 4, "z");
        if (bytes.Length != w * h * 4) throw new InvalidDataException("帧大小不匹配。");
        var px = new int[w * h]; Buffer.BlockCopy(bytes, 0, px, 0, bytes.Length);
        return Pixels.Make(w, h, px);
    }

    public static void WriteArchive(string path, int kind, IList<Cel> frames, string password, Action<int> progress, byte[] header) {
        if (kind < 0 || kind > 2) throw new ArgumentOutOfRangeException("kind");
        if (kind == 2 && frames.Any(f => !f.Empty && f.W <= 2 && f.H <= 2)) throw new InvalidDataException("996PC JPK 不能保存宽和高均不超过 2 像素的图片，请先统一画布。");
        Write(path, kind, frames, new Codec(kind, kind == 0 ? new Layout(password) : null, password), progress, header);
    }
    public static void WriteGee(string path, IList<Cel> frames, Action<int> progress, CurrentFile doc) {
        var layout = doc?.GeeLayout ?? current ?? throw new InvalidOperationException("没有可用的翎风 PAK 参照。请先打开同一套 PAK，或填写它的密码。");
        Write(path, 0, frames, new Codec(0, layout, null), progress, null);
    }
    static void Write(string path, int kind, IList<Cel> frames, Codec codec, Action<int> progress, byte[] header) {
        int count = frames.Count; var table = new byte[count * 16];
        using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) using (var w = new BinaryWriter(fs)) {
            var top = new byte[Top]; Encoding.ASCII.GetBytes(Magic[kind]).CopyTo(top, 0);
            if (header != null && header.Length == Top) Array.Copy(header, 12, top, 12, Top - 12);
            w.Write(top); w.Write(codec.Check); w.Write(count);
            long tableAt = fs.Position; w.Write(table);
            for (int i = 0; i < count; i++) {
                var cel = frames[i]; int offset = 0, size = 0;
                if (cel.X < short.MinValue || cel.X > short.MaxValue || cel.Y < short.MinValue || cel.Y > short.MaxValue || cel.W > ushort.MaxValue || cel.H > ushort.MaxValue) throw new InvalidDataException("第 " + i + " 帧的坐标或尺寸超出此格式范围。");
                if (!cel.Empty) {
                    int[] px; using (var b = cel.Bitmap()) px = Pixels.Get(b);
                    var bytes = new byte[px.Length * 4]; Buffer.BlockCopy(px, 0, bytes, 0, bytes.Length);
                    var data = codec.Data(IO.Zip(bytes, "z"));
                    offset = checked((int)fs.Position); size = data.Length; w.Write(data);
                }
                int at = i * 16;
                BitConverter.GetBytes(offset).CopyTo(table, at); BitConverter.GetBytes(size).CopyTo(table, at + 4);
                BitConverter.GetBytes((ushort)cel.W).CopyTo(table, at + 8); BitConverter.GetBytes((ushort)cel.H).CopyTo(table, at + 10);
                BitConverter.GetBytes((short)cel.X).CopyTo(table, at + 12); BitConverter.GetBytes((short)cel.Y).CopyTo(table, at + 14);
                progress?.Invoke(i + 1);
            }
            fs.Position = tableAt; w.Write(codec.Table(table, true));
        }
    }

    /// <summary>Throws unless every written frame has the size, offsets, emptiness and pixels of the expected one.</summary>
    public static void Compare(IList<Cel> expected, IList<Cel> written, Action<int> progress) {
        if (expected.Count != written.Count) throw new InvalidDataException("回读帧数不一致，已取消写入。");
        for (int i = 0; i < expected.Count; i++) {
            Cel a = expected[i], b = written[i];
            bool same = a.Empty == b.Empty && a.X == b.X && a.Y == b.Y && (a.Empty || a.W == b.W && a.H == b.H);
            if (same && !a.Empty) using (var x = a.Bitmap()) using (var y = b.Bitmap()) same = Pixels.Get(x).SequenceEqual(Pixels.Get(y));
            if (!same) throw new InvalidDataException("回读校验失败：第 " + i + " 帧不一致，已取消写入。");
            progress?.Invoke(i + 1);
        }
    }
}
