// Stand-in for the Windows OCR engine (Windows.Media.Ocr.OcrEngine), which these machines lack: the picture is handed to Debian's `tesseract` command (package tesseract-ocr) and its TSV output is read back as lines of words with their boxes in pixels.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ValroLor
{
    internal static class WindowsOcr
    {
        // OcrEngine.MaxImageDimension: Windows OCR refuses a picture wider or taller than this.
        public const int MaxImageDimension = 10000;

        public sealed class Word { public string Text = ""; public double X, Y, Width, Height; }
        public sealed class Line { public List<Word> Words = new List<Word>(); }

        private static readonly object gate = new object();
        private static string tool;
        private static List<string> installed;

        // The engine: VALROLOR_TESSERACT, else tesseract on the PATH or in its usual places.
        private static string Tool()
        {
            string own = Environment.GetEnvironmentVariable("VALROLOR_TESSERACT");
            if (!string.IsNullOrEmpty(own) && File.Exists(own)) return own;
            var places = new List<string> { "/usr/bin/tesseract", "/usr/local/bin/tesseract",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tesseract-OCR", "tesseract.exe") };
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                if (dir.Trim() != "") { places.Add(Path.Combine(dir.Trim(), "tesseract")); places.Add(Path.Combine(dir.Trim(), "tesseract.exe")); }
            return places.FirstOrDefault(File.Exists);
        }

        private static string Run(string exe, string args, CancellationToken cancel, out string error)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            psi.EnvironmentVariables["OMP_THREAD_LIMIT"] = "1";
            using (Process p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEndAsync();
                var errors = p.StandardError.ReadToEndAsync();
                var started = DateTime.UtcNow;
                while (!p.WaitForExit(100))
                {
                    if (cancel.IsCancellationRequested || DateTime.UtcNow - started > TimeSpan.FromMinutes(3))
                    {
                        try { p.Kill(); } catch (InvalidOperationException) { }
                        p.WaitForExit();
                        cancel.ThrowIfCancellationRequested();
                        throw new TimeoutException("the text recognizer took too long on one page");
                    }
                }
                p.WaitForExit();
                error = errors.Result.Trim();
                if (p.ExitCode != 0) throw new InvalidOperationException(error != "" ? error.Split('\n')[0].Trim() : "the text recognizer stopped with code " + p.ExitCode);
                return output.Result;
            }
        }

        /// <summary>
        /// The languages to read in, as the engine names them ("fra+eng"): those of the user's
        /// profile that are installed, else any installed one, like
        /// OcrEngine.TryCreateFromUserProfileLanguages. null when there is none: noEngine then
        /// tells that the engine itself is missing rather than its languages.
        /// </summary>
        public static string Languages(out bool noEngine)
        {
            noEngine = false;
            lock (gate)
            {
                if (installed == null)
                {
                    tool = Tool();
                    installed = new List<string>();
                    if (tool != null)
                    {
                        try
                        {
                            string error;
                            string list = Run(tool, "--list-langs", CancellationToken.None, out error);
                            installed = list.Split('\n').Select(x => x.Trim()).Where(x => x != "" && !x.Contains(" ") && !x.EndsWith(":") && x != "osd" && x != "equ").ToList();
                        }
                        catch (Exception) { tool = null; }
                    }
                }
                if (tool == null) { noEngine = true; return null; }
                var map = new Dictionary<string, string> { { "en", "eng" }, { "fr", "fra" }, { "es", "spa" }, { "de", "deu" }, { "zh", "chi_sim" }, { "ar", "ara" }, { "it", "ita" }, { "pt", "por" }, { "ru", "rus" }, { "tr", "tur" } };
                var wanted = new List<string>();
                foreach (CultureInfo c in new[] { CultureInfo.CurrentUICulture, CultureInfo.CurrentCulture })
                {
                    string code;
                    if (map.TryGetValue(c.TwoLetterISOLanguageName, out code) && installed.Contains(code) && !wanted.Contains(code)) wanted.Add(code);
                }
                if (installed.Contains("eng") && !wanted.Contains("eng")) wanted.Add("eng");
                if (wanted.Count == 0 && installed.Count > 0) wanted.Add(installed[0]);
                return wanted.Count == 0 ? null : string.Join("+", wanted.ToArray());
            }
        }

        /// <summary>
        /// The lines of text on the picture, top to bottom, each with its words left to right and
        /// their boxes in pixels (origin at the top left), like OcrEngine.RecognizeAsync.
        /// </summary>
        public static List<Line> Recognize(string imagePath, string languages, CancellationToken cancel)
        {
            bool noEngine;
            if (Languages(out noEngine) == null) throw new InvalidOperationException("no text recognizer is installed");
            string error;
            string tsv = Run(tool, "\"" + imagePath + "\" stdout -l " + languages + " tsv", cancel, out error);
            var lines = new List<Line>();
            string key = null;
            Line line = null;
            // level page block paragraph line word left top width height confidence text
            foreach (string row in tsv.Split('\n'))
            {
                string[] c = row.TrimEnd('\r').Split('\t');
                int level, left, top, width, height;
                if (c.Length < 12 || !int.TryParse(c[0], out level) || level != 5) continue;
                string text = c[11].Trim();
                if (text == "" || !int.TryParse(c[6], out left) || !int.TryParse(c[7], out top) || !int.TryParse(c[8], out width) || !int.TryParse(c[9], out height)) continue;
                string k = c[1] + "/" + c[2] + "/" + c[3] + "/" + c[4];
                if (k != key) { line = new Line(); lines.Add(line); key = k; }
                line.Words.Add(new Word { Text = text, X = left, Y = top, Width = width, Height = height });
            }
            return lines;
        }
    }
}
