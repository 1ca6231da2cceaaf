/*
 * Drives the customer-accounts tab of the main form and the account line shown on the sales
 * screen. RefreshClients rebuilds the filtered, sorted list in cShown, which feeds the virtual
 * list through ClientRow, and remembers the selection by key in cKeep. ShowClient fills the detail
 * pane, keeping cItemTags parallel to the rows of cItems so that a selected row can be traced back
 * to its invoice, payment or voided record. The customer, payment, void and reprise actions each
 * end by calling RefreshClients, and usually UpdateAccLine, so both screens reflect the change.
 * The file also holds a screenshot routine that seeds demo data, and the setup for hotel booking
 * and payment on the fair workspace.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Supplies one row of the virtual list from cShown. An index outside the list yields six
        /// empty cells instead of throwing. Colour marks the account: red when anything is overdue,
        /// blue for a negative balance, and the default colour when the balance is unknown.
        /// </summary>
        private ListViewItem ClientRow(int i)
        {
            if (i < 0 || i >= cShown.Count)
                return new ListViewItem(new[] { "", "", "", "", "", "" });
            AccountState a = cShown[i];
            string[] view = ClientCells(a);
            if (a.Customer != null && ims.IsCustomerArchived(a.CustomerId))
                view[0] += " (" + BusinessRecordLifecycleText.T("lifeArchived") + ")";
            ListViewItem li = new ListViewItem(view) { ToolTipText = view[0] };
            li.ForeColor = a.Unknown
                ? SystemColors.WindowText
                : a.Overdue > 0 ? Color.Firebrick : a.Balance < 0 ? Color.RoyalBlue : SystemColors.WindowText;
            return li;
        }

        /// <summary>
        /// Sets cRefreshing for the whole rebuild, and the finally block clears it even if a step
        /// throws.
        /// </summary>
        private void RefreshClients()
        {
            if (ims == null || erp == null || cList == null) return;
            cRefreshing = true;
            try
            {
                clientConfirmCurrency.Text = CurrencyText.T("moneyConfirmNow");
                clientConfirmCurrency.Visible =
                    CurrencyConfirmation.CanManage(ims)
                    && PlanAccess.Has("customers")
                    && EmployeeAccess.Has("customers.read");
                // Records the current selection's key before the list is replaced, so the same
                // account can be reselected by key rather than by position.
                AccountState before = PickedClient();
                if (before != null)
                    cKeep = before.Key;

                List<AccountState> all = Accounts.All(ims, erp, DateTime.Today);
                string s = cSearch.Text;
                // Sorts by overdue amount, then balance, both descending, then by name. Unknown
                // accounts count as 0 on both. For example, an account 500 overdue lists above one
                // with 0 overdue and a balance of 1000, and unknown accounts fall among the zero
                // rows in name order.
                cShown = all
                    .Where(a => LifecycleCustomerVisible(a)
                        && Accounts.Matches(a, s))
                    .OrderByDescending(a => a.Unknown ? 0 : a.Overdue)
                    .ThenByDescending(a => a.Unknown ? 0 : a.Balance)
                    .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                // Clears the selection before VirtualListSize changes, so no old index is left
                // pointing past a shorter list.
                cList.SelectedIndices.Clear();
                cList.VirtualListSize = cShown.Count;
                cList.Invalidate();
                SizeClientColumns();
                // Looks up the kept key in the new list. If the account is filtered out or gone,
                // at stays -1 and the detail pane is cleared at the end of this method.
                int at = cShown.FindIndex(a => a.Key == cKeep);
                if (at >= 0) { cList.SelectedIndices.Add(at); cList.EnsureVisible(at); }

                // Totals come from every account, not the filtered view. If any balance is
                // unknown, no summary is shown rather than a partial total. Open balances are
                // labelled in the display currency and overdue amounts in the base currency.
                List<AccountState> open = all.Where(a => a.Balance > 0).ToList();
                cSummary.Text = all.Any(a => a.Unknown)
                    ? ""
                    : L.F("erpSummary", all.Count, open.Count,
                        Money(open.Sum(a => a.Balance)) + " " + CurrencyLedger.DisplayCurrency(ims),
                        Money(all.Sum(a => a.Overdue)) + " " + CurrencyLedger.BaseCurrency(ims));

                List<string> notice = new List<string>();
                // Set by any data problem, which turns the notice red. A read-only notice on its
                // own stays grey.
                bool probem = false;
                if (!ims.Loaded) { notice.Add(L.T("imsNotLoaded")); probem = true; }
                if (erp.Bad != "") { notice.Add(erp.BadText); probem = true; }
                if (erp.Torn.Count > 0) { notice.Add(erp.TornText()); probem = true; }
                string orphan = erp.OrphanText();
                if (orphan != "") { notice.Add(orphan); probem = true; }
                foreach (string t in erp.NameDiffTexts())
                { notice.Add(t); probem = true; }
                if (ims.ReadOnly)
                    notice.Add(L.F("erpReadOnlyAt", erp.LoadedAt.ToString("t", UI)));
                cNotice.Text = string.Join("   ", notice.ToArray());
                cNotice.ForeColor = probem ? Color.Firebrick : Color.DimGray;
                cNotice.Visible = notice.Count > 0;

                // Shared precondition for the action buttons: data loaded and writable, customers
                // in the plan, and read and write rights. Payment and reprise additionally need
                // erp.CanWrite.
                bool ok = ims.Loaded && !ims.ReadOnly
                    && PlanAccess.Has("customers")
                    && EmployeeAccess.Has("customers.read")
                    && EmployeeAccess.Has("data.write");
                cNewB.Enabled = ok && EmployeeAccess.Has("customers.write");
                cPayB.Enabled = ok && erp.CanWrite
                    && EmployeeAccess.Has("payments.write");
                cRepriseB.Enabled = ok && erp.CanWrite
                    && EmployeeAccess.Has("customers.write")
                    && EmployeeAccess.Has("payments.write");
                cImportSheet.Enabled = SpreadsheetAccess(SpreadsheetMode.Customers);
                LayoutClientsTop();
                ShowClient(at >= 0 ? cShown[at] : null);
            }
            finally
            {
                cRefreshing = false;
            }
        }

        /// <summary>
        /// Resets cItemTags and the rows together so that index n in cItems always matches tag n.
        /// With null it blanks the pane, disables the complete button and still updates the
        /// lifecycle actions.
        /// </summary>
        private void ShowClient(AccountState a)
        {
            cCur = a;
            cItemTags = new List<object>();
            cItems.BeginUpdate();
            cItems.Items.Clear();
            if (a == null)
            {
                cName.Text = ""; cInfo.Text = L.T("pickItem"); cAccLine.Text = "";
                cCompleteB.Enabled = false; cItems.EndUpdate(); SizeItemColumns();
                LifecycleClientActions();
                return;
            }
            cKeep = a.Key;
            cName.Text = ClientName(a);
            // The archived suffix is added only to the displayed name, after ClientName builds it.
            if (a.Customer != null && ims.IsCustomerArchived(a.CustomerId))
                cName.Text += " (" + BusinessRecordLifecycleText.T("lifeArchived") + ")";

            ImsCustomer c = a.Customer;
            List<string> info = new List<string>();
            if (c != null)
            {
                if (c.Address != "") info.Add(c.Address);
                List<string> people = new List<string>();
                if (c.Phone != "") people.Add(L.T("sPhone") + " " + c.Phone);
                if (c.Email != "") people.Add(c.Email);
                if (people.Count > 0) info.Add(string.Join("    ", people.ToArray()));
                if (c.Activity != "" || c.Pro) info.Add((c.Activity + (c.Pro ? "  (" + L.T("sPro") + ")" : "")).Trim());
                // Shows only the registration fields that have a value, as "label: value", using
                // the field set returned for the customer's registration country.
                List<string> ids = PartyRegistration
                    .Fields(CustomerForm.RegistrationCountry(c), c.Registration, c.Nif, c.Nis, c.Rc, c.Ai)
                    .Where(id => id.Value != "")
                    .Select(id => id.Label + ": " + id.Value)
                    .ToList();
                if (ids.Count > 0) info.Add(string.Join("   ", ids.ToArray()));
                if (info.Count == 0) info.Add(L.T("erpNoDetails"));
            }
            else
                info.Add(a.Missing ? L.F("erpOrphans", "#" + a.CustomerId.ToString(CultureInfo.InvariantCulture)) : L.T("erpNoCardHint"));
            cInfo.Text = string.Join("\r\n", info.ToArray());
            cCompleteB.Enabled = c != null && ims.Loaded && !ims.ReadOnly;

            cAccLine.Text = a.Line;
            cAccLine.ForeColor = ToneColor(a.Tone);
            FitAccLine();

            // Maps each item key to the label used in its row. Opening balances with a reference
            // show that reference. The map is case-insensitive, and the first item with a key
            // wins. Payment targets below are labelled through it.
            Dictionary<string, string> shown = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (OpenItem it in a.Items)
                if (!shown.ContainsKey(it.Key))
                    shown[it.Key] = it.Kind == "OB" && it.Ref != "" ? it.Ref : it.Key;

            // {sort key, item, tag}: invoices, payments and voided rows, listed newest first.
            List<KeyValuePair<string, KeyValuePair<ListViewItem, object>>> rows =
                new List<KeyValuePair<string, KeyValuePair<ListViewItem, object>>>();
            // Gathers rows with a sort key and a tag, so that every kind of row can be ordered
            // together before any row is added.
            Action<string, ListViewItem, object> put = delegate(string sortKey, ListViewItem li, object tag)
            { rows.Add(new KeyValuePair<string, KeyValuePair<ListViewItem, object>>(sortKey, new KeyValuePair<ListViewItem, object>(li, tag))); };

            foreach (OpenItem it in a.Items)
            {
                string kind = it.Kind == "FAC" ? L.F("erpLblInvoice", PayScreen(it.Mode)) : L.T("erpLblOpening");
                ListViewItem li = new ListViewItem(new[] {
                    Day(it.Date),
                    it.Kind == "OB" && it.Ref != "" ? it.Ref : it.Key,
                    kind,
                    Day(it.Due),
                    Money(it.Amount), "",
                    a.Unknown ? "?" : Money(it.Rest),
                    a.Unknown ? "?" : ItemState(it) });
                li.ForeColor = it.DaysLate > 0 ? Color.Firebrick : it.Rest <= 0 ? Color.DimGray : SystemColors.WindowText;
                // The tooltip shows the conversion from the document's own currency to the account
                // currency.
                li.ToolTipText = kind + " | " + Money(it.OriginalAmount) + " " + it.Currency
                    + " → " + Money(it.Amount) + " " + a.Currency;
                // The key is "date|time|1". Because the suffixes are 2 for payments, 1 for items
                // and 0 for voided rows, rows with the same date and time list payments first,
                // then items, then voided rows under the descending sort.
                put(it.Date + "|" + (it.Doc != null ? it.Doc.Created : it.Row.Time) + "|1", li, it);
            }
            foreach (PayLine py in a.Payments)
            {
                // Groups a payment's allocations by target and sums each group, so a payment split
                // twice onto one invoice shows that invoice once with the combined amount.
                List<string> targets = py.Applied.GroupBy(x => x.Key)
                    .Select(g => (shown.ContainsKey(g.Key) ? shown[g.Key] : g.Key) + " " + Money(g.Sum(x => x.Value))).ToList();
                string note = L.F("erpLblPayment", PayScreen(py.Row.Mode))
                    + (targets.Count > 0 ? " -> " + string.Join(", ", targets.ToArray()) : "")
                    + (py.Unapplied > 0 ? "; " + L.F(a.AutoAlloc ? "erpLblAdvance" : "erpLblUnapplied", Money(py.Unapplied)) : "")
                    + (py.Row.Bank != "" ? "; " + py.Row.Bank : "")
                    + (py.Row.Note != "" ? "; " + py.Row.Note : "");
                ListViewItem li = new ListViewItem(new[] {
                    Day(py.Row.Date), py.Row.Ref, note,
                    py.Row.Expected != "" ? Day(py.Row.Expected) : "", "",
                    Money(CurrencyLedger.PaymentBase(ims, py.Row)), "", "" });
                li.ForeColor = Color.DarkGreen;
                li.ToolTipText = note + " | " + Money(py.Row.Amount) + " "
                    + (py.Row.Currency == "" ? a.Currency : py.Row.Currency)
                    + " | " + py.Row.FxDate + " " + py.Row.FxSource;
                put(py.Row.Date + "|" + py.Row.Time + "|2", li, py);
            }
            foreach (KeyValuePair<PayRow, PayRow> py in a.Voided)
            {
                PayRow r = py.Key;
                bool opening = r.Kind == "OB";
                // A voided opening balance puts its amount in the amount column, and a voided
                // payment puts it in the payment column. The last column carries the void note.
                ListViewItem li = new ListViewItem(new[] {
                    Day(r.Date), opening && r.Ref != "" ? r.Ref : (opening ? r.Key : r.Ref), opening ? L.T("erpLblOpening") : L.F("erpLblPayment", PayScreen(r.Mode)),
                    Day(r.Expected), opening ? Money(CurrencyLedger.PaymentBase(ims, r)) : "",
                    opening ? "" : Money(CurrencyLedger.PaymentBase(ims, r)), "", L.F("erpStVoid", py.Value.Note) });
                li.ForeColor = Color.Gray;
                li.ToolTipText = li.SubItems[2].Text + " - " + li.SubItems[7].Text;
                put(r.Date + "|" + r.Time + "|0", li, py);
            }

            // Ordinal descending comparison of the "date|time|n" keys gives newest first only as
            // far as the stored date and time strings sort as text.
            foreach (KeyValuePair<string, KeyValuePair<ListViewItem, object>> it in rows.OrderByDescending(x => x.Key, StringComparer.Ordinal))
            { cItems.Items.Add(it.Value.Key); cItemTags.Add(it.Value.Value); }
            cItems.EndUpdate();
            SizeItemColumns();
            LifecycleClientActions();
        }

        /// <summary>
        /// Checked in order: settled (paid at issue or paid), then late with the day count, then
        /// partial or open. For example, Rest 0 with PaidAtIssue gives the paid-at-issue text even
        /// if DaysLate is above 0.
        /// </summary>
        private static string ItemState(OpenItem it)
        {
            if (it.Rest <= 0) return L.T(it.PaidAtIssue ? "erpStPaidAtIssue" : "erpStPaid");
            if (it.DaysLate > 0) return L.F("erpStLate", it.DaysLate);
            return L.T(it.Paid > 0 ? "erpStPartial" : "erpStOpen");
        }

        /// <summary>
        /// A known code maps through PayKeys at the same index as in PayCodes. An empty code gives
        /// an empty label. Any other code falls back to the key "erpMode" followed by the code.
        /// </summary>
        private static string PayScreen(string code)
        {
            int i = Array.IndexOf(ImsStore.PayCodes, code);
            if (i >= 0) return L.T(ImsStore.PayKeys[i]);
            if (code == "") return "";
            return L.T("erpMode" + code);
        }

        private object PickedItemTag()
        {
            // Also guards against a selected row with no matching tag.
            if (cItems.SelectedIndices.Count <= 0 || cItems.SelectedIndices[0] >= cItemTags.Count) return null;
            return cItemTags[cItems.SelectedIndices[0]];
        }

        /// <summary>
        /// Only payments and opening-balance items can be voided. An invoice row or a voided row
        /// returns null.
        /// </summary>
        private PayRow VoidableRow()
        {
            object tag = PickedItemTag();
            if (tag is PayLine) return ((PayLine)tag).Row;
            OpenItem it = tag as OpenItem;
            if (it == null || it.Kind != "OB") return null;
            return it.Row;
        }

        private void VoidClientRow()
        {
            if (!LifecycleCanVoidPayment()) return;
            PayRow r = VoidableRow();
            if (r == null) return;
            // The description names the kind, reference, amount and currency, with an empty
            // currency shown as the base currency. It is used both in the question and in the
            // status text.
            string what = (r.Kind == "OB" ? L.T("erpLblOpening") : L.F("erpLblPayment", PayScreen(r.Mode))) + " "
                + (r.Ref != "" ? r.Ref + " " : "") + Money(r.Amount) + " "
                + (r.Currency == "" ? CurrencyLedger.BaseCurrency(ims) : r.Currency);
            string why;
            using (ReasonForm f = new ReasonForm(L.F("erpAskVoid", what), Font))
            { Quiet.Place(f, this); why = f.ShowDialog(this) == DialogResult.OK ? f.Reason : null; }
            // A cancelled reason dialog leaves why null and stops here, before any change is made.
            if (why == null) return;
            // A failed void is only warned about. The refresh below still runs either way.
            try { erp.VoidRow(r.Seq, why); cStatus.Text = L.F("erpVoided", what); }
            catch (Exception ex) { Warn(ex.Message); }
            RefreshClients(); UpdateAccLine();
        }

        private void OpenDocFromClients(ImsDoc d)
        {
            // Leaves the clients tab only if the current sales draft may be discarded.
            if (!ConfirmDiscardDraft()) return;
            mainTabs.SelectedTab = pgSales;
            LoadDoc(d);
        }

        private void CustomerDialog(ImsCustomer existing)
        {
            ImsCustomer r;
            using (CustomerForm f = new CustomerForm(erp, existing, Font))
            {
                Quiet.Place(f, this);
                if (f.ShowDialog(this) != DialogResult.OK || f.Result == null) return;
                r = f.Result;
                // Keeps the saved customer selected after the refresh, using the "#" plus id key
                // form.
                cKeep = "#" + r.Id;
                cStatus.Text = L.F(f.Changed ? "validated" : "erpCustSame", r.Name);
            }
            RefreshClients();
            LifecycleRefreshSalesPickers();
            UpdateAccLine();
        }

        private void PayDialog()
        {
            AccountState a = PickedClient();
            // Opens the payment dialog on the selected customer, or with 0 when none is selected.
            using (PayForm f = new PayForm(ims, erp, a != null ? a.CustomerId : 0, Font))
            {
                Quiet.Place(f, this);
                if (f.ShowDialog(this) != DialogResult.OK || f.Result == null) return;
                cKeep = "#" + f.Result.CustomerId;
                // The customer name in the status text is empty if the id is not in ims.Customers.
                ImsCustomer c; ims.Customers.TryGetValue(f.Result.CustomerId, out c);
                cStatus.Text = L.F("erpPaid", Money(f.Result.Amount) + " " + (f.Result.Currency == "" ? CurrencyLedger.BaseCurrency(ims) : f.Result.Currency), c != null ? c.Name : "");
            }
            RefreshClients(); UpdateAccLine();
        }

        private void RepriseDialog()
        {
            // The status is copied only when the dialog set one. The lists refresh whatever the
            // dialog result, because the dialog works on erp directly.
            using (RepriseForm f = new RepriseForm(ims, erp, Font))
            { Quiet.Place(f, this); f.ShowDialog(this); if (f.Status != "") cStatus.Text = f.Status; }
            RefreshClients(); FillCustomerList(); UpdateAccLine();
        }

        /// <summary>
        /// Creates the account-line label on the sales editor panel and keeps it current whenever
        /// the customer or the document title text changes. Its bounds are recomputed on every
        /// UpdateAccLine.
        /// </summary>
        private void BuildAccLine(Panel ed)
        {
            sAccLine = new AccLineLabel();
            sAccLine.Left = ContactListLimit;
            sAccLine.Top = 2;
            sAccLine.Width = ContactListLimit;
            sAccLine.Height = 32;
            sAccLine.Font = new Font("Tahoma", 9f, FontStyle.Bold);
            ed.Controls.Add(sAccLine);
            sAccLine.BringToFront();
            sCustomer.TextChanged += delegate { UpdateAccLine(); };
            sDocTitle.TextChanged += delegate { UpdateAccLine(); };
        }

        private void UpdateAccLine()
        {
            if (sAccLine == null || sCustomer == null) return;
            string name = sCustomer.Text.Trim();
            string line = "";
            string warn = "";
            Color ink = Color.DimGray;
            // Shows a balance line only when data is loaded and a customer name is typed. A bad
            // ledger replaces the balance with the unknown-balance text in red.
            if (ims != null && erp != null && erp.Loaded && name != "")
            {
                if (erp.Bad != "")
                {
                    line = L.F("erpBalUnknown", erp.Bad);
                    ink = Color.Firebrick;
                }
                else
                {
                    // A read-only document looks the account up by its stored customer id.
                    // Otherwise the id is 0 and the typed name is used.
                    AccountState state = Accounts.Of(ims, erp,
                        sReadOnly && sCur != null ? sCur.CustomerId : 0, name, DateTime.Today);
                    if (state != null)
                    {
                        line = state.Line;
                        ink = ToneColor(state.Tone);
                        if (!state.RepriseDone) warn = L.T("erpNoRepriseTag");
                    }
                }
            }
            // Follows the current UI font, recreating the label font only when the name differs.
            string want = UiFont();
            if (sAccLine.Font.Name != want)
                sAccLine.Font = new Font(want, 9f, FontStyle.Bold);
            // Resizes the title to fit its text, so the account line can start 12 pixels after it.
            int titleWidth = TextWidth(sDocTitle) + 6;
            if (sDocTitle.Width != titleWidth) sDocTitle.Width = titleWidth;
            int left = sDocTitle.Right + 12;
            int blocking = 0;
            // The label stretches from after the title to the rightmost right edge of the other
            // controls on the panel, not counting the title and the find list. For example, a
            // title ending at 200 and a rightmost edge of 250 give left 212 and width 38, so the
            // label is hidden.
            if (sAccLine.Parent != null)
                foreach (Control c in sAccLine.Parent.Controls)
                    if (c != sAccLine && c != sDocTitle && c != sFindList)
                        blocking = Math.Max(blocking, c.Right);
            sAccLine.SetBounds(left, sAccLine.Top, Math.Max(0, blocking - left), sAccLine.Height);
            sAccLine.Visible = blocking - left >= 60;         // narrower than that: a smear of "..."
            sAccLine.SetLine(line, warn, ink);
        }

        /// <summary>
        /// Returns account text to append to a question, set off by a blank line. It is empty when
        /// the data is not loaded or there is nothing to ask.
        /// </summary>
        private string AccountAsk(int customerId, string name)
        {
            if (ims == null || erp == null || !erp.Loaded) return "";
            if (erp.Bad != "") return "\r\n\r\n" + L.F("erpBalUnknown", erp.Bad);
            string state = Accounts.Question(Accounts.Of(ims, erp, customerId, name, DateTime.Today));
            return state == "" ? "" : "\r\n\r\n" + state;
        }

        /// <summary>
        /// Seeds demo customers, imported opening lines, an invoice and a payment, then saves
        /// screenshots of the clients tab, the payment, reprise and customer dialogs, and the sales
        /// account line, through the save callback and ShotFile names.
        /// </summary>
        private void ShotClients(Action<string> save)
        {
            string today = ImsStore.Today();
            ImsCustomer benali = erp.SaveCustomer(new ImsCustomer { Name = "SARL BENALI Demo", Address = "Cité 120 logements, Boumerdès", Phone = "0550 12 34 56",
                Pro = true, Activity = "SARL - travaux publics", Nif = "000216001234567", Nis = "000216290012345", Rc = "16/00-0012345B16" });
            erp.SaveCustomer(new ImsCustomer { Name = "SARL Travaux Publics Demo", Address = "Zone industrielle, Rouiba", Phone = "023 00 00 00" });

            List<RepriseRow> lines = Reprise.Parse(new[] {
                "Client\tRéférence\tDate\tÉchéance\tMontant",
                "SARL BENALI Demo\tF-2025-118\t15/03/2025\t15/04/2025\t120 000,00",
                "Benali Sarl Demo\tF-2025-131\t02/06/2025\t02/07/2025\t85 000,00",
                "ETS HAMMOUDI Demo\tF-2025-140\t10/09/2025\t\t40 000,00" }, DateTime.Today);
            // Lines are matched to customers before they are imported.
            Reprise.Match(ims, erp, lines);
            Reprise.Import(erp, lines);
            ImsItem item = ims.FindByNumber(null, "3939859");

            ImsDoc fac = new ImsDoc { Type = "FAC", Date = today,
                CustomerId = benali.Id, CustName = benali.Name, CustAddress = benali.Address, CustPhone = benali.Phone,
                CustPro = true, CustActivity = benali.Activity, CustNif = benali.Nif, CustNis = benali.Nis, CustRc = benali.Rc,
                TvaRate = 19, Payment = "TERME", DueDate = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
            fac.Lines.Add(new ImsLine { ItemId = item.Id, Number = item.Number, Name = item.Name, Qty = 2, Price = 4100 });
            // Validating the invoice records it for the demo customer before the payment is
            // recorded against that customer.
            ims.Validate(fac);
            erp.RecordPayment(benali.Id, today, "VIREMENT", 100000m, "VIR 2026-118", "", "", null, "");
            AfterStockChange();

            mainTabs.SelectedTab = pgClients;
            cSearch.Text = "";
            RefreshClients();
            // Selects the demo customer and shows its details directly before the screenshot is
            // saved.
            int at = cShown.FindIndex(a => a.CustomerId == benali.Id);
            if (at >= 0) { cList.SelectedIndices.Clear(); cList.SelectedIndices.Add(at); ShowClient(cShown[at]); }
            save(ShotFile + "-clients.png");

            // Shows a form far off-screen and outside the taskbar, pumps messages so that Shown
            // handlers run and the form paints, then draws it to a PNG of the form's size.
            Action<Form, string> sheet = delegate(Form fm, string file)
            {
                fm.StartPosition = FormStartPosition.Manual;
                fm.Location = new Point(-4000, -4000);
                fm.ShowInTaskbar = false;
                fm.Show();
                Application.DoEvents();
                using (Bitmap b = new Bitmap(fm.Width, fm.Height))
                { fm.DrawToBitmap(b, new Rectangle(0, 0, fm.Width, fm.Height)); b.Save(file, System.Drawing.Imaging.ImageFormat.Png); }
            };
            using (PayForm pf = new PayForm(ims, erp, benali.Id, Font))
            { pf.Shown += delegate { pf.SetAmount("50 000"); }; sheet(pf, ShotFile + "-pay.png"); pf.Close(); }
            using (RepriseForm rf = new RepriseForm(ims, erp, Font))
            { rf.Shown += delegate { rf.LoadLines(new[] {
                "SARL BENALI Demo\tF-2025-118\t15/03/2025\t15/04/2025\t120 000,00",
                "Benali Sarl Demo\tF-2025-160\t12/10/2025\t12/11/2025\t64 500,00",
                "ETS Hammoudi Demo\tF-2025-171\t45950\t\t22 800",
                "SNC Ferhat et Fils Demo\tF-2025-180\t03/11/2025\t03/12/2025\t310 000,00",
                "EURL Kaci Demo\tF-2025-190\t32/11/2025\t\t15 000,00" }); }; sheet(rf, ShotFile + "-reprise.png"); rf.Close(); }
            using (CustomerForm cf = new CustomerForm(erp, benali, Font))
            { sheet(cf, ShotFile + "-customer.png"); cf.Close(); }

            mainTabs.SelectedTab = pgSales;                // the account line of the SALES screen
            // Fills a new sales document with the demo customer so the account line has a balance
            // to show, and starts another blank document after the shot.
            NewDoc(); sCustomer.Text = benali.Name; FillCustomer(benali.Name, true); UpdateAccLine();
            save(ShotFile + "-sales-account.png");
            NewDoc();
        }
        /// <summary>
        /// When the hotel view asks for payment, opens a payment view inside it. Closing or
        /// returning from payment hides that view and refreshes the booking status, but only if the
        /// hotel view still exists. Any exception from the access check or setup goes to FairFail.
        /// </summary>
        private void FairConfigureHotelView(FairHotelsView view)
        {
            view.PaymentRequested += delegate(string checkoutUrl, string bookingToken)
            {
                if (view.IsDisposed) return;
                try
                {
                    FairHotels.RequireAccess();
                    FairHotelPaymentView payment = new FairHotelPaymentView();
                    Action afterPayment = delegate()
                    {
                        if (!view.IsDisposed)
                        {
                            view.HidePayment();
                            view.RefreshBookingStatus();
                        }
                    };
                    payment.Closed += afterPayment;
                    payment.Returned += afterPayment;
                    view.ShowPayment(payment);
                    payment.ShowPayment(checkoutUrl, bookingToken);
                }
                catch (Exception ex) { FairFail(ex); }
            };
        }

        /// <summary>
        /// With fromResult the picked fair result is required, and the method returns without
        /// changes if none is picked. Otherwise the edition comes from the picker alone. The hotel
        /// button is enabled only when not busy, an edition is resolved and hotels are allowed.
        /// </summary>
        private void FairSetHotelContext(bool fromResult)
        {
            FairResult selected = fromResult ? FairPicked() : null;
            if (fromResult && selected == null) return;
            FairEditionChoice choice = fairEditionPicker == null
                ? null
                : fairEditionPicker.SelectedItem as FairEditionChoice;
            fairHotelEdition = FairHotels.ResolveEdition(
                choice == null ? null : choice.Edition, selected);
            FairRefreshHotelWorkspace(!fromResult);
            if (fairHotelButton != null)
                fairHotelButton.Enabled = !fairBusy && fairHotelEdition != null
                    && FairHotels.Allowed;
        }

        /// <summary>
        /// Needs a resolved edition and no running operation. The mode flags are set before the
        /// view is ensured and its tab selected. Any failure goes to FairFail.
        /// </summary>
        private void FairReserveHotel()
        {
            if (fairBusy || fairHotelEdition == null) return;
            try
            {
                FairHotels.RequireAccess();
                fairHotelModeChosen = true;
                fairHotelAnyDestination = false;
                FairEnsureHotelView();
                fairWorkspaceTabs.SelectedTab = fairHotelsPage;
            }
            catch (Exception ex) { FairFail(ex); }
        }
    }
}
