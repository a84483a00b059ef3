/*
 * A modal dialog that turns added files, folders and password-list files into a conversion queue,
 * checks source passwords, and collects the target options. Add normalises paths into Inputs and
 * imports any password books. When the inputs change, ExpandQueue rebuilds the queue through Jobs,
 * minus the excluded paths, and ShowRows redraws the list and button state. Verify decides which
 * rows receive a typed key, then RunChecks tries a typed, imported or remembered key on each job
 * and records the keys that pass in the PasswordBook. Start works only when every job is ready and
 * the key box is empty, and Approve snapshots the queue into Approved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SoldaLin
{
    sealed class BatchPanel : Form
    {
        readonly ListView source;
        readonly TextBox inputKey;
        readonly CheckBox onlyProblems;
        readonly Button start, verify;
        readonly Label note, state;
        readonly TextBox output;
        readonly ComboBox format;
        readonly NumericUpDown scale;
        readonly CheckBox crop, asFrames;
        readonly Label total;
        readonly OutputPassword password;
        public static readonly string[] Images = { "PNG 序列 + 坐标", "BMP 序列 + 坐标", "JPG 序列 + 坐标", "TIFF 序列 + 坐标", "GIF 动画", "UIB 界面图 · BMP 序列", "MMAP 小地图 · 8 位序列" };
        /// <summary>
        /// Holds seven entries, the same count as Images, listed in the same order.
        /// </summary>
        public static readonly string[] Exts = { ".png", ".bmp", ".jpg", ".tif", ".gif", ".uib", ".mmap" };
        /// <summary>
        /// Depends on the selected format, so reading it after the format changes can give a
        /// different value.
        /// </summary>
        public string CustomPassword { get { return password.Value(Code); } }
        // 目标格式与编码选项直接读这些控件。
        public int Code { get { return format.SelectedIndex; } }
        /// <summary>
        /// Trims spaces and then surrounding quotes, so a pasted "C:\out" becomes C:\out. It is
        /// empty when the box is blank, which makes the start button prompt for a folder.
        /// </summary>
        public string Destination { get { return output.Text.Trim().Trim('"'); } }
        /// <summary>
        /// The scale control ranges from 1 to 1000 percent, so this gives 0.01 to 10; for example,
        /// 250 gives 2.5.
        /// </summary>
        public double Factor { get { return (double)scale.Value / 100; } }
        public bool Crop { get { return crop.Checked; } }
        public bool FolderImages { get { return asFrames.Checked; } }
        /// <summary>
        /// Full paths of added folders and main files, kept free of case-insensitive duplicates;
        /// every queue rebuild starts from this list.
        /// </summary>
        public readonly List<string> Inputs = new List<string>();

        readonly PasswordBook keys;
        readonly IEnumerable<string> catalog;
        readonly List<BatchJob> queue = new List<BatchJob>();
        /// <summary>
        /// Paths the user removed from the list. They stay hidden across rescans until the same
        /// path, or a folder above it, is added again.
        /// </summary>
        readonly List<string> excluded = new List<string>();
        /// <summary>
        /// True while code repopulates or selects list items, so the selection handler does not
        /// clear the key box or overwrite the note.
        /// </summary>
        bool rebuilding;
        /// <summary>
        /// Running total of records imported from every book added so far; it appears in the note
        /// when there is no queue to verify.
        /// </summary>
        int imported;
        /// <summary>
        /// Set by a book import so the next RunChecks tries imported keys before remembered ones;
        /// RunChecks clears it after a successful run.
        /// </summary>
        bool useImport;

        public BatchPanel(string root, IEnumerable<string> catalog, PasswordBook book = null)
        {
            // Falls back to an empty book so keys is never null.
            keys = book ?? new PasswordBook(null);
            this.catalog = catalog;
            Text = "批量格式转换";
            ClientSize = new Size(766, 640);
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ShowIcon = false;
            MaximizeBox = MinimizeBox = false;
            BackColor = Color.White;
            Font = UI.Font(13, false);
            AllowDrop = true;

            UI.Text(this, "待转换资源", 20, 12, 115, 32, true);
            UI.Btn(this, "添加文件", 145, 12, 103, () => Add(UI.Files(true, false)));
            UI.Btn(this, "添加文件夹", 255, 12, 117, () => Add(new[] { UI.PickFolder("选择要转换的目录") }));
            // Adds the given root folder when there is one; otherwise it adds every catalog entry.
            UI.Btn(this, "当前目录", 379, 12, 108, () => { if (root != "") Add(new[] { root }); else Add(catalog.ToArray()); });
            UI.Btn(this, "移除选中", 494, 12, 115, Remove);
            UI.Btn(this, "清空", 616, 12, 130, ClearQueue);

            source = UI.Put(this, new ListView
            {
                BorderStyle = BorderStyle.FixedSingle,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                ShowItemToolTips = true,
                BackColor = Color.White,
                ForeColor = UI.Ink,
            }, 20, 55, 726, 155);
            source.Columns.Add("源文件", 246);
            source.Columns.Add("密码验证", 118);
            source.Columns.Add("所在目录", 337);
            total = UI.Text(this, "", 20, 212, 558, 30, true);
            onlyProblems = UI.Tick(this, "只看未通过", false, 614, 215, 130);
            // Clears any typed key, because a non-empty key box blocks CanStart, then redraws the
            // list with or without the ready rows.
            onlyProblems.CheckedChanged += (s, e) => { inputKey.Clear(); ShowRows(); };

            UI.Text(this, "源密码", 20, 251, 87, 30, true);
            inputKey = UI.Put(this, new TextBox { PasswordChar = '*', MaxLength = 1024 },
                114, 254, 260, 28);
            var reveal = UI.Tick(this, "显示", false, 387, 251, 70);
            reveal.CheckedChanged += (s, e) => { inputKey.PasswordChar = reveal.Checked ? '\0' : '*'; };
            UI.Btn(this, "导入密码本", 471, 250, 134, ChooseBook);
            verify = UI.Btn(this, "验证密码", 613, 250, 133, Verify, true);
            note = UI.Text(this, "选中文件后填写源密码，留空时按文件匹配已记住的密码或密码本。", 20, 284, 726, 29);
            UI.Put(this, new Panel { BackColor = UI.Line }, 20, 319, 726, 1);

            UI.Text(this, "目标格式", 20, 334, 90, 28, true);
            format = Conversion.Choice(this, Conversion.Targets, 114, 334, 326, 3);
            format.MaxDropDownItems = 5;
            UI.Text(this, "缩放 %", 473, 334, 70, 24);
            scale = UI.Num(this, 100, 1, 1000, 547, 334, 85);
            crop = UI.Tick(this, "裁剪透明边并修正坐标", false, 473, 368, 253);
            asFrames = UI.Tick(this, "把每个图片目录的序列合并成一个资源包", false, 20, 368, 442);
            var sampling = UI.Text(this, "无损放大", 645, 334, 101, 25);
            sampling.ForeColor = UI.Blue;
            // For example, 100 reads as lossless, 300 as lossless 3 times, and 150 as smooth
            // scaling at 150%.
            scale.ValueChanged += (s, e) => sampling.Text = scale.Value == 100 ? "无损放大"
                : scale.Value % 100 == 0 ? "无损放大 " + scale.Value / 100 + " 倍" : "平滑缩放 " + scale.Value + "%";
            password = new OutputPassword(this, 20, 406, 726, true);
            // Occupies the same spot as the output password row and is shown only for format index
            // 3 and above.
            var publicTarget = UI.Text(this, "", 20, 406, 726, 29); publicTarget.BackColor = UI.Pale;
            UI.Text(this, "输出目录", 20, 451, 90, 29, true);
            output = UI.Put(this, new TextBox(), 114, 453, 523, 29);
            UI.Btn(this, "浏览…", 645, 449, 101, () => { var f = UI.PickFolder("选择输出目录"); if (f != null) output.Text = f; });
            var hint = UI.Text(this, "", 20, 488, 726, 55);
            // Runs once here so the hint, password row and notice match the default format before
            // the user changes anything.
            Action explain = () => { hint.Text = Conversion.Hints[Code]; password.Show(Code);
                publicTarget.Visible = Code >= 3;
                publicTarget.Text = Code == 3 ? "  WZL 与 WZX 会保存在同一目录。" : "  GIF 的播放间隔取自主窗口。"; };
            format.SelectedIndexChanged += (s, e) => explain();
            explain();

            UI.Put(this, new Panel { BackColor = UI.Line }, 20, 553, 726, 1);
            state = UI.Text(this, "", 20, 576, 458, 36, true);
            CancelButton = UI.Btn(this, "取消", 495, 576, 106, () => Close(), false, 36);
            start = UI.Btn(this, "开始转换", 613, 576, 133, () =>
            {
                // Bails out quietly if the queue is not ready or the output password is invalid.
                // Only then does it prompt for a missing folder, reject a folder that does not
                // exist, and let Approve close the dialog with OK.
                if (!CanStart || !password.Valid(Code)) return;
                if (Destination == "") { var f = UI.PickFolder("选择输出目录"); if (f == null) return; output.Text = f; }
                if (!Directory.Exists(Destination)) throw new DirectoryNotFoundException("输出目录不存在。");
                if (Approve()) DialogResult = DialogResult.OK;
            }, true, 36);
            inputKey.TextChanged += (s, e) => UpdateButtons();
            // Merging folders changes the jobs from single files to directories, so the whole
            // queue is rescanned.
            asFrames.CheckedChanged += (s, e) => UI.Run(ExpandQueue);
            SourceMenu();
            DragEnter += CanDrop;
            DragDrop += Receive;
            source.AllowDrop = true;
            source.DragEnter += CanDrop;
            source.DragDrop += Receive;
            output.AllowDrop = true;
            output.DragEnter += CanDrop;
            output.DragDrop += (s, e) =>
            {
                string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Dropping exactly one folder here sets the output directory; any other drop is
                // treated as new sources.
                if (paths != null && paths.Length == 1 && Directory.Exists(paths[0])) output.Text = paths[0];
                else UI.Run(() => Add(paths));
            };
            source.KeyDown += (s, e) =>
            {
                // Delete removes the selected rows. Ctrl+A selects every row and suppresses the
                // key press.
                if (e.KeyCode == Keys.Delete) Remove();
                else if (e.Control && e.KeyCode == Keys.A) { e.SuppressKeyPress = true; SelectRows(); }
            };
            ShowRows();
        }

        void CanDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
        }

        void Receive(object sender, DragEventArgs e)
        {
            UI.Run(() => Add((string[])e.Data.GetData(DataFormats.FileDrop)));
        }

        /// 输入归一化为主文件，按完整路径去重并稳定排序，输出目录镜像源相对路径。
        internal static List<BatchJob> Jobs(string[] inputs, bool combine)
        {
            // Case-insensitive set shared across all inputs, so a file reached through two inputs
            // yields only one job.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<BatchJob>();
            foreach (string item in inputs)
            {
                bool folder = Directory.Exists(item);
                // With several inputs, each folder's name becomes an output subfolder so their
                // results do not mix. A drive root has a name containing a colon, so it is
                // replaced by a label built from its first letter.
                string prefix = folder && inputs.Length > 1 ? new DirectoryInfo(item).Name : "";
                if (prefix.Contains(":")) prefix = "卷" + prefix[0];
                // In merge mode, a folder yields one job per distinct directory that holds scanned
                // files; otherwise it yields one job per scanned file. A plain path is reduced to
                // its main pack file.
                var found = folder
                    ? combine ? IO.Scan(item, true).Select(Path.GetDirectoryName).Distinct(StringComparer.OrdinalIgnoreCase)
                              : IO.Scan(item, false)
                    : (IEnumerable<string>)new[] { Pack.MainFile(item) };
                foreach (string file in found.OrderBy(IO.Natural, StringComparer.OrdinalIgnoreCase))
                {
                    if (!seen.Add(file)) continue;
                    string relative = folder ? file.Substring(item.Length).TrimStart('\\', '/') : "";
                    string inside = !string.IsNullOrEmpty(relative) ? Path.GetDirectoryName(relative) ?? "" : "";
                    result.Add(new BatchJob(file, Path.Combine(prefix, inside)));
                }
            }
            return result;
        }

        /// 最近一次由 Approve 采纳的队列。
        internal List<BatchJob> Approved { get; private set; }
        /// <summary>
        /// A typed but unverified key blocks starting, as do an empty queue and any job that is not
        /// ready.
        /// </summary>
        internal bool CanStart { get { return queue.Count > 0 && queue.All(j => j.Ready) && inputKey.Text.Length == 0; } }
        internal IList<BatchJob> Rows { get { return queue.AsReadOnly(); } }

        void SourceMenu()
        {
            var menu = new ContextMenuStrip { Font = Font };
            menu.Items.Add("填写源密码", null, (s, e) => FocusKey());
            menu.Items.Add("验证密码", null, (s, e) => UI.Run(Verify));
            // Works only for exactly one selected row whose key passed and whose file is unchanged
            // since the check.
            menu.Items.Add("复制已验证密码", null, (s, e) => UI.Run(() =>
            {
                if (source.SelectedItems.Count != 1)
                    throw new InvalidOperationException("请选择一个已通过验证的文件。");
                var row = (BatchJob)source.SelectedItems[0].Tag;
                if (!row.Verified || !row.Current()) throw new InvalidOperationException("请先验证当前文件的源密码。");
                Clipboard.SetText(row.SourceKey, TextDataFormat.UnicodeText);
                note.Text = "已复制所选文件的密码。";
            }));
            menu.Items.Add("导入密码本", null, (s, e) => UI.Run(ChooseBook));
            menu.Items.Add("全选列表", null, (s, e) => SelectRows());
            menu.Items.Add("移除选中", null, (s, e) => UI.Run(Remove));
            source.ContextMenuStrip = menu;
            source.Disposed += (s, e) => menu.Dispose();
            // Right-clicking an unselected row makes it the only selection so the menu acts on it.
            // Right-clicking an already selected row keeps the multi-selection.
            source.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                var item = source.GetItemAt(e.X, e.Y);
                if (item != null && !item.Selected) { source.SelectedItems.Clear(); item.Selected = true; }
            };
            source.DoubleClick += (s, e) => FocusKey();
            source.SelectedIndexChanged += (s, e) =>
            {
                // Skipped during programmatic rebuilds; otherwise each row added or selected would
                // clear the key and rewrite the note.
                if (rebuilding) return;
                inputKey.Clear();
                if (source.SelectedItems.Count == 1)
                {
                    var row = (BatchJob)source.SelectedItems[0].Tag;
                    // A single row shows its last check detail, a no-password notice, or the
                    // general fallback rule.
                    note.Text = row.Result != null ? row.Result.Detail
                        : row.Plain ? "该资源无需密码。"
                        : "留空时先匹配本机记录和密码本，未匹配的 PAK 使用对应引擎默认密码。";
                }
                else note.Text = "留空时先匹配本机记录和密码本，未匹配的 PAK 使用对应引擎默认密码。";
            };
        }

        void SelectRows()
        {
            // The flag and BeginUpdate stop the selection handler from firing once per row;
            // finally restores both even if selecting throws.
            rebuilding = true;
            source.BeginUpdate();
            try { foreach (ListViewItem item in source.Items) item.Selected = true; }
            finally { source.EndUpdate(); rebuilding = false; }
            note.Text = "已选中 " + source.SelectedItems.Count + " 个文件。源密码只用于选中的加密资源。";
        }

        void FocusKey()
        {
            inputKey.Focus();
            inputKey.SelectAll();
        }

        void ChooseBook()
        {
            // Chosen files go through Add, which recognises them as books and imports them instead
            // of queueing them.
            using (var dialog = new OpenFileDialog
            {
                Title = "导入源文件密码本", RestoreDirectory = true, Multiselect = true,
                Filter = "密码本|*.txt;*.ini;*.csv;*.lst"
            })
                if (dialog.ShowDialog(this) == DialogResult.OK) Add(dialog.FileNames);
        }

        void ClearQueue()
        {
            // Also forgets excluded paths, so nothing stays hidden after a full clear.
            Inputs.Clear();
            excluded.Clear();
            queue.Clear();
            onlyProblems.Checked = false;
            inputKey.Clear();
            ShowRows();
        }

        /// <summary>
        /// Removal works on whole jobs. A job's path is dropped from Inputs only if it was added
        /// directly. A file found inside an added folder stays hidden through excluded instead.
        /// </summary>
        void Remove()
        {
            if (source.SelectedItems.Count == 0) return;
            var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ListViewItem item in source.SelectedItems)
            {
                var row = (BatchJob)item.Tag;
                string path = row.Input;
                removed.Add(path);
                excluded.Add(path);
                Inputs.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            }
            queue.RemoveAll(j => removed.Contains(j.Input));
            // Removing the last job runs a full clear, which also empties Inputs and excluded.
            if (queue.Count == 0) ClearQueue();
            else { inputKey.Clear(); ShowRows(); }
        }

        /// <summary>
        /// Empties and redraws the list before scanning, so stale rows do not linger during a long
        /// directory walk.
        /// </summary>
        void ExpandQueue()
        {
            inputKey.Clear();
            queue.Clear();
            ShowRows();
            // Copies the inputs and merge flag before the scan so the lambda does not read
            // controls or a list that could change.
            var inputs = Inputs.ToArray();
            bool combine = FolderImages;
            List<BatchJob> found = null;
            Action scan = () => { found = Jobs(inputs, combine); };
            // A progress dialog is shown only when the form is visible and at least one input is a
            // folder; otherwise the scan runs inline.
            if (Visible && inputs.Any(Directory.Exists))
                Studio.RunProgress(this, "扫描待转换资源", progress =>
                {
                    progress(0, 1, "正在展开目录");
                    scan();
                    progress(1, 1, "扫描完成");
                });
            else scan();
            var hidden = new HashSet<string>(excluded, StringComparer.OrdinalIgnoreCase);
            foreach (var row in found) if (!hidden.Contains(row.Input)) queue.Add(row);
            // Any source without a password makes the output password row prefer a custom value.
            if (queue.Any(j => j.Plain)) password.PreferCustom();
            onlyProblems.Checked = false;
            ShowRows();
            note.Text = queue.Count == 0 ? "未找到可转换的文件，请检查来源和图片序列选项。"
                : "留空时先匹配本机记录和密码本，未匹配的 PAK 使用对应引擎默认密码。";
        }

        /// <summary>
        /// Blank entries are skipped and password books are imported. Everything else is stored as
        /// a full path, either the folder itself or the file's main pack.
        /// </summary>
        internal void Add(string[] paths)
        {
            if (paths == null) return;
            bool changed = false, imports = false;
            foreach (string raw in paths)
            {
                if (string.IsNullOrEmpty(raw) || raw.Trim() == "") continue;
                if (Passwords.IsBook(raw))
                {
                    imported += keys.Import(raw);
                    imports = useImport = true;
                    continue;
                }
                string main = Path.GetFullPath(Directory.Exists(raw) ? raw : Pack.MainFile(raw));
                if (!Inputs.Contains(main, StringComparer.OrdinalIgnoreCase))
                {
                    Inputs.Add(main);
                    changed = true;
                }
                // 明确再次添加应显示被移除的文件。
                if (excluded.RemoveAll(p => string.Equals(main, p, StringComparison.OrdinalIgnoreCase)
                        || Directory.Exists(main)
                        && p.StartsWith(main.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) > 0)
                    changed = true;
            }
            // The queue is rebuilt only if an input was new or an excluded path came back.
            if (changed) ExpandQueue();
            if (imports)
            {
                inputKey.Clear();
                // New book records can change which key applies, so every job drops its previous
                // result.
                foreach (var job in queue) job.Reset();
                ShowRows();
            }
            // Verifies immediately after an import, or after new sources while imported keys are
            // still pending. With nothing queued, it reports the running import count instead.
            if ((imports || changed && useImport) && queue.Count > 0) Verify();
            else if (imports) note.Text = "已导入 " + imported + " 条密码记录，添加源文件后自动验证。";
        }

        /// <summary>
        /// Rows are ready, verified, failed, plain or pending. With the only-problems box ticked,
        /// ready rows are left out of the list but still counted in the totals.
        /// </summary>
        void ShowRows()
        {
            rebuilding = true;
            source.BeginUpdate();
            try
            {
                source.Items.Clear();
                foreach (BatchJob job in queue)
                {
                    if (onlyProblems.Checked && job.Ready) continue;
                    var item = new ListViewItem(new[] { Path.GetFileName(job.Input), job.Status, Path.GetDirectoryName(job.Input) ?? "" });
                    item.Tag = job;
                    item.ToolTipText = job.Input + (job.Result == null ? "" : "\r\n" + job.Result.Detail);
                    // Pending rows that are not verified, failed or plain are drawn in orange.
                    item.ForeColor = job.Verified ? Passwords.Good
                        : job.Failed ? Passwords.Bad
                        : job.Plain ? UI.Muted : Color.FromArgb(155, 89, 5);
                    source.Items.Add(item);
                }
            }
            finally { source.EndUpdate(); rebuilding = false; }
            int ready = queue.Count(j => j.Verified), plain = queue.Count(j => j.Plain), failed = queue.Count(j => j.Failed);
            // For example, 10 jobs with 4 verified, 1 failed and 2 plain leave 3 pending.
            int waiting = queue.Count - ready - plain - failed;
            total.Text = "共 " + queue.Count + " 项    通过 " + ready + "    失败 " + failed
                + "    待验证 " + waiting + "    无需密码 " + plain;
            // Colour priority: any failure, then any pending row, then any pass, and otherwise
            // muted.
            total.ForeColor = failed > 0 ? Passwords.Bad : waiting > 0 ? UI.Ink : ready > 0 ? Passwords.Good : UI.Muted;
            UpdateButtons();
        }

        void UpdateButtons()
        {
            start.Enabled = CanStart;
            // The key box is usable only while some job still needs a password.
            inputKey.Enabled = queue.Any(j => j.NeedsPassword);
            // Verify also stays available to recheck jobs that already have a result.
            verify.Enabled = inputKey.Enabled || queue.Any(j => j.Result != null);
            start.BackColor = start.Enabled ? UI.Blue : Color.FromArgb(226, 232, 241);
            verify.BackColor = verify.Enabled ? UI.Blue : Color.FromArgb(226, 232, 241);
            // Enter triggers start once it is enabled and verify until then.
            AcceptButton = start.Enabled ? start : verify;
            state.Text = queue.Count == 0 ? "添加文件、文件夹或拖入密码本。"
                : inputKey.Text.Length > 0 ? "源密码有变化，请先点击“验证密码”。"
                : !CanStart ? "先验证所有源密码，或移除未通过的文件。"
                : "源文件检查完成，可以开始转换。";
            state.ForeColor = CanStart ? Passwords.Good : UI.Muted;
        }

        void Verify()
        {
            if (queue.Count == 0) return;
            string text = inputKey.Text;
            var chosen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A typed key applies only to selected rows that need a password. If nothing is
            // selected and exactly one job needs a password, the key goes to that job; otherwise
            // it throws. An empty box sends an empty set, and stored keys are used.
            if (text.Length > 0)
            {
                foreach (ListViewItem item in source.SelectedItems)
                {
                    var row = (BatchJob)item.Tag;
                    if (row.NeedsPassword) chosen.Add(row.Input);
                }
                if (chosen.Count == 0 && source.SelectedItems.Count == 0
                    && queue.Count(j => j.NeedsPassword) == 1) chosen.Add(queue.First(j => j.NeedsPassword).Input);
                if (chosen.Count == 0) throw new InvalidOperationException("请先选中使用此密码的 PAK 或 JPK 文件。可以按住 Ctrl 或 Shift 多选。");
            }
            RunChecks(chosen, text);
        }

        internal void RunChecks(HashSet<string> chosen, string manual)
        {
            bool supplied = !string.IsNullOrEmpty(manual);
            // Binds the book to the catalog and every queued path before any lookup.
            keys.Bind(catalog.Concat(queue.Select(j => j.Input)));
            bool saveError = false;
            Action<Action<int, int, string>> work = progress =>
            {
                for (int i = 0; i < queue.Count; i++)
                {
                    var job = queue[i];
                    progress(i, queue.Count, Path.GetFileName(job.Input));
                    // Jobs that Passwords.Applies rejects keep whatever state they have.
                    if (!Passwords.Applies(job.Input)) continue;
                    bool typed = supplied && chosen.Contains(job.Input);
                    // While a key is being typed, other jobs with a still-current result are
                    // skipped, so entering one file's key does not recheck the rest.
                    if (supplied && !typed && job.Result != null && job.Result.Current(job.Input)) continue;
                    // Key order: the typed key, then an imported key if a book was just added,
                    // then the remembered key.
                    string key = typed ? manual
                        : (useImport ? keys.Imported(job.Input) : null) ?? keys.Get(job.Input);
                    job.Check(key);
                    if (!job.Verified) continue;
                    if (typed)
                    {
                        // A typed key that passes is saved persistently. If saving throws, it is
                        // kept only in memory and the note warns about it.
                        try { keys.Persist(job.Input, key); }
                        catch (Exception)
                        {
                            saveError = true;
                            keys.Set(job.Input, key);
                        }
                    }
                    else keys.Set(job.Input, key);
                }
                progress(queue.Count, queue.Count, "验证完成");
            };
            try
            {
                // Hidden forms run the work inline with a progress callback that does nothing.
                if (Visible) Studio.RunProgress(this, "验证源文件密码", work);
                else work(delegate { });
                useImport = false;
                inputKey.Clear();
                note.Text = saveError ? "验证通过，Windows 无法加密保存部分密码，仅本次有效。"
                    : queue.Any(j => !j.Ready) ? "可勾选“只看未通过”，选择文件补填密码后重新验证。"
                    : "全部源文件已检查。修改目标密码不会更改原文件。";
            }
            finally
            {
                // Runs even if a check throws, so plain-source handling, the filter and the list
                // stay consistent.
                if (queue.Any(j => j.Plain)) password.PreferCustom();
                if (queue.All(j => j.Ready)) onlyProblems.Checked = false;
                ShowRows();
            }
        }

        bool Approve()
        {
            if (!CanStart) return false;
            bool changed = false;
            // Any job whose source changed since its check is reset. The list is redrawn before
            // throwing so those rows show as pending again.
            foreach (var job in queue) if (!job.Current()) { job.Reset(); changed = true; }
            if (changed)
            {
                ShowRows();
                throw new InvalidOperationException("源文件已更改或移除。请检查列表并重新验证。");
            }
            // For format indices below 3, keeping the source password cannot cover sources that
            // have none, so a custom target password is demanded.
            if (Code < 3 && password.Retain && queue.Any(j => j.Plain))
            {
                password.PreferCustom();
                throw new InvalidOperationException("列表里有无密码的来源。请填写自定义目标密码。");
            }
            if (!password.Valid(Code)) return false;
            // Final cross-check of all jobs against the format and custom password. The snapshot
            // below is taken only if it returns.
            BatchJob.RequireAll(queue, Code, CustomPassword);
            Approved = new List<BatchJob>(queue);
            return true;
        }
    }
}
