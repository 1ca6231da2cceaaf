/*
 * Keeps the shipment's origin, destination and named-place text boxes and the Incoterms edition
 * combo in step with the current shipment's route model, and offers pickers and a five-row route
 * editor dialog for the route points. RouteFromModel records the loaded texts as baselines under a
 * busy flag. RouteToModel later writes back only the texts that differ from those baselines, as
 * manual snapshots. The pickers and the dialog check write access, store chosen snapshots in the
 * route (and, for loading and discharge, in tracking), then call Touched, HeaderChanged and
 * UpdateRouteUi so labels, visibility and warnings refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor {
    public partial class MainForm : Form {
        /// <summary>
        /// Stores the trimmed texts as baselines so RouteToModel can tell user edits from loaded
        /// values. While lcRouteBusy is set, RouteToModel returns at once, so a write triggered by
        /// changing the edition combo here is skipped.
        /// </summary>
        void RouteFromModel() {
            if (lcCur == null) return;
            lcRouteBusy = true;
            try {
                lcRouteOriginLoaded = lcOrigin.Text.Trim(); lcRouteDestLoaded = lcDest.Text.Trim();
                lcRouteNamedLoaded = lcPlace.Text.Trim();
                if (lcEdition != null) {
                    string v = lcCur.IncotermsEdition ?? "";
                    // The stored edition is added to the items first so it can be selected even
                    // when it is not in the list; a null edition becomes an empty entry.
                    if (!lcEdition.Items.Contains(v)) lcEdition.Items.Add(v);
                    lcEdition.SelectedItem = v;
                }
            } finally { lcRouteBusy = false; }
            // Runs after the busy flag is cleared, even though the try block could have thrown.
            UpdateRouteUi();
        }
        void RouteToModel() {
            // Nothing is written once the shipment is received.
            if (lcCur == null || lcRouteBusy || lcCur.Status == "received") return;
            Shipment s = lcCur;
            string o = lcOrigin.Text.Trim(), d = lcDest.Text.Trim(), n = lcPlace.Text.Trim();
            // Dispatch is replaced only when the text moved off its baseline and no stored point
            // already carries that name. For example, after a picker sets "Lyon", the text box
            // also reads "Lyon", so the picked snapshot is kept rather than overwritten by a
            // manual "city" entry.
            if (o != lcRouteOriginLoaded && (s.Route == null || !LandedRoute.HasLocation(s.Route.Dispatch) || s.Route.Dispatch.Name != o)) {
                if (s.Route == null) s.Route = new ShipmentRoute();
                s.Route.Dispatch = LandedRoute.Manual(o, s.OriginCountry, "city"); }
            if (d != lcRouteDestLoaded && (s.Route == null || !LandedRoute.HasLocation(s.Route.FinalDelivery) || s.Route.FinalDelivery.Name != d)) {
                if (s.Route == null) s.Route = new ShipmentRoute();
                s.Route.FinalDelivery = LandedRoute.Manual(d, s.DestCountry, "city"); }
            // The named place uses NamedCountry and NamedKind, so under a sea-only term a typed
            // name is stored as a port.
            if (n != lcRouteNamedLoaded && (!LandedRoute.HasLocation(s.NamedLocation) || s.NamedLocation.Name != n)) s.NamedLocation = LandedRoute.Manual(n, NamedCountry(), NamedKind());
            if (lcEdition != null && lcEdition.SelectedItem != null) s.IncotermsEdition = (string)lcEdition.SelectedItem;
            // The baselines advance, so the next call compares against what was just written.
            lcRouteOriginLoaded = o; lcRouteDestLoaded = d; lcRouteNamedLoaded = n;
        }
        /// <summary>
        /// Reflects only the edition text shown on screen.
        /// </summary>
        string RouteScreenSignature() { return lcEdition != null ? lcEdition.Text : ""; }
        /// <summary>
        /// Joins the edition, the named place and the five route points with "|". A null shipment
        /// gives "", and a null route leaves the last part empty.
        /// </summary>
        static string RouteModelSignature(Shipment s) {
            if (s == null) return "";
            ShipmentRoute r = s.Route;
            return s.IncotermsEdition + "|" + LandedRoute.Signature(s.NamedLocation) + "|" +
                (r == null ? "" : string.Join("|", new string[] { LandedRoute.Signature(r.Dispatch), LandedRoute.Signature(r.Loading), LandedRoute.Signature(r.Discharge), LandedRoute.Signature(r.CustomsClearance), LandedRoute.Signature(r.FinalDelivery) })); }

        void UpdateRouteUi() {
            if (lcCur == null || lcLPlace == null) return;
            lcLPlace.Text = RouteText.NamedLabel(lcCur.Incoterm);
            bool sea = LandedRules.SeaOnly.Contains(lcCur.Incoterm);
            // && binds tighter than ||. The kind selector shows for any term that is not sea-only,
            // and for sea-only terms only when a kind is set that does not fit the term.
            lcPlaceKind.Visible = !sea || lcCur.PlaceKind != PlaceKind.Unspecified && !LandedRules.PlaceFits(lcCur.Incoterm, lcCur.PlaceKind);
            TaxProfile profile = LandedAssessment.Profile(lcCur, LandedCustomsRules.ProfileFor(lcCur));
            // The file fields appear when the tax profile has a per-file step; the resale field
            // appears when any step is conditioned on resale.
            lcLFiles.Visible = lcFiles.Visible = profile.Steps.Any(x => x.Kind == "perfile");
            lcResale.Visible = profile.Steps.Any(x => x.Condition == "resale");
            // The rest needs the route controls, which may not exist yet.
            if (lcRouteB == null) return;
            lcRouteB.Text = RouteText.T("route"); lcOriginPick.Text = lcDestPick.Text = lcNamedPick.Text = RouteText.T("choose");
            lcRouteLegend.Text = RouteText.T("legend");
            // Duplicate problems are dropped. An FOB sea shipment with tracked boxes also gets the
            // FCA advice.
            List<string> warnings = LandedRoute.Problems(lcCur).Distinct().ToList();
            if (lcCur.Incoterm == "FOB" && lcCur.Mode == TransportMode.Sea && lcCur.Tracking != null && lcCur.Tracking.Boxes.Count > 0) warnings.Add(RouteText.T("fcaAdvice"));
            lcRouteWarning.Text = string.Join("  ", warnings.ToArray()); lcRouteWarning.Visible = warnings.Count > 0;
            // Editing needs a writable store, a status other than received, and a data version no
            // higher than 4.
            bool canEdit = lcStore != null && lcStore.CanWrite && lcCur.Status != "received" && lcCur.Version <= 4;
            lcOriginPick.Enabled = lcDestPick.Enabled = lcNamedPick.Enabled = lcEdition.Enabled = canEdit;
            // Opening the route and its warning depends only on plan and employee access, not on
            // canEdit.
            lcRouteB.Enabled = lcRouteWarning.Enabled = PlanAccess.Has("landed") && EmployeeAccess.Has("landed.read");
            lcTip.SetToolTip(lcEdition, RouteText.T("edition"));
            if (tkPodCountry != null) lcTip.SetToolTip(tkPodCountry, RouteText.T("discharge") + " — " + RouteText.T("country"));
            RouteScreenLayout();
        }

        /// <summary>
        /// Applies the same store and version limits as UpdateRouteUi's canEdit, but warns with the
        /// reason. A null WriteProblem means the store is writable, and a missing store reports
        /// that it is not loaded.
        /// </summary>
        bool RouteCanEdit() {
            if (lcCur == null || Locked()) return false;
            string p = lcStore == null ? L.T("imsNotLoaded") : lcStore.WriteProblem();
            if (p != null) { Warn(p); return false; }
            if (lcCur.Version > 4) { Warn(L.T("lcErrNewer")); return false; }
            return true;
        }
        void PickHeaderLocation(bool destination) {
            if (!RouteCanEdit()) return;
            HeaderChanged();
            string country = destination ? lcCur.DestCountry : lcCur.OriginCountry;
            // The picker is seeded with the shipment's origin or destination country, the "city"
            // kind and the current text.
            using (ReferencePickerForm picker = new ReferencePickerForm(country, "city", destination ? lcDest.Text : lcOrigin.Text)) {
                // A cancel or an empty selection returns without changing the model.
                if (picker.ShowDialog(this) != DialogResult.OK || picker.SelectedLocation == null) return;
                if (lcCur.Route == null) lcCur.Route = new ShipmentRoute();
                // Setting the text box to the snapshot's name lets a later RouteToModel find a
                // matching name and keep the snapshot.
                if (destination) { lcCur.Route.FinalDelivery = LandedRoute.Snapshot(picker.SelectedLocation); lcDest.Text = picker.SelectedLocation.Name; }
                else { lcCur.Route.Dispatch = LandedRoute.Snapshot(picker.SelectedLocation); lcOrigin.Text = picker.SelectedLocation.Name; }
                Touched(); HeaderChanged(); UpdateRouteUi();
            }
        }
        /// <summary>
        /// Returns "port" for sea-only terms and "city" otherwise.
        /// </summary>
        string NamedKind() { return LandedRules.SeaOnly.Contains(lcCur.Incoterm) ? "port" : "city"; }
        string NamedCountry() {
            // For the origin-side terms, the loading point's country is used only when the kind is
            // "port" and that country is not blank; otherwise the origin country is used.
            if (new[] { "FOB", "FAS", "FCA", "EXW" }.Contains(lcCur.Incoterm)) return lcCur.Route != null && lcCur.Route.Loading != null && !string.IsNullOrWhiteSpace(lcCur.Route.Loading.Country) && NamedKind() == "port" ? lcCur.Route.Loading.Country : lcCur.OriginCountry;
            // Other terms use the discharge country for ports and the destination country for
            // cities.
            return NamedKind() == "port" ? LandedRoute.DischargeCountry(lcCur) : lcCur.DestCountry;
        }
        void PickNamedLocation() {
            if (!RouteCanEdit()) return;
            HeaderChanged();
            using (ReferencePickerForm picker = new ReferencePickerForm(NamedCountry(), NamedKind(), lcPlace.Text)) {
                if (picker.ShowDialog(this) != DialogResult.OK || picker.SelectedLocation == null) return;
                LocationReference chosen = picker.SelectedLocation;
                lcCur.NamedLocation = LandedRoute.Snapshot(chosen);
                lcPlace.Text = chosen.Name;
                // FOB/FAS map to the origin terminal, CFR/CIF to the destination terminal and EXW
                // to the seller's premises. Any other term keeps the current kind.
                PlaceKind kind = lcCur.Incoterm == "FOB" || lcCur.Incoterm == "FAS" ? PlaceKind.OriginTerminal : lcCur.Incoterm == "CFR" || lcCur.Incoterm == "CIF" ? PlaceKind.DestTerminal : lcCur.Incoterm == "EXW" ? PlaceKind.SellerPremises : lcCur.PlaceKind;
                // The enum's integer value is used as the index, so the combo items must follow
                // the enum order.
                lcPlaceKind.SelectedIndex = (int)kind; Touched(); HeaderChanged(); UpdateRouteUi();
            }
        }

        void ShowRouteDialog() {
            if (lcCur == null || !PlanAccess.Has("landed") || !EmployeeAccess.Has("landed.read")) return;
            bool canEdit = lcStore != null && lcStore.CanWrite && lcCur.Status != "received" && lcCur.Version <= 4;
            // When editable, pending header and tracking screen values are applied first so the
            // dialog reads current data.
            if (canEdit) { HeaderChanged(); TrackFromScreen(); }
            // A missing route is shown as an empty one and is attached to the shipment only on
            // save.
            ShipmentRoute route = lcCur.Route ?? new ShipmentRoute();
            using (Form dlg = new Form { Text = RouteText.T("route"), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, MinimumSize = new Size(740, 460), Size = new Size(MainForm.ReadableLegacyWidth, 530), Font = new Font("Tahoma", 9), Padding = new Padding(10), MinimizeBox = false, MaximizeBox = false }) {
                TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 7, AutoScroll = true };
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                Label hint = new Label { Text = RouteText.T("routeHint"), AutoSize = true, MaximumSize = new Size(820, 0), Margin = new Padding(0, 0, 0, 12) };
                panel.Controls.Add(hint, 0, 0); panel.SetColumnSpan(hint, 5);
                List<RouteEditorRow> rows = new List<RouteEditorRow>();
                ShipTracking track = lcCur.Tracking ?? new ShipTracking();
                // Loading and discharge rows pick airports for air, ports for sea or multimodal,
                // and cities otherwise; the other three rows are always cities.
                string point = lcCur.Mode == TransportMode.Air ? "airport" : lcCur.Mode == TransportMode.Sea || lcCur.Mode == TransportMode.Multimodal ? "port" : "city";
                // Loading and discharge prefer the tracking locations whenever those carry a
                // location.
                LocationSnapshot[] points = new[] { route.Dispatch, LandedRoute.HasLocation(track.LoadingLocation) ? track.LoadingLocation : route.Loading,
                    LandedRoute.HasLocation(track.DischargeLocation) ? track.DischargeLocation : route.Discharge, route.CustomsClearance, route.FinalDelivery };
                // Names shown when a point has no location; customs has no fallback name.
                string[] fallback = new[] { lcCur.OriginPlace, track.Pol, track.Pod, "", lcCur.DestPlace };
                // Loading takes the point's own country when it is non-empty, otherwise the origin
                // country.
                string[] fallbackCountry = new[] { lcCur.OriginCountry, points[1] != null && points[1].Country != "" ? points[1].Country : lcCur.OriginCountry, LandedRoute.DischargeCountry(lcCur), LandedRoute.CustomsCountry(lcCur), lcCur.DestCountry };
                string[] labels = new[] { "dispatch", "loading", "discharge", "customs", "delivery" };
                for (int i = 0; i < 5; i++) {
                    LocationSnapshot p = points[i];
                    RouteEditorRow row = new RouteEditorRow { Point = p, Kind = i == 1 || i == 2 ? point : "city" };
                    row.Country = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 280, Enabled = canEdit };
                    row.Country.Items.AddRange(CountryItems().ToArray()); SelectCountry(row.Country, fallbackCountry[i]);
                    row.Name = new TextBox { Width = 280, MinimumSize = new Size(180, 22), Text = LandedRoute.HasLocation(p) ? p.Name : fallback[i], ReadOnly = !canEdit };
                    row.Warning = TextAccessController.Content(new Label { AutoSize = true, ForeColor = Color.SaddleBrown, MaximumSize = new Size(500, 0), Margin = new Padding(0, 4, 0, 6) });
                    FlowLayoutPanel content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
                    content.Controls.Add(row.Name); content.Controls.Add(row.Warning);
                    // Keeps the name box and the warning as wide as the column, never narrower
                    // than 180 pixels.
                    content.Resize += delegate { int width = Math.Max(180, content.ClientSize.Width - 6); row.Name.Width = width; row.Warning.MaximumSize = new Size(width, 0); };
                    Button choose = new Button { Text = RouteText.T("choose"), AutoSize = true, Enabled = canEdit }, clear = new Button { Text = RouteText.T("clear"), AutoSize = true, Enabled = canEdit };
                    // Shows a mismatch only when the point has a location and its country differs
                    // from the row's combo.
                    Action review = delegate { row.Warning.Text = !LandedRoute.HasLocation(row.Point) || row.Point.Country == (CountryOf(row.Country) ?? "") ? "" : RouteText.T("countryMismatch"); };
                    row.Country.SelectedIndexChanged += delegate { review(); }; review();
                    choose.Click += delegate {
                        using (ReferencePickerForm picker = new ReferencePickerForm(CountryOf(row.Country) ?? "", row.Kind, row.Name.Text)) {
                            if (picker.ShowDialog(dlg) != DialogResult.OK || picker.SelectedLocation == null) return;
                            row.Point = LandedRoute.Snapshot(picker.SelectedLocation); row.Name.Text = row.Point.Name; review();
                        }
                    };
                    // Clearing leaves an empty snapshot, which the save step turns into a manual
                    // entry from the (empty) name.
                    clear.Click += delegate { row.Point = new LocationSnapshot(); row.Name.Text = ""; review(); };
                    panel.Controls.Add(new Label { Text = RouteText.T(labels[i]), AutoSize = true, Margin = new Padding(0, 5, 8, 0) }, 0, i + 1);
                    panel.Controls.Add(row.Country, 1, i + 1); panel.Controls.Add(content, 2, i + 1);
                    panel.Controls.Add(choose, 3, i + 1); panel.Controls.Add(clear, 4, i + 1); rows.Add(row);
                }
                FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                Button cancel = new Button { Text = RouteText.T(canEdit ? "cancel" : "close"), AutoSize = true, DialogResult = DialogResult.Cancel },
                    save = new Button { Text = RouteText.T("save"), AutoSize = true, DialogResult = DialogResult.OK, Enabled = canEdit };
                buttons.Controls.Add(cancel); buttons.Controls.Add(save);
                panel.Controls.Add(buttons, 0, 6); panel.SetColumnSpan(buttons, 5); dlg.Controls.Add(panel);
                dlg.CancelButton = cancel; dlg.AcceptButton = save;
                // Cancel, or a read-only dialog, leaves the model untouched.
                if (dlg.ShowDialog(this) != DialogResult.OK || !canEdit) return;
                for (int i = 0; i < rows.Count; i++) { RouteEditorRow row = rows[i]; string name = row.Name.Text.Trim();
                    // A row whose name was typed over, or that never had a location, becomes a
                    // manual entry with the combo's country and the row kind. A picked point whose
                    // name still matches is kept.
                    if (!LandedRoute.HasLocation(row.Point) || row.Point.Name != name) row.Point = LandedRoute.Manual(name, CountryOf(row.Country) ?? "", row.Kind); }
                if (lcCur.Route == null) lcCur.Route = new ShipmentRoute();
                ShipmentRoute target = lcCur.Route; target.Dispatch = rows[0].Point; target.Loading = rows[1].Point; target.Discharge = rows[2].Point;
                target.CustomsClearance = rows[3].Point; target.FinalDelivery = rows[4].Point;
                // The header's origin and destination take their country and text from the first
                // and last rows.
                SelectCountry(lcOriginC, CountryOf(rows[0].Country) ?? ""); lcOrigin.Text = rows[0].Name.Text.Trim();
                SelectCountry(lcDestC, CountryOf(rows[4].Country) ?? ""); lcDest.Text = rows[4].Name.Text.Trim();
                if (lcCur.Tracking == null) lcCur.Tracking = new ShipTracking();
                ShipTracking vesselData = lcCur.Tracking;
                // Loading and discharge are mirrored into tracking, with the discharge country
                // taken from its row.
                vesselData.LoadingLocation = target.Loading; vesselData.DischargeLocation = target.Discharge; vesselData.DischargeCountry = CountryOf(rows[2].Country) ?? "";
                // Pol and Pod use the stored key and fall back to the typed name when the key is
                // empty.
                vesselData.Pol = LandedRoute.StoredKey(target.Loading); if (vesselData.Pol == "") vesselData.Pol = rows[1].Name.Text.Trim();
                vesselData.Pod = LandedRoute.StoredKey(target.Discharge); if (vesselData.Pod == "") vesselData.Pod = rows[2].Name.Text.Trim();
                // RouteFromModel runs last, resetting the baselines to the new texts so
                // RouteToModel does not rewrite these points as manual.
                TrackChanged(vesselData); Touched(); HeaderChanged(); ShowTracking(); RouteFromModel();
            }
        }

        /// <summary>
        /// Any exception, including one from RequireLandedWrite, is shown as a warning. Only draft
        /// shipments without a reviewed receipt can be edited.
        /// </summary>
        void EditTaxSchedule() {
            try {
                RequireLandedWrite();
                if (lcCur == null || Locked() || lcCur.Status != "draft" || ReviewedReceiptExists()) return;
                HeaderChanged(); Shipment owner = lcCur;
                using (TaxScheduleEditor editor = new TaxScheduleEditor(lcStore, LandedRoute.CustomsCountry(owner), owner.CustomsCurrency, UserTaxSchedule.Applied(owner))) {
                    // The reference check and the receipt check run again after the dialog closes,
                    // since the current shipment or its receipts may have changed while it was
                    // open.
                    if (editor.ShowDialog(this) != DialogResult.OK || (object)owner != lcCur || ReviewedReceiptExists()) return;
                    // The screen is reloaded so it shows the applied schedule.
                    lcStore.ApplyTaxSchedule(owner, editor.Chosen); LoadShipmentIntoScreen();
                }
            } catch (Exception err) { Warn(err.Message); }
        }

        /// <summary>
        /// A top-docked bar that wraps its buttons and grows or shrinks to fit them.
        /// </summary>
        static FlowLayoutPanel LcBar() {
            return new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true, Margin = new Padding(0), Padding = new Padding(2) };
        }
        /// <summary>
        /// Adds a sized button to the bar and returns it, so the caller can set its text and
        /// handlers.
        /// </summary>
        static Button LcBtn(FlowLayoutPanel f) {
            Button b = new Button { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(50, 25), Margin = new Padding(2, 2, 2, 0) };
            f.Controls.Add(b);
            return b;
        }
    }
}
