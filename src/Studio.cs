/*
 * Main editor window. It scans folders into a catalog, shows that catalog as a grouped tree, and
 * loads a chosen package into `data`, prompting for passwords when needed. Edits never change
 * `data` in place: each one builds a new list and commits it through CommitChanges, which keeps a
 * bounded undo stack. The list then goes out through Save, SaveAs, Export, Gif or Batch. `changed`
 * compares references: the document is clean exactly when `data` is the same list object as
 * `savedFrames`, the list last loaded or saved. Long work runs on a thread-pool thread behind the
 * modal RunProgress dialog, and password verdicts are cached per path in `verdicts` and painted
 * onto tree nodes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SoldaLin {
// ── 主窗口 ───────────────────────────────────────────────────────────────────
sealed class Studio : Form {
	/// <summary>
	/// Runs `work` on a thread-pool thread while a modal progress dialog blocks the caller. The
	/// reporter it hands to `work` takes (done, total, message). Cancellation only takes effect the
	/// next time `work` calls the reporter, which then throws OperationCanceledException. Any
	/// exception, including that one, is stored and rethrown on the calling thread once the dialog
	/// has closed.
	/// </summary>
	internal static void RunProgress(IWin32Window owner, string text, Action<Action<int,int,string>> work) {
		Exception error=null;
		using (var modal=UI.Dialog(text,151,457)) using (var cancel=new ManualResetEvent(false)) {
			modal.ControlBox=false;
			var state=UI.Text(modal,"准备中…",21,15,413,29,false);
			var bar=UI.Put(modal,new ProgressBar{Minimum=0,Maximum=1000},21,55,413,14);
			UI.Btn(modal,"取消",340,92,94,()=>cancel.Set(),false,32);
			// The worker starts from Shown, so the dialog's handle already exists when the worker
			// calls BeginInvoke on it.
			modal.Shown+=(s,e)=>ThreadPool.QueueUserWorkItem(_=>{
				try { DateTime last=DateTime.MinValue; work((n,total,msg)=>{
					// The cancel check comes before the throttle, so a pressed Cancel is noticed
					// on the very next report, even one that would otherwise be skipped.
					if (cancel.WaitOne(0,false)) throw new OperationCanceledException();
					// Updates are throttled to one per 75 ms, but a report with n >= total always
					// gets through, so the final state is always shown.
					if (n<total && (DateTime.UtcNow-last).TotalMilliseconds<75) return;
					last=DateTime.UtcNow;
					// Scales progress to the 0–1000 bar: n=250, total=1000 gives 250.
					// Math.Max(1,total) avoids division by zero when total is 0, the long multiply
					// avoids int overflow for large n, and Math.Min caps the value when n exceeds
					// total.
					modal.BeginInvoke((Action)(()=>{bar.Value=(int)Math.Min(1000,1000L*n/Math.Max(1,total));state.Text=n+" / "+total+"    "+msg;}));
				});
				} catch(Exception problem){ error=problem; }
				finally { modal.BeginInvoke((Action)modal.Close); }
			});
			// ShowDialog keeps pumping messages until the worker's finally block closes the
			// dialog. Only after that is the captured error rethrown, so callers see worker
			// failures as if they had been thrown synchronously.
			modal.ShowDialog(owner);
		}
		if (error!=null) throw error;
	}

	/// <summary>
	/// Stops playback first, so the timer cannot change the active frame while the modal dialog is
	/// up.
	/// </summary>
	void Work(string text, Action<Action<int,int,string>> work) { Stop(); RunProgress(this,text,work); }

	/// <summary>
	/// Builds the Save / Don't Save / Cancel dialog that LeaveBook reads back as Yes / No / Cancel.
	/// The explanatory line depends on the situation: no frames left, a document that was never
	/// saved to a file, a variant that cannot be written back, or a direct overwrite.
	/// </summary>
	Form CloseQuestion() {
		var dialog=UI.Dialog("保存更改",182,452);
		var prompt=UI.Text(dialog,"是否保存对「"+title+"」的更改？",20,15,412,35,true);
		prompt.UseMnemonic=false;
		UI.Text(dialog,data.Count==0?"已清空所有帧。可取消后按 Ctrl + Z 撤销，或直接放弃修改。":
			document==null?"将全部 "+data.Count+" 帧保存到新资源包。":
			document.Blocked!=""?"当前变体不支持写回。请取消后选择“另存为”。":
			"保存会直接更新当前文件及配套索引，不生成备份。",20,54,412,50,false);
		var cancel=UI.Btn(dialog,"取消",340,126,92,()=>{},false,32);
		var discard=UI.Btn(dialog,"不保存",235,126,96,()=>{},false,32);
		var save=UI.Btn(dialog,"保存",134,126,92,()=>{},true,32);
		save.DialogResult=DialogResult.Yes;
		discard.DialogResult=DialogResult.No;
		cancel.DialogResult=DialogResult.Cancel;
		dialog.CancelButton=cancel;
		// Saving an empty list is not offered. In that case Enter and the initial focus go to
		// Cancel instead.
		save.Enabled=data.Count>0;
		dialog.AcceptButton=save.Enabled?(IButtonControl)save:cancel;
		dialog.Shown+=(s,e)=>{ if(save.Enabled) save.Focus(); else cancel.Focus(); };
		return dialog;
	}

	/// <summary>
	/// Returns true when the current document may be replaced or closed. Unchanged data and the No
	/// answer both return true, while Cancel or closing the dialog returns false. After Yes, the
	/// result is read again from `changed`, so a save that failed or was cancelled keeps the
	/// current document open.
	/// </summary>
	bool LeaveBook() {
		Stop();
		if (!changed) return true;
		using (var dialog=CloseQuestion()) {
			DialogResult answer=dialog.ShowDialog(this);
			if (answer==DialogResult.No) return true;
			if (answer!=DialogResult.Yes) return false;
		}
		UI.Run(Save); return !changed;
	}

	/// <summary>
	/// Replaces the whole editing session with `frames`. Passing dirty=true sets `savedFrames` to
	/// null, so `changed` is true at once. Passing false makes the list its own baseline. Undo,
	/// redo and the reference layer are cleared, and zoom index 4 is the "100%" entry of the zoom
	/// list.
	/// </summary>
	void SetData(List<Cel> frames, string caption, bool dirty) {
		// `document` is always reset here, so callers that have a file (LoadFile, ImportFiles)
		// must assign it after SetData returns.
		document=null; mode.Text=""; mode.ForeColor=UI.Blue;
		data=frames; title=caption;
		savedFrames=dirty?null:frames;
		undo.Clear(); redo.Clear(); reference.Clear(); refName.Text="未加载参照物";
		anchor.Checked=false; stage.ResetPan(); zoom.SelectedIndex=4;
		UpdateFilm(0);
		Info("左键拖动调整坐标  ·  右键拖动画布  ·  滚轮缩放  ·  Ctrl 或 Shift 多选");
	}

	void New() { if (LeaveBook()) SetData(new List<Cel>(),"未命名",false); }

	void Open() { string[] files=UI.Files(true,false); if (files!=null) Drop(files); }
	void PickRoot() { string path=UI.PickFolder("选择资源根目录，自动扫描包括 Graphics 在内的子目录"); if (path!=null) OpenRoot(path); }
	void OpenRoot(string s) { OpenRoots(new[]{s}); }

	/// <summary>
	/// The scan runs on the worker. Directories are expanded by IO.Scan, plain paths are mapped to
	/// their main package file, and the result is de-duplicated and naturally ordered, both
	/// case-insensitively. If Work throws, `paths` stays null, but the exception leaves this method
	/// before `paths` is read.
	/// </summary>
	void OpenRoots(string[] roots) {
		List<string> paths=null;
		Work("扫描资源目录",progress=>{
			paths=roots.SelectMany(p=>Directory.Exists(p)?IO.Scan(p,false):new[]{Pack.MainFile(p)}).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(IO.Natural,StringComparer.OrdinalIgnoreCase).ToList();
			progress(1,1,"扫描完成");
		});
		if (paths.Count==0) {
			// When nothing is found and a single root was given, it falls back to importing the
			// folder as an image sequence if IO.Scan in its other mode finds anything. Only
			// otherwise does it report failure.
			if (roots.Length==1 && IO.Scan(roots[0],true).Any()) { ImportFolder(roots[0]); return; }
			throw new InvalidOperationException("目录中没有识别到资源包或图片。");
		}
		string priority=paths.FirstOrDefault(f=>Path.GetFileName(f).Equals("0天命印记.pak",StringComparison.OrdinalIgnoreCase));
		// A file with this exact name anywhere in the results is passed to Pak.Use. Without one,
		// the first root goes to Pak.Locate.
		if (priority!=null) Pak.Use(priority); else Pak.Locate(roots[0]);
		// `folder` stays empty when several roots are open, which makes Category fall back to the
		// bare directory name.
		folder=roots.Length==1?roots[0]:""; rootPath.Text=folder!=""?folder:"已载入 "+roots.Length+" 项";
		catalog=paths;
		// Reset only while clearing a previous filter; an initial startup scan must not rebuild a large tree twice.
		if (search.TextLength!=0) search.Clear(); else BuildTree();
		int packs=paths.Count(p=>IO.Ext(p)==".pak");
		Info("已列出 "+paths.Count+" 个资源文件"+(packs>0?"，包括 "+packs+" 个 PAK":"")+"。展开分类后单击文件打开。");
		// With importing=false, CheckCatalog returns at once unless the password book already has
		// entries.
		CheckCatalog(false,0);
	}

	/// <summary>
	/// Category names in display order. Usage returns these entries by index, and BuildTree lists
	/// all of them in this order when grouping by usage.
	/// </summary>
	internal static readonly string[] Order={"其他资源","界面(UI)","游戏道具(Items)","NPC","怪物(Mon)","人物外观(Hum)","武器外观(Weapon)","自定义地砖(Objects)","大号地砖(Tiles)","小号地砖(SmTiles)","小地图(MMap)","技能(Magic)","技能图标(MagIcon)","头盔发形(Hair)","坐骑(Horse)"};

	/// <summary>
	/// Classifies a file by its lowercased name and parent folder. Rules are tried top to bottom
	/// and the first match wins. For example, "CboWeapon2" becomes "weapon2" once the prefix is
	/// stripped and falls in the weapon group, while "mon_ui" lands in the monster group because
	/// that rule comes before the broad "ui" substring rule.
	/// </summary>
	internal static string Usage(string path) {
		string name=Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
		if (name.Contains("npc")) return Order[3];
		// GetDirectoryName can return null for a root path, and the ?? "" keeps the comparisons
		// below from failing.
		string directory=(Path.GetFileName(Path.GetDirectoryName(path))??"").ToLowerInvariant();
		if (directory=="human" || directory=="hum") return Order[5];
		if (directory=="weapon") return Order[6];
		// Dropping this prefix lets the same prefix rules classify both plain and prefixed names.
		if (name.StartsWith("cbo")) name=name.Substring(3);
		if (name.StartsWith("smtiles") || name.Contains("小号地砖")) return Order[9];
		if (name.StartsWith("tiles") || name.StartsWith("anitiles") || name.Contains("大号地砖")) return Order[8];
		if (name.StartsWith("object") || name.Contains("自定义地砖")) return Order[7];
		if (name.StartsWith("mmap") || IO.Ext(path)==".mmap" || name.Contains("小地图")) return Order[10];
		// This rule has to come before the "magic" prefix rule further down, or icon packages
		// would be filed as skills.
		if (name.StartsWith("magicon") || name.Contains("技能图标")) return Order[12];
		if (name.StartsWith("hair") || name.StartsWith("helmet") || name.Contains("头盔") || name.Contains("发型")) return Order[13];
		if (name.Contains("horse") || name.Contains("坐骑")) return Order[14];
		if (name.StartsWith("hum") || name.StartsWith("body") || name.StartsWith("wing") || name.Contains("衣服") || name.Contains("时装") || name.Contains("翅膀")) return Order[5];
		if (name.StartsWith("weapon") || name.StartsWith("wep") || name.Contains("武器") || name=="shield") return Order[6];
		if (name.StartsWith("mon") || name.Contains("怪物")) return Order[4];
		if (name.Contains("item") || name.Contains("物品") || name.Contains("首饰") || name.Contains("装备")) return Order[2];
		if (name.StartsWith("prg") || name.Contains("ui") || name.StartsWith("chrsel") || name=="nselect" || name=="helpbook" || name.Contains("界面") || name.Contains("对话") || IO.Ext(path)==".uib") return Order[1];
		if (name.StartsWith("magic") || name.Contains("effect") || name.Contains("特效") || name.Contains("技能") || name.Contains("光柱") || name.EndsWith("tx")) return Order[11];
		return Order[0];
	}
	/// <summary>
	/// Grouping key for the current mode. Mode 1 uses the extension without its dot (".pak" gives
	/// "PAK"). Mode 2 uses the path relative to the opened folder, so parent R\Data\Sub under
	/// folder R gives "Data\Sub". With no single folder, or a file outside it, mode 2 uses only the
	/// immediate directory name. Any other mode uses Usage.
	/// </summary>
	string Category(string path) {
		if (groupMode.SelectedIndex==1) return IO.Ext(path).TrimStart('.').ToUpperInvariant();
		if (groupMode.SelectedIndex==2) { var parent=Path.GetDirectoryName(path); return folder!="" && parent.StartsWith(folder+Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? parent.Substring(folder.Length+1) : new DirectoryInfo(parent).Name; }
		return Usage(path);
	}

	/// <summary>
	/// Rebuilds the tree from `catalog`, keeping only names that contain the filter text. In usage
	/// mode every Order entry becomes a group, and empty groups are shown muted unless a filter is
	/// active. Other modes list only keys that occur, in sorted order. Each file node is also
	/// recorded in `visibleFiles` so later password verdicts can repaint it.
	/// </summary>
	void BuildTree() {
		// Stopping the debounce timer here prevents a pending tick from rebuilding the tree a
		// second time.
		filterDelay.Stop(); string key=search.Text.Trim();
		// EndUpdate sits in the finally block, so tree drawing resumes even if grouping throws.
		tree.BeginUpdate();
		try {
		visibleFiles.Clear();
		tree.ClearRows(); tree.Nodes.Clear();
		// An empty filter key matches every name, because IndexOf("") returns 0.
		var groups=catalog.Where(p=>Path.GetFileName(p).IndexOf(key,StringComparison.OrdinalIgnoreCase)>=0).ToLookup(Category);
		// In usage mode, looking up a missing key in the lookup yields an empty sequence. That is
		// why every category can be listed even when no file falls in it.
		var names=groupMode.SelectedIndex==0?(IEnumerable<string>)Order:groups.Select(g=>g.Key).OrderBy(x=>x);
		foreach (string name in names) {
			var matches=groups[name].OrderBy(p=>IO.Natural(Path.GetFileName(p)),StringComparer.OrdinalIgnoreCase).ToList();
			if (matches.Count==0 && key!="") continue;
			var g=new DirectoryGroup(name,matches.Count); g.ForeColor=matches.Count==0?UI.Muted:UI.Ink;
			// File names that occur more than once in a group get a directory suffix. A "Data"
			// parent is skipped in favour of its parent, and for X\Graphics\Y\file the owner X is
			// used. So Client\Data\Items.pak is labelled "Items.pak · Client".
			HashSet<string> duplicateNames=new HashSet<string>(matches.GroupBy(Path.GetFileName,StringComparer.OrdinalIgnoreCase).Where(x=>x.Count()>1).Select(x=>x.Key),StringComparer.OrdinalIgnoreCase);
			foreach (string path in matches) {
				string label=Path.GetFileName(path);
				if (duplicateNames.Contains(label)) {
					var directory=Directory.GetParent(path);
					if (directory!=null && directory.Name.Equals("Data",StringComparison.OrdinalIgnoreCase) && directory.Parent!=null) directory=directory.Parent;
					else if (directory!=null && directory.Parent!=null && directory.Parent.Name.Equals("Graphics",StringComparison.OrdinalIgnoreCase) && directory.Parent.Parent!=null) directory=directory.Parent.Parent;
					if (directory!=null) label+=" · "+directory.Name;
				}
				var item=new TreeNode(label){Tag=path}; Mark(item); visibleFiles[path]=item; g.Nodes.Add(item);
			}
			// Groups open automatically while filtering, or when the catalog is small (8 files or
			// fewer).
			tree.Nodes.Add(g); if (key!="" || catalog.Count<=8) g.Expand();
		}
		// With nothing scanned and no filter, a single demo entry is shown. PickNode recognises it
		// by its ":demo" tag.
		if (catalog.Count==0 && key=="") { var d=tree.Nodes.Add("示例资源"); d.ForeColor=UI.Blue; d.Nodes.Add("流光环  ·  16 帧").Tag=":demo"; d.Expand(); }
		} finally { tree.EndUpdate(); }
	}
	/// <summary>
	/// Group nodes carry no Tag and are ignored.
	/// </summary>
	void PickNode(TreeNode n) { if (n==null || n.Tag==null) return; if (n.Tag.ToString()==":demo") Demo(); else LoadFile(n.Tag.ToString()); }

	/// <summary>
	/// The package is read through ReadInteractive before anything is replaced. A cancelled
	/// password prompt throws there and leaves the open document untouched. `document` is assigned
	/// after SetData because SetData clears it.
	/// </summary>
	void LoadFile(string path) {
		if (!LeaveBook()) return;
		path=Pack.MainFile(path); var doc=new CurrentFile(path); var frames=ReadInteractive(path,doc);
		SetData(frames,Path.GetFileName(path),false);
		document=doc; SyncComparison();
		// UpdateFilm has already selected frame 0, so a selection change is only needed when the
		// first non-empty frame lies further in. FindIndex returns -1 when every frame is empty.
		int first=data.FindIndex(c=>!c.Empty); if (first>0) SelectFrame(first,Keys.None);
		if (doc.NativeKind>=0)
			mode.Text=doc.NativeKind==0?"翎风 PAK":doc.NativeKind==2?"996PC JPK":"GOM PAK";
		else if (Passwords.Applies(path))
			mode.Text=doc.Format==12?"翎风 PAK":"图片包";
		if (frames.Count==0) Info("这是一个没有图片的空资源包。");
		// A file opened from outside the scanned folders is added to the catalog so it shows up in
		// the tree.
		if (!catalog.Contains(path,StringComparer.OrdinalIgnoreCase)) { catalog.Add(path); BuildTree(); }
	}

	/// <summary>
	/// Entry point for drag-drop and the path box. Password-book files are imported first and
	/// removed from the list. Folders open as roots. A set made only of images is imported as
	/// frames, and may become the document if the editor is empty and unchanged. Anything else is
	/// treated as packages: they are added to the catalog and the first one is opened.
	/// </summary>
	public void Drop(string[] files) {
		if (files==null || files.Length==0) return;
		string[] books=files.Where(Passwords.IsBook).ToArray(); int read=0;
		if (books.Length>0) {
			// `this.book` is needed here because the loop variable is also called `book`.
			foreach (string book in books) read+=this.book.Import(book);
			files=files.Where(f=>!Passwords.IsBook(f)).ToArray();
			// When only password books were dropped, the catalog is verified against them and
			// nothing is opened.
			if (files.Length==0) { CheckCatalog(true,read); return; }
		}
		if (files.Any(Directory.Exists)) { OpenRoots(files); return; }
		if (files.All(IO.Raster)) { ImportFiles(files,ImportMode.Append,-1,true); return; }
		var paths=files.Select(Pack.MainFile).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		bool added=false;
		foreach (string item in paths) if (!catalog.Contains(item,StringComparer.OrdinalIgnoreCase)) { catalog.Add(item); added=true; }
		// The password book is rebound to the enlarged catalog before any verification runs.
		if (added) { this.book.Bind(catalog); BuildTree(); }
		// The catalog is verified when books came with the drop or several packages were dropped
		// together.
		if (books.Length>0 || paths.Length>1) CheckCatalog(books.Length>0,read);
		LoadFile(paths[0]);
	}

	// 编辑记录始终从当前基线入栈。若当前编辑与上一条记录相同，则不增加步骤。
	static bool Matches(List<Cel> a, List<Cel> b) {
		// Frame-by-frame comparison through SameFrame. A null `b` counts as different; this
		// happens when `savedFrames` was set to null for a dirty session.
		if (ReferenceEquals(a,b)) return true;
		if (b==null || a.Count!=b.Count) return false;
		for (int i=0;i<a.Count;i++) if (!a[i].SameFrame(b[i])) return false;
		return true;
	}

	/// <summary>
	/// Applies an edited copy of the frame list. An edit with no effect is reported and returns
	/// false, so callers skip their refresh. Otherwise the current list goes on the undo stack and
	/// redo is cleared. If the result equals the saved baseline, the baseline object itself is
	/// reused, so shifting frames by +5 and then -5 makes the document clean again.
	/// </summary>
	bool CommitChanges(List<Cel> next) {
		Stop();
		if (Matches(next,data)) { Info("内容没有变化。"); return false; }
		undo.Add(data);
		// The undo stack holds at most 24 states. The 25th push drops the oldest one.
		if (undo.Count>24) undo.RemoveAt(0);
		redo.Clear();
		data=Matches(next,savedFrames)?savedFrames:next;
		return true;
	}

	/// <summary>
	/// Moves one state between the undo and redo stacks, pushing the current list onto the opposite
	/// stack first. It snaps back to `savedFrames` the same way CommitChanges does, then resets the
	/// selection to the active frame through UpdateFilm.
	/// </summary>
	void History(bool forward) {
		Stop();
		var source=forward?redo:undo; var other=forward?undo:redo;
		if (source.Count==0) { Info(forward?"没有可以重做的操作":"没有可以撤销的操作"); return; }
		other.Add(data);
		var next=source.Last(); source.RemoveAt(source.Count-1);
		data=Matches(next,savedFrames)?savedFrames:next;
		UpdateFilm(film.Active);
		Info(forward?"已重做":"已撤销");
	}

	/// <summary>
	/// Need guarantees at least one frame, so film.Active is a valid index and the empty frames go
	/// in front of it.
	/// </summary>
	void Insert() {
		Need();
		int? n=UI.Number("在当前帧前插入空帧",1,1,100000); if (n==null) return;
		var next=new List<Cel>(data); int at=film.Active;
		next.InsertRange(at,Enumerable.Repeat(new Cel(0,0,0,0,null,null),n.Value));
		if (!CommitChanges(next)) return;
		UpdateFilm(at);
	}

	/// <summary>
	/// Selected returns the indices in ascending order. UpdateFilm(sel[0]) therefore focuses where
	/// the lowest deleted frame was, clamped to the new last frame.
	/// </summary>
	void Remove() {
		var sel=Selected();
		if (MessageBox.Show("删除选中的 "+sel.Length+" 帧？后续编号将前移。若要保留帧编号，可使用「置空」。","删除帧",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK) return;
		var drop=new HashSet<int>(sel);
		var next=data.Where((c,i)=>!drop.Contains(i)).ToList();
		if (!CommitChanges(next)) return;
		UpdateFilm(sel[0]); Info("已删除 "+sel.Length+" 帧，可按 Ctrl + Z 撤销。");
	}

	/// <summary>
	/// Runs `edit` on every selected frame, writing into a copy of `data`. Any result with X or Y
	/// outside the short range aborts the whole edit before commit, leaving `data` unchanged. With
	/// more than 24 frames the loop runs on the worker thread behind a progress dialog; otherwise
	/// it runs inline with a null reporter. The refresh afterwards keeps the current selection.
	/// </summary>
	void Change(Func<Cel,int,Cel> edit) {
		Stop(); int[] sel=Selected(); var next=new List<Cel>(data);
		Action<Action<int,int,string>> work=progress=>{
			// Each edit reads from `data` rather than `next`, so every frame is transformed from
			// its pre-edit state.
			int done=0; foreach (int i in sel) { Cel frame=edit(data[i],i);
				if (frame.X<short.MinValue || frame.X>short.MaxValue || frame.Y<short.MinValue || frame.Y>short.MaxValue) throw new ArgumentException("调整后坐标超出范围，已取消本次修改。");
				next[i]=frame; if (progress!=null) progress(++done,sel.Length,"处理帧 "+i); }
		};
		if (sel.Length>24) Work("批量编辑",work); else work(null);
		if (!CommitChanges(next)) return;
		film.Items=data; film.ClearCache(); RefreshFrame();
		Info("已修改 "+sel.Length+" 帧。Ctrl + Z 撤销，Ctrl + S 保存。");
	}

	/// <summary>
	/// Adds the dialog's offsets to the selected frames. For example, X=32760 plus 10 gives 32770,
	/// which is above short.MaxValue, so Change rejects the edit. Coordinate display is switched on
	/// so the shift is visible.
	/// </summary>
	void Offset() {
		Need();
		using (var dialog=UI.Dialog("相对偏移 · 右和下为正方向",152,400)) {
			UI.Text(dialog,"水平",23,27,52,24,false); var dx=UI.Num(dialog,0,short.MinValue,short.MaxValue,77,26,100);
			UI.Text(dialog,"垂直",210,27,57,24,false); var dy=UI.Num(dialog,0,short.MinValue,short.MaxValue,270,26,105);
			if (UI.Ask(dialog,"确定")) { int x=(int)dx.Value,y=(int)dy.Value; anchor.Checked=true; Change((f,i)=>f.At(f.X+x,f.Y+y)); }
		}
	}

	/// <summary>
	/// Frames are treated as blocks per direction, and the first frame of a block is start +
	/// direction × framesPerDirection. Start 0, 8 frames per direction, direction 2 and 6 frames to
	/// play give frames 16–21. That range is selected, and playback starts when it holds more than
	/// one frame.
	/// </summary>
	void GroupPreview() {
		Stop(); Need();
		using (var dialog=UI.Dialog("按动作和方向分组预览",319,442)) {
			UI.Text(dialog,"动作起始编号",22,22,160,24,false); var firstPosition=UI.Num(dialog,film.Active,0,data.Count-1,211,22,197);
			UI.Text(dialog,"每个方向占用帧数",22,65,173,24,false); var framesPerDirection=UI.Num(dialog,Math.Min(8,data.Count),1,10000,211,65,197);
			UI.Text(dialog,"播放帧数（忽略末尾占位）",22,108,188,24,false); var playCount=UI.Num(dialog,Math.Min(8,data.Count),1,10000,211,108,197);
			UI.Text(dialog,"方向序号",22,151,173,24,false); var direction=UI.Choice(dialog,new[]{"0","1","2","3","4","5","6","7"},211,151,197,0);
			UI.Text(dialog,"实际起点 = 动作起始编号 + 方向序号 × 每方向帧数",22,194,393,47,false);
			if (!UI.Ask(dialog,"选择并播放")) return;
			int group=direction.SelectedIndex, per=(int)framesPerDirection.Value, repeats=(int)playCount.Value;
			int first=(int)firstPosition.Value + group*per; int last=first+repeats-1;
			// The range may not run into the next direction's block or past the last frame.
			if (repeats>per || last>=data.Count) throw new ArgumentException("播放帧数超过分组或资源包范围。");
			// The Shift selection leaves `last` as the active frame, so the active frame is set
			// back to `first` before playback begins.
			SelectFrame(first,Keys.None); SelectFrame(last,Keys.Shift); film.Active=first; RefreshFrame(); if (last>first) Play();
		}
	}

	/// <summary>
	/// Scales the selected frames, previewing the size from the first non-empty one. Integer mode
	/// (2–10×) and percent mode (1–1000%) share one numeric box.
	/// </summary>
	void ScaleFrames() {
		Need(); Stop(); int[] indices=Selected();
		Cel source=indices.Select(i=>data[i]).FirstOrDefault(c=>!c.Empty);
		if (source==null) throw new InvalidOperationException("所选帧没有图片。");
		using (var dialog=UI.Dialog("等比缩放",281,466)) {
			UI.Text(dialog,"缩放方式",22,20,92,28,true);
			var method=UI.Choice(dialog,new[]{"整数倍无损放大","平滑缩放（按百分比）"},133,21,310,0);
			var label=UI.Text(dialog,"放大倍数",22,62,92,28,true); var value=UI.Num(dialog,2,2,10,133,63,105);
			var unit=UI.Text(dialog,"倍",246,62,48,28,false); var moveMark=UI.Tick(dialog,"同步缩放坐标",true,298,62,144);
			var size=UI.Text(dialog,"",22,101,421,33,true); size.ForeColor=UI.Blue;
			var hint=UI.Text(dialog,"",22,142,421,67,false);
			Action update=()=>{ bool whole=method.SelectedIndex==0; double ratio=(double)value.Value/(whole?1:100);
				// Example: 64×48 at 150% becomes 96×72. Math.Max(1,...) keeps at least one pixel,
				// so 1×1 at 1% stays 1×1 instead of rounding to 0.
				int w=Math.Max(1,(int)Math.Round(source.W*ratio)), h=Math.Max(1,(int)Math.Round(source.H*ratio));
				size.Text="已选 "+indices.Length+" 帧     "+source.W+" × "+source.H+"   →   "+w+" × "+h+" px";
				hint.Text=whole?"每个原始像素扩展为同色方块，保留透明度和硬边。建议导出 PNG 序列，避免调色板或有损压缩再次改变颜色。":"平滑插值适合缩小和非整数倍缩放，像素颜色和透明边缘可能变化。"; };
			method.SelectedIndexChanged+=(s,e)=>{ bool whole=method.SelectedIndex==0; int old=(int)value.Value;
				// The value is converted on a mode switch. Going to percent, 3 becomes 300. Going
				// back, integer division and clamping apply, so 250 becomes 2 and 50 also becomes
				// 2. The Minimum and Maximum are set before Value so the new value is always in
				// range.
				value.Minimum=whole?2:1; value.Maximum=whole?10:1000; value.Value=whole?Math.Max(2,Math.Min(10,old/100)):old*100;
				label.Text=whole?"放大倍数":"缩放比例"; unit.Text=whole?"倍":"%"; update(); };
			value.ValueChanged+=(s,e)=>update();
			update();
			if (!UI.Ask(dialog,"应用缩放")) return;
			bool moveWithScale=moveMark.Checked; bool exact=method.SelectedIndex==0; double factor=(double)value.Value/(exact?1:100);
			// A factor of exactly 1 can only come from 100% and does nothing.
			if (factor==1.0) return;
			Change((f,i)=>{
				Cel scaled=f.Scale(factor,exact);
				// Without "move with scale", the scaled frame is put back at the original offsets.
				return moveWithScale?scaled:scaled.At(f.X,f.Y);
			});
		}
	}
	/// <summary>
	/// Cel.Extent gives one box covering all selected frames, and each frame is padded to that
	/// shared box.
	/// </summary>
	void PadFrames() { var box=Cel.Extent(Selected().Select(i=>data[i])); Change((f,i)=>f.Pad(box)); }
	/// <summary>
	/// In Composite, the second argument is drawn on top, so each frame covers its own shadow.
	/// </summary>
	void Shadow() { Need(); int? opacity=UI.Number("合成落影 · 不透明度（%）",48,1,100); if (opacity!=null) Change((f,i)=>Cel.Composite(f.Shadow(opacity.Value),f)); }

	/// <summary>
	/// Loads the first chosen file as a read-only reference layer, reading it with a null document
	/// so it does not become the current file. Coordinate display is turned on so both layers line
	/// up by offset.
	/// </summary>
	void Reference() {
		Need(); string[] files=UI.Files(false,false); if (files==null) return;
		var frames=ReadInteractive(files[0],null); if (frames.Count==0) throw new InvalidDataException("参照物为空。");
		reference=frames; anchor.Checked=true; refName.Text=Path.GetFileName(files[0])+" · "+frames.Count+" 帧";
		RefreshFrame(); Info("参照物按帧编号循环对应。勾选前置可调整合成层次。");
	}
	void ClearReference() { reference.Clear(); refName.Text="未加载参照物"; RefreshFrame(); }
	void Merge() {
		if (reference.Count==0) throw new InvalidOperationException("请先点击“导入参照”选择图片或资源包，再合并到选中的帧。勾选“参照前置”可让参照图盖在上面。");
		// Reference frames cycle by index. With 3 reference frames, frame 7 uses reference frame
		// 1. The reference layer is cleared even when the commit finds nothing changed, but not
		// when Change throws.
		bool above=front.Checked; Change((c,i)=>above?Cel.Composite(c,reference[i%reference.Count]):Cel.Composite(reference[i%reference.Count],c)); ClearReference();
	}

	/// <summary>
	/// Builds the built-in 16-frame sample. Each frame is turned another 22.5°, so the 16 frames
	/// make one full turn. Each frame draws three arms of 28 growing dots 120° apart. Offset -101
	/// puts the centre of the 202×202 image at the origin.
	/// </summary>
	void Demo() {
		if (!LeaveBook()) return;
		var frames=new List<Cel>();
		for (int i=0;i<16;i++) using (var b=new Bitmap(202,202)) using (var g=Graphics.FromImage(b)) {
			g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.TranslateTransform(101,101); g.RotateTransform(i*22.5f);
			for (int arm=0;arm<3;arm++) { g.RotateTransform(120); for (int j=0;j<28;j++) { double a=j*0.066; float r=55+j*0.92f,x=(float)Math.Cos(a)*r,y=(float)Math.Sin(a)*r,rad=1+j*0.23f;
				using (var brush=new SolidBrush(Color.FromArgb(22+8*j,42+j*4,115+j*5,255))) g.FillEllipse(brush,x-rad,y-rad,rad*2,rad*2); } }
			using (var pen=new Pen(Color.FromArgb(100,96,203,255),1.8f)) g.DrawEllipse(pen,-49,-49,98,98);
			using (var pen=new Pen(Color.FromArgb(255,247,208,112),3)) g.DrawPolygon(pen,new[]{new Point(0,-30),new Point(13,-6),new Point(30,0),new Point(13,6),new Point(0,30),new Point(-13,6),new Point(-30,0),new Point(-13,-6)});
			frames.Add(Cel.Image(b,-101,-101));
		}
		SetData(frames,"流光环",false); Info("内置示例  ·  空格播放，Ctrl + A 全选，尝试缩放或另存为资源包。");
	}
	string Stem() { return Path.GetFileNameWithoutExtension(title); }
	/// <summary>
	/// Reloads the file that was just written and makes it the document, so `data` and
	/// `savedFrames` match what is on disk. A password the user typed is stored persistently; a
	/// reused source password is kept only for this session. Either way, the file's verdict is then
	/// checked and reported.
	/// </summary>
	void SavedAs(string file, string password=null, bool custom=false) {
		var doc=new CurrentFile(file); var opened=Pack.Load(file,doc,password); doc.CheckStamp();
		document=doc; data=savedFrames=opened; title=Path.GetFileName(file); film.Items=data; film.ClearCache();
		mode.Text=doc.NativeKind<0?"":Conversion.Targets[doc.NativeKind];
		if (password!=null) { if (custom) Remember(file,password); else book.Set(file,password); Report(file,Passwords.Check(file,password)); }
		RefreshFrame(); Info("已保存到 "+file); if (!catalog.Contains(file)) { catalog.Add(file); BuildTree(); }
	}

	/// <summary>
	/// Writes all frames to a new file in the chosen format. The format list starts on the current
	/// package's own kind when that is 0–2, and on entry 3 otherwise. The current file's verified
	/// password, if there is one, is offered to the output password field.
	/// </summary>
	void SaveAs() {
		Need(); Stop();
		using (var dialog=UI.Dialog("另存为",310,552)) {
		UI.Text(dialog,"保存全部 "+data.Count+" 帧到新文件",22,16,505,27,true);
		int selected=document!=null && document.NativeKind>=0 && document.NativeKind<3 ? document.NativeKind : 3;
		string rememberedSource=SourcePassword();
		var fmt=Conversion.Choice(dialog,Conversion.Targets,22,56,505,selected); fmt.MaxDropDownItems=5;
		var secret=new OutputPassword(dialog,22,104,505,rememberedSource!=null);
		var hint=UI.Text(dialog,"",22,148,505,77,false);
		Action update=()=>{ secret.Show(fmt.SelectedIndex); hint.Text=Conversion.Hints[fmt.SelectedIndex]; };
		fmt.SelectedIndexChanged+=(s,e)=>update(); update();
		// The dialog result is set only when the password input is valid for the chosen format, so
		// invalid input keeps the dialog open.
		var choose=UI.Btn(dialog,"选择位置",394,247,132,()=>{ if (secret.Valid(fmt.SelectedIndex)) dialog.DialogResult=DialogResult.OK; },true,32);
		var cancel=UI.Btn(dialog,"取消",289,247,95,()=>{},false,32);
		cancel.DialogResult=DialogResult.Cancel;
		dialog.AcceptButton=choose;
		dialog.CancelButton=cancel;
		if (dialog.ShowDialog(this)!=DialogResult.OK) return;
		int code=fmt.SelectedIndex; int ms=(int)delay.Value;
		// Resolve chooses the target key from the format, the typed password and the remembered
		// source password.
		string key=Conversion.Resolve(code,secret.Value(code),rememberedSource);
		string file=UI.Target(Stem()+"_保存",Conversion.Suffix[code]); if (file==null) return;
		Work("写入并校验资源",progress=>Conversion.Write(file,code,data,key,ms,i=>progress(i,data.Count,Path.GetFileName(file))));
		SavedAs(file,key,secret.Value(code)!=null);
		}
	}
	/// <summary>
	/// Exports images and coordinates into a new, uniquely named folder under the chosen parent.
	/// The range defaults to the selection when more than one frame is selected, and to all frames
	/// otherwise. The format index maps to .png, .bmp or .jpg.
	/// </summary>
	void Export() {
		Need(); Stop(); Form dialog=UI.Dialog("导出图片和坐标",262,430);
		using (dialog) {
		UI.Text(dialog,"输出格式",20,18,110,24,false); var format=UI.Choice(dialog,new[]{"PNG · 透明","BMP","JPG"},137,18,266,0);
		UI.Text(dialog,"导出范围",20,60,110,24,false); var range=UI.Choice(dialog,new[]{"选中的 "+film.Selected.Count+" 帧","全部 "+data.Count+" 帧"},137,60,266,film.Selected.Count>1?0:1);
		UI.Text(dialog,"编号位数",20,102,110,24,false); var places=UI.Num(dialog,6,1,10,137,102,108);
		var skipBlank=UI.Tick(dialog,"跳过空帧图片，在 frames.csv 中保留编号",true,20,150,390);
		if (!UI.Ask(dialog,"选择目录")) return;
		string parent=UI.PickFolder("选择上级目录，将自动创建新文件夹"); if (parent==null) return; string target=Unique(parent,Stem()+"_图片");
		int[] ids=range.SelectedIndex==0?Selected():Enumerable.Range(0,data.Count).ToArray();
		int columns=(int)places.Value; string ext=new[]{".png",".bmp",".jpg"}[format.SelectedIndex]; bool blanks=skipBlank.Checked;
		Work("导出图片",p=>IO.Export(target,data,ids,ext,columns,blanks,n=>p(n,ids.Length,"写入图片与坐标"))); Info("已导出到 "+target);
		}
	}
	void Gif() {
		Need(); Stop(); int[] ids=OutputFrames();
		// With "skip empty" ticked, empty frames are left out. The count of the remaining frames
		// goes into the suggested file name.
		var frames=ids.Select(i=>data[i]).Where(c=>!skip.Checked || !c.Empty).ToList(); if (frames.Count==0) throw new InvalidOperationException("没有可导出的帧。");
		var file=UI.Target(Stem()+"_"+frames.Count+"帧",".gif"); if (file==null) return; int ms=(int)delay.Value;
		Work("合成 GIF 动画",progress=>Animation.Save(file,frames,ms,i=>progress(i,frames.Count,"生成动画"))); Info("GIF 已保存到 "+file);
	}
	/// <summary>
	/// Appends _2, _3 and so on until neither a file nor a folder has the name. If "x" and "x_2"
	/// both exist, the result is "x_3".
	/// </summary>
	static string Unique(string dir,string leaf) { string path=Path.Combine(dir,leaf); for(int i=2;Directory.Exists(path)||File.Exists(path);i++) path=Path.Combine(dir,leaf+"_"+i); return path; }
	void Help() { MessageBox.Show(this,"“打开资源”直接选目录，或把文件和目录拖入主窗口或批量格式转换。配套索引请放在同一目录。\r\n\r\n导入图片后可选末尾追加、连续覆盖、插入图片或覆盖选中。可指定帧号，覆盖时可保留原坐标。拖到缩略图上默认插入。\r\n\r\n右侧可调 2–8 列，按住 Ctrl 滚动缩略图可快速调整列数。开启“平滑”时小图最多放大 2 倍，取消后按原尺寸显示。打开 DnItems 时可勾选“大图对照”查看配套 Items 同编号大图。仅影响缩略图。\r\n\r\n使用 Ctrl 或 Shift 多选帧，右键缩略图可选择连续范围、插入空帧。按空格播放，Ctrl + G 跳转，Ctrl + A 全选。单选时播放和 GIF 默认使用全部帧。\r\n\r\n左键拖动修改选中帧的坐标，右键拖动画布，滚轮缩放。合成参照物时按绝对帧编号循环匹配。Ctrl + Z 撤销，Ctrl + Y 重做。\r\n\r\n点击顶部的“保存”或按 Ctrl + S，保存到当前文件。直接更新原文件，不生成备份。微端占用时会尝试共享写入，遇到独占会自动重试约 6 秒。Ctrl + Shift + S 另存为其他文件。关闭时可选保存、不保存或取消。资源包均为兼容性试验格式，请先用副本验证。建议用 PNG 序列备份透明度和坐标。\r\n\r\n批量转换与另存为支持翎风 PAK、GOM PAK、996PC JPK、WZL 和 GIF。批量转换时选中文件，填源密码后点“验证密码”，或拖入密码本自动验证。留空时优先使用已有记录，无记录的 GOM 使用 gameofmir，翎风使用 GEEM2。所有需要密码的文件验证通过后才能开始转换。右键可填写、验证、复制和忘记密码。手动输入且验证通过的密码由 Windows 按当前用户加密保存。拖入密码本后自动验证，绿色通过，红色失败。","渣渣辉资源编辑器  1.6.6   ·   离线版"); }
	/// <summary>
	/// Runs a batch conversion configured in BatchPanel. Even when the dialog is cancelled, the
	/// finally block rebinds the password book and copies each row's verdict into `verdicts` for
	/// the tree. The output folder gets a timestamped unique name, and a report file inside it
	/// records each job.
	/// </summary>
	void Batch() {
		Stop();
		using (var dialog=new BatchPanel(folder,catalog,book)) {
		try {
		if (dialog.ShowDialog(this)!=DialogResult.OK) return;
		} finally {
			book.Bind(catalog);
			foreach (var row in dialog.Rows) if (row.Result!=null) verdicts[row.Input]=row.Result;
			RefreshMarks();
		}
		int code=dialog.Code,ms=(int)delay.Value;bool crop=dialog.Crop;double factor=dialog.Factor;
		var jobs=dialog.Approved;string output=Unique(dialog.Destination,"渣渣辉转换_"+DateTime.Now.ToString("yyyyMMdd_HHmmss"));
		int ok=0,failed=0,blank=0;string custom=dialog.CustomPassword;
		try {
		Work("批量转换",progress=>{
		// RequireAll runs before the output folder is created, so a refusal leaves nothing on
		// disk.
		BatchJob.RequireAll(jobs,code,custom);
		Directory.CreateDirectory(output);
		using (var report=new StreamWriter(Path.Combine(output,"转换结果.txt"),false,Encoding.UTF8)) {
			// AutoFlush keeps the report complete up to the last job, even if the batch is
			// cancelled or aborted.
			report.AutoFlush=true;
			for (int k=0;k<jobs.Count;k++) {
				var job=jobs[k]; string leaf=job.Stem; string place=Path.Combine(output,job.DirectoryName);
				// Each job has its own try. Ordinary failures are logged and counted and the loop
				// moves on, while cancellation is logged and rethrown, which ends the whole batch
				// and skips the summary message.
				try {
					progress(k,jobs.Count,leaf);
					// A source that changed after it was verified is refused rather than converted
					// with a key that may no longer match.
					if (!job.Current()) throw new IOException("源文件已更改，请重新验证。");
					var frames=Pack.Load(job.Input,null,job.SourceKey);
					string target=Conversion.Resolve(code,custom,job.SourceKey);
					if (frames.Count==0) { blank++; report.WriteLine("空资源  "+job.Input); continue; }
					if (crop || factor!=1) {
						// Cropping and scaling are optional per frame. Progress is reported every
						// 32 frames, when (i&31)==0, that is at 0, 32, 64 and so on.
						for(int i=0;i<frames.Count;i++){if(crop)frames[i]=frames[i].Trim(false);if(factor!=1)frames[i]=frames[i].Scale(factor,true);if((i&31)==0)progress(k,jobs.Count,leaf+"  准备帧 "+i);}
					}
					Directory.CreateDirectory(place);
					// Detail progress is reported every 16 frames and on the last one.
					Action<int> detail=i=>{if((i&15)==0||i==frames.Count)progress(k,jobs.Count,leaf+"    "+i+" / "+frames.Count);};
					string file=Conversion.Next(place,leaf,code);
					Conversion.Write(file,code,frames,target,ms,detail);
					// Only target codes below 3 get the custom password stored. If storing it
					// persistently fails, it is kept for this session and the failure is noted in
					// the report.
					if (code<3 && custom!=null) try { book.Persist(file,custom); } catch(Exception) { book.Set(file,custom); report.WriteLine("未能在 Windows 下记住目标密码  "+file); }
					ok++; report.WriteLine("成功  "+job.Input+" -> "+file);
				} catch (OperationCanceledException) { report.WriteLine("已取消  "+job.Input); throw; }
				catch (Exception problem) { failed++; report.WriteLine("失败  "+job.Input+"    "+problem.Message); }
			}
			report.WriteLine("成功 "+ok+"    失败 "+failed+"    空资源 "+blank);
		}
		progress(jobs.Count,jobs.Count,"已完成");
		});
		} finally {
			book.Bind(catalog);
		}
		Info("批量转换完成  ·  "+output); MessageBox.Show(this,"成功 "+ok+" 个，跳过空资源 "+blank+" 个，失败 "+failed+" 个。\r\n输出和清单已保存到\r\n"+output,"批量转换结果");
		}
	}

	/// <summary>
	/// Writes one batch job. Codes below Pack.Formats.Length are package formats with their own
	/// suffix. For the codes after them, t=4 means GIF and any other t means an image folder, which
	/// has no extension and is written with BatchPanel.Exts[t].
	/// </summary>
	internal static string WriteJob(string place, string leaf, int code, IList<Cel> frames, int ms, Action<int> tick) {
		int t=code-Pack.Formats.Length; string ext=t<0?Pack.Suffix[code]:t==4?".gif":"";
		if (leaf==null || leaf.Trim()=="") leaf="未命名";
		string file=Path.Combine(place,leaf+ext); int n=2;
		while (File.Exists(file) || Directory.Exists(file) || (Pack.Pair(file)!=null && File.Exists(Pack.Pair(file)))) file=Path.Combine(place,leaf+"_"+n+++ext);
		if (t<0) Pack.Save(file,code,frames,tick,null);
		else if (t==4) Animation.Save(file,frames,ms,tick);
		else IO.Export(file,frames,Enumerable.Range(0,frames.Count).ToArray(),BatchPanel.Exts[t],6,true,tick);
		return file;
	}

	/// <summary>
	/// Saves back to the current file. Without a file it falls through to SaveAs. Write returns the
	/// new file state and the frames read back, and both are adopted so the document becomes clean.
	/// The password verdict is checked again only when a stored password or a verified default
	/// exists.
	/// </summary>
	void Save() {
		Need(); Stop();
		if (document==null) { SaveAs(); return; }
		if (!changed) { Info("当前文件没有未保存的修改。"); return; }
		List<Cel> fresh=null; CurrentFile result=null; int ms=(int)delay.Value;
		// Write reports a negative index while the file is locked and it is retrying. That index
		// is clamped to 0 for the bar and shown with a waiting message.
		Work("保存当前文件",progress=>result=document.Write(data,ms,i=>progress(Math.Max(0,i),data.Count,i<0?"文件被占用，正在自动重试…":"校验并保存 "+title),out fresh));
		document=result; data=savedFrames=fresh;
		if (Passwords.Applies(result.FileName)) {
			string stored=book.Get(result.FileName);
			Passwords status;
			if (stored!=null || (verdicts.TryGetValue(result.FileName,out status) && status.VerifiedDefault!=null))
				Report(result.FileName,Passwords.Check(result.FileName,stored));
		}
		film.Items=data; film.ClearCache(); RefreshFrame();
		// Saving this particular file name adds a hint about reopening it with a password book.
		bool prompt=Path.GetFileName(result.FileName).Equals("0天命印记.pak",StringComparison.OrdinalIgnoreCase);
		Info("已保存到原文件   ·   "+result.FileName+(prompt?"   ·   再次打开若提示密码，请导入密码本。":""));
	}
	void Import(ImportMode mode = ImportMode.Append) { Stop(); string[] files=UI.Files(true,true); if (files!=null) ImportFiles(files,mode); }
	/// <summary>
	/// Reads image files, on the worker when there are more than 24. With open=true, an empty and
	/// unchanged editor takes the images as a new session. A single image also becomes the current
	/// document, so Save goes to document.Write instead of falling back to SaveAs. Otherwise the
	/// images go through the placement dialog.
	/// </summary>
	void ImportFiles(string[] files, ImportMode mode, int target=-1, bool open=false) {
		Stop();
		List<Cel> images=null;
		if (files.Length>24) Work("读取图片",progress=>{images=IO.LoadImages(files);progress(1,1,"读取完成");});
		else images=IO.LoadImages(files);
		if (open && data.Count==0 && !changed) {
			SetData(images,Path.GetFileName(files[0])+(files.Length>1?" 等 "+files.Length+" 张":""),false);
			if (files.Length==1) { document=new CurrentFile(files[0]); document.SetRaster(images); }
			Info("已打开 "+images.Count+" 帧图片。Ctrl + S 保存，Ctrl + Shift + S 另存为。");
			return;
		}
		PlaceImages(images,mode,target);
	}

	void PickSequence() { Stop(); string path=UI.PickFolder("导入图片序列或导出目录"); if (path!=null) ImportFolder(path); }
	void ImportFolder(string path) {
		// Short-circuiting means the subfolder question is asked only when there is no frames.csv
		// and subfolders actually exist.
		bool sub=!File.Exists(Path.Combine(path,"frames.csv")) && Directory.GetDirectories(path).Length>0 && MessageBox.Show("同时导入子文件夹中的图片吗？","批量导入",MessageBoxButtons.YesNo)==DialogResult.Yes;
		List<Cel> list=null; Work("导入图片序列",p=>{list=IO.Folder(path,sub);p(1,1,"读取完成");}); PlaceImages(list,ImportMode.Append);
	}
	/// <summary>
	/// An empty import is rejected. An empty editor appends without asking. Otherwise the dialog
	/// starts at `target` (a drop position) or at the active frame, with the current selection
	/// available for the selected-frames mode.
	/// </summary>
	void PlaceImages(List<Cel> images, ImportMode initial, int target=-1) {
		if (images.Count==0) throw new InvalidDataException("导入内容为空。");
		if (data.Count==0) { CommitImport(images,new ImportPlan(ImportMode.Append,0,images.Count,0,new int[0],false)); return; }
		int active=target>=0?target:film.Active;
		using (var dialog=new ImageImportDialog(data.Count,images.Count,active,Selected(),initial)) {
			if (dialog.ShowDialog(this)==DialogResult.OK) CommitImport(images,dialog.Plan);
		}
	}
	/// <summary>
	/// After commit, the imported range is selected, or in selected-frames mode the overwritten
	/// selection. `first` is set to the start so a later Shift-click extends from there.
	/// </summary>
	void CommitImport(List<Cel> images, ImportPlan plan) {
		var next=plan.Apply(data,images);
		if (!CommitChanges(next)) return;
		film.Items=data; film.ClearCache(); film.Selected.Clear(); first=film.Active=plan.Start;
		if (plan.Mode==ImportMode.Selected) { foreach(int i in plan.Selection) film.Selected.Add(i); }
		else for(int i=0;i<images.Count;i++) film.Selected.Add(plan.Start+i);
		RefreshFrame();
		Info("已导入。"+plan.Description+"   Ctrl + Z 撤销");
	}

	/// <summary>
	/// Resets a file node's colour and tooltip, then applies any cached verdict. Verdicts that no
	/// longer pass status.Current are dropped. Positive states get the good colour, negative ones
	/// the bad colour, and 0 is muted.
	/// </summary>
	void Mark(TreeNode node) {
		if (!(node.Tag is string path) || path==":demo") return;
		node.ForeColor=UI.Ink; node.ToolTipText=path;
		Passwords status; if (!verdicts.TryGetValue(path,out status)) return;
		if (!status.Current(path)) { verdicts.Remove(path); return; }
		node.ForeColor=status.State>0?Passwords.Good:status.State<0?Passwords.Bad:UI.Muted;
		node.ToolTipText=status.Detail+"\r\n"+path;
	}
	/// <summary>
	/// Walks only group nodes and their direct children, which are the two levels BuildTree
	/// creates.
	/// </summary>
	void RefreshMarks() {
		tree.BeginUpdate();
		try { foreach (TreeNode group in tree.Nodes) foreach (TreeNode node in group.Nodes) Mark(node); }
		finally { tree.EndUpdate(); tree.Invalidate(); }
	}
	/// <summary>
	/// Stores the verdict and, if the node is on screen, repaints only its row instead of the whole
	/// tree.
	/// </summary>
	void Report(string file, Passwords status) {
		verdicts[file]=status; TreeNode node;
		if (visibleFiles.TryGetValue(file,out node)) { Mark(node); if (node.IsVisible) tree.Invalidate(new Rectangle(0,node.Bounds.Y,tree.ClientSize.Width,tree.ItemHeight)); }
	}
	/// <summary>
	/// Checks every password-capable catalog file against the book. With importing=true, the
	/// freshly imported entry is tried first. A file with no password has its verdict removed. An
	/// imported password that checks out is kept with book.Set. The finally block repaints the
	/// marks even when the check is cancelled.
	/// </summary>
	void CheckCatalog(bool importing, int count) {
		if (!importing && !book.HasEntries) return; book.Bind(catalog); int ok=0,bad=0,unknown=0;
		string[] paths=catalog.Where(Passwords.Applies).ToArray();
		string before=importing?"密码本已读入 "+count+" 条   ·   ":"";
		if (paths.Length>0) try { Work("验证资源密码",progress=>{
			for(int i=0;i<paths.Length;i++){ string file=paths[i]; progress(i,paths.Length,Path.GetFileName(file)); string imported=importing?book.Imported(file):null, entered=imported??book.Get(file);
				if (entered==null) { verdicts.Remove(file); continue; } Passwords status=Passwords.Check(file,entered); verdicts[file]=status;
				if (status.State>0) { ok++; if (imported!=null) book.Set(file,imported); } else if (status.State<0) bad++; else unknown++; }
			progress(paths.Length,paths.Length,"验证完成"); }); } finally { RefreshMarks(); }
		if (importing || ok+bad+unknown>0) Info(before+"验证成功 "+ok+" 个（绿色）  ·  失败 "+bad+" 个（红色）  ·  无法验证 "+unknown+" 个");
	}
	int ReadBook(string file) { int n=book.Import(file); CheckCatalog(true,n); return n; }

	/// <summary>
	/// Form.ActiveForm is the owner so the file dialog stacks over whichever dialog is open. The
	/// return value is the number of entries read, or 0 if cancelled.
	/// </summary>
	int ChooseBook() {
		using (OpenFileDialog dialog=new OpenFileDialog{Title="导入 PAK / JPK 密码本",Filter="密码本|*.txt;*.ini;*.csv;*.lst|所有文件|*.*",RestoreDirectory=true})
			return dialog.ShowDialog(Form.ActiveForm)==DialogResult.OK ? ReadBook(dialog.FileName) : 0;
	}
	/// <summary>
	/// Lets password books be dropped onto any dialog. Non-book files are ignored, and `refresh`
	/// runs after the drop.
	/// </summary>
	void BookDrop(Form dialog, Action refresh) {
		dialog.AllowDrop=true;
		dialog.DragEnter+=(s,e)=>{ if(e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect=DragDropEffects.Copy; };
		dialog.DragDrop+=(s,e)=>UI.Run(()=>{ string[] all=e.Data.GetData(DataFormats.FileDrop) as string[]; if(all==null)return; foreach(string f in all) if(Passwords.IsBook(f)) ReadBook(f); refresh(); });
	}
	/// <summary>
	/// Manages the session password book. The summary counts catalog files whose cached verdict has
	/// state 1. Clearing removes both the imported entries and all verdicts before the check runs
	/// again.
	/// </summary>
	void ImportBook() {
		using (Form dialog=UI.Dialog("PAK / JPK 密码本",291,508)) {
			var summary=UI.Text(dialog,"",20,12,464,32,true);
			UI.Text(dialog,"可直接拖入密码本。每行一个文件名或路径，后面填写密码。",20,52,465,28,false);
			var sample=UI.Text(dialog,"Data\\示例.pak|对应密码",20,86,468,36,true); sample.BackColor=UI.Pale; sample.ForeColor=UI.Blue;
			UI.Text(dialog,"支持 UTF-8、GBK、UTF-16。导入的密码仅本次有效。右键手动填写并验证成功的密码会加密保存在当前 Windows 用户下，可右键忘记。",20,126,468,80,false);
			Action refresh=()=>summary.Text="已导入 "+book.Count+" 条    ·    当前目录已验证 "+catalog.Count(p=>verdicts.ContainsKey(p)&&verdicts[p].State==1)+" 个";
			UI.Btn(dialog,"清空导入记录",20,224,137,()=>{ book.Clear(); verdicts.Clear(); RefreshMarks(); CheckCatalog(false,0); refresh(); },false,32);
			var cancel=UI.Btn(dialog,"关闭",388,224,98,()=>{},false,32); cancel.DialogResult=DialogResult.Cancel; dialog.CancelButton=cancel;
			var choose=UI.Btn(dialog,"导入密码本",240,224,137,()=>{if(ChooseBook()!=0) refresh();},true,32);
			dialog.AcceptButton=choose;
			BookDrop(dialog,refresh); refresh(); dialog.ShowDialog(this);
		}
	}
	/// <summary>
	/// Builds the password prompt used both when opening and when checking a file. OK is enabled
	/// only while the field is not empty. Importing or dropping a book refills the field with the
	/// book's entry for this path.
	/// </summary>
	Form KeyDialog(string path, PakPrompt reason, out TextBox field, bool open=false) {
		var dialog=UI.Dialog("请填写密码",303,500);
		var title=UI.Text(dialog,Path.GetFileName(path),20,14,460,29,true); title.UseMnemonic=false;
		UI.Text(dialog,reason.Message,20,48,460,59,false);
		UI.Text(dialog,"资源密码",20,116,86,28,false);
		var box=UI.Put(dialog,new TextBox{PasswordChar='*',MaxLength=1024},106,117,293,29); field=box;
		// PasswordChar '\0' shows the text in plain form; '*' masks it again.
		var reveal=UI.Tick(dialog,"显示",false,415,116,70); reveal.CheckedChanged+=(s,e)=>box.PasswordChar=reveal.Checked?'\0':'*';
		UI.Text(dialog,"可拖入密码本。手动填写并验证通过后，下次打开此文件会自动使用此密码。",20,161,460,55,false);
	 var cancel=UI.Btn(dialog,"取消",230,245,94,()=>{},false,32); cancel.DialogResult=DialogResult.Cancel;
	 dialog.CancelButton=cancel;
	 var ok=UI.Btn(dialog,open?"验证并打开":"验证并记住",335,245,145,()=>{},true,32); ok.DialogResult=DialogResult.OK;
	 dialog.AcceptButton=ok;
	 box.TextChanged+=(s,e)=>ok.Enabled=box.Text.Length>0;
	 Action match=()=>{ box.Text=book.Get(path)??""; ok.Enabled=box.Text.Length>0; box.SelectAll(); box.Focus(); };
	 UI.Btn(dialog,"导入密码本",20,245,135,()=>{if(ChooseBook()!=0) match();},false,32);
		BookDrop(dialog,match); match(); dialog.Shown+=(s,e)=>{ box.Focus(); box.SelectAll(); }; return dialog;
	}
	/// <summary>
	/// Copies the book's password for the file or, failing that, a verified default, but only while
	/// that verdict is still current. An empty result leaves the clipboard untouched.
	/// </summary>
	void CopyPassword(string file) {
		if (!Passwords.Applies(file)) return;
		string value=book.Get(file); Passwords status;
		if (value==null && verdicts.TryGetValue(file,out status) && status.State>0 && status.Current(file)) value=status.VerifiedDefault;
		if (String.IsNullOrEmpty(value)) { Info("此文件没有匹配的密码，剪贴板未更改。"); return; }
		Clipboard.SetText(value,TextDataFormat.UnicodeText);
		Info("已复制 "+Path.GetFileName(file)+" 的密码到剪贴板。");
	}
	void ForgetPassword(string file) {
		if (!Passwords.Applies(file)) return;
		if (MessageBox.Show(this,"删除本机记住的此文件密码？原始资源和密码本不会改动。","忘记此密码",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK) return;
		book.Forget(file); verdicts.Remove(file); RefreshMarks(); Info("已忘记 "+Path.GetFileName(file)+" 的密码。");
	}
	/// <summary>
	/// Stores the password persistently. If that fails, it is kept for this session only and the
	/// user is told.
	/// </summary>
	void Remember(string file,string value) {
		try { book.Persist(file,value); } catch (Exception) { book.Set(file,value); MessageBox.Show(this,"验证通过，但 Windows 未能写入加密记录。此密码仅本次有效。","保存密码"); }
	}
	/// <summary>
	/// Returns the password of the open file: first the one it was opened with, then the book's
	/// entry, but only while a positive, current verdict backs it.
	/// </summary>
	string SourcePassword() {
		Passwords status;
		if (document==null || !Passwords.Applies(document.FileName)) return null;
		if (document.Password!=null) return document.Password;
		return verdicts.TryGetValue(document.FileName,out status) && status.State>0 && status.Current(document.FileName) ? book.Get(document.FileName) : null;
	}
	/// <summary>
	/// Checks the stored password and reports it. With nothing stored, it opens the prompt when the
	/// check failed or its detail is the "no password yet" message.
	/// </summary>
	void CheckOne(string file) {
		if (!Passwords.Applies(file)) return;
		string stored=book.Get(file); Passwords status=Passwords.Check(file,stored);
		Report(file,status);
		Info(Path.GetFileName(file)+"   ·   "+status.Detail);
		if (stored==null && (status.State<0 || status.Detail=="尚未填写密码")) EditPakEntry(file,status.Detail);
	}
	/// <summary>
	/// Prompts for a password and checks it. Only a password that passes is remembered, so a failed
	/// attempt leaves the earlier entry in place.
	/// </summary>
	void EditPakEntry(string file, string prompt=null) {
		if (!Passwords.Applies(file)) return;
		TextBox box;
		using (var dialog=KeyDialog(file,new PakPrompt(prompt??"验证当前文件的密码。绿色表示验证通过，红色表示验证失败。不会修改原文件或原密码本。"),out box,false)) {
			if (dialog.ShowDialog(this)!=DialogResult.OK) return;
			// The text box is cleared once its value has been read.
			string value=box.Text; box.Clear();
			Passwords status=Passwords.Check(file,value); Report(file,status);
			if (status.State>0) { Remember(file,value); }
			Info(Path.GetFileName(file)+"   ·   "+status.Detail+(status.State<0?" 未覆盖以前的密码。":""));
		}
	}
	// Large assets must not block WinForms paint/UI threads.
	void ReadWithProgress(string path, Action read) {
		// Starts the read on a pool thread and gives it 60 ms. A fast read never shows a dialog. A
		// slower one shows RunProgress, whose work just waits for the read to finish. The finally
		// wait makes sure this method never returns while the read is still running.
		Stop();
		Exception error=null;
		using (ManualResetEvent finished=new ManualResetEvent(false)) {
			ThreadPool.QueueUserWorkItem(_=>{ try { read(); } catch (Exception problem) { error=problem; } finally { finished.Set(); } });
			if (!finished.WaitOne(60,false)) try { RunProgress(this,"读取资源",progress=>{
				// Reading progress is intentionally not fabricated; completion/failure closes this form.
				progress(0,1,Path.GetFileName(path)); finished.WaitOne(); progress(1,1,Path.GetFileName(path));
			}); } finally { finished.WaitOne(); }
		}
		if (error!=null) throw error;
	}
	/// <summary>
	/// Opens a file and keeps asking until it opens or the user cancels. A PakPrompt means a
	/// password is needed or was wrong. The failure is reported when a password had been tried or
	/// the default was rejected. A cancelled prompt throws OperationCanceledException, which
	/// callers such as LoadFile rely on to abort.
	/// </summary>
	List<Cel> ReadInteractive(string path, CurrentFile doc) {
		bool supported=Passwords.Applies(path); bool imported=false; string value=supported?book.Get(path):null;
		while (true) {
			List<Cel> result=null; Passwords status=null;
			// A typed password that differs from the book's entry is marked `imported`, and is
			// remembered persistently only after it opens the file successfully.
			try { ReadWithProgress(path,()=>result=Passwords.Open(path,doc,value,out status)); if (status!=null) { Report(path,status); if (imported && status.State>0) Remember(path,value); } return result;
			} catch (PakPrompt prompt) {
				if (value!=null || prompt.DefaultRejected) Report(path,new Passwords(path,-1,prompt.Message));
				using (var dialog=KeyDialog(path,prompt,out TextBox box,true)) {
					if (dialog.ShowDialog(this)!=DialogResult.OK) throw new OperationCanceledException();
					value=box.Text; imported=value!=book.Get(path); box.Clear();
				}
			}
		}
	}

	/// <summary>
	/// Dirty tracking compares references only, which is why CommitChanges and History snap equal
	/// lists back to `savedFrames`.
	/// </summary>
	bool changed { get { return !ReferenceEquals(data,savedFrames); } }

	/// <summary>
	/// Path to tree-node map for the current tree, cleared and refilled by BuildTree and used by
	/// Report to repaint one row.
	/// </summary>
	readonly Dictionary<string,TreeNode> visibleFiles=new Dictionary<string,TreeNode>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Debounce for the filter box. Each keystroke restarts the 160 ms wait before the tree is
	/// rebuilt.
	/// </summary>
	readonly System.Windows.Forms.Timer filterDelay=new System.Windows.Forms.Timer{Interval=160};
	/// <summary>
	/// File behind the current frames; null for a new, demo or multi-image session.
	/// </summary>
	CurrentFile document;
	readonly PasswordBook book=new PasswordBook(null);
	/// <summary>
	/// Cached password verdicts by path, ignoring case, shown as tree colours and consulted by
	/// SourcePassword and CopyPassword.
	/// </summary>
	readonly Dictionary<string,Passwords> verdicts=new Dictionary<string,Passwords>(StringComparer.OrdinalIgnoreCase);
	Stage stage=new Stage();
	Film film=new Film();
	DirectoryTree tree;
	TextBox search;
	Label name,details,status,stats,refName,mode;
	NumericUpDown xx,yy,delay;
	ComboBox zoom,groupMode;
	TextBox rootPath;
	NumericUpDown columns;
	CheckBox anchor,cross,skip,front;
	Button play; SiteButton site=new SiteButton(); System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer();
	List<string> catalog=new List<string>();
	/// <summary>
	/// `data` is the list being edited and is replaced on each commit. `reference` is the overlay
	/// layer, matched to frames by index modulo its count.
	/// </summary>
	List<Cel> data=new List<Cel>(), reference=new List<Cel>();
	List<List<Cel>> undo=new List<List<Cel>>(), redo=new List<List<Cel>>();
	/// <summary>
	/// `first` is the anchor for Shift range selection. `playIndex` is the position within
	/// `playlist` during playback.
	/// </summary>
	int first, playIndex; int[] playlist=new int[0];
	/// <summary>
	/// `folder` is empty when several roots are open.
	/// </summary>
	string title="未命名", folder="";
	/// <summary>
	/// Baseline list; the document is clean while it is the same object as `data`.
	/// </summary>
	List<Cel> savedFrames;
	Board infoBar;
	Button jump,back,forward,preview;
	CheckBox smoothThumbs,bigThumbs;
	Label frameHeading,columnHint;
	/// <summary>
	/// Document for which the comparison file was last looked up, so SyncComparison searches again
	/// only when the document changes.
	/// </summary>
	CurrentFile comparedDocument;
	string comparisonFile;
	readonly ToolTip thumbHints=new ToolTip();

	public Studio() {
		// Starting with `savedFrames` and `data` as the same list makes the empty startup session
		// clean.
		savedFrames=data;
		Text="渣渣辉资源编辑器   /   离线版  1.6.6"; Font=UI.Font(13,false); BackColor=UI.Line; AutoScaleMode=AutoScaleMode.None;
		StartPosition=FormStartPosition.CenterScreen; MinimumSize=new Size(1024,680);
		// Fits the window into the working area, and maximises it on screens below 1150×790.
		var screen=Screen.PrimaryScreen.WorkingArea; ClientSize=new Size(Math.Min(1490,screen.Width-60),Math.Min(870,screen.Height-85));
		if (screen.Height<790 || screen.Width<1150) WindowState=FormWindowState.Maximized; Icon=Emblem.WindowIcon();
		SuspendLayout();
		var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=3,Margin=Padding.Empty,Padding=Padding.Empty,BackColor=UI.Line};
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,235));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
		// Rows are a 62 px header, a body that fills the rest, and a 30 px footer; a length of 0
		// stands for the percent row.
		foreach (int length in new[]{62,0,30}) layout.RowStyles.Add(new RowStyle(length==0?SizeType.Percent:SizeType.Absolute,length==0?100:length));
		Controls.Add(layout);
		// The left column shrinks to 198 px when the window is narrower than 1058 px.
		layout.Resize+=(s,e)=>layout.ColumnStyles[0].Width=layout.ClientSize.Width<1058?198:235;
		// Margins of 1 px on the right (except the last column) and bottom let the layout's
		// background show through as grid lines.
		Func<int,int,int,int,Color,Board> panel=delegate(int col,int row,int cols,int rows,Color paper){
			var item=new Board{Dock=DockStyle.Fill,Margin=new Padding(0,0,col+cols==2?0:1,1),BackColor=paper};
			layout.Controls.Add(item,col,row); layout.SetColumnSpan(item,cols); layout.SetRowSpan(item,rows); return item;
		};
		var head=panel(0,0,2,1,UI.Dark);
		head.Paint+=(s,e)=>UI.Mark(e.Graphics,12,11,1.25f);
		var identity=UI.Text(head,"渣渣辉资源编辑器",56,12,172,36,true); identity.Font=UI.Font(18,true); identity.ForeColor=Color.White;
		var buttons=new List<Button>();
		Action<string,Action> headButton=delegate(string text,Action click){
			bool primary=text=="批量格式转换" || text=="保存";
			Button item=UI.Btn(head,text,0,13,100,click,primary,35);
			if (!primary){item.BackColor=Color.FromArgb(40,57,82);item.ForeColor=Color.White;item.FlatAppearance.BorderSize=0;item.FlatAppearance.MouseOverBackColor=Color.FromArgb(61,82,112);}
			buttons.Add(item);
		};
		headButton("新建",New); headButton("打开资源",PickRoot); headButton("打开文件",Open); headButton("导入图片",()=>Import(ImportMode.Append));
		headButton("保存",Save); headButton("另存为",SaveAs); headButton("导出图片",Export); headButton("生成 GIF",Gif);
		headButton("批量格式转换",Batch); headButton("使用说明",Help);
		head.Controls.Add(site);
		// Lays out the header buttons in order, with shorter widths and captions below 1240 px,
		// and renames entries 7–9 accordingly. The site button is right-aligned but never placed
		// over the last button.
		Action topLayout=delegate(){
			int width=head.ClientSize.Width; bool compact=width<1240;
			var widths=compact?new[]{46,73,72,72,48,60,72,52,73,46}:new[]{56,81,81,81,64,72,81,81,107,81};
			int at=compact?209:232;
			for(int i=0;i<buttons.Count;i++){var button=buttons[i]; if(i==8) button.Text=compact?"批量转换":"批量格式转换"; if(i==9) button.Text=compact?"帮助":"使用说明"; if(i==7) button.Text=compact?"GIF":"生成 GIF"; button.SetBounds(at,13,widths[i],35); at+=widths[i]+(compact?3:6);}
			int siteWidth=compact?144:152; site.SetBounds(Math.Max(at,width-siteWidth-12),13,siteWidth,35);
		};
		head.Resize+=(s,e)=>topLayout(); topLayout();

		var left=panel(0,1,1,1,Color.White);
		UI.Text(left,"资源目录",12,8,81,29,true).Font=UI.Font(16,true);
		var directoryButton=UI.Btn(left,"选择文件夹",121,8,100,PickRoot,false,29);
		rootPath=UI.Put(left,new TextBox{BorderStyle=BorderStyle.FixedSingle},12,46,209,26);
		// Enter in the path box passes the text, with surrounding quotes removed, to Drop as if it
		// had been dropped.
		rootPath.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;UI.Run(()=>Drop(new[]{rootPath.Text.Trim().Trim('"')}));}};
		UI.Text(left,"筛选",12,79,43,24,false).Font=UI.Font(15,false);
		search=UI.Put(left,new TextBox{BorderStyle=BorderStyle.FixedSingle},56,80,165,26);
		UI.Text(left,"归类",12,113,43,24,false).Font=UI.Font(15,false);
		groupMode=UI.Choice(left,new[]{"按资源用途","按文件类型","按所在目录"},56,113,165,0); groupMode.SelectedIndexChanged+=(s,e)=>BuildTree();
		tree=UI.Put(left,new DirectoryTree(),5,151,224,200);
		rootPath.Font=search.Font=groupMode.Font=directoryButton.Font=UI.Font(15,false);
		var openDir=UI.Btn(left,"导入序列",12,370,105,PickSequence,false,32);
		var passbook=UI.Btn(left,"密码本",124,370,97,ImportBook,false,32);
		// Keeps the tree and the bottom buttons filling the left panel. The two bottom buttons
		// split the width roughly in half.
		left.Resize+=(s,e)=>{int width=left.ClientSize.Width; tree.Height=Math.Max(80,left.Height-205); tree.Width=Math.Max(160,width-10);
			openDir.Top=passbook.Top=left.Height-43; rootPath.Width=Math.Max(144,width-25); openDir.Width=(width-31)/2; passbook.SetBounds(openDir.Right+6,openDir.Top,width-openDir.Right-19,32);
			search.Width=groupMode.Width=Math.Max(108,width-69); directoryButton.Left=width-113;};
		filterDelay.Tick+=(s,e)=>BuildTree();
		// Typing restarts the debounce, while clearing the box rebuilds the tree at once.
		search.TextChanged+=(s,e)=>{filterDelay.Stop();if(search.TextLength>0)filterDelay.Start();else BuildTree();};
		search.Disposed+=(s,e)=>filterDelay.Dispose();
		var passwordMenu=new ContextMenuStrip{Font=Font}; passwordMenu.Items.Add("填写并验证密码",null,(s,e)=>UI.Run(()=>{if(tree.SelectedNode!=null)EditPakEntry(tree.SelectedNode.Tag as string);}));
		passwordMenu.Items.Add("复制密码",null,(s,e)=>UI.Run(()=>{if(tree.SelectedNode!=null)CopyPassword(tree.SelectedNode.Tag as string);}));
		passwordMenu.Items.Add("验证已填密码",null,(s,e)=>UI.Run(()=>{if(tree.SelectedNode!=null)CheckOne(tree.SelectedNode.Tag as string);}));
		passwordMenu.Items.Add("忘记此密码",null,(s,e)=>UI.Run(()=>{if(tree.SelectedNode!=null)ForgetPassword(tree.SelectedNode.Tag as string);}));
		passwordMenu.Items.Add(new ToolStripSeparator()); passwordMenu.Items.Add("导入密码本",null,(s,e)=>UI.Run(ImportBook));
		tree.Disposed+=(s,e)=>passwordMenu.Dispose();
		// A right-click on a password-capable file selects it and opens the password menu. A
		// left-click on a group's label toggles it; clicks on the expander glyph are left to the
		// tree. A single click on a file is deferred with BeginInvoke so loading starts after the
		// click has been processed.
		tree.NodeMouseClick+=(s,e)=>{if(e.Button==MouseButtons.Right && e.Node.Tag is string && Passwords.Applies((string)e.Node.Tag)){tree.SelectedNode=e.Node;passwordMenu.Show(tree,e.Location);return;}
			if(e.Button!=MouseButtons.Left) return;
			if(e.Node.Tag==null){if(e.X>=e.Node.Bounds.Left){if(e.Node.IsExpanded)e.Node.Collapse();else e.Node.Expand();}}
			else if(e.Clicks==1)BeginInvoke((Action)(()=>UI.Run(()=>PickNode(e.Node))));
		};
		tree.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Return)UI.Run(()=>PickNode(tree.SelectedNode));};

		var center=panel(1,1,1,1,UI.Line);
		var split=new SplitContainer{Size=new Size(1200,750),Dock=DockStyle.Fill,SplitterWidth=6,SplitterDistance=785,Panel1MinSize=505,Panel2MinSize=292,BackColor=UI.Line,FixedPanel=FixedPanel.Panel2};
		// When the splitter is stuck at Panel1MinSize, moving it by one and back makes the
		// container lay out its panels again after a resize.
		split.SizeChanged+=(s,e)=>{if(split.Width>=split.Panel1MinSize+split.Panel2MinSize+split.SplitterWidth+1 && split.Panel2.Right!=split.Width && split.SplitterDistance==split.Panel1MinSize){split.SplitterDistance=split.Panel1MinSize+1;split.SplitterDistance=split.Panel1MinSize;}};
		center.Controls.Add(split);
		var editor=new Board{Dock=DockStyle.Fill,BackColor=Color.White}; var filmHost=new Board{Dock=DockStyle.Fill,BackColor=Color.White};
		split.Panel1.Controls.Add(editor); split.Panel2.Controls.Add(filmHost);

		var top=new Board{Dock=DockStyle.Top,Height=46,BackColor=Color.White}; // 顶部面板
		stage.Dock=DockStyle.Fill; editor.Controls.Add(stage); editor.Controls.Add(top);
		UI.Text(top,"背景",10,10,41,24,false);
		var bg=UI.Choice(top,new[]{"深灰","黑色","白色","透明格"},52,10,84,0); bg.SelectedIndexChanged+=(s,e)=>{stage.BackgroundMode=bg.SelectedIndex;stage.Invalidate();};
		cross=UI.Tick(top,"中心线",true,149,9,76); anchor=UI.Tick(top,"按坐标",false,228,9,78);
		cross.CheckedChanged+=(s,e)=>{stage.Cross=cross.Checked;stage.Invalidate();};
		anchor.CheckedChanged+=(s,e)=>{stage.UseOrigin=anchor.Checked;stage.Invalidate();};
		zoom=UI.Choice(top,new[]{"适应窗口","25%","50%","75%","100%","150%","200%","300%","400%","600%","800%"},322,10,91,4);
		// Any entry other than "fit" is parsed as a number, so "150%" gives 150.
		zoom.SelectedIndexChanged+=(s,e)=>{stage.Fit=zoom.SelectedIndex==0;if(!stage.Fit)stage.Zoom=int.Parse(zoom.Text.TrimEnd('%'));stage.Invalidate();};
		UI.Btn(top,"重置视图",423,8,80,()=>{stage.ResetPan();zoom.SelectedIndex=4;},false,29);
		// The wheel moves one step along the list but never below index 1, so it cannot switch to
		// "fit".
		stage.Open=PickRoot; stage.Demo=Demo; stage.WheelZoom=d=>zoom.SelectedIndex=Math.Min(zoom.Items.Count-1,Math.Max(1,zoom.SelectedIndex+Math.Sign(d)));
		// Canvas drags move every selected frame. The checked arithmetic throws on int overflow,
		// and Change rejects results outside the short range.
		stage.MoveFrame=(dx,dy)=>UI.Run(()=>{ anchor.Checked=true; Change((c,i)=>checked(c.At(c.X+dx,c.Y+dy))); });
		AddEditPanel(editor); AddFramePanel(filmHost);
		film.Choose=(i,modifiers)=>SelectFrame(i,modifiers);
		film.Activate=i=>{Stop();film.Active=i;RefreshFrame();};

		var menu=new ContextMenuStrip{Font=Font};
		Action<string,Action> menuItem=(caption,action)=>menu.Items.Add(caption,null,(s,e)=>UI.Run(action));
		menuItem("覆盖图片 · 从当前帧开始",()=>Import(ImportMode.Overwrite));
		menuItem("插入图片 · 在当前帧前",()=>Import(ImportMode.Insert));
		menuItem("覆盖选中帧",()=>Import(ImportMode.Selected));
		menuItem("追加图片到末尾",()=>Import(ImportMode.Append));
		menu.Items.Add(new ToolStripSeparator());
		menuItem("保存当前文件    Ctrl+S",Save);
		menuItem("另存为    Ctrl+Shift+S",SaveAs);
		menuItem("导出图片和坐标",Export);
		menuItem("在当前帧前插入空帧",Insert);
		// Blanks the selected frames but keeps their slots, so later frame numbers stay the same.
		menuItem("置空 · 保留编号",()=>Change((f,i)=>new Cel(0,0,0,0,null,null)));
		menuItem("删除并前移编号",Remove);
		menuItem("按编号选取范围",Range);
		menuItem("动作分组预览",GroupPreview);
		menuItem("导出 GIF 动画",Gif);
		film.ContextMenuStrip=menu;

		var foot=panel(0,2,2,1,UI.Paper);
		status=UI.Text(foot,"就绪",14,2,658,25,false); stats=UI.Text(foot,"",690,2,220,25,false); mode=UI.Text(foot,"",910,2,80,25,false); mode.ForeColor=UI.Blue;
		stats.TextAlign=mode.TextAlign=ContentAlignment.MiddleRight;
		Action layoutStatus=delegate(){
			// The mode label is hidden while empty, and the stats label moves over into its space.
			mode.Visible=mode.Text.Length>0; mode.Left=foot.Width-94;
			stats.Width=245; stats.Left=foot.Width-259-(mode.Text.Length>0?90:0);
			status.Width=Math.Max(1,stats.Left-24);
		};
		foot.Resize+=(s,e)=>layoutStatus(); mode.TextChanged+=(s,e)=>layoutStatus(); layoutStatus();
		// Steps through the playlist and wraps around. Passing the previous frame lets
		// RefreshFrame repaint only the changed area.
		timer.Tick+=(s,e)=>{int previous=film.Active;playIndex=(playIndex+1)%playlist.Length;film.Active=playlist[playIndex];RefreshFrame(previous);};
		delay.ValueChanged+=(s,e)=>timer.Interval=(int)delay.Value;
		AllowDrop=true;
		DragEnter+=(s,e)=>{ if(e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect=DragDropEffects.Copy; };
		// Image files dropped onto a thumbnail are inserted at that frame. Any other drop goes
		// through Drop.
		DragDrop+=(s,e)=>UI.Run(()=>{
			string[] dropped=(string[])e.Data.GetData(DataFormats.FileDrop); if(dropped==null || dropped.Length==0) return;
			int at=film.FrameAt(film.PointToClient(new Point(e.X,e.Y)));
			if(at>=0 && dropped.All(p=>!Directory.Exists(p) && IO.Raster(p))) { ImportFiles(dropped,ImportMode.Insert,at,false); return; }
			Drop(dropped);
		});
		// Closing runs the same save prompt as switching documents, and answering Cancel keeps the
		// window open.
		FormClosing+=(s,e)=>{ if(!LeaveBook()) e.Cancel=true; };
		// The session password book is cleared when the window closes.
		FormClosed+=(s,e)=>{ book.Clear(); timer.Dispose(); };
		BuildTree(); UpdateFilm(0);
		Info("支持拖放资源包或图片文件夹  ·  可粘贴目录回车打开");
		ResumeLayout(true);
	}

	// ── 底栏 ────────────────────────────────────────────────
	void AddEditPanel(Board center) {
		// Builds the fields under the canvas: an info bar with the frame name, document title,
		// reference label and history buttons, and a 3×5 grid of coordinate, image and layer
		// commands.
		var panel=new Board{Dock=DockStyle.Bottom,Height=172,BackColor=Color.White}; center.Controls.Add(panel);
		infoBar=new Board{Dock=DockStyle.Top,Height=44,BackColor=Color.FromArgb(241,246,253)}; panel.Controls.Add(infoBar);
		infoBar.Paint+=(s,e)=>{using(var pen=new Pen(UI.Line))e.Graphics.DrawLine(pen,0,43,infoBar.Width,43);};
		name=UI.Text(infoBar,"尚未选择",0,0,1,30,true); details=UI.Text(infoBar,"—",0,0,1,24,false);
		refName=UI.Text(infoBar,"未加载参照物",0,0,1,24,false); refName.ForeColor=UI.Blue;
		Func<string,Action,Button> actionButton=(caption,action)=>UI.Btn(infoBar,caption,0,0,1,action,false,29);
		jump=actionButton("跳转",Jump); back=actionButton("撤销",()=>History(false)); forward=actionButton("重做",()=>History(true));
		preview=actionButton("分组预览",GroupPreview);
		foreach (Button b in new[]{jump,back,forward,preview}) b.BackColor=Color.White;
		infoBar.Resize+=(s,e)=>ArrangeInfo();

		var labels=new Label[3]; for(int i=0;i<3;i++) labels[i]=UI.Text(panel,new[]{"坐标","图像","图层"}[i],0,0,1,24,false);
		var lx=UI.Text(panel,"X",0,0,18,24,false); var ly=UI.Text(panel,"Y",0,0,18,24,false);
		xx=UI.Num(panel,0,short.MinValue,short.MaxValue,0,0,76); yy=UI.Num(panel,0,short.MinValue,short.MaxValue,0,0,76);
		// Sets every selected frame to the absolute X and Y entered.
		var apply=UI.Btn(panel,"应用坐标",0,0,1,()=>{int x=(int)xx.Value,y=(int)yy.Value;anchor.Checked=true;Change((f,i)=>f.At(x,y));},true,31);
		Func<string,Action,Button> bottomButton=(caption,action)=>UI.Btn(panel,caption,0,0,1,action,false,31);
		front=UI.Tick(panel,"参照前置",false,0,0,92);
		front.CheckedChanged+=(s,e)=>{stage.Behind=!front.Checked;stage.Invalidate();};
		var cells=new Control[3,5];
		cells[0,0]=xx;cells[0,1]=yy;cells[0,2]=apply;cells[0,3]=bottomButton("相对偏移",Offset);cells[0,4]=bottomButton("统一画布",PadFrames);
		cells[1,0]=bottomButton("裁透明边",()=>Change((f,i)=>f.Trim(false)));cells[1,1]=bottomButton("裁黑边",()=>Change((f,i)=>f.Trim(true)));cells[1,2]=bottomButton("等比缩放",ScaleFrames);cells[1,3]=bottomButton("纯黑透明",()=>Change((f,i)=>f.ColorKey()));cells[1,4]=bottomButton("水平翻转",()=>Change((f,i)=>f.Flip()));
		cells[2,0]=bottomButton("导入参照",Reference);cells[2,1]=bottomButton("清除参照",ClearReference);cells[2,2]=front;cells[2,3]=bottomButton("合并图层",Merge);cells[2,4]=bottomButton("生成影子",Shadow);
		refName.TextChanged+=(s,e)=>{refName.TextAlign=ContentAlignment.MiddleLeft;ArrangeInfo();};
		// Splits the panel width into five equal cells after the row labels. At width 600: side
		// 15, gap 6, label space 63, cellsWidth 528, so column 0 runs from 63 to 162 and is 99 px
		// wide. Row labels are hidden below 590 px.
		Action arrange=()=>{
			int width=panel.ClientSize.Width, side=width>=590?15:10, gap=width>=650?10:6;
			int letter=side+(width>=590?48:0), cellsWidth=width-side-letter+gap;
			for(int row=0;row<3;row++){int y=54+row*39; labels[row].Visible=width>=590; labels[row].SetBounds(side,y,44,31);
			for(int col=0;col<5;col++){int left=letter+cellsWidth*col/5,right=letter+cellsWidth*(col+1)/5-gap;int cell=Math.Max(10,right-left);Control item=cells[row,col];
				// The X and Y fields share their cell with an 18 px axis letter. The "reference in
				// front" box is centred and no wider than 86 px.
				if(item==xx || item==yy){Label axis=col==0?lx:ly;axis.SetBounds(left,y,18,31);item.SetBounds(left+18,y+(31-item.Height)/2,Math.Max(10,cell-18),item.Height);}
				else if(item==front){int boxWidth=Math.Min(cell,86);item.SetBounds(left+(cell-boxWidth)/2,y,boxWidth,31);}
				else item.SetBounds(left,y,cell,31);
			}}
			ArrangeInfo();};
		panel.Resize+=(s,e)=>arrange(); arrange();
	}

	/// <summary>
	/// Finds the large companion of a small-item package. The name must be "DnItems" followed only
	/// by digits; with no digits the loop does nothing, so "DnItems" maps to "Items". The companion
	/// and, if the format has one, its paired index file must both exist.
	/// </summary>
	static string FindComparison(string path) {
		string name=Path.GetFileNameWithoutExtension(path);
		if (!name.StartsWith("DnItems",StringComparison.OrdinalIgnoreCase)) return null;
		for(int i=7;i<name.Length;i++) if(!Char.IsDigit(name[i])) return null;
		// Documented companion naming: DnItems00 -> Items00, DnItems000 -> Items000.
		string result=Path.Combine(Path.GetDirectoryName(path),name.Substring(2)+Path.GetExtension(path));
		string pairedImage=Pack.Pair(result);
		return File.Exists(result) && (pairedImage==null || File.Exists(pairedImage)) ? result : null;
	}
	/// <summary>
	/// Looks for the companion file only when the document object changes. While there are unsaved
	/// edits the comparison option is switched off and disabled, because the saved companion would
	/// no longer match.
	/// </summary>
	void SyncComparison() {
		if (bigThumbs==null) return;
		if (!ReferenceEquals(comparedDocument,document)) {
			bigThumbs.Checked=false; comparedDocument=document;
			comparisonFile=document==null?null:FindComparison(document.FileName);
			bigThumbs.Visible=comparisonFile!=null;
			if (comparisonFile!=null) thumbHints.SetToolTip(bigThumbs,"按帧号对照 "+Path.GetFileName(comparisonFile)+"。带“大”标的缩略图仅供对照。");
			LayoutThumbOptions();
		}
		if (changed && bigThumbs.Checked) bigThumbs.Checked=false;
		bigThumbs.Enabled=!changed;
	}
	// “大图对照”约 88 像素，窄窗口时不得压到非等宽列数提示之上。
	void LayoutThumbOptions() {
		// The hint starts after the comparison box when that box is visible. It is hidden with
		// less than 94 px of room and shortened below 142 px.
		int width=columnHint.Parent.ClientSize.Width;
		int left=comparisonFile==null?203:299;
		columnHint.Visible=width-left>=94;
		columnHint.Text=width-left>=142?"Ctrl + 滚轮调列数":"Ctrl + 滚轮";
		columnHint.SetBounds(left,115,Math.Max(1,width-left-10),28);
	}
	void ShowComparison(List<Cel> other) {
		// Counts must match, because thumbnails are paired by frame number.
		if (other.Count!=data.Count) throw new InvalidDataException("大小图包帧数不同，已保留原图预览。");
		film.Comparison=other; frameHeading.Text="大图对照"; frameHeading.ForeColor=UI.Blue;
		bigThumbs.Checked=true; Info("带“大”标的缩略图来自 "+Path.GetFileName(comparisonFile)+" 的同编号帧。画布和编辑仍使用 "+title+"。");
	}
	/// <summary>
	/// The finally block unchecks the box whenever no comparison list ended up loaded, for example
	/// after a failed or cancelled read. That change raises CheckedChanged again, and this time the
	/// unchecked branch runs.
	/// </summary>
	void ToggleComparison() {
		try {
			if (!bigThumbs.Checked) { film.Comparison=null; frameHeading.Text="帧列表"; frameHeading.ForeColor=UI.Ink; return; }
			if (changed || comparisonFile==null) return;
			if (film.Comparison==null) ShowComparison(ReadInteractive(comparisonFile,null));
		} finally { if (film.Comparison==null) bigThumbs.Checked=false; }
	}
	void AddFramePanel(Board lower) {
		var bar=new Board{Dock=DockStyle.Top,Height=148,BackColor=Color.White}; film.Dock=DockStyle.Fill; lower.Controls.Add(film); lower.Controls.Add(bar);
		frameHeading=UI.Text(bar,"帧列表",10,6,60,30,true); var countLabel=UI.Text(bar,"列数",0,0,36,24,false);
		columns=UI.Num(bar,4,2,8,0,0,52);
		columns.ValueChanged+=(s,e)=>{film.Columns=(int)columns.Value;film.Reveal(-1);};
		// Ctrl+wheel steps the column count and keeps it within the box's range of 2–8.
		film.ChangeColumns=delta=>columns.Value=Math.Max(columns.Minimum,Math.Min(columns.Maximum,columns.Value+delta));
		Func<string,Action,Button> button=(caption,action)=>UI.Btn(bar,caption,0,0,1,action,false,29);
		var range=button("选范围",Range); var go=button("跳转",Jump); play=UI.Btn(bar,"播放",0,0,1,Play,true,29);
		var timing=UI.Text(bar,"间隔",0,0,36,24,false); delay=UI.Num(bar,100,20,5000,0,0,65); var ms=UI.Text(bar,"ms",0,0,27,24,false);
		skip=UI.Tick(bar,"跳空帧",true,0,0,78);
		var actions=new[]{button("全选",SelectAll),button("覆盖",()=>Import(ImportMode.Overwrite)),button("插入",()=>Import(ImportMode.Insert)),button("置空",()=>Change((f,i)=>new Cel(0,0,0,0,null,null))),button("删除",Remove),button("插空",Insert)};
		var dark=UI.Tick(bar,"深底",true,0,0,62); var trim=UI.Tick(bar,"去留白",true,0,0,78);
		smoothThumbs=UI.Tick(bar,"平滑",true,133,115,60);
		bigThumbs=UI.Tick(bar,"大图对照",false,193,115,92); bigThumbs.Visible=false;
		columnHint=UI.Text(bar,"Ctrl + 滚轮调列数",0,0,146,24,false); columnHint.TextAlign=ContentAlignment.MiddleRight;
		smoothThumbs.CheckedChanged+=(s,e)=>{film.Smooth=smoothThumbs.Checked;film.ClearCache();film.Invalidate();};
		bigThumbs.CheckedChanged+=(s,e)=>UI.Run(ToggleComparison);
		thumbHints.SetToolTip(smoothThumbs,"平滑小图轮廓，最多放大至 2 倍。取消勾选后，小图按原尺寸显示。");
		thumbHints.SetToolTip(columns,"按住 Ctrl 滚动鼠标滚轮可调整列数。");
		bar.Disposed+=(s,e)=>thumbHints.Dispose();
		dark.CheckedChanged+=(s,e)=>{film.Dark=dark.Checked;film.Invalidate();};
		trim.CheckedChanged+=(s,e)=>{film.Trim=trim.Checked;film.ClearCache();film.Invalidate();};
		bar.Paint+=(sender,e)=>{using(var pen=new Pen(UI.Line))e.Graphics.DrawLine(pen,0,bar.Height-1,bar.Width,bar.Height-1);};
		// Scales the film-strip toolbar to its width. Buttons are 54–94 px wide, the six action
		// buttons split the row evenly, and the captions shorten as the bar narrows.
		Action arrange=()=>{int width=bar.ClientSize.Width,side=10;
			int gap=width<340?4:7;
			int rowWidth=width-side*2+gap,each=Math.Max(54,Math.Min(94,rowWidth/5-gap));
			int right=width-side;
			frameHeading.SetBounds(side,6,63,30); go.SetBounds(right-each,7,each,29); range.SetBounds(go.Left-gap-each,7,each,29);
			int middle=(frameHeading.Right+range.Left)/2; countLabel.SetBounds(middle-47,7,38,29); columns.SetBounds(middle-9,9,48,25);
			play.SetBounds(side,44,each,29); skip.SetBounds(right-74,45,76,27); middle=(play.Right+skip.Left)/2;
			timing.SetBounds(middle-63,44,37,29); delay.SetBounds(middle-27,46,64,25); ms.SetBounds(middle+38,44,31,29);
			int n=actions.Length;
			for(int i=0;i<n;i++){int a=side+rowWidth*i/n,b=side+rowWidth*(i+1)/n-gap;actions[i].SetBounds(a,81,Math.Max(1,b-a),29);}
			range.Text=width<351?"范围":"选范围"; go.Text=width>=360?"跳转编号":"跳转"; actions[5].Text=width>=430?"插空帧":"插空"; actions[1].Text=width>=512?"覆盖图片":"覆盖"; actions[2].Text=width>=512?"插入图片":"插入";
			int x=width<320?6:side; dark.SetBounds(x,115,60,28); trim.SetBounds(x+60,115,73,28);
			smoothThumbs.SetBounds(x+133,115,59,28); bigThumbs.SetBounds(x+192,115,90,28);
			LayoutThumbOptions();};
		bar.Resize+=(s,e)=>arrange(); arrange();
	}

	/// <summary>
	/// Global shortcuts are handled first. After that, keys go to the focused control while a text
	/// or number field is focused, so typing and editing are not taken over. The arrow keys then
	/// move the active frame by one, or by one row of `film.Columns`, and modifiers extend the
	/// selection as with the mouse.
	/// </summary>
	protected override bool ProcessCmdKey(ref Message msg,Keys keys) {
		if (keys==(Keys.O|Keys.Control)) { UI.Run(PickRoot); return true; }
		if (keys==(Keys.S|Keys.Shift|Keys.Control)) { UI.Run(SaveAs); return true; }
		if (keys==(Keys.S|Keys.Control)) { UI.Run(Save); return true; }
		if (keys==(Keys.G|Keys.Control)) { UI.Run(Jump); return true; }
		if (keys==(Keys.Z|Keys.Control)) { UI.Run(()=>History(false)); return true; }
		if (keys==(Keys.Y|Keys.Control)) { UI.Run(()=>History(true)); return true; }
		if (rootPath.Focused || columns.ContainsFocus || search.Focused || xx.ContainsFocus || yy.ContainsFocus || delay.ContainsFocus) return base.ProcessCmdKey(ref msg,keys);
		if (keys==(Keys.A|Keys.Control)) { UI.Run(SelectAll); return true; }
		if (site.Focused && keys==Keys.Space) { site.PerformClick(); return true; }
		if (keys==Keys.Space) { UI.Run(Play); return true; }
		if (keys==Keys.Delete) { UI.Run(Remove); return true; }
		// The tree and combo boxes keep Up and Down for themselves. SelectFrame ignores positions
		// out of range, so arrow keys at either end do nothing.
		if ((keys&Keys.KeyCode)==Keys.Up || (keys&Keys.KeyCode)==Keys.Down) { if(tree.Focused||zoom.Focused||groupMode.Focused) return base.ProcessCmdKey(ref msg,keys); SelectFrame(film.Active+((keys&Keys.KeyCode)==Keys.Down?film.Columns:-film.Columns),keys&Keys.Modifiers); return true; }
		if ((keys&Keys.KeyCode)==Keys.Left || (keys&Keys.KeyCode)==Keys.Right) { SelectFrame(film.Active+((keys&Keys.KeyCode)==Keys.Right?1:-1),keys&Keys.Modifiers); return true; }
		return base.ProcessCmdKey(ref msg,keys);
	}

	// 图像信息栏中的次要按钮在空白客户区定位。
	void ArrangeInfo() {
		// It can run from Resize before all of its controls exist, hence the null guard.
		if (infoBar==null || preview==null) return;
		int width=infoBar.ClientSize.Width, side=width>=590?15:10, gap=width>=670?64:51;
		int right=width-side;
		foreach (Button item in new[]{preview,forward,back,jump}){
			int itemWidth=item==preview?gap+28:gap;
			right-=itemWidth;
			item.SetBounds(right,7,itemWidth,29);
			right-=6;
		}
		// The frame name gets its measured width, limited to what is left after the buttons. The
		// rest goes to the details and reference labels.
		int nameWidth=Math.Min(right-side-5,TextRenderer.MeasureText(name.Text,name.Font).Width+8);
		name.SetBounds(side,6,Math.Max(30,nameWidth),30);
		int left=name.Right+4,span=Math.Max(1,right-left-4);
		// The reference label takes the whole remaining span when it is narrower than 245 px and
		// half otherwise. The details label is hidden when 36 px or less is left for it.
		bool withRef=reference.Count>0; int referenceWidth=withRef?(span<245?span:span/2):0;
		details.Visible=span-referenceWidth>36;
		details.SetBounds(left,7,Math.Max(1,span-referenceWidth-2),28);
		refName.Visible=withRef;
		refName.SetBounds(left+span-referenceWidth,7,Math.Max(1,referenceWidth),28);
	}

	/// <summary>
	/// Shows the active frame on the canvas and in the fields. With `previous` set, only the union
	/// of the old and new playback bounds is repainted, which keeps playback cheap; otherwise the
	/// whole canvas is. The frame caches are released when their lists are empty. A preview error
	/// stops playback and shows a note instead of throwing.
	/// </summary>
	void RefreshFrame(int previous=-1) {
		Rectangle oldScene=previous<0?stage.ClientRectangle:stage.PlaybackBounds();
		SyncComparison();
		int i=film.Active;
		stage.Frame=stage.Reference=null; stage.Note="";
		if (reference.Count==0) stage.referenceFrames.Dispose();
		if (data.Count==0) stage.mainFrames.Dispose();
		if (i>=0 && i<data.Count) {
			var frame=data[i]; stage.X=frame.X; stage.Y=frame.Y;
			name.Text="# "+i.ToString("D5")+"    "+(frame.Empty?"空帧":frame.W+" × "+frame.H+" px");
			details.Text=title;
			// Clamped to the numeric boxes' range, since frame coordinates can be wider than the
			// short range they allow.
			xx.Value=Math.Max(short.MinValue,Math.Min(short.MaxValue,frame.X)); yy.Value=Math.Max(short.MinValue,Math.Min(short.MaxValue,frame.Y));
			try {
			stage.Frame=stage.mainFrames.Get(data,frame);
			if (frame.Empty) stage.Note="空帧  ·  "+i;
			if (reference.Count>0) { var reference=this.reference[i%this.reference.Count];stage.RX=reference.X;stage.RY=reference.Y;stage.Reference=stage.referenceFrames.Get(this.reference,reference); }
			} catch (Exception problem) { Stop(); stage.Note="无法预览此帧"; Info(problem.Message); }
		} else { name.Text="尚未选择"; details.Text="—"; xx.Value=yy.Value=0; }
		ArrangeInfo();
		film.Reveal(previous);
		Rectangle newScene=stage.PlaybackBounds();
		Rectangle damaged=Rectangle.Union(oldScene,newScene); damaged.Intersect(stage.ClientRectangle);
		if (damaged.Width>0 && damaged.Height>0) stage.Invalidate(damaged);
		stats.Text="共 "+data.Count+" 帧     已选 "+film.Selected.Count+" 帧";
		// A leading "* " in the title marks unsaved changes.
		Text=(changed?"* ":"")+title+"  ·  渣渣辉资源编辑器    1.6.6  ·  老服务器版";
	}

	/// <summary>
	/// Plain selection makes `i` the new range anchor. Shift selects from the anchor to `i`, and
	/// with Ctrl as well the range is added to the existing selection. Ctrl on an already selected
	/// frame, when more than one is selected, deselects it and moves the active frame to the lowest
	/// selected index. A plain move from a single selection passes the old frame so only the
	/// changed area is repainted.
	/// </summary>
	void SelectFrame(int i, Keys modifiers) {
		if (i<0 || i>=data.Count) return; Stop();
		int wasSingle=(int)modifiers==0 && film.Selected.Count==1 && film.Selected.Contains(film.Active)?film.Active:-1;
		// 连续选取从上一次未按住 Shift 点击的帧开始。
		if ((modifiers&Keys.Shift)!=0) { if((modifiers&Keys.Control)==0)film.Selected.Clear();for(int n=Math.Min(first,i);n<=Math.Max(first,i);n++)film.Selected.Add(n); }
		else { first=i; if((modifiers&Keys.Control)==0) film.Selected.Clear(); if(film.Selected.Contains(i) && film.Selected.Count>1) { film.Selected.Remove(i); i=film.Selected.Min; } else film.Selected.Add(i); }
		film.Active=i; RefreshFrame(wasSingle);
	}
	void SelectAll() { Need(); Stop(); film.Selected=new SortedSet<int>(Enumerable.Range(0,data.Count)); RefreshFrame(); }
	/// <summary>
	/// Jumps to a frame by number; the dialog limits input to 0 through Count-1.
	/// </summary>
	void Jump() { Need(); int? target=UI.Number("跳转帧编号  ·  从 0 开始",film.Active,0,data.Count-1); if(target!=null) SelectFrame(target.Value,Keys.None); }
	void Range() {
		Need();
		using (var dialog=UI.Dialog("选择连续帧",150,400)) {
			UI.Text(dialog,"起始编号",22,25,73,24,false); var start=UI.Num(dialog,film.Active,0,data.Count-1,100,25,85);
			UI.Text(dialog,"结束编号",207,25,74,24,false); var end=UI.Num(dialog,data.Count-1,0,data.Count-1,286,25,87);
			// The plain selection sets the anchor, and the Shift selection then extends the range
			// to the end frame.
			if (UI.Ask(dialog,"确定")) { SelectFrame((int)start.Value,Keys.None); SelectFrame((int)end.Value,Keys.Shift); }
		}
	}

	/// <summary>
	/// Toggles playback. The playlist is the selection, or all frames when only one is selected,
	/// with empty frames removed when "skip empty" is ticked. Playback starts at the active frame
	/// when it is in the list and at the first entry otherwise, because IndexOf returns -1 for a
	/// missing frame.
	/// </summary>
	void Play() {
		if (timer.Enabled) { Stop(); RefreshFrame(); return; }
		playlist=OutputFrames().Where(i=>!skip.Checked || !data[i].Empty).ToArray();
		if (playlist.Length==0) throw new InvalidOperationException("选区内没有可播放的图片。");
		anchor.Checked=true;
		playIndex=Math.Max(0,Array.IndexOf(playlist,film.Active));
		film.Active=playlist[playIndex]; RefreshFrame(); timer.Interval=(int)delay.Value; timer.Start(); play.Text="暂停";
	}

	int[] Selected() { Need(); return film.Selected.ToArray(); }
	// 多选时 GIF/导出只覆盖选区，单选时沿用“整个选中的包”的行为。
	int[] OutputFrames() { Need(); return film.Selected.Count>1 ? Selected() : Enumerable.Range(0,data.Count).ToArray(); }
	/// <summary>
	/// Rebinds the strip to `data` and selects one frame, clamped into range. On an empty list the
	/// active frame and the anchor are -1 and nothing is selected.
	/// </summary>
	void UpdateFilm(int index) {
		film.Items=data; film.Selected.Clear(); film.ClearCache(); film.Active=first=data.Count==0?-1:Math.Max(0,Math.Min(index,data.Count-1));
		if (film.Active>=0) film.Selected.Add(film.Active); RefreshFrame();
	}
	/// <summary>
	/// Most commands call this, so Selected and OutputFrames also throw on an empty list.
	/// </summary>
	void Need() { if (data.Count==0) throw new InvalidOperationException("请先打开资源包或导入图片。"); }
	void Stop() { timer.Stop(); play.Text="播放"; }
	void Info(string s) { status.Text=s; }
}

}
