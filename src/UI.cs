/*
 * Builds the editor's Windows Forms controls and dialogs from one palette and a pixel-sized font,
 * placing each control at fixed bounds on its host. Buttons send their actions through Run, so a
 * thrown error becomes a message box instead of escaping the click handler. The open picker
 * returns null on cancel, and the save picker refuses names it cannot use.
 */
namespace SoldaLin;

using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class UI {
    public static Color Ink=Color.FromArgb(26,40,65),Muted=Color.FromArgb(68,85,110),Line=Color.FromArgb(221,228,237);
    public static Color Blue=Color.FromArgb(34,95,225),Pale=Color.FromArgb(237,243,253),Dark=Color.FromArgb(23,36,57),Paper=Color.FromArgb(245,248,252);
    /// <summary>
    /// Size 13 is drawn at 14 pixels, so the default matches an explicit 14. Every call creates a
    /// new Font.
    /// </summary>
    public static Font Font(int size=13, bool bold=false) => new Font(ServerText.Family, size==13?14:size, bold?FontStyle.Bold:FontStyle.Regular, GraphicsUnit.Pixel);
    /// <summary>
    /// Returns the control typed as passed so callers can keep configuring it.
    /// </summary>
    public static T Put<T>(Control host,T c,int x,int y,int w,int h) where T:Control { c.SetBounds(x,y,w,h); host.Controls.Add(c); return c; }
    /// <summary>
    /// Titles use Ink at 14 px bold; other labels use Muted at the default size.
    /// </summary>
    public static Label Text(Control host,string text,int x,int y,int w,int h=24,bool title=false) => Put(host,new SharpLabel{Text=text,ForeColor=title?Ink:Muted,Font=Font(title?14:13, title),TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true},x,y,w,h);
    public static Button Btn(Control host,string text,int x,int y,int w,Action call,bool primary=false,int h=32) { var b=Put(host,new SharpButton{Text=text,Font=Font(13,primary),BackColor=primary?Blue:Paper,ForeColor=primary?Color.White:Ink,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,UseVisualStyleBackColor=false},x,y,w,h); b.FlatAppearance.BorderSize=primary?0:1; b.FlatAppearance.BorderColor=Line; b.FlatAppearance.MouseOverBackColor=primary?Color.RoyalBlue:Color.FromArgb(223,234,252); b.Click+=(s,e)=>Run(call); return b; }
    /// <summary>
    /// Cancellation is dropped silently and any other exception shows only its message, so actions
    /// can abort simply by throwing.
    /// </summary>
    public static void Run(Action a) { try { a(); } catch(OperationCanceledException) { } catch(Exception x) { MessageBox.Show(x.Message,"telrotec · 操作未完成",MessageBoxButtons.OK,MessageBoxIcon.Information); } }
    /// <summary>
    /// The start value is clamped into lo..hi, since NumericUpDown throws on an out-of-range Value;
    /// 250 with range 0..100 becomes 100.
    /// </summary>
    public static NumericUpDown Num(Control host,int value,int lo,int hi,int x,int y,int w) => Put(host,new NumericUpDown{Minimum=lo,Maximum=hi,Value=Math.Min(hi,Math.Max(lo,value)),Font=Font(14,false)},x,y,w,28);
    /// <summary>
    /// item must index into options; an empty array makes SelectedIndex=0 throw.
    /// </summary>
    public static ComboBox Choice(Control host,string[] options,int x,int y,int w,int item=0) { var c=Put(host,new ComboBox{Font=Font(13,false),DropDownStyle=ComboBoxStyle.DropDownList,FlatStyle=FlatStyle.Standard},x,y,w,28); c.Items.AddRange(options); c.SelectedIndex=item; return c; }
    public static CheckBox Tick(Control host,string text,bool value,int x,int y,int w) => Put(host,new CheckBox{Text=text,Checked=value,ForeColor=Ink},x,y,w,26);
    public static string PickFolder(string title) => FolderPicker.Pick(title);
    public static string[] Files(bool many,bool images) { string f=images?"图片序列|*.png;*.bmp;*.gif;*.jpg;*.jpeg;*.tif;*.tiff;*.uib;*.mmap":"资源包和图片|*.pak;*.jpk;*.pdb;*.rom;*.psk;*.uib;*.mmap;*.wil;*.wis;*.wzl;*.miz;*.lib;*.zl;*.wtl;*.wix;*.wzx;*.mix;*.png;*.bmp;*.jpg;*.jpeg;*.gif;*.tif;*.tiff"; using var d=new OpenFileDialog{Title=images?"导入图片 · 按文件编号排序":"打开资源",Multiselect=many,Filter=f+"|所有文件|*.*",RestoreDirectory=true}; return d.ShowDialog()==DialogResult.OK?d.FileNames:null; }
    /// <summary>
    /// OverwritePrompt is off because existing paths are refused outright. With ext ".png" the
    /// filter reads "PNG 文件|*.png". Refusals are IOExceptions that Run shows.
    /// </summary>
    public static string Target(string name,string ext) { using var d=new SaveFileDialog{Filter=ext.Substring(1).ToUpper()+" 文件|*"+ext,FileName=name+ext,DefaultExt=ext.TrimStart('.'),AddExtension=true,OverwritePrompt=false,RestoreDirectory=true}; if(d.ShowDialog()!=DialogResult.OK)return null; if(File.Exists(d.FileName)||Directory.Exists(d.FileName))throw new IOException("文件名已使用，请选择新名称。"); if(IO.Ext(d.FileName)!=ext)throw new IOException("请选择 "+ext+" 后缀。"); return d.FileName; }
    public static Form Dialog(string title,int height,int width=400) => new Form { Text=title,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false,ShowIcon=false,Font=Font(),BackColor=Color.White,ClientSize=new Size(width,height) };
    /// <summary>
    /// OK ends 22 px from the right and bottom edges, and Cancel ends 8 px left of OK. Their empty
    /// actions let DialogResult close the form, and Enter and Escape map to them.
    /// </summary>
    public static bool Ask(Form d,string title="确定") { int x=d.ClientSize.Width-126,y=d.ClientSize.Height-54; var ok=Btn(d,title,x,y,104,()=>{},true); ok.DialogResult=DialogResult.OK; d.AcceptButton=ok; var no=Btn(d,"取消",x-92,y,84,()=>{}); no.DialogResult=DialogResult.Cancel; d.CancelButton=no; return d.ShowDialog(Form.ActiveForm)== DialogResult.OK; }
    /// <summary>
    /// Returns null on cancel. The whole number is preselected so typing replaces it.
    /// </summary>
    public static int? Number(string prompt,int start,int min,int max) { using var d=Dialog(prompt,132,330); var n=Num(d,start,min,max,22,24,286); n.Select(0,n.Text.Length); return Ask(d,"确定")?(int)n.Value:(int?)null; }
    public static void Draw(Graphics g,string s,Font f,Color color,Rectangle area,bool center=false) { ServerText.Paint(g,area,s,f,color,center?StringAlignment.Center:StringAlignment.Near,false); }
    public static void Mark(Graphics g,int x,int y,float scale) { Emblem.Paint(g,x,y,32*scale,false); }
}
/// <summary>
/// Double buffering and ResizeRedraw avoid flicker and repaint the panel on every resize.
/// </summary>
internal class Board:Panel { public Board(){DoubleBuffered=true;ResizeRedraw=true;} }
