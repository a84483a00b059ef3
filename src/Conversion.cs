/*
 * Turns frame lists into files in one of five target formats and supplies the target-password
 * controls. The kind index selects from Targets, Suffix and Hints together, and kinds 3 and 4 take
 * no password. OutputPassword reports either null (keep the source password) or a custom password,
 * and Resolve turns that into the password to write. Write checks the path and writes the file.
 * For password formats it verifies the result before the file appears under the final name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace SoldaLin
{
    internal sealed class OutputPassword
    {
        private readonly ComboBox mode;
        private readonly TextBox entry;
        private readonly Label label;
        private readonly CheckBox reveal;

        /// <summary>
        /// With a source, the mode starts on keeping its password; without one, it starts on a
        /// custom password.
        /// </summary>
        public OutputPassword(Control host, int x, int y, int width, bool hasSource)
        {
            label = UI.Text(host, "目标密码", x, y, 92, 28, true);
            mode = Conversion.Choice(host, new[] { "保留原密码", "自定义密码" },
                x + 101, y, 145, hasSource ? 0 : 1);
            entry = UI.Put(host, new TextBox { PasswordChar = '*', MaxLength = 1024 },
                x + 255, y, width - 330, 29);
            reveal = UI.Tick(host, "显示", false, x + width - 65, y, 65);
            // A null PasswordChar shows the text in clear.
            reveal.CheckedChanged += delegate { entry.PasswordChar = reveal.Checked ? '\0' : '*'; };
            mode.SelectedIndexChanged += delegate { Enable(); };
            Enable();
        }

        private void Enable()
        {
            entry.Enabled = reveal.Enabled = mode.SelectedIndex == 1;
            // Unticking reveal here runs its handler, so the box is masked again whenever custom
            // mode is left.
            if (!entry.Enabled) reveal.Checked = false;
        }

        public void Show(int kind)
        {
            bool visible = kind < 3;
            mode.Visible = entry.Visible = reveal.Visible = label.Visible = visible;
        }

        public bool Retain { get { return mode.SelectedIndex == 0; } }

        public void PreferCustom()
        {
            mode.SelectedIndex = 1;
        }

        /// <summary>
        /// Null means keep the original, or no password for kinds 3 and 4. Valid applies the same
        /// rule but prompts instead of throwing.
        /// </summary>
        public string Value(int kind)
        {
            if (kind >= 3 || mode.SelectedIndex == 0) return null;
            if (entry.Text.Length == 0) throw new InvalidOperationException("自定义密码不能为空。请填写目标密码。");
            return entry.Text;
        }

        public bool Valid(int kind)
        {
            if (kind >= 3 || mode.SelectedIndex == 0 || entry.Text.Length > 0) return true;
            MessageBox.Show("请填写自定义密码，或切换为保留原密码。", "目标密码");
            entry.Focus();
            return false;
        }
    }

    // Five output formats; frames stay in the common Cel model.
    internal static class Conversion
    {
        public static readonly string[] Targets = { "PAK · 翎风", "PAK · GOM", "JPK · 996PC", "WZL", "GIF 动画" };
        public static readonly string[] Suffix = { ".pak", ".pak", ".jpk", ".wzl", ".gif" };
        public static readonly string[] Hints =
        {
            "写入 GEEPAK3，保存帧号、空帧、坐标和透明度。保留密码需要已验证的源密码。",
            "写入 GAMEOFMIR2，保存帧号、空帧、坐标和透明度。保留密码需要已验证的源密码。",
            "写入 996PC GameLib。宽和高均不超过 2 像素的图片请先统一画布。保留密码需要已验证的源密码。",
            "写入 32 位 WZL 和配套 WZX 索引，保留帧号、坐标和透明度。此格式不使用密码。",
            "按主窗口的播放间隔生成 GIF 动画。颜色会量化，透明度转为二值。此格式不使用密码。"
        };

        public static ComboBox Choice(Control host, string[] choices, int x, int y, int width, int initial)
        {
            ComboBox result = UI.Choice(host, choices, x, y, width, initial);
            result.ForeColor = UI.Ink;
            result.BackColor = UI.Paper;
            result.MaxDropDownItems = choices.Length;
            return result;
        }

        public static string Resolve(int kind, string custom, string original)
        {
            // Example: kind 0 with custom null and a verified original returns the original. With
            // original null it throws. Kind 3 returns null whatever is passed.
            if (kind >= 3) return null;
            if (custom != null) return custom;
            if (original == null) throw new InvalidOperationException("来源没有已验证的密码，请选择自定义密码。");
            return original;
        }

        public static void Write(string path, int kind, IList<Cel> frames, string password, int ms,
                                 Action<int> progress)
        {
            if (IO.Ext(path) != Suffix[kind]) throw new InvalidDataException("文件扩展名与目标格式不符。");
            if (File.Exists(path)) throw new IOException("文件已存在，请换一个名称。");
            if (kind == 3) { Pack.Save(path, 8, frames, progress, null); return; }
            if (kind == 4) { Animation.Save(path, frames, ms, progress); return; }
            // The temporary file sits in the target folder, so the final move stays on one volume,
            // and the GUID keeps its name unique.
            string temporary = Path.Combine(Path.GetDirectoryName(path), ".pack-" + Guid.NewGuid().ToString("N") + Suffix[kind]);
            try
            {
                Pak.WriteArchive(temporary, kind, frames, password, progress, null);
                // The archive is read back with the same password and its frames compared before
                // the move. If either step throws, the move is skipped and finally deletes the
                // temporary file.
                List<Cel> written = Pack.Load(temporary, null, password);
                Pak.Compare(frames, written, progress);
                File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        public static string Next(string folder, string name, int kind)
        {
            // Example: stem "a" with kind 3 yields a.wzl, then a_2.wzl, a_3.wzl. A name is skipped
            // if it exists as a file or folder, or if its Pack.Pair path exists.
            string stem = Path.Combine(folder, string.IsNullOrEmpty(name) ? "未命名" : name);
            for (int number = 1; ; number++)
            {
                string candidate = stem + (number == 1 ? "" : "_" + number) + Suffix[kind];
                if (!File.Exists(candidate) && !Directory.Exists(candidate) && !File.Exists(Pack.Pair(candidate))) return candidate;
            }
        }
    }
}
