/*
 * Plans and applies image-frame imports into a sprite package, and derives the cipher material the
 * package format needs from an archive password. ImageImportDialog rebuilds an ImportPlan each
 * time the mode, the start frame or the keep-coordinates tick changes, so its Plan property
 * matches the controls when OK is pressed. The caller then hands the current and incoming frame
 * lists to ImportPlan.Apply. ArchiveKey begins every derivation with Digest, a SHA-1 of the GBK
 * password bytes. From that digest it builds a DES key, a 20-byte feedback cipher, an RC4-style
 * byte stream, and a 64-word table that feeds AES-encrypted header and record blocks. Small
 * dictionary-backed set and grouping types close the file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SoldaLin {
    // 导入方式：连续覆盖、末尾追加、插入当前帧、或只覆盖已选帧。
    internal sealed class ImportPlan {
        /// <summary>
        /// Total and Incoming are stored so Apply can reject lists whose sizes changed after
        /// planning; Start is the first frame index the plan touches.
        /// </summary>
        public readonly ImportMode Mode; public readonly int Start; public readonly int Total;
        public readonly int Incoming; public readonly int ResultCount; public readonly bool KeepOffsets;
        public readonly int[] Selection; public readonly string Description, Error;
        public ImportPlan(ImportMode mode, int total, int incoming, int start, int[] selection, bool keep) {
            Mode = mode; Total = total; Incoming = incoming; Selection = selection;
            // Keeping offsets only makes sense when an existing frame is replaced, so the flag is
            // forced false for the two modes that only add frames.
            KeepOffsets = keep && (mode == ImportMode.Overwrite || mode == ImportMode.Selected);
            // Append always starts at total; Selected starts at its
            // first selected index; the other modes use the caller's start.
            Start = mode == ImportMode.Append ? total : (mode == ImportMode.Selected && selection.Length > 0 ? selection[0] : start);
            // Defaults to the unchanged count, so a plan that stops early on an error still
            // reports a valid total.
            ResultCount = total;
            if (incoming < 1) { Error = "导入内容为空。"; return; }
            // Both inputs are capped before any addition, so Start + incoming stays at most
            // 2,000,000 and cannot overflow int.
            if (incoming > Pack.Cap || total > Pack.Cap) { Error = "资源包最多支持 " + Pack.Cap + " 帧。"; return; }
            if (mode == ImportMode.Selected) {
                if (selection.Length == 0) { Error = "请先选择要覆盖的帧。"; return; }
                // A single image is reused for every selected frame; otherwise counts must match
                // one to one. For example, with 3 frames selected, importing 2 is rejected.
                if (incoming != 1 && incoming != selection.Length) { Error = "当前选中 " + selection.Length + " 帧。请导入 1 帧或 " + selection.Length + " 帧，也可改用连续覆盖。"; return; }
                Description = incoming == 1 && selection.Length > 1 ? "用同一张图覆盖选中的 " + selection.Length + " 帧，其他帧不变。" : "按帧号从小到大覆盖选中的 " + selection.Length + " 帧，其他帧不变。";
            } else {
                // Insert and append accept Start == total (the slot after the last frame), but
                // overwrite must begin on an existing frame.
                if (Start < 0 || Start > total || (mode == ImportMode.Overwrite && Start == total)) { Error = "起始帧号超出当前资源范围。"; return; }
                int end = Start + incoming, endNumber = end - 1;
                // Builds the range label; for example, Start 3 with 2 incoming frames gives
                // "#00003 至 #00004".
                string range = "#" + Start.ToString("D5") + (incoming == 1 ? "" : " 至 #" + endNumber.ToString("D5"));
                if (mode == ImportMode.Overwrite) {
                    // Frames past the old end are appended. For example, total 10, start 8,
                    // incoming 5 gives end 13 and extra 3: 2 frames are overwritten and the result
                    // holds 13.
                    int extra = Math.Max(0, end - total); ResultCount = total + extra;
                    Description = "从 #" + Start.ToString("D5") + " 开始覆盖 " + (incoming - extra) + " 帧" + (extra > 0 ? "，超出末尾的 " + extra + " 帧将追加。" : "，其余帧号不变。");
                } else {
                    ResultCount = total + incoming;
                    Description = Start == total ? "在末尾追加到 " + range + "，原有帧号不变。" : "插入到 " + range + "，原 #" + Start.ToString("D5") + " 及之后的帧顺延 " + incoming + " 位。";
                }
            }
            // Final cap on the result size, because overwrite and insert can both grow the package
            // past the limit.
            if (ResultCount > Pack.Cap) Error = "导入后超过资源包上限 " + Pack.Cap + " 帧，请减少导入数量。";
        }
        /// <summary>
        /// Builds and returns a new list; current is only read, so callers can discard the result
        /// without undoing anything.
        /// </summary>
        public List<Cel> Apply(List<Cel> current, List<Cel> incoming) {
            if (Error != null) throw new InvalidOperationException(Error);
            // Guards against frames being added or removed between the dialog preview and the
            // actual import.
            if (Total != current.Count || Incoming != incoming.Count) throw new InvalidOperationException("帧数有变化，请重新导入。");
            List<Cel> result = new List<Cel>(ResultCount);
            // Splices incoming between current[0..Start) and current[Start..); for Append, Start
            // == total, so nothing follows the new frames.
            if (Mode == ImportMode.Insert || Mode == ImportMode.Append) {
                for (int i = 0; i < Start; i++) result.Add(current[i]);
                result.AddRange(incoming);
                for (int i = Start; i < current.Count; i++) result.Add(current[i]);
                return result;
            }
            // Overwrite modes start from a full copy and replace entries in place.
            result.AddRange(current);
            int count = Mode == ImportMode.Selected ? Selection.Length : Incoming;
            for (int i = 0; i < count; i++) {
                int index = Mode == ImportMode.Selected ? Selection[i] : Start + i;
                // With one incoming frame, index 0 is reused for every target, which gives the
                // "same image over all selected frames" case.
                Cel next = incoming[Incoming == 1 ? 0 : i];
                // Only overwrite past the old end reaches this branch; indices rise by one, so
                // each extra frame lands exactly at the current end (in the 10/8/5 example,
                // indices 10, 11 and 12).
                if (index == result.Count) result.Add(next);
                else {
                    // Reads the old frame from current rather than result, so its coordinates are
                    // those from before the import.
                    Cel old = current[index];
                    result[index] = KeepOffsets ? next.At(old.X, old.Y) : next;
                }
            }
            return result;
        }
    }

    internal sealed class ImageImportDialog : Form {
        private readonly int total, incoming, current;
        private readonly int[] selection;
        private readonly Button[] options = new Button[4];
        private readonly Button ok, here, after;
        private readonly Label summary, description, where;
        private readonly CheckBox keep;
        private readonly NumericUpDown position;
        private ImportMode mode;
        public ImportPlan Plan { get; private set; }
        public ImageImportDialog(int totalFrames, int incomingFrames, int active, int[] selected, ImportMode initial) {
            total = totalFrames; incoming = incomingFrames; selection = selected;
            // Clamps the active frame into range; a negative active or an empty package gives 0.
            current = Math.Max(0, Math.Min(totalFrames - 1, active));
            Text = "导入图片";
            Font = UI.Font(13, false);
            BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = ShowInTaskbar = ShowIcon = false;
            ClientSize = new Size(508, 309);
            StartPosition = FormStartPosition.CenterParent;
            UI.Text(this, "导入 " + incoming + " 帧", 20, 12, 200, 30, true);
            Label counts = UI.Text(this, "当前共 " + total + " 帧    ·    已选 " + selected.Length + " 帧", 218, 12, 270, 30, false);
            counts.TextAlign = ContentAlignment.MiddleRight;
            string[] names = { "末尾追加", "连续覆盖", "插入图片", "覆盖选中" };
            for (int i = 0; i < options.Length; i++) {
                // Copies the loop variable so each button's delegate captures its own mode; button
                // i maps to enum value i, so the names array must follow the enum order.
                ImportMode choice = (ImportMode)i;
                options[i] = UI.Btn(this, names[i], 20 + i * 119, 51, 111, delegate { SetMode(choice); });
            }
            // Overwrite-selected needs a selection, so its button starts disabled when nothing is
            // selected.
            options[3].Enabled = selection.Length > 0;

            where = UI.Text(this, "起始帧号", 20, 98, 84, 29, false);
            // Range 0..total; SetMode narrows the maximum for overwrite.
            position = UI.Num(this, current, 0, total, 110, 100, 111);
            here = UI.Btn(this, "当前帧", 232, 97, 78, delegate { position.Value = current; }, false, 30);
            // Clamped to total so "after the current frame" on the last frame points at the append
            // slot.
            after = UI.Btn(this, "当前帧后", 318, 97, 92, delegate { position.Value = Math.Min(total, current + 1); }, false, 30);
            keep = UI.Tick(this, "保留被覆盖帧的原坐标", true, 20, 135, 390);
            Board note = UI.Put(this, new Board { BackColor = UI.Pale }, 20, 168, 468, 72);
            summary = UI.Text(note, "", 10, 4, 446, 28, true);
            description = UI.Text(note, "", 10, 31, 446, 36, false);

            // The empty delegates do nothing; closing comes from DialogResult, and the caller
            // reads Plan afterwards.
            Button cancel = UI.Btn(this, "取消", 281, 257, 87, delegate { });
            cancel.DialogResult = DialogResult.Cancel; CancelButton = cancel;
            ok = UI.Btn(this, "确认导入", 377, 257, 111, delegate { }, true);
            ok.DialogResult = DialogResult.OK; AcceptButton = ok;
            // Every input change rebuilds the plan, so Plan and the OK button always reflect the
            // visible settings.
            position.ValueChanged += delegate { Preview(); }; keep.CheckedChanged += delegate { Preview(); };
            // Runs last because Preview reads the controls created above.
            SetMode(initial);
        }
        internal void SetMode(ImportMode value) {
            mode = value;
            for (int i = 0; i < options.Length; i++) {
                bool active = (int)mode == i; Button option = options[i];
                option.ForeColor = active ? Color.White : UI.Ink; option.BackColor = active ? UI.Blue : UI.Paper;
                option.FlatAppearance.BorderColor = active ? UI.Blue : UI.Line;
                option.FlatAppearance.MouseOverBackColor = active ? Color.RoyalBlue : Color.FromArgb(223, 234, 252);
            }
            // Only insert and contiguous overwrite let the user choose the start frame.
            bool locationMode = mode == ImportMode.Insert || mode == ImportMode.Overwrite;
            where.Text = mode == ImportMode.Insert ? "插入帧号" : (mode == ImportMode.Selected ? "首个选中帧" : "起始帧号");
            // On returning from a mode that disabled the box, the position resets to the current
            // frame instead of keeping the end or selected value it was showing.
            if (locationMode && !position.Enabled) position.Value = current;
            position.Enabled = locationMode;
            // Overwrite cannot begin at total; lowering Maximum also pulls an out-of-range Value
            // down to it.
            position.Maximum = mode == ImportMode.Overwrite ? Math.Max(0, total - 1) : total;
            // Non-location modes show their fixed start, the first selected frame or the append
            // slot, in the disabled box.
            if (!locationMode) position.Value = mode == ImportMode.Selected && selection.Length > 0 ? selection[0] : total;
            here.Visible = locationMode; after.Visible = mode == ImportMode.Insert;
            keep.Visible = mode == ImportMode.Overwrite || mode == ImportMode.Selected;
            Preview();
        }
        private void Preview() {
            // Any plan error disables OK and turns the summary red; the error text replaces the
            // description.
            Plan = new ImportPlan(mode, total, incoming, (int)position.Value, selection, keep.Checked);
            ok.Enabled = Plan.Error == null;
            summary.ForeColor = ok.Enabled ? UI.Blue : Color.Firebrick;
            summary.Text = ok.Enabled ? "总帧数    " + total + "  →  " + Plan.ResultCount : "请调整导入方式";
            description.Text = Plan.Error ?? Plan.Description;
            ok.Text = mode == ImportMode.Overwrite || mode == ImportMode.Selected ? "确认覆盖" : (mode == ImportMode.Insert ? "确认插入" : "确认追加");
        }
    }

    // 读取资源最终密钥摘要；平台原始密钥是其前 8 字节。
    internal static class ArchiveKey {
        /// <summary>
        /// Returns the 20-byte SHA-1 of the password in code page 936; the exception fallback turns
        /// unencodable characters into an error instead of silently substituting them. The encoded
        /// bytes are cleared after hashing.
        /// </summary>
        public static byte[] Digest(string password) {
            if (password == null) throw new PakPrompt("此资源需要密码，请手动填写或拖入密码本。");
            Encoding gbk = Encoding.GetEncoding(936, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            byte[] bytes;
            try { bytes = gbk.GetBytes(password); }
            catch (EncoderFallbackException) { throw new InvalidDataException("密码中有 GBK 无法表示的字符。"); }
            using (SHA1 sha = SHA1.Create()) {
                try { return sha.ComputeHash(bytes); }
                finally { Array.Clear(bytes, 0, bytes.Length); }
            }
        }
        /// <summary>
        /// The DES key is the first 8 of the 20 digest bytes.
        /// </summary>
        public static byte[] Key(string password) { byte[] key = new byte[8]; Array.Copy(Digest(password), key, 8); return key; }
        /// <summary>
        /// One ECB pass without padding, so the input length must be a whole number of the
        /// algorithm's blocks. The engine passed in is disposed here.
        /// </summary>
        private static byte[] Block(SymmetricAlgorithm engine, byte[] key, byte[] bytes) {
            using (engine) {
                engine.Mode = CipherMode.ECB; engine.Padding = PaddingMode.None; engine.Key = key;
                using (ICryptoTransform encryptor = engine.CreateEncryptor()) return encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
            }
        }
        /// <summary>
        /// Starts from 20 copies of the salt, then replaces the first 8 with their DES encryption;
        /// bytes 8–19 stay equal to the salt.
        /// </summary>
        public static byte[] Seed(byte[] key, byte salt) {
            byte[] seed = new byte[20];
            for (int i = 0; i < seed.Length; i++) seed[i] = salt;
            byte[] secret = new byte[8]; Array.Copy(seed, secret, 8);
            Array.Copy(Block(DES.Create(), key, secret), seed, 8); return seed;
        }
        /// <summary>
        /// Chains 20-byte blocks. Each block is XORed with the previous ciphertext block (the Seed
        /// output for the first), and only its first 8 bytes go through DES; the other 12 are only
        /// XORed. A shorter tail is XORed with a keystream made from the last feedback, in both
        /// directions. For example, 45 bytes gives two chained blocks and a 5-byte tail.
        /// </summary>
        public static byte[] Feedback(byte[] bytes, byte[] key, bool encode) {
            byte[] feedback = Seed(key, 0x8F); byte[] output = new byte[bytes.Length];
            using (DES engine = DES.Create()) {
                engine.Mode = CipherMode.ECB; engine.Padding = PaddingMode.None; engine.Key = key;
                using (ICryptoTransform encryptor = engine.CreateEncryptor())
                using (ICryptoTransform decryptor = engine.CreateDecryptor()) {
                    byte[] temp = new byte[20]; int offset = 0;
                    for (; offset + 20 <= bytes.Length; offset += 20) {
                        if (encode) {
                            for (int i = 0; i < 20; i++) temp[i] = (byte)(bytes[offset + i] ^ feedback[i]);
                            encryptor.TransformBlock(temp, 0, 8, output, offset); Array.Copy(temp, 8, output, offset + 8, 12);
                        } else {
                            decryptor.TransformBlock(bytes, offset, 8, temp, 0); Array.Copy(bytes, offset + 8, temp, 8, 12);
                            for (int i = 0; i < 20; i++) output[offset + i] = (byte)(feedback[i] ^ temp[i]);
                        }
                        // Feedback is always the ciphertext block: the output when encoding and
                        // the input when decoding, so both directions chain identically.
                        Array.Copy(encode ? output : bytes, offset, feedback, 0, 20);
                    }
                    if (offset < bytes.Length) {
                        // The tail always uses the encryptor, even when decoding, because it only
                        // produces a keystream that XOR then applies or removes.
                        encryptor.TransformBlock(feedback, 0, 8, temp, 0); Array.Copy(feedback, 8, temp, 8, 12);
                        for (int i = offset; i < bytes.Length; i++) output[i] = (byte)(bytes[i] ^ temp[i - offset]);
                    }
                }
            }
            return output;
        }
        /// <summary>
        /// Key scheduling in the RC4 manner, cycling through the 20 digest bytes as the key;
        /// returns the permuted 256-byte state.
        /// </summary>
        public static byte[] RcState(string password) {
            byte[] secret = Digest(password);
            byte[] state = new byte[256];
            for (int i = 0; i < 256; i++) state[i] = (byte)i;
            int index = 0;
            for (int i = 0; i < 256; i++) {
                index = (index + secret[i % 20] + state[i]) & 0xFF;
                byte item = state[i]; state[i] = state[index]; state[index] = item;
            }
            return state;
        }
        /// <summary>
        /// Works on a copy of start, so one state from RcState can serve many buffers. Data is
        /// XORed in place and the same array returned; applying it twice with the same start
        /// restores the input.
        /// </summary>
        public static byte[] Rc(byte[] data, byte[] start) {
            byte[] state = (byte[])start.Clone(); int index = 0;
            for (int i = 0; i < data.Length; i++) {
                int slot = (i + 1) & 0xFF;
                index = (index + state[slot]) & 0xFF;
                byte value = state[slot]; state[slot] = state[index]; state[index] = value;
                data[i] ^= state[(state[slot] + state[index]) & 0xFF];
            }
            return data;
        }
        /// <summary>
        /// Eight rows of six target bit positions, read by Map as row * 6 + i.
        /// </summary>
        static readonly int[] Bits = { 4, 29, 16, 11, 5, 19, 25, 13, 21, 2, 10, 28, 0, 18, 24, 1, 9, 27, 20, 8, 3, 12, 26, 17, 28, 16, 2, 29, 20, 12, 27, 3, 10, 17, 0, 25, 8, 19, 24, 4, 21, 9, 26, 18, 1, 13, 5, 11 };
        /// <summary>
        /// One row of nine shift amounts for each Mix kind, 0 to 3.
        /// </summary>
        static readonly int[][] Shifts = { new[]{ 8, 9, 13, 9, 6, 4, 8, 3, 15 }, new[]{ 4, 9, 19, 11, 14, 5, 9, 12, 3 }, new[]{ 9, 3, 12, 11, 7, 10, 4, 1, 8 }, new[]{ 11, 1, 15, 2, 7, 9, 1, 3, 5 } };
        /// <summary>
        /// Scatters the low 6 bits of x to the positions listed in the row; for example, row 0 with
        /// x = 1 sets bit 4, giving 16.
        /// </summary>
        private static uint Map(int row, uint x) { uint y = 0; for (int i = 0; i < 6; i++) if ((x & (1u << i)) != 0) y |= 1u << Bits[row * 6 + i]; return y; }
        /// <summary>
        /// Swaps the bits of a, shifted right by n, with the bits of b wherever mask is set.
        /// </summary>
        private static void Exchange(ref uint a, ref uint b, int n, uint mask) { uint t = ((a >> n) ^ b) & mask; b ^= t; a ^= t << n; }
        private static uint Swap(uint x) { uint t = ((x << 18) ^ x) & 0xCCCC0000u; return x ^ t ^ (t >> 18); }
        /// <summary>
        /// Turns the 8-byte key into 32 words, two per round over 16 rounds. Two 28-bit halves
        /// rotate right by 1 on rounds 0, 1, 8 and 15 and by 2 otherwise, and Map picks bits from
        /// each.
        /// </summary>
        private static uint[] Schedule(byte[] key) {
            uint a = BitConverter.ToUInt32(key, 0), b = BitConverter.ToUInt32(key, 4);
            Exchange(ref b, ref a, 4, 0x0F0F0F0Fu); a = Swap(a); b = Swap(b);
            Exchange(ref b, ref a, 1, 0x55555555u); Exchange(ref a, ref b, 8, 0x00FF00FFu); Exchange(ref b, ref a, 1, 0x55555555u);
            // Reorders b's bytes and moves a's top 4 bits into b, so a and b each hold 28 bits.
            b = ((b & 0xFF) << 16) | (b & 0xFF00) | ((b >> 16) & 0xFF) | ((a & 0xF0000000u) >> 4); a &= 0x0FFFFFFFu;
            uint[] keys = new uint[32];
            for (int round = 0; round < 16; round++) {
                int shift = round == 0 || round == 1 || round == 8 || round == 15 ? 1 : 2;
                // The mask keeps each half inside 28 bits, because the left shift spills into the
                // top 4 bits of the uint.
                a = ((a >> shift) | (a << (28 - shift))) & 0x0FFFFFFFu; b = ((b >> shift) | (b << (28 - shift))) & 0x0FFFFFFFu;
                uint lo = Map(0, a) | Map(1, ((a >> 6) & 0x3) | ((a >> 7) & 0x3C)) | Map(2, ((a >> 13) & 0xF) | ((a >> 14) & 0x30)) | Map(3, ((a >> 20) & 0x1) | ((a >> 21) & 0x6) | ((a >> 22) & 0x38));
                uint hi = Map(4, b) | Map(5, ((b >> 7) & 0x3) | ((b >> 8) & 0x3C)) | Map(6, (b >> 15) & 0x3F) | Map(7, ((b >> 21) & 0xF) | ((b >> 22) & 0x30));
                // Interleaves the 16-bit halves of lo and hi into two words, then rotates them
                // left by 2 and 6.
                uint merged = (hi << 16) | (lo & 0xFFFF), mirrored = (lo >> 16) | (hi & 0xFFFF0000u);
                keys[round * 2] = (merged << 2) | (merged >> 30); keys[round * 2 + 1] = (mirrored << 6) | (mirrored >> 26);
            }
            return keys;
        }
        /// <summary>
        /// Nine steps cycle over the three words: each subtracts the other two and combines the
        /// result with a shifted third word. Kind chooses the shift row, AND at kind 2 step 4, OR
        /// at kind 3 step 8, and XOR otherwise; all arithmetic wraps.
        /// </summary>
        private static void Mix(uint[] w, int kind) {
            for (int step = 0; step < 9; step++) {
                int p = step % 3, amount = Shifts[kind][step];
                uint carry = w[(p + 2) % 3], next = w[(p + 1) % 3], primary = w[p] - next - carry, moved = p == 1 ? carry << amount : carry >> amount;
                w[p] = kind == 2 && step == 4 ? primary & moved : (kind == 3 && step == 8 ? primary | moved : primary ^ moved);
            }
        }
        /// <summary>
        /// Called with kind 0 or 2 and finalizes with kind + 1. Whole triples are added in and
        /// mixed, length goes into w[2], and leftover words go into w[0]; for example, length 20
        /// gives six triples and two leftovers.
        /// </summary>
        private static uint[] Fold(uint[] src, int length, int kind) {
            uint[] w = kind == 0 ? new[] { 0xBCA24215u, 0xBD194331u, 0xB99EAC12u } : new[] { 0x16B997C8u, 0x48744D94u, 0xBA06742Fu };
            int i = 0;
            while (i + 3 <= length) { for (int k = 0; k < 3; k++) w[k] += src[i++]; Mix(w, kind); }
            w[2] += (uint)length;
            while (i < length) w[0] += src[i++];
            Mix(w, kind + 1);
            return w;
        }
        /// <summary>
        /// Fills 64 words in dependency order. Even slots take the 32 schedule words in reverse;
        /// slots 1, 7, 11, 13 and 15 take the five words of Seed(key, 0x60); slots 3, 5 and 9 take
        /// a Fold of the schedule; slots 17 and 19 take two rolling hashes. Each later odd slot
        /// folds every word before it, so the order of these steps cannot change.
        /// </summary>
        public static uint[] GeeWords(string password) {
            byte[] key = Key(password), feedback = Seed(key, 0x60); uint[] keys = Schedule(key);
            uint[] state = new uint[64];
            for (int i = 0; i < 32; i++) state[i * 2] = keys[31 - i];
            int offset = 0;
            foreach (int index in new[] { 1, 7, 11, 13, 15 }) { state[index] = BitConverter.ToUInt32(feedback, offset); offset += 4; }
            uint[] fold3 = Fold(keys, 32, 0); state[3] = fold3[0]; state[5] = fold3[1]; state[9] = fold3[2];
            uint digest = 0x4E67C6A7u;
            // Hashes slots 0 to 16, so slot 17 must be filled only after all of them.
            for (int i = 0; i < 17; i++) digest ^= (digest << 5) + state[i] + (digest >> 2);
            state[17] = digest;
            digest = 0x00001505u;
            // Multiply-by-33 hash over slots 0 to 18, including slot 17 just written; overflow
            // wraps.
            for (int i = 0; i < 18; i++) digest = digest * 33 + state[i];
            state[19] = digest;
            // Slot position + 1 takes word 2 of a kind-2 Fold over the first position words; for
            // example, slot 21 folds slots 0 to 19.
            for (int position = 20; position < 64; position += 2) state[position + 1] = Fold(state, position, 2)[2];
            return state;
        }
        /// <summary>
        /// The first four words, in memory byte order, form a 128-bit AES key; data must be a
        /// multiple of 16 bytes.
        /// </summary>
        private static byte[] Aes(uint[] w, byte[] data) {
            byte[] key = new byte[16]; Buffer.BlockCopy(w, 0, key, 0, 16);
            return Block(new RijndaelManaged(), key, data);
        }
        /// <summary>
        /// Encrypts 16 blocks that are zero except byte 7, which holds the block index 0 to 15.
        /// </summary>
        public static byte[] GeeHeader(uint[] w) { byte[] b = new byte[256]; for (int i = 0; i < 16; i++) b[i * 16 + 7] = (byte)i; return Aes(w, b); }
        /// <summary>
        /// Four key words are chosen relative to i, with indices wrapped by &amp; 63; w[i] itself
        /// is not wrapped, so i must be 0 to 63. The result is one encrypted zero block of 16
        /// bytes.
        /// </summary>
        public static byte[] GeeRecord(uint[] w, int i) {
            return Aes(new[] { w[i] ^ w[(i + 14) & 63], w[(i + 12) & 63] & w[(i + 19) & 63], w[(i + 28) & 63] ^ ~w[(i + 10) & 63], w[(i + 1) & 63] }, new byte[16]);
        }
    }
}

namespace System.Runtime.CompilerServices {
    /// <summary>
    /// The C# compiler looks for an attribute with this name when it marks extension methods.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method)]
    internal sealed class ExtensionAttribute : Attribute {
    }
}

namespace System.Collections.Generic {
    /// <summary>
    /// A set held as dictionary keys, with unused byte values; enumeration follows the dictionary's
    /// key order.
    /// </summary>
    internal sealed class HashSet<T> : IEnumerable<T> {
        private readonly Dictionary<T, byte> map;
        /// <summary>
        /// A null comparer gives the key type's default equality.
        /// </summary>
        public HashSet(IEqualityComparer<T> comparer = null) { map = new Dictionary<T, byte>(comparer); }
        public HashSet(IEnumerable<T> source, IEqualityComparer<T> comparer = null) : this(comparer) { foreach (T item in source) Add(item); }
        public int Count { get { return map.Count; } }
        /// <summary>
        /// Returns false for a duplicate and leaves the set unchanged.
        /// </summary>
        public bool Add(T item) { if (map.ContainsKey(item)) return false; map[item] = 0; return true; }
        public bool Contains(T item) { return map.ContainsKey(item); }
        public IEnumerator<T> GetEnumerator() { return map.Keys.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// Ordered by the default comparer of T. Adding a duplicate is a silent no-op, and so is
    /// removing an absent item.
    /// </summary>
    internal sealed class SortedSet<T> : IEnumerable<T> {
        private readonly SortedDictionary<T, byte> map = new SortedDictionary<T, byte>();
        public SortedSet() { }
        public SortedSet(IEnumerable<T> source) { foreach (T item in source) Add(item); }
        public void Add(T item) { map[item] = 0; }
        public bool Contains(T item) { return map.ContainsKey(item); }
        public void Remove(T item) { map.Remove(item); }
        public void Clear() { map.Clear(); }
        public int Count { get { return map.Count; } }
        /// <summary>
        /// The first key in sorted order; an empty set throws instead of returning a default.
        /// </summary>
        public T Min {
            get {
                foreach (T item in map.Keys) return item;
                throw new InvalidOperationException();
            }
        }
        public IEnumerator<T> GetEnumerator() { return map.Keys.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace System.Linq {
    /// <summary>
    /// A list of grouped items that also carries the key they share.
    /// </summary>
    internal sealed class Group<K, T> : System.Collections.Generic.List<T> {
        public K Key;
    }

    internal sealed class Groups<K, T> : System.Collections.Generic.IEnumerable<Group<K, T>> {
        private readonly System.Collections.Generic.Dictionary<K, Group<K, T>> map;
        /// <summary>
        /// Buckets items by key in one pass; items keep their input order within each group, and
        /// groups enumerate in dictionary order.
        /// </summary>
        public Groups(System.Collections.Generic.IEnumerable<T> items, Func<T, K> key, System.Collections.Generic.IEqualityComparer<K> comparer) {
            map = new System.Collections.Generic.Dictionary<K, Group<K, T>>(comparer);
            foreach (T item in items) {
                K name = key(item);
                Group<K, T> group;
                if (!map.TryGetValue(name, out group)) { group = new Group<K, T> { Key = name }; map.Add(name, group); }
                group.Add(item);
            }
        }
        /// <summary>
        /// An unknown key yields an empty array, so callers can enumerate without a null check.
        /// </summary>
        public System.Collections.Generic.IEnumerable<T> this[K name] {
            get {
                Group<K, T> group;
                if (!map.TryGetValue(name, out group)) return new T[0];
                return group;
            }
        }
        public System.Collections.Generic.IEnumerator<Group<K, T>> GetEnumerator() { return map.Values.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
