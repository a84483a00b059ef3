/*
 * Saves edited frames back over an opened archive or image, and its paired index or placement
 * file, while keeping the originals recoverable. Write retries WriteOnce while the file is locked.
 * WriteOnce writes the frames to temporaries beside the target, reads them back to check them,
 * then Replace swaps them in through one SavePart per file. Stamps taken at open are rechecked
 * before and during the swap so outside edits are not overwritten. Success returns a new
 * CurrentFile with fresh stamps.
 */
namespace SoldaLin;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

internal sealed class CurrentFile { public string FileName, SideName; string stamp, sideStamp; public readonly Dictionary<Cel,long> OriginalWzl = new Dictionary<Cel,long>(); public int[] WzlKinds; public FileSource Source;
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern SafeFileHandle CreateFile(string file,uint access,FileShare sharing,IntPtr security,uint disposition,uint flags,IntPtr template);
    public int Format=-1; public string Blocked=""; public bool Raster; public int OriginalX, OriginalY; internal int NativeKind=-1; internal Pak.Layout GeeLayout; internal byte[] GeeHead; internal string Password; internal byte[] OriginalHeader;
    /// <summary>
    /// With this sharing mode, another program holding the file open for writing makes the handle
    /// invalid, which sends SavePart to the in-place rewrite path. Without kernel32 (Mono), opening a
    /// FileStream with the same sharing gives the answer.
    /// </summary>
    static bool MayReplace(string path){try{using(SafeFileHandle held=CreateFile(path,0x10000,FileShare.Read|FileShare.Delete,IntPtr.Zero,3,0,IntPtr.Zero)){return!held.IsInvalid;}}
        catch(Exception missing)when(missing is DllNotFoundException||missing is EntryPointNotFoundException){try{using(new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete))return true;}catch(IOException){return false;}}}
    /// <summary>
    /// The side part is prepared and published before the main file. Stamps are checked again after
    /// preparing, so a change made meanwhile still aborts. A failed publish restores both parts and
    /// rethrows the original error; a failed restore wraps both errors. The side file counts as
    /// existing only if its stamp at open was not "-".
    /// </summary>
    internal void Replace(string main,string side){CheckStamp(); ValidatePath(FileName); if(side!=null)ValidatePath(SideName);
        using(SavePart mainPart=new SavePart(main,FileName,true))using(SavePart sidePart=side==null?null:new SavePart(side,SideName,sideStamp!="-")){
            if(sidePart!=null)sidePart.Prepare(true); mainPart.Prepare(false); CheckStamp();
            try{if(sidePart!=null)sidePart.Publish(); mainPart.Publish();}
            catch(Exception error){try{try{mainPart.Restore();}finally{if(sidePart!=null)sidePart.Restore();}}
                catch(Exception failure){throw new IOException("保存失败，恢复原文件或索引时出错。请保留当前编辑并另存为。"+failure.Message,error);}throw;}}}
    /// <summary>
    /// The result is "" for no path, "-" for a missing file, and otherwise length plus UTC write
    /// ticks, so a same-length rewrite is still caught by its write time.
    /// </summary>
    internal static string Stamp(string name){if(name==null)return "";var info=new FileInfo(name);return!info.Exists?"-":info.Length+"/"+info.LastWriteTimeUtc.Ticks;}
    /// <summary>
    /// For raster images the side file is the same-named .txt in a Placements folder beside the
    /// image. Both stamps taken here are the baseline for CheckStamp.
    /// </summary>
    public CurrentFile(string file) { FileName=Path.GetFullPath(Pack.MainFile(file)); Source=new FileSource(FileName,true); Raster=IO.Raster(file); SideName=Pack.Pair(FileName); if(Raster)SideName=Path.Combine(Path.Combine(Path.GetDirectoryName(FileName),"Placements"),Path.GetFileNameWithoutExtension(FileName)+".txt"); stamp=Stamp(FileName); sideStamp=Stamp(SideName);}
    public void CheckStamp() { if(Stamp(FileName)!=stamp || Stamp(SideName)!=sideStamp) throw new IOException("文件或配套索引已在其他程序中更改。为避免覆盖其他修改，请使用“另存为”或重新打开。"); }
    public void SetRaster(List<Cel> images) { if(images.Count>0) { OriginalX=images[0].X; OriginalY=images[0].Y; } }
    static void ValidatePath(string p){if(p!=null&&File.Exists(p)&&(File.GetAttributes(p)&(FileAttributes.ReadOnly|FileAttributes.ReparsePoint))!=0)throw new IOException("文件只读或为链接，无法直接保存。请使用“另存为”。");}
    /// <summary>
    /// IO and access errors are swallowed, so a leftover temporary never masks the save's own
    /// result.
    /// </summary>
    static void Cleanup(string p){ if(p!=null) try{ if(File.Exists(p)) File.Delete(p);}catch(IOException){}catch(UnauthorizedAccessException){} }
    /// <summary>
    /// Only GIF takes several frames; other formats need one non-empty frame. Unknown extensions
    /// are written as BMP.
    /// </summary>
    void WriteRaster(string temp,List<Cel> list,int delay){string format=IO.Ext(FileName);if(list.Count!=1&&format!=".gif")throw new InvalidDataException("当前图片格式不能保存多帧，请用“另存为”保存整个资源包。");
        if(format==".gif")Animation.Save(temp,list,delay,null); else if(list[0].Empty)throw new InvalidDataException("空帧不能保存为单张图片。");
        else using(Bitmap bitmap=list[0].Bitmap()){if(format==".mmap")IO.WriteMap(temp,bitmap);else
            bitmap.Save(temp,format==".png"?System.Drawing.Imaging.ImageFormat.Png:format==".jpg"||format==".jpeg"?System.Drawing.Imaging.ImageFormat.Jpeg:format==".tif"||format==".tiff"?System.Drawing.Imaging.ImageFormat.Tiff:System.Drawing.Imaging.ImageFormat.Bmp);}}
    /// <summary>
    /// One SaveWait is shared by every attempt and by the swap loop in WriteOnce, so all lock waits
    /// draw on a single budget.
    /// </summary>
    public CurrentFile Write(List<Cel> list, int delay, Action<int> step, out List<Cel> refreshed) { var wait=new SaveWait(step); while(true)try{return WriteOnce(list,delay,step,wait,out refreshed);}catch(IOException error){if(!wait.Retry(error))throw;}}
    CurrentFile WriteOnce(List<Cel> list, int delay, Action<int> step, SaveWait wait, out List<Cel> refreshed) {
        // Temporaries get a ".save-" prefix and a fresh GUID in the target's own folder. target
        // starts as the pair of the temporary.
        refreshed=null; if (Blocked!="") throw new InvalidOperationException(Blocked+" 原文件未改动，可使用“另存为”。"); if(list.Count<1||!Raster&&Format<0&&NativeKind<0)throw new InvalidOperationException("当前格式无法安全写回，请使用“另存为”。"); CheckStamp(); ValidatePath(FileName);ValidatePath(SideName); string folder=Path.GetDirectoryName(FileName), ext=IO.Ext(FileName), run=Guid.NewGuid().ToString("N"), temp=Path.Combine(folder,".save-"+run+ext), tempSide=Pack.Pair(temp), target=tempSide; try {
            // A placement temporary holding X and Y on two lines is written only when the first
            // frame moved from its position at open.
            if(Raster){WriteRaster(temp,list,delay);if(list[0].X!=OriginalX||list[0].Y!=OriginalY){Directory.CreateDirectory(Path.GetDirectoryName(SideName));target=Path.Combine(Path.GetDirectoryName(SideName),".save-"+run+".tmp");File.WriteAllText(target,list[0].X+"\r\n"+list[0].Y);}if(step!=null)step(list.Count);}
            else if(NativeKind>=0)Pak.WriteArchive(temp,NativeKind,list,Password,step,OriginalHeader); else Pack.Save(temp, Format, list, step, this);
            // Reading the temporary back checks what actually reached disk, not the in-memory
            // frames.
            var next=new CurrentFile(temp){GeeLayout=GeeLayout};refreshed=Pack.Load(temp,next,Password);
            if(NativeKind>=0)Pak.Compare(list,refreshed,step); if(refreshed.Count!=list.Count)throw new InvalidDataException("回读帧数不一致，已取消写入。");
            if(Raster){next.SetRaster(list);for(int frame=0;frame<list.Count;frame++)refreshed[frame]=refreshed[frame].At(list[frame].X,list[frame].Y);}
            // Only the first non-empty frame is decoded, as a spot check that its bitmap matches
            // the reported width and height.
            int pixelFrame=refreshed.FindIndex(c=>!c.Empty); if(pixelFrame>=0)using(Bitmap bitmap=refreshed[pixelFrame].Bitmap())if(bitmap.Width!=refreshed[pixelFrame].W||bitmap.Height!=refreshed[pixelFrame].H)throw new InvalidDataException("回读尺寸不一致。"); if(step!=null)step(list.Count);
            // The history change is prepared now but applied only after the swap succeeds. A lock
            // is retried only while both temporaries still exist.
            Action applyHistory=Source.PrepareHistory(list,refreshed); while(true)try{Replace(temp,target);break;}catch(IOException error){if(!File.Exists(temp)||target!=null&&!File.Exists(target)||!wait.Retry(error))throw;}
            // next moves from the temporary to the real paths and is restamped, making this save
            // the new baseline.
            next.Source.Path=next.FileName=FileName; next.SideName=SideName; applyHistory();next.stamp=Stamp(FileName);next.sideStamp=Stamp(SideName); return next;
        } finally{Cleanup(temp);Cleanup(target);}
    }
    sealed class SaveWait {
        readonly Action<int> progress; int remaining=30;
        internal SaveWait(Action<int> step){progress=step;}
        /// <summary>
        /// The low 16 bits of the HRESULT hold the Win32 error. Only sharing violation (32), lock
        /// violation (33) and user-mapped file (1224) are waited on. That allows 30 waits of 200
        /// ms, about six seconds, before throwing.
        /// </summary>
        internal bool Retry(IOException error){int code=Marshal.GetHRForException(error)&0xFFFF;if(code!=32&&code!=33&&code!=1224)return false;
            if(remaining-->0){if(progress!=null)progress(-1);System.Threading.Thread.Sleep(200);return true;}throw new IOException("微端或其他程序仍占用资源或配套索引，不允许写入。编辑已保留，请解除占用后再按 Ctrl + S。",error);}}
    /// <summary>
    /// A replaceable target is swapped by File.Replace or File.Move. A held target is rewritten in
    /// place, with the staged file acting as a journal: new bytes followed by the old ones.
    /// </summary>
    sealed class SavePart:IDisposable{readonly string staged,target;readonly bool exists;FileStream shared,journal;long oldLength,newLength;byte[] oldIndex;DateTime originalTime;bool touched;readonly byte[] buffer=new byte[65536];
        internal SavePart(string from,string to,bool present){staged=from;target=to;exists=present;}
        internal void Prepare(bool index){newLength=new FileInfo(staged).Length;if(!exists)return;originalTime=File.GetLastWriteTimeUtc(target);
            // Only the index part keeps a byte copy. The main part is published last, and a
            // replace-path publish is marked touched only once it succeeds.
            if(MayReplace(target)){if(index)oldIndex=IO.Bytes(target,0,checked((int)new FileInfo(target).Length));return;}
            shared=new FileStream(target,FileMode.Open,FileAccess.ReadWrite,FileShare.ReadWrite,65536);oldLength=shared.Length;shared.Lock(0,Math.Max(oldLength,newLength)+1);
            // For example, 100 new bytes and an 80-byte original give a 180-byte journal. Publish
            // copies bytes 0-99 and truncates to 100; Restore copies 100-179 back and truncates to
            // 80.
            journal=new FileStream(staged,FileMode.Open,FileAccess.ReadWrite,FileShare.None,65536);journal.Position=newLength;Copy(shared,journal,oldLength);journal.Flush();}
        /// <summary>
        /// A short read means the source shrank, so the copy stops instead of writing a partial
        /// file.
        /// </summary>
        void Copy(Stream source,Stream dest,long bytes){while(bytes>0){int n=source.Read(buffer,0,(int)Math.Min(bytes,buffer.Length));if(n==0)throw new EndOfStreamException("写入时文件长度发生了变化。");dest.Write(buffer,0,n);bytes-=n;}}
        void Rewrite(long offset,long length){journal.Position=offset;shared.Position=0;Copy(journal,shared,length);shared.SetLength(length);shared.Flush();}
        /// <summary>
        /// On the in-place path touched is set before rewriting, so a rewrite that fails midway is
        /// still rolled back.
        /// </summary>
        internal void Publish(){if(shared!=null){touched=true;Rewrite(0,newLength);return;}if(exists)File.Replace(staged,target,null);else File.Move(staged,target);touched=true;}
        /// <summary>
        /// Restore also resets the original write time; a target that did not exist before is
        /// deleted.
        /// </summary>
        internal void Restore(){if(!touched)return;if(shared!=null){Rewrite(newLength,oldLength);shared.Dispose();shared=null;File.SetLastWriteTimeUtc(target,originalTime);return;}
            if(!exists){File.Delete(target);return;}File.WriteAllBytes(staged,oldIndex);File.SetLastWriteTimeUtc(staged,originalTime);File.Replace(staged,target,null);}
        /// <summary>
        /// The shared handle and its lock are released first. The journal is then cut back to the
        /// new data and closed, leaving it for Cleanup.
        /// </summary>
        public void Dispose(){try{if(shared!=null)shared.Dispose();}finally{if(journal!=null)using(journal)journal.SetLength(newLength);}}}
}
