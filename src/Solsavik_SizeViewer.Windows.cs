/*
 * Scans a folder tree with Win32 find calls into a tree of Node entries, and supplies helpers that
 * format sizes, lay out a squarified treemap, group files by extension and label system paths.
 * Scan resets the shared static counters and file list, then Walk recurses, running in parallel
 * only below the root. Each folder adds its children's totals after they finish and keeps its 40
 * largest files as leaves, with the rest merged into one node. BigFiles is rebuilt only at the end
 * of Scan, so read it after Scan returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalsaRix.Windows {
  static class Logic {
    public static string Size(long n){
      if(n<1024)return n+" B";
      // Units are binary; e.g. 3,500,000 bytes / 1,048,576 = 3.34, shown as "3.3 MB".
      if(n<1024L*1024)return(n/1024.0).ToString("0")+" KB";
      if(n<1024L*1024*1024)return(n/1048576.0).ToString("0.0")+" MB";
      return (n/1073741824.0).ToString("0.00")+" GB";
    }
    public static string Pct(long part,long all){
      if(all<=0)return "";
      double v=part*100.0/all;
      // One decimal is used only when part is under 0.1% of all; e.g. part 7, all 10000 gives
      // 7000<10000, so 0.07 is shown as "0.1%".
      return v.ToString(part*1000<all?"0.0":"0")+"%";
    }
    public static string DeltaText(long d){
      // long.MinValue is excluded because Math.Abs would throw OverflowException on it; changes
      // under 1 MiB give "".
      if(d==long.MinValue||Math.Abs(d)<1048576)return "";
      return (d>0?"＋":"－")+Size(Math.Abs(d));
    }
    // Squarified treemap → one rect per (original-index, size>0)
    public static List<RectangleF> Squarify(IList<double> sizes,RectangleF box){
      // The array is indexed like sizes, so rects[i] belongs to sizes[i]; entries with size 0 or
      // below stay empty rectangles.
      var rects=new RectangleF[sizes.Count]; // gaps => zero rects (skipped)
      var idx=Enumerable.Range(0,sizes.Count).Where(i=>sizes[i]>0).OrderByDescending(i=>sizes[i]).ToList();
      double total=idx.Sum(i=>sizes[i]);
      if(total<=0||box.Width<=0||box.Height<=0)return rects.ToList();
      // scale turns sizes into areas so that all rectangles together fill the box exactly.
      double scale=box.Width*box.Height/total;
      var rem=box;int s=0;
      while(s<idx.Count){
        // Each row is laid along the shorter side w of the space left.
        float w=Math.Min(rem.Width,rem.Height);
        var row=new List<int>();
        double best=double.MaxValue;
        while(s<idx.Count){
          var trial=new List<int>(row){idx[s]};
          double t=Worst(trial.Select(i=>sizes[i]*scale).ToList(),w);
          // The first item is always taken; after that, items join the row while the worst aspect
          // ratio does not grow.
          if(row.Count>0&&t>best)break;
          row=trial;best=t;
          s++;
        }
        double rs=row.Sum(i=>sizes[i]*scale);
        // Row thickness is row area over side; e.g. area 200 on side 10 gives thick 20.
        float thick=(float)(rs/w);
        float pos=0;
        foreach(var i in row){
          float len=(float)(sizes[i]*scale/thick);
          rects[i]=rem.Width>=rem.Height?new RectangleF(rem.X,rem.Y+pos,thick,len)
                                        :new RectangleF(rem.X+pos,rem.Y,len,thick);
          pos+=len;
        }
        // The row uses a strip of the long side, so the space left shrinks by thick there.
        rem=rem.Width>=rem.Height?new RectangleF(rem.X+thick,rem.Y,rem.Width-thick,rem.Height)
                                 :new RectangleF(rem.X,rem.Y+thick,rem.Width,rem.Height-thick);
      }
      return rects.ToList();
    }
    static double Worst(List<double> areas,double side){
      double total=areas.Sum(),mx=areas.Max(),mn=areas.Min();
      double s2=side*side;
      // Gives the row's worst aspect ratio; e.g. areas {50,50} on side 10: max(100*50/10000,
      // 10000/(100*50)) = 2.
      return Math.Max(s2*mx/(total*total),total*total/(s2*mn));
    }
    public static List<KeyValuePair<string,long>> ByExt(IEnumerable<KeyValuePair<string,long>> files){
      var map=new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);
      foreach(var f in files){
        // Extensions compare case-insensitively, so ".JPG" and ".jpg" share a total, and files
        // with no extension share one bucket.
        string ext=Path.GetExtension(f.Key);if(string.IsNullOrEmpty(ext))ext="（拡張子なし）";
        long cur;map.TryGetValue(ext,out cur);map[ext]=cur+f.Value;
      }
      return map.OrderByDescending(x=>x.Value).ToList();
    }
    public static Dictionary<string,long> ParseLast(IEnumerable<string> lines){
      var d=new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);
      foreach(var line in lines){
        var p=line.Split('\t');long v;
        // Lines must be "path<TAB>number"; other lines are skipped, and a repeated path keeps its
        // last value.
        if(p.Length==2&&long.TryParse(p[1],out v))d[p[0]]=v;
      }
      return d;
    }
    public static bool IsSystem(string path){
      // Trimming and lowercasing let "C:\Windows\" match; the Contains test also covers anything
      // inside, e.g. "c:\windows\system32".
      var p=(path??"").TrimEnd('\\').ToLowerInvariant();
      return new[]{"\\windows","\\program files","\\program files (x86)","\\programdata",
                   "\\$recycle.bin","\\system volume information","\\recovery"}
             .Any(s=>p.EndsWith(s)||p.Contains(s+"\\"))
          || p.EndsWith("pagefile.sys")||p.EndsWith("hiberfil.sys")||p.EndsWith("swapfile.sys");
    }
    public static string Hint(string path){
      var p=(path??"").ToLowerInvariant();
      if(p.EndsWith("\\downloads"))return "ダウンロード: いらないインストーラーなどがたまりがち";
      if(p.EndsWith("\\appdata\\local\\temp")||p.EndsWith("\\windows\\temp"))return "一時ファイル: Windows の「ディスク クリーンアップ」で消せます";
      if(p.EndsWith("hiberfil.sys"))return "休止状態のためのファイル（消すには設定から）";
      if(p.EndsWith("pagefile.sys"))return "Windows が使う仮のメモリ（消さないでください）";
      if(p.EndsWith("\\$recycle.bin"))return "ごみ箱: 空にすると減ります";
      if(p.Contains("\\windows\\softwaredistribution"))return "Windows Update の置き場（ディスク クリーンアップで）";
      // No suffix matched, so there is no hint.
      return "";
    }
  }

  static class Scanner {
    // fast scan: FindFirstFileEx (files' sizes come with the listing)
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]
    static extern IntPtr FindFirstFileEx(string path,int level,out WIN32_FIND_DATA d,int op,IntPtr f,int flags);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]
    static extern bool FindNextFile(IntPtr h,out WIN32_FIND_DATA d);
    [DllImport("kernel32.dll")]
    static extern bool FindClose(IntPtr h);
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    struct WIN32_FIND_DATA{
      public uint attr,c1,c2,a1,a2,w1,w2,sizeHigh,sizeLow,r0,r1;
      [MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)] public string name;
      [MarshalAs(UnmanagedType.ByValTStr,SizeConst=14)] public string alt;
    }
    const uint DIR=0x10,REPARSE=0x400,CLOUD=0x400000,OFFLINE=0x1000;
    public static int Count;
    public static long CloudOnly;
    static List<KeyValuePair<string,long>> allFiles;
    static readonly object lk=new object();
    /// <summary>
    /// Only one Scan runs at a time, because each Scan resets the shared statics.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public static Node Scan(string path,CancellationToken cancel){
      Count=0;CloudOnly=0;
      allFiles=new List<KeyValuePair<string,long>>();
      var root=new Node(){Name=path,Path=path,IsDir=true,Kids=new List<Node>()};
      Walk(root,cancel,0);
      BigFiles=allFiles.OrderByDescending(x=>x.Value).Take(100).ToList();
      return root;
    }
    public static List<KeyValuePair<string,long>> Files{get{return allFiles;}}
    public static List<KeyValuePair<string,long>> BigFiles=new List<KeyValuePair<string,long>>();
    static void Walk(Node dir,CancellationToken cancel,int depth){
      if(cancel.IsCancellationRequested)return;
      WIN32_FIND_DATA d;var subs=new List<Node>();var fl=new List<KeyValuePair<string,long>>();
      // Level 1 and flag 2 are FindExInfoBasic and FIND_FIRST_EX_LARGE_FETCH.
      IntPtr h=FindFirstFileEx(Path.Combine(dir.Path,"*"),1,out d,0,IntPtr.Zero,2);
      // An unreadable folder is marked Denied and keeps size 0 and no children.
      if(h==new IntPtr(-1)){dir.Denied=true;return;}
      try{do{
        // continue in a do-while jumps to the loop test, so FindNextFile still advances.
        var name=d.name;if(string.IsNullOrEmpty(name)||name=="."||name=="..")continue;
        string full=Path.Combine(dir.Path,name);
        // Folders that are reparse points are not entered, so their contents add nothing.
        if((d.attr&DIR)!=0){if((d.attr&REPARSE)==0)subs.Add(new Node(){Name=name,Path=full,IsDir=true,Kids=new List<Node>(),Parent=dir});continue;}
        // クラウドのみ(未取得)は容量0: このファイルを表示している間に要求で取ってしまう不正確さを防ぐ
        long sz=((long)d.sizeHigh<<32)|d.sizeLow;
        // Files that exist only in the cloud count toward CloudOnly but add 0 to the tree.
        if((d.attr&(CLOUD|OFFLINE))!=0){Interlocked.Add(ref CloudOnly,sz);sz=0;}
        dir.Size+=sz;dir.Files++;
        fl.Add(new KeyValuePair<string,long>(full,sz));Interlocked.Increment(ref Count);
      }while(FindNextFile(h,out d)&&!cancel.IsCancellationRequested);}
      finally{FindClose(h);}
      // The lock is needed because the folders under the root are walked in parallel and all
      // append to this list.
      lock(lk)allFiles.AddRange(fl);
      if(depth==0)Parallel.ForEach(subs,new ParallelOptions{MaxDegreeOfParallelism=4},k=>Walk(k,cancel,depth+1)); // 浅い所だけ並列で降りる
      else foreach(var k in subs)Walk(k,cancel,depth+1);
      // This runs after every child walk has finished, because Parallel.ForEach returns only when
      // all are done.
      foreach(var k in subs){dir.Size+=k.Size;dir.Files+=k.Files;}
      // E.g. 50 files: the 40 largest become leaves and the other 10 become one lump node with
      // Files=10 and their summed bytes.
      var bigs=fl.Where(f=>f.Value>0).OrderByDescending(f=>f.Value).Take(40)
                 .Select(f=>new Node(){Name=Path.GetFileName(f.Key),Path=f.Key,Size=f.Value,Files=1,Parent=dir}).ToList();
      long bigSum=bigs.Sum(f=>f.Size),restBytes=fl.Sum(f=>f.Value)-bigSum;
      dir.Kids=subs.Concat(bigs).ToList();
      if(restBytes>0)dir.Kids.Add(new Node(){Name="（そのほかの小さなファイル）",Path=dir.Path,Size=restBytes,Files=Math.Max(0,fl.Count-bigs.Count),Parent=dir});
      dir.Kids=dir.Kids.OrderByDescending(k=>k.Size).ToList();
    }
  }
}
