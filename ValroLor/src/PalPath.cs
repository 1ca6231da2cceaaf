using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    // Thrown when the folder leaves no room for a file name under the 259-character path limit.
    public sealed class PalPathLong : IOException
    {
        public readonly string Folder;
        public PalPathLong(string folder) : base(L.F("palPathLong", folder)) { Folder = folder; }
    }

    // Thrown when all ninety-nine names for a file are taken.
    public sealed class PalNoName : IOException
    {
        public PalNoName(string first) : base(L.F("palNoFreeName", first)) { }
    }

    public sealed class PalOut
    {
        public string Path = "";
        public string First = "";   // the name the files would have without any marks
        public string Why = "";     // why `First` could not be used
        public string Stem = "";    // the name the files are built from, truncated and marked if they had to be
    }

    public static class PalFiles
    {
        internal static Action<string> Hook;      // "tmp" = the .tmp file is written; "copy" = File.Replace failed and the copy is about to run
        internal static bool ReplaceFails;        // makes File.Replace fail, for tests

        // Writes the whole file through a .tmp beside it. An existing file that is open elsewhere
        // refuses at once; otherwise the .tmp is moved or replaced in, with a copy where Replace fails.
        public static void Write(string path, byte[] bytes)
        {
            // Opening with no sharing makes a file held open elsewhere throw here, before anything
            // has been written.
            if (File.Exists(path))
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            string tmp = path + ".tmp";
            using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            { f.Write(bytes, 0, bytes.Length); f.Flush(true); }
            if (Hook != null) Hook("tmp");
            if (!File.Exists(path))
            {
                File.Move(tmp, path);
                return;
            }
            try
            {
                if (ReplaceFails) throw new IOException("File.Replace refused (test)");
                // Replace swaps the .tmp in and removes it. Where it throws an IOException, the
                // copy below overwrites in place instead.
                File.Replace(tmp, path, null, true);
            }
            catch (IOException)
            {
                if (Hook != null) Hook("copy");
                File.Copy(tmp, path, true);
                File.Delete(tmp);
            }
        }

        // Appends each row on a line of its own. An empty file gets the header first, and a last
        // line without a line end is closed off before the rows. A sharing conflict is tried again
        // up to three times, 200 ms apart.
        public static void Append(string path, string header, IList<string> rows)
        {
            if (rows.Count == 0) return;
            // Only sharing violations are retried, after attempts 0 to 2, so there are four tries
            // in all.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // FileShare.Read lets others read while the append runs, but not write.
                    using (var s = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
                    {
                        var sb = new StringBuilder();
                        if (s.Length == 0) sb.Append(header).Append("\r\n");
                        else { s.Seek(-1, SeekOrigin.End); if (s.ReadByte() != 10) sb.Append('\0').Append("\r\n"); }
                        foreach (var r in rows) sb.Append(r).Append("\r\n");
                        var b = new UTF8Encoding(false).GetBytes(sb.ToString());
                        s.Seek(0, SeekOrigin.End);
                        s.Write(b, 0, b.Length);
                        s.Flush(true);
                    }
                    return;
                }
                catch (IOException e)
                {
                    if (attempt >= 3 || !Sharing(e)) throw;
                    System.Threading.Thread.Sleep(200);
                }
            }
        }

        // True for a sharing or lock violation.
        internal static bool Sharing(Exception ex)
        {
            if (!(ex is IOException)) return false;
            // The low 16 bits of the HRESULT carry the Win32 error: 32 is a sharing violation and
            // 33 is a lock violation.
            int code = System.Runtime.InteropServices.Marshal.GetHRForException(ex) & 0xFFFF;
            return code == 32 || code == 33;
        }

        public static string Stem(string folder, string stem, string suffix, string ext)
        {
            // 259 less the folder and its separator, and less the longest tail a name can get
            // (suffix, " (99)", extension and ".tmp"). For example, a 200-character folder with
            // suffix "_pal" and ".xlsx" leaves 259 - 201 - 18 = 40 characters.
            int room = 259 - (folder.Length + 1) - (suffix + " (99)" + ext + ".tmp").Length;
            if (room < 8)
                throw new PalPathLong(folder);
            var s = (stem ?? "").Trim();
            int cap = Math.Min(room, 80);
            if (s.Length > cap)
            {
                var tag = "~" + Sha256(Encoding.UTF8.GetBytes(s)).Substring(0, 6);
                // A cut name keeps a "~" and 6 hex characters of its full hash, so two long names
                // that share a start still differ. When cap is 11 or less, the name is only cut.
                s = cap > tag.Length + 4
                    ? s.Substring(0, cap - tag.Length).TrimEnd(' ', '.') + tag
                    : s.Substring(0, cap);
            }
            // Windows drops trailing spaces and dots from names, so they are removed; a stem left
            // empty becomes "_".
            s = s.TrimEnd(' ', '.');
            return s == "" ? "_" : s;
        }

        // Finds the first of up to 99 names that is free, or that holds bytes this program
        // recorded writing.
        public static PalOut OutPath(string folder, string stem, string suffix, string ext,
                                     Func<string, List<string>> written)
        {
            var r = new PalOut { Stem = Stem(folder, stem, suffix, ext) };
            r.First = Path.Combine(folder, r.Stem + suffix + ext);
            for (int n = 1; n <= 99; n++)
            {
                string p = n == 1 ? r.First
                    : Path.Combine(folder, r.Stem + suffix + " (" + n + ")" + ext);
                // The first free name wins. A taken name is reused only if it can be opened
                // exclusively and its hash is among those recorded for that file name.
                if (!File.Exists(p)) { r.Path = p; return r; }
                // Overwrite only when the bytes on disk are the ones that were recorded as written.
                string busy = free(p);
                if (busy == "")
                {
                    var same = written == null ? null : written(Path.GetFileName(p));
                    if (same == null || same.Count == 0) busy = "unrecorded";
                    else if (!same.Contains(PalFiles.Sha256File(p))) busy = "edited";
                    else { r.Path = p; return r; }
                }
                // Only the reason the unmarked name was refused is kept, for the caller to show.
                if (n == 1) r.Why = busy;
            }
            throw new PalNoName(Path.GetFileName(r.First));
        }

        private static string free(string p)
        {
            // Opening with no sharing shows that no one else holds the file.
            try { using (new FileStream(p, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } return ""; }
            catch (IOException) { return "busy"; }
            catch (UnauthorizedAccessException) { return "denied"; }
        }

        public static string Sha256(byte[] b)
        {
            using (var h = SHA256.Create()) return hex(h.ComputeHash(b));
        }
        public static string Sha256File(string path)
        {
            try
            {
                using (var s = InvoiceImport.OpenShared(path))
                using (var h = SHA256.Create()) return hex(h.ComputeHash(s));
            }
            catch (Exception) { return ""; }
        }
        private static string hex(byte[] h)
        {
            var sb = new StringBuilder(h.Length * 2);
            foreach (var x in h) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }

    public sealed class PalShare
    {
        public decimal Qty;
        public int Ctns;
        public string Key = "", Cartons = "";
    }

    public sealed class PalLine
    {
        // A line is referred to by its invoice item number when it has one, by its row otherwise.
        public int Row;
        public string Ref { get { return Item != "" ? Item : Row.ToString(System.Globalization.CultureInfo.InvariantCulture); } }
        public string Item = "";    // invoice item no., as written
        public string Part = "";
        public string Name = "";
        public string Unit = "";
        public decimal Qty;
        public string CaseText = "";   // what the case column printed
        public string Reading = "";    // how the weight was read
        // NaN = not read.
        public double NetU = double.NaN, GrossU = double.NaN, NetT = double.NaN, GrossT = double.NaN;
        public List<PalShare> Shares = new List<PalShare>();
        public string Cartons = "";
        public string Remark = "";
        /// <summary>
        /// Shares are copied one by one so the copy can change them without touching the source.
        /// MemberwiseClone alone would share the list.
        /// </summary>
        internal PalLine Copy() { var c = (PalLine)MemberwiseClone(); c.Shares = Shares.Select(x => new PalShare { Key = x.Key, Qty = x.Qty, Cartons = x.Cartons, Ctns = x.Ctns }).ToList(); return c; }
    }

    public sealed class PalPackage
    {
        public int No;
        public string Key = "", Kind = "";
        public double Kg = double.NaN;
        public bool KindDeduced;
        public int L, W, H;                    // millimetres
        public string From = "";
        public string Pallet = "";
        public double ContentNet, ContentGross;
        public decimal Pieces;
        public int Lines;
        public bool Added, Apart, Out;
        // What was entered for the package, by field; "include" says why it is out.
        public Dictionary<string, PalJournalRow> Typed;
        public bool Built, EstKg, EstSize;
        public int Cartons;
        public double Tare;
        /// <summary>
        /// Millimetres are converted to cubic metres: 1200 × 800 × 1000 mm gives 0.96. The result
        /// is 0 if any side is missing.
        /// </summary>
        public double Cbm { get { return L > 0 && W > 0 && H > 0 ? L / 1000.0 * W / 1000 * H / 1000 : 0; } }
        public string OutWhy(string lang)
        {
            if (Apart) return PalText.In(lang, "palApart");
            if (Out)
            {
                // A package left out with no record of the include field falls back to "-" in
                // place of who and when.
                if (Typed == null || !Typed.TryGetValue("include", out var row)) return PalText.F(lang, "palUnticked", "-", "-");
                return PalReport.By(lang, "palUnticked", row);
            }
            return null;
        }
        public PalPackage Copy() { return (PalPackage)MemberwiseClone(); }
    }

    public sealed class PalCheck
    {
        public PalLine Line;
        public string Code = "", Level = "";   // B = blocks
        public string Package = "", Variant = "";
        public object[] Args = new object[0];
    }

    public sealed class PalSub
    {
        public string Key;
        public object[] Args;
        public PalSub(string key, params object[] args) { Key = key; Args = args; }
    }

    public sealed class PalDec
    {
        public double V;
        public int D;
        public PalDec(double v, int d) { V = v; D = d; }
    }
}
