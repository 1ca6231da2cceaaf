using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ValroLor
{
    internal static class ErrorLog
    {
        /// Where the program keeps what it could not do - beside the data, so a bug report is one file away.
        const long MaxBytes = 1024 * 1024;                              // Old versions are dropped, so the file never grows past roughly 2 MB.

        /// A test points this at its own folder so it can check a line of it, and so it makes no log file beside the real book.
        internal static string FolderOverride;

        internal static string FilePath
        {
            get
            {
                // An explicit override wins; otherwise a test store logs beside its test folder,
                // and only then is the user's local application data used.
                string folder = FolderOverride ?? (ImsStore.Override != null ? L.BesideTestFolder("Logs") : null)
                    ?? Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrightLedger"), "Logs");
                return Path.Combine(folder, "errors.log");
            }
        }

        /// Installed once, at the start of the message loop: from then on a program bug is written down instead of silently closing a window.
        static int installed;

        internal static void Install()
        {
            // The exchange makes a repeated call a no-op, so the handlers are never attached
            // twice.
            if (Interlocked.Exchange(ref installed, 1) == 1) return;
            Application.ThreadException += OnWindowError;
            AppDomain.CurrentDomain.UnhandledException += (s, e) => ProgramFault(e.ExceptionObject as Exception);
        }

        /// A bug the program did not catch first - on the main message thread, or one it never meant to survive.
        internal static void ProgramFault(Exception error)
        {
            CrashReports.Capture(error);        // The snapshot comes first: it must describe the screen at the moment of failure, not after the next click has changed it.
            Write(error, "program");
        }

        static void OnWindowError(object sender, ThreadExceptionEventArgs e)
        {
            CrashReports.Capture(e.Exception);
            Write(e.Exception, "window");
            // The log is written before this check, so a quiet run still records the error.
            if (Quiet.On) return;                           // A test turns Quiet on, so no error window interrupts the run.
            using (var failure = new ThreadExceptionDialog(e.Exception))
            {
                if (failure.ShowDialog() == DialogResult.Abort)
                {
                    Application.Exit();
                    // Application.Exit alone may return while other loops still run;
                    // Environment.Exit ends the process.
                    Environment.Exit(0);
                }
            }
            var main = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            // The pending crash is reviewed only when a main window is still open after the
            // dialog.
            if (main != null) CrashReports.Schedule(main, main.ReviewPendingCrash);
        }

        /// A note in the log that is not a crash.
        internal static void Note(string kind, string text)
        {
            try
            {
                // A quiet run with no test folder writes nothing, so tests leave no notes beside
                // the real book.
                if (Quiet.On && FolderOverride == null && ImsStore.Override == null) return;
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The check happens before the append, so one entry can push the file a little
                // past MaxBytes.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                {
                    string old = Path.Combine(Path.GetDirectoryName(path), "errors.old.log");
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                }
                File.AppendAllText(path, "==== " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC  ·  BrightLedger Software "
                    + Application.ProductVersion + "  ·  " + kind + "\r\n" + text + "\r\n\r\n", Encoding.UTF8);
            }
            catch (Exception) { }
        }

        internal static void Write(Exception error, string kind)
        {
            try
            {
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                {
                    string old = Path.Combine(Path.GetDirectoryName(path), "errors.old.log");
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                }
                var sb = new StringBuilder();
                sb.AppendLine("==== " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC  ·  BrightLedger Software "
                    + Application.ProductVersion + "  ·  " + kind + " error");
                try
                {
                    var opened = new List<string>();
                    // Form names can throw while windows are closing; in that case the line is
                    // dropped but the rest of the entry is still written.
                    foreach (Form f in Application.OpenForms)
                        opened.Add((f.Name.Length > 0 ? f.Name : f.GetType().Name) + " \"" + f.Text + "\"");
                    sb.AppendLine("Open windows: " + string.Join(" | ", opened.ToArray()));
                }
                catch (Exception) { }
                sb.AppendLine(error == null ? "(no exception details)" : error.ToString());
                sb.AppendLine();
                File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception) { }
        }
    }
}
