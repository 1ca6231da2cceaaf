/*
 * Reads the text lines pulled from an imported invoice and turns them into labelled parties, typed
 * fields and an editable print layout in A4 points. Infer runs first: it builds parties and
 * fields, and adds excluded sample elements for page 0 text. Reconstruct then scales the
 * template's included elements to the real page size. It moves bound boxes onto recognised headers
 * and may rebuild the line-item table from a header row. Last, it hands the supplier-like party to
 * ApplyPartyLayout. Parties, fields, warnings and the template all live on the shared
 * CompanyInvoiceProposal.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
 // Inferred field extraction and default fully-dynamic invoice layout.
internal static class CompanyInvoiceLayoutAnalysis
{
  public static void Infer(CompanyInvoiceProposal p)
  {
    Regex partyRx = new Regex(@"^\s*(supplier|seller|exporter|from|fournisseur|vendeur|émetteur|customer|client|buyer|bill\s*to|sold\s*to|acheteur)\s*[:\-]?\s*(.*)$", RegexOptions.IgnoreCase);
    Regex fieldRx = new Regex(@"^\s*(NIF|NIS|RC|AI|VAT\s*(?:number|no)|VAT|Tax\s*(?:ID|number)|Article d.imposition|Email|E-mail|Phone|Telephone|Téléphone|Tel|Address|Adresse|Activity|Activité|Capital|RIB|IBAN|Bank|Banque)\s*[:#\-]?\s+(.+)$", RegexOptions.IgnoreCase);
    // ignores maps each party label line to the party it created, so the second pass can skip
    // those lines and use them as anchors.
    var ignores = new Dictionary<CompanySourceText, CompanyInvoiceParty>(); var all = p.Pages.SelectMany(x => x.Text).ToList();
    foreach (var src in all)
    {
      Match m = partyRx.Match(src.Text.Trim()); if (!m.Success) continue;
      // Ids run party-1, party-2 and so on in the order the lines appear; Label keeps the matched
      // keyword plus the rest of the line.
      var party = new CompanyInvoiceParty { Id = "party-" + (p.Parties.Count + 1), Label = m.Groups[1].Value + ": " + m.Groups[2].Value, Page = src.Page, X = src.X, Y = src.Y };
      p.Parties.Add(party); ignores.Add(src, party); if (m.Groups[2].Value != "") Add(party, "company", "Company", m.Groups[2].Value, src);
    }
    foreach (var src in all) { if (ignores.ContainsKey(src)) continue; string t = src.Text.Trim(); Match m = fieldRx.Match(t); if (m.Success)
      {
        // Picks the closest party label on the same page that sits no more than 3 pt below the
        // field, scoring horizontal distance plus a fifth of the vertical gap. For a field at
        // (50,130), a label at (40,100) scores 10+6=16 and beats one at (300,120) scoring 252.
        var nearest = ignores.Keys.Where(x => x.Page == src.Page && x.Y <= src.Y + 3).OrderBy(x => Math.Abs(x.X - src.X) + (src.Y-x.Y)*.2).FirstOrDefault();
        // Fields with no anchor share a single "unassigned" party, created on first need and
        // reused afterwards.
        var party = nearest == null ? null : ignores[nearest]; if (party == null) { party = p.Parties.FirstOrDefault(x => x.Id == "unassigned"); if (party == null) { party = new CompanyInvoiceParty { Id = "unassigned", Label = "Unassigned fields — choose owner manually" }; p.Parties.Add(party); } }
        // Folds French and variant spellings into one key set, so IBAN is stored as rib and
        // "Article d'imposition" as ai. The original label is kept for display.
        string key = m.Groups[1].Value.ToLowerInvariant(); if (key == "e-mail") key = "email"; if (key == "adresse") key = "address"; if (key == "tel" || key=="telephone" || key=="téléphone") key = "phone"; if (key == "banque") key = "bank"; if (key == "iban") key = "rib"; if (key.StartsWith("article")) key = "ai"; if (key.StartsWith("vat")) key = "vat"; if (key.StartsWith("tax")) key = "tax"; if (key == "activité") key = "activity"; Add(party, key, m.Groups[1].Value, m.Groups[2].Value, src);
      }
      // Every non-party line on page 0 becomes a sample element, up to 250, clamped to the page
      // with a font size of 6–40. Samples start excluded and unreviewed so they do not print until
      // someone accepts them.
      if (src.Page == 0 && p.Template.Elements.Count < 250 && src.X < p.Template.PageWidth && src.Y < p.Template.PageHeight) p.Template.Elements.Add(new CompanyTemplateElement { Name = "Sample: " + t.Substring(0, Math.Min(38, t.Length)), Text = t, X = Math.Max(0,src.X), Y = Math.Max(0,src.Y), Width = Math.Max(1,Math.Min(p.Template.PageWidth-src.X, Math.Max(40,src.Width))), Height = Math.Max(1,Math.Min(p.Template.PageHeight-src.Y, src.Height)), FontSize = Math.Max(6, Math.Min(40, src.Size)), Included=false, Reviewed=false, Repeat="First" });
    }
    if (p.Parties.Count == 0) p.Warnings.Add("No labelled company block was recognised. Use manual company fields; no owner was guessed.");
  }

  // Best-effort first pass 
  public static void Reconstruct(CompanyInvoiceProposal p)
  {
    // Scale factors from the built-in A4 point map to the template's page size. A 612 pt wide page
    // gives sx ≈ 1.028.
    CompanyInvoiceTemplate t = p.Template; double sx=t.PageWidth/595.28, sy=t.PageHeight/841.89;
    // The built-in map is A4. Convert its points to the actual source page size.
    foreach (CompanyTemplateElement e in t.Elements.Where(x => x.Included)) { e.X*=sx; e.Y*=sy; e.Width*=sx; e.Height*=sy; }
    // TableBottom is scaled vertically like TableY, because it is a y coordinate.
    t.TableX*=sx; t.TableY*=sy; t.TableWidth*=sx; t.TableBottom*=sy;
    // Only build field boxes from recognised headers in PDF/image/Word sources.
    var ext = Path.GetExtension(p.SourcePath).ToLowerInvariant();
    // Other source types keep the scaled default layout with no header matching.
    if (ext != ".pdf" && !PartListImageInput.IsSupportedFile(p.SourcePath) && !WordDocx.IsWordName(p.SourcePath)) return;
    // Uses only page 0, so Pages must hold at least one page.
    var src = p.Pages[0].Text;
    foreach (var h in src)
    {
      // A header must end in ':' or '#' after the keyword to count. For example, "Invoice No:"
      // maps to document.number.
      string field=""; if (Regex.IsMatch(h.Text, @"^(invoice|facture)(\s*(no|number|n°))?\s*[:#]", RegexOptions.IgnoreCase)) field="document.number"; else if (Regex.IsMatch(h.Text, @"^date\s*[:#]", RegexOptions.IgnoreCase)) field="document.date"; else if (Regex.IsMatch(h.Text, @"^(total|net à payer|amount due)\s*[:#]", RegexOptions.IgnoreCase)) field="totals";
      if (field=="") continue;
      // First throws unless the template has a document.type element. The title is moved only when
      // it already sits within 40 pt vertically of the number, and it is then placed 22 pt above
      // it.
      if (field=="document.number") { CompanyTemplateElement type = t.Elements.First(x=>x.Binding=="document.type"); if (Math.Abs(type.Y-h.Y)<40) { type.X=h.X; type.Y=Math.Max(0,h.Y-22); type.Width=Math.Max(40,Math.Min(220,t.PageWidth-h.X-24)); type.Height=20; type.FontSize=14; type.Included=true; } }
      // Totals are lifted three lines above the label: with font size 11 and the label at y 700, Y
      // becomes 658.75, but never above TableY+60. The table bottom is pulled up to 12 pt above
      // the totals box.
      CompanyTemplateElement e2 = t.Elements.First(x=>x.Binding==field); e2.X=h.X; e2.Y=h.Y; e2.Width=Math.Max(40,Math.Min(t.PageWidth-e2.X-24,230)); if(field=="totals"){e2.Y=Math.Max(t.TableY+60,h.Y-3*e2.FontSize*1.25); e2.Height=Math.Min(68,t.PageHeight-e2.Y-35); t.TableBottom=Math.Min(t.TableBottom,e2.Y-12);} else e2.Height=Math.Max(20,h.Height*1.5);
    }
    // A header row replaces the table layout only when at least two columns are recognised.
    foreach (CompanySourceText header in src.Where(x => Regex.IsMatch(x.Text.Trim(), @"^(r[eé]f\.?|r[eé]f[eé]rences?|part\s*(number|no\.?)|code(\s+article)?)$", RegexOptions.IgnoreCase)).ToList())
    {
      // Row cells are texts within 8 pt of the header's y, sorted left to right. A "code" cell
      // only becomes the reference column when no ref/part cell exists.
      var row = src.Where(x=>Math.Abs(x.Y-header.Y)<8).OrderBy(x=>x.X).ToList(); bool hasReference = row.Any(x=>Regex.IsMatch(x.Text.Trim(), @"r[eé]f|part", RegexOptions.IgnoreCase)); var cols = new List<CompanyTableColumn>();
      foreach (CompanySourceText c in row)
      {
        // Tests run in order, so a cell such as "Total amount" becomes amount before price is
        // tried. Cells matching nothing are dropped.
        string cx = c.Text.Trim(); string b=Regex.IsMatch(cx, @"r[eé]f|part", RegexOptions.IgnoreCase) ? "reference" : ((!hasReference && Regex.IsMatch(cx,@"^code",RegexOptions.IgnoreCase)) ? "reference" : Regex.IsMatch(cx, @"desc|d[eé]sign|item|libell", RegexOptions.IgnoreCase) ? "description" : Regex.IsMatch(cx, @"qty|quant|qt[eé]", RegexOptions.IgnoreCase) ? "quantity" : Regex.IsMatch(cx, @"amount|montant|total", RegexOptions.IgnoreCase) ? "amount" : Regex.IsMatch(cx, @"unit|price|prix|p\.\s?u", RegexOptions.IgnoreCase) ? "price" : "");
        // Width holds the cell's x start for now and is turned into a percentage below.
        if (b != "") cols.Add(new CompanyTableColumn { Binding=b, Label=b=="reference"?"Reference":b=="description"?"Description":b=="quantity"?"Qty":b=="price"?"Unit price":"Amount", Width=c.X });
      }
      if (cols.Count >= 2)
      {
        // When the header is a "code" cell and a ref/part cell exists, the table starts at that
        // reference column instead.
        double left = hasReference && Regex.IsMatch(header.Text.Trim(), @"^code",RegexOptions.IgnoreCase) ? cols.Where(c=>c.Binding=="reference").Select(c=>c.Width).DefaultIfEmpty(header.X).First() : header.X;
        // Each column's share runs from its start to the next start, or to the table's right edge.
        // With TableX 40 on A4 (width 525.28) and starts 40, 120 and 400, the widths become about
        // 15.2, 53.3 and 31.5 percent, each at least 2.
        t.TableX = left; t.TableY = header.Y; t.TableWidth = t.PageWidth - left - 30; for (int i=0;i<cols.Count;i++) { double start=cols[i].Width, end=i+1<cols.Count?cols[i+1].Width:t.TableX+t.TableWidth; cols[i].Width=Math.Max(2,(end-start)/t.TableWidth*100); } t.Columns=cols;
        // break keeps the first header row that yields two or more columns.
        p.Warnings.Add("Table columns and dynamic field positions reconstructed from the first page; review fonts, spacing, header/footer and colour corrections."); break;
      }
    }
    // The owner is the first party whose label starts with a seller-side word. Customer-side
    // labels never qualify.
    CompanyInvoiceParty owner = p.Parties.FirstOrDefault(x=>Regex.IsMatch(x.Label,@"^(supplier|seller|from|fournisseur|vendeur|émetteur)",RegexOptions.IgnoreCase)); if (owner!=null) ApplyPartyLayout(p, owner);
  }

  public static void ApplyPartyLayout(CompanyInvoiceProposal p, CompanyInvoiceParty owner)
  {
    // Only a real party found on page 0 can move boxes, since the coordinates are page 0
    // positions.
    if (owner == null || owner.Id == "unassigned" || owner.Page != 0) return;
    var t = p.Template;
    CompanyTemplateElement name = t.Elements.FirstOrDefault(x => x.Binding=="company.name"), details = t.Elements.FirstOrDefault(x => x.Binding=="company.details");
    if (name != null) { name.X=owner.X; name.Y=owner.Y; name.Width=Math.Min(270,t.PageWidth-owner.X-24); name.Height=24; }
    // Details start 28 pt below the name. Their height fills the space down to 10 pt above the
    // table, clamped to 30–140 pt.
    if (details != null) { details.X=owner.X; details.Y=owner.Y+28; details.Width=Math.Min(270,t.PageWidth-owner.X-24); details.Height=Math.Max(30,Math.Min(140,t.TableY-details.Y-10)); }
    // The customer is simply the first other page 0 party, whatever its label says.
    CompanyInvoiceParty customer = p.Parties.FirstOrDefault(x => x!=owner && x.Id!="unassigned" && x.Page==0);
    CompanyTemplateElement customerBox = t.Elements.FirstOrDefault(x=>x.Binding=="customer.details");
    // The customer box height uses the same rule as the details box, clamped to 30–85 pt.
    if (customer != null && customerBox != null) { customerBox.X=customer.X; customerBox.Y=customer.Y; customerBox.Width=Math.Min(250,t.PageWidth-customer.X-24); customerBox.Height=Math.Max(30,Math.Min(85,t.TableY-customerBox.Y-10)); }
  }

  /// <summary>
  /// Records the raw source line and page next to the parsed value, so each field can be traced
  /// back and accepted by hand.
  /// </summary>
  private static void Add(CompanyInvoiceParty party, string key, string label, string value, CompanySourceText s) { party.Fields.Add(new CompanyInvoiceField { Key = key, Label = label, Value = value, SourceText = s.Text, Page = s.Page }); }
}
  
public sealed class CompanyInvoiceField { public int Page; public bool Accepted; public string Key="", Label="", Value="", SourceText=""; }
  
public sealed class CompanyInvoiceParty { public string Id = "", Label = ""; public int Page; public double X, Y; public List<CompanyInvoiceField> Fields = new List<CompanyInvoiceField>(); public override string ToString() { return Label; } }
  
/// <summary>
/// Position, size and font size of one extracted text line. Size defaults to 10.
/// </summary>
public sealed class CompanySourceText { public int Page; public double X, Y, Width, Height, Size = 10; public string Text = ""; }
  
/// <summary>
/// Page dimensions default to A4 in points. ToString shows Number, which starts at 0, as a 1-based
/// page label.
/// </summary>
public sealed class CompanySourcePage { public int Number; public double Width = 595.28, Height = 841.89; public string ImagePath = ""; public List<CompanySourceText> Text = new List<CompanySourceText>(); public override string ToString() { return "Page " + (Number + 1); } }

 // Source pages, recognised parties and the proposed layout of an imported invoice.
public sealed class CompanyInvoiceProposal : IDisposable
{
  public string SourcePath = "", TemporaryFolder = "";
  public List<CompanySourcePage> Pages = new List<CompanySourcePage>();
  public List<CompanyInvoiceParty> Parties = new List<CompanyInvoiceParty>();
  public List<string> Warnings = new List<string>();
  public CompanyInvoiceTemplate Template = new CompanyInvoiceTemplate();
  public bool Protected, Partial, Scanned;
  /// <summary>
  /// Deletes the working files, then clears the folder so a second Dispose does not refer to it
  /// again.
  /// </summary>
  public void Dispose() { CompanyLocalDocument.CleanTemporary(TemporaryFolder); TemporaryFolder = ""; }
}
  
public sealed class CompanyTemplateElement
{
  public string Name { get; set; }
  public string Kind { get; set; }
  public string Binding { get; set; }
  public string Text { get; set; }
  public double X { get; set; }
  public double Y { get; set; }
  public double Width { get; set; }
  public double Height { get; set; }
  public string Font { get; set; }
  public double FontSize { get; set; }
  public bool Bold { get; set; }
  public string Color { get; set; }
  public string Background { get; set; }
  public string Align { get; set; }
  [Description("All, First or Last page")]
  public string Repeat { get; set; }
  [Description("Only included elements print. Imported sample text is excluded until reviewed.")]
  public bool Included { get; set; }
  [Description("Required for static text or a deliberately cropped image.")]
  public bool Reviewed { get; set; }
  [Browsable(false)]
  public string Asset { get; set; }
  
/// <summary>
/// Included and Reviewed are left false, so a new element does not print until someone turns it on.
/// </summary>
public CompanyTemplateElement() { Name = "Element"; Kind = "Text"; Binding = ""; Text = ""; X = 36; Y = 36; Width = 220; Height = 24; Font = "Arial"; FontSize = 10; Color = "#202020"; Background = "#FFFFFF"; Align = "left"; Repeat = "All"; Asset = ""; }
  
/// <summary>
/// The ✓ or ○ prefix shows in lists whether the element prints.
/// </summary>
public override string ToString() { return (Included ? "✓ " : "○ ") + Name + (Binding != "" ? " [" + Binding + "]" : ""); }
}
  
/// <summary>
/// Width is a percentage of TableWidth. The standard columns add up to 100.
/// </summary>
public sealed class CompanyTableColumn
{
  public string Binding { get; set; }
  public string Label { get; set; }
  public double Width { get; set; }
  
public CompanyTableColumn() { Binding = "description"; Label = "Description"; Width = 40; }
  
public override string ToString() { return Label + " (" + Binding + ")"; }
}
  
public sealed class CompanyInvoiceTemplate
{
  public string Id = "", Name = "Invoice layout", ReferenceId = "";
  public int Version;
  /// <summary>
  /// All positions are in points on an A4 page by default. Reconstruct rescales them and may
  /// rebuild the table fields.
  /// </summary>
  public double PageWidth = 595.28, PageHeight = 841.89, TableX = 36, TableY = 280, TableWidth = 523, TableBottom = 670, TableFontSize = 10;
  public string TableColor = "#202020", TableHeader = "#EDEAE4", TableFont = "Arial";
  public List<CompanyTemplateElement> Elements = new List<CompanyTemplateElement>();
  public List<CompanyTableColumn> Columns = new List<CompanyTableColumn>();
  public static CompanyInvoiceTemplate Standard()
  {
    var t = new CompanyInvoiceTemplate();
    t.Elements.Add(Bind("Company", "company.name", 36,36,300,24,17)); t.Elements.Add(Bind("Company details", "company.details", 36,68,270,140,10));
    t.Elements.Add(Bind("Document", "document.type", 340,36,220,24,17)); t.Elements.Add(Bind("Number", "document.number", 340,68,220,22,11));
    t.Elements.Add(Bind("Date", "document.date", 340,92,220,22,11)); t.Elements.Add(Bind("Source document", "document.source", 340,114,220,15,8)); t.Elements.Add(Bind("Customer", "customer.details", 340,130,220,85,10));
    t.Elements.Add(Bind("Bank account", "company.bank", 36,214,270,54,9)); t.Elements.Add(Bind("Payment", "document.payment", 340,222,220,20,10)); t.Elements.Add(Bind("Due date", "document.due", 340,246,220,20,10));
    // Totals and notes are set to print only on the last page.
    var totals = Bind("Totals", "totals", 330,686,230,85,11); totals.Repeat = "Last"; t.Elements.Add(totals);
    t.Elements.Add(Bind("Page", "page", 36,804,200,18,9));
    var notes = Bind("Notes / payment terms", "document.notes", 36,774,523,24,9); notes.Repeat = "Last"; t.Elements.Add(notes);
    t.Columns.Add(new CompanyTableColumn { Binding="reference", Label="Reference", Width=18 }); t.Columns.Add(new CompanyTableColumn { Binding="description", Label="Description", Width=39 }); t.Columns.Add(new CompanyTableColumn { Binding="quantity", Label="Qty", Width=9 }); t.Columns.Add(new CompanyTableColumn { Binding="price", Label="Unit price", Width=16 }); t.Columns.Add(new CompanyTableColumn { Binding="amount", Label="Amount", Width=18 });
    return t;
  }
  /// <summary>
  /// Built-in elements are created included and reviewed, unlike imported samples.
  /// </summary>
  public static CompanyTemplateElement Bind(string name, string binding, double x, double y, double w, double h, double size) { return new CompanyTemplateElement { Name=name, Binding=binding, X=x, Y=y, Width=w, Height=h, FontSize=size, Included=true, Reviewed=true }; }
}

}
