/*
 * Provides the multi-currency UI text, the flow that locks in the company base currency, and a
 * dialog that collects a currency, rate, rate date, source and an optional stamp amount.
 * CurrencyText registers its entries once and passes each lookup to L.T. CurrencyConfirmation
 * allows confirmation only while the user may edit, the plan has "multicurrency" and the ledger is
 * unconfirmed. It asks the user, stores the baseline through ImsStore, then refreshes the nearest
 * MainForm up the owner chain. CurrencyRateForm can embed that confirmation link, which rewrites
 * its fields if the base changes. Save fills Result and closes with OK only when validation
 * passes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ValroLor
{
    public static class CurrencyText
    {
        /// <summary>
        /// Set before any entry is registered, so every later call to Add returns at once.
        /// </summary>
        private static bool added;
        /// <summary>
        /// Runs Add first, so the entries below exist before the key is passed to L.T.
        /// </summary>
        public static string T(string key) { Add(); return L.T(key); }
        public static void Add()
        {
            if (added) return; added = true;
            // Each call gives a key followed by five texts, in the order English, French, Spanish,
            // German, Chinese.
            Action<string, string, string, string, string, string> A = L.A;
            A("moneyTab", "Currency", "Devises", "Divisas", "Währungen", "币种");
            A("moneyQuoteTitle", "Currency / exchange rate", "Devise / taux de change", "Moneda / tipo de cambio", "Währung / Wechselkurs", "币种／汇率");
            A("moneyRecord", "Record", "Écriture", "Registro", "Beleg", "记录");
            A("moneyUnconfirmed", "currency unconfirmed", "devise non confirmée", "moneda sin confirmar", "Währung unbestätigt", "币种未确认");
            A("moneyConfirmNow", "Confirm now", "Confirmer maintenant", "Confirmar ahora", "Jetzt bestätigen", "立即确认");
            // The {0} slot is filled by CurrencyConfirmation.Acknowledgement with the base
            // currency code.
            A("moneyConfirmCode", "Confirm {0} as the permanent company and stock currency.", "Confirmer {0} comme devise définitive de la société et du stock.", "Confirmar {0} como moneda permanente de la empresa y del inventario.", "{0} als dauerhafte Firmen- und Bestandswährung bestätigen.", "确认将 {0} 设为公司和库存的永久币种。");
            A("moneyBase", "Company / stock base currency", "Devise de base société / stock", "Moneda base de empresa / stock", "Basiswährung Firma / Lager", "公司／库存本位币");
            A("moneyConfirm", "Confirm baseline", "Confirmer la base", "Confirmar base", "Basis bestätigen", "确认基准");
            A("moneyAcknowledge", "I confirm that ALL existing untagged payments and opening debts are in this currency. This records their currency; it does not convert their amounts.", "Je confirme que TOUS les paiements et soldes initiaux sans devise sont dans cette devise. Leurs montants ne sont pas convertis.", "Confirmo que TODOS los pagos y saldos iniciales sin moneda están en esta moneda. Sus importes no se convierten.", "ALLE bisherigen Zahlungen und Anfangssalden ohne Währung sind in dieser Währung. Die Beträge werden nicht umgerechnet.", "我确认所有未标记币种的历史收款和期初欠款均使用此币种。这只记录币种，不转换金额。");
            A("moneyHelp", "Confirm the historical baseline before creating foreign-currency transactions. Enter an explicit dated exchange-rate source; rates are never guessed. All customer allocations and balances use the company base currency.", "Confirmez la base historique avant les opérations en devises. Indiquez la date et la source du taux ; aucun taux n'est supposé. Affectations et soldes clients sont en devise de base.", "Confirme la base histórica antes de operar en divisas. Indique fecha y fuente del cambio; no se supone ningún cambio. Saldos y aplicaciones usan la moneda base.", "Historische Basis vor Fremdwährungsvorgängen bestätigen. Kursdatum und Quelle angeben; keine geschätzten Kurse. Salden und Zuordnungen verwenden die Basiswährung.", "创建外币交易前请确认历史基准。必须提供明确的汇率日期和来源，系统不会猜测汇率。客户分配与余额均使用本位币。");
            A("moneyEditDraft", "Current sales document currency / FX", "Devise / taux du document de vente", "Moneda / cambio del documento", "Währung / Kurs des Verkaufsbelegs", "当前销售单据币种／汇率");
            A("moneyAttach", "Set legacy invoice rate", "Taux d'une ancienne facture", "Cambio de factura histórica", "Historischen Rechnungskurs setzen", "设置历史发票汇率");
            A("moneyRefresh", "Refresh", "Actualiser", "Actualizar", "Aktualisieren", "刷新");
            A("moneyCurrency", "Original currency", "Devise d'origine", "Moneda original", "Originalwährung", "原币种");
            A("moneyOriginal", "Original amount", "Montant d'origine", "Importe original", "Originalbetrag", "原币金额");
            A("moneyBaseAmount", "Base amount", "Montant de base", "Importe base", "Basisbetrag", "本币金额");
            // Sets the rate direction used throughout the dialog: a rate of 1.1 means 1 original
            // unit equals 1.1 base units, shown in the live label as "1 X = 1.1 BASE".
            A("moneyRate", "Base currency units per 1 original currency unit", "Unités de base pour 1 unité d'origine", "Unidades base por 1 unidad original", "Basiseinheiten je 1 Originaleinheit", "每1原币单位对应的本币数量");
            A("moneyDate", "Rate date", "Date du taux", "Fecha del cambio", "Kursdatum", "汇率日期");
            A("moneySource", "Rate source", "Source du taux", "Fuente del cambio", "Kursquelle", "汇率来源");
            A("moneyStamp", "Manual stamp amount (invoice currency)", "Timbre manuel (devise facture)", "Timbre manual (moneda factura)", "Manuelle Stempelgebühr (Rechnungswährung)", "手动印花税金额（发票币种）");
            // Zero is allowed: the Save handler rejects only negative stamp amounts.
            A("moneyStampConfirm", "I explicitly confirm this stamp amount, including zero.", "Je confirme ce montant de timbre, même nul.", "Confirmo este timbre, incluso si es cero.", "Diesen Gebührenbetrag einschließlich null bestätigen.", "我明确确认此印花税金额，包括零。");
            A("moneyPriceNote", "Changing the currency does not convert entered prices. Check the original-currency prices before issuing the document.", "Changer la devise ne convertit pas les prix saisis. Vérifiez-les avant émission.", "Cambiar la moneda no convierte los precios. Revise los precios originales antes de emitir.", "Währungsänderung rechnet eingegebene Preise nicht um. Originalpreise vor Ausstellung prüfen.", "更改币种不会转换已输入价格。签发前请检查原币价格。");
            A("moneyPayment", "Payment currency / FX…", "Devise / taux du paiement…", "Moneda / cambio del pago…", "Zahlungswährung / Kurs…", "收款币种／汇率…");
            A("moneyLegacy", "Legacy / baseline", "Historique / base", "Histórico / base", "Historisch / Basis", "历史／基准");
            A("moneySave", "Save", "Enregistrer", "Guardar", "Speichern", "保存");
            A("moneyClose", "Close", "Fermer", "Cerrar", "Schließen", "关闭");
            A("moneyErrRate", "Enter valid three-letter currency codes and a positive rate. Same-currency rates must be exactly 1.", "Indiquez des codes de devise sur trois lettres et un taux positif. Même devise : taux 1.", "Introduzca monedas de tres letras y un cambio positivo. Misma moneda: 1.", "Dreistellige Währungscodes und positiven Kurs eingeben. Gleiche Währung: genau 1.", "请输入有效三字母币种代码和正汇率。同币种汇率必须为1。");
            A("moneyErrChanged", "The payment journal changed. Its saved payments have been reloaded; review the balance before recording another payment.", "Le journal des paiements a changé. Les lignes enregistrées sont rechargées ; vérifiez le solde avant un autre paiement.", "El diario de pagos cambió. Se recargaron los pagos guardados; revise el saldo antes de registrar otro.", "Das Zahlungsjournal wurde geändert. Gespeicherte Zahlungen wurden neu geladen; Saldo vor weiterer Zahlung prüfen.", "收款流水已更改，已重新加载保存的记录。请检查余额后再记录收款。");
            A("moneyErrDate", "A foreign-currency rate needs a source and a valid date no later than the transaction date or today.", "Le taux en devise exige une source et une date valide, au plus tard à la date de l'opération et aujourd'hui.", "El cambio necesita fuente y fecha no posterior a la operación ni a hoy.", "Fremdwährungskurs benötigt Quelle und Datum bis zum Vorgangstag und heute.", "外币汇率必须提供来源及有效日期，不能晚于交易日期或今天。");
            A("moneyErrBaseline", "Confirm the historical currency baseline in Currencies & ledger before converting transactions. No existing amounts have been converted.", "Confirmez la base historique dans Devises et comptes avant conversion. Aucun ancien montant n'est converti.", "Confirme la base histórica en Divisas y cuentas antes de convertir. No se han convertido importes existentes.", "Historische Basis unter Währungen und Konten bestätigen. Bestehende Beträge wurden nicht umgerechnet.", "转换交易前，请在币种与账簿中确认历史币种基准。现有金额未被转换。");
            A("moneyErrBaseMismatch", "The frozen base currency differs from the confirmed company base. This amount cannot be combined with the ledger.", "La devise de base figée diffère de la base confirmée. Ce montant ne peut être additionné au compte.", "La moneda base fijada difiere de la confirmada. No se puede sumar este importe al libro.", "Fixierte Basiswährung stimmt nicht mit der Firmenbasis überein. Betrag wird nicht summiert.", "固定本位币与已确认的公司本位币不一致，此金额不能合并到账簿。");
            // Also shown by the dialog's Save handler when the stamp amount is negative.
            A("moneyErrStamp", "A foreign-currency cash invoice requires an explicitly confirmed manual stamp amount in its own currency. No automatic tax conversion is assumed.", "Une facture au comptant en devise étrangère exige un timbre manuel confirmé dans sa devise. Aucune conversion fiscale n'est supposée.", "Una factura en efectivo en divisa extranjera exige timbre manual confirmado en su moneda. No se supone conversión fiscal.", "Fremdwährungs-Barrechnung benötigt eine bestätigte manuelle Gebühr in Rechnungswährung. Keine automatische Steuerumrechnung.", "外币现金发票必须明确确认其原币种的手动印花税金额，系统不假设税务转换规则。");
            A("moneyErrLegacy", "Historical invoice currencies differ from the proposed base. Assign a dated rate to each foreign invoice before confirming. Original amounts are preserved.", "Des factures historiques ont une autre devise. Attribuez-leur un taux daté avant confirmation. Les montants d'origine sont conservés.", "Hay facturas históricas en otra moneda. Asigne un cambio fechado antes de confirmar. Se conservan los importes originales.", "Historische Rechnungen haben andere Währungen. Vor Bestätigung datierte Kurse zuweisen. Originalbeträge bleiben erhalten.", "历史发票币种与拟定本位币不同。请先为每张外币发票设置有日期的汇率，原金额将保留。");
            A("moneyErrSnapshot", "A saved currency amount conflicts with its frozen rate or original amount. Restore or review the record; no automatic correction was made.", "Un montant enregistré contredit son taux figé. Restaurez ou contrôlez la ligne ; aucune correction automatique.", "Un importe guardado contradice su cambio fijado. Revise el registro; no se corrige automáticamente.", "Gespeicherter Betrag widerspricht dem fixierten Kurs. Datensatz prüfen; keine automatische Korrektur.", "已保存金额与固定汇率或原金额冲突。请恢复或检查记录，系统未自动修改。");
            A("moneyErrImmutable", "This currency baseline or issued snapshot is already fixed. Historical amounts and rates cannot be silently changed.", "Cette base ou ce taux émis est déjà figé. Les montants historiques ne peuvent être modifiés silencieusement.", "La base o el cambio emitido ya es fijo. No se pueden cambiar importes históricos silenciosamente.", "Diese Basis oder ausgestellte Momentaufnahme ist fixiert. Keine stillen historischen Änderungen.", "此币种基准或已签发快照已固定，不能静默更改历史金额及汇率。");
            A("moneyErrStockBase", "The company base must match the current inventory cost currency. Changing a label does not convert historical stock costs.", "La base doit correspondre à la devise des coûts du stock. Changer une étiquette ne convertit pas les coûts historiques.", "La base debe coincidir con la moneda del coste del stock. Cambiar la etiqueta no convierte costes históricos.", "Die Basis muss der Lagerkostenwährung entsprechen. Eine Bezeichnungsänderung rechnet Lagerkosten nicht um.", "公司本位币必须与库存成本币种一致。更改标签不会转换历史库存成本。");
        }
    }

    internal static class CurrencyConfirmation
    {
        /// <summary>
        /// Once CurrencyLedger.Confirmed is true this stays false, which is what hides every
        /// confirmation link after a successful confirmation.
        /// </summary>
        internal static bool CanManage(ImsStore ims)
        {
            return CompanySetupUi.CanEdit(ims) && PlanAccess.Has("multicurrency") && !CurrencyLedger.Confirmed(ims);
        }
        /// <summary>
        /// Adds the condition that no new workspace is pending; Review checks this again after the
        /// user answers the prompt.
        /// </summary>
        internal static bool CanReview(ImsStore ims) { return CanManage(ims) && !ims.NewWorkspacePending; }
        internal static string Acknowledgement(string code)
        {
            // For code "EUR" the first line reads "Confirm EUR as the permanent company and stock
            // currency.", followed on a new line by the acknowledgement sentence.
            return string.Format(CurrencyText.T("moneyConfirmCode"), code) + Environment.NewLine + CurrencyText.T("moneyAcknowledge");
        }
        /// <summary>
        /// Returns true only when something was saved, either company setup for a pending workspace
        /// or the confirmed baseline; every refusal or exception returns false.
        /// </summary>
        internal static bool Review(IWin32Window owner, ImsStore ims)
        {
            if (!CanManage(ims)) return false;
            // A pending new workspace goes through the company setup editor instead of the yes/no
            // prompt, and the owner is refreshed with workspaceSaved set to true.
            if (ims.NewWorkspacePending)
            {
                try { if (!CompanySetupUi.Edit(owner, ims)) return false; }
                catch (Exception e) { Quiet.Box(owner, e.Message, CurrencyText.T("moneyConfirmNow"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
                RefreshOwner(owner, ims, true);
                return true;
            }
            // The code is read once, before the prompt, so the baseline that is stored is exactly
            // the one shown to the user.
            String code = CurrencyLedger.BaseCurrency(ims);
            String message = Acknowledgement(code);
            String title = CurrencyText.T("moneyConfirmNow");
            // The standard MessageBox path makes No the default button, so pressing Enter does not
            // confirm.
            DialogResult answer = Quiet.On
                ? Quiet.Box(owner, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                : MessageBox.Show(owner, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            // CanReview is checked after the answer, so if the store became confirmed or gained a
            // pending workspace while the prompt was open, nothing is saved.
            if (answer != DialogResult.Yes || !CanReview(ims)) return false;
            // Any exception from the store is shown as a warning and ends the review with false,
            // and the owner is not refreshed.
            try { ims.ConfirmCurrencyBaseline(code, true); }
            catch (Exception e) { Quiet.Box(owner, e.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            RefreshOwner(owner, ims, false);
            return true;
        }
        /// <summary>
        /// Walks from the owner form up through Form.Owner until it finds a MainForm, and refreshes
        /// only that form. If owner is not a Form or the chain has no MainForm, nothing happens.
        /// </summary>
        private static void RefreshOwner(IWin32Window owner, ImsStore ims, bool workspaceSaved)
        {
            Form parent = owner as Form;
            while (parent != null)
            {
                MainForm main = parent as MainForm;
                if (main != null)
                {
                    main.RefreshConfirmedWorkspaceCurrency(ims, workspaceSaved);
                    return;
                }
                parent = parent.Owner;
            }
        }
        /// <summary>
        /// The initial visibility comes from CanManage. The click handler passes the hosting form
        /// as owner, so RefreshOwner starts its walk from there.
        /// </summary>
        internal static LinkLabel Link(string name, ImsStore ims, Action confirmed)
        {
            LinkLabel link = new LinkLabel { Name = name, AutoSize = true, Text = CurrencyText.T("moneyConfirmNow"), Visible = CanManage(ims) };
            link.LinkClicked += delegate
            {
                // The callback runs only after a successful review. Visibility is then recomputed
                // after every click, so the link disappears once the baseline is confirmed.
                if (Review(link.FindForm(), ims) && confirmed != null) confirmed();
                link.Visible = CanManage(ims);
            };
            return link;
        }
    }

    internal sealed class CurrencyRateForm : Form
    {
        /// <summary>
        /// Not readonly, because the embedded confirmation link can replace it with the newly
        /// confirmed base.
        /// </summary>
        string baseline;
        /// <summary>
        /// Used both as the date for a same-currency rate and as the limit passed to ValidateRate.
        /// </summary>
        readonly string transactionDate;
        readonly TextBox original = new TextBox(), rate = new TextBox(), source = new TextBox(), stamp = new TextBox();
        readonly DateTimePicker date = new DateTimePicker();
        readonly CheckBox manual = new CheckBox();
        readonly bool stampAvailable;
        /// <summary>
        /// Stays null unless Save succeeds, so read it only after the dialog returns OK.
        /// </summary>
        public CurrencyRate Result;
        public bool ManualStamp { get { return manual.Checked; } }
        /// <summary>
        /// Parses the current box text on every read, so a bad entry can throw whenever this
        /// property is read, including during Save.
        /// </summary>
        public decimal Stamp { get { return ImsStore.ParseNumber(stamp.Text); } }

        public CurrencyRateForm(CurrencyRate initial, string transactionDate, bool originalReadOnly, bool allowStamp, bool stampConfirmed, decimal stampValue, Font font)
            : this(initial, transactionDate, originalReadOnly, allowStamp, stampConfirmed, stampValue, font, null) { }
        internal CurrencyRateForm(CurrencyRate initial, string transactionDate, bool originalReadOnly, bool allowStamp, bool stampConfirmed, decimal stampValue, Font font, ImsStore confirmationStore)
            : base()
        {
            CurrencyText.Add(); baseline = initial.BaseCurrency; this.transactionDate = transactionDate; stampAvailable = allowStamp;
            // The stamp row and checkbox need about 90 extra pixels, so both the height and the
            // minimum size grow when allowStamp is set.
            Text = CurrencyText.T("moneyQuoteTitle"); Font = font; Width = 640; Height = allowStamp ? 425 : 335;
            MinimumSize = new Size(540, allowStamp ? 390 : 310); StartPosition = FormStartPosition.CenterParent; MinimizeBox = false;
            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12), AutoScroll = true };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Puts a wrapped label in column 0 and the control, filling its cell, in column 1 of
            // the same row.
            Action<string, Control, int> add = delegate(string key, Control control, int row)
            {
                body.Controls.Add(new Label { Text = CurrencyText.T(key), AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 6), MaximumSize = new Size(230, 0) }, 0, row);
                control.Dock = DockStyle.Fill; control.Margin = new Padding(0, 3, 0, 3); body.Controls.Add(control, 1, row);
            };
            original.Text = initial.Currency; original.CharacterCasing = CharacterCasing.Upper; original.MaxLength = 3; original.ReadOnly = originalReadOnly;
            // Formats with up to ten decimals in the current culture, so a rate of 1.2500 shows as
            // "1.25" under en-US.
            rate.Text = initial.Rate.ToString("0.##########", CultureInfo.CurrentCulture); rate.MaxLength = 32; source.Text = initial.Source; source.MaxLength = 500;
            // Falls back to today when initial.Date does not parse or lies outside the picker's
            // range, because setting DateTimePicker.Value out of range throws
            // ArgumentOutOfRangeException.
            date.Format = DateTimePickerFormat.Custom; date.CustomFormat = "yyyy-MM-dd"; DateTime parsed; date.Value = DateTime.TryParse(initial.Date, out parsed) && parsed >= date.MinDate && parsed <= date.MaxDate ? parsed : DateTime.Today;
            add("moneyCurrency", original, 0);
            // Row 1 has no caption, only this live summary in column 1, such as "1 USD = 0.92
            // EUR".
            Label units = TextAccessController.Content(new Label { AutoSize = true, Text = "1 " + initial.Currency + " = " + rate.Text + " " + baseline, ForeColor = Color.Navy, Margin = new Padding(0, 5, 0, 5) });
            body.Controls.Add(units, 1, 1);
            // Once the currency no longer matches the baseline, a leftover "same currency" source
            // is cleared, so a foreign rate cannot keep the automatic source text.
            original.TextChanged += delegate { units.Text = "1 " + original.Text + " = " + rate.Text + " " + baseline; if (CurrencyLedger.Code(original.Text) != baseline && source.Text == "same currency") source.Text = ""; };
            rate.TextChanged += delegate { units.Text = "1 " + original.Text + " = " + rate.Text + " " + baseline; };
            add("moneyRate", rate, 2); add("moneyDate", date, 3); add("moneySource", source, 4);
            // The note goes on row 5 without a stamp, and on row 7 with one (stamp on row 5,
            // checkbox on row 6).
            int optionalRow = 5;
            if (allowStamp)
            {
                stamp.Text = stampValue.ToString("0.00", CultureInfo.CurrentCulture);
                add("moneyStamp", stamp, 5);
                manual.Text = CurrencyText.T("moneyStampConfirm"); manual.Checked = stampConfirmed; manual.AutoSize = true; manual.MaximumSize = new Size(540, 0);
                // The checkbox spans both columns so its long text can wrap across the full width.
                body.Controls.Add(manual, 0, 6); body.SetColumnSpan(manual, 2);
                optionalRow = 7;
            }
            Label note = new Label { Text = CurrencyText.T("moneyPriceNote"), AutoSize = true, MaximumSize = new Size(550, 0), ForeColor = Color.FromArgb(70, 70, 70), Margin = new Padding(0, 8, 0, 0) };
            body.Controls.Add(note, 0, optionalRow); body.SetColumnSpan(note, 2);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(8, 5, 8, 5), FlowDirection = FlowDirection.RightToLeft };
            // The confirmation row appears only when a store was passed and it can still be
            // confirmed, and sits just below the note.
            if (confirmationStore != null && CurrencyConfirmation.CanManage(confirmationStore))
            {
                Label notice = new Label { AutoSize = true, Text = CurrencyLedger.DisplayCurrency(confirmationStore) };
                LinkLabel confirmCurrency = CurrencyConfirmation.Link("draftConfirmCurrency", confirmationStore, delegate
                {
                    // Runs after a successful confirmation and updates the notice even when the
                    // base has not changed.
                    notice.Text = CurrencyLedger.DisplayCurrency(confirmationStore);
                    String newBaseline = CurrencyLedger.BaseCurrency(confirmationStore);
                    if (newBaseline == baseline) return;
                    // Must be computed before baseline is replaced: it detects a form still
                    // holding the untouched same-currency default for the old base.
                    bool newInvoice = original.Text == baseline && source.Text == "same currency";
                    baseline = newBaseline;
                    // Example: old base "USD", currency "USD" and source "same currency", new base
                    // "EUR". The currency becomes EUR, which also fires the TextChanged handler
                    // above.
                    if (newInvoice) original.Text = baseline;
                    bool same = CurrencyLedger.Code(original.Text) == baseline;
                    // A currency equal to the new base gets rate 1. Otherwise rate and source are
                    // cleared so the user must enter a rate against the new base; for example GBP
                    // under a new EUR base is cleared.
                    rate.Text = same ? "1" : "";
                    source.Text = same ? "same currency" : "";
                    units.Text = "1 " + original.Text + " = " + rate.Text + " " + baseline;
                });
                body.Controls.Add(notice, 0, optionalRow + 1); body.Controls.Add(confirmCurrency, 1, optionalRow + 1);
            }
            // Its Cancel result closes the form without setting Result, and being the CancelButton
            // it also answers Escape.
            Button close = new Button { Text = CurrencyText.T("moneyClose"), Width = 85, Height = 25, DialogResult = DialogResult.Cancel };
            Button save = new Button { Text = CurrencyText.T("moneySave"), Width = 85, Height = 25 };
            save.Click += delegate
            {
                try
                {
                    // The date is taken from the picker as yyyy-MM-dd, and the source is trimmed.
                    CurrencyRate r = new CurrencyRate { Currency = CurrencyLedger.Code(original.Text), BaseCurrency = baseline, Rate = ImsStore.ParseNumber(rate.Text), Date = date.Value.ToString("yyyy-MM-dd"), Source = source.Text.Trim() };
                    // Whatever was typed, a same-currency rate is forced to 1 and dated on the
                    // transaction date, with source "same currency".
                    if (r.Currency == r.BaseCurrency) { r.Rate = 1; r.Date = transactionDate; r.Source = "same currency"; }
                    // Any exception from validation, number parsing or the stamp check is shown by
                    // the catch below, and the dialog stays open with Result unchanged.
                    CurrencyLedger.ValidateRate(r, transactionDate);
                    // Only negative stamps are rejected; zero passes, matching the checkbox
                    // wording.
                    if (stampAvailable && Stamp < 0) throw new InvalidOperationException(CurrencyText.T("moneyErrStamp"));
                    // Setting DialogResult closes the modal form with OK.
                    Result = r; DialogResult = DialogResult.OK;
                }
                catch (Exception e) { Quiet.Box(e.Message, "Fabrikam Tools", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            // With right-to-left flow, Close sits at the far right and Save to its left.
            buttons.Controls.AddRange(new Control[] { close, save }); Controls.Add(body); Controls.Add(buttons); CancelButton = close;
        }
    }
}
