/*
 * Turns a request for quotation into per-supplier mail content and then sends it.
 * RfqMessage.Compose settles on a language and fills that language's word set into a plain-text
 * body and an HTML body built side by side; it can also attach an .xlsx parts sheet, and Chinese
 * messages get an English copy after them. RfqSender.Send then works through a batch of
 * RfqOutgoing items: it builds the MIME with MailMime, sends over one reused SMTP session and can
 * append each sent message to the Sent folder over one IMAP session. How a MailFailure is
 * classified decides whether it affects one supplier, gets one fresh connection, or stops the rest
 * of the batch. Test runs the same Send path for a single message to the account's own address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ValroLor
{
    /// <summary>
    /// Builds the RFQ e-mail: a short professional text in the supplier's language, the
    /// same list as an HTML table, and the parts list as an .xlsx attachment that
    /// suppliers can fill in and send back.
    /// </summary>
    public static class RfqMessage
    {
        /// <summary>
        /// The only language codes accepted anywhere in this class. Both LanguageFor and Compose
        /// fall back to "en" for any code not in this list, and W has a word set for each entry.
        /// </summary>
        public static readonly string[] Languages = { "en", "fr", "es", "de", "zh" };

        /// <summary>The language a supplier should get. The chosen one wins; otherwise it is
        /// guessed from the supplier's country; failing that, English.</summary>
        public static string LanguageFor(string country, string chosen)
        {
            // An explicitly chosen language always beats the country, but only when it is one of
            // Languages; an unknown or null choice falls through to the country guess.
            if (chosen != null && Array.Exists(Languages, delegate(string l){ return l == chosen; }))
                return chosen;
            // The country is compared lower-cased and trimmed, so it may be an ISO code or a name,
            // for example "FR" or " France " both give "fr".
            string c = (country ?? "").Trim().ToLowerInvariant();
            if (c.Length == 0) return "en";
            // Only the Chinese list also accepts a prefix followed by a space or comma. For
            // example "hong kong, sar" matches "hong kong,", while the other lists need the whole
            // value to match exactly.
            if (Array.Exists(new[] { "cn","hk","tw","mo","china","hong kong","taiwan","macau","macao",
                    "中国","中國" }, delegate(string x){ return c == x || c.StartsWith(x + " ") || c.StartsWith(x + ","); }))
                return "zh";
            if (Array.Exists(new[] { "fr","dz","ma","tn","sn","ci","cm","mg","ml","bf","ne","td","ga","cg",
                    "cd","bj","tg","france","algeria","algérie","morocco","maroc","tunisia","tunisie",
                    "senegal","sénégal","côte d'ivoire","ivory coast","cameroon","cameroun" },
                    delegate(string x){ return c == x; }))
                return "fr";
            if (Array.Exists(new[] { "es","mx","ar","co","cl","pe","ve","ec","uy","py","bo","cr","pa","gt",
                    "do","spain","españa","mexico","méxico","argentina","colombia","chile","peru","perú" },
                    delegate(string x){ return c == x; }))
                return "es";
            if (Array.Exists(new[] { "de","at","germany","deutschland","austria","österreich" },
                    delegate(string x){ return c == x; }))
                return "de";
            return "en";
        }

        /// <summary>
        /// One language's phrases. Subject, Greeting, Intro, DeliverTo and ReplyBy contain
        /// string.Format placeholders and are formatted by Body or Compose.
        /// </summary>
        private sealed class Words
        {
            public string Subject, Greeting, GreetingNoName, Intro, AskPrice, DeliverTo, ReplyBy,
                Brand, Reference, Part, Qty, Notes, Excel, Online, Regards, Stop,
                SheetTitle, UnitPrice, Currency, LeadTime, Remarks, Unit, Total;
        }

        /// <summary>
        /// Builds a new Words object on each call. Any language other than fr, es, de or zh,
        /// including null, gets the English set.
        /// </summary>
        private static Words W(string language)
        {
            if (language == "fr") return new Words {
                Subject = "Demande de prix {0} – {1} pièce(s) – {2}",
                Greeting = "Bonjour l'équipe {0},", GreetingNoName = "Bonjour,",
                Intro = "{0} souhaite recevoir votre meilleure offre pour les pièces ci-dessous.",
                AskPrice = "Merci d'indiquer votre prix unitaire, la devise, la disponibilité et le délai de livraison",
                DeliverTo = " pour une livraison à {0}", ReplyBy = ", si possible avant le {0}",
                Brand = "Marque", Reference = "Référence", Part = "Désignation", Qty = "Qté", Notes = "Remarques",
                Excel = "La liste est aussi jointe en fichier Excel : vous pouvez y saisir vos prix.",
                Online = "Vous pouvez aussi répondre en ligne ici :", Regards = "Cordialement,",
                Stop = "Si vous ne souhaitez plus recevoir nos demandes, répondez « STOP ».",
                SheetTitle = "Demande de prix", UnitPrice = "Prix unitaire", Currency = "Devise",
                LeadTime = "Délai (jours)", Remarks = "Disponibilité / remarques", Unit = "Unité", Total = "Lignes" };
            if (language == "es") return new Words {
                Subject = "Solicitud de cotización {0} – {1} pieza(s) – {2}",
                Greeting = "Estimado equipo de {0}:", GreetingNoName = "Buenos días:",
                Intro = "{0} desea recibir su mejor oferta para las piezas siguientes.",
                AskPrice = "Indique por favor su precio unitario, moneda, disponibilidad y plazo de entrega",
                DeliverTo = " para entrega en {0}", ReplyBy = ", a ser posible antes del {0}",
                Brand = "Marca", Reference = "Referencia", Part = "Descripción", Qty = "Cant.", Notes = "Notas",
                Excel = "La lista también va adjunta en Excel: puede escribir sus precios allí.",
                Online = "También puede cotizar en línea aquí:", Regards = "Saludos cordiales,",
                Stop = "Si prefiere no recibir nuestras solicitudes, responda «STOP».",
                SheetTitle = "Solicitud de cotización", UnitPrice = "Precio unitario", Currency = "Moneda",
                LeadTime = "Plazo (días)", Remarks = "Disponibilidad / notas", Unit = "Unidad", Total = "Líneas" };
            if (language == "de") return new Words {
                Subject = "Preisanfrage {0} – {1} Teil(e) – {2}",
                Greeting = "Sehr geehrtes Team von {0},", GreetingNoName = "Guten Tag,",
                Intro = "{0} bittet um Ihr bestes Angebot für die folgenden Teile.",
                AskPrice = "Bitte nennen Sie Stückpreis, Währung, Verfügbarkeit und Lieferzeit",
                DeliverTo = " für die Lieferung nach {0}", ReplyBy = ", möglichst bis {0}",
                Brand = "Marke", Reference = "Teilenummer", Part = "Bezeichnung", Qty = "Menge", Notes = "Hinweise",
                Excel = "Die Liste liegt auch als Excel-Datei bei; Sie können Ihre Preise dort eintragen.",
                Online = "Sie können auch hier online anbieten:", Regards = "Mit freundlichen Grüßen",
                Stop = "Wenn Sie keine Anfragen mehr von uns erhalten möchten, antworten Sie mit „STOP“.",
                SheetTitle = "Preisanfrage", UnitPrice = "Stückpreis", Currency = "Währung",
                LeadTime = "Lieferzeit (Tage)", Remarks = "Verfügbarkeit / Hinweise", Unit = "Einheit", Total = "Positionen" };
            if (language == "zh") return new Words {
                Subject = "询价单 {0} – {1} 项 – {2}",
                Greeting = "{0} 团队，您好：", GreetingNoName = "您好：",
                Intro = "{0} 希望获得以下配件的最优报价。",
                AskPrice = "请提供单价、币种、库存情况和交货期",
                DeliverTo = "（交货地点：{0}）", ReplyBy = "，请尽量在 {0} 前回复",
                Brand = "品牌", Reference = "零件号", Part = "名称", Qty = "数量", Notes = "备注",
                Excel = "清单也以 Excel 附件发送，您可以直接在其中填写价格。",
                Online = "您也可以在线报价：", Regards = "此致敬礼",
                Stop = "如不希望再收到我们的询价，请回复“STOP”。",
                SheetTitle = "询价单", UnitPrice = "单价", Currency = "币种",
                LeadTime = "交货期（天）", Remarks = "库存 / 备注", Unit = "单位", Total = "项数" };
            return new Words {
                Subject = "Request for quotation {0} – {1} part(s) – {2}",
                Greeting = "Dear {0} team,", GreetingNoName = "Hello,",
                Intro = "{0} would like to receive your best offer for the parts below.",
                AskPrice = "Please reply with your unit price, currency, availability and delivery time",
                DeliverTo = " for delivery to {0}", ReplyBy = ", if possible by {0}",
                Brand = "Brand", Reference = "Reference", Part = "Part name", Qty = "Qty", Notes = "Notes",
                Excel = "The list is also attached as an Excel file; you can fill in your prices there.",
                Online = "You can also quote online here:", Regards = "Best regards,",
                Stop = "If you prefer not to receive requests from us, reply \"STOP\".",
                SheetTitle = "Request for quotation", UnitPrice = "Unit price", Currency = "Currency",
                LeadTime = "Lead time (days)", Remarks = "Availability / remarks", Unit = "Unit", Total = "Lines" };
        }

        /// <summary>
        /// Returns the subject, the text body, the HTML body and, when attachExcel is set, one
        /// .xlsx attachment. The supplier may be null, and then the greeting without a name is
        /// used; quoteLink may be null or empty, and then the online-quote line is left out.
        /// </summary>
        public static RfqMessageParts Compose(RfqRequest request, CompanyProfile company,
            MailAccount from, RfqSupplier supplier, string language, bool attachExcel, string quoteLink)
        {
            // The language is checked again here, so a caller that passes an unsupported code
            // still gets a complete English message.
            language = Array.Exists(Languages, delegate(string l){ return l == language; }) ? language : "en";
            RfqMessageParts m = new RfqMessageParts();
            // The company name is worked out once and reused for the subject, both bodies, the
            // signature and the sheet, so all of them name the sender the same way.
            string companyName = SenderName(company, from);
            Words w = W(language);
            // {0} is the request number, {1} the number of lines (not the total quantity) and {2}
            // the sender name. With 3 lines the English subject reads "Request for quotation
            // <number> – 3 part(s) – <sender>".
            m.Subject = string.Format(w.Subject, request.Number, request.Lines.Count, companyName);

            StringBuilder t = new StringBuilder();
            StringBuilder h = new StringBuilder();
            h.Append("<!DOCTYPE html><html><body style=\"font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#222\">");
            // Body appends to both builders in step, so the text and HTML versions always hold the
            // same sections in the same order.
            Body(t, h, request, company, from, supplier, language, attachExcel, quoteLink, companyName);
            // Chinese suppliers also get the message in English right after, as a courtesy.
            if (language == "zh")
            {
                t.Append("\r\n\r\n---------- English ----------\r\n\r\n");
                h.Append("<hr style=\"margin:24px 0;border:none;border-top:1px solid #ccc\"><p style=\"color:#666\">English</p>");
                // The English copy repeats the whole body, including the table, signature and STOP
                // line, using the same supplier and link.
                Body(t, h, request, company, from, supplier, "en", attachExcel, quoteLink, companyName);
            }
            h.Append("</body></html>");
            m.Text = t.ToString();
            m.Html = h.ToString();
            // The sheet follows the chosen language, so a Chinese supplier gets a Chinese-only
            // workbook even though the mail is bilingual. The file name is the request number plus
            // ".xlsx".
            if (attachExcel)
                m.Files.Add(new MailAttachment { FileName = request.Number + ".xlsx",
                    ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    Data = Excel(request, companyName, language) });
            return m;
        }

        /// <summary>
        /// Appends one language's greeting, request sentence, parts table, notes, Excel and online
        /// hints, signature and opt-out line to both builders. Compose calls it once, or twice for
        /// zh. Every user-supplied value goes through H before it enters the HTML.
        /// </summary>
        private static void Body(StringBuilder text, StringBuilder html, RfqRequest request,
            CompanyProfile company, MailAccount from, RfqSupplier supplier, string language,
            bool attachExcel, string quoteLink, string companyName)
        {
            Words w = W(language);
            string who = supplier == null ? "" : supplier.Name.Trim();
            string greeting = who.Length > 0 ? string.Format(w.Greeting, who) : w.GreetingNoName;
            // The request sentence is built in pieces: the price question, then the delivery place
            // if any, then the reply date if any, then a full stop ("。" for Chinese). For example,
            // with only a delivery place the English reads "Please reply with ... delivery time
            // for delivery to X."
            string ask = w.AskPrice
                + (request.DeliverTo.Trim().Length > 0 ? string.Format(w.DeliverTo, request.DeliverTo.Trim()) : "")
                + (request.ReplyBy.Trim().Length > 0 ? string.Format(w.ReplyBy, DateText(request.ReplyBy, language)) : "")
                + (language == "zh" ? "。" : ".");

            text.Append(greeting).Append("\r\n\r\n").Append(string.Format(w.Intro, companyName))
                .Append("\r\n").Append(ask).Append("\r\n\r\n");
            html.Append("<p>").Append(H(greeting)).Append("</p><p>").Append(H(string.Format(w.Intro, companyName)))
                .Append("<br>").Append(H(ask)).Append("</p>");

            // The part list, as a simple table.
            int refWidth = Math.Max(w.Reference.Length, request.Lines.Select(l => l.Reference.Length).DefaultIfEmpty(0).Max());
            // The plain-text columns are padded for a monospace view. The brand column is at least
            // 10 wide plus 2 spacing, so brands of up to 6 characters with the English header give
            // 12. References are padded to the longest one plus 2, and Qty to 8.
            int brandWidth = Math.Max(10, Math.Max(w.Brand.Length, request.Lines.Select(l => l.Brand.Length).DefaultIfEmpty(0).Max())) + 2;
            text.Append("#   ").Append(w.Brand.PadRight(brandWidth)).Append(w.Reference.PadRight(refWidth + 2))
                .Append(w.Qty.PadRight(8)).Append(w.Part).Append("\r\n");
            html.Append("<table style=\"border-collapse:collapse;margin:8px 0\" cellpadding=\"6\"><tr style=\"background:#eef2f7\">");
            // The HTML column order (#, brand, reference, part, qty) differs from the text order,
            // where qty comes before the part name.
            foreach (string h2 in new[] { "#", w.Brand, w.Reference, w.Part, w.Qty })
                html.Append("<th style=\"border:1px solid #ccd;text-align:left\">").Append(H(h2)).Append("</th>");
            html.Append("</tr>");
            int n = 0;
            foreach (RfqLine l in request.Lines)
            {
                n++;
                // The unit is shown only when it is not "pcs" and not empty, so 2.5 metres reads
                // "2.5 m" while 4 pieces reads just "4".
                string qty = RfqMessage.Qty(l.Qty) + (l.Unit.Length > 0 && l.Unit != "pcs" ? " " + l.Unit : "");
                // Line numbers start at 1 and use the invariant culture, so they never pick up
                // local digit or separator rules.
                text.Append(n.ToString(CultureInfo.InvariantCulture).PadRight(4)).Append(l.Brand.PadRight(brandWidth))
                    .Append(l.Reference.PadRight(refWidth + 2)).Append(qty.PadRight(8)).Append(l.Name).Append("\r\n");
                html.Append("<tr>");
                foreach (string v in new[] { n.ToString(CultureInfo.InvariantCulture), l.Brand, l.Reference, l.Name, qty })
                    html.Append("<td style=\"border:1px solid #ccd\">").Append(H(v)).Append("</td>");
                html.Append("</tr>");
            }
            html.Append("</table>");

            if (request.Notes.Trim().Length > 0)
            {
                text.Append("\r\n").Append(w.Notes).Append(": ").Append(request.Notes.Trim()).Append("\r\n");
                // The notes are HTML-encoded first and only then have their newlines turned into
                // <br>, so the inserted tags are not escaped away.
                html.Append("<p><b>").Append(H(w.Notes)).Append(":</b> ").Append(H(request.Notes.Trim()).Replace("\n", "<br>")).Append("</p>");
            }
            if (attachExcel)
            {
                text.Append("\r\n").Append(w.Excel).Append("\r\n");
                html.Append("<p>").Append(H(w.Excel)).Append("</p>");
            }
            // The link is added to the text as it is, but HTML-encoded inside both the href and
            // the visible text of the anchor.
            if (!string.IsNullOrEmpty(quoteLink))
            {
                text.Append(w.Online).Append(" ").Append(quoteLink).Append("\r\n");
                html.Append("<p>").Append(H(w.Online)).Append(" <a href=\"").Append(H(quoteLink)).Append("\">")
                    .Append(H(quoteLink)).Append("</a></p>");
            }

            // The signature lists the sender's display name only when it differs from the company
            // name, so the same name is not printed twice. After that come the company name, the
            // address flattened to one line with ", ", and a "phone · email" line when either is
            // known.
            List<string> sign = new List<string>();
            if (from != null && from.DisplayName.Trim().Length > 0 && from.DisplayName.Trim() != companyName)
                sign.Add(from.DisplayName.Trim());
            sign.Add(companyName);
            if (company != null && company.Address.Trim().Length > 0) sign.Add(company.Address.Trim().Replace("\r\n", ", ").Replace("\n", ", "));
            List<string> contact = new List<string>();
            if (company != null && company.Phone.Trim().Length > 0) contact.Add(company.Phone.Trim());
            if (from != null && from.Email.Trim().Length > 0) contact.Add(from.Email.Trim());
            if (contact.Count > 0) sign.Add(string.Join(" · ", contact.ToArray()));
            // In the text the STOP sentence follows the signature after a blank line; in the HTML
            // it becomes a separate small grey paragraph.
            text.Append("\r\n").Append(w.Regards).Append("\r\n").Append(string.Join("\r\n", sign.ToArray()))
                .Append("\r\n\r\n").Append(w.Stop).Append("\r\n");
            html.Append("<p>").Append(H(w.Regards)).Append("<br>")
                .Append(string.Join("<br>", sign.Select(H).ToArray())).Append("</p>");
            html.Append("<p style=\"color:#888;font-size:12px\">").Append(H(w.Stop)).Append("</p>");
        }

        /// <summary>The parts list as an .xlsx the supplier can price and send back. The
        /// blank cells are framed, so the sheet doubles as the quote itself.</summary>
        public static byte[] Excel(RfqRequest request, string companyName, string language)
        {
            Words w = W(language);
            XlsxBook book = new XlsxBook();
            // The sheet name is cut to at most 28 characters. The title cell in row 1 keeps the
            // full title plus the request number.
            XSheet sheet = book.Add(w.SheetTitle.Length > 28 ? w.SheetTitle.Substring(0, 28) : w.SheetTitle);
            sheet.Text(1, 1, w.SheetTitle + " " + request.Number, XStyle.Title16);
            sheet.Text(2, 1, companyName, XStyle.Bold);
            // Optional rows start at row 3 and take only as many rows as there are values. With
            // delivery place, date and notes all present they fill rows 3 to 5, a blank row
            // follows, the header lands on row 7 and the first part on row 8; with none of them
            // the header is on row 4.
            int row = 3;
            // The delivery phrase is reused from the mail wording with the leading space and the
            // surrounding brackets of the Chinese form trimmed off, so it stands alone in its
            // cell. The reply date on the next line is written without a label.
            if (request.DeliverTo.Trim().Length > 0) sheet.Text(row++, 1, string.Format(w.DeliverTo, request.DeliverTo.Trim()).Trim(' ', '（', '）', '(', ')'), XStyle.Plain);
            if (request.ReplyBy.Trim().Length > 0) sheet.Text(row++, 1, DateText(request.ReplyBy, language), XStyle.Plain);
            if (request.Notes.Trim().Length > 0) sheet.Text(row++, 1, w.Notes + ": " + request.Notes.Trim(), XStyle.Wrap);
            row++;
            string[] head = { "#", w.Brand, w.Reference, w.Part, w.Qty, w.Unit, w.UnitPrice, w.Currency, w.LeadTime, w.Remarks };
            double[] widths = { 5, 14, 20, 36, 9, 8, 13, 10, 14, 30 };
            // The heading list and the width list are matched by position and must stay the same
            // length. Columns 1 to 6 describe the part, and 7 to 10 are what the supplier fills
            // in.
            for (int i = 0; i < head.Length; i++) { sheet.Text(row, i + 1, head[i], XStyle.Head); sheet.Width(i + 1, widths[i]); }
            int n = 0;
            foreach (RfqLine l in request.Lines)
            {
                row++;
                n++;
                sheet.Num(row, 1, n, XStyle.Num0);
                sheet.Text(row, 2, l.Brand, XStyle.Plain);
                sheet.Text(row, 3, l.Reference, XStyle.Plain);
                sheet.Text(row, 4, l.Name, XStyle.Plain);
                // A whole quantity is styled with no decimals and any other quantity with two,
                // matching how Qty prints whole numbers without a fraction.
                sheet.Num(row, 5, (double)l.Qty, l.Qty == Math.Round(l.Qty) ? XStyle.Num0 : XStyle.Num2);
                sheet.Text(row, 6, l.Unit, XStyle.Plain);
                // The four supplier columns are left empty but framed, so each line shows a box
                // for price, currency, lead time and remarks.
                for (int c = 7; c <= 10; c++) sheet.Style(row, c, XStyle.Boxed);
            }
            return book.Save();
        }

        /// <summary>
        /// Accepts only the stored yyyy-MM-dd form; anything that does not parse is returned
        /// trimmed and unchanged. Parsed dates are written in the language's own style, with month
        /// names from the fr-FR, es-ES or de-DE culture, a numeric 年月日 form for Chinese, and
        /// invariant (English) month names otherwise.
        /// </summary>
        private static string DateText(string isoDate, string language)
        {
            DateTime d;
            if (!DateTime.TryParseExact(isoDate.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return isoDate.Trim();
            switch (language)
            {
                case "zh": return d.ToString("yyyy年M月d日", CultureInfo.InvariantCulture);
                case "fr": return d.ToString("d MMMM yyyy", new CultureInfo("fr-FR"));
                case "es": return d.ToString("d 'de' MMMM 'de' yyyy", new CultureInfo("es-ES"));
                case "de": return d.ToString("d. MMMM yyyy", new CultureInfo("de-DE"));
                default: return d.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Whole values print as integers and other values keep up to three decimals, always with a
        /// dot. For example 3.00 gives "3", 2.5 gives "2.5" and 1.23456 gives "1.235".
        /// </summary>
        public static string Qty(decimal q)
        {
            return q == Math.Round(q) ? ((long)q).ToString(CultureInfo.InvariantCulture)
                : q.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the first argument that is non-empty after trimming, trimmed, or "" when all are
        /// null or blank.
        /// </summary>
        private static string Pick(params string[] values)
        {
            return Array.Find(Array.ConvertAll(values, delegate(string v){ return (v ?? "").Trim(); }),
                delegate(string v){ return v.Length > 0; }) ?? "";
        }

        /// <summary>
        /// The order of preference is the company name from the profile, then the account's display
        /// name, then its e-mail address.
        /// </summary>
        public static string SenderName(CompanyProfile company, MailAccount from)
        {
            return Pick(company == null ? "" : company.Company,
                from == null ? "" : from.DisplayName, from == null ? "" : from.Email);
        }

        /// <summary>
        /// Treats null as an empty string, so callers can pass optional fields straight in.
        /// </summary>
        private static string H(string s)
        {
            return WebUtility.HtmlEncode(s ?? "");
        }

        /// <summary>The deep link that opens a WhatsApp conversation with a pre-filled
        /// message.</summary>
        public static string WhatsAppLink(string number, string message)
        {
            // Numbers that yield fewer than 7 digits from RfqStore.Digits give an empty link
            // instead of a malformed one.
            string digits = RfqStore.Digits(number);
            if (digits.Length < 7) return "";
            string text = message ?? "";
            // The message is cut to 3500 characters before escaping, and the whole text goes into
            // the text query parameter of a wa.me link.
            if (text.Length > 3500) text = text.Substring(0, 3500);
            return "https://wa.me/" + digits + "?text=" + Uri.EscapeDataString(text);
        }
    }

    /// <summary>
    /// One item of a batch: the supplier (it may be null, and then MailMime gets an empty display
    /// name), the address to send to and the already composed message.
    /// </summary>
    public sealed class RfqOutgoing
    {
        public RfqSupplier Supplier;
        public string Email = "";
        public RfqMessageParts Message;
    }

    /// <summary>
    /// The result for one batch item. Sent and CopySaved are separate, so a message can be sent
    /// while its copy to Sent fails; in that case Detail carries the copy notice and Failure stays
    /// None.
    /// </summary>
    public sealed class RfqSendOutcome
    {
        public RfqSupplier Supplier;
        public string Email = "";
        public bool Sent, CopySaved;
        public MailFailure Failure;
        public string MessageId = "";
        public string Detail = "";
    }

    /// <summary>Sends one RFQ per supplier; everything else is <see cref="MailMime"/>,
    /// one <see cref="SmtpSession"/> and one <see cref="ImapSession"/>: connections
    /// stay open, a fresh Message-ID per supplier, a brief pause when a connection is
    /// reused. A mailbox that refuses more mail within one connection gets a new
    /// connection once before the batch is called off.</summary>
    public static class RfqSender
    {
        /// <summary>
        /// Send throws before connecting when a batch has more than this many items.
        /// </summary>
        public const int BatchLimit = 50;

        /// <summary>
        /// Returns one outcome per batch item, in batch order, and reports each one to progress
        /// with its index as soon as it is settled. The SMTP and IMAP sessions are opened lazily on
        /// first use, kept across suppliers and disposed in the finally block.
        /// </summary>
        public static List<RfqSendOutcome> Send(MailAccount account, string password,
            IList<RfqOutgoing> batch, Action<int, RfqSendOutcome> progress, Func<bool> cancelled)
        {
            if (batch.Count > BatchLimit)
                throw new InvalidOperationException("At most " + BatchLimit + " suppliers per sending.");
            List<RfqSendOutcome> outcomes = new List<RfqSendOutcome>();
            SmtpSession smtp = null;
            ImapSession imap = null;
            // Copies are kept only when the account asks for them and names an IMAP host. This
            // flag can later turn off for the rest of the batch when no Sent folder exists or a
            // copy fails.
            bool saveCopy = account.SaveSentCopy && account.ImapHost.Trim().Length > 0;
            // The refused-append recovery runs at most once per call, so a mailbox that keeps
            // refusing does not trigger a folder search for every supplier.
            bool appendRetried = false;
            string copyNotice = "";
            bool stop = false;
            MailFailure stopKind = MailFailure.None;
            string stopDetail = "";
            try
            {
                for (int i = 0; i < batch.Count; i++)
                {
                    RfqOutgoing o = batch[i];
                    RfqSendOutcome outcome = new RfqSendOutcome { Supplier = o.Supplier, Email = o.Email };
                    outcomes.Add(outcome);
                    // Once the batch is stopped or cancelled, each remaining supplier still gets
                    // an outcome with the stop reason (or "Cancelled.") and a progress call, but
                    // no send is attempted.
                    if (stop || (cancelled != null && cancelled()))
                    {
                        outcome.Failure = stop ? stopKind : MailFailure.Cancelled;
                        outcome.Detail = stop ? stopDetail : "Cancelled.";
                        if (progress != null) progress(i, outcome);
                        continue;
                    }
                    // At most two attempts per supplier. The second one happens only after a
                    // network or timeout error on the first, when the disposed session is replaced
                    // by a new connection at the top of the loop.
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        try
                        {
                            if (smtp == null) smtp = new SmtpSession(account, password, TimeoutMs, cancelled);
                            string messageId;
                            // The MIME message is rebuilt on each attempt, with Clock read again,
                            // and the out parameter gives the Message-ID recorded on success.
                            byte[] message = MailMime.Build(account, o.Email,
                                o.Supplier == null ? "" : o.Supplier.Name, o.Message.Subject,
                                o.Message.Text, o.Message.Html, o.Message.Files, Clock(), out messageId);
                            smtp.Send(account.Email, o.Email, message);
                            outcome.Sent = true;
                            outcome.MessageId = messageId;
                            // This resets a failure left over from a first attempt that failed, so
                            // a successful retry reports None.
                            outcome.Failure = MailFailure.None;
                            if (saveCopy)
                            {
                                try
                                {
                                    if (imap == null)
                                    {
                                        imap = new ImapSession(account, password, TimeoutMs, cancelled);
                                        // An empty SentFolder is looked up once through IMAP and
                                        // written into the passed account, so the folder found
                                        // stays on that object after Send returns.
                                        if (account.SentFolder.Length == 0) account.SentFolder = imap.FindSentFolder();
                                        if (account.SentFolder.Length == 0)
                                        {
                                            saveCopy = false;
                                            copyNotice = "No Sent folder was found in the mailbox.";
                                        }
                                    }
                                    if (saveCopy)
                                    {
                                        try
                                        {
                                            imap.Append(account.SentFolder, message);
                                        }
                                        catch (MailException refusal)
                                        {
                                            // Only a Refused append gets the recovery, and only
                                            // once. It looks the Sent folder up again and retries
                                            // only when a different, non-empty folder is found; in
                                            // every other case the error reaches the copy handler
                                            // below.
                                            if (refusal.Kind != MailFailure.Refused || appendRetried) throw;
                                            appendRetried = true;
                                            string found = imap.FindSentFolder();
                                            if (found.Length == 0 || found == account.SentFolder) throw;
                                            // Remember it, so every later supplier does not repeat
                                            // the same miss.
                                            account.SentFolder = found;
                                            imap.Append(account.SentFolder, message);
                                        }
                                        outcome.CopySaved = true;
                                    }
                                }
                                catch (MailException ex)
                                {
                                    // Any copy error turns copying off for the remaining suppliers
                                    // and drops the IMAP session. The message itself still counts
                                    // as sent, because this catch sits inside the send's try.
                                    saveCopy = false;
                                    copyNotice = "copy:" + Short(ex.Message + (ex.ServerReply.Length > 0 ? " (" + ex.ServerReply + ")" : ""));
                                    if (imap != null) { imap.Dispose(); imap = null; }
                                }
                            }
                            // Every later supplier whose copy was not saved carries the same
                            // notice, whether it is the missing-folder text or "copy:" plus the
                            // error.
                            if (!outcome.CopySaved && copyNotice.Length > 0) outcome.Detail = copyNotice;
                            break;
                        }
                        catch (MailException ex)
                        {
                            outcome.Failure = ex.Kind;
                            outcome.Detail = Short(ex.Message + (ex.ServerReply.Length > 0 ? " (" + ex.ServerReply + ")" : ""));
                            // Recipient and size errors concern only this message, so the SMTP
                            // session is kept and the batch goes on with the next supplier.
                            if (ex.Kind == MailFailure.Recipient || ex.Kind == MailFailure.Size) break;
                            // After an Uncertain failure the session is discarded but the same
                            // supplier is not retried, and the batch goes on.
                            if (ex.Kind == MailFailure.Uncertain)
                            {
                                if (smtp != null) { smtp.Dispose(); smtp = null; }
                                break;
                            }
                            // Anything else and the connection is no longer trustworthy.
                            if (smtp != null) { smtp.Dispose(); smtp = null; }
                            // A mailbox that accepts only a certain number of messages per
                            // connection: one new connection before giving up on the batch.
                            if ((ex.Kind == MailFailure.Network || ex.Kind == MailFailure.Timeout) && attempt == 0) continue;
                            // These kinds, including a network or timeout error on the second
                            // attempt, stop the batch. Kinds not listed here and not handled above
                            // fail this supplier only.
                            if (ex.Kind == MailFailure.Login || ex.Kind == MailFailure.Security
                                || ex.Kind == MailFailure.Refused || ex.Kind == MailFailure.Setup
                                || ex.Kind == MailFailure.Cancelled || ex.Kind == MailFailure.Network
                                || ex.Kind == MailFailure.Timeout)
                            {
                                stop = true;
                                stopKind = ex.Kind;
                                stopDetail = "Not sent: " + ex.Message;
                            }
                            break;
                        }
                    }
                    if (progress != null) progress(i, outcome);
                    // The pause runs only after a successful send with another supplier still to
                    // come, and never once the batch is stopped.
                    if (outcome.Sent && i + 1 < batch.Count && PauseMs > 0 && !stop) Pause(PauseMs, cancelled);
                }
            }
            finally
            {
                if (smtp != null) smtp.Dispose();
                if (imap != null) imap.Dispose();
            }
            return outcomes;
        }

        /// <summary>
        /// Flattens line breaks to spaces and caps the text at 300 characters plus "…", so server
        /// replies fit on one line in Detail.
        /// </summary>
        private static string Short(string text)
        {
            text = (text ?? "").Replace("\r", " ").Replace("\n", " ");
            return text.Length <= 300 ? text : text.Substring(0, 300) + "…";
        }

        /// <summary>
        /// Sleeps in 100 ms steps and checks cancellation before each step, so a cancel is noticed
        /// within about 100 ms. A value that is not a multiple of 100 rounds up, for example 250
        /// sleeps three times.
        /// </summary>
        private static void Pause(int ms, Func<bool> cancelled)
        {
            for (int waited = 0; waited < ms && (cancelled == null || !cancelled()); waited += 100)
                System.Threading.Thread.Sleep(100);
        }

        /// <summary>Sends a single message to the account's own address, with the same
        /// protocol code. Used by the test buttons.</summary>
        public static RfqSendOutcome Test(MailAccount account, string password, string subject,
            string body, Func<bool> cancelled)
        {
            // The HTML body is the encoded text with newlines turned into <br> inside a single
            // paragraph.
            RfqMessageParts message = new RfqMessageParts { Subject = subject, Text = body,
                Html = "<p>" + System.Net.WebUtility.HtmlEncode(body).Replace("\n", "<br>") + "</p>" };
            // The recipient's display name falls back from the account's display name to its
            // trimmed address.
            RfqSupplier to = new RfqSupplier { Name = account.DisplayName.Trim().Length > 0 ? account.DisplayName.Trim() : account.Email.Trim() };
            // PauseMs is a static field, so it is saved, set to zero for this call and restored in
            // the finally block even when Send throws.
            int saved = PauseMs;
            PauseMs = 0;
            try
            {
                List<RfqSendOutcome> outcomes = Send(account, password,
                    new[] { new RfqOutgoing { Supplier = to, Email = account.Email.Trim(), Message = message } },
                    null, cancelled);
                // Send always returns exactly one outcome for a one-item batch, so index 0 is
                // present.
                return outcomes[0];
            }
            finally
            {
                PauseMs = saved;
            }
        }

        /// <summary>Between two suppliers on the same connection; harmless on the first.
        /// A test replaces this with zero.</summary>
        public static int PauseMs = 2000;
        /// <summary>
        /// The timeout in milliseconds passed to each SMTP and IMAP session opened by Send.
        /// </summary>
        public static int TimeoutMs = 30000;
        /// <summary>
        /// The time source passed to MailMime.Build for every message; it can be replaced to give
        /// fixed times.
        /// </summary>
        public static Func<DateTime> Clock = delegate { return DateTime.UtcNow; };
    }
}
