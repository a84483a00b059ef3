/*
 * Shows folder groups in an owner-drawn tree whose rows are painted once into bitmaps and reused.
 * DirectoryGroup nodes keep their title and count apart so the count can be drawn right-aligned.
 * OnDrawNode looks each node up in the row cache and repaints through RenderRow only when
 * selection, expansion, children, size, colours, font or text differ from the cached state.
 * RenderRow draws text with Letters, sized through WidthOf. Up to 96 rows are cached, and
 * ClearRows, also run on dispose, frees their bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace SoldaLin
{
    internal sealed class DirectoryGroup : TreeNode
    {
        internal readonly string Title;
        internal readonly string Amount;

        /// <summary>
        /// The node text is the title, three spaces and the count, and it also serves as the
        /// tooltip. Drawing uses Title and Amount separately.
        /// </summary>
        internal DirectoryGroup(string title, int count) : base(title + "   " + count)
        {
            Title = title;
            Amount = count.ToString();
            ToolTipText = Text;
        }
    }

    internal sealed class DirectoryTree : TreeView
    {
        private readonly Font rowFont;
        private const int RowHeight = 32;
        private static readonly Color titleColor = Color.FromArgb(19, 35, 57);
        private static readonly Color hint = Color.FromArgb(63, 82, 107);
        /// <summary>
        /// Row records the state a cached bitmap was drawn for, so OnDrawNode can tell when it is
        /// stale.
        /// </summary>
        private sealed class Row { internal Bitmap Image; internal Color Fore, Back; internal bool Selected, Expanded, Children; internal string Text; internal Font Font; }
        private readonly Dictionary<TreeNode, Row> rows = new Dictionary<TreeNode, Row>();
        /// <summary>
        /// Nodes in the order they were first cached, used to evict the oldest once the cache is
        /// full.
        /// </summary>
        private readonly Queue<TreeNode> order = new Queue<TreeNode>();

        public DirectoryTree()
        {
            BorderStyle = BorderStyle.None; ShowLines = false; HideSelection = false;
            ShowNodeToolTips = true; FullRowSelect = true; ForeColor = UI.Ink;
            DrawMode = TreeViewDrawMode.OwnerDrawAll;
            // The tree owns rowFont and disposes it. Cached rows compare Font by reference, so
            // assigning another font repaints them.
            rowFont = new Font(ServerText.FindFamily(true), 16f, GraphicsUnit.Pixel); Font = rowFont;
            Indent = 19; ItemHeight = RowHeight; ResizeRedraw = true;
        }

        // TVS_NOHSCROLL: rows are drawn to the client width, so no horizontal scroll bar.
        protected override CreateParams CreateParams
        { get { CreateParams parameters = base.CreateParams; parameters.Style |= 0x8000; return parameters; } }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing) { ClearRows(); rowFont.Dispose(); }
        }

        // Rows are cached owner-draw bitmaps, redrawn only when their state changes.
        internal void ClearRows()
        {
            foreach (Row row in rows.Values) row.Image.Dispose();
            rows.Clear(); order.Clear();
        }

        private static float WidthOf(Graphics g, string text, FontFamily face, float size)
        {
            // Measured with the same family, pixel size and typographic format that Letters draws
            // with, so widths line up with the drawn paths.
            using (Font font = new Font(face, size, FontStyle.Regular, GraphicsUnit.Pixel))
                return g.MeasureString(text, font, int.MaxValue, StringFormat.GenericTypographic).Width;
        }

        // Draws text as a filled path with a faint outline, centred on y and trimmed with an ellipsis.
        private static void Letters(Graphics g, string text, FontFamily face, float size, Color color,
                                    float x, float y, float width, bool strong)
        {
            if (width <= 1f || string.IsNullOrEmpty(text)) return;
            using (GraphicsPath path = new GraphicsPath())
            using (SolidBrush fill = new SolidBrush(color))
            using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
            {
                format.FormatFlags = StringFormatFlags.NoWrap;
                format.Trimming = StringTrimming.EllipsisCharacter;
                format.LineAlignment = StringAlignment.Center;
                // A layout box from 0 to twice y, with centred line alignment, places the middle
                // of the text on y.
                RectangleF layout = new RectangleF(x, 0, width, y * 2);
                path.AddString(text, face, 0, size, layout, format);
                if (path.PointCount == 0) return;
                g.FillPath(fill, path);
                using (Pen halo = new Pen(Color.FromArgb(strong ? 93 : 32, color), 1f))
                {
                    halo.LineJoin = LineJoin.Round;
                    g.DrawPath(halo, path);
                }
            }
        }

        protected override void OnDrawNode(DrawTreeNodeEventArgs e)
        {
            int width = ClientSize.Width, height = e.Bounds.Height;
            // Rows outside the visible client area, rows of degenerate size and null nodes draw
            // nothing.
            if (width < 2 || height < 2 || e.Bounds.Bottom <= 0 || e.Bounds.Top >= ClientSize.Height || e.Node == null) return;
            TreeNode node = e.Node; bool selected = node == SelectedNode, expanded = node.IsExpanded, children = node.Nodes.Count > 0;
            Row row;
            if (!rows.TryGetValue(node, out row) || row.Selected != selected || row.Expanded != expanded ||
                row.Image.Width != width || row.Image.Height != height || row.Fore != node.ForeColor ||
                row.Back != BackColor || row.Font != Font || row.Text != node.Text || row.Children != children)
            {
                Bitmap image = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
                // The new bitmap is rendered before the old one is released. A failure therefore
                // disposes only the new image and leaves the cached row intact.
                try { RenderRow(node, selected, expanded, image); }
                catch { image.Dispose(); throw; }
                if (row != null) row.Image.Dispose();
                else
                {
                    // Eviction is first-in first-out by when a node was first cached, and
                    // rebuilding an existing row does not move it in the queue. Nodes stay cached
                    // until they are evicted or ClearRows runs.
                    if (rows.Count >= 96) { TreeNode oldest = order.Dequeue(); rows[oldest].Image.Dispose(); rows.Remove(oldest); }
                    order.Enqueue(node);
                }
                rows[node] = row = new Row { Image = image, Fore = node.ForeColor, Back = BackColor,
                    Selected = selected, Expanded = expanded, Text = node.Text, Font = Font, Children = children };
            }
            e.Graphics.DrawImageUnscaled(row.Image, 0, e.Bounds.Top);
        }

        private void RenderRow(TreeNode n, bool selected, bool expanded, Bitmap row)
        {
            bool root = n.Parent == null; int w = row.Width, h = row.Height;
            using (Graphics g = Graphics.FromImage(row))
            {
                FontFamily family = Font.FontFamily;
                g.Clear(selected ? Color.FromArgb(223, 236, 255) : BackColor);
                // Selected rows get a pale fill and a 3-pixel blue bar inset 2 pixels from top and
                // bottom.
                if (selected) using (SolidBrush bar = new SolidBrush(UI.Blue))
                    g.FillRectangle(bar, 0, 2, 3, h - 4);

                g.SmoothingMode = SmoothingMode.AntiAlias;
                float middle = h / 2f;
                Color fore = n.ForeColor.IsEmpty ? titleColor : n.ForeColor;
                // Only root nodes with children draw a chevron. It points down in blue when
                // expanded and right in the hint colour when collapsed.
                if (root && n.Nodes.Count > 0)
                {
                    using (Pen arrow = new Pen(expanded ? UI.Blue : hint, 1.9f))
                    {
                        arrow.LineJoin = LineJoin.Round;
                        arrow.StartCap = arrow.EndCap = LineCap.Round;
                        g.DrawLines(arrow, expanded
                            ? new[] { new PointF(8, middle - 2), new PointF(12, middle + 2),
                                      new PointF(16, middle - 2) }
                            : new[] { new PointF(10, middle - 4), new PointF(14, middle), new PointF(10, middle + 4) });
                    }
                }

                DirectoryGroup group = n as DirectoryGroup;
                if (group != null)
                {
                    int swatchSize = 23;
                    float amountWidth = (float)Math.Ceiling(WidthOf(g, group.Amount, family, 15f));
                    // The count sits 9 pixels from the right edge. The title starts at swatchSize
                    // with width textRight, so it ends 6 pixels before the count.
                    float amountX = w - 9f - amountWidth;
                    Letters(g, group.Amount, family, 15f, selected ? UI.Blue : hint,
                        amountX, middle, amountWidth + 5f, false);
                    float textRight = amountX - swatchSize - 6f;
                    string title = group.Title; int split = title.IndexOf('(');
                    // Titles found in Studio.Order that contain '(' after the first character are
                    // split. For example, "A(B)" becomes "A" in the title style, followed by "(B)"
                    // in the hint colour. The trailing part drops from 14 to 13 pixels if it would
                    // not fit, and is left out if it still does not.
                    if (split > 0 && Array.IndexOf(Studio.Order, title) >= 0)
                    {
                        string english = title.Substring(split); title = title.Substring(0, split);
                        float titleWidth = (float)Math.Ceiling(WidthOf(g, title, family, 16f)) + 4f;
                        float englishSize = 14f;
                        if (titleWidth + WidthOf(g, english, family, englishSize) > textRight) englishSize = 13f;
                        if (titleWidth + WidthOf(g, english, family, englishSize) <= textRight)
                            Letters(g, english, family, englishSize, hint, swatchSize + titleWidth, middle,
                                textRight - titleWidth + 3f, false);
                    }
                    // Groups with children use the fixed title colour; empty groups use the node's
                    // own colour.
                    Letters(g, title, family, 16f, n.Nodes.Count > 0 ? titleColor : fore,
                        swatchSize, middle, textRight, true);
                    return;
                }

                // Child rows start 8 pixels further right than roots, and only roots get the
                // heavier outline.
                int textStart = root ? 23 : 31;
                Letters(g, n.Text, family, 16f, fore, textStart, middle, w - textStart - 6, root);
            }
        }
    }
}
