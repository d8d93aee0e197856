/*
 * Walks a directory tree depth first and builds a Node tree in which each folder holds its total
 * size and file count, with children sorted largest first. Files with the offline attribute are
 * not counted and add their length to CloudOnly. Folders that are reparse points or whose full
 * path is longer than 240 characters are not descended into. The public Scan resets the shared
 * static results, walks the tree, then fills BigFiles and Files from every file node. Cancellation
 * is checked throughout, and a cancelled walk returns null all the way up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ZalsaRix {
    /// <summary>
    /// File nodes have no Kids list, and a Parent of null marks the scan root. Denied is set when
    /// listing the folder's files or subfolders failed. Delta stays long.MinValue until MainForm
    /// finds a previous size to compare with.
    /// </summary>
    class Node {
        public string Name, Path;
        public long Size; public int Files;
        public bool IsDir;
        public List<Node> Kids;
        public Node Parent;
        public bool Denied;
        public long Delta = long.MinValue;
    }
    static class Scanner {
        /// <summary>
        /// Read by the UI timer while a scan runs, to show progress.
        /// </summary>
        public static int Count;
        static CancellationToken tok;
        public static long CloudOnly;
        public static readonly List<KeyValuePair<string, long>> BigFiles = new List<KeyValuePair<string, long>>();
        public static readonly Dictionary<string, long> Files = new Dictionary<string, long>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static Node Scan(string path, CancellationToken t) {
            // State is static, so only one scan may fill these at a time: a new scan waits until
            // the running one has returned, then clears its results.
            tok = t; Count = 0; CloudOnly = 0; BigFiles.Clear(); Files.Clear();
            var node = Scan(new DirectoryInfo(path));
            if (node == null) return null;
            var all = new List<KeyValuePair<string, long>>();
            Collect(node, all);
            // Sorts largest first. BigFiles then takes the first 100, or all of them when there
            // are fewer.
            all.Sort((a, b) => b.Value.CompareTo(a.Value));
            for (int i = 0; i < Math.Min(100, all.Count); i++) BigFiles.Add(all[i]);
            // Files is keyed by full path and holds every counted file. MainForm groups it by
            // extension.
            foreach (var f in all) Files[f.Key] = f.Value;
            return node;
        }
        static void Collect(Node n, List<KeyValuePair<string, long>> l) {
            if (n.Kids == null) return;
            foreach (var k in n.Kids) { if (k.IsDir) Collect(k, l); else l.Add(new KeyValuePair<string, long>(k.Path, k.Size)); }
        }
        static Node Scan(DirectoryInfo d) {
            if (tok.IsCancellationRequested) return null;
            var n = new Node { Name = d.Name, Path = d.FullName, IsDir = true, Kids = new List<Node>() };
            try {
                // If listing the files fails, the folder is marked Denied, but its subfolders are
                // still tried.
                foreach (var f in d.GetFiles()) {
                    if (tok.IsCancellationRequested) return null;
                    if ((f.Attributes & FileAttributes.Offline) != 0) { CloudOnly += f.Length; continue; }
                    n.Size += f.Length; n.Files++;
                    n.Kids.Add(new Node { Name = f.Name, Path = f.FullName, Size = f.Length, Files = 1, Parent = n });
                    // The shared lock `lk` guards this increment.
                    lock (lk) Count++;
                }
            } catch { n.Denied = true; }
            // Reparse points are not followed, so linked folders are not walked, and their
            // contents are not counted a second time.
            if (d.FullName.Length <= 240 && (d.Attributes & FileAttributes.ReparsePoint) == 0) {
                try {
                    foreach (var s in d.GetDirectories()) {
                        // A null from a cancelled subfolder ends this folder too, so no partial
                        // tree is returned.
                        var c = Scan(s); if (c == null) return null;
                        n.Size += c.Size; n.Files += c.Files; c.Parent = n; n.Kids.Add(c);
                    }
                } catch { n.Denied = true; }
            }
            // Largest-first order is what the folder list shows and what the treemap's Take(200)
            // relies on.
            n.Kids.Sort((a, b) => b.Size.CompareTo(a.Size));
            return n;
        }
        static readonly object lk = new object();
    }
}
