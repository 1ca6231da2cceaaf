/*
 * Keeps the sales editor's customer registration, country, document language and type in step with
 * the document being viewed or drafted, and refreshes which sales actions are enabled. Loading a
 * document or picking a customer fills the registration JSON and country selection. A blank draft
 * instead follows the company profile. SalesDocumentsRefreshActions is the common end point: it
 * sets button states and labels, updates totals, hides the old per-field registration controls,
 * and triggers the quote, share and layout refreshes. The registration dialog and draft copying
 * check plan and employee rights both before acting and again when the action is confirmed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Security;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm
    {
        /// <summary>
        /// Does nothing until the sales document controls are ready.
        /// </summary>
        void SalesDocumentsLoadRegistration(ImsDoc d)
        {
            if (!salesDocumentsReady || d == null) return;
            // An empty stored country is taken as "DZ" when any of the four legacy identifiers is
            // filled. With no country and no identifiers the country stays "".
            string country = d.CustCountry != ""
                ? d.CustCountry
                : (new[] { d.CustNif, d.CustNis, d.CustRc, d.CustAi }.Any(x => x != "") ? "DZ" : "");
            sRegistrationJson = PartyRegistration.Migrate(
                country,
                d.CustRegistration,
                d.CustNif,
                d.CustNis,
                d.CustRc,
                d.CustAi);
            sRegistrationCustomerName = d.CustName;
            sDocumentMetadata = d.DocumentMetadata;
            // Marks the language as explicitly chosen, so SalesDocumentsApplyCountry will not
            // replace it with the company default.
            sDocumentLanguageExplicit = true;
            var meta = SalesDocumentDetails.Decode(d.DocumentMetadata);
            // Uses the language from the document metadata if set. Otherwise it takes the language
            // of the company profile saved with the document, or of the legacy snapshot profile
            // when none was saved.
            sDocumentLanguage.SelectedItem = meta.Language != "" ? meta.Language
                : (CompanyProfileStore.FromDocument(d) ?? SalesDocumentRules.LegacySnapshotProfile(d)).Language;
            SalesDocumentsSelectCountry(country);
            // Only FAC documents switch the type selector, to COM or TAX, according to the
            // metadata presentation. Any other combination leaves the selector unchanged.
            if (d.Type == "FAC" && meta.Presentation == "commercial")
                SalesDocumentsSelectType("COM");
            else if (d.Type == "FAC" && meta.Presentation == "tax")
                SalesDocumentsSelectType("TAX");
            SalesDocumentsRefreshActions();
        }

        void SalesDocumentsFillCustomer(ImsCustomer c, bool overwrite)
        {
            // Skipped in read-only mode. Without overwrite, an existing registration is kept and
            // only the actions are refreshed.
            if (!salesDocumentsReady || c == null || sReadOnly) return;
            if (overwrite || sRegistrationJson == "")
            {
                // Derives the country the same way as when loading a document.
                string country = c.Country != ""
                    ? c.Country
                    : (new[] { c.Nif, c.Nis, c.Rc, c.Ai }.Any(x => x != "") ? "DZ" : "");
                sRegistrationJson = PartyRegistration.Migrate(
                    country,
                    c.Registration,
                    c.Nif,
                    c.Nis,
                    c.Rc,
                    c.Ai);
                sRegistrationCustomerName = c.Name;
                // If the country is still empty after that, the selector falls back to the company
                // profile's country, while the registration JSON keeps the empty country.
                SalesDocumentsSelectCountry(country != ""
                    ? country
                    : CompanyProfileStore.Load(ims).Country);
            }
            SalesDocumentsRefreshActions();
        }

        void SalesDocumentsApplyCountry()
        {
            if (!salesDocumentsReady) return;
            // Resets the country, and the language if it was not chosen explicitly, to the company
            // profile only for a completely blank draft: not read-only, unnumbered, no lines, no
            // customer text and no registration.
            if (!sReadOnly && sCur != null && sCur.No == ""
                && sCur.Lines.Count == 0 && sCustomer.Text.Trim() == "" && sRegistrationJson == "")
            {
                var fresh = CompanyProfileStore.Load(ims);
                SalesDocumentsSelectCountry(fresh.Country);
                if (!sDocumentLanguageExplicit) sDocumentLanguage.SelectedItem = fresh.Language;
            }
            SalesDocumentsRefreshActions();
        }

        void SalesDocumentsUpdateTotals()
        {
            if (!salesDocumentsReady || sCur == null) return;
            // The company profile comes from the document when viewing a saved one, and from the
            // current store when editing.
            CompanyProfile editorProfile = sReadOnly
                ? CompanyProfileStore.FromDocument(sCur)
                : CompanyProfileStore.Load(ims);
            // The document is passed to AlgerianRules only in read-only mode, so drafts are judged
            // by current settings.
            bool legacyVat = !CompanyProfileStore.AlgerianRules(ims, sReadOnly ? sCur : null);
            // The stamp field is visible whenever AlgerianRules holds, and otherwise only when the
            // document already carries a stamp amount.
            lsTimbre.Visible = sTimbre.Visible = !legacyVat || sCur.Timbre > 0;
            // The totals text is built here only when AlgerianRules is false. The stamp part is
            // appended only for a positive stamp, and the net amount goes on a second line with
            // the document currency.
            if (legacyVat)
                sTotals.Text = string.Format(SalesDocumentText.Get("totals"),
                    Money(sCur.Ht), Money(sCur.Tva), Money(sCur.Ttc))
                    + (sCur.Timbre > 0 ? "   " + string.Format(SalesDocumentText.Get("stampAmount"), Money(sCur.Timbre)) : "")
                    + "\r\n" + L.F("netToPay", Money(sCur.Net) + " " + CurrencyLedger.DocumentCurrency(ims, sCur));
        }

        void SalesDocumentsLayoutActions()
        {
            // Layout waits until both the copy button and the top-right container exist.
            if (sCopyDocument == null || sRightTop == null) return;
            LayoutSalesSplit();
        }

        void SalesDocumentsRefreshActions()
        {
            if (!salesDocumentsReady) return;
            // plan means sales visibility, and write adds the sales.write right plus a loaded,
            // writable store. Every enabled flag below builds on one of these two.
            var plan = PlanAccess.Has("sales") && EmployeeAccess.Has("sales.read");
            var write = plan && EmployeeAccess.Has("sales.write")
                && ims != null && ims.Loaded && !ims.ReadOnly;
            var picked = PickedDoc();
            sConvert.Text = SalesDocumentText.Get("convert");
            // Convert and cancel act on the picked document. Cancelling also needs the
            // sales.cancel right and the document rules' approval.
            sConvert.Enabled = write && SalesDocumentRules.CanConvert(picked);
            sCancelDoc.Text = SalesDocumentText.Get("cancel");
            sCancelDoc.Enabled = write && EmployeeAccess.Has("sales.cancel")
                && SalesDocumentRules.CanCancel(picked);
            sCopyDocument.Text = SalesDocumentText.Get("copy");
            // Copying needs a picked document or a numbered current one, which matches the sources
            // SalesDocumentsCopyDraft accepts.
            sCopyDocument.Enabled = write && (picked != null
                || (sCur != null && sCur.No != ""));
            // Printing is possible only for a saved document opened read-only. The delivery-note
            // print also needs a FAC with a delivery number.
            sPrintInv.Enabled = plan && sReadOnly && sCur != null && sCur.No != "";
            sPrintBl.Enabled = plan && sReadOnly && sCur != null
                && sCur.Type == "FAC" && sCur.BlNo != "";
            sRegistrationCountry.Enabled = write && !sReadOnly;
            sRegistrationEdit.Enabled = plan;
            sRegistrationEdit.Text = SalesDocumentText.Get("registration");
            sRegistrationCountryLabel.Text = SalesDocumentText.Get("country");
            sCountryDocumentHelp.Text = "";
            sDocumentLanguageLabel.Text = SalesDocumentText.Get("documentLanguage");
            sDocumentDetails.Text = SalesDocumentText.Get("details");
            sDocumentLanguage.Enabled = write && !sReadOnly;
            sDocumentDetails.Enabled = plan;
            // The help text key combines "help" with the opened document's own type, or with the
            // type selector's value while drafting.
            string selected = sReadOnly && sCur != null ? sCur.Type : SalesDocumentsSelectedType();
            sDocumentHelp.Text = SalesDocumentText.Get("help" + selected);
            salesDocumentTips.SetToolTip(sRegistrationEdit, SalesDocumentText.Get("countryHelp"));
            var displayProfile = sReadOnly && sCur != null
                ? CompanyProfileStore.FromDocument(sCur)
                : CompanyProfileStore.Load(ims);
            // The tax checkbox label is "vat" under the AlgerianRules result and "tax" otherwise.
            sTvaOn.Text = SalesDocumentText.Get(
                CompanyProfileStore.AlgerianRules(ims, sReadOnly ? sCur : null) ? "vat" : "tax");
            SalesDocumentsUpdateTotals();
            // The legacy registration labels and fields are hidden and taken out of the tab order
            // on every refresh. They are still read and written through the registration dialog.
            foreach (Control legacy in sLegacyRegistrationLabels) legacy.Visible = false;
            foreach (Control legacy in new Control[] { sNif, sNis, sRc, sAi })
            {
                legacy.Visible = false;
                legacy.TabStop = false;
            }
            CustomerQuoteRefreshAction();
            RefreshSalesShare();
            SalesDocumentsLayoutActions();
        }

        void SalesDocumentsEditRegistration()
        {
            // Needs a current document and sales read rights. A read-only or non-writable state
            // still opens the dialog, but only for viewing.
            if (sCur == null || !PlanAccess.Has("sales")
                || !EmployeeAccess.Has("sales.read")) return;
            // The draft, the trimmed customer name and the country are captured when the dialog
            // opens. Save refuses to write if any of them has changed since.
            ImsDoc draft = sCur;
            string customer = sCustomer.Text.Trim();
            string country = SalesDocumentsCountry();
            // writable is fixed when the dialog opens. Later access changes can only narrow
            // editing, never widen it beyond this value.
            bool writable = !sReadOnly && EmployeeAccess.Has("sales.write")
                && EmployeeAccess.Has("data.write") && ims.Loaded && !ims.ReadOnly;
            using (var dialog = new Form())
            {
                dialog.Name = "salesCustomerRegistrationDialog";
                dialog.Text = SalesDocumentText.Get("registrationTitle");
                dialog.Width = 820; dialog.Height = 540; dialog.MinimumSize = new Size(650, 420);
                dialog.StartPosition = FormStartPosition.CenterParent; dialog.Font = Font;
                dialog.BackColor = Color.FromArgb(245, 242, 234);
                // The grid is filled from the current registration JSON together with the legacy
                // field values for the captured country.
                var grid = PartyRegistrationUi.BuildGrid("salesRegistrationFields",
                    PartyRegistration.Fields(country, sRegistrationJson, sNif.Text, sNis.Text, sRc.Text, sAi.Text),
                    writable);
                var actions = PartyRegistrationUi.BuildActions(grid);
                var bottom = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 44,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(6)
                };
                // Without write access the only button is labelled Close.
                var cancel = new Button
                {
                    Text = L.T(writable ? "btnCancel" : "btnClose"),
                    AutoSize = true,
                    DialogResult = DialogResult.Cancel
                };
                bottom.Controls.Add(cancel);
                Button save = null;
                if (writable)
                {
                    save = new Button { Text = L.T("btnSave"), AutoSize = true };
                    bottom.Controls.Add(save);
                    save.Click += (_, __) => {
                    try
                    {
                        PlanAccess.Require("sales");
                        EmployeeAccess.Require("sales.read");
                        EmployeeAccess.Require("sales.write");
                        EmployeeAccess.Require("data.write");
                        ims.Guard();
                        // Throws the read-only message if the editor state changed under the
                        // dialog. The catch reports it and leaves the dialog open.
                        if (sReadOnly || !ReferenceEquals(sCur, draft)
                            || draft.No != "" || customer != sCustomer.Text.Trim()
                            || country != SalesDocumentsCountry())
                            throw new InvalidOperationException(L.T("readOnly"));
                        // The grid values are merged into the registration JSON with the legacy
                        // fields. The legacy controls are then synced and the registration is read
                        // back into the editor.
                        sRegistrationJson = PartyRegistration.Save(
                            country,
                            sRegistrationJson,
                            PartyRegistrationUi.Read(grid),
                            sNif.Text,
                            sNis.Text,
                            sRc.Text,
                            sAi.Text);
                        sRegistrationCustomerName = customer;
                        SalesDocumentsSyncLegacy();
                        SalesDocumentsReadRegistration();
                        dialog.DialogResult = DialogResult.OK;
                        dialog.Close();
                    }
                    catch (Exception error) { Warn(error.Message); }
                    };
                }
                dialog.Controls.Add(grid);
                dialog.Controls.Add(actions);
                dialog.Controls.Add(bottom);
                dialog.CancelButton = cancel;
                Action access = () => {
                    // An already-enqueued access-change notification can run
                    // after Close; late delivery must neither rebind a disposed
                    // dialog nor reopen it.
                    if (dialog.IsDisposed) return;
                    bool allowed = PlanAccess.Has("sales")
                        && EmployeeAccess.Has("sales.read");
                    if (!allowed)
                    {
                        // Clears the grid before closing, so the data no longer sits in a control
                        // that may still be visible.
                        grid.AllowUserToAddRows = false;
                        grid.Rows.Clear();
                        dialog.DialogResult = DialogResult.Cancel;
                        dialog.Close();
                        return;
                    }
                    // Editing needs the writable state captured at open and the rights and store
                    // state at this moment. The grid, its action buttons and Save all follow this
                    // one flag.
                    bool editable = writable
                        && EmployeeAccess.Has("sales.write")
                        && EmployeeAccess.Has("data.write")
                        && ims.Loaded && !ims.ReadOnly;
                    grid.ReadOnly = !editable;
                    foreach (Control action in actions.Controls)
                        action.Enabled = editable;
                    if (save != null) save.Enabled = editable;
                };
                EventHandler accessChanged = (_, __) => {
                    // Ignores events before the handle exists or after disposal. Calls from
                    // another thread are queued with BeginInvoke, and those already on the UI
                    // thread run at once.
                    if (dialog.IsDisposed || !dialog.IsHandleCreated) return;
                    if (dialog.InvokeRequired) {
                        try { dialog.BeginInvoke(new System.Action(access)); }
                        catch (InvalidOperationException) { }
                    }
                    else access();
                };
                EmployeeAccess.Changed += accessChanged;
                PlanAccess.Changed += accessChanged;
                try
                {
                    // Applies access once before showing. If access was already lost, the dialog
                    // is closed and ShowDialog is skipped.
                    access();
                    if (!dialog.IsDisposed && PlanAccess.Has("sales")
                        && EmployeeAccess.Has("sales.read")) dialog.ShowDialog(this);
                }
                finally
                {
                    EmployeeAccess.Changed -= accessChanged;
                    PlanAccess.Changed -= accessChanged;
                }
            }
        }

        void SalesDocumentsCopyDraft()
        {
            // Copies a picked document, or the opened one in read-only mode. The user must also
            // agree to discard the current draft.
            var source = PickedDoc() ?? (sReadOnly ? sCur : null);
            if (source == null || !ConfirmDiscardDraft()) return;
            try
            {
                PlanAccess.Require("sales");
                EmployeeAccess.Require("sales.read");
                EmployeeAccess.Require("sales.write");
                ims.Guard();
                // CopyDraft builds a new draft dated today from the source. It is loaded as an
                // editable, unnumbered document, and the title, lines and actions are refreshed
                // before the user is asked to review it.
                var copy = SalesDocumentRules.CopyDraft(source, ImsStore.Today());
                LoadDoc(copy);
                sReadOnly = false;
                SetEditable(true);
                sDocTitle.Text = DocTitle();
                ShowLines();
                SalesDocumentsRefreshActions();
                Quiet.Box(SalesDocumentText.Get("draftReview"),
                    "Northwind Ledger");
            }
            catch (Exception e) { Warn(e.Message); }
        }
    }
}
