/*
 * Implements the supplier-side grouped quote editor, the buyer's offer picker and the Supplying
 * tab of the supplier desk. Requested enquiry lines fill an upper grid, and the offers for the
 * selected line fill a lower grid. The offers themselves live in sdOfferGroups, keyed by request
 * line id. SdLoadOfferGroups fills that map and the request rows from a quote. Changing the
 * current request runs SdStoreActiveOffers, which writes the grid back under sdActiveOfferLine,
 * and then SdDisplayActiveOffers, which repoints sdActiveOfferLine and redraws. SdGroupedCapture
 * flushes the grid and assembles a quote in request-row order. The sdOffersLoading flag stops any
 * write-back while rows are being rebuilt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Linq;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns a horizontal split with the request grid above and the editable offer grid plus
        /// its button bar below. It assigns sdQuoteRequests and sdQuoteLines, which the other
        /// methods here read, and adds the offer grid to sdSupplierGrids.
        /// </summary>
        Control SdGroupedQuoteEditor()
        {
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 115, Panel1MinSize = 65, Panel2MinSize = 80 };
            // Only reacts when the split is taller than 180 pixels. The top pane gets a third of
            // the height, at least 65 and at most ReadableFairDetails; a 600-pixel split asks for
            // 200 before that cap.
            split.Resize += delegate { if (split.ClientSize.Height > 180) split.SplitterDistance = Math.Min(ReadableFairDetails, Math.Max(65, split.ClientSize.Height / 3)); };
            sdQuoteRequests = SdGrid(false, "brand", "reference", "description", "unit", "quantity");
            sdQuoteRequests.Name = "sd-requested-items";
            // Storing must come before displaying: SdStoreActiveOffers writes under the
            // still-current sdActiveOfferLine, which SdDisplayActiveOffers then moves to the newly
            // selected request. Reversing the order would file the old rows under the new line.
            // Rows.Clear and Rows.Add during loading raise this event, hence the sdOffersLoading
            // check.
            sdQuoteRequests.CurrentCellChanged += delegate
            {
                if (finderTourNavigating || sdOffersLoading) return;
                SdStoreActiveOffers(); SdDisplayActiveOffers();
            };
            split.Panel1.Controls.Add(sdQuoteRequests);
            // The reference column is locked because the display fills it from the request row
            // rather than the offer, and SdStoreActiveOffers never reads it back.
            sdQuoteLines = SdGrid(false, SdQuoteFields); sdQuoteLines.Name = "sd-quote-response-lines"; sdQuoteLines.ReadOnly = false; sdQuoteLines.AllowUserToAddRows = false; sdQuoteLines.AllowUserToDeleteRows = false; sdQuoteLines.Columns["reference"].ReadOnly = true; sdSupplierGrids.Add(sdQuoteLines);
            FlowLayoutPanel bar = SdBar();
            Button suggest = new Button { Name = "sd-add-manufacturer-offer", Text = "Add manufacturer offer", AutoSize = true };
            Button remove = new Button { Name = "sd-remove-manufacturer-offer", Text = "Remove selected offer", AutoSize = true };
            Button sources = new Button { Name = "sd-review-offer-sources", Text = "Review selected offer sources", AutoSize = true };
            bar.Controls.Add(suggest); bar.Controls.Add(remove); bar.Controls.Add(sources);
            bar.Controls.Add(new Label { Text = "Alternatives belong to the requested item above. Review unit, quantity and compatibility.", AutoSize = true, Padding = new Padding(3, 7, 3, 3) });
            SdGuardControl(suggest, false, true); SdGuardControl(remove, false, true); SdGuardControl(sources, false, false);
            // Storing first rebuilds the current row's Tag from its cells, so the evidence shown
            // follows the rule that evidence survives only while manufacturer and offered
            // reference are unchanged. An empty trail is replaced by a fixed notice.
            sources.Click += delegate
            {
                try
                {
                    SdRequire(false, false);
                    SdStoreActiveOffers();
                    if (sdQuoteLines.CurrentRow == null) throw new InvalidOperationException("Select an offered option first.");
                    Dictionary<string, object> offer = SdObj(sdQuoteLines.CurrentRow.Tag);
                    string trail = SdEvidenceText(offer);
                    SdReadDialog("Manufacturer offer — source evidence", trail.Length == 0 ? "No catalogue evidence is attached. Review a manual offer independently; no compatibility is confirmed." : trail);
                }
                catch (Exception error) { SdShowError(error); }
            };
            // Adds an offer prefilled from the selected request, with a fresh id and a blank
            // price. The 16-offer cap is checked against the group list produced by the store just
            // above, before the add, and the grid is then redrawn from that list.
            suggest.Click += delegate
            {
                try
                {
                    SdRequireSupplierWrite();
                    SdStoreActiveOffers();
                    Dictionary<string, object> request = SdCurrentRequest();
                    if (request.Count == 0) throw new InvalidOperationException("Select a requested item first.");
                    List<object> options = sdOfferGroups[sdActiveOfferLine];
                    if (options.Count >= 16) throw new InvalidOperationException("Use at most 16 offers per requested item.");
                    options.Add(SdNewOffer(request));
                    SdDisplayActiveOffers();
                }
                catch (Exception error) { SdShowError(error); }
            };
            // Removing the grid row alone would not reach sdOfferGroups. The following store
            // rebuilds the group from the remaining rows, so the offer is dropped there too. With
            // no current row nothing happens.
            remove.Click += delegate
            {
                try { SdRequireSupplierWrite(); if (sdQuoteLines.CurrentRow != null) { sdQuoteLines.Rows.Remove(sdQuoteLines.CurrentRow); SdStoreActiveOffers(); } }
                catch (Exception error) { SdShowError(error); }
            };
            split.Panel2.Controls.Add(sdQuoteLines);
            split.Panel2.Controls.Add(bar);
            return split;
        }

        /// <summary>
        /// An empty dictionary stands for "no request selected"; callers test Count == 0, and
        /// SdText on it gives empty strings.
        /// </summary>
        Dictionary<string, object> SdCurrentRequest()
        {
            return sdQuoteRequests != null && sdQuoteRequests.CurrentRow != null ? SdObj(sdQuoteRequests.CurrentRow.Tag) : new Dictionary<string, object>();
        }

        /// <summary>
        /// The offer starts as a copy of the request's terms, with brand mapped to manufacturer and
        /// reference to offeredReference, so the supplier only edits what differs.
        /// </summary>
        Dictionary<string, object> SdNewOffer(Dictionary<string, object> request)
        {
            return SdMap("offerId", Guid.NewGuid().ToString("N"), "manufacturer", SdText(request, "brand"), "offeredReference", SdText(request, "reference"), "description", SdText(request, "description"), "unit", SdText(request, "unit"), "quantity", SdText(request, "quantity"), "unitPrice", "");
        }

        /// <summary>
        /// Rebuilds the active line's offer list from the grid rows, in row order, and replaces the
        /// whole list in sdOfferGroups. Each row's Tag is replaced with the rebuilt offer, so later
        /// calls compare against the latest stored values.
        /// </summary>
        void SdStoreActiveOffers()
        {
            // Skipped during loading, before the grid exists, or when no request line is active;
            // the empty id is the state SdLoadOfferGroups resets to.
            if (sdOffersLoading || sdQuoteLines == null || sdActiveOfferLine == "") return;
            // Commits a cell still being edited so SdCell reads the typed value rather than the
            // previous one.
            sdQuoteLines.EndEdit();
            List<object> offers = new List<object>();
            foreach (DataGridViewRow row in sdQuoteLines.Rows)
            {
                Dictionary<string, object> old = SdObj(row.Tag);
                // Keeps the row's existing offerId, or mints one for a Tag without an id; a row
                // whose Tag was an offer "a1" stays "a1".
                Dictionary<string, object> offer = SdMap("offerId", SdText(old, "offerId") == "" ? Guid.NewGuid().ToString("N") : SdText(old, "offerId"));
                foreach (string field in SdQuoteFields)
                    if (field != "reference") offer[field] = SdCell(row, field);
                // A changed supplier or part number is a new offer, not an edited old one.
                if (SdText(old, "manufacturer") == SdText(offer, "manufacturer") && SdText(old, "offeredReference") == SdText(offer, "offeredReference") && old.ContainsKey("evidence")) offer["evidence"] = old["evidence"];
                row.Tag = offer;
                offers.Add(offer);
            }
            // Replacing rather than merging means any row no longer in the grid, such as one just
            // removed, vanishes from the group.
            sdOfferGroups[sdActiveOfferLine] = offers;
        }

        /// <summary>
        /// Sets sdOffersLoading for its whole run so the grid's events do not trigger a store while
        /// the rows are half rebuilt. The active line becomes the current request's id; when no
        /// group exists for it, the grid is left empty.
        /// </summary>
        void SdDisplayActiveOffers()
        {
            sdOffersLoading = true;
            try
            {
                Dictionary<string, object> request = SdCurrentRequest();
                sdActiveOfferLine = SdText(request, "id");
                sdQuoteLines.Rows.Clear();
                List<object> offers;
                if (!sdOfferGroups.TryGetValue(sdActiveOfferLine, out offers)) return;
                foreach (object value in offers)
                {
                    Dictionary<string, object> offer = SdObj(value);
                    // Cells follow SdQuoteFields order. Only the reference column is taken from
                    // the request; every other column comes from the offer.
                    object[] cells = SdQuoteFields.Select(k => k == "reference" ? SdText(request, k) : SdText(offer, k)).ToArray();
                    int index = sdQuoteLines.Rows.Add(cells);
                    // The Tag keeps the full offer dictionary, which is where SdStoreActiveOffers
                    // later recovers offerId and evidence.
                    sdQuoteLines.Rows[index].Tag = offer;
                }
            }
            finally { sdOffersLoading = false; }
        }

        /// <summary>
        /// Resets all offer state, groups the quote's offers by lineId and shows the request lines
        /// of the enquiry revision the quote answers. Every shown line is given at least an empty
        /// group, so the add button and capture can look it up. The final display runs after the
        /// flag is cleared.
        /// </summary>
        void SdLoadOfferGroups(Dictionary<string, object> quote)
        {
            sdOffersLoading = true;
            try
            {
                sdActiveOfferLine = ""; sdOfferGroups.Clear();
                foreach (object value in SupplierDeskOffers.Groups(quote))
                {
                    Dictionary<string, object> group = SdObj(value); sdOfferGroups[SdText(group, "lineId")] = SdArr(group, "offers");
                }
                Dictionary<string, object> source = SdObj(sdSupplierView, "enquiry");
                // The quote's enquiryRevision picks which stored enquiry version supplies the
                // request lines.
                Dictionary<string, object> original = SdQuoteSource(source, SdText(quote, "enquiryRevision"));
                // A quote without an enquiry revision falls back to the current enquiry.
                if (original.Count == 0 && SdText(quote, "enquiryRevision") == "")
                    original = source;
                sdQuoteRequests.Rows.Clear();
                foreach (object value in SdArr(original, "lines"))
                {
                    Dictionary<string, object> line = SdObj(value);
                    string id = SdText(line, "id");
                    // A line with no offers in the quote still gets an empty list, so
                    // sdOfferGroups has an entry for every request row.
                    if (!sdOfferGroups.ContainsKey(id)) sdOfferGroups[id] = new List<object>();
                    int index = sdQuoteRequests.Rows.Add(SdText(line, "brand"), SdText(line, "reference"), SdText(line, "description"), SdText(line, "unit"), SdText(line, "quantity"));
                    sdQuoteRequests.Rows[index].Tag = line;
                }
                // If source data is unavailable (for instance a revised quotation whose immutable
                // request has been lost), do not let an original offer disappear from view; it must
                // remain available for preservation even though its request basis cannot be resolved.
                if (original.Count == 0) foreach (string orphan in sdOfferGroups.Keys)
                    {
                        int row = sdQuoteRequests.Rows.Add("", "Source unavailable: " + orphan, "Original requested terms are unavailable for this revision.", "", "");
                        sdQuoteRequests.Rows[row].Tag = SdMap("id", orphan, "reference", "Source unavailable: " + orphan);
                    }
            }
            finally { sdOffersLoading = false; }
            SdDisplayActiveOffers();
        }

        /// <summary>
        /// Re-targets the supplier's unsaved offers at the revision now shown. It captures without
        /// validation, overwrites enquiryRevision with sdShownRevision and reloads. A group whose
        /// line id has no row in that revision gets no request row, and capture, which walks
        /// request rows, leaves it out.
        /// </summary>
        void SdReviewCurrentRequests()
        {
            if (sdQuoteRequests == null || sdOffersLoading || sdSupplierView == null) return;
            Dictionary<string, object> quote = SdGroupedCapture(false);
            quote["enquiryRevision"] = sdShownRevision;
            SdLoadOfferGroups(quote);
        }

        /// <summary>
        /// Builds the quote from the header fields and the request rows, after flushing the active
        /// grid. Lines follow request-row order, and a row with no group contributes an empty offer
        /// list. The enquiry revision is sdEditingRevision when set, otherwise sdShownRevision.
        /// </summary>
        Dictionary<string, object> SdGroupedCapture(bool validate)
        {
            if (sdSupplierView == null) throw new InvalidOperationException(SupplierDeskText.T("join"));
            SdStoreActiveOffers();
            // Currency is trimmed and upper-cased before validation, so " eur " becomes "EUR" and
            // passes the three-letter check, while "EURO" fails it.
            Dictionary<string, object> quote = SdMap("schemaVersion", 2, "company", sdQuoteCompany.Text, "contact", sdQuoteContact.Text, "currency", sdQuoteCurrency.Text.Trim().ToUpperInvariant(), "reference", sdQuoteReference.Text, "validUntil", SdDateText(sdQuoteValidity), "deliveryTerms", sdQuoteDelivery.Text, "notes", sdQuoteNotes.Text, "enquiryRevision", sdEditingRevision ?? sdShownRevision);
            List<object> lines = new List<object>();
            foreach (DataGridViewRow row in sdQuoteRequests.Rows)
            {
                string id = SdText(SdObj(row.Tag), "id");
                List<object> offers;
                if (!sdOfferGroups.TryGetValue(id, out offers)) offers = new List<object>();
                lines.Add(SdMap("lineId", id, "offers", offers));
            }
            quote["lines"] = lines;
            Dictionary<string, object> profile = SdTransactionBusinessProfile(false);
            // The profile is always computed, but it is attached only when sdQuoteProfilePresent
            // is set.
            if (sdQuoteProfilePresent) quote["businessProfile"] = profile;
            if (validate)
            {
                // Offer-level validation runs before the currency check, so its errors are
                // reported first.
                SupplierDeskOffers.Validate(quote);
                string currency = SdText(quote, "currency");
                if (!Regex.IsMatch(currency, "^[A-Z]{3}$")) throw new InvalidOperationException(SupplierDeskText.T("currency"));
            }
            // The caller receives the result of decoding the encoded JSON text, in the form the
            // JSON represents, not the dictionaries and lists held in sdOfferGroups.
            return SupplierDeskJson.Decode(SupplierDeskJson.Encode(quote));
        }

        /// <summary>
        /// Lets the buyer pick at most one offer per requested line from a modal dialog and records
        /// the picks via SdBuyerMutation("select"). SdRequire is checked again after the dialog
        /// closes, because access may have changed while it was open.
        /// </summary>
        void SdChoosePreferredOffers()
        {
            SdRequire(true, true);
            Dictionary<string, object> quote = SdSelectedQuote();
            List<object> groups = SupplierDeskOffers.Groups(quote);
            Dictionary<string, object> bound = SdObj(sdBuyer, "selection");
            List<object> oldChoices = SdArr(bound, "choices");
            Form form = new Form { Text = "Choose manufacturer offers", Size = new Size(1000, 650), MinimumSize = new Size(ReadableMinimumWidth, 400), Font = Font, StartPosition = FormStartPosition.CenterParent, BackColor = Color.FromArgb(247, 244, 235) };
            try
            {
                Panel host = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(10) };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                host.Controls.Add(layout);
                List<Tuple<string, CheckBox, ComboBox, List<object>>> choices = new List<Tuple<string, CheckBox, ComboBox, List<object>>>();
                Dictionary<string, object> original = SdQuoteSource(sdBuyer, SdText(quote, "enquiryRevision"));
                foreach (object value in groups)
                {
                    Dictionary<string, object> group = SdObj(value);
                    string id = SdText(group, "lineId");
                    // Lines are labelled with the request reference from the quote's enquiry
                    // revision, falling back to the bare line id when that line cannot be found.
                    Dictionary<string, object> request = SdArr(original, "lines").Select(SdObj).FirstOrDefault(l => SdText(l, "id") == id) ?? new Dictionary<string, object>();
                    CheckBox box = new CheckBox { AutoSize = true, Text = SdText(request, "reference") == "" ? id : SdText(request, "reference"), Anchor = AnchorStyles.Left };
                    ComboBox combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                    List<object> offers = SdArr(group, "offers");
                    // Each item reads manufacturer · reference · quantity unit × price currency,
                    // for example "BrandA · X1 · 2 pcs × Unquoted EUR" when no price was entered.
                    foreach (object offerValue in offers) { Dictionary<string, object> offer = SdObj(offerValue); combo.Items.Add(SdText(offer, "manufacturer") + " · " + SdText(offer, "offeredReference") + " · " + SdText(offer, "quantity") + " " + SdText(offer, "unit") + " × " + (SdText(offer, "unitPrice") == "" ? "Unquoted" : SdText(offer, "unitPrice")) + " " + SdText(quote, "currency")); }
                    // Defaults to the first offer with the box unchecked; a line with no offers
                    // gets a disabled box so it cannot be chosen.
                    if (combo.Items.Count > 0) combo.SelectedIndex = 0; else box.Enabled = false;
                    // Preserve a nonstale saved preference when simply reopening the picker.
                    if (SdText(bound, "invitationId") == SdText(quote, "_invitationId") && SdText(bound, "quoteRevision") == SdText(quote, "revision"))
                        foreach (object choiceValue in oldChoices)
                        {
                            Dictionary<string, object> choice = SdObj(choiceValue);
                            if (SdText(choice, "lineId") != id) continue;
                            for (int i = 0; i < offers.Count; i++) if (SdText(SdObj(offers[i]), "offerId") == SdText(choice, "offerId")) { combo.SelectedIndex = i; box.Checked = true; }
                        }
                    // RowCount++ returns the old count as this row's index and grows the table for
                    // the next line.
                    int row = layout.RowCount++;
                    layout.Controls.Add(box, 0, row); layout.Controls.Add(combo, 1, row);
                    choices.Add(Tuple.Create(id, box, combo, offers));
                }
                FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
                Button save = new Button { Text = "Save preferred offers", AutoSize = true, DialogResult = DialogResult.OK };
                Button close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
                bottom.Controls.Add(save); bottom.Controls.Add(close); bottom.Controls.Add(new Label { Text = "Select at most one offer per requested item. This records a preference; it does not place an order.", AutoSize = true });
                form.Controls.Add(host); form.Controls.Add(bottom); form.CancelButton = close;
                // Close, Escape through CancelButton or closing the window all return without
                // saving; the finally block still disposes the form.
                if (form.ShowDialog(this) != DialogResult.OK) return;
                SdRequire(true, true);
                List<object> selected = new List<object>();
                // Only checked lines with a selection count. The combo index maps back into
                // offers, because the items were added in the same order.
                foreach (Tuple<string, CheckBox, ComboBox, List<object>> choice in choices)
                    if (choice.Item2.Checked && choice.Item3.SelectedIndex >= 0) selected.Add(SdMap("lineId", choice.Item1, "offerId", SdText(SdObj(choice.Item4[choice.Item3.SelectedIndex]), "offerId")));
                if (selected.Count == 0) throw new InvalidOperationException("Select an offer for at least one requested item.");
                SdBuyerMutation("select", SdMap("invitationId", SdText(quote, "_invitationId"), "quoteRevision", SdValue(quote, "revision"), "choices", selected));
            }
            finally { if (form != null) form.Dispose(); }
        }

        /// <summary>
        /// Redraws the supplier and quote views. If the caller had an acknowledgement and the shown
        /// revision is unchanged, the box is ticked again. Revisions are objects, so they are
        /// compared as invariant-culture strings; if the revision moved on, the box stays as the
        /// redraw left it and must be acknowledged again.
        /// </summary>
        void SdPreserveSupplierEditor(Dictionary<string, object> result, Dictionary<string, object> quote, bool acknowledged)
        {
            object before = sdShownRevision;
            SdShowSupplier(result); SdShowQuote(quote);
            if (acknowledged && Convert.ToString(before, System.Globalization.CultureInfo.InvariantCulture) == Convert.ToString(sdShownRevision, System.Globalization.CultureInfo.InvariantCulture)) sdAcknowledge.Checked = true;
        }

        /// <summary>
        /// Each evidence entry contributes a heading line with sourceId, title, page and kind, a
        /// url line, and a note line only when the note is not empty. The candidate marker is
        /// appended when candidate reads "true" in any case. An offer without evidence yields an
        /// empty string.
        /// </summary>
        static string SdEvidenceText(Dictionary<string, object> offer)
        {
            StringBuilder trail = new StringBuilder();
            foreach (object value in SdArr(offer, "evidence"))
            {
                Dictionary<string, object> evidence = SdObj(value);
                trail.AppendLine(SdText(evidence, "sourceId") + " · " + SdText(evidence, "title") + " " + SdText(evidence, "page") + " " + SdText(evidence, "kind") + (string.Equals(SdText(evidence, "candidate"), "true", StringComparison.OrdinalIgnoreCase) ? " · Candidate — verify compatibility" : ""));
                trail.AppendLine(SdText(evidence, "url"));
                if (SdText(evidence, "note") != "") trail.AppendLine(SdText(evidence, "note"));
            }
            return trail.ToString();
        }

        /// <summary>
        /// Turns the current finder list into enquiry lines, each with id, brand, reference,
        /// description, unit and quantity. The 500 limit counts every listHits entry, including
        /// ones skipped below.
        /// </summary>
        List<object> SupplierDeskCurrentParts()
        {
            PlanAccess.Require("purchasing"); EmployeeAccess.Require("purchasing.write");
            RequireFinderRead();
            if (listHits.Count > 500) throw new InvalidOperationException(PlanText("Select at most 500 parts per enquiry.", "Limitez la demande à 500 pièces.", "Seleccione hasta 500 piezas por consulta.", "Höchstens 500 Positionen je Anfrage.", "每个询价最多选择500个零件。"));
            List<object> lines = new List<object>();
            for (int i = 0; i < listHits.Count; i++)
            {
                int index = listHits[i];
                if (index == -3) continue;
                // The typed reference wins over the catalogue number; the catalogue number only
                // fills it when the typed text is blank, but the brand always comes from the
                // catalogue.
                string reference = i < listAsked.Count ? listAsked[i] : "";
                string brand = "";
                if (data != null && index >= 0 && index < data.Number.Length) { if (string.IsNullOrWhiteSpace(reference)) reference = data.Number[index]; brand = data.Brand[index]; }
                // Other-brand hits come from listOther only outside catalogue mode. A batch row is
                // used only in catalogue mode with counts matching listHits; its Other hit
                // overrides, and otherwise its Part sets brand and number.
                OtherBrandHit other = !CatalogueFinderSelected && i < listOther.Count ? listOther[i] : null;
                CatalogueBatchRow reference_row = CatalogueFinderSelected && i < catalogueBatchRows.Count && listHits.Count == catalogueBatchRows.Count ? catalogueBatchRows[i] : null;
                if (reference_row != null && reference_row.Other != null) other = reference_row.Other;
                if (other != null) { brand = other.Brand; reference = other.Number; }
                else if (reference_row != null && reference_row.Part != null) { brand = reference_row.Part.Brand ?? ""; reference = reference_row.Part.DisplayNumber ?? reference; }
                // The description comes from listDescs when it has an entry for this index, else
                // from the raw list line, else is empty.
                string description = i < listDescs.Count ? listDescs[i] : (i < listLines.Count ? listLines[i] : "");
                // A quantity typed on the list line goes to the quantity, out of the description.
                string quantity = ListQuantityText(i < listLines.Count ? listLines[i] : "", i < listAsked.Count ? listAsked[i] : "");
                // The quantity must stand alone, at the start or after spaces, ';' or '|',
                // optionally zero-padded, and be followed by an end or separator. With quantity
                // "5", "5 filter element" becomes "filter element" and "005 x" becomes "x", while
                // "50 x" keeps no quantity.
                Regex typed = new Regex(@"(^|[\s;|]+)0*" + Regex.Escape(quantity) + @"(?=$|[\s;|])");
                if (quantity == "" || !typed.IsMatch(description)) quantity = ""; else description = typed.Replace(description, "", 1).Trim();
                // Every line gets a fresh id and a unit of "pcs"; without a typed quantity the
                // buyer fills it.
                lines.Add(new Dictionary<string, object> { { "id", Guid.NewGuid().ToString("N") }, { "brand", brand }, { "reference", reference }, { "description", description }, { "unit", "pcs" }, { "quantity", quantity } });
            }
            return lines;
        }
        /// <summary>
        /// Builds the Supplying page: a 230-pixel left column for saved connections and a right
        /// area with the join bar, four tabs and the private notice. It also wires connection
        /// switching, which loads that connection's stored session and view.
        /// </summary>
        void BuildSupplierDeskSupplying()
        {
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            sdSupplyingPage.Controls.Add(layout);
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Panel left = new Panel { Dock = DockStyle.Fill }; layout.Controls.Add(left, 0, 0);
            sdConnections = new ListBox { Name = "sd-connections", Dock = DockStyle.Fill, HorizontalScrollbar = true }; left.Controls.Add(sdConnections);
            FlowLayoutPanel connectionButtons = SdBar(); SdButton("connections", connectionButtons, false, false, SdLoadConnections); SdButton("refresh", connectionButtons, false, false, SdRefreshSupplier); left.Controls.Add(connectionButtons);
            Panel right = new Panel { Dock = DockStyle.Fill }; layout.Controls.Add(right, 1, 0);
            FlowLayoutPanel joinBar = SdBar(); joinBar.Controls.Add(SdLabel("code"));
            sdJoinCode = new TextBox { Name = "sd-code", Width = 250, MaxLength = 4096, UseSystemPasswordChar = true }; joinBar.Controls.Add(sdJoinCode); SdGuardControl(sdJoinCode, false, true); SdButton("join", joinBar, false, true, SdJoinSupplier);
            Label privateNotice = SdLabel("privateNotice"); privateNotice.Dock = DockStyle.Bottom; right.Controls.Add(privateNotice);
            // Tabs is added first so it fills the space left by the docked bars. Removing and
            // re-adding privateNotice moves it to the end of the collection, after joinBar.
            TabControl tabs = new TabControl { Dock = DockStyle.Fill }; right.Controls.Add(tabs); right.Controls.Add(joinBar); right.Controls.Remove(privateNotice); right.Controls.Add(privateNotice);
            TabPage requested = new TabPage(); sdLabels[requested] = "requested"; tabs.TabPages.Add(requested);
            sdRequested = new TextBox { Name = "sd-requested-immutable", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false }; requested.Controls.Add(sdRequested);
            TabPage quote = new TabPage(); sdLabels[quote] = "quote"; tabs.TabPages.Add(quote);
            FlowLayoutPanel quoteButtons = SdBar();
            SdButton("local", quoteButtons, false, true, SdSaveSupplierLocal); SdButton("restore", quoteButtons, false, false, SdRestoreSupplierLocal); SdButton("draft", quoteButtons, false, true, delegate { SdSupplierMutation("draft"); }); sdSubmit = SdButton("submit", quoteButtons, false, true, delegate { SdSupplierMutation("submit"); }); SdButton("findPart", quoteButtons, false, true, delegate { SupplierDeskChoosePart(false); }); SdButton("reviewCompany", quoteButtons, false, false, delegate { SdReviewCompanyDetails(false); });
            TableLayoutPanel form = SdForm();
            // Currency input is capped at three characters and forced upper case, matching the
            // check in SdGroupedCapture.
            sdQuoteCompany = SdField(form, "company", false, false); sdQuoteContact = SdField(form, "contact", false, false); sdQuoteCurrency = SdField(form, "currency", false, false); sdQuoteCurrency.MaxLength = 3; sdQuoteCurrency.CharacterCasing = CharacterCasing.Upper; sdQuoteReference = SdField(form, "reference", false, false); sdQuoteValidity = SdDateField(form, "validUntil", false, 7); sdQuoteDelivery = SdField(form, "deliveryTerms", false, false); sdQuoteNotes = SdField(form, "notes", false, true);
            Control quoteGrid = SdGroupedQuoteEditor();
            sdAcknowledge = new CheckBox { Name = "sd-acknowledge-revision", Dock = DockStyle.Bottom, Height = 45, AutoSize = false, UseMnemonic = false }; sdLabels[sdAcknowledge] = "ack";
            // Ticking adopts the shown revision for editing and regroups the current offers
            // against its lines. Unticking only updates the caption and leaves sdEditingRevision
            // as it was.
            sdAcknowledge.CheckedChanged += delegate { if (sdAcknowledge.Checked) { sdEditingRevision = sdShownRevision; SdReviewCurrentRequests(); } SdRevisionCaption(); }; SdGuardControl(sdAcknowledge, false, true);
            quote.Controls.Add(quoteGrid); quote.Controls.Add(form); quote.Controls.Add(quoteButtons); quote.Controls.Add(sdAcknowledge);
            TabPage quoteHistoryPage = new TabPage(); sdLabels[quoteHistoryPage] = "history"; tabs.TabPages.Add(quoteHistoryPage);
            sdQuoteHistory = SdGrid(false, "revision", "enquiryRevision", "currency", "total", "submittedAt"); quoteHistoryPage.Controls.Add(sdQuoteHistory);
            FlowLayoutPanel quoteHistoryButtons = SdBar(); SdButton("quoteDetails", quoteHistoryButtons, false, false, delegate { if (sdQuoteHistory.CurrentRow == null) throw new InvalidOperationException(SupplierDeskText.T("select")); SdQuoteDetails(SdObj(sdQuoteHistory.CurrentRow.Tag), false); }); quoteHistoryPage.Controls.Add(quoteHistoryButtons);
            TabPage messages = new TabPage(); sdLabels[messages] = "messages"; tabs.TabPages.Add(messages);
            sdSupplierConversation = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            sdSupplierMessage = new TextBox { Dock = DockStyle.Bottom, Multiline = true, Height = 70, MaxLength = 4000 }; SdGuardControl(sdSupplierMessage, false, true);
            FlowLayoutPanel sendBar = SdBar(); sendBar.Dock = DockStyle.Bottom; SdButton("send", sendBar, false, true, delegate { SdSupplierMutation("message"); }); messages.Controls.Add(sdSupplierConversation); messages.Controls.Add(sdSupplierMessage); messages.Controls.Add(sendBar);
            SdBuildChatClock(messages, false);
            // Before switching, the current connection's quote is saved locally when a session
            // exists and writing is allowed. The new connection's session is loaded by record
            // name, and a refresh happens only when a session was found.
            sdConnections.SelectedIndexChanged += delegate
            {
                if (finderTourNavigating || sdLoading || sdBusy || sdConnections.SelectedItem == null) return;
                try
                {
                    SdRequire(false, false);
                    if (sdSession != "" && SdAllowed(false, true)) SdSaveSupplierLocal();
                    SdRecord record = (SdRecord)sdConnections.SelectedItem;
                    string selectedSession = SdStore().LoadSecret("session-" + record.Name);
                    sdConnection = record.Name; sdSession = selectedSession;
                    SdShowSupplier(record.Data);
                    if (selectedSession != "") SdRefreshSupplier();
                }
                catch (Exception error) { SdShowError(error); }
            };
        }

        /// <summary>
        /// Writing is allowed only when the joined view's canWrite reads "true", ignoring case; no
        /// view or a missing field denies it.
        /// </summary>
        bool SdSupplierCanWrite()
        {
            return sdSupplierView != null && string.Equals(SdText(sdSupplierView, "canWrite"), "true", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// General access is checked before the connection-specific canWrite flag, so its error is
        /// reported first.
        /// </summary>
        void SdRequireSupplierWrite()
        {
            SdRequire(false, true);
            if (!SdSupplierCanWrite()) throw new InvalidOperationException(SupplierDeskText.T("denied"));
        }
    }
}
