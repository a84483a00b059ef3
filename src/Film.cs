/*
 * Lays out Items as a grid of tiles, Columns per row, scrolled row by row by a scrollbar whose
 * value is the first visible row. Painting touches only tiles inside the clip rectangle and builds
 * each thumbnail on demand from the item's preview source, which is a larger same-index frame from
 * Comparison when one exists. Thumbnails sit in a first-in, first-out cache whose size depends on
 * the cell size; the cache is cleared when the cell size or the comparison list changes. Clicks
 * are mapped to indices by FrameAt and passed to Choose or Activate, while Selected and Active are
 * read for drawing. Reveal recomputes the scroll range, scrolls Active into view and repaints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SoldaLin {
/// <summary>胶片条：高效显示大量缩略图，支持列数调节和点击选择。</summary>
internal sealed class Film : Board {
	/// <summary>
	/// Selected holds item indices; Active is -1 when no frame is active.
	/// </summary>
	public List<Cel> Items = new List<Cel>(); public SortedSet<int> Selected = new SortedSet<int>(); public int Active = -1;
	public Action<int, Keys> Choose; public Action<int> Activate;
	private readonly VScrollBar bar = new VScrollBar { Dock = DockStyle.Right };
	/// <summary>
	/// The cache maps a cel to its thumbnail, or to null for empty or failed cels; cachedOrder
	/// records insertion order for eviction.
	/// </summary>
	private readonly Dictionary<Cel, Bitmap> cache = new Dictionary<Cel, Bitmap>(); private readonly Queue<Cel> cachedOrder = new Queue<Cel>();
	public int Columns = 4;
	private List<Cel> comparison;
	/// <summary>可选的同名、同动作比较集。胶片仍以主资源结构和顺序为准，只替换实际缓存的预览源。</summary>
	public List<Cel> Comparison {
		get { return comparison; }
		set {
			// Assigning the same list again keeps the cache.
			if (ReferenceEquals(comparison, value)) return;
			comparison = value; ClearCache(); Invalidate();
		}
	}
	internal Cel PreviewSource(int i) {
		Cel main = Items[i];
		// Falls back to the main cel when there is no comparison, the main cel is empty, or the
		// comparison list is too short for this index.
		if (comparison == null || main.Empty || i >= comparison.Count) return main;
		Cel reference = comparison[i];
		// 只使用更大的比较帧；空帧或不更大的帧仍显示原图。
		return reference.Empty || reference.W * reference.H <= main.W * main.H ? main : reference;
	}
	public bool Dark = true, Trim = true, Smooth = true;
	public Action<int> ChangeColumns;
	private int cachedW, cachedH;
	public int FrameAt(Point point) {
		// Coordinates are taken relative to the grid, which is centred in the width left of the
		// scrollbar. With Width 500, a 17-pixel bar and 4 columns of 118, the left edge is 5. A
		// click at (300,150) gives x 295 and y 146; with CellH 127 that is index FirstIndex + 1*4
		// + 2.
		int x = point.X - (Width - bar.Width - Columns * CellW) / 2, y = point.Y - 4;
		if (x < 0 || y < 0 || x >= Columns * CellW || point.Y >= Height) return -1;
		int index = FirstIndex + y / CellH * Columns + x / CellW;
		return index >= Items.Count ? -1 : index;
	}
	/// <summary>
	/// A cell is at least 30 wide; its height adds 9 for the label and is kept between 64 and 250.
	/// </summary>
	private int CellW { get { return Math.Max(30, (Width - bar.Width - 10) / Columns); } }
	private int CellH { get { return Math.Min(250, Math.Max(64, CellW + 9)); } }
	/// <summary>
	/// Rounds up, so 10 items in 4 columns give 3 rows.
	/// </summary>
	private int Rows { get { return (Items.Count + Columns - 1) / Columns; } }
	private int WindowRows { get { return Math.Max(1, (Height - 10) / CellH); } }
	public int FirstIndex { get { return bar.Value * Columns; } }

	public Film() {
		Controls.Add(bar); BackColor = Color.White;
		bar.ValueChanged += delegate { Invalidate(); };
		// 滚轮按系统设置的行数滚动；按住 Ctrl 时调整列数
		MouseWheel += (s, e) => {
			// Ctrl with the wheel asks the host to change the column count (wheel up sends -1);
			// otherwise it scrolls by the system wheel line count, kept within 0 to Rows -
			// WindowRows.
			if ((ModifierKeys & Keys.Control) != 0 && ChangeColumns != null) ChangeColumns(-Math.Sign(e.Delta));
			else bar.Value = Math.Max(0, Math.Min(Math.Max(0, Rows - WindowRows), bar.Value - Math.Sign(e.Delta) * Math.Max(1, SystemInformation.MouseWheelScrollLines)));
		};
		// A resize changes the cell size, row count and visible rows, so the range and scroll
		// position are recomputed.
		Resize += delegate { Reveal(); };
		MouseDown += (s, e) => {
			Focus(); int i = FrameAt(e.Location); if (i < 0) return;
			if (e.Button == MouseButtons.Left) Choose(i, ModifierKeys);
			else if (e.Button == MouseButtons.Right) {
				// 右键已选帧只设为活动帧；未选帧按普通单选处理。
				if (Selected.Contains(i)) Activate(i); else { Choose(i, Keys.None); }
			}
		};
	}
	/// <summary>
	/// Maximum is the last row and LargeChange the visible rows, so the thumb's reachable end
	/// matches the last full window of rows; the current value is clamped to that.
	/// </summary>
	public void Range() { bar.Maximum = Math.Max(0, Rows - 1); bar.LargeChange = WindowRows; bar.Value = Math.Min(Math.Max(0, Rows - WindowRows), bar.Value); }
	/// <summary>切换帧时只重绘旧/新两个格。</summary>
	private void RedrawTile(int index) {
		// This is the offset in tiles from the first visible one; tiles above the view are
		// skipped.
		int slot = index - FirstIndex;
		if (slot < 0) return;
		int w = CellW, h = CellH;
		Invalidate(new Rectangle((Width - bar.Width - Columns * w) / 2 + slot % Columns * w, 4 + slot / Columns * h, w, h));
	}
	public void Reveal(int previous = -1) {
		// The range is refreshed first so that size or column changes count before Active is
		// scrolled into view.
		int beforeScroll = bar.Value; Range();
		if (Active >= 0) {
			int row = Active / Columns;
			if (row < bar.Value) bar.Value = row;
			if (row >= bar.Value + WindowRows) bar.Value = Math.Max(0, row - WindowRows + 1);
		}
		// Only when the scroll did not move can just the old and new tiles be repainted; any
		// scroll shifts every tile.
		if (previous >= 0 && beforeScroll == bar.Value) { RedrawTile(previous); RedrawTile(Active); }
		else Invalidate();
	}
	public void ClearCache() { foreach (Bitmap b in cache.Values) if (b != null) b.Dispose(); cache.Clear(); cachedOrder.Clear(); }
	protected override void Dispose(bool disposing) { if (disposing) ClearCache(); base.Dispose(disposing); }
	private static Rectangle VisibleBounds(Bitmap src) {
		int w = src.Width, h = src.Height; Rectangle full = new Rectangle(0, 0, w, h);
		if ((long)w * h > 10000000L) return full; // 极端超大图不做裁切扫描
		// The bitmap is read as 32bpp ARGB, so the top byte of each int is alpha and a shift by 24
		// of zero means a fully transparent pixel. Each row is trimmed from both ends to find its
		// first and last visible pixels.
		BitmapData d = src.LockBits(full, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
		int l = w, r = -1, t = h, b = -1; try {
			int[] row = new int[w];
			for (int y = 0; y < h; y++) {
				Marshal.Copy(Pixels.Offset(d.Scan0, y * d.Stride), row, 0, w);
				int start = 0; while (start < w && (row[start] >> 24) == 0) start++;
				if (start == w) continue;
				int end = w - 1; while (end > start && (row[end] >> 24) == 0) end--;
				if (t > y) t = y; b = y; if (start < l) l = start; if (end > r) r = end;
			}
		} finally { src.UnlockBits(d); }
		// A fully transparent image keeps its full bounds.
		return r < 0 ? full : Rectangle.FromLTRB(l, t, r + 1, b + 1);
	}
	internal static Bitmap MakeThumb(Bitmap src, int maxW, int maxH, bool trim, bool smooth = true) {
		Rectangle crop = trim ? VisibleBounds(src) : new Rectangle(0, 0, src.Width, src.Height);
		// 放大最多两倍，关闭平滑时不放大；常规缩小仍由高质量算法完成。
		double ratio = Math.Min(maxW / (double)crop.Width, maxH / (double)crop.Height); bool enlarge = ratio >= 1d;
		if (enlarge) ratio = smooth ? Math.Min(2d, ratio) : 1d;
		int w = Math.Max(1, (int)Math.Round(crop.Width * ratio)), h = Math.Max(1, (int)Math.Round(crop.Height * ratio));
		// At unchanged size the crop is copied directly.
		if (w == crop.Width && h == crop.Height) return src.Clone(crop, PixelFormat.Format32bppArgb);
		if (smooth && enlarge) return Thumbnail.Enlarge(src, crop, w, h);
		Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
		try {
			using (Graphics g = Graphics.FromImage(bmp))
			using (ImageAttributes attr = new ImageAttributes()) {
				// SourceCopy writes source alpha unblended into the transparent target.
				g.CompositingMode = CompositingMode.SourceCopy;
				g.InterpolationMode = enlarge ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
				g.PixelOffsetMode = PixelOffsetMode.Half;
				attr.SetWrapMode(WrapMode.TileFlipXY); // 避免缩放时边缘采样到透明像素
				g.DrawImage(src, new Rectangle(0, 0, w, h), crop.X, crop.Y, crop.Width, crop.Height, GraphicsUnit.Pixel, attr);
			}
			return bmp;
		} catch { bmp.Dispose(); throw; }
	}
	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics; int cellW = CellW, cellH = CellH; Color tileColor = Dark ? Color.FromArgb(42, 52, 69) : UI.Paper;
		// 缓存约 1000 万像素的缩略图，数量限制在 96 到 560 之间
		int capacity = Math.Max(96, Math.Min(560, 10000000 / (cellW * cellH)));
		// Thumbnails are sized to the cell, so a new cell size makes every cached one wrong.
		if (cachedW != cellW || cachedH != cellH) { ClearCache(); cachedW = cellW; cachedH = cellH; }
		int offset = (Width - bar.Width - Columns * cellW) / 2 + 3;
		using (Font f = UI.Font(cellW > 53 ? 12 : 10, false)) {
			if (Items.Count == 0) UI.Draw(g, "打开资源后，在这里多选或拖入图片", f, UI.Muted, new Rectangle(0, 0, Width - 15, Height - 18), true);
			int first = bar.Value * Columns;
			// One extra row is covered so a partly visible bottom row is drawn too.
			for (int i = first; i < Math.Min(Items.Count, first + (WindowRows + 1) * Columns); i++) {
				int x = offset + (i - first) % Columns * cellW, y = 7 + (i - first) / Columns * cellH;
				if (y >= Height) break;
				// Tiles outside the invalid area, such as those left out by RedrawTile, are
				// skipped.
				if (!e.ClipRectangle.IntersectsWith(new Rectangle(x - 1, y - 1, cellW, cellH))) continue;
				Cel item = PreviewSource(i); bool selected = Selected.Contains(i), active = i == Active;
				Rectangle tile = new Rectangle(x, y, cellW - 7, cellH - 7), imageArea = new Rectangle(x, y, tile.Width, tile.Height - 21);
				using (SolidBrush b = new SolidBrush(active ? UI.Blue : (selected ? Color.FromArgb(220, 234, 255) : UI.Paper)))
					g.FillRectangle(b, tile);
				using (SolidBrush b = new SolidBrush(tileColor)) g.FillRectangle(b, imageArea);
				Bitmap bmp;
				if (!cache.TryGetValue(item, out bmp)) {
					try {
						// Empty cels and failed loads are cached as null, so they show placeholder
						// text and are not retried until the cache is cleared.
						if (!item.Empty) using (Bitmap full = item.Thumbnail()) bmp = MakeThumb(full, imageArea.Width - 5, imageArea.Height - 5, Trim, Smooth);
					} catch { bmp = null; }
					// Eviction removes the oldest inserted entry, not the least recently drawn
					// one.
					if (cache.Count >= capacity) { Cel stale = cachedOrder.Dequeue(); Bitmap old = cache[stale]; if (old != null) old.Dispose(); cache.Remove(stale); }
					cache[item] = bmp; cachedOrder.Enqueue(item);
				}
				// The thumbnail is centred in the image area at its pixel size, without further scaling.
				if (bmp != null) g.DrawImage(bmp, x + (imageArea.Width - bmp.Width) / 2, y + (imageArea.Height - bmp.Height) / 2, bmp.Width, bmp.Height);
				else UI.Draw(g, item.Empty ? "空" : "异常", f, item.Empty ? (Dark ? Color.FromArgb(169, 182, 202) : UI.Muted) : Color.IndianRed, imageArea, true);
				using (Pen border = new Pen(selected || active ? UI.Blue : UI.Line, active ? 2 : 1)) g.DrawRectangle(border, tile);
				// 显示比较集中更大的帧时，标签前加“大”，格子较窄时改画下划线标记。
				bool reference = !ReferenceEquals(item, Items[i]);
				// Wide cells show zero-padded five-digit indices.
				string label = cellW > 54 ? i.ToString("D5") : i.ToString();
				if (reference && cellW >= 64) label = "大 " + label;
				UI.Draw(g, label, f, active ? Color.White : (selected || reference ? UI.Blue : UI.Muted), new Rectangle(x, tile.Bottom - 21, tile.Width, 20), true);
				if (reference && cellW < 64) using (Pen marker = new Pen(UI.Blue, 2)) g.DrawLine(marker, x + 1, imageArea.Bottom, x + tile.Width - 1, imageArea.Bottom);
			}
		}
	}
}
}
