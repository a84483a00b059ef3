/*
 * Draws the program's logo, three overlapping rhombi optionally on a rounded dark tile, at any
 * position and size, and loads the window icon from the assembly's embedded resources.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;

namespace SoldaLin
{
    // Logo: three stacked rhombi, optionally on a rounded dark tile, drawn on a 128-unit grid.
    internal static class Emblem
    {
        // Loads the embedded Editor.ico, falling back to the system application icon.
        internal static Icon WindowIcon()
        {
            using (Stream source = typeof(Emblem).Assembly
                       .GetManifestResourceStream("Editor.ico"))
            {
                if (source == null) return (Icon)SystemIcons.Application.Clone();
                // The clone outlives the disposal of both the loaded icon and the resource stream
                // behind it.
                using (Icon loaded = new Icon(source, 32, 32)) return (Icon)loaded.Clone();
            }
        }

        public static void Paint(Graphics g, float x, float y, float side, bool tile)
        {
            // The caller's transform and smoothing mode return at Restore, so Paint can run inside
            // other drawing.
            GraphicsState state = g.Save();
            g.TranslateTransform(x, y);
            g.ScaleTransform(side / 128f, side / 128f);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (tile)
            {
                using (GraphicsPath path = new GraphicsPath())
                {
                    // Four 40-unit corner arcs span 0 to 127, filling the 128-unit square with
                    // rounded corners.
                    path.AddArc(0, 0, 40, 40, 180, 90);
                    path.AddArc(87, 0, 40, 40, 270, 90);
                    path.AddArc(87, 87, 40, 40, 0, 90);
                    path.AddArc(0, 87, 40, 40, 90, 90);
                    path.CloseFigure();
                    using (SolidBrush back = new SolidBrush(UI.Dark)) g.FillPath(back, path);
                }
                // The rhombi fill a grid 32 units wide. With the tile it is scaled 3x to 96 units
                // and inset 16 on each side. Without the tile, 4x fills all 128.
                g.TranslateTransform(16, 16);
                g.ScaleTransform(3f, 3f);
            }
            else g.ScaleTransform(4f, 4f);
            Color[] colors = { Color.FromArgb(98, 222, 240), Color.FromArgb(69, 144, 253), Color.FromArgb(55, 91, 203) };
            // Each layer sits 7 units lower, and drawing from layer 2 upward leaves the lightest
            // top rhombus over the other two.
            for (int layer = 2; layer >= 0; layer--)
            {
                int o = layer * 7;
                using (SolidBrush brush = new SolidBrush(colors[layer]))
                    g.FillPolygon(brush, new[] {
                        new Point(16, 1 + o), new Point(32, 9 + o),
                        new Point(16, 17 + o), new Point(0, 9 + o) });
            }
            g.Restore(state);
        }
    }
}
