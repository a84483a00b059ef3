/*
 * Draws a frame bitmap and an optional reference bitmap around a movable origin on a chosen
 * background, with a dashed crosshair and a centre marker. With no frame and no note it shows a
 * drop prompt with two clickable buttons instead. A drag with a non-left button pans the view; a
 * left drag previews a new frame offset and, on release, reports it in image pixels through
 * MoveFrame. The scale comes from Zoom or, with Fit, from the window size; the last painted scale
 * is kept to turn drag distance back into pixels. PlaybackBounds uses the same Destination maths
 * as painting to give callers a repaint rectangle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace SoldaLin {
/// <summary>预览面板：图片以原点绘制，按像素显示，可平移和滚轮缩放。</summary>
internal sealed class Stage : Board {
	/// <summary>
	/// X,Y place Frame relative to the origin in image pixels and RX,RY place Reference; Behind
	/// draws the reference under the frame rather than over it.
	/// </summary>
	public int BackgroundMode, Zoom = 100, X, Y, RX, RY; public bool Cross = true, Fit, UseOrigin, Behind = true;
	public Bitmap Frame, Reference; internal readonly PreviewFrames mainFrames = new PreviewFrames(), referenceFrames = new PreviewFrames();
	private TextureBrush grid, dots;
	/// <summary>
	/// The checker tile is 24 pixels with two light 12-pixel squares; the other is a dark 22-pixel
	/// tile with one lighter pixel at its top-left, which tiles into a dot grid.
	/// </summary>
	private static TextureBrush Pattern(bool checker) {
		int size = checker ? 24 : 22;
		using (Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppPArgb))
		using (Graphics g = Graphics.FromImage(bmp)) {
			if (checker) {
				g.Clear(Color.FromArgb(189, 193, 202));
				using (SolidBrush strong = new SolidBrush(Color.FromArgb(225, 228, 234))) {
					g.FillRectangle(strong, 0, 0, 12, 12);
					g.FillRectangle(strong, 12, 12, 12, 12);
				}
			} else {
				g.Clear(Color.FromArgb(32, 42, 58));
				using (SolidBrush point = new SolidBrush(Color.FromArgb(54, 65, 83))) g.FillRectangle(point, 0, 0, 1, 1);
			}
			return new TextureBrush(bmp, WrapMode.Tile);
		}
	}
	public string Note = ""; public Action Open, Demo; public Action<int, int> MoveFrame; public Action<int> WheelZoom;
	private Rectangle openLink, demoLink;
	/// <summary>
	/// origin is the committed pan offset, delta is the live drag offset since press, and
	/// paintedScale is the scale used by the last paint.
	/// </summary>
	private Point origin, delta, press; private float paintedScale = 1f; private bool drag, pan;

	public Stage() {
		SetStyle(ControlStyles.Opaque, true);
		BackColor = Color.FromArgb(35, 44, 59);
		MouseWheel += (s, e) => { if (WheelZoom != null) WheelZoom(e.Delta); };
		MouseDown += (s, e) => {
			Focus();
			// On the prompt screen, clicks only test the button rectangles stored by the last
			// paint of that screen and never start a drag.
			if (Frame == null && Note == "") {
				if (openLink.Contains(e.Location)) UI.Run(Open);
				if (demoLink.Contains(e.Location)) UI.Run(Demo);
				return;
			}
			// Any button other than left pans; capturing the mouse keeps move and up events
			// arriving when the pointer leaves the panel.
			press = e.Location; delta = Point.Empty; pan = e.Button != MouseButtons.Left; drag = true; Capture = true;
		};
		MouseMove += (s, e) => {
			if (drag) { delta = new Point(e.X - press.X, e.Y - press.Y); Invalidate(); }
			Cursor = Frame == null && (openLink.Contains(e.Location) || demoLink.Contains(e.Location)) ? Cursors.Hand : (drag ? Cursors.SizeAll : Cursors.Default);
		};
		MouseUp += (s, e) => {
			if (!drag) return; drag = false; Capture = false;
			// A pan commits delta into origin, while a left drag divides the screen offset by the
			// painted scale, so 30 pixels at 200% moves the frame 15 image pixels; a click without
			// movement calls nothing.
			if (pan) origin.Offset(delta); else if (!delta.IsEmpty && Frame != null) MoveFrame((int)Math.Round(delta.X / paintedScale), (int)Math.Round(delta.Y / paintedScale)); delta = Point.Empty; Invalidate();
		};
	}

	/// <summary>重绘面板中实际可能出现图片的区域；无法按原点确定位置时退回整窗绘制。</summary>
	internal Rectangle PlaybackBounds() {
		// When the frame position is not fixed by the origin, or during a drag, a note or with no
		// frame, the whole client area is returned.
		if (!UseOrigin || Fit || drag || Frame == null || Note != "") return ClientRectangle;
		float scale = Zoom / 100f;
		int ox = Width / 2 + origin.X, oy = Height / 2 + origin.Y;
		Rectangle dirty = Destination(Frame, ox, oy, X, Y, scale);
		if (Reference != null) dirty = Rectangle.Union(dirty, Destination(Reference, ox, oy, RX, RY, scale));
		dirty.Inflate(3, 3);
		return dirty;
	}

	/// <summary>与实际绘制使用同一坐标换算，避免脏矩形边缘与图片绘制不一致。</summary>
	private static Rectangle Destination(Bitmap image, int ox, int oy, int x, int y, float scale) {
		// With ox 200, x -10 and scale 1.5 the left edge is 185; width and height never drop below
		// 1, so a very small scaled image still gets a rectangle.
		return new Rectangle(ox + (int)Math.Round(x * scale), oy + (int)Math.Round(y * scale), Math.Max(1, (int)Math.Round(image.Width * scale)), Math.Max(1, (int)Math.Round(image.Height * scale)));
	}

	public void ResetPan() { origin = Point.Empty; Invalidate(); }

	protected override void Dispose(bool disposing) {
		if (disposing) { mainFrames.Dispose(); referenceFrames.Dispose(); if (grid != null) grid.Dispose(); if (dots != null) dots.Dispose(); }
		base.Dispose(disposing);
	}

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics; int cx = Width / 2, cy = Height / 2;
		// Mode 3 is the checker, mode 0 the dots, mode 1 black and any other value white; the dot
		// brush is shifted by the centre modulo 22 so the dots stay aligned to the centre when the
		// window resizes.
		if (BackgroundMode == 3) { if (grid == null) grid = Pattern(true); g.FillRectangle(grid, e.ClipRectangle); }
		else if (BackgroundMode == 0) { if (dots == null) dots = Pattern(false); dots.ResetTransform(); dots.TranslateTransform(cx % 22, cy % 22); g.FillRectangle(dots, e.ClipRectangle); }
		else g.Clear(BackgroundMode == 1 ? Color.Black : Color.White);
		if (Frame == null && Note == "") {
			UI.Mark(g, cx - 30, cy - 102, 1.86f);
			using (Font title = UI.Font(21, true), small = UI.Font(13, false)) {
				UI.Draw(g, "把资源目录或文件拖到这里", title, Color.White, new Rectangle(0, cy - 31, Width, 36), true);
				UI.Draw(g, "选择文件夹自动归类，也可拖入单个文件或多个目录", small, Color.FromArgb(164, 185, 212), new Rectangle(0, cy + 9, Width, 24), true);
				openLink = new Rectangle(cx - 132, cy + 54, 126, 36); demoLink = new Rectangle(cx + 6, cy + 54, 126, 36);
				using (SolidBrush primary = new SolidBrush(UI.Blue)) g.FillRectangle(primary, openLink);
				using (SolidBrush secondary = new SolidBrush(Color.FromArgb(55, 71, 95))) g.FillRectangle(secondary, demoLink);
				UI.Draw(g, "打开资源", small, Color.White, openLink, true);
				UI.Draw(g, "查看示例", small, Color.White, demoLink, true);
			}
			return;
		}
		// During a pan the live delta is added so the view follows the mouse before release.
		cx += origin.X + (pan ? delta.X : 0); cy += origin.Y + (pan ? delta.Y : 0);
		// Fit picks the largest scale that leaves a 50-pixel margin, floored at 0.02; an 800x600
		// panel and a 1500x275 frame give min(750/1500, 550/275) = 0.5.
		paintedScale = Fit && Frame != null ? Math.Max(0.02f, Math.Min((Width - 50f) / Frame.Width, (Height - 50f) / Frame.Height)) : Zoom / 100f;
		// Without UseOrigin the centre is shifted so the middle of the frame, not its origin,
		// lands at the panel centre.
		if (!UseOrigin && Frame != null) { cx -= (int)((X + Frame.Width / 2f) * paintedScale); cy -= (int)((Y + Frame.Height / 2f) * paintedScale); }
		if (Cross) using (Pen line = new Pen(Color.FromArgb(150, 90, 159, 208)) { DashStyle = DashStyle.Dash }) { g.DrawLine(line, 0, cy, Width, cy); g.DrawLine(line, cx, 0, cx, Height); }
		// Nearest-neighbour keeps pixels sharp at 100% and above; bicubic is used only when
		// shrinking.
		g.InterpolationMode = paintedScale >= 1f ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
		g.PixelOffsetMode = PixelOffsetMode.Half;
		Action<Bitmap, int, int, bool> draw = (img, px, py, moving) => {
			if (img == null) return;
			// Only the main frame follows a left-drag preview; the reference stays in place.
			int ox = moving && !pan ? delta.X : 0, oy = moving && !pan ? delta.Y : 0;
			g.DrawImage(img, Destination(img, cx + ox, cy + oy, px, py, paintedScale));
		};
		if (Behind) draw(Reference, RX, RY, false);
		draw(Frame, X, Y, true);
		if (!Behind) draw(Reference, RX, RY, false);
		if (Cross) using (Pen center = new Pen(Color.FromArgb(255, 152, 82), 2f)) { g.DrawLine(center, cx - 5, cy, cx + 5, cy); g.DrawLine(center, cx, cy - 5, cx, cy + 5); }
		// Dark ink is used on the white and checker backgrounds (modes above 1), and white text
		// otherwise.
		if (Note != "") using (Font f = UI.Font(15, false)) UI.Draw(g, Note, f, BackgroundMode > 1 ? UI.Ink : Color.White, new Rectangle(15, 0, Width - 30, Height), true);
	}
}
}
