/*
 * Builds landscape PDF pages in memory. Drawing calls append PDF content operators to the current
 * page's buffer. Save then numbers the fixed catalog, page tree and two font objects, followed by
 * one page object and one content stream per buffer, and writes them with a byte-offset
 * cross-reference table. NewPage or Go must select a page before any drawing call, because every
 * drawing call writes to that page. Measuring, escaping and number formatting are delegated to
 * PdfTable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    // 自作のA4横PDFキャンバス。座標は左下原点・単位pt、文字列はWinAnsiで直接埋め込む。
    public sealed class PdfCanvas
    {
        public const double W = 842, H = 595;
        /// <summary>
        /// Holds one content buffer per page, in creation order; buffer i becomes page i+1 in Save.
        /// </summary>
        readonly List<StringBuilder> pages = new List<StringBuilder>();
        /// <summary>
        /// Current page buffer; it is null until NewPage is first called, so drawing before that
        /// throws.
        /// </summary>
        StringBuilder pg;
        static string F(double v) { return PdfTable.F((float)v); }
        public int Count { get { return pages.Count; } }
        public void NewPage() { pg = new StringBuilder(); pages.Add(pg); }
        /// <summary>
        /// Page numbers are 1-based: Go(1) selects the first page created, which lets content be
        /// added to an earlier page later.
        /// </summary>
        public void Go(int page) { pg = pages[page - 1]; }
        public void Fill(double r, double g, double b)
        {
            pg.Append(F(r)).Append(' ').Append(F(g)).Append(' ').Append(F(b)).Append(" rg\n");
        }
        public void Stroke(double r, double g, double b)
        {
            pg.Append(F(r)).Append(' ').Append(F(g)).Append(' ').Append(F(b)).Append(" RG\n");
        }
        public void Width(double w) { pg.Append(F(w)).Append(" w\n"); }
        public void Rect(double x, double y, double w, double h, bool fill, bool stroke)
        {
            // With neither flag nothing is emitted; B both fills and strokes, f fills only, and S
            // strokes only.
            if (!fill && !stroke) { return; }
            pg.Append(F(x)).Append(' ').Append(F(y)).Append(' ').Append(F(w)).Append(' ').Append(F(h))
                .Append(" re ").Append(fill && stroke ? "B" : (fill ? "f" : "S")).Append('\n');
        }
        public void Line(double x1, double y1, double x2, double y2, bool dash)
        {
            // The dash pattern is reset right after the stroke so that later lines on the same
            // page stay solid.
            if (dash) { pg.Append("[3 2] 0 d\n"); }
            pg.Append(F(x1)).Append(' ').Append(F(y1)).Append(" m ").Append(F(x2)).Append(' ').Append(F(y2)).Append(" l S\n");
            if (dash) { pg.Append("[] 0 d\n"); }
        }
        public void Text(double x, double y, double size, bool bold, string s)
        {
            // F1 and F2 are the resource names that Save maps to objects 3 and 4 in every page's
            // font dictionary.
            pg.Append("BT /").Append(bold ? "F2" : "F1").Append(' ').Append(F(size)).Append(" Tf ")
                .Append(F(x)).Append(' ').Append(F(y)).Append(" Td (").Append(PdfTable.Esc(s)).Append(") Tj ET\n");
        }
        public static double TextW(string s, double size, bool bold = false) { return PdfTable.TextW(PdfTable.Fit(s).Replace('\u00A0', ' '), (float)size, bold); }
        public static List<string> Wrap(string s, double width, double size, bool bold)
        {
            return PdfTable.Wrap(s, (float)width, (float)size, bold);
        }
        // 幅に収まらない分だけ切り、末尾に…を足す。
        public static string Cut(string s, double width, double size, bool bold = false)
        {
            s = PdfTable.Fit(s ?? "").Replace('\r', ' ').Replace('\n', ' ');
            if (TextW(s, size, bold) <= width) { return s; }
            // Drops one character per pass until the text plus the ellipsis fits; it stops at one
            // character even if that still overflows, so the result can exceed the width.
            while (s.Length > 1 && TextW(s + "…", size, bold) > width)
            {
                s = s.Substring(0, s.Length - 1);
            }
            // Trailing spaces are trimmed so the ellipsis follows the last visible character.
            return s.TrimEnd() + "…";
        }
        public byte[] Save()
        {
            // フォント資源はHelvetica/Helvetica-Bold（WinAnsi）。
            Func<string, byte[]> B = new Func<string, byte[]>(delegate(string s) { return PdfTable.Win.GetBytes(s); });
            List<byte[]> objs = new List<byte[]>();
            int n = pages.Count;
            objs.Add(B("<< /Type /Catalog /Pages 2 0 R >>"));
            objs.Add(B("<< /Type /Pages /Kids [" +
                string.Join(" ", Enumerable.Range(0, n).Select(new Func<int, string>(delegate(int i) { return (5 + 2 * i) + " 0 R"; })).ToArray()) +
                "] /Count " + n + " >>"));
            objs.Add(B("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            objs.Add(B("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
            for (int i = 0; i < n; i++)
            {
                byte[] body = B(pages[i].ToString());
                objs.Add(B("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(W) + " " + F(H) +
                    "] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + (6 + 2 * i) + " 0 R >>"));
                using (MemoryStream os = new MemoryStream())
                {
                    // Length is the encoded body's byte count, which is exactly what is written
                    // between stream and endstream.
                    byte[] head = B("<< /Length " + body.Length + " >>\nstream\n");
                    os.Write(head, 0, head.Length); os.Write(body, 0, body.Length);
                    byte[] tail = B("\nendstream"); os.Write(tail, 0, tail.Length);
                    objs.Add(os.ToArray());
                }
            }
            using (MemoryStream ms = new MemoryStream())
            {
                List<long> offs = new List<long>();
                byte[] hdr = B("%PDF-1.4\n%âãÏÓ\n"); ms.Write(hdr, 0, hdr.Length);
                for (int i = 0; i < objs.Count; i++)
                {
                    // Each offset is taken before the obj header, so every xref entry points at
                    // the start of its object.
                    offs.Add(ms.Position);
                    byte[] h = B((i + 1) + " 0 obj\n"); ms.Write(h, 0, h.Length);
                    ms.Write(objs[i], 0, objs[i].Length);
                    byte[] t = B("\nendobj\n"); ms.Write(t, 0, t.Length);
                }
                long xref = ms.Position;
                // The count includes the free entry for object 0, so it is objs.Count + 1, the
                // same value used for Size in the trailer.
                StringBuilder sb = new StringBuilder("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
                // Entries must be fixed width, so an offset of 15 is written as 0000000015.
                foreach (long off in offs) { sb.Append(off.ToString("0000000000", CultureInfo.InvariantCulture)).Append(" 00000 n \n"); }
                sb.Append("trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\nstartxref\n" +
                    xref.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
                byte[] tr = B(sb.ToString()); ms.Write(tr, 0, tr.Length);
                return ms.ToArray();
            }
        }
    }

    public sealed class PalPdfJob
    {
        public PalOutcome Outcome;
        public PalAccUsed Acc;
        public PalSettings St = new PalSettings();
        public string Moment = "a";
        public List<PalJournalRow> Apart = new List<PalJournalRow>();
        public string Lang = "en";
        public string Supplier = "", List = "", BlNo = "";
        public Dictionary<string, string> Kinds = new Dictionary<string, string>();
        /// <summary>
        /// Set when the job object is created, not when the PDF is saved.
        /// </summary>
        public DateTime Printed = DateTime.Now;
    }

    public sealed class PalPdfInfo
    {
        public int Pages;
        public int OrderPages;
        public int ContPages;
        public List<int> Steps = new List<int>();
    }
}
