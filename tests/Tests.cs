/*
 * One test per job of the editor, run through the program's own classes, and tests of the rules
 * those jobs rest on. Files go to a fresh temporary folder per test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace SoldaLin.Tests;

/// <summary>
/// Dir gives each call its own new folder under the temporary path, named with a fresh GUID, so
/// tests never share files. Frames supplies the standard three-frame list the later asserts count
/// on: a 4×3 red frame at (-2, 5), an empty frame placed at (7, 8), and a 6×5 frame with alpha 128
/// at (10, -4). The two drawn frames span x -2 to 16 and y -4 to 8, an 18×12 canvas.
/// </summary>
static class Make {
    public static string Dir() { var d = Path.Combine(Path.GetTempPath(), "soldalin-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    public static Cel Frame(int w, int h, int x, int y, Color c) { using (var b = new Bitmap(w, h)) { using (var g = Graphics.FromImage(b)) g.Clear(c); return Cel.Image(b, x, y); } }
    public static List<Cel> Frames() => new List<Cel> { Frame(4, 3, -2, 5, Color.Red), new Cel(0, 0, 7, 8), Frame(6, 5, 10, -4, Color.FromArgb(128, 0, 200, 50)) };
    /// <summary>
    /// Returns the ARGB value of one pixel and disposes the bitmap made for the frame before
    /// returning.
    /// </summary>
    public static int Pixel(Cel c, int x, int y) { using (var b = c.Bitmap()) return b.GetPixel(x, y).ToArgb(); }
}

/// <summary>
/// Studio and its controls are Windows Forms objects, so these tests run on a single-threaded
/// apartment thread, as Main does.
/// </summary>
[TestFixture, Apartment(ApartmentState.STA)]
public class StartTests {
    [Test] public void MainWindowShows() {
        using (var studio = new Studio()) {
            // DoEvents lets the shown window handle its pending messages before the checks run.
            studio.Show(); Application.DoEvents();
            Assert.That(studio.Visible && studio.IsHandleCreated && studio.Controls.Count > 0);
        }
    }
    /// <summary>
    /// Reads a non-public instance field of Studio by name; the cast throws if the field's type is
    /// not T.
    /// </summary>
    static T Field<T>(Studio studio, string name) => (T)typeof(Studio).GetField(name, Hidden).GetValue(studio);
    const System.Reflection.BindingFlags Hidden = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
    /// <summary>
    /// Matches the (frame, index) shape that Change takes and ignores the index.
    /// </summary>
    static Cel Flip(Cel frame, int index) => frame.Flip();
    static void Invoke(Studio studio, string name, object argument) => typeof(Studio).GetMethod(name, Hidden).Invoke(studio, new[] { argument });
    /// <summary>
    /// Builds A/Data/a.wzl and B/Data/b.pak under one folder, then drops the folder, opens packages
    /// and undoes an edit through Studio's private members.
    /// </summary>
    [Test] public void DroppedFolderListsAndOpensPackages() {
        string dir = Make.Dir(), a = Path.Combine("A", "Data"), b = Path.Combine("B", "Data");
        Directory.CreateDirectory(Path.Combine(dir, a)); Directory.CreateDirectory(Path.Combine(dir, b));
        string wzl = Path.Combine(dir, a, "a.wzl"), pak = Path.Combine(dir, b, "b.pak");
        Pack.Save(wzl, 0, Make.Frames());
        // Kind 1 is GOM, and "gameofmir" is its default password in Pak, so dropping b.pak later
        // opens without a prompt and its verdict records the default.
        Conversion.Write(pak, 1, Make.Frames(), "gameofmir", 100, null);
        using (var studio = new Studio()) {
            studio.Show(); Application.DoEvents();
            studio.Drop(new[] { dir }); Application.DoEvents();
            var tree = Field<TreeView>(studio, "tree");
            Assert.That(tree.Nodes.Cast<TreeNode>().Any(g => g.Nodes.Cast<TreeNode>().Any(n => n.Tag as string == pak)));
            Field<ComboBox>(studio, "groupMode").SelectedIndex = 2;
            // Group mode 2 titles each group by the folder path below the dropped folder, so the
            // two groups read A/Data and B/Data.
            Assert.That(tree.Nodes.Cast<DirectoryGroup>().Select(g => g.Title), Is.EqualTo(new[] { a, b }));
            // Drops the pair file of a.wzl rather than a.wzl itself, and still expects the three
            // frames to open.
            studio.Drop(new[] { Pack.Pair(wzl) });
            Assert.That(Field<List<Cel>>(studio, "data").Count, Is.EqualTo(3));
            var opened = Field<List<Cel>>(studio, "data");
            // The delegate type is taken from Change's first parameter, so the test binds Flip
            // without naming that type.
            Invoke(studio, "Change", Delegate.CreateDelegate(typeof(Studio).GetMethod("Change", Hidden).GetParameters()[0].ParameterType, typeof(StartTests).GetMethod("Flip", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            Assert.That(Field<List<Cel>>(studio, "data")[0], Is.Not.SameAs(opened[0]));
            // History(false) must return the exact list object that was open before the edit, not
            // an equal copy.
            Invoke(studio, "History", false);
            Assert.That(Field<List<Cel>>(studio, "data"), Is.SameAs(opened));
            studio.Drop(new[] { pak });
            // Index 2 is the 6×5 frame, so a width of 6 shows the PAK opened in place of the wzl.
            Assert.That(Field<List<Cel>>(studio, "data")[2].W, Is.EqualTo(6));
            Assert.That(Field<Dictionary<string, Passwords>>(studio, "verdicts")[pak].VerifiedDefault, Is.EqualTo("gameofmir"));
        }
    }
    /// <summary>
    /// Draws one group row through the private OnDrawNode into a 300×32 bitmap and samples pixel
    /// (12, 16) before and after the group gets its first child; the two samples must differ.
    /// </summary>
    [Test] public void TreeRowRedrawsWhenItsFirstChildArrives() {
        using (var tree = new DirectoryTree { Width = 300 }) using (var row = new Bitmap(300, 32)) using (var g = Graphics.FromImage(row)) {
            var group = new TreeNode("a"); tree.Nodes.Add(group);
            var draw = typeof(DirectoryTree).GetMethod("OnDrawNode", Hidden);
            int chevron() { g.Clear(Color.White); draw.Invoke(tree, new object[] { new DrawTreeNodeEventArgs(g, group, new Rectangle(0, 0, 300, 32), 0) }); return row.GetPixel(12, 16).ToArgb(); }
            int before = chevron(); group.Nodes.Add("b");
            Assert.That(chevron(), Is.Not.EqualTo(before));
        }
    }
}

public class ArchiveTests {
    /// <summary>
    /// Writes every kind with its own password. Loading with that password must give the same
    /// frames and set NativeKind; a wrong password must throw PakPrompt with DefaultRejected false,
    /// since a password was given.
    /// </summary>
    [Test] public void ArchiveOpensWithItsPasswordOnly() {
        string dir = Make.Dir(); var frames = Make.Frames();
        for (int kind = 0; kind < 3; kind++) {
            string path = Path.Combine(dir, "a" + kind + Conversion.Suffix[kind]);
            Conversion.Write(path, kind, frames, "密钥" + kind, 100, null);
            var doc = new CurrentFile(path);
            Pak.Compare(frames, Pack.Load(path, doc, "密钥" + kind), null);
            Assert.That(doc.NativeKind, Is.EqualTo(kind));
            var wrong = Assert.Throws<PakPrompt>(() => Pack.Load(path, null, "wrong"));
            Assert.That(wrong.DefaultRejected, Is.False);
        }
        // With no password, the JPK must throw PakPrompt. The GOM file was not written with its
        // default, so trying the default is refused and DefaultRejected is set.
        Assert.Throws<PakPrompt>(() => Pack.Load(Path.Combine(dir, "a2.jpk")));
        Assert.That(Assert.Throws<PakPrompt>(() => Pack.Load(Path.Combine(dir, "a1.pak"))).DefaultRejected);
    }
    /// <summary>
    /// Each list fails a different check in Compare: a changed offset, a same-sized frame with
    /// other pixels, and a shorter list.
    /// </summary>
    [Test] public void CompareCatchesMovedOrRepaintedFrames() {
        var frames = Make.Frames();
        var moved = new List<Cel>(frames); moved[0] = frames[0].At(0, 0);
        var painted = new List<Cel>(frames); painted[2] = Make.Frame(6, 5, 10, -4, Color.Blue);
        Assert.Throws<InvalidDataException>(() => Pak.Compare(frames, moved, null));
        Assert.Throws<InvalidDataException>(() => Pak.Compare(frames, painted, null));
        Assert.Throws<InvalidDataException>(() => Pak.Compare(frames, frames.Take(2).ToList(), null));
    }
    [Test] public void JpkRefusesTinyImages() {
        string path = Path.Combine(Make.Dir(), "t.jpk");
        // A 2×2 frame has both sides at most 2, which JPK refuses; the next assert requires the
        // refusal to leave no file in the folder.
        Assert.Throws<InvalidDataException>(() => Conversion.Write(path, 2, new List<Cel> { Make.Frame(2, 2, 0, 0, Color.Red) }, "k", 100, null));
        Assert.That(Directory.GetFiles(Path.GetDirectoryName(path)), Is.Empty);
    }
}

public class PasswordTests {
    /// <summary>
    /// Writes a GOM and a JPK with different passwords, imports a book that has the right password
    /// for one and a wrong one for the other, and checks each verdict.
    /// </summary>
    [Test] public void ImportedBookChecksRightAndWrongPasswords() {
        string dir = Make.Dir(); Directory.CreateDirectory(Path.Combine(dir, "数据"));
        string good = Path.Combine(dir, "数据", "甲.pak"), bad = Path.Combine(dir, "数据", "乙.jpk");
        Conversion.Write(good, 1, Make.Frames(), "口令一", 100, null);
        Conversion.Write(bad, 2, Make.Frames(), "口令二", 100, null);
        string bookFile = Path.Combine(dir, "密码本.txt");
        // The book is code page 936 with no byte order mark. Its first entry is a relative path
        // with a backslash, which Imported turns into slashes and matches against the end of the
        // full path; the second matches by file name alone.
        File.WriteAllBytes(bookFile, Encoding.GetEncoding(936).GetBytes("数据\\甲.pak|口令一\r\n乙.jpk|不对\r\n"));
        Assert.That(Passwords.IsBook(bookFile) && Passwords.Applies(good) && !Passwords.Applies(bookFile));
        var book = new PasswordBook(Path.Combine(dir, "store.txt"));
        Assert.That(book.Import(bookFile), Is.EqualTo(2));
        book.Bind(new[] { good, bad });
        var right = Passwords.Check(good, book.Get(good));
        Assert.That(right.State, Is.EqualTo(1));
        // A wrong password taken from the book counts as refused (-1), not as untried.
        Assert.That(Passwords.Check(bad, book.Get(bad)).State, Is.EqualTo(-1));
        // With no password, the JPK is expected to report State 0 "尚未填写密码". The GOM tries its
        // default, which is refused, so it reports -1.
        var none = Passwords.Check(bad, null);
        Assert.That(none.State == 0 && none.Detail == "尚未填写密码");
        Assert.That(Passwords.Check(good, null).State, Is.EqualTo(-1));
        // Appending one byte changes the file's length, so the stamp taken at check time no longer
        // matches.
        File.AppendAllText(good, "x");
        Assert.That(right.Current(good), Is.False);
        // Clear drops the imported entries and their bindings; the store file was never written,
        // so Get has nowhere left to look and returns null.
        book.Clear(); Assert.That(book.Get(bad), Is.Null);
    }
    [Test] public void DefaultPasswordIsReportedAsVerifiedDefault() {
        string path = Path.Combine(Make.Dir(), "g.pak");
        // Written with GOM's default, so a check with no password passes and names the default in
        // VerifiedDefault.
        Conversion.Write(path, 1, Make.Frames(), "gameofmir", 100, null);
        var verdict = Passwords.Check(path, null);
        Assert.That(verdict.State == 1 && verdict.VerifiedDefault == "gameofmir");
    }
    [Test] public void RememberedPasswordsPersistAcrossBooks() {
        string dir = Make.Dir(), store = Path.Combine(dir, "store.txt"), a = Path.Combine(dir, "a.pak"), b = Path.Combine(dir, "b.pak");
        // The password "p|1" contains the bar, but Entries splits only at the first bar, so it
        // reads back whole. The session entry for b is never saved, so a second book over the same
        // store must not see it.
        var first = new PasswordBook(store); first.Persist(a, "p|1"); first.Set(b, "session");
        var second = new PasswordBook(store);
        Assert.That(second.Get(a), Is.EqualTo("p|1")); Assert.That(second.Get(b), Is.Null);
        // The store holds data-protected bytes, so the plain password must not appear in it.
        Assert.That(Encoding.UTF8.GetString(File.ReadAllBytes(store)), Does.Not.Contain("p|1"));
        second.Forget(a);
        Assert.That(new PasswordBook(store).Get(a), Is.Null);
    }
}

public class BatchTests {
    /// <summary>
    /// Makes one GOM file with password k1 and one wzl, which takes no password. The PAK needs a
    /// password until Check passes, then RequireAll accepts both jobs for target 3, and each job
    /// converts and reads back with the third frame's width and x.
    /// </summary>
    [Test] public void ApprovedJobsConvert() {
        string dir = Make.Dir(), input = Path.Combine(dir, "in"), output = Path.Combine(dir, "out");
        Directory.CreateDirectory(input); Directory.CreateDirectory(output);
        Conversion.Write(Path.Combine(input, "locked.pak"), 1, Make.Frames(), "k1", 100, null);
        Pack.Save(Path.Combine(input, "plain.wzl"), 8, Make.Frames());
        var jobs = BatchPanel.Jobs(new[] { input }, false);
        Assert.That(jobs.Count, Is.EqualTo(2));
        var locked = jobs.First(j => j.Stem == "locked");
        Assert.That(locked.NeedsPassword && jobs.First(j => j.Stem == "plain").Plain);
        locked.Check("k1");
        Assert.That(locked.Verified && locked.Ready);
        BatchJob.RequireAll(jobs, 3, null);
        foreach (var job in jobs) {
            // A plain job's SourceKey is null, so it loads without a password.
            var frames = Pack.Load(job.Input, null, job.SourceKey);
            string file = Conversion.Next(Path.Combine(output, job.DirectoryName), job.Stem, 3);
            Conversion.Write(file, 3, frames, Conversion.Resolve(3, null, job.SourceKey), 100, null);
            var written = Pack.Load(file);
            Assert.That(written.Count == 3 && written[2].W == 6 && written[2].X == 10, file);
        }
    }
    /// <summary>
    /// A fresh job, a refused password and a later change to the file must each make RequireAll
    /// throw; only the checked, unchanged job with the right password passes.
    /// </summary>
    [Test] public void RequireAllRefusesMissingOrWrongPasswords() {
        string dir = Make.Dir(), path = Path.Combine(dir, "x.jpk");
        Conversion.Write(path, 2, Make.Frames(), "right", 100, null);
        var job = new BatchJob(path, "");
        Assert.Throws<InvalidOperationException>(() => BatchJob.RequireAll(new[] { job }, 3, null));
        job.Check("wrong");
        Assert.That(job.Failed && !job.Ready);
        Assert.Throws<InvalidOperationException>(() => BatchJob.RequireAll(new[] { job }, 3, null));
        job.Check("right"); BatchJob.RequireAll(new[] { job }, 0, null);
        File.AppendAllText(path, "x");
        Assert.Throws<InvalidOperationException>(() => BatchJob.RequireAll(new[] { job }, 0, null));
    }
}

public class AnimationTests {
    /// <summary>
    /// Every GIF frame reads back at the 18×12 canvas size. Pixel (0, 9) is canvas point (-2, 5),
    /// the red frame's top-left corner; the empty frame covers nothing, so all its pixels take
    /// transparent index 255.
    /// </summary>
    [Test] public void GifOfThreeFramesReadsBack() {
        string path = Path.Combine(Make.Dir(), "a.gif"); var frames = Make.Frames();
        Animation.Save(path, frames, 120, null);
        var back = Pack.Load(path);
        Assert.That(back.Count, Is.EqualTo(3));
        Assert.That(back.All(c => c.W == 18 && c.H == 12));
        Assert.That(Make.Pixel(back[0], 0, 9), Is.EqualTo(Color.Red.ToArgb()));
        Assert.That(Color.FromArgb(Make.Pixel(back[1], 0, 9)).A, Is.EqualTo(0));
    }
    /// <summary>
    /// Fills 4096 opaque pixels with colours from i * 2654435 masked to 24 bits. That is more than
    /// Quantise's exact table holds, so the 6×7×6 cube is used. Pixel (10, 10) is px[650] = (215,
    /// 64, 94), which maps to cube index 4*42+2*6+2 = 182, or (204, 85, 102). The tolerances allow
    /// half a step: 51 / 2 for red and blue, 42.5 / 2 for green.
    /// </summary>
    [Test] public void GifOfManyColoursStaysReadable() {
        string path = Path.Combine(Make.Dir(), "n.gif"); var px = new int[64 * 64];
        for (int i = 0; i < px.Length; i++) px[i] = unchecked((int)0xFF000000) | i * 2654435 & 0xFFFFFF;
        using (var b = Pixels.Make(64, 64, px)) Animation.Save(path, new List<Cel> { Cel.Image(b) }, 50, null);
        var back = Pack.Load(path);
        Assert.That(back.Count == 1 && back[0].W == 64);
        var c = Color.FromArgb(Make.Pixel(back[0], 10, 10)); var want = Color.FromArgb(px[650]);
        Assert.That(Math.Abs(c.R - want.R) <= 26 && Math.Abs(c.G - want.G) <= 22 && Math.Abs(c.B - want.B) <= 26);
    }
    /// <summary>
    /// Asking again with the same list and frame returns the cached bitmap. A different list
    /// object, even one that shares frames, disposes the whole set (first included) and makes new
    /// bitmaps.
    /// </summary>
    [Test] public void PreviewKeepsBitmapsUntilTheFramesChange() {
        var preview = new PreviewFrames(); var frames = Make.Frames();
        var first = preview.Get(frames, frames[0]);
        Assert.That(preview.Get(frames, frames[0]), Is.SameAs(first));
        var edited = new List<Cel>(frames); edited[0] = Make.Frame(8, 8, 0, 0, Color.Blue);
        var next = preview.Get(edited, edited[0]);
        Assert.That(next, Is.Not.SameAs(first)); Assert.That(next.Width, Is.EqualTo(8));
        preview.Dispose();
    }
}

public class SaveBackTests {
    [TestCase(0, ".wzl"), TestCase(1, ".wil")]
    public void EditedFrameIsSavedOverTheOpenedFile(int format, string ext) {
        string path = Path.Combine(Make.Dir(), "a" + ext);
        Pack.Save(path, format, Make.Frames());
        var doc = new CurrentFile(path); var list = Pack.Load(path, doc); doc.CheckStamp();
        var edited = new List<Cel>(list); edited[0] = Make.Frame(5, 5, 1, 2, Color.Blue);
        doc.Write(edited, 100, i => { }, out var fresh);
        var again = Pack.Load(path);
        Assert.That(again.Count == 3 && again[0].W == 5 && again[0].X == 1 && again[0].Y == 2 && again[2].W == 6);
        Assert.That(Make.Pixel(again[0], 2, 2), Is.EqualTo(Color.Blue.ToArgb()));
        Assert.That(Directory.GetFiles(Path.GetDirectoryName(path)).Length, Is.EqualTo(2));
    }
}

public class ExistingJobTests {
    /// <summary>
    /// Scan lists the package by its main file and skips the text file; MainFile maps the .wzx pair
    /// back to that same .wzl.
    /// </summary>
    [Test] public void ScanListsPackagesByMainFile() {
        string dir = Make.Dir(); Directory.CreateDirectory(Path.Combine(dir, "Data"));
        Pack.Save(Path.Combine(dir, "Data", "a.wzl"), 0, Make.Frames());
        File.WriteAllText(Path.Combine(dir, "note.txt"), "x");
        var found = IO.Scan(dir, false).ToList();
        Assert.That(found.Count == 1 && found[0].EndsWith("a.wzl"));
        Assert.That(Pack.MainFile(Path.Combine(dir, "Data", "a.wzx")), Is.EqualTo(found[0]));
    }
    [Test] public void MissingIndexGivesItsMessage() {
        string path = Path.Combine(Make.Dir(), "a.wil");
        // Deleting the pair of a.wil must give a FileNotFoundException whose message names a.wix.
        Pack.Save(path, 1, Make.Frames()); File.Delete(Pack.Pair(path));
        Assert.That(Assert.Throws<FileNotFoundException>(() => Pack.Load(path)).Message, Does.Contain("a.wix"));
    }
    [Test] public void SaveAsEveryFormatReadsBack() {
        string dir = Make.Dir(), template = Path.Combine(dir, "t.pak");
        // Writes a GEEPAK3 with its default password so that Use can make this layout current;
        // GEEPAK3 formats then save and load below without a password.
        Pak.WriteArchive(template, 0, Make.Frames(), "GEEM2", null, null);
        Assert.That(Pak.Use(template));
        for (int fmt = 0; fmt < Pack.Formats.Length; fmt++) {
            string path = Path.Combine(dir, "f" + fmt + Pack.Suffix[fmt]);
            Pack.Save(path, fmt, Make.Frames());
            var back = Pack.Load(path);
            Assert.That(back.Count, Is.EqualTo(3), Pack.Formats[fmt]);
            Assert.That(back[0].W == 4 && back[0].H == 3 && back[0].X == -2 && back[0].Y == 5, Pack.Formats[fmt]);
        }
    }
    /// <summary>
    /// Append puts the first incoming frame at index 3; Insert at 1 shifts current[1] to index 3;
    /// Overwrite from index 2 with its last flag true keeps x 10 in slot 2 and appends incoming[1].
    /// Selected with three indexes for two frames, and Overwrite past the end, must each report an
    /// Error.
    /// </summary>
    [Test] public void ImportPlansPlaceFrames() {
        var current = Make.Frames(); var incoming = new List<Cel> { Make.Frame(1, 1, 0, 0, Color.Blue), Make.Frame(2, 2, 0, 0, Color.Blue) };
        Assert.That(new ImportPlan(ImportMode.Append, 3, 2, 0, new int[0], false).Apply(current, incoming)[3], Is.SameAs(incoming[0]));
        var inserted = new ImportPlan(ImportMode.Insert, 3, 2, 1, new int[0], false).Apply(current, incoming);
        Assert.That(inserted.Count == 5 && inserted[1] == incoming[0] && inserted[3] == current[1]);
        var over = new ImportPlan(ImportMode.Overwrite, 3, 2, 2, new int[0], true).Apply(current, incoming);
        Assert.That(over.Count == 4 && over[2].X == 10 && over[3] == incoming[1]);
        Assert.That(new ImportPlan(ImportMode.Selected, 3, 2, 0, new[] { 0, 2, 1 }, false).Error, Is.Not.Null);
        Assert.That(new ImportPlan(ImportMode.Overwrite, 3, 1, 3, new int[0], false).Error, Is.Not.Null);
    }
    [Test] public void ExportedImagesAndCoordinatesImportBack() {
        string folder = Path.Combine(Make.Dir(), "out"); var frames = Make.Frames();
        // Exports all three frames as PNG and reads the folder back. The empty frame keeps its
        // offset (7, 8), and the third keeps (10, -4).
        IO.Export(folder, frames, new[] { 0, 1, 2 }, ".png", 6, true, null);
        var back = IO.Folder(folder, false);
        Assert.That(back.Count == 3 && back[1].Empty && back[1].X == 7 && back[2].X == 10 && back[2].Y == -4);
        Assert.That(Make.Pixel(back[0], 1, 1), Is.EqualTo(Color.Red.ToArgb()));
    }
    /// <summary>
    /// The source rows are greys 0, 80, 160 and 240. In the 8×8 enlargement, rows 1 to 6 of column
    /// 4 must rise strictly, so no two adjacent rows may be copies of one source row.
    /// </summary>
    [Test] public void EnlargedThumbnailFollowsItsSourceRows() {
        using (var b = new Bitmap(4, 4)) {
            for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) b.SetPixel(x, y, Color.FromArgb(y * 80, y * 80, y * 80));
            using (var thumb = Film.MakeThumb(b, 8, 8, false)) {
                var column = Enumerable.Range(0, 8).Select(y => (int)thumb.GetPixel(4, y).R).ToArray();
                Assert.That(column.Skip(1).Take(6), Is.Ordered.Ascending.And.Unique, string.Join(",", column));
            }
        }
    }
}
