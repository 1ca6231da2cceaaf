using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ValroLor {
    /// <summary>
    /// Supplier document folders ("dossiers") in the workspace: one folder per supplier under
    /// documents\, each with a documents.tsv ledger (name, type, added, note per line) and a
    /// _removed folder for documents taken out. Files are copied in, never moved or overwritten.
    /// </summary>
    public static class Dossiers {
        const string Ledger = "documents.tsv";
        const string Removed = "_removed";
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>Document types in display order.</summary>
        public static readonly string[] Types = { "proforma", "invoice", "bl", "packing", "delivery", "origin", "bank", "domiciliation", "insurance", "customs", "other" };
        /// <summary>The documents an import file is expected to hold (the checklist).</summary>
        public static readonly string[] Required = { "invoice", "packing", "bl", "origin", "insurance", "domiciliation", "bank", "customs" };

        static readonly string[] Documents = { ".pdf", ".doc", ".docx", ".docm", ".dotx", ".dotm", ".xls", ".xlsx", ".xlsm", ".ods", ".odt", ".rtf",
            ".csv", ".tsv", ".txt", ".xml", ".json", ".htm", ".html", ".png", ".jpg", ".jpeg", ".jfif", ".tif", ".tiff", ".bmp", ".gif", ".webp", ".heic",
            ".zip", ".7z", ".rar", ".eml", ".msg" };
        static readonly string[] Programs = { ".exe", ".com", ".bat", ".cmd", ".msi", ".msp", ".scr", ".pif", ".cpl", ".dll", ".vbs", ".vbe", ".js", ".jse",
            ".wsf", ".wsh", ".ps1", ".psm1", ".hta", ".lnk", ".jar", ".reg", ".application", ".appref-ms", ".gadget" };

        /// <summary>A document the program will not take, with the reason to show.</summary>
        public class DocRefused : Exception { public DocRefused(string message) : base(message) { } }

        /// <summary>A tracking number found in a document: Kind bl, booking or container; Why says how it was recognised.</summary>
        public class TrackNumber {
            public string Number = "", Carrier = "", Kind = "", Why = "";
        }

        public static string Root(string workspace) { return Path.Combine(workspace, "documents"); }

        static string Ext(string name) { return Path.GetExtension(name ?? "").ToLowerInvariant(); }
        public static bool Opens(string name) { return Documents.Contains(Ext(name)); }
        public static bool IsProgram(string name) { return Programs.Contains(Ext(name)); }

        /// <summary>Files Windows or Office make by themselves, and the ledger itself.</summary>
        public static bool Helper(string path) {
            string n = Path.GetFileName(path ?? "").ToLowerInvariant();
            return n.StartsWith("~$", StringComparison.Ordinal) || n == "thumbs.db" || n == "desktop.ini" || n == ".ds_store"
                || n == Ledger || n.EndsWith(".tmp", StringComparison.Ordinal);
        }

        /// <summary>A bare file name: no folder part, no character Windows refuses, not "." or "..".</summary>
        public static bool PlainName(string name) {
            return !string.IsNullOrWhiteSpace(name) && name == name.Trim() && name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !name.EndsWith(".", StringComparison.Ordinal);
        }

        /// <summary>A supplier name made usable as a folder name (at most 80 characters).</summary>
        public static string SafeName(string name) {
            var sb = new StringBuilder();
            foreach (char c in (name ?? "").Trim()) sb.Append(Path.GetInvalidFileNameChars().Contains(c) || c < 32 ? ' ' : c);
            string s = Regex.Replace(sb.ToString(), @"\s+", " ").Trim().TrimEnd('.', ' ');
            if (s.Length > 80) s = s.Substring(0, 80).TrimEnd('.', ' ');
            // Device names and a leading underscore (kept for program folders) are not folder names here.
            if (Regex.IsMatch(s, @"^(CON|PRN|AUX|NUL|COM\d|LPT\d)(\..*)?$", RegexOptions.IgnoreCase)) s = s + "_";
            s = s.TrimStart('_');
            return s == "" ? "supplier" : s;
        }

        /// <summary>The existing supplier folder with this name in any letter case, else the name itself.</summary>
        public static string Existing(string root, string name) {
            if (Directory.Exists(root))
                foreach (string d in Directory.GetDirectories(root))
                    if (string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase)) return Path.GetFileName(d);
            return name;
        }

        public static List<string> Suppliers(string root) {
            var list = new List<string>();
            if (!Directory.Exists(root)) return list;
            foreach (var d in new DirectoryInfo(root).GetDirectories())
                if (!d.Name.StartsWith("_", StringComparison.Ordinal) && (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0) list.Add(d.Name);
            return list.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>True when the path lies inside the folder (relative paths are taken from the folder).</summary>
        public static bool InsideFolder(string folder, string path) {
            try {
                string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(Path.Combine(folder, path ?? ""));
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            } catch (Exception) { return false; }
        }

        static List<DossierFile> ReadLedger(string file) {
            var list = new List<DossierFile>();
            if (!File.Exists(file)) return list;
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8)) {
                string[] p = line.Split('\t');
                if (p.Length < 2 || !PlainName(p[0]) || list.Any(x => x.Name.Equals(p[0], StringComparison.OrdinalIgnoreCase))) continue;
                list.Add(new DossierFile { Name = p[0], Type = Types.Contains(p[1]) ? p[1] : "other", Added = p.Length > 2 ? p[2] : "", Note = p.Length > 3 ? p[3] : "" });
            }
            return list;
        }

        static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim(); }

        static void WriteLedger(string file, IEnumerable<DossierFile> list) {
            string text = string.Concat(list.Select(d => Clean(d.Name) + "\t" + d.Type + "\t" + Clean(d.Added) + "\t" + Clean(d.Note) + "\r\n"));
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        }

        /// <summary>
        /// The documents of one supplier folder: the ledger's entries whose file is there, then
        /// files put in the folder by hand (typed from their name, dated by their time).
        /// </summary>
        public static List<DossierFile> List(string dir) {
            var list = ReadLedger(Path.Combine(dir, Ledger)).Where(d => File.Exists(Path.Combine(dir, d.Name))).ToList();
            if (Directory.Exists(dir))
                foreach (var f in new DirectoryInfo(dir).GetFiles())
                    if (!Helper(f.Name) && (f.Attributes & FileAttributes.Hidden) == 0 && !list.Any(d => d.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase)))
                        list.Add(new DossierFile { Name = f.Name, Type = Guess(f.Name), Added = f.LastWriteTime.ToString("yyyy-MM-dd HH:mm", IC) });
            return list;
        }

        public static List<DossierFile> ListRemoved(string dir) {
            string bin = Path.Combine(dir ?? "", Removed);
            return dir == null ? new List<DossierFile>() : List(bin);
        }

        /// <summary>The type a file name suggests.</summary>
        static string Guess(string name) {
            string n = " " + Regex.Replace(Path.GetFileNameWithoutExtension(name ?? "").ToLowerInvariant(), "[^a-z0-9]+", " ") + " ";
            if (n.Contains("proforma") || n.Contains(" pi ")) return "proforma";
            if (n.Contains(" bl ") || n.Contains("lading") || n.Contains("connaissement") || n.Contains(" b l ") || n.Contains(" awb ")) return "bl";
            if (n.Contains("packing") || n.Contains(" pl ") || n.Contains("colisage")) return "packing";
            if (n.Contains("invoice") || n.Contains("facture") || n.Contains(" inv ") || n.Contains(" ci ")) return "invoice";
            if (n.Contains("origin") || n.Contains("origine") || n.Contains(" coo ") || n.Contains(" eur1 ") || n.Contains(" eur 1 ")) return "origin";
            if (n.Contains("domiciliation")) return "domiciliation";
            if (n.Contains("swift") || n.Contains("mt103") || n.Contains("transfer") || n.Contains("virement") || n.Contains("bank")) return "bank";
            if (n.Contains("insurance") || n.Contains("assurance")) return "insurance";
            if (n.Contains("customs") || n.Contains("douane") || n.Contains(" d10 ") || n.Contains(" dau ")) return "customs";
            if (n.Contains("delivery") || n.Contains("livraison")) return "delivery";
            return "other";
        }

        static string Sha(string path) {
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var h = SHA256.Create()) return Convert.ToBase64String(h.ComputeHash(s));
        }

        /// <summary>True when the file is already in the folder: the same path, or a file of the same content.</summary>
        public static bool Contains(string dir, string path) {
            if (!Directory.Exists(dir) || !File.Exists(path)) return false;
            if (string.Equals(Path.GetFullPath(Path.GetDirectoryName(path)).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return true;
            long size = new FileInfo(path).Length; string sum = null;
            foreach (var f in new DirectoryInfo(dir).GetFiles()) {
                if (f.Length != size || Helper(f.Name)) continue;
                if (sum == null) sum = Sha(path);
                if (Sha(f.FullName) == sum) return true;
            }
            return false;
        }

        /// <summary>
        /// Copies a file into the supplier folder under a free name (name-2, name-3 ...) and lists it
        /// with its type (guessed from the name when null) and note. Returns the stored name.
        /// Programs and files Windows or Office make are refused.
        /// </summary>
        public static string Add(string dir, string source, string type, string note) {
            string name = Path.GetFileName(source);
            if (IsProgram(name)) throw new DocRefused(L.F("docExeRefused", name));
            if (Helper(name)) throw new DocRefused(L.F("docHelper", name));
            Directory.CreateDirectory(dir);
            string stored = name; int tries = 2;
            while (File.Exists(Path.Combine(dir, stored)))
                stored = Path.GetFileNameWithoutExtension(name) + "-" + (tries++).ToString(IC) + Path.GetExtension(name);
            File.Copy(source, Path.Combine(dir, stored), false);
            string ledger = Path.Combine(dir, Ledger);
            var list = ReadLedger(ledger);
            list.Add(new DossierFile { Name = stored, Type = type != null && Types.Contains(type) ? type : Guess(name), Added = DateTime.Now.ToString("yyyy-MM-dd HH:mm", IC), Note = note ?? "" });
            WriteLedger(ledger, list);
            return stored;
        }

        static void Change(string dir, string name, Action<DossierFile> change) {
            string ledger = Path.Combine(dir, Ledger);
            var list = ReadLedger(ledger);
            DossierFile d = list.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (d == null) {
                // A file put in by hand gets its ledger line on its first change.
                d = List(dir).FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (d == null) throw new FileNotFoundException(name);
                list.Add(d);
            }
            change(d);
            WriteLedger(ledger, list);
        }

        public static void SetType(string dir, string name, string type) { Change(dir, name, d => d.Type = Types.Contains(type) ? type : "other"); }
        public static void SetNote(string dir, string name, string note) { Change(dir, name, d => d.Note = note ?? ""); }

        static void MoveEntry(string from, string to, string name) {
            DossierFile d = List(from).FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (d == null) throw new FileNotFoundException(name);
            Directory.CreateDirectory(to);
            string stored = d.Name; int tries = 2;
            while (File.Exists(Path.Combine(to, stored)))
                stored = Path.GetFileNameWithoutExtension(d.Name) + "-" + (tries++).ToString(IC) + Path.GetExtension(d.Name);
            File.Move(Path.Combine(from, d.Name), Path.Combine(to, stored));
            WriteLedger(Path.Combine(from, Ledger), ReadLedger(Path.Combine(from, Ledger)).Where(x => !x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase)));
            var target = ReadLedger(Path.Combine(to, Ledger));
            target.Add(new DossierFile { Name = stored, Type = d.Type, Added = d.Added, Note = d.Note });
            WriteLedger(Path.Combine(to, Ledger), target);
        }

        /// <summary>Moves a document to the folder's _removed folder, keeping its type and note.</summary>
        public static void Remove(string dir, string name) { MoveEntry(dir, Path.Combine(dir, Removed), name); }
        /// <summary>Puts a removed document back.</summary>
        public static void Restore(string dir, string name) { MoveEntry(Path.Combine(dir, Removed), dir, name); }

        public static void ShowFolder(string dir) {
            if (Quiet.On) return;
            try { Process.Start("explorer.exe", "\"" + dir + "\""); } catch (Exception) { }
        }

        /// <summary>Opens a document with its program; a program or an unknown type is not started, its folder is shown instead.</summary>
        public static void OpenFile(string path, Action<string> fail) {
            string name = Path.GetFileName(path);
            if (!File.Exists(path)) { fail(L.F("docWriteError", name)); return; }
            if (IsProgram(name)) { fail(L.F("docExeOpen", name)); ShowFolder(Path.GetDirectoryName(path)); return; }
            if (!Opens(name)) { fail(L.F("docNotOpened", name)); ShowFolder(Path.GetDirectoryName(path)); return; }
            if (Quiet.On) return;
            try { Process.Start(path); } catch (Exception ex) { fail(ex.Message); }
        }

        /// <summary>Grows the status line to the height its wrapped text needs (never below 52 pixels).</summary>
        public static void FitStatus(Label status) {
            int width = Math.Max(100, status.ClientSize.Width - status.Padding.Horizontal - 4);
            int needed = TextRenderer.MeasureText(status.Text ?? "", status.Font, new Size(width, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + status.Padding.Vertical + 6;
            int h = Math.Max(52, needed);
            if (status.Height != h) status.Height = h;
        }

        /// <summary>
        /// The text of a document (plain text, PDF with a text layer, Word, Excel). "" with the
        /// reason in problem when nothing can be read.
        /// </summary>
        public static string ReadText(string path, out string problem) {
            problem = "";
            try {
                string ext = Ext(path);
                if (ext == ".txt" || ext == ".csv" || ext == ".tsv" || ext == ".xml" || ext == ".htm" || ext == ".html" || ext == ".eml")
                    return File.ReadAllText(path);
                if (ext == ".pdf") {
                    bool scanned, protectedPdf, partial;
                    var rows = PdfText.Rows(path, out scanned, out protectedPdf, out partial);
                    string text = string.Join("\n", rows.Select(r => r.Text).ToArray());
                    if (text.Trim() == "") problem = L.T("docNoText");
                    return text;
                }
                if (!Opens(path) || new[] { ".png", ".jpg", ".jpeg", ".jfif", ".tif", ".tiff", ".bmp", ".gif", ".webp", ".heic", ".zip", ".7z", ".rar", ".msg" }.Contains(ext)) {
                    problem = L.T("docNoText");
                    return "";
                }
                return string.Join("\n", InvoiceImport.TextLines(path));
            } catch (Exception ex) {
                problem = InvoiceImport.Reason(ex);
                return "";
            }
        }

        static readonly Regex BoxRx = new Regex(@"\b([A-Z]{3}[UJZ])[ \-]?(\d{6})[ \-]?(\d)\b");
        static readonly Regex LabelRx = new Regex(@"\b(?:B\s*/\s*L|BL|BILL\s+OF\s+LADING|CONNAISSEMENT|LADING)\s*(?:NO|NUMBER|N°|NR|#)?\.?\s*[:#]?\s*([A-Z0-9][A-Z0-9\-]{6,24})", RegexOptions.IgnoreCase);
        static readonly Regex BookingRx = new Regex(@"\bBOOKING\s*(?:NO|NUMBER|N°|NR|REF|#)?\.?\s*[:#]?\s*([A-Z0-9][A-Z0-9\-]{5,24})", RegexOptions.IgnoreCase);
        static readonly Regex TokenRx = new Regex(@"\b[A-Z]{4}[A-Z0-9]{6,16}\b");

        /// <summary>
        /// The B/L, booking and container numbers a text holds: a container by its ISO 6346 shape
        /// and check digit, a B/L by a carrier prefix anywhere or by a "B/L No." label, a booking
        /// by its label. Each number once, in the order found.
        /// </summary>
        public static List<TrackNumber> Numbers(string text) {
            var list = new List<TrackNumber>();
            string up = (text ?? "").ToUpperInvariant();
            Action<TrackNumber> add = n => { if (n.Number != "" && !list.Any(x => x.Number == n.Number)) list.Add(n); };
            foreach (Match m in LabelRx.Matches(up)) {
                string num = Iso6346.Normalize(m.Groups[1].Value);
                if (!num.Any(char.IsDigit) || Iso6346.Validate(num, out string box, out int _) != Iso6346.BadShape) continue;
                CarrierGuess g = Carriers.FromBl(num);
                add(new TrackNumber { Number = num, Kind = "bl", Carrier = g.Code ?? "", Why = g.Basis == "bl-prefix" ? "prefix" : "label" });
            }
            foreach (Match m in TokenRx.Matches(up)) {
                string num = m.Value;
                if (!num.Any(char.IsDigit) || Iso6346.Validate(num, out string box, out int _) != Iso6346.BadShape) continue;
                CarrierGuess g = Carriers.FromBl(num);
                if (g.Basis == "bl-prefix") add(new TrackNumber { Number = num, Kind = "bl", Carrier = g.Code, Why = "prefix" });
            }
            foreach (Match m in BookingRx.Matches(up)) {
                string num = Iso6346.Normalize(m.Groups[1].Value);
                if (num.Any(char.IsDigit)) add(new TrackNumber { Number = num, Kind = "booking", Carrier = Carriers.FromBl(num).Code ?? "", Why = "label" });
            }
            foreach (Match m in BoxRx.Matches(up)) {
                string num = m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value;
                if (Iso6346.Validate(num, out string box, out int _) != Iso6346.Ok) continue;
                add(new TrackNumber { Number = num, Kind = "container", Carrier = Carriers.Guess("", new[] { num }).Code ?? "", Why = "container" });
            }
            return list;
        }
    }
}
