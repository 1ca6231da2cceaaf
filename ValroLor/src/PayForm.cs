/*
 * Records one customer payment in a modal dialog: the header fields, the payment mode (with bank
 * and expected date for cheque or effet) and a grid of that customer's items that still have an
 * amount due. LoadItems fills items and a zeroed alloc array, index-aligned with the grid rows.
 * Distribute spreads the amount over them in grid order. ShowAlloc writes alloc back into the grid
 * with busy raised, CellChanged folds user edits into alloc, and Update2 refreshes the status,
 * error and cash-warning labels. Save checks everything again, passes the positive allocations to
 * erp.RecordPayment, sets Result and closes the dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    // Encaissement d'un client. En-tête mouvement + mode (+ banque/échéance pour cheque/effet)
    // + répartition en cascade sur les pièces ouvertes de ce client.
    internal class PayForm : Form
    {
        /// <summary>
        /// Read once when the type is initialised, so a later change of the thread culture does not
        /// reach these formats.
        /// </summary>
        private static readonly CultureInfo UI = CultureInfo.CurrentCulture;
        /// <summary>
        /// Grouped with two decimals; under en-US, 1234.5 gives "1,234.50".
        /// </summary>
        private static string Money(decimal v) { return v.ToString("#,##0.00", UI); }
        // largeur en pixels d'un texte rendu avec la police de l'écran : la mesure est celle de
        // l'affichage lui-même, pas une estimation en caractères
        private static int W(string s, Font f) { return TextRenderer.MeasureText(s ?? "", f).Width; }

        private readonly ImsStore ims;
        private readonly ErpStore erp;
        private readonly ComboBox cust, mode;
        private readonly DateTimePicker date, expected;
        private readonly TextBox amount, reference, bank, note;
        private readonly DataGridView grid;
        private readonly Label lUnalloc, lWarn, lErr;
        private readonly Button ok;
        private List<ImsCustomer> custs;
        private List<OpenItem> items = new List<OpenItem>();
        /// <summary>
        /// alloc[i] is the share of the payment, in base currency, applied to items[i] and to grid
        /// row i; all three must keep the same length and order.
        /// </summary>
        private decimal[] alloc = new decimal[0];
        /// <summary>
        /// When non-empty, Update2 resets lErr to this text on every refresh, so the reason the
        /// dialog cannot save stays visible.
        /// </summary>
        private string blocked = "";
        private bool busy;            // garde contre les événements déclenchés par du code
        private bool expectedTouched; // l'utilisateur a-t-il choisi lui-même la prévue ?
        private readonly int lineH;   // hauteur d'une ligne à la police de la boîte
        private readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// Last text given to the tooltip, compared so that SetToolTip runs only when the text
        /// changes.
        /// </summary>
        private string tipShown = "";

        /// <summary>
        /// Builds a two-column layout whose caption widths come from the rendered captions, then
        /// wires events and loads the data.
        /// </summary>
        public PayForm(ImsStore ims, ErpStore erp, int customerId, Font font)
        {
            this.ims = ims; this.erp = erp; Font = font;
            Text = L.T("erpPayTitle");
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(626, 424);

            var cap = new[] { L.T("colCustomer"), L.T("colDate"), L.T("erpAmount"), L.T("set_bank"), L.T("colNote") };
            // The amount caption carries "DZD" in its text; it is rewritten to the configured base
            // currency when one exists.
            if (CurrencyLedger.BaseCurrency(ims) != "") cap[2] = cap[2].Replace("DZD", CurrencyLedger.BaseCurrency(ims));
            var cap2 = new[] { L.T("erpPayMode"), L.T("erpRef"), L.T("erpExpected") };
            // Each caption column is as wide as its widest caption plus 8 px.
            int cw = cap.Max(s => W(s, font)) + 8, cw2 = cap2.Max(s => W(s, font)) + 8;
            // x1 is where the left fields start; the right captions begin after a 170 px field and
            // a 14 px gap, and the right fields run to the 12 px margin. With cw = 80, x1 = 92 and
            // f1 = 276.
            int x1 = 12 + cw, f1 = x1 + 170 + 14, f2 = f1 + cw2, right = ClientSize.Width - 12, w2 = right - f2;
            Func<string, int, int, int, Label> put = (t, x, y, w) =>
            {
                // The 3 px offset lines the caption text up with the control beside it;
                // UseMnemonic false shows '&' as typed.
                var l = new Label { Left = x, Top = y + 3, Width = w, Text = t, UseMnemonic = false };
                Controls.Add(l); return l;
            };
            int y = 12; put(cap[0], 12, y, cw);
            cust = new ComboBox(); cust.Left = x1; cust.Top = y; cust.Width = ClientSize.Width - 12 - x1;
            cust.DropDownStyle = ComboBoxStyle.DropDownList; Controls.Add(cust);

            y += 30; put(cap[1], 12, y, cw);
            date = new DateTimePicker(); date.Left = x1; date.Top = y; date.Width = 120;
            // MaxDate is the last second of today, so no future date can be picked.
            date.Format = DateTimePickerFormat.Short; date.MaxDate = DateTime.Today.AddDays(1).AddSeconds(-1); date.Value = DateTime.Today;
            Controls.Add(date);
            put(cap2[0], f1, y, cw2);
            mode = new ComboBox { Left = f2, Top = y, Width = Math.Min(w2, 190), DropDownStyle = ComboBoxStyle.DropDownList };
            Controls.Add(mode);

            // Kept in a field so the caption can be switched to a foreign currency once a rate is
            // chosen.
            y += 30; amountCurrencyLabel = put(cap[2], 12, y, cw);
            amount = new TextBox { Left = x1, Top = y, Width = 130, TextAlign = HorizontalAlignment.Right }; Controls.Add(amount);
            put(cap2[1], f1, y, cw2);
            reference = new TextBox { Left = f2, Top = y, Width = w2 }; Controls.Add(reference);

            y += 30; put(cap[3], 12, y, cw);
            bank = new TextBox { Left = x1, Top = y, Width = 170 }; Controls.Add(bank);
            put(cap2[2], f1, y, cw2);
            expected = new DateTimePicker { Left = f2, Top = y, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            Controls.Add(expected);

            y += 30; put(cap[4], 12, y, cw);
            note = new TextBox { Left = x1, Top = y, Width = ClientSize.Width - 12 - x1 };
            Controls.Add(note);

            y += 32;
            // Enabled only when the plan has multicurrency and the employee has payments.write.
            var currencyButton = new Button
            {
                Left = 12, Top = y, Height = 25, Text = CurrencyText.T("moneyPayment"),
                Width = Math.Max(160, W(CurrencyText.T("moneyPayment"), font) + 20),
                Enabled = PlanAccess.Has("multicurrency") && EmployeeAccess.Has("payments.write")
            };
            moneyCaption = new Label
            {
                Left = currencyButton.Right + 8, Top = y + 4,
                Width = ClientSize.Width - currencyButton.Right - 20, Height = 21,
                Text = CurrencyLedger.DisplayCurrency(ims), AutoEllipsis = true, ForeColor = Color.Navy
            };
            // Any exception, from the baseline check or from the dialog, lands in lErr rather than
            // escaping the click.
            currencyButton.Click += (_, __) => { try
            {
                CurrencyLedger.RequireBaseline(ims);
                // Without an earlier rate, the dialog opens on a rate of 1 from base currency to
                // itself, dated at the payment date.
                var rate = paymentRate ?? new CurrencyRate { Currency = CurrencyLedger.BaseCurrency(ims), BaseCurrency = CurrencyLedger.BaseCurrency(ims), Date = date.Value.ToString("yyyy-MM-dd"), Source = "same currency", Rate = 1 };
                // On OK, the typed amount is read in the chosen currency and converted. Distribute
                // has to run again because the base-currency total has changed.
                using (var dialog = new CurrencyRateForm(rate, date.Value.ToString("yyyy-MM-dd"), false, false, false, 0, Font))
                    if (dialog.ShowDialog(this) == DialogResult.OK) { paymentRate = dialog.Result; amountCurrencyLabel.Text = L.T("erpAmount").Replace("DZD", paymentRate.Currency); moneyCaption.Text = "1 " + paymentRate.Currency + " = " + paymentRate.Rate.ToString("0.##########") + " " + paymentRate.BaseCurrency; Distribute(); }
            } catch (Exception ex) { lErr.Text = ex.Message; } };
            // After confirmation, the amount caption goes back to base currency only if no payment
            // rate is set, and the allocation is redone.
            var currencyLink = CurrencyConfirmation.Link("paymentConfirmCurrency", ims, () =>
            {
                moneyCaption.Text = CurrencyLedger.DisplayCurrency(ims);
                if (paymentRate == null) amountCurrencyLabel.Text = L.T("erpAmount").Replace("DZD", CurrencyLedger.BaseCurrency(ims));
                Distribute();
            });
            // The link sits against the right margin but never starts left of the caption; when
            // visible, the caption is cut to end 6 px before it.
            currencyLink.Location = new Point(Math.Max(moneyCaption.Left, ClientSize.Width - currencyLink.PreferredWidth - 12), moneyCaption.Top);
            if (currencyLink.Visible) moneyCaption.Width = Math.Max(0, currencyLink.Left - moneyCaption.Left - 6);
            Controls.Add(currencyButton); Controls.Add(moneyCaption); Controls.Add(currencyLink);
            y += 32;
            // The title names the base currency, because the rest and apply columns are always in
            // base currency.
            var titre = new Label { Left = 12, Top = y, Width = ClientSize.Width - 24, Height = 18,
                Text = L.T("erpPayItems") + " (" + CurrencyLedger.BaseCurrency(ims) + ")",
                Font = new Font(font, FontStyle.Bold), UseMnemonic = false };
            Controls.Add(titre);
            y += 20;

            grid = new SmoothGrid
            {
                Left = 12, Top = y, Width = ClientSize.Width - 24, Height = 140,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
                MultiSelect = false, EditMode = DataGridViewEditMode.EditOnEnter,
                BackgroundColor = SystemColors.Window
            };
            // Columns are, by index: 0 checkbox, 1 item label, 2 date, 3 due date, 4 rest, 5
            // applied. Only column 5 among the text columns is editable.
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "", Width = 28 });
            foreach (var col in new[] { new[] { "erpColPiece", "130" }, new[] { "colDate", "86" },
                new[] { "erpColDue", "86" }, new[] { "erpColRest", "120" }, new[] { "erpColApply", "120" } })
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = L.T(col[0]), Width = int.Parse(col[1], CultureInfo.InvariantCulture),
                    ReadOnly = col[0] != "erpColApply", SortMode = DataGridViewColumnSortMode.NotSortable
                });
            grid.Columns[4].DefaultCellStyle.Alignment = grid.Columns[5].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Controls.Add(grid);

            y += 144;
            lUnalloc = TextAccessController.Content(new Label { Left = 12, Top = y, Width = ClientSize.Width - 24, Height = 18, ForeColor = Color.DarkBlue, UseMnemonic = false });
            Controls.Add(lUnalloc);
            y += 18;
            // 3 lignes réservées d'emblée : le texte enveloppe sur la largeur RÉELLE de la boîte,
            // mesurée à la police de l'écran.
            lineH = TextRenderer.MeasureText("Ag", font).Height;
            lWarn = TextAccessController.Content(new Label
            {
                Left = 12, Top = y, Width = ClientSize.Width - 24, Height = 3 * lineH + 4,
                ForeColor = Color.DarkOrange, UseMnemonic = false,
                UseCompatibleTextRendering = false
            });
            Controls.Add(lWarn);
            // The form only grows, keeping 44 px under the warning box for the error label and the
            // buttons.
            ClientSize = new Size(ClientSize.Width, Math.Max(ClientSize.Height, lWarn.Bottom + 44));
            int y2 = ClientSize.Height - 40;
            lErr = TextAccessController.Content(new Label
            {
                Left = 12, Top = y2, Height = 34, ForeColor = Color.Firebrick, UseMnemonic = false
            });
            Controls.Add(lErr);
            // Cancel is at least 90 px and hugs the right margin, OK sits 6 px to its left, and
            // the error label stops short of OK.
            int a = ClientSize.Height - 36;
            ok = new Button { Text = "OK", Top = a, Height = 27 };
            var cancel = new Button { Text = L.T("btnCancel"), Top = a, Height = 27, DialogResult = DialogResult.Cancel };
            cancel.Width = Math.Max(90, W(cancel.Text, font) + 24);
            cancel.Left = ClientSize.Width - 12 - cancel.Width;
            ok.Width = 90; ok.Left = cancel.Left - 6 - ok.Width;
            lErr.Width = ok.Left - 18;
            Controls.Add(ok); Controls.Add(cancel);
            CancelButton = cancel;

            // Items are added in PayModes order, so Mode can map SelectedIndex straight back to a
            // code; the default is VIREMENT.
            foreach (var m in ErpStore.PayModes) mode.Items.Add(PayModeText(m));
            mode.SelectedIndex = Array.IndexOf(ErpStore.PayModes, "VIREMENT");
            // Sorted by name, ignoring case, under the current culture; custs[i] is the customer
            // shown at combo index i.
            custs = ims.Customers.Values.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            foreach (var c in custs) cust.Items.Add(c.Name);
            // An unknown id gives index -1, so no customer is selected and LoadItems leaves the
            // grid empty.
            cust.SelectedIndex = custs.FindIndex(c => c.Id == customerId);
            // Handlers are attached only after the initial selections, so those assignments
            // trigger nothing; the explicit calls below do the first load.
            cust.SelectedIndexChanged += (_, __) => { LoadItems(); Distribute(); };
            amount.TextChanged += (_, __) => Distribute();
            mode.SelectedIndexChanged += (_, __) => { ModeChanged(); Update2(); };
            // The expected date follows the payment date until the user sets it. busy stops this
            // copy from counting as a user choice.
            date.ValueChanged += (_, __) => { if (!expectedTouched) { busy = true; expected.Value = date.Value; busy = false; } };
            expected.ValueChanged += (_, __) => { if (!busy) expectedTouched = true; };
            // une case cochée doit propager sa valeur sans attendre une sortie de cellule
            grid.CurrentCellDirtyStateChanged += (_, __) =>
            {
                // Committing at once makes CellValueChanged fire on the click itself.
                if (grid.CurrentCell is DataGridViewCheckBoxCell && grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            grid.CellValueChanged += (s, e) => CellChanged(e.RowIndex, e.ColumnIndex);
            ok.Click += (_, __) => Save();
            // The order matters: LoadItems must size alloc to items before Distribute indexes it.
            ModeChanged(); LoadItems(); Distribute();
            if (!erp.CanWrite)
            {
                ok.Enabled = false;
                // The message says read-only, not loaded when Bad is empty, or names the bad file.
                // It is kept in blocked so Update2 keeps showing it.
                var gelPay = lErr; string txPay = blocked = ims.ReadOnly ? L.T("imsReadOnly") : (erp.Bad == "" ? L.T("imsNotLoaded") : L.F("erpBadFile", erp.Bad));
                gelPay.Text = txPay;
            }
        }

        public static string PayModeText(string code)
        {
            // Codes listed in ImsStore.PayCodes use the text key at the same index in PayKeys; any
            // other code uses "erpMode" + code.
            int i = Array.IndexOf(ImsStore.PayCodes, code);
            return i < 0 ? L.T("erpMode" + code) : L.T(ImsStore.PayKeys[i]);
        }
        /// <summary>
        /// An empty string when nothing is selected, which matches no mode test below.
        /// </summary>
        private string Mode { get { return mode.SelectedIndex < 0 ? "" : ErpStore.PayModes[mode.SelectedIndex]; } }

        private void ModeChanged()
        {
            // Bank and expected date apply only to cheque and effet; Save sends them blank for
            // every other mode.
            bool cq = Mode == "CHEQUE" || Mode == "EFFET";
            bank.Enabled = expected.Enabled = cq;
        }

        /// <summary>
        /// Setting the text raises TextChanged, so the allocation is redone.
        /// </summary>
        public void SetAmount(string s) { amount.Text = s; }
        internal string ErrorText { get { return lErr.Text; } }
        internal DataGridView Grid { get { return grid; } }

        private void LoadItems()
        {
            // Raised while rows are rebuilt so CellChanged ignores the grid's own changes; the
            // finally lowers it even if loading throws.
            busy = true;
            try
            {
                grid.Rows.Clear();
                items = new List<OpenItem>();
                if (cust.SelectedIndex >= 0)
                {
                    var st = Accounts.Of(ims, erp, custs[cust.SelectedIndex].Id, DateTime.Today);
                    // Only items with a positive rest, ordered by due date, then date, then key as
                    // ordinal strings. For yyyy-MM-dd values this is chronological, and it is the
                    // order the cascade pays in.
                    if (st != null) items = st.Items.Where(i => i.Rest > 0).OrderBy(i => i.Due, StringComparer.Ordinal).ThenBy(i => i.Date, StringComparer.Ordinal).ThenBy(i => i.Key, StringComparer.Ordinal).ToList();
                }
                // Fresh zeros, one per item, replace any earlier allocation.
                alloc = new decimal[items.Count];
                foreach (var it in items)
                {
                    // Opening-balance items with a reference show that reference; others show
                    // their key. The box starts unchecked and the applied cell empty.
                    int r = grid.Rows.Add(false, it.Kind == "OB" && it.Ref != "" ? it.Ref : it.Key, Day(it.Date), Day(it.Due), Money(it.Rest), "");
                    if (it.DaysLate > 0) grid.Rows[r].DefaultCellStyle.ForeColor = Color.Firebrick;
                }
                SizeColumns();
            }
            finally { busy = false; }
        }

        // Largeur des colonnes sur le contenu : la colonne pièce absorbe le reste
        private void SizeColumns()
        {
            var hf = grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font;
            var pad = 12;
            Func<int, IEnumerable<string>, int> want = (k, texts) => Math.Max(W(grid.Columns[k].HeaderText, hf) + pad,
                texts.Select(t => W(t, grid.Font) + 8).DefaultIfEmpty(0).Max());
            // A sample date with two-digit day and month makes the date columns wide enough for
            // any date, not just the rows present.
            string wide = Day("2026-12-31");
            var rests = items.Select(i => Money(i.Rest)).ToList();
            grid.Columns[2].Width = want(2, items.Select(i => Day(i.Date)).Concat(new[] { wide }));
            grid.Columns[3].Width = want(3, items.Select(i => Day(i.Due)).Concat(new[] { wide }));
            grid.Columns[4].Width = want(4, rests);
            // The applied column is sized on the rest amounts, since an accepted applied value
            // never exceeds the rest.
            grid.Columns[5].Width = want(5, rests);
            int used = 0;
            for (int i = 0; i < grid.Columns.Count; i++) if (i != 1) used += grid.Columns[i].Width;
            // Rows are assumed to overflow when the header plus one template height per row
            // exceeds the grid's client height.
            bool scroll = grid.ColumnHeadersHeight + items.Count * grid.RowTemplate.Height > grid.ClientSize.Height - 2;
            // The label column takes whatever is left, minus the scrollbar when rows overflow and
            // 3 px of border, but never less than 130 px.
            grid.Columns[1].Width = Math.Max(130,
                grid.ClientSize.Width - (scroll ? SystemInformation.VerticalScrollBarWidth : 0) - 3 - used);
        }

        private static string Day(string iso)
        {
            DateTime d;
            // A yyyy-MM-dd string is shown as a short date in the screen culture; anything else is
            // returned unchanged.
            return DateTime.TryParseExact(iso ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                ? d.ToString("d", UI) : iso;
        }

        /// <summary>
        /// Same check as below when the caller does not need the reason.
        /// </summary>
        private bool Amount(out decimal v)
        {
            string why;
            return Amount(out v, out why);
        }

        /// <summary>
        /// Returns true only for a positive result. A parse or rate error returns false with its
        /// message in why; zero or a negative amount returns false with why left empty.
        /// </summary>
        private bool Amount(out decimal v, out string why)
        {
            v = 0; why = "";
            try
            {
                v = ImsStore.R2(ImsStore.ParseNumber(amount.Text));
                if (paymentRate != null)
                {
                    CurrencyLedger.ValidateRate(paymentRate, date.Value.ToString("yyyy-MM-dd"));
                    // With a payment rate, the typed foreign amount is converted, so v is in base
                    // currency like the items' rests.
                    v = paymentRate.Convert(v);
                }
            }
            catch (Exception ex) { why = ex.Message; return false; }
            return v > 0;
        }

        // Répartition automatique en cascade
        private void Distribute()
        {
            decimal left;
            if (!Amount(out left)) left = 0;
            for (int i = 0; i < items.Count; i++)
            {
                alloc[i] = Math.Min(items[i].Rest, left);
                left -= alloc[i];
            }
            ShowAlloc();
            Update2();
        }

        private void ShowAlloc()
        {
            // The checkbox and applied-cell writes raise CellValueChanged; busy makes CellChanged
            // ignore them.
            busy = true;
            try
            {
                for (int i = 0; i < items.Count; i++)
                {
                    grid.Rows[i].Cells[0].Value = alloc[i] > 0;
                    grid.Rows[i].Cells[5].Value = alloc[i] > 0 ? Money(alloc[i]) : "";
                }
            }
            finally { busy = false; }
        }

        private void CellChanged(int row, int col)
        {
            // Row -1 is the header, and busy marks changes made by code.
            if (busy || row < 0 || row >= items.Count) return;
            if (col == 0)
            {
                // case cochée = ce qui reste à répartir, dans la limite du reste dû de cette pièce
                decimal left;
                Amount(out left);
                bool on = grid.Rows[row].Cells[0].Value is bool && (bool)grid.Rows[row].Cells[0].Value;
                // A ticked row takes what is still unallocated, capped by its rest. Amount 1000
                // with 800 on other rows and a rest of 500 gives 200. Unticking sets 0.
                alloc[row] = on ? Math.Min(items[row].Rest, Math.Max(0, left - (alloc.Sum() - alloc[row]))) : 0;
                ShowAlloc();
            }
            else if (col == 5)
            {
                // A refused value leaves alloc as it was, and ShowAlloc puts the previous amount
                // back into the cell.
                string err = CellRefusal(row);
                if (err == "") alloc[row] = CellValue(row);
                ShowAlloc();
                Update2();
                // Set after Update2, because Update2 resets lErr.
                if (err != "") lErr.Text = err;
                return;
            }
            Update2();
        }

        private decimal CellValue(int row)
        {
            string s = Convert.ToString(grid.Rows[row].Cells[5].Value) ?? "";
            // A blank cell counts as 0; text that cannot be parsed throws to the caller.
            return s.Trim() == "" ? 0 : ImsStore.R2(ImsStore.ParseNumber(s));
        }

        // Montant lu en cellule, négatif ou supérieur au reste dû : même garde que l'enregistrement.
        private string CellRefusal(int row)
        {
            decimal v;
            try { v = CellValue(row); }
            catch (Exception ex) { return grid.Rows[row].Cells[1].Value + ": " + ex.Message; }
            // An empty return means accepted. A negative value or one above the rest gives a
            // message naming the row's label.
            return v < 0 || v > items[row].Rest
                ? L.F("erpErrRest", grid.Rows[row].Cells[1].Value, Money(items[row].Rest)) : "";
        }

        // Statut permanent (erpUnalloc) dans une boîte dédiée ; erpErrApplied n'est montré qu'au dépassement du montant.
        private void Update2()
        {
            // The error label is rebuilt from blocked each time, so a stale message does not
            // remain.
            lErr.Text = blocked;
            bool amountOk = Amount(out var v, out var why);
            decimal applied = alloc.Sum();
            // The unallocated remainder appears only when the amount is valid and exceeds the
            // applied total. Its wording depends on Accounts.AutoAlloc.
            lUnalloc.Text = amountOk && v - applied > 0 ? L.F(Accounts.AutoAlloc(ims) ? "erpUnalloc" : "erpUnallocOff", Money(v - applied)) : "";
            if (amountOk && applied > v) lErr.Text = L.F("erpErrApplied", Money(applied), Money(v));
            // A parse or rate message shows only when no blocking message is present.
            if (why != "" && blocked == "") lErr.Text = why;
            if (CurrencyLedger.BaseCurrency(ims) != "DZD" && CurrencyLedger.BaseCurrency(ims) != "") lUnalloc.Text = lUnalloc.Text.Replace(" DZD", " " + CurrencyLedger.BaseCurrency(ims));
            // encaissement d'espèces élevé : le Code Général des Impôts plafonne les règlements en espèces
            var big = Mode != "CASH" || CurrencyLedger.BaseCurrency(ims) != "DZD" ? null : items.Where((it, i) => alloc[i] > 0 &&
                (it.Doc != null ? CurrencyLedger.BaseValue(ims, it.Doc, it.Doc.Ttc) : it.Amount) > 1000000m)
                .Select(it => it.Kind == "OB" && it.Ref != "" ? it.Ref : it.Key).ToList();
            string lists = big != null && big.Count > 0 ? L.F("erpCashWarn", string.Join(", ", big.ToArray())) : "";
            string txt = lists;
            // If the full list needs more than three lines and has several entries, only the first
            // is shown, followed by ", ...".
            if (big != null && big.Count > 1 && WarnLines(lists) > 3) txt = L.F("erpCashWarn", big[0] + ", ...");
            lWarn.Text = txt;
            // The tooltip carries the full list when it was shortened or still exceeds three
            // lines; otherwise it is cleared.
            string want = (WarnLines(txt) > 3 || txt != lists) ? lists : "";
            if (want != tipShown) { tipShown = want; tip.SetToolTip(lWarn, want); }
        }

        private int WarnLines(string t)
        {
            if (t == "") return 0;
            // Height of the text wrapped at the box width, rounded up to whole lines: with lineH
            // 15, 45 px gives 3 and 46 px gives 4.
            return (TextRenderer.MeasureText(t, lWarn.Font, new Size(lWarn.Width, 0),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + lineH - 1) / lineH;
        }

        internal Label WarnLabel { get { return lWarn; } }

        protected override void Dispose(bool disposing)
        {
            // The tooltip is not among the form's controls, so it is released here.
            if (disposing) tip.Dispose();
            base.Dispose(disposing);
        }

        // Remplie à l'enregistrement : le mouvement encaissé.
        public PayRow Result;
        CurrencyRate paymentRate;
        Label moneyCaption, amountCurrencyLabel;

        internal void Save()
        {
            // Every check below throws, and the single catch shows the message in lErr, so a
            // failed save leaves the dialog open.
            lErr.Text = "";
            try
            {
                if (cust.SelectedIndex < 0) throw new Exception(L.T("imsErrCustomer"));
                decimal v;
                string why;
                // Uses the reason from Amount when there is one, else a generic amount error.
                if (!Amount(out v, out why)) throw new Exception(why != "" ? why : L.T("erpErrAmount"));
                for (int i = 0; i < items.Count; i++)
                    if (alloc[i] > items[i].Rest) throw new Exception(L.F("erpErrRest", grid.Rows[i].Cells[1].Value, Money(items[i].Rest)));
                // une valeur lue en cellule doit ressortir exactement comme elle est affichée ;
                // tout écart refuse l'enregistrement
                for (int i = 0; i < items.Count; i++)
                {
                    // Every applied cell must read exactly as the formatted alloc, or stay blank
                    // for zero. A cell whose text never reached alloc refuses the save with its
                    // own message.
                    string shown = Convert.ToString(grid.Rows[i].Cells[5].Value) ?? "";
                    if (shown != (alloc[i] > 0 ? Money(alloc[i]) : ""))
                    {
                        string why2 = CellRefusal(i);
                        throw new Exception(why2 != "" ? why2 : L.F("erpErrRest", grid.Rows[i].Cells[1].Value, Money(items[i].Rest)));
                    }
                }
                // Only positive allocations are sent, keyed by each item's Key.
                var alloc2 = items.Select((it, i) => new KeyValuePair<string, decimal>(it.Key, alloc[i]))
                    .Where(x => x.Value > 0).ToList();
                bool cq = Mode == "CHEQUE" || Mode == "EFFET";
                // The amount is read again as typed, before any conversion; the rate is passed
                // separately with it.
                decimal amount = ImsStore.R2(ImsStore.ParseNumber(this.amount.Text));
                Result = erp.RecordPayment(custs[cust.SelectedIndex].Id, date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Mode, amount, reference.Text.Trim(),
                    cq ? bank.Text.Trim() : "", cq ? expected.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "",
                    alloc2, note.Text.Trim(), paymentRate);
                // Setting DialogResult on a modal form closes it.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { lErr.Text = ex.Message; }
        }
    }
}
