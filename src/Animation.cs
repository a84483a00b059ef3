/*
 * Writes animated GIFs and keeps the preview bitmaps. Animation.Save places every frame at its
 * offset on one canvas that covers all frames, quantises each frame to its own 255-colour table
 * (exact when it has few colours, otherwise a 6×7×6 colour cube) with one transparent index for
 * pixels under half alpha, and LZW-codes it as GIF89a that loops forever. PreviewFrames keeps the
 * bitmaps made for the frames of the list being shown, so playback reuses them.
 */
namespace SoldaLin;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

internal static class Animation {
    public static void Save(string path, IList<Cel> frames, int ms, Action<int> progress) {
        if (frames.Count == 0) throw new InvalidOperationException("没有可导出的帧。");
        var area = Cel.Extent(frames);
        if (area.Width > ushort.MaxValue || area.Height > ushort.MaxValue) throw new InvalidDataException("画布超出 GIF 范围。");
        using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) using (var w = new BinaryWriter(fs)) {
            w.Write(Encoding.ASCII.GetBytes("GIF89a")); w.Write((ushort)area.Width); w.Write((ushort)area.Height); w.Write(new byte[] { 0, 0, 0 });
            w.Write(new byte[] { 0x21, 0xFF, 11 }); w.Write(Encoding.ASCII.GetBytes("NETSCAPE2.0")); w.Write(new byte[] { 3, 1, 0, 0, 0 });
            for (int i = 0; i < frames.Count; i++) {
                var canvas = new int[area.Width * area.Height];
                var cel = frames[i];
                if (!cel.Empty) {
                    int[] px; using (var b = cel.Bitmap()) px = Pixels.Get(b);
                    for (int y = 0; y < cel.H; y++) Array.Copy(px, y * cel.W, canvas, (cel.Y - area.Y + y) * area.Width + cel.X - area.X, cel.W);
                }
                int[] palette; byte[] indexes = Quantise(canvas, out palette);
                w.Write(new byte[] { 0x21, 0xF9, 4, 2 << 2 | 1 }); w.Write((ushort)Math.Max(0, Math.Min(ushort.MaxValue, ms / 10))); w.Write(new byte[] { 255, 0 });
                w.Write((byte)0x2C); w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)area.Width); w.Write((ushort)area.Height); w.Write((byte)0x87);
                foreach (int c in palette) { w.Write((byte)(c >> 16)); w.Write((byte)(c >> 8)); w.Write((byte)c); }
                Lzw(w, indexes);
                progress?.Invoke(i + 1);
            }
            w.Write((byte)0x3B);
        }
    }
    /// <summary>256 palette entries; index 255 is transparent.</summary>
    static byte[] Quantise(int[] canvas, out int[] palette) {
        palette = new int[256]; var map = new Dictionary<int, byte>(); var result = new byte[canvas.Length];
        foreach (int c in canvas) if ((c >>> 24) >= 128 && !map.ContainsKey(c & 0xFFFFFF) && map.Count <= 255) map[c & 0xFFFFFF] = (byte)map.Count;
        bool exact = map.Count <= 255;
        if (exact) foreach (var entry in map) palette[entry.Value] = entry.Key;
        else for (int k = 0; k < 252; k++) palette[k] = (k / 42 * 51) << 16 | (k / 6 % 7 * 255 / 6) << 8 | k % 6 * 51;
        for (int i = 0; i < canvas.Length; i++) {
            int c = canvas[i];
            if ((c >>> 24) < 128) result[i] = 255;
            else if (exact) result[i] = map[c & 0xFFFFFF];
            else result[i] = (byte)(((c >> 16 & 255) * 5 + 127) / 255 * 42 + ((c >> 8 & 255) * 6 + 127) / 255 * 6 + ((c & 255) * 5 + 127) / 255);
        }
        return result;
    }
    /// <summary>Variable-width LZW with 8-bit roots, packed into 255-byte sub-blocks.</summary>
    static void Lzw(BinaryWriter w, byte[] data) {
        const int clear = 256, end = 257;
        var block = new List<byte>(255); int bits = 0, held = 0, size = 9, next = 258; bool reset = false;
        var table = new Dictionary<int, int>();
        Action<int> emit = code => {
            held |= code << bits; bits += size;
            while (bits >= 8) { block.Add((byte)held); held >>= 8; bits -= 8; if (block.Count == 255) { w.Write((byte)255); w.Write(block.ToArray()); block.Clear(); } }
            if (reset) { size = 9; reset = false; } else if (next > (1 << size) - 1 && size < 12) size++;
        };
        w.Write((byte)8); emit(clear);
        int prefix = data[0];
        for (int i = 1; i < data.Length; i++) {
            int key = prefix << 8 | data[i], code;
            if (table.TryGetValue(key, out code)) { prefix = code; continue; }
            emit(prefix); prefix = data[i];
            if (next < 4096) table[key] = next++;
            else { table.Clear(); next = 258; reset = true; emit(clear); }
        }
        emit(prefix); emit(end);
        if (bits > 0) block.Add((byte)held);
        if (block.Count > 0) { w.Write((byte)block.Count); w.Write(block.ToArray()); }
        w.Write((byte)0);
    }
}

/// <summary>Bitmaps made for the frames of one list; a different list starts a new set.</summary>
internal sealed class PreviewFrames : IDisposable {
    IList<Cel> owner; readonly Dictionary<Cel, Bitmap> made = new Dictionary<Cel, Bitmap>(); readonly Queue<Cel> order = new Queue<Cel>();
    const int Keep = 96;
    public Bitmap Get(IList<Cel> list, Cel frame) {
        if (!ReferenceEquals(list, owner)) { Dispose(); owner = list; }
        Bitmap bitmap;
        if (made.TryGetValue(frame, out bitmap)) return bitmap;
        if (order.Count >= Keep) { var old = order.Dequeue(); made[old].Dispose(); made.Remove(old); }
        bitmap = frame.Bitmap(); made[frame] = bitmap; order.Enqueue(frame);
        return bitmap;
    }
    public void Dispose() { foreach (var b in made.Values) b.Dispose(); made.Clear(); order.Clear(); owner = null; }
}
