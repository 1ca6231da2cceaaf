/*
 * Records a small crash summary to a pending file and later shows it once for review. Capture and
 * Record write the assembly version, the exception type name if it resolves to a known Exception
 * type (otherwise "System.Exception"), and up to five "Type:Method" keys from this assembly's
 * ValroLor namespace. The file is written under a temporary name and then moved into place, so a
 * reader never sees a partial file. Schedule posts an offer to the main form's UI thread when a
 * pending file exists. ReviewAsync checks every line again against the loaded assemblies before
 * showing it. The shared presenting flag stops recording while a review runs and allows only one
 * review at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValroLor
{
    internal static class CrashReports
    {
        /// <summary>
        /// Caps both the summary that Record writes and the file size that ReadSummary accepts.
        /// </summary>
        private const int MaxBytes = 1200;
        private const int MaxMethods = 5;
        private static readonly Assembly App = typeof(CrashReports).Assembly;
        private static readonly Assembly[] KnownExceptions =
        {
            typeof(Exception).Assembly,
            typeof(System.ComponentModel.Win32Exception).Assembly,
            App
        };
        /// <summary>
        /// Allows a leading letter or underscore, then up to 119 more letters, digits, '_', '.' or
        /// '+', so at most 120 characters; ':' is excluded, which lets method keys split cleanly on
        /// it.
        /// </summary>
        private static readonly Regex Name = new Regex(@"\A[A-Za-z_][A-Za-z0-9_.+]{0,119}\z");
        /// <summary>
        /// 0 while idle and 1 while a review reads or shows the file; it is only touched through
        /// Interlocked.
        /// </summary>
        private static int presenting;

        internal static string PendingPath
        {
            // The pending report sits in the same folder as the error log.
            get { return Path.Combine(Path.GetDirectoryName(ErrorLog.FilePath), "customer-crash.pending"); }
        }

        private static bool KnownException(string name)
        {
            if (!Name.IsMatch(name)) return false;
            // A name passes only if it matches the pattern and resolves in one of the three
            // assemblies to an Exception-derived type; for example "System.IO.IOException" passes,
            // while free text fails.
            return KnownExceptions.Any(a => { Type type = a.GetType(name, false); return type != null && typeof(Exception).IsAssignableFrom(type); });
        }

        private static string MethodKey(MethodBase method)
        {
            // Returns null for frames outside this assembly or namespace, such as framework
            // methods, so those frames drop out of the summary.
            if (method == null || method.DeclaringType == null || method.DeclaringType.Assembly != App ||
                method.DeclaringType.Namespace != "ValroLor" || !Name.IsMatch(method.DeclaringType.FullName) || !Name.IsMatch(method.Name)) return null;
            return method.DeclaringType.FullName + ":" + method.Name;
        }

        private static bool KnownMethod(string key)
        {
            string[] parts = key.Split(':');
            if (parts.Length != 2 || !Name.IsMatch(parts[0]) || !Name.IsMatch(parts[1])) return false;
            Type type = App.GetType(parts[0], false);
            // The key is accepted only if some method declared on that type produces the same key,
            // so overloads share one key.
            return type != null && type.Namespace == "ValroLor" && type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Any(m => MethodKey(m) == key);
        }

        internal static void Capture(Exception error)
        {
            try
            {
                // Skipped in quiet mode or when not interactive; all exceptions are swallowed so
                // that crash handling cannot throw again.
                if (!Quiet.On && Environment.UserInteractive) Record(PendingPath, error);
            }
            catch (Exception) { }
        }

        internal static void Record(string path, Exception error)
        {
            // CompareExchange with 0,0 only reads the flag, so nothing is recorded while a review
            // is in progress; out-of-memory, stack overflow and access violation errors are not
            // recorded.
            if (error == null || error is OutOfMemoryException || error is StackOverflowException || error is AccessViolationException || Interlocked.CompareExchange(ref presenting, 0, 0) != 0) return;
            string temporary = null;
            try
            {
                // An existing pending report is kept, so the first crash stays until it is
                // reviewed.
                if (File.Exists(path)) return;
                string type = error.GetType().FullName;
                List<string> lines = new List<string> { App.GetName().Version.ToString(), KnownException(type) ? type : "System.Exception" };
                StackFrame[] frames = new StackTrace(error, false).GetFrames();
                // Only methods of this assembly in the "ValroLor" namespace are kept,
                // deduplicated, at most MaxMethods of them.
                if (frames != null) lines.AddRange(frames.Select(f => MethodKey(f.GetMethod())).Where(k => k != null).Distinct().Take(MaxMethods));
                string data = string.Join("\n", lines);
                // When the summary is too large, it falls back to just the version and type lines.
                if (Encoding.UTF8.GetByteCount(data) > MaxBytes) data = string.Join("\n", lines.Take(2));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A unique name plus FileMode.CreateNew means two writers never share a temporary
                // file.
                temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] content = new UTF8Encoding(false).GetBytes(data);
                    output.Write(content, 0, content.Length);
                    output.Flush(true);
                }
                // File.Move throws if the target appeared in the meantime; the catch swallows that
                // and the finally removes the temporary file.
                File.Move(temporary, path);
            }
            catch (Exception) { }
            finally
            {
                if (temporary != null) { try { File.Delete(temporary); } catch (Exception) { } }
            }
        }

        private static string ReadSummary(Stream stream)
        {
            // An empty or oversized file yields null, which ReviewAsync treats as invalid and
            // deletes.
            if (stream.Length < 1 || stream.Length > MaxBytes) return null;
            byte[] data = new byte[(int)stream.Length]; int read = 0;
            while (read < data.Length) { int n = stream.Read(data, read, data.Length - read); if (n == 0) return null; read += n; }
            // Only printable ASCII and '\n' are allowed, so a file with "\r\n" line endings is
            // rejected.
            if (data.Any(b => b != (byte)'\n' && (b < 32 || b > 126))) return null;
            string[] lines = Encoding.ASCII.GetString(data).Split('\n');
            Version version;
            if (lines.Length < 2 || lines.Length > 2 + MaxMethods || !Version.TryParse(lines[0], out version) || version.Revision < 0 || lines[0] != version.ToString() || !KnownException(lines[1])) return null;
            List<string> shown = new List<string> { "Version: " + lines[0], "Exception: " + lines[1] };
            foreach (string method in lines.Skip(2))
            {
                if (!KnownMethod(method)) return null;
                // For display, "ValroLor.MainForm:Load" becomes "ValroLor.MainForm.Load".
                shown.Add("Method: " + method.Replace(':', '.'));
            }
            return string.Join("\r\n", shown);
        }

        internal static void Review(string path, Action<string> display)
        {
            // A blocking wrapper. The display counts as accepted, so the file is deleted after it
            // is shown.
            ReviewAsync(path, summary => { display(summary); return Task.FromResult(true); }).GetAwaiter().GetResult();
        }

        internal static async Task ReviewAsync(string path, Func<string, Task<bool>> display)
        {
            // The flag moves from 0 to 1 only when it was 0, so a second concurrent review returns
            // at once.
            if (!File.Exists(path) || Interlocked.CompareExchange(ref presenting, 1, 0) != 0) return;
            try
            {
                // FileShare.Delete lets the File.Delete below remove the file while this stream
                // still holds it open.
                using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete))
                {
                    string summary = ReadSummary(input);
                    // An invalid summary is deleted without being shown, and a display returning
                    // false keeps the file for later; ConfigureAwait(true) resumes on the captured
                    // context.
                    if (summary == null || await display(summary).ConfigureAwait(true)) File.Delete(path);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally { Interlocked.Exchange(ref presenting, 0); }
        }

        internal static void Schedule(Form main, Action offer)
        {
            if (main == null || main.IsDisposed || !main.IsHandleCreated || Quiet.On || !Environment.UserInteractive) return;
            // BeginInvoke queues the offer on the form's thread; the form state is checked again
            // when it runs, because the form may have closed or been hidden by then.
            try { if (File.Exists(PendingPath)) main.BeginInvoke(new Action(() => { if (!main.IsDisposed && main.Visible && !Quiet.On) { try { offer(); } catch (Exception) { } } })); }
            catch (Exception) { }
        }
    }
}
