using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace ValroLor
{
  // .docx / .docm / .dotx / .dotm as INPUT. This exists only because people keep their
  // invoices as Word tables — nothing here writes Word, and that is the point.
  //
  // It reads just enough of WordprocessingML to recover rows: paragraphs, tables (including
  // nested ones and merged cells), headers and footers. Everything else (fields, tracked
  // insertions, embedded objects, macros) is dropped or ignored.
  //
  // A .doc is CFB and a .docx starts with PK, so either one choosing this reader would
  // silently turn nothing into rows. ReadProblem says which Word it is.
  public static class WordDocx
  {
    public const long Budget = 64L * 1024 * 1024;
    private const int MaxBlocks = 20000;
    private const int MaxRows = 20000;
    private const int MaxCells = 256;
    private const int MaxChars = 4 * 1024 * 1024;
    private const int MaxDepth = 40;
    public const int MaxPages = 50;

    public static bool IsWordName(string path)
    {
      string e = (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();
      return e == ".docx" || e == ".docm" || e == ".dotx" || e == ".dotm";
    }

    public static bool IsOldWordName(string path)
    {
      string e = (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();
      return e == ".doc" || e == ".dot";
    }

    // Throws for encrypted / old / damaged; null when the bytes are actually something else,
    // so a mis-renamed book is still told it is not Word.
    public static Document Read(string path)
    {
      Document d = TryRead(path);
      if (d == null)
        throw new InvoiceImport.ReadProblem("invDamaged");
      return d;
    }

    // Shared open, OLE marker first: a .doc is often named .docx, so the contents decide
    // rather than the name.
    public static Document TryRead(string path)
    {
      byte[] bytes = InvoiceImport.ReadShared(path, Budget);
      string kind = InvoiceImport.OleKind(bytes);
      // OleKind returns null for a ZIP package; "excel" means an OLE2 workbook, "word" a binary
      // .doc, and any other kind is treated as an encrypted Word file.
      if (kind == "excel")
        // The OLE2 one is .xls, which the Excel reader already handles.
        return null;
      if (kind != null)
        // It is a .doc renamed .docx, not a workbook renamed anything.
        throw new InvoiceImport.ReadProblem(kind == "word" ? "invOldWord" : "invWordProtected");
      return TryRead(bytes);
    }

    public static Document TryRead(byte[] bytes)
    {
      // Only .xml and .rels entries are unpacked, so images and embedded binaries never count
      // against the Budget.
      Dictionary<string, byte[]> files = Zip.Read(bytes, delegate(string n)
      {
        return n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            || n.EndsWith(".rels", StringComparison.OrdinalIgnoreCase);
      }, Budget);

      string main = MainPart(files);
      byte[] mb;
      if (main == null || !files.TryGetValue(main, out mb))
        return null;

      Document doc = new Document();
      // styles.xml carries the sizes and spacing a paragraph does not declare itself.
      Styles styles = new Styles();
      byte[] sb;
      if (files.TryGetValue(Sibling(main, "styles.xml"), out sb))
        try { styles.Read(sb, doc); } catch (XmlException) { }
      // settings.xml for w:defaultTabStop; page margins come from the sectPr below.
      if (files.TryGetValue(Sibling(main, "settings.xml"), out sb))
        try { Settings(sb, doc); } catch (XmlException) { }

      Dictionary<string, string> rels = Rels(files, main);
      Section section = new Section();
      // A body that breaks mid-way keeps the blocks read so far and is flagged Truncated and
      // Damaged, rather than failing.
      try { new Parser(doc, styles, section).Run(mb, doc.Body); }
      catch (XmlException) { doc.Truncated = true; doc.Damaged = true; }

      // After the body, the section property decides which header and footer were in force
      // for the first page.
      foreach (bool head in new bool[] { true, false })
      {
        var refs = head ? section.Headers : section.Footers;
        string id;
        // "first" applies only with w:titlePg; otherwise, or if no first-page part was named,
        // "default" is used. Both header and footer are read only for the first page.
        if ((section.TitlePage && refs.TryGetValue("first", out id))
            || refs.TryGetValue("default", out id))
        {
          string target;
          byte[] part;
          if (rels.TryGetValue(id, out target) && files.TryGetValue(target, out part))
          {
            try { new Parser(doc, styles, null).Run(part, head ? doc.Header : doc.Footer); }
            catch (XmlException) { doc.Truncated = true; doc.Damaged = true; }
          }
        }
      }

      return doc;
    }

    // The main part: word/document.xml, or else whatever the package relationships name.
    private static string MainPart(Dictionary<string, byte[]> files)
    {
      if (files.ContainsKey("word/document.xml"))
        return "word/document.xml";
      byte[] rb;
      if (!files.TryGetValue("_rels/.rels", out rb))
        return null;
      try
      {
        using (XmlReader r = Xlsx.Reader(rb))
        {
          while (r.Read())
            if (r.NodeType == XmlNodeType.Element && r.LocalName == "Relationship"
                && (r.GetAttribute("Type") ?? "").EndsWith("/officeDocument", StringComparison.Ordinal))
            {
              string t = Normal((r.GetAttribute("Target") ?? "").TrimStart('/'));
              byte[] b;
              // Whatever it is called, a renamed main part must still be found. A
              // relationship onto some other root is not the document.
              return files.TryGetValue(t, out b) && t.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                  && Root(b) == "document" ? t : null;
            }
        }
      }
      catch (XmlException) { }
      return null;
    }

    // The first element, whatever it calls itself. Used to tell which part a relationship
    // actually points at; unreadable decides unknown.
    private static string Root(byte[] part)
    {
      try
      {
        using (XmlReader r = Xlsx.Reader(part))
          while (r.Read())
            if (r.NodeType == XmlNodeType.Element) return r.LocalName;
      }
      catch (XmlException) { }
      return "";
    }

    // OPC part names arrive with whatever the producer typed. Normalising here means a part
    // is either present under its true name with no ".." left in it, or it does not resolve
    // at all; the common path has no "./" and is untouched.
    internal static string Normal(string path)
    {
      // Without "./" there is no "." or ".." segment to resolve, so the string is returned
      // untouched, leading slash included.
      if (path.IndexOf("./", StringComparison.Ordinal) < 0)
        return path;
      List<string> segs = new List<string>();
      foreach (string seg in path.Split('/'))
      {
        if (seg == "." || seg == "") continue;
        // A ".." at the root is dropped rather than escaping: "../word/x.xml" becomes
        // "word/x.xml".
        if (seg == "..") { if (segs.Count > 0) segs.RemoveAt(segs.Count - 1); continue; }
        segs.Add(seg);
      }
      return string.Join("/", segs.ToArray());
    }

    private static string Sibling(string part, string name)
    {
      int i = part.LastIndexOf('/');
      return (i < 0 ? "" : part.Substring(0, i + 1)) + name;
    }

    // The main part's relationships, id to part name. External ones are ignored; a damaged
    // file changes nothing.
    private static Dictionary<string, string> Rels(Dictionary<string, byte[]> files, string mainName)
    {
      Dictionary<string, string> res = new Dictionary<string, string>(StringComparer.Ordinal);
      int cut = mainName.LastIndexOf('/');
      string dir = cut < 0 ? "" : mainName.Substring(0, cut + 1);
      byte[] rb;
      // For "word/document.xml" this looks for "word/_rels/document.xml.rels".
      if (!files.TryGetValue(dir + "_rels/" + mainName.Substring(cut + 1) + ".rels", out rb))
        return res;
      try
      {
        using (XmlReader r = Xlsx.Reader(rb))
          while (r.Read())
            if (r.NodeType == XmlNodeType.Element && r.LocalName == "Relationship")
            {
              string id = r.GetAttribute("Id"), target = r.GetAttribute("Target");
              string mode = r.GetAttribute("TargetMode") ?? "";
              if (id != null && target != null && mode != "External")
                res[id] = Normal(target.StartsWith("/", StringComparison.Ordinal)
                    ? target.TrimStart('/') : dir + target);
            }
      }
      catch (XmlException) { }
      return res;
    }

    private static void Settings(byte[] b, Document doc)
    {
      using (XmlReader r = Xlsx.Reader(b))
        while (r.Read())
          if (r.NodeType == XmlNodeType.Element && r.LocalName == "defaultTabStop")
          {
            double v = Twips(Attr(r, "val"));
            // Tab stops outside 6..288 pt are ignored; the 36 pt default stays.
            if (v >= 6 && v <= 288) doc.DefaultTab = v;
          }
    }

    private static Para VmlPlace(string style)
    {
      Para p = new Para { X = -1, Y = -1 };
      // Without position:absolute the shape flows with the text, so X and Y stay -1.
      if (!System.Text.RegularExpressions.Regex.IsMatch(style, @"position\s*:\s*absolute",
          System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        return p;                    // inline or static: parent flow, as for DrawingML inline
      System.Func<string, double> pt = delegate(string key)
      {
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(style,
            @"(?:^|;)\s*" + key + @"\s*:\s*(-?[0-9.]+)\s*(pt|in|cm|mm|px)?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        double v;
        if (!m.Success
            || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
          return -1;
        switch (m.Groups[2].Value.ToLowerInvariant())
        {
          case "in": return v * 72;
          case "cm": return v * 72 / 2.54;
          case "mm": return v * 72 / 25.4;
          case "px": return v * 0.75;
          default: return v;
        }
      };
      p.X = pt("margin-left");
      p.Y = pt("margin-top");
      p.Width = Math.Max(0, pt("width"));
      System.Func<string, string> rel = delegate(string key)
      {
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(style,
            key + @"\s*:\s*([a-z\-]+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Groups[1].Value.ToLowerInvariant();
      };
      string xrel = rel("mso-position-horizontal-relative");
      string yrel = rel("mso-position-vertical-relative");
      p.FromPage = xrel == "page";
      p.FromPageY = yrel == "page";
      // Only "page" and "margin" leave the flow; anything else is placed relative to the current
      // y.
      p.FromFlow = yrel != "page" && yrel != "margin";
      return p;
    }

    private static string Attr(XmlReader r, string local)
    {
      if (!r.HasAttributes) return "";
      for (bool a = r.MoveToFirstAttribute(); a; a = r.MoveToNextAttribute())
        if (r.LocalName == local) { string v = r.Value; r.MoveToElement(); return v; }
      r.MoveToElement();
      return "";
    }

    // Relationship ids are attributes of OTHER namespaces (r:id, r:embed, r:link), so a match
    // on the local name alone is not enough.
    private static string RelId(XmlReader r)
    {
      if (!r.HasAttributes) return "";
      for (bool a = r.MoveToFirstAttribute(); a; a = r.MoveToNextAttribute())
        if (r.LocalName == "id" && r.NamespaceURI.EndsWith("/relationships", StringComparison.Ordinal))
        { string v = r.Value; r.MoveToElement(); return v; }
      r.MoveToElement();
      return "";
    }

    // Twips to points (1440 twips to the inch).
    private static double Twips(string v)
    {
      double d;
      return double.TryParse(v ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out d)
          && !double.IsNaN(d) && Math.Abs(d) < 1e7 ? d / 20 : -1;
    }

    // Half-points to points, within a sane band of font sizes.
    private static double HalfPoints(string v)
    {
      double d;
      return double.TryParse(v ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out d)
          && d >= 2 && d <= 3276 ? d / 2 : -1;
    }

    // =====================================================================================
    // The DOCUMENT MODEL: paragraphs and tables as read, with the geometry the layout below
    // needs to put every piece of text on its page.
    // =====================================================================================

    public sealed class Para
    {
      public string Text = "";
      public double Size;            // POINTS; 0 = the style's
      public double Before = -1, After = -1;   // POINTS; -1 = the style's
      public string Align = "";       // w:jc: "left | center | right | both"
      public double Indent;          // total left offset, points
      public List<TabStop> Tabs = new List<TabStop>();
      public bool PageBreakBefore;
      // A DrawingML anchor: own coordinates, ignores the flow, does NOT reserve space.
      public bool Floating;
      public bool FromPage;          // positions relative to the PAGE, not the margin
      public bool FromPageY;         // vertical only: page, but the x stays at the margin
      public bool FromFlow;          // vertical anchored to the paragraph it sits in
      public double X = -1, Y = -1, Width;
      public int Box;                // non-zero: the w:txbxContent this paragraph came from
    }

    public sealed class TabStop
    {
      public double Pos;
      public string Align = "left";
    }

    public sealed class Cell
    {
      public string Text = "";
      public int Span = 1;           // w:gridSpan
      public double Size;            // POINTS: the largest paragraph size in the cell, 0 = undeclared
      public List<InnerTable> Inner; // nested tables, document order (w:tc is block content)
      internal int Own;              // first offset not used by a nested table
    }

    // A nested table is a BLOCK between paragraphs of its cell; Before is the cell's own
    // text that stood ahead of it.
    public sealed class InnerTable
    {
      public string Before = "";
      public TableBlock Table;
    }

    public sealed class TableBlock
    {
      public List<double> Grid = new List<double>();   // widths in points; may be empty
      public List<List<Cell>> Rows = new List<List<Cell>>();
      public double Indent;          // w:tblInd, points
    }

    public sealed class Block
    {
      public Para Para;              // at least one of Para / Table is not null
      public TableBlock Table;
    }

    public sealed class Document
    {
      public double PageWidth = 595.28, PageHeight = 841.89;   // points; A4 until the section says
      public double Top = 72, Bottom = 72, Left = 72, Right = 72;   // MARGINS, points
      public double HeaderFrom = 36, FooterFrom = 36;         // the header/footer BAND
      public double DefaultSize = 11;        // points: a run or style that declares none
      public double DefaultAfter;            // docDefaults w:spacing w:after, 0 = none given
      public double DefaultTab = 36;         // points: w:defaultTabStop (or a sane default)
      public List<Block> Header = new List<Block>(), Body = new List<Block>(), Footer = new List<Block>();
      public bool Truncated, Damaged;
    }

    private sealed class StyleInfo
    {
      public string BasedOn = "";
      public double Size = -1, After = -1, Before = -1;
      public string Align = "";
    }

    // styles.xml in one streaming pass: docDefaults, then every style's own w:rPr (sizes)
    // and w:pPr (spacing, alignment, based-on). The built-in defaults of Document are only
    // the fallback when a part declares nothing.
    private sealed class Styles
    {
      private readonly Dictionary<string, StyleInfo> byId = new Dictionary<string, StyleInfo>(StringComparer.Ordinal);
      public string DefaultParagraph = "";

      public void Read(byte[] b, Document doc)
      {
        using (XmlReader r = Xlsx.Reader(b))
        {
          StyleInfo cur = null;
          bool inDefaults = false, inRunProps = false, inParaProps = false;
          while (r.Read())
          {
            if (r.NodeType == XmlNodeType.EndElement)
            {
              if (r.LocalName == "docDefaults") inDefaults = false;
              else if (r.LocalName == "style") cur = null;
              else if (r.LocalName == "rPr") inRunProps = false;
              else if (r.LocalName == "pPr") inParaProps = false;
              continue;
            }
            if (r.NodeType != XmlNodeType.Element) continue;
            switch (r.LocalName)
            {
              case "docDefaults": inDefaults = !r.IsEmptyElement; break;
              case "style":
                if (r.IsEmptyElement) break;
                cur = new StyleInfo();
                string id = Attr(r, "styleId");
                if (id != "") byId[id] = cur;
                if (Attr(r, "type") == "paragraph" && Attr(r, "default") == "1" && id != "")
                  DefaultParagraph = id;
                break;
              case "basedOn":
                if (cur != null) cur.BasedOn = Attr(r, "val");
                break;
              case "rPr": inRunProps = !r.IsEmptyElement; break;
              case "pPr": inParaProps = !r.IsEmptyElement; break;
              case "sz":
                if (!inRunProps) break;
                double s = HalfPoints(Attr(r, "val"));
                // Sizes outside HalfPoints' band are dropped, never stored as -1.
                if (s <= 0) break;
                if (cur != null) cur.Size = s;
                else if (inDefaults) doc.DefaultSize = s;
                break;
              case "spacing":
                if (!inParaProps) break;
                double after = Twips(Attr(r, "after")), before = Twips(Attr(r, "before"));
                if (cur != null)
                { if (after >= 0) cur.After = after; if (before >= 0) cur.Before = before; }
                else if (inDefaults && after >= 0)
                  doc.DefaultAfter = after;
                break;
              case "jc":
                if (inParaProps && cur != null) cur.Align = Attr(r, "val");
                break;
            }
          }
        }
      }

      /// <summary>
      /// Walks w:basedOn for at most 10 hops, which also ends a cycle between styles; a missing id
      /// falls back to the default paragraph style.
      /// </summary>
      private T Look<T>(string id, Func<StyleInfo, T> get, Func<T, bool> found, T none)
      {
        if (string.IsNullOrEmpty(id)) id = DefaultParagraph;
        for (int hop = 0; hop < 10 && !string.IsNullOrEmpty(id); hop++)
        {
          StyleInfo s;
          if (!byId.TryGetValue(id, out s)) break;
          T v = get(s);
          if (found(v)) return v;
          id = s.BasedOn;
        }
        return none;
      }

      public double Size(string id)
      {
        return Look(id, delegate(StyleInfo s) { return s.Size; }, delegate(double v) { return v > 0; }, -1);
      }

      public double After(string id)
      {
        return Look(id, delegate(StyleInfo s) { return s.After; }, delegate(double v) { return v >= 0; }, -1);
      }

      public double Before(string id)
      {
        return Look(id, delegate(StyleInfo s) { return s.Before; }, delegate(double v) { return v >= 0; }, -1);
      }

      public string Align(string id)
      {
        return Look(id, delegate(StyleInfo s) { return s.Align; }, delegate(string v) { return v != ""; }, "");
      }
    }

    // The sectPr: page, margins, and WHICH header/footer parts belong to page one. The first
    // section property of the body is the one this reader keeps.
    private sealed class Section
    {
      public bool Seen;
      public bool TitlePage;
      public Dictionary<string, string> Headers = new Dictionary<string, string>();   // type -> rId
      public Dictionary<string, string> Footers = new Dictionary<string, string>();
    }

    // One open element of the parser: a paragraph, table, cell or text box.
    private sealed class Container
    {
      public StringBuilder Text;
      public Cell Cell;
      public TableBlock Table;
      public List<Cell> Row;
      public Para Floating;
      public int Depth;
      public int Box;
      public double RunSize;
      public string Kind = "";
      public string Style = "";
    }

    private sealed class Parser
    {
      private readonly Document doc;
      private readonly Styles styles;
      private readonly Section section;
      private long chars;

      // Current paragraph and run state.
      private Para para;
      private string pStyle = "";
      private StringBuilder text;
      private double runSize, paraRunSize;
      private bool runHidden;
      private bool inT, inTabs, inParaProps, inRunProps;
      private readonly List<Container> stack = new List<Container>();
      // A floating object is paragraphs of its own; its own POSITION is read from the
      // surrounding anchor element, whenever that happens, and kept until the next one.
      private Para anchor;
      private bool anchorH;
      private int boxes;   // distinct w:txbxContent blocks, in ORDER OF APPEARANCE
      private string anchorAxis = ""; // the axis the last posOffset applied to
      private bool inSection;
      // Tables that closed inside the current paragraph, added after it.
      private readonly List<TableBlock> outerPending = new List<TableBlock>();

      public Parser(Document d, Styles s, Section sec)
      { doc = d; styles = s; section = sec; }

      public void Run(byte[] part, List<Block> into)
      {
        using (XmlReader r = Xlsx.Reader(part))
        {
          bool go = r.Read();
          while (go)
          {
            // mc:AlternateContent carries the SAME object twice: the DrawingML choice and an
            // ancient VML fallback. Reading both turns one invoice into two.
            if (r.NodeType == XmlNodeType.Element && r.LocalName == "Fallback"
                && r.NamespaceURI.EndsWith("/markup-compatibility/2006", StringComparison.Ordinal))
            { r.Skip(); go = !r.EOF; continue; }     // Skip stands on the next node
            // Start returns true for content to skip whole; it has already handled IsEmptyElement
            // for everything else.
            if (r.NodeType == XmlNodeType.Element && Start(r, into))
            { r.Skip(); go = !r.EOF; continue; }     // content the row model cannot use
            if (r.NodeType == XmlNodeType.EndElement) End(r, into);
            else if (inT && !runHidden && text != null)
            {
              // Only element text counts; whitespace trimming belongs to the reader's caller.
              if (r.NodeType == XmlNodeType.Text || r.NodeType == XmlNodeType.SignificantWhitespace
                  || r.NodeType == XmlNodeType.CDATA)
                Append(r.Value);
            }
            go = r.Read();
          }
        }
      }

      private void Append(string s)
      {
        if (text == null) return;
        chars += s.Length;
        // Past MaxChars (4M) text is dropped but counting goes on; the document is flagged
        // Truncated, never failing.
        if (chars > MaxChars) { doc.Truncated = true; return; }
        text.Append(s);
      }

      private Container Inner(string kind)
      {
        for (int i = stack.Count - 1; i >= 0; i--)
          if (stack[i].Kind == kind) return stack[i];
        return null;
      }

      private Container Top { get { return stack.Count == 0 ? null : stack[stack.Count - 1]; } }

      private bool Start(XmlReader r, List<Block> into)
      {
        string name = r.LocalName;
        bool e = r.IsEmptyElement;
        // At MaxDepth a new block container is skipped with its whole subtree, so the stack never
        // goes deeper than 40; the document is marked Truncated.
        if (!e && stack.Count >= MaxDepth && (name == "p" || name == "tbl"
            || name == "tc" || name == "txbxContent"))
        { doc.Truncated = true; return true; }
        // Track changes describe text that is NOT in the invoice: a deleted number kept as
        // text would produce a row nobody typed. Only the current text matters.
        if (!e && (name == "moveFrom" || name == "rt"
            || name == "rPrChange" || name == "pPrChange" || name == "sectPrChange"
            || name == "tblPrChange" || name == "tblPrExChange" || name == "trPrChange"
            || name == "tcPrChange" || name == "tblGridChange"))
          return true;
        switch (name)
        {
          case "p":
            // An empty w:p still counts as a blank line at the top level or in a text box, so
            // spacing in the layout stays close to Word's; inside a cell or table it adds nothing.
            if (e) { if (Top == null || Top.Kind == "txbx") Add(into, new Para()); }
            else
            {
              // The enclosing paragraph's state is kept and restored when this one ends.
              stack.Add(new Container { Kind = "p", Text = text, Floating = para,
                  Depth = r.Depth, RunSize = paraRunSize, Style = pStyle });
              para = new Para();
              text = new StringBuilder();
              paraRunSize = 0;
              pStyle = "";
              // The nearest text box wins even when a table or cell lies between, so every
              // paragraph of an anchored box shares the anchor's coordinates.
              Container c = Inner("txbx");     // a paragraph inside an anchored box takes its place
              if (c != null && c.Floating != null) Float(para, c);
            }
            break;
          case "pPr": inParaProps = !e; break;
          case "rPr": inRunProps = !e; break;
          case "pStyle":
            if (inParaProps && para != null) pStyle = Attr(r, "val");
            break;
          case "jc":
            if (inParaProps && !inRunProps && para != null) para.Align = Attr(r, "val");
            break;
          case "ind":
            if (!inParaProps || para == null) break;
            double left = Twips(Attr(r, "left"));
            if (left < 0) left = Twips(Attr(r, "start"));
            double first = Twips(Attr(r, "firstLine")), hang = Twips(Attr(r, "hanging"));
            para.Indent = Math.Max(0, (left < 0 ? 0 : left) + (first > 0 ? first : 0) - (hang > 0 ? hang : 0));
            break;
          case "spacing":
            // Inside w:rPr this element is LETTER SPACING, not paragraph spacing.
            if (!inParaProps || inRunProps || para == null) break;
            double after = Twips(Attr(r, "after")), before = Twips(Attr(r, "before"));
            if (after >= 0) para.After = after;
            if (before >= 0) para.Before = before;
            break;
          case "pageBreakBefore":
            if (inParaProps && para != null && Attr(r, "val") != "0" && Attr(r, "val") != "false")
              para.PageBreakBefore = true;
            break;
          case "tabs": inTabs = !e; break;
          case "tab":
            if (inTabs && para != null)
            {
              string kind = Attr(r, "val");
              double pos = Twips(Attr(r, "pos"));
              if (kind != "clear" && pos >= 0 && para.Tabs.Count < 32)
                para.Tabs.Add(new TabStop { Pos = pos, Align = kind == "right" || kind == "end" ? "right"
                    : kind == "center" ? "center" : kind == "decimal" ? "right" : "left" });
            }
            else if (!inParaProps && !runHidden) Append("\t");   // a RUN's tab, not the pPr definition
            break;
          case "ptab":
            if (!inParaProps && !runHidden) Append("\t");
            break;
          case "r": runSize = 0; runHidden = false; break;
          case "sz":
            // w:sz inside a paragraph's pPr/rPr is the paragraph mark's size, not a run's, and is
            // skipped.
            if (!inRunProps || inParaProps) break;
            double sz = HalfPoints(Attr(r, "val"));
            if (sz > 0) runSize = sz;
            break;
          case "vanish": case "specVanish":
            // Hidden text is not read.
            if (inRunProps && !inParaProps && Attr(r, "val") != "0" && Attr(r, "val") != "false")
              runHidden = true;
            break;
          case "t":
            // The paragraph's size is the largest visible run size; a hidden run never sets it.
            if (!e) { inT = true; if (runSize > paraRunSize && !runHidden) paraRunSize = runSize; }
            break;
          case "br":
            // A page break is kept as a form feed; any other break is a new line.
            if (!runHidden)
              if (Attr(r, "type") == "page") Append("\f");
              else Append("\n");
            break;
          case "cr":
            if (!runHidden) Append("\n");
            break;
          case "noBreakHyphen":
            if (!runHidden) Append("-");
            break;
          case "tbl":
            if (!e) stack.Add(new Container { Kind = "tbl", Table = new TableBlock(), Depth = r.Depth });
            break;
          case "gridCol":
            Container tb = Inner("tbl");
            double w = Twips(Attr(r, "w"));
            if (tb != null && tb.Table.Grid.Count < MaxCells && w >= 0) tb.Table.Grid.Add(w);
            break;
          case "tblInd":
            Container ti = Inner("tbl");
            double ind = Twips(Attr(r, "w"));
            if (ti != null && ind > 0) ti.Table.Indent = ind;
            break;
          case "tr":
            if (e) break;
            Container tr = Inner("tbl");
            // The row belongs to the innermost open table, so a nested table's row never
            // replaces the enclosing row being built.
            if (tr != null) tr.Row = new List<Cell>();
            break;
          case "tc":
            if (!e) stack.Add(new Container { Kind = "tc", Cell = new Cell(), Depth = r.Depth });
            break;
          case "gridSpan":
            Container tc = Inner("tc");
            int span;
            if (tc != null && int.TryParse(Attr(r, "val"), out span) && span > 1)
              tc.Cell.Span = Math.Min(span, MaxCells);
            break;
          case "txbxContent":
            if (!e)
              // Its own box, so a paragraph of a box that opens AFTER this one closed never
              // inherits the first box's place.
              stack.Add(new Container { Kind = "txbx", Floating = anchor, Depth = r.Depth, Box = ++boxes });
            break;
          case "anchor":
            if (r.NamespaceURI.EndsWith("/wordprocessingDrawing", StringComparison.Ordinal))
              anchor = new Para { X = -1, Y = -1 };
            break;
          case "inline":
            if (r.NamespaceURI.EndsWith("/wordprocessingDrawing", StringComparison.Ordinal))
              anchor = null;          // inline drawing: flows with its line, nothing to place
            break;
          case "positionH": case "positionV":
            // Without an open DrawingML or VML anchor these element names mean something else and
            // carry no position.
            if (anchor == null) break;          // an ordinary w:pos or w:position element
            anchorH = name == "positionH";
            string rf = Attr(r, "relativeFrom");
            if (anchorH)
            {
              anchorAxis = rf == "page" || rf == "leftMargin" || rf == "insideMargin" ? "page"
                  : rf == "margin" || rf == "column" || rf == "character" ? "margin" : "flow";
              anchor.FromPage = anchorAxis == "page";
            }
            else
            {
              anchorAxis = rf == "page" || rf == "topMargin" ? "page"
                  : rf == "margin" ? "margin" : rf == "paragraph" || rf == "line" ? "para" : "flow";
              anchor.FromPageY = anchorAxis == "page";
              anchor.FromFlow = anchorAxis == "para";
            }
            break;
          case "posOffset":
            if (anchor == null || e) break;
            string os = Xlsx.InnerText(r);
            double off;
            // posOffset is in EMU (12700 per point): 914400 EMU gives 72 pt. An offset on a "flow"
            // axis (alignment-based or unrecognised relativeFrom) leaves the coordinate at -1 so
            // the flow position is used.
            if (!double.TryParse(os, NumberStyles.Integer, CultureInfo.InvariantCulture, out off) || anchorAxis == "flow") break;
            if (anchorH) anchor.X = Math.Max(0, off / 12700);
            else anchor.Y = Math.Max(0, off / 12700);
            break;
          case "extent":
            double cx;
            if (anchor != null && double.TryParse(r.GetAttribute("cx") ?? "", NumberStyles.Integer,
                CultureInfo.InvariantCulture, out cx)) anchor.Width = cx / 12700;
            break;
          case "shape": case "rect": case "roundrect":
            // Legacy VML: the same floating-object vocabulary as DrawingML, in CSS instead
            // of EMU.
            if (r.NamespaceURI != "urn:schemas-microsoft-com:vml") break;
            anchor = VmlPlace(r.GetAttribute("style") ?? "");
            break;
          case "sectPr":
            // Only the first sectPr is used; in a header or footer parser section is null, so a
            // sectPr there changes nothing.
            if (section == null || section.Seen) break;
            section.Seen = true;
            inSection = !e;
            break;
          case "pgSz":
            if (!inSection) break;
            double pw = Twips(Attr(r, "w")), ph = Twips(Attr(r, "h"));
            // Pages outside 72..2000 pt in either direction are ignored; the A4 default stays.
            if (pw >= 72 && pw <= 2000 && ph >= 72 && ph <= 2000)
            { doc.PageWidth = pw; doc.PageHeight = ph; }
            break;
          case "pgMar":
            if (!inSection) break;
            double mt = Twips(Attr(r, "top")), mb = Twips(Attr(r, "bottom"));
            double ml = Twips(Attr(r, "left")), mr = Twips(Attr(r, "right"));
            double mh = Twips(Attr(r, "header")), mf = Twips(Attr(r, "footer"));
            if (ml < 0) ml = Twips(Attr(r, "start"));
            if (mr < 0) mr = Twips(Attr(r, "end"));
            // Margins of 500 pt or more, or unparsable ones (-1), keep the A4 defaults from
            // Document.
            if (mt >= 0 && mt < 500) doc.Top = Math.Abs(mt);
            if (mb >= 0 && mb < 500) doc.Bottom = Math.Abs(mb);
            if (ml >= 0 && ml < 500) doc.Left = ml;
            if (mr >= 0 && mr < 500) doc.Right = mr;
            if (mh >= 0 && mh < 500) doc.HeaderFrom = mh;
            if (mf >= 0 && mf < 500) doc.FooterFrom = mf;
            break;
          case "headerReference": case "footerReference":
            // Only the body's own section property names the header and footer parts.
            if (!inSection) break;
            string type = Attr(r, "type"), rid = RelId(r);
            if (rid != "")
              (name == "headerReference" ? section.Headers : section.Footers)[type == "" ? "default" : type] = rid;
            break;
          case "titlePg":
            if (inSection && Attr(r, "val") != "0" && Attr(r, "val") != "false") section.TitlePage = true;
            break;
        }
        return false;
      }

      private void End(XmlReader r, List<Block> into)
      {
        switch (r.LocalName)
        {
          case "t": inT = false; break;
          case "pPr": inParaProps = false; break;
          case "rPr": inRunProps = false; break;
          case "tabs": inTabs = false; break;
          case "sectPr": inSection = false; break;
          // The anchor stops applying at ITS OWN close, never at the txbxContent's.
          case "anchor":
            if (r.NamespaceURI.EndsWith("/wordprocessingDrawing", StringComparison.Ordinal))
              anchor = null;
            break;
          case "shape": case "rect": case "roundrect":
            if (r.NamespaceURI == "urn:schemas-microsoft-com:vml") anchor = null;
            break;
          case "p": EndPara(into); break;
          case "tc":
            Container tc = Top;
            if (tc == null || tc.Kind != "tc") break;
            stack.RemoveAt(stack.Count - 1);
            Container row = Inner("tbl");
            // Cells past MaxCells per row are dropped silently; a cell outside any row is dropped.
            if (row != null && row.Row != null && row.Row.Count < MaxCells)
            {
              // Trailing newlines from empty closing paragraphs would add blank lines to the row's
              // height.
              tc.Cell.Text = tc.Cell.Text.TrimEnd('\n');
              row.Row.Add(tc.Cell);
            }
            break;
          case "tr":
            Container tr = Inner("tbl");
            if (tr != null && tr.Row != null)
            {
              // Rows past MaxRows per table are dropped and Truncated is set.
              if (tr.Table.Rows.Count < MaxRows) tr.Table.Rows.Add(tr.Row);
              else doc.Truncated = true;
              tr.Row = null;
            }
            break;
          case "tbl":
            Container tbl = Top;
            if (tbl == null || tbl.Kind != "tbl") break;
            stack.RemoveAt(stack.Count - 1);
            Container tc2 = Top;
            if (tc2 != null && tc2.Kind == "tc")
            {
              // A nested table is a BLOCK on its own: the cell keeps it, the spot in its
              // text where the table stood, and the table flattened into that text.
              Cell c = tc2.Cell;
              if (c.Inner == null) c.Inner = new List<InnerTable>();
              // Before is the text the cell gained since the previous nested table ended (Own), so
              // two nested tables in one cell each get only the text between them, not everything
              // from the start.
              c.Inner.Add(new InnerTable { Before = c.Text.Substring(Math.Min(c.Own, c.Text.Length)), Table = tbl.Table });
              AddCellText(c, Flat(tbl.Table), 0);
              // Own moves past the flattened table text just appended, so the text after the last
              // nested table can be cut off later as the cell's own tail.
              c.Own = c.Text.Length;
            }
            else if (tc2 != null && tc2.Kind == "txbx")
            {
              // A table in a text box is the box's own content: one floating paragraph
              // carrying the flattened text, with the table kept beside it.
              Para np = new Para { Text = Flat(tbl.Table), Floating = true };
              if (tc2.Floating != null) Float(np, tc2);
              else np.Box = tc2.Box;
              if (into.Count < MaxBlocks) into.Add(new Block { Para = np, Table = tbl.Table });
              else doc.Truncated = true;
            }
            else if (tc2 != null && tc2.Kind == "p")
              // A table inside a paragraph follows that paragraph as a block of its own.
              outerPending.Add(tbl.Table);
            else
              AddTable(into, tbl.Table);
            break;
          case "txbxContent":
            Container tx = Top;
            if (tx != null && tx.Kind == "txbx")
            {
              stack.RemoveAt(stack.Count - 1);
              // Paragraphs are already placed with their own COORDINATES.
            }
            break;
        }
      }

      // A table flattened: cells joined by tabs, rows by newlines. A tab or newline INSIDE a
      // cell is content, not structure, and becomes a space.
      private static string Flat(TableBlock t)
      {
        return string.Join("\n", t.Rows.Select(delegate(List<Cell> row)
        {
          return string.Join("\t", row.Select(delegate(Cell x)
          {
            return x.Text.Replace("\n", " ").Replace("\t", " ");
          }).ToArray());
        }).ToArray());
      }

      // A floating object is placed by its ANCHOR, not where it stands in the flow.
      private static void Float(Para p, Container box)
      {
        Para a = box.Floating;
        p.Floating = true;
        p.FromPage = a.FromPage;
        p.FromPageY = a.FromPageY;
        p.FromFlow = a.FromFlow;
        p.X = a.X; p.Y = a.Y; p.Width = a.Width;
        p.Box = box.Box;
      }

      private void EndPara(List<Block> into)
      {
        Container c = Top;
        if (c == null || c.Kind != "p" || para == null) return;
        stack.RemoveAt(stack.Count - 1);
        para.Text = text.ToString();
        para.Size = paraRunSize > 0 ? paraRunSize
            : styles.Size(pStyle) > 0 ? styles.Size(pStyle) : doc.DefaultSize;
        if (para.Before < 0) para.Before = styles.Before(pStyle);
        if (para.After < 0) para.After = styles.After(pStyle);
        if (para.Align == "") para.Align = styles.Align(pStyle);
        // Restore the enclosing state BEFORE adding, so a cell's paragraph goes into the
        // cell that is open again.
        Para done = para;
        // para, text, paraRunSize and pStyle come back from the container just popped; at the top
        // level these return to null, and later runs append nothing until the next w:p.
        para = c.Floating;
        text = c.Text;
        paraRunSize = c.RunSize;
        pStyle = c.Style;
        Container nc = Top;
        // A paragraph whose nearest open container is a cell becomes cell text, with its size
        // raising the cell's size; anything else is a block of the part being read.
        if (nc != null && nc.Kind == "tc") AddCellText(nc.Cell, done.Text, done.Size);
        else Add(into, done);
        // Tables that closed inside this paragraph follow it as blocks of their own.
        foreach (TableBlock t in outerPending)
          AddTable(into, t);
        outerPending.Clear();
      }

      private void AddCellText(Cell cell, string s, double size = 0)
      {
        if (cell.Text.Length > 0) cell.Text += "\n";
        // A page break mid-cell has no meaning in a grid.
        if (cell.Text.Length < 20000) cell.Text += s.Replace("\f", "\n");
        if (size > cell.Size) cell.Size = size;
      }

      private void Add(List<Block> into, Para p)
      {
        if (into.Count < MaxBlocks) into.Add(new Block { Para = p });
        else doc.Truncated = true;
      }

      private void AddTable(List<Block> into, TableBlock t)
      {
        if (into.Count < MaxBlocks) into.Add(new Block { Table = t });
        else doc.Truncated = true;
      }
    }

    // ---------------- public conversions ----------------

    // A piece of text placed on a page.
    public sealed class Placed
    {
      public int Page;
      public double X, Y, Width, Height, Size;   // points; model space, y from the TOP
      public string Text = "";
    }

    // Word's own layout, estimated: every paragraph and table typeset against the margins and
    // paper the body declared. Header, then body, then footer, so every piece knows its page;
    // the body breaks onto new pages up to MaxPages.
    public static List<Placed> Layout(Document doc, int maxPieces, out int pages) { bool cut; return Layout(doc, maxPieces, out pages, out cut); }

    public static List<Placed> Layout(Document doc, int maxPieces, out int pages, out bool cut)
    {
      List<Placed> res = new List<Placed>();
      int page = 0;
      bool more = false;
      // A text width under 72 pt (margins larger than the page) falls back to the page less 72 pt,
      // at least 72.
      double width = doc.PageWidth - doc.Left - doc.Right;
      if (width < 72) width = Math.Max(72, doc.PageWidth - 72);
      // room is the body bottom; at least 18 pt from the page edge even with a zero bottom margin.
      double room = doc.PageHeight - Math.Max(18, doc.Bottom);
      Action<Placed> put = delegate(Placed p)
      {
        if (p.Text.Trim().Length == 0) return;
        if (res.Count < maxPieces) res.Add(p); else more = true;
      };
      // Paragraphs of the same txbxContent box follow one another: each below where the last
      // one of the same box ended. Others go at their anchor.
      int box = 0;
      double boxNext = 0;
      Action<Block, int, double> floatHeight = delegate(Block b, int pg, double flowY)
      {
        bool same = b.Para.Box != 0 && b.Para.Box == box;
        // Floating paragraphs never break pages (no pageBreak, no bottom); they use the flow y
        // only as a start.
        double after = Place(doc, b, pg, flowY, width, put, double.MaxValue, null, same
            ? boxNext + Math.Max(0, b.Para.Before) : -1);
        box = b.Para.Box;
        boxNext = after + (b.Para.After >= 0 ? b.Para.After : doc.DefaultAfter);
      };
      double top = Math.Max(0, doc.HeaderFrom);
      foreach (Block b in doc.Header)
        if (b.Para != null && b.Para.Floating) floatHeight(b, 0, top);
        else top = Place(doc, b, 0, top, width, put, double.MaxValue, null, -1);
      double headBottom = top;
      // The body starts at the top margin, or 4 pt under the header if it runs lower.
      top = Math.Max(doc.Top, headBottom + 4);
      Func<double> turn = delegate
      {
        // Page index stops at MaxPages - 1; NaN tells Place to stop, and more marks the layout
        // cut.
        if (page >= MaxPages - 1) { more = true; return double.NaN; }
        page++;
        return doc.Top;
      };
      box = 0;
      foreach (Block b in doc.Body)
      {
        if (more || res.Count >= maxPieces) { more = true; break; }
        // A page break before a paragraph already at the top of a page does not add an empty page.
        if (top > room || (b.Para != null && b.Para.PageBreakBefore && top > doc.Top + 1))
        { top = turn(); if (more) break; }
        if (b.Para != null && b.Para.Floating) floatHeight(b, page, top);
        else top = Place(doc, b, page, top, width, put, room, turn, -1);
      }
      double footTop = doc.PageHeight - Math.Max(0, doc.FooterFrom)
          - doc.Footer.Sum(delegate(Block b) { return Height(doc, b, width); });
      top = Math.Max(headBottom, footTop);
      box = 0;
      foreach (Block b in doc.Footer)
        if (b.Para != null && b.Para.Floating) floatHeight(b, 0, top);
        else top = Place(doc, b, 0, top, width, put, double.MaxValue, null, -1);
      // Header and footer are placed on page 0 only.
      pages = Math.Min(page + 1, MaxPages);
      cut = more;
      return res;
    }

    // Line height at 1.25 times the point size, and a rough width estimate for text.
    private static double Line(double size) { return size * 1.25; }
    /// <summary>
    /// Width guess: half an em per character, so 10 chars at 11 pt come to 55 pt, never under 4.
    /// </summary>
    private static double Estimate(string s, double size) { return Math.Max(4, s.Length * size * 0.5); }

    private static double Height(Document doc, Block b, double width)
    {
      if (b.Para != null)
      {
        // Floating content takes no room in the flow.
        if (b.Para.Floating) return 0;
        double size = b.Para.Size > 0 ? b.Para.Size : doc.DefaultSize;
        double h = Math.Max(0, b.Para.Before) + b.Para.Text.Split('\n').Length * Line(size);
        return h + (b.Para.After >= 0 ? b.Para.After : doc.DefaultAfter);
      }
      return b.Table.Rows.Sum(delegate(List<Cell> row)
      {
        return row.Count == 0 ? 0
            : row.Max(delegate(Cell c) { return c.Text.Split('\n').Length * Line(c.Size > 0 ? c.Size : doc.DefaultSize); }) + 4;
      });
    }

    // Returns the y AFTER the block. boxY >= 0 overrides the vertical start of a floating
    // paragraph, which then follows the previous one of its box.
    private static double Place(Document doc, Block b, int page, double y, double width,
                                Action<Placed> put, double bottom = double.MaxValue,
                                Func<double> pageBreak = null, double boxY = -1)
    {
      if (b.Para != null)
      {
        Para p = b.Para;
        double size = p.Size > 0 ? p.Size : doc.DefaultSize;
        double h = Line(size);
        double left = doc.Left + p.Indent, right = doc.Left + width;
        if (p.Floating)
        {
          if (p.X >= 0) left = (p.FromPage ? 0 : doc.Left) + p.X;
          if (p.Width > 20) right = Math.Min(doc.PageWidth, left + p.Width);
          if (boxY >= 0) y = boxY;
          else if (p.Y >= 0) y = p.FromFlow ? y + p.Y : (p.FromPageY ? 0 : doc.Top) + p.Y;
        }
        else y += Math.Max(0, p.Before);
        double after = p.After >= 0 ? p.After : doc.DefaultAfter;
        int pg = page;
        // A form feed is split onto its own line start, so "a\fb" becomes lines "a" and "\fb", the
        // second starting a new page.
        foreach (string piece in p.Text.Replace("\f", "\n\f").Split('\n'))
        {
          if (piece.StartsWith("\f", StringComparison.Ordinal) && pageBreak != null)
          {
            double nt = pageBreak();
            if (double.IsNaN(nt)) return y;
            y = nt;
            pg++;
          }
          string line = piece.Replace("\f", "");
          if (pageBreak != null && y + h > bottom)
          {
            double nt = pageBreak();
            if (double.IsNaN(nt)) return y;
            y = nt;
            pg++;
          }
          string[] segs = line.Split('\t');
          double x = left;
          for (int i = 0; i < segs.Length; i++)
          {
            string seg = segs[i].Trim();
            double w = Estimate(seg, size);
            double x0 = x;
            if (i == 0)
            {
              // Right and center alignment apply only to lines with no tabs; tabbed lines start at
              // the left.
              if ((p.Align == "right" || p.Align == "end") && segs.Length == 1)
                x0 = Math.Max(left, right - w);
              else if (p.Align == "center" && segs.Length == 1)
                x0 = Math.Max(left, left + (right - left - w) / 2);
            }
            else
            {
              List<TabStop> ts = p.Tabs;
              // The next stop is the first one more than 1 pt right of the current x, taken in
              // position order.
              TabStop stop = ts.Where(delegate(TabStop t) { return doc.Left + t.Pos > x + 1; })
                  .OrderBy(delegate(TabStop t) { return t.Pos; }).FirstOrDefault();
              if (stop != null)
              {
                double abs = doc.Left + stop.Pos;
                x0 = stop.Align == "right" ? Math.Max(x, abs - w)
                    : stop.Align == "center" ? Math.Max(x, abs - w / 2) : abs;
              }
              else
                // Default tab stops: every DefaultTab from the left margin.
                x0 = doc.Left + (Math.Floor((x - doc.Left) / doc.DefaultTab) + 1) * doc.DefaultTab;
            }
            if (seg.Length > 0)
              put(new Placed { Page = pg, X = Clamp(x0, 0, doc.PageWidth - 4),
                  Y = Clamp(y, 0, doc.PageHeight - 4), Width = Math.Min(w + 2, Math.Max(20, doc.PageWidth - x0)), Height = h,
                  Size = size, Text = seg });
            x = x0 + w + size * 0.25;   // one space advance before the next tab stop
          }
          y += h;
        }
        // A floating paragraph returns its bottom without After; the caller adds After itself for
        // the box's next paragraph.
        return p.Floating ? y : y + after;
      }
      TableBlock t2 = b.Table;
      double ox = doc.Left + t2.Indent;
      int cols = Math.Max(1, t2.Rows.Count == 0 ? 1 : t2.Rows.Max(delegate(List<Cell> row) { return row.Sum(delegate(Cell c) { return c.Span; }); }));
      // The declared grid is used only if it covers every column and sums past 20 pt; otherwise
      // columns are equal.
      List<double> grid = t2.Grid.Count >= cols && t2.Grid.Take(cols).Sum() > 20
          ? t2.Grid : Enumerable.Repeat(width / cols, cols).ToList();
      int tpg2 = page;
      foreach (List<Cell> row in t2.Rows)
      {
        double rowH = row.Count == 0 ? 0 : row.Max(delegate(Cell c) { return c.Text.Split('\n').Length * Line(c.Size > 0 ? c.Size : doc.DefaultSize); });
        // A row too tall for the page moves to the next one unless it already starts at the top,
        // which would loop.
        if (pageBreak != null && y + rowH + 4 > bottom && y > doc.Top + 1)
        {
          double nnt = pageBreak();
          if (double.IsNaN(nnt)) return y;
          y = nnt;
          tpg2++;
        }
        double rowBottom = 4;
        int col = 0;
        foreach (Cell cell in row)
        {
          double cx = ox + grid.Take(Math.Min(col, grid.Count)).Sum();
          double cw = grid.Skip(col).Take(cell.Span).Sum();
          if (cw <= 0) cw = width / cols;
          double size = cell.Size > 0 ? cell.Size : doc.DefaultSize;
          double h = Line(size);
          double cy = y + 2;
          foreach (string piece in cell.Text.Split('\n'))
          {
            string line = piece.Replace('\t', ' ').Trim();
            if (line.Length > 0)
              put(new Placed { Page = tpg2, X = Clamp(cx + 5.4, 0, doc.PageWidth - 4),
                  Y = Clamp(cy, 0, doc.PageHeight - 4), Width = Math.Max(20, cw - 10.8), Height = h,
                  Size = size, Text = line });
            cy += h;
          }
          rowBottom = Math.Max(rowBottom, cy - y + 2);
          col += cell.Span;
        }
        y += rowBottom;
      }
      return y + 4;
    }

    private static double Clamp(double v, double lo, double hi)
    {
      return Math.Max(lo, Math.Min(hi, v));
    }

    public static List<InvoiceImport.Table> Tables(Document doc) { return Tables(doc, false); }
    public static List<InvoiceImport.Table> ListTables(Document doc) { return ListTables(doc, false); }

    // The body's real tables when they carry at least as many figure rows as the paragraphs
    // around them; otherwise everything the body holds.
    internal static List<InvoiceImport.Table> ListTables(Document doc, bool mappedColumns)
    {
      List<InvoiceImport.Table> all = Tables(doc, true), top = all.Where(t => t.FromTable).ToList();
      if (mappedColumns && top.Count > 0) return top;
      Func<InvoiceImport.Table, int> fieldRows = t => t.Rows.Count(r => InvoiceImport.FigureRow(r, null));
      int topCount = top.Sum(fieldRows);
      int genericCount = all.Where(t => !t.FromTable).Sum(fieldRows);
      // Tables win when their figure rows match or beat those of the body's paragraphs; ties go to
      // tables.
      return topCount > 0 && topCount >= genericCount ? top : all;
    }

    private static List<InvoiceImport.Table> Tables(Document doc, bool bodyOnly)
    {
      List<InvoiceImport.Table> res = new List<InvoiceImport.Table>();
      foreach (List<Block> part in bodyOnly ? new List<Block>[] { doc.Body }
          : new List<Block>[] { doc.Header, doc.Body, doc.Footer })
      {
        InvoiceImport.Table cur = null;
        foreach (Block b in part)
        {
          if (b.Table != null)
          {
            // A table ends the running paragraph table, so text after it starts a new one.
            cur = null;
            AddRows(res, b.Table);
          }
          else
          {
            if (cur == null) { cur = new InvoiceImport.Table(); res.Add(cur); }
            // Each line of a paragraph is a row, its tab-separated segments the cells.
            foreach (string line in b.Para.Text.Split('\n', '\f'))
              cur.Rows.Add(line.Split('\t').Select(delegate(string x) { return x.Trim(); }).Take(MaxCells).ToList());
          }
        }
      }
      return res;
    }

    private static void AddRows(List<InvoiceImport.Table> res, TableBlock table)
    {
      InvoiceImport.Table cur = new InvoiceImport.Table { FromTable = true };
      res.Add(cur);
      foreach (List<Cell> row in table.Rows)
      {
        int nested = 0;
        // A row whose cells are nested tables or empty is split around those tables: the
        // text before each nested table, the table's own rows, then the text after the last.
        if (row.All(delegate(Cell c) { return c.Inner != null || c.Text.Trim() == ""; }))
          foreach (Cell c in row)
            if (c.Inner != null && c.Inner.Count > nested) nested = c.Inner.Count;
        for (int k = 0; k <= nested; k++)
        {
          List<string> cells = Cells(row, nested == 0 ? -1 : k);
          // When splitting, a piece whose cells are all empty adds no row, so a cell holding only
          // a table does not produce a blank row before and after it.
          if (nested == 0 || cells.Any(delegate(string x) { return x != ""; }))
          {
            if (cur == null) { cur = new InvoiceImport.Table { FromTable = true }; res.Add(cur); }
            cur.Rows.Add(cells);
          }
          // The last piece is the text after the final nested table; there is no table after it to
          // recurse into.
          if (k == nested) break;
          // This nested table's complete interior (cells it contained are nested again).
          foreach (Cell c in row) if (c.Inner != null && k < c.Inner.Count)
            AddRows(res, c.Inner[k].Table);
          // The rows of the nested table were appended as tables of their own, so the text after
          // them must start a fresh outer table to keep document order.
          cur = null;
        }
      }
    }

    // Outer cell text around a nested table, or the whole cell text.
    private static List<string> Cells(List<Cell> row, int piece)
    {
      List<string> res = new List<string>();
      foreach (Cell c in row)
      {
        string t = piece < 0 ? c.Text
            : (c.Inner == null && piece == 0) ? c.Text
            : (c.Inner != null && piece <= c.Inner.Count)
              ? (piece < c.Inner.Count ? c.Inner[piece].Before : c.Text.Substring(Math.Min(c.Own, c.Text.Length))) : "";
        res.Add(t.Replace("\n", " ").Replace("\t", " ").Trim());
        // A spanned cell adds blank cells so later columns stay aligned with the grid.
        for (int i = 1; i < c.Span && res.Count < MaxCells; i++) res.Add("");
      }
      return res;
    }

    // Plain text: one line per non-empty row, cells joined by tabs.
    public static string Text(Document doc)
    {
      StringBuilder sb = new StringBuilder();
      foreach (InvoiceImport.Table t in Tables(doc))
        foreach (List<string> row in t.Rows)
        {
          string line = string.Join("\t", row).TrimEnd();
          // TrimEnd drops trailing empty cells; rows with no text at all are left out.
          if (line.Trim().Length > 0) sb.Append(line).Append('\n');
        }
      return sb.ToString();
    }
  }
}
