/*
 * Program entry point that sets DPI awareness, creates the main form and, when the first argument
 * names an existing folder, starts a scan of it once the form is shown. Trim forces a garbage
 * collection and asks Windows to shrink the process working set.
 */
using System;
using System.Windows.Forms;

namespace ZalsaRix {
    static class Program {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr min, IntPtr max);

        /// <summary>
        /// Passing -1 for both limits tells SetProcessWorkingSetSize to remove as many pages as it
        /// can from the working set. Any failure is ignored.
        /// </summary>
        public static void Trim() { try { GC.Collect(); SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); } catch { } }
        [STAThread]
        static void Main(string[] args) {
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            var f = new MainForm();
            if (args.Length > 0 && System.IO.Directory.Exists(args[0]))
                f.Shown += (s, e) => f.BeginInvoke(new Action(() => f.StartFrom(args[0])));
            Application.Run(f);
        }
    }
}
