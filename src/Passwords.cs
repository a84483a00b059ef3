/*
 * Password verdicts and the password book. A Passwords verdict says whether a password opened one
 * PAK/JPK file (State 1), was refused (-1) or could not be tried (0); it stays current while the
 * file keeps the length and write time it had when checked. PasswordBook answers a file's password
 * from, in order, this session's entries, the program's own remembered entries, and imported
 * password books. Remembered entries live in a settings file of the program's own, "full path|password"
 * lines encrypted for the current user with the framework's data protection; a file that cannot be
 * decrypted is an empty book. An imported book is a plain text file of the same line form with a file
 * name or a relative path before the bar, and is kept for this session only.
 */
namespace SoldaLin;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal sealed class Passwords {
    public static readonly Color Good = Color.FromArgb(22, 135, 76), Bad = Color.FromArgb(200, 45, 45);
    public readonly int State; public readonly string Detail; public string VerifiedDefault;
    readonly string stamp;
    public Passwords(string path, int state, string detail) { State = state; Detail = detail; stamp = CurrentFile.Stamp(path); }
    public bool Current(string path) => CurrentFile.Stamp(path) == stamp;

    public static bool Applies(string path) => (IO.Ext(path) == ".pak" || IO.Ext(path) == ".jpk") && !Directory.Exists(path);
    public static bool IsBook(string path) => new[] { ".txt", ".ini", ".csv", ".lst" }.Contains(IO.Ext(path)) && File.Exists(path);

    /// <summary>Loads the frames; the verdict is null for files that take no password.</summary>
    public static List<Cel> Open(string path, CurrentFile doc, string password, out Passwords verdict) {
        verdict = null;
        var frames = Pack.Load(path, doc, password);
        if (!Applies(path)) return frames;
        string used = password ?? doc?.Password ?? doc?.GeeLayout?.Password;
        verdict = password != null ? new Passwords(path, 1, "密码验证通过")
            : used != null ? new Passwords(path, 1, "默认密码验证通过") { VerifiedDefault = used }
            : new Passwords(path, 1, "该资源无需密码。");
        return frames;
    }
    public static Passwords Check(string path, string password) {
        try { Passwords verdict; Open(path, new CurrentFile(path), password, out verdict); return verdict ?? new Passwords(path, 0, "此文件不使用密码"); }
        catch (PakPrompt prompt) { return password != null || prompt.DefaultRejected ? new Passwords(path, -1, prompt.Message) : new Passwords(path, 0, "尚未填写密码"); }
        catch (OperationCanceledException) { throw; }
        catch (Exception problem) { return new Passwords(path, 0, "无法验证：" + problem.Message); }
    }
}

internal sealed class PasswordBook {
    readonly string store;
    readonly Dictionary<string, string> session = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), saved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), bound = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    readonly List<KeyValuePair<string, string>> imported = new List<KeyValuePair<string, string>>();
    /// <summary>file names the settings file; null is the program's own book in the user's application data.</summary>
    public PasswordBook(string file) {
        store = file ?? Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoldaLin"), "passwords.txt");
        if (File.Exists(store)) foreach (var entry in Entries(Decrypt(File.ReadAllBytes(store)).Split('\n'))) saved[entry.Key] = entry.Value;
    }
    static string Decrypt(byte[] raw) {
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser)); }
        catch (CryptographicException) { return ""; }
    }
    static IEnumerable<KeyValuePair<string, string>> Entries(IEnumerable<string> lines) {
        foreach (string line in lines) {
            int bar = line.IndexOf('|');
            if (bar <= 0 || line.TrimStart().StartsWith("#")) continue;
            string name = line.Substring(0, bar).Trim().Trim('"'), value = line.Substring(bar + 1);
            if (name.Length > 0 && value.Length > 0) yield return new KeyValuePair<string, string>(name, value);
        }
    }
    static string Full(string path) => Path.GetFullPath(path);
    public int Count => imported.Count;
    public bool HasEntries => session.Count > 0 || saved.Count > 0 || imported.Count > 0;
    public string Get(string path) { string value; string full = Full(path); return session.TryGetValue(full, out value) || saved.TryGetValue(full, out value) ? value : Imported(path); }
    public void Set(string path, string password) { session[Full(path)] = password; }
    public void Persist(string path, string password) { saved[Full(path)] = password; Save(); session.Remove(Full(path)); }
    public void Forget(string path) { session.Remove(Full(path)); if (saved.Remove(Full(path))) Save(); }
    void Save() {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(store)));
        byte[] text = Encoding.UTF8.GetBytes(string.Join("\n", saved.Select(e => e.Key + "|" + e.Value).ToArray()));
        File.WriteAllBytes(store, ProtectedData.Protect(text, null, DataProtectionScope.CurrentUser));
    }
    /// <summary>The imported entry whose name matches the end of the path at a folder boundary; the longest name wins.</summary>
    public string Imported(string path) {
        string value; if (bound.TryGetValue(Full(path), out value)) return value;
        string full = Full(path).Replace('\\', '/'); int best = -1;
        foreach (var entry in imported) {
            string name = entry.Key.Replace('\\', '/').TrimStart('.', '/');
            if (name.Length > best && full.EndsWith("/" + name, StringComparison.OrdinalIgnoreCase)) { best = name.Length; value = entry.Value; }
        }
        return value;
    }
    /// <summary>Resolves the imported entries for every file of the catalog.</summary>
    public void Bind(IEnumerable<string> catalog) {
        bound.Clear();
        foreach (string file in catalog) { string value = Imported(file); if (value != null) bound[Full(file)] = value; }
    }
    /// <summary>Reads a book in UTF-8, UTF-16 (by its byte order mark) or GBK; returns the entries read.</summary>
    public int Import(string file) {
        byte[] raw = File.ReadAllBytes(file); string text;
        if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE) text = Encoding.Unicode.GetString(raw, 2, raw.Length - 2);
        else if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF) text = Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2);
        else try { text = new UTF8Encoding(false, true).GetString(raw).TrimStart('\uFEFF'); }
            catch (DecoderFallbackException) { text = Encoding.GetEncoding(936).GetString(raw); }
        var read = Entries(text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)).ToList();
        imported.AddRange(read); bound.Clear();
        return read.Count;
    }
    public void Clear() { imported.Clear(); bound.Clear(); }
}
