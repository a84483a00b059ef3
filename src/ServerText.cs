/*
 * Text drawing and the small control kinds the UI builds on. ServerText picks an installed font
 * family that can show the Chinese interface and draws text into an area; SharpLabel and
 * SharpButton draw their text through it. SiteButton is a plain stand-in for the top-bar site
 * button: it shows the edition and opens nothing. WindowsPicker is the shell's COM folder dialog
 * behind FolderPicker.IPicker; where COM is missing, FolderPicker falls back to FolderBrowserDialog.
 */
namespace SoldaLin;

using System;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class ServerText {
    static readonly string[] Wanted = { "Microsoft YaHei UI", "Microsoft YaHei", "微软雅黑", "Noto Sans CJK SC", "Noto Sans SC", "WenQuanYi Micro Hei", "WenQuanYi Zen Hei", "SimHei", "SimSun", "AR PL UMing CN" };
    static FontFamily family;
    /// <summary>The first wanted family that is installed, else the system sans serif.</summary>
    public static FontFamily Family => family ??= FindFamily(false);
    /// <summary>With rows=true the tree's rows take the same family as the rest of the UI.</summary>
    public static FontFamily FindFamily(bool rows) {
        if (rows) return Family;
        using (var installed = new InstalledFontCollection())
            foreach (string name in Wanted)
                foreach (FontFamily f in installed.Families) if (f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return f;
        return FontFamily.GenericSansSerif;
    }
    public static void Paint(Graphics g, Rectangle area, string text, Font font, Color color, StringAlignment align, bool wrap) {
        using (var format = new StringFormat { Alignment = align, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
        using (var brush = new SolidBrush(color)) {
            if (!wrap) format.FormatFlags |= StringFormatFlags.NoWrap;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.DrawString(text ?? "", font, brush, area, format);
        }
    }
}

internal class SharpLabel : Label {
    public SharpLabel() { DoubleBuffered = true; UseMnemonic = false; }
}

internal class SharpButton : Button {
    public SharpButton() { DoubleBuffered = true; }
}

/// <summary>Stand-in for the top-bar site button: focusable, and a click does nothing.</summary>
internal sealed class SiteButton : SharpButton {
    public SiteButton() { Text = "离线版"; Font = UI.Font(13); FlatStyle = FlatStyle.Flat; BackColor = UI.Paper; ForeColor = UI.Muted; TabStop = true; FlatAppearance.BorderColor = UI.Line; }
}

[ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
internal class WindowsPicker { }
