/*
 * Renders a sales document, a delivery note or a synthetic preview as HTML pages with absolutely
 * positioned content, and writes the result to disk. TryWrite and Preview choose the profile and
 * template and then call Render. Render first splits the line items into table rows and pages,
 * using GDI+ text measurement. It then writes each page's template elements, with their text
 * supplied by Value, and the slice of the table that belongs on that page. Pagination has to
 * finish before any HTML is written, because the "page" binding and the "Last" repeat rule both
 * need the total page count. Files are written through WriteAtomic, which writes a temporary file
 * and then replaces the target.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Linq;

namespace ValroLor
{
    // Turns a reviewed company layout into printable HTML pages for a sales document.
    public static class CompanyTemplateRenderer
    {
        /// <summary>
        /// Compared with the template id in Render and ColumnCaption. Together with an empty id, it
        /// marks the templates that get a mirrored Arabic layout and translated column captions.
        /// </summary>
        private const string StandardTemplateId = "00000000000000000000000000000001";

        /// <summary>
        /// The invariant culture is used for CSS lengths, position numbers and the parsing of
        /// settings, so the markup does not depend on the machine's locale.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Each non-empty entry has a case in Value. The empty entry marks a free-text element
        /// whose own Text is printed. Keys starting with "company.id:" are accepted by IsBinding
        /// without appearing in this list.
        /// </summary>
        public static readonly string[] Bindings = new string[]
        {
            "", "company.name", "company.details", "company.address", "company.phone", "company.email",
            "company.identifiers", "company.bank", "document.type", "document.number", "document.date",
            "document.notes", "document.payment", "document.due", "document.source", "document.details",
            "customer.name", "customer.address", "customer.details", "totals", "total.net", "total.tax",
            "total.subtotal", "page"
        };

        public static bool IsBinding(string binding)
        {
            // A null binding is not in the list and is coalesced to "" before the prefix test, so
            // the method returns false instead of throwing.
            return Bindings.Contains(binding)
                || (binding ?? "").StartsWith("company.id:", StringComparison.Ordinal);
        }

        public static bool TryWrite(ImsStore ims, ImsDoc doc, out string output)
        {
            // Produces the document form rather than the delivery note.
            return TryWrite(ims, doc, false, out output);
        }

        public static bool TryWrite(ImsStore ims, ImsDoc doc, bool delivery, out string output)
        {
            // The output stays null on the false path, so callers must check the return value
            // before using it.
            output = null;
            CompanyProfile profile = CompanyProfileStore.FromDocument(doc);
            if (profile == null)
            {
                // If the document carries no profile, quotations always fall back to the legacy
                // snapshot profile. Other types need document metadata for that fallback; without
                // it nothing is written.
                if (doc.Type != "QUO" && string.IsNullOrEmpty(doc.DocumentMetadata)) return false;
                profile = SalesDocumentRules.LegacySnapshotProfile(doc);
            }
            // An empty TemplateId selects the built-in standard layout. Otherwise the stored
            // template is loaded by id and version, so older documents keep the layout version
            // they were issued with.
            CompanyInvoiceTemplate template = profile.TemplateId == ""
                ? CompanyInvoiceTemplate.Standard()
                : CompanyTemplateStore.Load(ims, profile.TemplateId, profile.TemplateVersion);
            string html = Render(ims, template, profile, doc, delivery, null);
            string folder = Path.Combine(ims.Folder, "documents");
            Directory.CreateDirectory(folder);
            string hash;
            using (SHA256 sha = SHA256.Create())
            {
                // The file name is a hash of a mode prefix plus the document number, truncated to
                // the first 24 hex characters. Rewriting the same document in the same mode
                // targets the same file, and "BL"+No and "DOC"+No give different names for the
                // note and the document.
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes((delivery ? "BL" : "DOC") + doc.No)))
                    .Replace("-", "").Substring(0, 24);
            }
            output = Path.Combine(folder, "company-" + hash + ".html");
            // An existing file with the same name is replaced, so a regenerated document
            // overwrites the earlier output.
            WriteAtomic(output, html);
            return true;
        }

        public static string Preview(ImsStore ims, CompanyProfile profile)
        {
            CompanyInvoiceTemplate template = profile.TemplateId == ""
                ? CompanyInvoiceTemplate.Standard()
                : CompanyTemplateStore.Load(ims, profile.TemplateId, profile.TemplateVersion);
            // No asset overrides are passed here, so images are read from the template store on
            // disk.
            return Preview(ims, template, profile, null);
        }

        /// <summary>
        /// Renders a possibly unsaved template against synthetic data. The assets map supplies
        /// image bytes by asset name ahead of the stored files. Each call writes a new uniquely
        /// named file under the temp folder and returns its path; this method never deletes those
        /// files.
        /// </summary>
        public static string Preview(ImsStore ims, CompanyInvoiceTemplate template, CompanyProfile profile, IDictionary<string, byte[]> assets)
        {
            string folder = Path.Combine(Path.GetTempPath(), "KKInvoicePreviews");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".html");
            ImsDoc document = Synthetic();
            // The synthetic document takes the profile's currency and language, the latter through
            // its metadata, so Render's language override matches the profile under preview.
            document.Currency = profile.Currency;
            document.CustNif = "";
            document.DocumentMetadata = SalesDocumentDetails.Encode(new SalesDocumentDetails { Language = profile.Language });
            string rateText;
            decimal rate;
            // The tax rate comes from the "tva" setting, parsed with the invariant culture. With
            // no store, no setting or unparsable text the rate is 0.
            document.TvaRate = ims != null && ims.Settings.TryGetValue("tva", out rateText)
                && decimal.TryParse(rateText, NumberStyles.Number, IC, out rate) ? rate : 0m;
            WriteAtomic(path, Render(ims, template, profile, document, false, assets));
            return path;
        }

        public static ImsDoc Synthetic()
        {
            var document = new ImsDoc
            {
                No = "PREVIEW-2026-001",
                Type = "FAC",
                Date = "2026-10-26",
                CustName = "Example Customer — synthetic preview",
                CustAddress = "42 Example Avenue\nSample City",
                CustNif = "000012345",
                Currency = "EUR",
                TvaRate = 19m,
                Payment = "Transfer",
                DueDate = "2026-11-26",
                Note = "Synthetic preview. Check alignment, page breaks and your reviewed branding."
            };
            for (int i = 0; i < 48; i++)
            {
                document.Lines.Add(new ImsLine
                {
                    Number = "DEMO-" + (i + 1).ToString("000"),
                    Name = (i % 7 == 0
                        ? "Long synthetic component description — international characters: Énergie / 部件 / Zubehör. "
                        : "Sample replacement part ") + (i + 1),
                    Qty = i % 4 + 1,
                    Price = 12.35m + i
                });
            }
            return document;
        }

        public static string Render(ImsStore ims, CompanyInvoiceTemplate t, CompanyProfile p, ImsDoc d, bool delivery, IDictionary<string, byte[]> assets)
        {
            // Runs before any template value is used for layout.
            CompanyTemplateStore.Validate(t);
            SalesDocumentDetails details = SalesDocumentDetails.Decode(d.DocumentMetadata);
            // A language stored in the document metadata overrides the profile's language. It is
            // set on the object returned by Clone rather than on the caller's profile.
            if (details.Language != "")
            {
                p = CompanyProfileStore.Clone(p);
                p.Language = details.Language;
            }
            bool rtl = p.Language == "ar";
            // Only Arabic combined with the standard or an empty template id is mirrored. Custom
            // templates keep their own coordinates and alignment and only receive the rtl
            // direction.
            bool mirrored = rtl && (t.Id == "" || t.Id == StandardTemplateId);
            CultureInfo culture = OutputCulture(p.Language);
            // Delivery notes drop the price and amount columns. If a layout has only those two,
            // nothing is left and rendering stops.
            List<CompanyTableColumn> columns = t.Columns
                .Where(c => !delivery || c.Binding != "price" && c.Binding != "amount").ToList();
            if (columns.Count == 0)
                throw new IOException("Delivery layout needs a reference, description or quantity column.");
            // Column widths are relative weights. For example, weights 1, 3 and 1 with TableWidth
            // 500 give the description cell 500 × 3 / 5 = 300pt, minus 12pt for padding and
            // borders, so text wraps at 288pt.
            double totalWidth = columns.Sum(c => c.Width);
            // Matches the CSS line-height of 1.4 on the table. The header is one line plus 12pt,
            // and available is the body height left for rows on each page.
            double lineHeight = t.TableFontSize * 1.4;
            double headerHeight = lineHeight + 12d;
            double available = t.TableBottom - t.TableY - headerHeight;

            // The first page is created up front, so a document with no lines still produces one
            // page with its elements and table header.
            var pages = new List<List<PrintRow>>();
            var page = new List<PrintRow>();
            pages.Add(page);
            double used = 0d;
            int position = 0;
            foreach (ImsLine line in d.Lines)
            {
                position++;
                var cells = new List<List<string>>();
                foreach (CompanyTableColumn column in columns)
                {
                    // Any column binding not listed here prints the line's 1-based position.
                    string value = column.Binding == "reference" ? line.Number
                        : column.Binding == "description" ? line.Name
                        : column.Binding == "quantity" ? line.Qty.ToString("0.##", culture)
                        : column.Binding == "price" ? Money(line.Price, culture)
                        : column.Binding == "amount" ? Money(line.Total, culture)
                        : position.ToString(IC);
                    cells.Add(Wrap(value, t.TableWidth * column.Width / totalWidth - 12d, t.TableFont, t.TableFontSize, false));
                }
                // The tallest cell decides how many text lines the item needs. Those lines may be
                // split into several rows across pages.
                int remaining = cells.Max(x => x.Count);
                int taken = 0;
                while (remaining > 0)
                {
                    // The 9pt covers a row's vertical padding and borders. For example, with
                    // available 400, used 380 and lineHeight 14, floor(11 / 14) = 0, so a new page
                    // is started.
                    int fits = (int)Math.Floor((available - used - 9d) / lineHeight);
                    if (fits < 1)
                    {
                        page = new List<PrintRow>();
                        pages.Add(page);
                        used = 0d;
                        fits = (int)Math.Floor((available - 9d) / lineHeight);
                    }
                    // If even an empty page cannot hold one line, this throws instead of adding
                    // pages forever.
                    if (fits < 1) throw new IOException("Table needs more vertical space for one row.");
                    // Each row carries lines taken to taken+count of every cell. Shorter cells
                    // contribute empty text to continuation rows.
                    int count = Math.Min(remaining, fits);
                    var row = new PrintRow { Height = count * lineHeight + 9d };
                    foreach (List<string> cell in cells)
                        row.Cells.Add(string.Join("\n", cell.Skip(taken).Take(count).ToArray()));
                    page.Add(row);
                    used += row.Height;
                    taken += count;
                    remaining -= count;
                }
            }

            var html = new StringBuilder();
            // Page size is set in points through @page. The toolbar's print button is hidden by
            // the print media rule.
            html.Append("<!doctype html><html lang=\"").Append(H(p.Language)).Append(rtl ? "\" dir=\"rtl\">" : "\">")
                .Append("<head><meta charset=\"utf-8\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline'; script-src 'unsafe-inline'\"><title>")
                .Append(H(d.No)).Append("</title><style>@page{size:").Append(N(t.PageWidth)).Append("pt ").Append(N(t.PageHeight))
                .Append("pt;margin:0}*{box-sizing:border-box}body{margin:0;background:#dedbd5}.page{position:relative;background:white;margin:18px auto;page-break-after:always;overflow:hidden}.page:last-child{page-break-after:auto}.element{position:absolute;white-space:pre-wrap;overflow-wrap:anywhere}.lines{position:absolute;border-collapse:collapse;table-layout:fixed}.lines td,.lines th{border:0.6pt solid #b8b5af;padding:4pt 5pt;vertical-align:top;white-space:pre;overflow:hidden}.lines th{text-align:start}html[dir=rtl] .element{unicode-bidi:plaintext}html[dir=rtl] .lines td[dir=ltr]{text-align:right;unicode-bidi:isolate}.toolbar{padding:12px;font:14px Arial;text-align:center}@media print{body{background:white}.page{margin:0}.toolbar{display:none}}</style></head><body><div class=\"toolbar\"><button onclick=\"window.print()\">")
                .Append(H(SalesDocumentText.Get("print", p.Language))).Append("</button></div>");

            for (int index = 0; index < pages.Count; index++)
            {
                html.Append("<section class=\"page\" style=\"width:").Append(N(t.PageWidth)).Append("pt;height:").Append(N(t.PageHeight)).Append("pt\">");
                // The cancelled marker is drawn on every page, translated only for documents that
                // use reviewed captions.
                if (d.Status == "cancelled")
                {
                    html.Append("<div style=\"position:absolute;z-index:4;top:240pt;left:30pt;color:#b00000;font:24pt Arial\">")
                        .Append(H(SalesDocumentRules.UsesReviewedCaptions(d) ? SalesDocumentText.Get("cancelled", p.Language) : "CANCELLED"))
                        .Append("</div>");
                }
                foreach (CompanyTemplateElement element in t.Elements)
                {
                    if (!element.Included) continue;
                    // Repeat "First" and "Last" limit an element to the first or final table page.
                    // Any other value repeats it on every page.
                    if (element.Repeat == "First" && index > 0) continue;
                    if (element.Repeat == "Last" && index != pages.Count - 1) continue;
                    // Delivery notes omit every monetary, payment, due date and bank element.
                    if (delivery && (element.Binding == "totals" || element.Binding.StartsWith("total.")
                        || element.Binding == "document.payment" || element.Binding == "document.due"
                        || element.Binding == "company.bank")) continue;

                    // Page numbers passed to Value are 1-based, with the total from the completed
                    // pagination.
                    string text = element.Binding == "" ? element.Text : Value(element.Binding, p, d, delivery, index + 1, pages.Count);
                    // When the template has no included source element, the delivery reference or
                    // source document is appended under the title so it still appears on reviewed
                    // documents.
                    if (element.Binding == "document.type" && SalesDocumentRules.UsesReviewedCaptions(d)
                        && !t.Elements.Any(x => x.Included && x.Binding == "document.source"))
                    {
                        if (delivery)
                            text = text + "\n" + SalesDocumentText.Get("deliveryFor", p.Language) + ": " + d.No;
                        else if (d.From != "")
                            text = text + "\n" + SalesDocumentText.Get("source", p.Language) + ": " + d.From;
                    }
                    double fontSize = element.FontSize;
                    if (element.Kind == "Text")
                    {
                        // Shrinks the font in 0.5pt steps, but not below 6pt, until the wrapped
                        // lines × size × 1.25 fit the height. For example, height 30 with two
                        // lines at 14pt gives 35, which is too tall. At 12pt it gives 30 and
                        // stops, assuming the text still wraps to two lines. If the text is still
                        // too tall at the floor, rendering fails.
                        while (fontSize > 6d && Wrap(text, element.Width, element.Font, fontSize, element.Bold).Count * fontSize * 1.25 > element.Height)
                            fontSize -= 0.5;
                        if (Wrap(text, element.Width, element.Font, fontSize, element.Bold).Count * fontSize * 1.25 > element.Height)
                            throw new IOException("Layout element '" + element.Name + "' is too short for this document. Increase its height in a new layout version.");
                    }
                    // In RTL output, numbers, dates, phone, email and totals are forced
                    // left-to-right so digits and symbols keep their order.
                    bool leftToRight = rtl && (element.Binding == "document.number" || element.Binding == "document.date"
                        || element.Binding == "company.phone" || element.Binding == "company.email" || element.Binding.StartsWith("total."));
                    // Mirroring swaps left and right alignment and measures X from the right edge
                    // instead of the left.
                    string align = mirrored
                        ? element.Align == "left" ? "right" : element.Align == "right" ? "left" : element.Align
                        : element.Align;
                    html.Append("<div class=\"element\"").Append(leftToRight ? " dir=\"ltr\"" : "")
                        .Append(mirrored ? " style=\"right:" : " style=\"left:").Append(N(element.X))
                        .Append("pt;top:").Append(N(element.Y)).Append("pt;width:").Append(N(element.Width))
                        .Append("pt;height:").Append(N(element.Height)).Append("pt;font-family:'").Append(H(element.Font))
                        .Append("';font-size:").Append(N(fontSize)).Append("pt;line-height:1.25;color:").Append(element.Color)
                        .Append(";text-align:").Append(align).Append(";font-weight:").Append(element.Bold ? "bold" : "normal").Append(";");
                    // Box elements get a border and fill, and Line elements a top border. Only
                    // Image and Text elements get content inside the div.
                    if (element.Kind == "Box")
                        html.Append("border:1pt solid ").Append(element.Color).Append(";background:").Append(element.Background).Append(";");
                    if (element.Kind == "Line")
                        html.Append("border-top:1pt solid ").Append(element.Color).Append(";");
                    html.Append("\">");
                    if (element.Kind == "Image")
                    {
                        byte[] logo;
                        // Bytes from the assets map take precedence over the stored file. The
                        // limit is 8 × 1024 × 1024 bytes, and the data URI is always labelled PNG.
                        if (assets == null || !assets.TryGetValue(element.Asset, out logo))
                            logo = File.ReadAllBytes(CompanyTemplateStore.AssetPath(ims, t, element.Asset));
                        if (logo.Length > 8388608) throw new IOException("Logo exceeds limit.");
                        html.Append("<img alt=\"Reviewed logo\" style=\"width:100%;height:100%;object-fit:contain\" src=\"data:image/png;base64,")
                            .Append(Convert.ToBase64String(logo)).Append("\">");
                    }
                    else if (element.Kind == "Text")
                    {
                        html.Append(H(text));
                    }
                    html.Append("</div>");
                }

                // The table uses the same left or right anchoring as the elements. Column widths
                // are given as percentages of the total weight.
                html.Append("<table class=\"lines\"").Append(mirrored ? " style=\"right:" : " style=\"left:").Append(N(t.TableX))
                    .Append("pt;top:").Append(N(t.TableY)).Append("pt;width:").Append(N(t.TableWidth))
                    .Append("pt;font:").Append(N(t.TableFontSize)).Append("pt '").Append(H(t.TableFont))
                    .Append("';line-height:1.4;color:").Append(t.TableColor).Append("\"><colgroup>");
                foreach (CompanyTableColumn column in columns)
                    html.Append("<col style=\"width:").Append(N(column.Width / totalWidth * 100d)).Append("%\">");
                html.Append("</colgroup><thead><tr style=\"height:").Append(N(headerHeight)).Append("pt;background:").Append(t.TableHeader).Append("\">");
                foreach (CompanyTableColumn column in columns)
                    html.Append("<th>").Append(H(ColumnCaption(column, t, p, d))).Append("</th>");
                html.Append("</tr></thead><tbody>");
                foreach (PrintRow row in pages[index])
                {
                    html.Append("<tr style=\"height:").Append(N(row.Height)).Append("pt\">");
                    for (int cell = 0; cell < row.Cells.Count; cell++)
                    {
                        // In RTL output the description uses automatic direction and every other
                        // column is forced left-to-right.
                        string direction = rtl ? columns[cell].Binding == "description" ? " dir=\"auto\"" : " dir=\"ltr\"" : "";
                        html.Append("<td").Append(direction).Append(">").Append(H(row.Cells[cell])).Append("</td>");
                    }
                    html.Append("</tr>");
                }
                html.Append("</tbody></table></section>");
            }
            // Extra detail pages are added after all table pages, but only for non-delivery output
            // whose template does not already place a details element.
            if (!delivery && !t.Elements.Any(e => e.Included && e.Binding == "document.details"))
                AppendDocumentDetails(html, t, p, d, details);
            return html.Append("</body></html>").ToString();
        }

        private static void AppendDocumentDetails(StringBuilder output, CompanyInvoiceTemplate template, CompanyProfile profile, ImsDoc document, SalesDocumentDetails details)
        {
            // Each row becomes "key: value", wrapped to the page width minus 36pt margins on each
            // side and followed by a blank line. perPage is (height − 150) / 14, where 14 is 10pt
            // × 1.4. For example, a height of 842 gives 49 lines per page. Each chunk becomes one
            // section with a title and company and date header.
            List<KeyValuePair<string, string>> rows = details.Rows(document.Type, profile.Language).ToList();
            if (rows.Count == 0) return;
            var lines = new List<string>();
            foreach (KeyValuePair<string, string> row in rows)
            {
                lines.AddRange(Wrap(row.Key + ": " + row.Value, template.PageWidth - 72d, "Arial", 10d, false));
                lines.Add("");
            }
            int perPage = Math.Max(1, (int)Math.Floor((template.PageHeight - 150d) / 14d));
            for (int start = 0; start < lines.Count; start += perPage)
            {
                output.Append("<section class=\"page\" style=\"width:").Append(N(template.PageWidth)).Append("pt;height:").Append(N(template.PageHeight))
                    .Append("pt\"><div class=\"element\" style=\"left:36pt;top:36pt;width:").Append(N(template.PageWidth - 72d))
                    .Append("pt;font: bold 14pt Arial\">").Append(H(SalesDocumentText.Get("detailsTitle", profile.Language))).Append(" — ").Append(H(document.No))
                    .Append("</div><div class=\"element\" style=\"left:36pt;top:64pt;width:").Append(N(template.PageWidth - 72d))
                    .Append("pt;font:10pt Arial\">").Append(H(profile.Company)).Append(" · ").Append(H(document.Date))
                    .Append("</div><div class=\"element\" style=\"left:36pt;top:96pt;width:").Append(N(template.PageWidth - 72d))
                    .Append("pt;font:10pt Arial;line-height:1.4\">").Append(H(string.Join("\n", lines.Skip(start).Take(perPage).ToArray())))
                    .Append("</div></section>");
            }
        }

        private static string Value(string key, CompanyProfile p, ImsDoc d, bool delivery, int page, int pages)
        {
            // Maps a binding key to display text. Unknown keys yield "", so such elements render
            // empty.
            bool reviewed = SalesDocumentRules.UsesReviewedCaptions(d);
            CultureInfo culture = OutputCulture(p.Language);
            // Lists visible identifiers with a value, one "Label: Value" per line.
            string identifiers = string.Join("\n", p.Identifiers.Where(x => x.Visible && x.Value != "")
                .Select(x => x.Label + ": " + x.Value).ToArray());
            switch (key)
            {
                case "company.name":
                    return p.Company;
                case "company.address":
                    return p.Address;
                case "company.phone":
                    return p.Phone;
                case "company.email":
                    return p.Email;
                case "company.identifiers":
                    return identifiers;
                case "company.bank":
                    return Join(p.Bank, p.Rib);
                case "company.details":
                    // Join drops empty parts, so absent fields leave no blank lines.
                    return Join(p.Activity, p.Address, p.Phone, p.Email, identifiers,
                        p.Capital == "" ? "" : SalesDocumentText.Get("capital", p.Language) + ": " + p.Capital);
                case "document.type":
                    if (delivery) return Caption(p.Language, "delivery");
                    // For reviewed documents the title key is "title" plus the type. FAC is
                    // refined by the stored presentation into COM, TAX or FAC.
                    if (reviewed)
                    {
                        string suffix = d.Type;
                        if (d.Type == "FAC")
                        {
                            string presentation = SalesDocumentDetails.Decode(d.DocumentMetadata).Presentation;
                            suffix = presentation == "commercial" ? "COM" : presentation == "tax" ? "TAX" : "FAC";
                        }
                        return SalesDocumentText.Get("title" + suffix, p.Language);
                    }
                    return Caption(p.Language, d.Type == "PRO" ? "proforma" : "invoice");
                case "document.details":
                    return SalesDocumentDetails.Summary(d, p.Language);
                case "document.number":
                    // Delivery notes show their own BL number instead of the document number.
                    return delivery ? d.BlNo : d.No;
                case "document.date":
                    return d.Date;
                case "document.notes":
                    return d.Note;
                case "document.source":
                    if (delivery) return SalesDocumentText.Get("deliveryFor", p.Language) + ": " + d.No;
                    return d.From == "" ? "" : SalesDocumentText.Get("source", p.Language) + ": " + d.From;
                case "document.payment":
                    if (d.Payment == "") return "";
                    // On reviewed documents the stored payment value is itself used as a text key.
                    return Caption(p.Language, "payment") + ": " + (reviewed ? SalesDocumentText.Get(d.Payment, p.Language) : d.Payment);
                case "document.due":
                    return d.DueDate == "" ? "" : Caption(p.Language, "due") + ": " + d.DueDate;
                case "customer.name":
                    return d.CustName;
                case "customer.address":
                    return d.CustAddress;
                case "customer.details":
                    // Reviewed documents take their identifier block from SalesDocumentRules.
                    // Otherwise each non-empty registration field gets a fixed label.
                    if (reviewed)
                        return Join(d.CustName, d.CustActivity, d.CustAddress, d.CustPhone, d.CustCountry, SalesDocumentRules.CustomerIdentifiers(d));
                    return Join(d.CustName, d.CustActivity, d.CustAddress, d.CustPhone,
                        d.CustNif == "" ? "" : "NIF: " + d.CustNif,
                        d.CustNis == "" ? "" : "NIS: " + d.CustNis,
                        d.CustRc == "" ? "" : "RC: " + d.CustRc,
                        d.CustAi == "" ? "" : "AI: " + d.CustAi);
                case "totals":
                    // The stamp line is hidden only when all of these hold: the document is
                    // reviewed, the profile is completed or metadata exists, the country is not DZ
                    // and the stamp is zero. In every other case it prints, even at 0.00. The
                    // currency falls back to the profile's currency. The base-amount line needs a
                    // reviewed document, a positive rate and a currency that differs from the
                    // base.
                    bool hideStamp = reviewed && (p.Completed || d.DocumentMetadata != "") && p.Country != "DZ" && d.Timbre == 0m;
                    return Caption(p.Language, "subtotal") + ": " + Money(d.Ht, culture)
                        + "\n" + Caption(p.Language, "tax") + " " + d.TvaRate.ToString("0.##", culture) + "%: " + Money(d.Tva, culture)
                        + (hideStamp ? "" : "\n" + Caption(p.Language, "stamp") + ": " + Money(d.Timbre, culture))
                        + "\n" + Caption(p.Language, "total") + ": " + Money(d.Net, culture) + " "
                        + (string.IsNullOrEmpty(d.Currency) ? p.Currency : d.Currency)
                        + (reviewed && d.FxRate > 0m && d.Currency != d.BaseCurrency
                            ? "\n" + SalesDocumentText.Get("baseAmount", p.Language) + ": " + Money(d.BaseNet, culture) + " " + d.BaseCurrency
                            : "");
                case "total.net":
                    return Money(d.Net, culture);
                case "total.tax":
                    return Money(d.Tva, culture);
                case "total.subtotal":
                    return Money(d.Ht, culture);
                case "page":
                    // For example, "Page 2 / 5".
                    return Caption(p.Language, "page") + " " + page + " / " + pages;
            }
            if (key.StartsWith("company.id:"))
            {
                // The identifier key is the text after the 11-character "company.id:" prefix. The
                // first visible match is used, and a hidden or unknown key gives "".
                CompanyIdentifier identifier = p.Identifiers.FirstOrDefault(x => x.Key == key.Substring(11) && x.Visible);
                return identifier != null ? identifier.Label + ": " + identifier.Value : "";
            }
            return "";
        }

        private static string ColumnCaption(CompanyTableColumn column, CompanyInvoiceTemplate template, CompanyProfile profile, ImsDoc doc)
        {
            // Captions are translated only for reviewed documents on the standard or empty
            // template. A label is translated only if it exactly matches one of the English
            // defaults; any custom label is printed as written.
            if (!SalesDocumentRules.UsesReviewedCaptions(doc) || template.Id != "" && template.Id != StandardTemplateId)
                return column.Label;
            string[] english = new string[] { "Reference", "Description", "Qty", "Unit price", "Amount" };
            int index = Array.IndexOf(english, column.Label);
            if (index < 0) return column.Label;
            if (profile.Language == "pt" || profile.Language == "ar")
                return SalesDocumentText.Get(new string[] { "reference", "description", "quantity", "price", "amount" }[index], profile.Language);
            string[] captions = profile.Language == "fr" ? new string[] { "Référence", "Désignation", "Qté", "Prix unitaire", "Montant" }
                : profile.Language == "es" ? new string[] { "Referencia", "Descripción", "Cant.", "Precio unitario", "Importe" }
                : profile.Language == "de" ? new string[] { "Referenz", "Beschreibung", "Menge", "Einzelpreis", "Betrag" }
                : profile.Language == "zh" ? new string[] { "参考号", "说明", "数量", "单价", "金额" }
                : english;
            return captions[index];
        }

        private static string Caption(string language, string key)
        {
            // Portuguese and Arabic go through SalesDocumentText, with some keys renamed. Other
            // languages use arrays parallel to keys. An unknown language falls back to English,
            // and an unknown key is returned unchanged.
            if (language == "pt" || language == "ar")
            {
                if (key == "invoice") key = "titleFAC";
                else if (key == "proforma") key = "titlePRO";
                else if (key == "tax") key = "taxTitle";
                return SalesDocumentText.Get(key, language);
            }
            string[] keys = new string[] { "invoice", "delivery", "proforma", "subtotal", "tax", "stamp", "total", "payment", "due", "page" };
            string[] captions = language == "fr" ? new string[] { "FACTURE", "BON DE LIVRAISON", "FACTURE PROFORMA", "Total HT", "TVA", "Timbre", "Total", "Paiement", "Échéance", "Page" }
                : language == "es" ? new string[] { "FACTURA", "ALBARÁN", "PROFORMA", "Subtotal", "IVA", "Timbre", "Total", "Pago", "Vencimiento", "Página" }
                : language == "de" ? new string[] { "RECHNUNG", "LIEFERSCHEIN", "PROFORMA", "Zwischensumme", "MwSt.", "Stempelsteuer", "Gesamt", "Zahlung", "Fällig", "Seite" }
                : language == "zh" ? new string[] { "发票", "送货单", "形式发票", "小计", "税额", "印花税", "合计", "付款", "到期日", "页" }
                : new string[] { "INVOICE", "DELIVERY NOTE", "PROFORMA", "Subtotal", "Tax", "Stamp", "Total", "Payment", "Due", "Page" };
            int index = Array.IndexOf(keys, key);
            return index >= 0 ? captions[index] : key;
        }

        /// <summary>
        /// Wraps greedily. For each line the measured prefix grows one character at a time while
        /// its width stays within 94% of the target. Because every line re-measures growing
        /// substrings, the cost rises with the square of the line length. Null text yields one
        /// empty line, and empty paragraphs are kept as empty lines.
        /// </summary>
        private static List<string> Wrap(string text, double width, string font, double size, bool bold)
        {
            var lines = new List<string>();
            using (var bitmap = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (var measureFont = new Font(font, (float)size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point))
            {
                graphics.PageUnit = GraphicsUnit.Point;
                foreach (string paragraph in (text ?? "").Replace("\r", "").Split('\n'))
                {
                    if (paragraph == "")
                    {
                        lines.Add("");
                        continue;
                    }
                    string rest = paragraph;
                    while (rest.Length > 0)
                    {
                        int length = 0;
                        while (length < rest.Length && graphics.MeasureString(rest.Substring(0, length + 1), measureFont,
                            int.MaxValue, StringFormat.GenericTypographic).Width <= width * 0.94)
                            length++;
                        // Forcing at least one character guarantees progress when even a single
                        // glyph is wider than the limit.
                        if (length == 0) length = 1;
                        if (length < rest.Length)
                        {
                            // Searches backward from the last fitting character. For example, if
                            // 20 characters fit and the last space is at index 14, which is past
                            // half of 20, the line is 15 characters with the space trimmed. A
                            // space at index 6 is not past half, so the line is cut hard at 20.
                            int space = rest.LastIndexOf(' ', length - 1, length);
                            if (space > length / 2) length = space + 1;
                        }
                        lines.Add(rest.Substring(0, length).TrimEnd());
                        rest = rest.Substring(length);
                    }
                }
            }
            return lines;
        }

        private static string Join(params string[] values)
        {
            return string.Join("\n", values.Where(x => !string.IsNullOrEmpty(x)).ToArray());
        }

        /// <summary>
        /// Portuguese and Arabic use specific cultures, so their money and quantities follow those
        /// number formats. All other languages use invariant formatting.
        /// </summary>
        private static CultureInfo OutputCulture(string language)
        {
            if (language == "pt") return CultureInfo.GetCultureInfo("pt-PT");
            if (language == "ar") return CultureInfo.GetCultureInfo("ar-DZ");
            return IC;
        }

        private static string Money(decimal n, CultureInfo culture)
        {
            // Always two decimals. For example, 12.35 is "12.35" in the invariant culture and
            // "12,35" under pt-PT.
            return n.ToString("0.00", culture);
        }

        private static string N(double n)
        {
            // Up to three decimals with no trailing zeros. For example, 595.2756 becomes
            // "595.276".
            return n.ToString("0.###", IC);
        }

        private static string H(string s)
        {
            return WebUtility.HtmlEncode(s ?? "");
        }

        /// <summary>
        /// Writes to a uniquely named temporary file beside the target, as UTF-8 with a byte-order
        /// mark, and flushes it to disk. It then replaces or moves it over the target. The finally
        /// block removes the temporary file if any step failed before the move.
        /// </summary>
        private static void WriteAtomic(string path, string content)
        {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = new UTF8Encoding(true).GetBytes(content);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// One slice of a table row: its height in points, including the 9pt padding, and one
        /// newline-joined text per visible column.
        /// </summary>
        private sealed class PrintRow
        {
            public double Height;
            public List<string> Cells = new List<string>();
        }
    }
}
