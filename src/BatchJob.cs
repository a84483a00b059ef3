/*
 * One row of the batch conversion queue: a source package (or, in merge mode, a folder) and the
 * subfolder its output goes to. Check tries a password on the source through Passwords.Check and
 * keeps the verdict and the key that passed; Current tells whether the source is unchanged since.
 * A row is Plain when the source takes no password, Verified when a key passed, Failed when the
 * key was refused, and Ready when it is plain or verified; the others still need a password.
 */
namespace SoldaLin;

using System;
using System.Collections.Generic;
using System.IO;

internal sealed class BatchJob {
    public readonly string Input, DirectoryName;
    public Passwords Result { get; private set; }
    public string SourceKey { get; private set; }
    public BatchJob(string input, string directory) { Input = input; DirectoryName = directory ?? ""; }

    public bool Plain => !Passwords.Applies(Input) || Result != null && Result.State > 0 && SourceKey == null;
    public bool Verified => !Plain && Result != null && Result.State > 0;
    public bool Failed => Result != null && Result.State < 0;
    public bool Ready => Plain || Verified;
    public bool NeedsPassword => !Ready;
    public string Status => Plain ? "无需密码" : Verified ? "验证通过" : Failed ? "验证失败" : "待验证";
    /// <summary>The output file name: the source's name without extension, or a merged folder's name.</summary>
    public string Stem => Directory.Exists(Input) ? new DirectoryInfo(Input).Name : Path.GetFileNameWithoutExtension(Input);

    public void Reset() { Result = null; SourceKey = null; }
    public void Check(string key) {
        Result = Passwords.Check(Input, key);
        SourceKey = Result.State > 0 ? key ?? Result.VerifiedDefault : null;
    }
    public bool Current() => Result == null ? File.Exists(Input) || Directory.Exists(Input) : Result.Current(Input);

    /// <summary>Refuses the batch unless every job is ready, unchanged and has the password the target needs.</summary>
    public static void RequireAll(IList<BatchJob> jobs, int code, string custom) {
        if (jobs == null || jobs.Count == 0) throw new InvalidOperationException("没有可转换的文件。");
        foreach (var job in jobs) {
            if (!job.Ready) throw new InvalidOperationException(Path.GetFileName(job.Input) + (job.Failed ? " 的源密码未通过验证。" : " 尚未验证源密码。"));
            if (!job.Current()) throw new InvalidOperationException(Path.GetFileName(job.Input) + " 已更改，请重新验证。");
            Conversion.Resolve(code, custom, job.SourceKey);
        }
    }
}
