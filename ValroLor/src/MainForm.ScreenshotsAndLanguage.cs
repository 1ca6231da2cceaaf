/*
 * Drives the main window through a scripted demo that saves screenshots and printable pages, and
 * refreshes window texts, fonts and sizes when the display language changes. The part search reads
 * the finder box and routes to the catalogue finder, the DeutzSelected search, a CPL lookup, or
 * the number and word searches. The CPL and number or word routes end by showing the first hit
 * through Show, which records curPart. StatusText picks the status line from the same finder
 * state. A language change re-runs the searches and then restores the part and view shown before,
 * because the searches move that selection themselves.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Walks the finder, machine, list, inventory, sales, reports, landed-cost and transit
        /// screens in a fixed order and saves one PNG per view, named ShotFile plus a suffix. Each
        /// step sets up the controls the next shot relies on. Everything after the list shot runs
        /// inside one try, so a failure there is written to a text file instead of stopping the
        /// program. The window is closed at the end either way.
        /// </summary>
        void TakeShots()
        {
            // Captures the whole form at its current size; the target folder is created first so a
            // fresh output path works.
            Action<string> shot = f =>
            {
                // Lets pending paint and layout messages run, so the bitmap shows the state set
                // just before the call.
                Application.DoEvents();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(f)));
                using (Bitmap bmp = new Bitmap(Width, Height))
                { DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height)); bmp.Save(f, System.Drawing.Imaging.ImageFormat.Png); }
            };

            partBox.Text = ShotPart; RunPartSearch();
            shot(ShotFile + "-part.png");
            tabs.SelectedIndex = 1; PlaceSplitter();
            // Picks the first machine whose cleaned model contains the cleaned ShotMachine text
            // and has a non-empty Family.
            Machine m = data.Machines.FirstOrDefault(z => Data.Clean(z.Model).Contains(Data.Clean(ShotMachine)) && z.Family != "");
            if (m != null)
            {
                // FindIndex gives -1 when no make matches, which leaves the make box with no
                // selection.
                makeBox.SelectedIndex = makeKeys.FindIndex(k => string.Equals(k, m.Make, StringComparison.OrdinalIgnoreCase));
                // An unknown or null type falls back to the first entry, not to an empty
                // selection.
                typeBox.SelectedIndex = Math.Max(0, typeKeys.IndexOf(m.Type ?? ""));
                int mi = modelBox.Items.IndexOf(m.ModelFamily); if (mi >= 0) modelBox.SelectedIndex = mi;
            }
            int[] cats;
            if (curMachine != null) data.Family.TryGetValue(curMachine.Family, out cats);
            machPartBox.Text = ShotMachPart; RunMachinePartSearch();
            // Selects the first matching part row and shows its details so the shot has a filled
            // detail pane.
            if (machPartHits.Count > 0) { machParts.Items[0].Selected = true; Show(machPartHits[0]); }
            shot(ShotFile + "-machine.png");

            // IndexOf gives -1 if "bearings" is absent from the category codes; the search box is
            // cleared so only the category filters the list.
            curCat = data.CatCode.ToList().IndexOf("bearings"); machPartBox.Text = ""; FillCategories(); RunMachinePartSearch();
            shot(ShotFile + "-category.png");

            // Looks for a machine in a family starting with "K19" that has a model token "QSK19"
            // and a non-empty type, to demonstrate plate-based fitting.
            Machine e = data.Machines.FirstOrDefault(z => z.Family.StartsWith("K19") && z.Models.Any(x => x.Tok == "QSK19") && z.Type != "");
            if (e != null)
            {
                makeBox.SelectedIndex = makeKeys.FindIndex(k => string.Equals(k, e.Make, StringComparison.OrdinalIgnoreCase));
                typeBox.SelectedIndex = Math.Max(0, typeKeys.IndexOf(e.Type ?? ""));
                int mi = modelBox.Items.IndexOf(e.ModelFamily); if (mi >= 0) modelBox.SelectedIndex = mi;
                // Relies on engList rows being in the same order as engHits.
                int p = engHits.IndexOf(e); if (p >= 0) engList.Items[p].Selected = true;
                // Serial and CPL values are entered and RecomputeFit runs before the parts search,
                // so the pistons list reflects the plate fit.
                esnBox.Text = "37210353"; cplBox.Text = "2559";
                RecomputeFit();
                curCat = data.CatCode.ToList().IndexOf("pistons"); FillCategories(); RunMachinePartSearch();
                if (machPartHits.Count > 0) { machParts.Items[0].Selected = true; Show(machPartHits[0]); }
                shot(ShotFile + "-plate.png");
                // Clears the plate fields so later screens do not inherit this fit.
                esnBox.Text = ""; cplBox.Text = "";
            }

            tabs.SelectedIndex = 2; PlaceSplitter();
            // Mixes tab-separated quantities, a prefixed number and a number that may not exist,
            // so the list view shows several result kinds.
            listBox.Text = "3978818\r\n3939859\tqty 4\r\nLF670\r\nFP-3803919\r\n12345678\r\n3021966";
            RunListLookup();
            if (listView.Items.Count > 0) listView.Items[0].Selected = true;
            shot(ShotFile + "-list.png");

            try
            {
                // A reproducible, simulated inventory for documentation.
                ims.Settings["capital"] = "100 000,00 DA (démo)"; ims.SaveSettings();
                // The returned item is reused below for a stock receipt, an invoice line and a
                // shipment line.
                var eg = ims.AddItem("Cummins", "3978818", "BEARING,MAIN", "A-12", 5200, 10, 20, 3000, "Demo supplier", true, "main", "");
                ims.AddItem("Cummins", "3939859", "BEARING,CONNECTING ROD", "A-13", 4100, 6, 4, 2500, "Demo supplier", true, "main", "");
                ims.AddItem("Fleetguard", "LF9325", "LUBE FILTER", "F-01", 2900, 10, 40, 1700, "Demo supplier", true, "main", "");
                ims.AddItem("Cummins", "3801708", "WATER PUMP", "C-07", 38000, 1, 0, 0, "", false, "main", "");
                // Receives 10 units of that first item at 3600 each, giving the history view a
                // movement besides the initial stock.
                ims.Receive(eg.Id, 10, 3600, "Demo supplier", "SUP-2026-18", "", "IN", "main");
                var doc = new ImsDoc
                {
                    Type = "FAC",
                    Date = ImsStore.Today(),
                    CustName = "SARL Travaux Publics Demo",
                    CustAddress = "Zone industrielle, Rouiba",
                    CustPro = true,
                    CustActivity = "SARL - travaux publics",
                    CustNif = "000000000000000",
                    CustNis = "000000000000000",
                    CustRc = "16/00-0000000B00",
                    TvaRate = 19,
                    Payment = "CASH"
                };
                doc.Lines.Add(new ImsLine { ItemId = eg.Id, Number = eg.Number, Name = eg.Name, Qty = 6, Price = 5200 });
                // Validating the invoice for 6 units changes stock, so AfterStockChange refreshes
                // dependent views before the inventory shot.
                ims.Validate(doc);
                AfterStockChange();

                mainTabs.SelectedTab = pgInv; RefreshInventory();
                if (invList.Items.Count > 0) { invList.Items[0].Selected = true; InvMode("history"); }
                shot(ShotFile + "-inventory.png");

                // invShown is indexed in step with the invList rows, so the found index selects
                // the same item in the list.
                int cpi = invShown.FindIndex(x => x.Number == "3978818");
                if (cpi >= 0)
                {
                    invList.SelectedItems.Clear(); invList.Items[cpi].Selected = true;
                    InvMode("history");
                    shot(ShotFile + "-inv-history.png");
                }
                InvMode("add");
                fCat.Text = "LF670";
                shot(ShotFile + "-inv-add.png");
                // The receive and edit shots need a third row; with fewer items they are skipped.
                if (invList.Items.Count > 2)
                {
                    invList.SelectedItems.Clear(); invList.Items[2].Selected = true; InvMode("receive");
                    shot(ShotFile + "-inv-receive.png");
                    InvMode("edit");
                    shot(ShotFile + "-inv-edit.png");
                }

                mainTabs.SelectedTab = pgSales; RefreshDocs();
                LoadDoc(doc);
                shot(ShotFile + "-sales.png");
                // The printable forms of this same demo document (Discrétion mode off / on).
                File.Copy(ImsPrint.Write(ims, doc, false), ShotFile + "-invoice.html", true);
                File.Copy(ImsPrint.Write(ims, doc, true), ShotFile + "-bl.html", true);
                mainTabs.SelectedTab = pgRep; RefreshReports();
                shot(ShotFile + "-reports.png");
                ShotClients(shot);

                mainTabs.SelectedTab = pgFinder;
                partBox.Text = "3978818"; tabs.SelectedIndex = 0; RunPartSearch();
                shot(ShotFile + "-finder-stock.png");

                // Landed cost: a small demo shipment.
                mainTabs.SelectedTab = pgTransit; RefreshTransit();
                shot(ShotFile + "-transit-empty.png");

                // NewShipment sets lcCur, which is then filled in place so the screen and the
                // saved shipment share one object.
                mainTabs.SelectedTab = pgLanded; NewShipment();
                var sh = lcCur;
                sh.Name = "Demo container"; sh.Supplier = "Demo supplier";
                sh.NamedPlace = "Shanghai"; sh.PlaceKind = PlaceKind.OriginTerminal;
                sh.OriginCountry = "CN"; sh.OriginPlace = "Shanghai"; sh.DestPlace = "Alger";
                sh.InvoiceFx = new FxRate { From = "USD", To = "DZD", Rate = 134.5m, Date = ImsStore.Today(), Source = "demo" };
                // The customs rate can differ - the duty evidence shows the difference.
                sh.CustomsRates.Add(new FxRate { From = "USD", To = "DZD", Rate = 134.62m, Date = ImsStore.Today(), Source = "demo customs rate" });
                // Only this line carries ItemId, linking the shipment back to the inventory item
                // created above.
                sh.Lines.Add(new ShipLine { Id = "P1", ItemId = eg.Id, Brand = "Cummins", Number = "3978818",
                    Name = "BEARING,MAIN (set)", Qty = 500, UnitPrice = 12.5m, WeightKg = 400, Cbm = 1.2m,
                    Hs6 = "848330", NationalCode = "8483302200", DutyRate = 15, DutyConfirmed = true, SellPrice = 3200 });
                sh.Lines.Add(new ShipLine { Id = "P2", Brand = "Cummins", Number = "4983836", Name = "PUMP,LUBRICATING OIL",
                    Qty = 100, UnitPrice = 85, WeightKg = 650, Cbm = 1.5m,
                    Hs6 = "841330", DutyRate = 15, DutyConfirmed = true, SellPrice = 19000 });
                // Deliberately unconfirmed - shows the "est." warning.
                sh.Lines.Add(new ShipLine { Id = "P3", Brand = "Cummins", Number = "3802560", Name = "PISTON,ENGINE",
                    Qty = 200, UnitPrice = 42, WeightKg = 520, Cbm = 1.1m,
                    Hs6 = "840999", DutyRate = 5, DutyConfirmed = false });
                sh.Lines.Add(new ShipLine { Id = "P4", Brand = "Cummins", Number = "3929037", Name = "CRANKSHAFT",
                    Qty = 50, UnitPrice = 610, WeightKg = 4250, Cbm = 4.0m,
                    Hs6 = "848310", DutyRate = 15, DutyConfirmed = true });
                // Sets one expense by type: Estimate is always set and Actual only when actual is
                // true. First throws if the shipment has no expense of that type, which ends the
                // sequence in the catch below. USD expenses also get a rate of 134.5.
                Action<string, decimal, bool> est = (type, amount, actual) =>
                {
                    var q = sh.Expenses.First(x => x.Type == type); q.Estimate = amount; if (actual) q.Actual = amount;
                    if (q.Currency == "USD") q.Fx = new FxRate { From = "USD", To = "DZD", Rate = 134.5m, Date = ImsStore.Today(), Source = "demo" };
                };
                est("MAIN_FREIGHT", 8000, false);
                // Main freight is split over the lines by weight rather than the default basis.
                sh.Expenses.First(x => x.Type == "MAIN_FREIGHT").Alloc = AllocBasis.Weight;
                est("CARGO_INSURANCE", 900, true);
                est("DEST_TERMINAL_HANDLING", 180000, false);
                est("IMPORT_CLEARANCE", 60000, true);
                est("ONCARRIAGE", 45000, false);

                ShotTrackingDemo(sh);
                // Marks the loaded shipment as saved and jumps to the main carriage stage so the
                // shot shows no unsaved state.
                LoadShipmentIntoScreen(); MarkSaved(); RefreshShipmentList(sh.Id); lcStage = Stage.MainCarriage; ShowStage();
                shot(ShotFile + "-landed.png");
                // Each entry is an incoterm and a PlaceKind name separated by a space. The final
                // empty entry restores FOB at the origin terminal without a shot, so later views
                // use that term.
                foreach (string rt in new[] { "FAS OriginTerminal", "FOB OriginTerminal", "EXW SellerPremises",
                    "DAP BuyerPremises", "DPU DestTerminal", "" })
                {
                    var p = (rt == "" ? "FOB OriginTerminal" : rt).Split(' ');
                    // Enum.Parse throws if the second word is not a PlaceKind member, which would
                    // end the sequence in the catch.
                    sh.Incoterm = p[0]; sh.PlaceKind = (PlaceKind)Enum.Parse(typeof(PlaceKind), p[1]);
                    LoadShipmentIntoScreen(); MarkSaved(); lcStage = Stage.MainCarriage; ShowStage();
                    if (rt != "") shot(ShotFile + "-landed-risk-" + p[0] + ".png");
                }
                lcTabs.SelectedTab = lcTabLines; shot(ShotFile + "-landed-products.png");
                lcTabs.SelectedTab = lcTabTax; shot(ShotFile + "-landed-taxes.png");
                lcTabs.SelectedTab = lcTabTrack;
                // A received base stage with a managed trip after it, so the
                // picture can show the base locked next to movable rows.
                tkSteps.CurrentCell = tkSteps.Rows[4].Cells[0];
                shot(ShotFile + "-landed-tracking.png");
                // A large offset scrolls the panel to its end, since WinForms limits the scroll
                // position to the scrollable range.
                lcTabTrack.AutoScrollPosition = new Point(0, 2000); shot(ShotFile + "-landed-tracking-free.png");
                // At the 1024 px minimum width, scrolled to the top and to the end.
                lcTabTrack.AutoScrollPosition = new Point(0, 0);
                // Keeps the current size, shrinks to 1024 by 740, and lets layout run before
                // scrolling.
                Size sz0 = Size; Size = new Size(1024, 740); Application.DoEvents();
                // Reset again after the resize, because the resize can move the scroll position.
                lcTabTrack.AutoScrollPosition = new Point(0, 0);
                shot(ShotFile + "-landed-tracking-1024.png");
                lcTabTrack.AutoScrollPosition = new Point(0, 2000);
                shot(ShotFile + "-landed-tracking-1024-end.png");
                lcTabTrack.AutoScrollPosition = new Point(0, 0);
                // Restores the saved size and lets the layout settle before the next screen.
                Size = sz0; Application.DoEvents();

                // /transit · Active shipments, before the quick paste rebuilds the view.
                mainTabs.SelectedTab = pgTransit; RefreshTransit();
                if (trList.Items.Count > 0) trList.Items[0].Selected = true;
                shot(ShotFile + "-transit.png");
                // All shipments including the done ones, then a quick paste.
                trShowDone.Checked = true; shot(ShotFile + "-transit-all.png"); trShowDone.Checked = false;
                // QuickTrackRun parses the pasted text and rebuilds the transit view, which is why
                // the active list was shot first.
                trQuick.Text = "MSKU 123456 5"; QuickTrackRun(); shot(ShotFile + "-transit-quick.png");
                // The transit list at the 1024 px minimum width.
                Size szw = Size; Size = new Size(1024, 740); shot(ShotFile + "-w1024.png");
                Size = szw; Application.DoEvents();
                // Several trackings in one paste (comma-separated).
                trQuick.Text = "MSKU 123456 5, CSQU 305438 3"; QuickTrackRun();
                shot(ShotFile + "-transit-quick-several.png");

                // Destination country Mexico.
                mainTabs.SelectedTab = pgLanded; lcTabs.SelectedTab = lcTabExp;
                // HeaderChanged is called by hand after the country is set in code, so dependent
                // values are recomputed for the shot.
                SelectCountry(lcDestC, "MX"); HeaderChanged();
                shot(ShotFile + "-landed-mx.png");
                // Pallet building, standalone, as a modeless window.
                PalWindow.Shot(this, ims.Folder, ShotFile + "-pallet.png");
                // The route map (/map)
                PalMapForm.Shot(ShotFile, this);
            }
            catch (Exception ex) { File.WriteAllText(ShotFile + "-ims-error.txt", ex.ToString()); }

            // Runs after success or after a logged error, so a screenshot run always ends the
            // program.
            Close();
        }

        /// <summary>
        /// Returns the first match in priority order: the trial missing-parts message, the
        /// catalogue finder summary, the deutzSummary text, the no-data text, and finally the
        /// legacy load counts.
        /// </summary>
        string StatusText()
        {
            if (TrialCatalogue.IsActive && !CatalogueFinderSelected
                && data != null && data.Number.Length == 0)
                return TrialCatalogue.MissingParts;
            if (consistentFinderReady && CatalogueFinderSelected
                && FinderReadAllowed && finderCatalogSession != null)
            {
                // The session is held in a local, and after reading the counts the code checks
                // again that reads are allowed and that the field still points to the same
                // session. Otherwise the text falls through to the next case.
                var session = finderCatalogSession;
                int references = session.ReferenceCount;
                int comparisons = session.ComparisonCount;
                if (FinderReadAllowed
                    && ReferenceEquals(session, finderCatalogSession))
                    return ConsistentFinderText.F("summary", finderCurrentBrand,
                                                 references, comparisons);
            }
            if (DeutzSelected && deutzSummary != null)
                return "DEUTZ · " + deutzSummary.Text;
            if (data == null) return L.T("nodata");
            // Counts use N0 and the load time uses one decimal in the display culture; for example
            // 12345 parts loaded in 2.34 seconds become "12,345" and "2.3" in a culture using
            // comma grouping.
            string legacyLoaded = L.F("loaded", data.Number.Length.ToString("N0", L.DisplayCulture),
                                 data.LA.Length.ToString("N0", L.DisplayCulture), data.Machines.Count.ToString("N0", L.DisplayCulture),
                                 data.LoadSeconds.ToString("0.0", L.DisplayCulture));
            // The stock suffix is added only when at least one stock row is loaded.
            return legacyLoaded + (data.Stock.Count > 0
                ? "  -  " + L.F("stockLoaded", data.Stock.Count.ToString("N0", L.DisplayCulture)) : "");
        }

        /// <summary>
        /// Results are cached in fontOk, both true and false. GDI+ gives back a different family
        /// when the requested one is missing, so a name mismatch means the font is absent; a
        /// constructor exception also counts as absent.
        /// </summary>
        static bool FontExists(string name)
        {
            bool b; if (fontOk.TryGetValue(name, out b)) return b;
            try { using (Font f = new Font(name, 9f)) b = string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { b = false; }
            fontOk[name] = b; return b;
        }
        static string UiFont()
        {
            // For language index 4 the two listed fonts are tried in order; any other language, or
            // neither font present, falls back to Tahoma.
            if (L.Cur == 4) { if (FontExists("Microsoft YaHei")) return "Microsoft YaHei"; if (FontExists("SimSun")) return "SimSun"; }
            return "Tahoma";
        }
        static string MonoFont()
        {
            // Same language test as UiFont, with a monospaced fallback so the details pane keeps
            // its column alignment.
            return L.Cur == 4 && FontExists("NSimSun") ? "NSimSun" : "Courier New";
        }

        void ApplyLanguage()
        {
            // Never touch labels or dropdowns while one of their handlers is running
            // (assigning text re-runs the changed event and loops).
            TabHold.ChangeLanguage(this, ApplyWindowLanguage);
        }
        void ApplyWindowLanguage()
        {
            // The BeginReadabilityLanguage call is paired with EndReadabilityLanguage in the
            // finally block, which also runs on the early returns further down.
            AdditionalUiLanguages.ApplyWindow(this);
            // Longer translated labels must not clip key controls  -  and, since the dynamic
            // width changes do not fire layout events that would fix it up afterwards, every
            // width change below is followed by an explicit repair pass.
            BeginReadabilityLanguage();
            try
            {
            // One font for the whole window: Tahoma 8 (default) for Latin, so Ω, smart
            // quotes, ", etc. never fall back to another font and look different;
            // YaHei/SimSun only for Chinese glyphs. The box/legend sizes come from the
            // font's actual height (a hard-coded 35 px clipped the 3 lines at 200%).
            this.SuspendLayout();
            string uf = UiFont();
            this.Font = new Font(uf, 9f);
            partBox.Font = new Font(uf, 12f);
            machPartBox.Font = new Font(uf, 11f);
            details.Font = new Font(MonoFont(), L.Cur == 4 ? 10f : 9f);
            legend.Font = new Font(uf, 7.5f);
            // Heights follow the real font height; for example a 14.5 px line gives ceil 15, so
            // machInfo becomes 3 × 15 + 8 = 53 px.
            int lineH = (int)Math.Ceiling(this.Font.GetHeight());
            machInfo.Height = lineH * 3 + 8;
            legend.Height = (int)Math.Ceiling(legend.Font.GetHeight()) * 4 + 6;

            // With an empty version string the title shows no version suffix.
            Text = L.T("title") + (version == "" ? "" : "  -  " + L.T("version") + " " + version);
            brandLabel.Text = L.T("brand");
            langLabel.Text = L.T("language");
            stockBtn.Text = L.T("btnStock");
            tp.Text = L.T("tabPart"); tm.Text = L.T("tabMachine"); tl.Text = L.T("tabList");
            hint1.Text = L.T("hintPart"); hint3.Text = L.T("orPart");
            // TrimEnd strips a trailing colon, space or full-width colon, so "or type:" appears as
            // "(or type)" after the step 3 label.
            RefreshFinderFirstStep(); lblStep1.Text = L.T("step1"); lblStep2.Text = L.T("step2"); lblStep3.Text = L.T("step3") + "  (" + L.T("orType").TrimEnd(':', ' ', '：') + ")";
            lblStep4.Text = L.T("step4"); lblStep5.Text = L.T("step5"); lblStep6.Text = L.T("step6");
            legend.Text = L.T("legendPlate") + L.T("legend");
            // Labels widened by the longer translation overlap their right-hand
            // controls: left-align them under their headings and grow any that is
            // still too narrow for its text (the top bar had the same bug).
            FitMachineSteps(); FitMachineLegend();
            shopBtn.Text = L.T("shopBtnShort");
            if (lcTip != null) lcTip.SetToolTip(shopBtn, L.T("shopBtn"));
            hintList.Text = L.T("hintList") + "  " + L.T("dropHint") + "  " + L.T("clickForAll");
            lookupBtn.Text = L.T("btnLookup"); copyBtn.Text = L.T("btnCopy"); openInvBtn.Text = L.T("btnOpenInvoice");
            saveXlsBtn.Text = L.T("btnSaveXlsx"); rfqBtn.Text = L.T("btnRfq"); sellerBtn.Text = L.T("btnSeller");
            docsBtn.Text = L.T("btnDocs");

            // Column headers (e.g. "KEIN TREFFER" was truncated to "KEIN ...").
            SetColumns(partList, "colBrand", "colNumber", "colName");
            SetColumns(engList, "colVersion", "colEngine", "colYears", "colEmissions");
            SetColumns(machParts, "colFit", "colNumber", "colName", "colEvidence", "colEquiv", "colStock");
            SetColumns(listView, "colLineNo", "colInput", "colBrand", "colNumber", "colName", "colLatest", "colXrefsSame", "colStock", "colQty");

            ApplyReviewedImportHeaders();
            LayoutTopBar();
            FitHint3(); FitHintList();
            ApplyFinderNoticeLanguage();
            this.ResumeLayout();
            // Setting plateWidth to -1 forces LayoutPlate to recompute; it runs after ResumeLayout
            // so it sees the new fonts and texts.
            plateWidth = -1; LayoutPlate();  // legend width depends on the language
            ApplyImsLanguage();
            ApplyHomeDashboardLanguage();
            ApplyTradeFairsLanguage();
            ApplyOpportunityLanguage();
            ApplyPurchasingLanguage();
            SupplierDeskLanguage();
            ApplyWarehouseLanguage();
            ApplyCurrencyLanguage();
            ApplyBusinessLanguage();
            ApplyDeutzLanguage();
            ApplyConsistentFinderLanguage();
            RefreshPartListImageButton();
            ApplyRelatedVariantLanguage();
            RefreshEmployeeWorkspaceAccess();
            ApplyPlanHeader();

            // In catalogue finder mode only the status line is refreshed; the legacy searches
            // below are not re-run.
            if (CatalogueFinderSelected)
            {
                status.Text = StatusText();
                return;
            }
            if (data == null) { status.Text = L.T("loading"); return; }

            status.Text = StatusText();
            // curPart and compactShown are saved first because RunPartSearch shows the first hit,
            // which overwrites both; they are restored after the searches.
            int p = curPart; bool compact = compactShown;
            RunPartSearch();
            if (typeBox.SelectedIndex >= 0) FillTypes();
            // The selected machine is held in a local so the same machine is selected again after
            // the engine list is refilled.
            Machine sel = curMachine;
            if (sel != null) { FillEngines(false); EngineSelected(sel); }
            else machInfo.Text = L.T("pickModel");
            // The list lookup is re-run only when the list has rows and no reviewed import results
            // are present.
            if (listView.Items.Count > 0 && reviewedImportResults == null) RunListLookup();
            if (p >= 0) { if (compact) ShowCompact(p); else Show(p); }
            }
            finally { EndReadabilityLanguage(); }
        }

        /// <summary>
        /// Stops at whichever is shorter, the keys or the columns; extra keys are ignored.
        /// </summary>
        static void SetColumns(ListView lv, params string[] keys)
        { for (int i = 0; i < keys.Length && i < lv.Columns.Count; i++) lv.Columns[i].Text = L.T(keys[i]); }

        /// <summary>
        /// widths needs at least cols entries. Columns start with empty headers and get their text
        /// later from SetColumns.
        /// </summary>
        ListView MakeList(int cols, int[] widths)
        {
            var lv = new SmoothList { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
            for (int i = 0; i < cols; i++) lv.Columns.Add("", widths[i]);
            return lv;
        }

        /// <summary>
        /// The guards run in order: reads allowed, no finder change in progress, then the catalogue
        /// finder and DeutzSelected modes take over completely. Only after that does the legacy
        /// data search run.
        /// </summary>
        void RunPartSearch()
        {
            ClearMissingFinderQuery();
            if (!FinderReadAllowed) return;
            if (finderChanging) return;
            if (consistentFinderReady && CatalogueFinderSelected)
            {
                RunCatalogueFinderSearch();
                return;
            }
            if (DeutzSelected)
            {
                RunDeutzSearch();
                return;
            }
            if (data == null) return;
            string q = partBox.Text.Trim();
            string wordQ = null;
            // When the trial gate refuses the query, the hits and the list are emptied and the
            // hint shows the pause text.
            if (!TrialLookupAllowed(q))
            {
                partHits.Clear();
                partList.Items.Clear();
                hint1.Text = TrialLookupPauseText();
                return;
            }
            partHits = new List<int>();
            // Matches "cpl" with an optional "#" and 2 to 5 digits, ignoring case and surrounding
            // spaces; "CPL #0812" gives the code "812" after leading zeros are stripped.
            var mcpl = Regex.Match(q, @"^\s*cpl\s*#?\s*(\d{2,5})\s*$", RegexOptions.IgnoreCase);
            if (mcpl.Success)
            {
                string cplq = mcpl.Groups[1].Value.TrimStart('0');
                partHits = data.Rank(data.PartsForCpl(cplq), "").Take(ContactListLimit).ToList();
                hint1.Text = L.F("cplSearch", cplq) + " (" + partHits.Count + ")  "
                             + data.CplInfo(cplq, "").Replace("\r\n", "  ");
                partList.BeginUpdate(); partList.Items.Clear();
                foreach (int i in partHits) partList.Items.Add(new ListViewItem(new string[] { data.Brand[i], data.Number[i], data.TrName(data.Name[i]) }));
                partList.EndUpdate();
                if (partHits.Count > 0) Show(partHits[0]);
                else { curPart = -1; ClearConsistentFinderSelection(); RefreshFinderVariants(); ShowMissingFinderQuery(q, false); }
                return;
            }
            // Queries shorter than two characters skip both searches, leaving no hits, and the
            // missing-query notice is told it was too short.
            if (q.Length >= 2)
            {
                bool hasLetter = q.Any(char.IsLetter);
                // Digits are counted after Data.Clean, so only digits that survive cleaning make
                // the query numeric.
                bool hasDigit = Data.Clean(q).Any(char.IsDigit);
                if (hasLetter && !hasDigit)          // pure word search, e.g. "piston"
                    partHits = data.RankWords(data.WordSearch(q, 3000, out wordQ), wordQ ?? q).Take(ContactListLimit).ToList();
                else
                {
                    // Number hits come first. If there are fewer than 20, word hits capped at 500
                    // are appended, and Distinct drops parts found both ways while keeping the
                    // number order.
                    partHits = data.Rank(data.SearchNumber(q, ReadableFairResults), q);
                    if (partHits.Count < 20)   // fill up with a word interpretation
                        partHits = partHits.Concat(data.RankWords(data.WordSearch(q, 500, out wordQ), wordQ ?? q)).Distinct().Take(ContactListLimit).ToList();
                }
            }
            // The hint names the word interpretation whenever either word search reported one.
            hint1.Text = wordQ != null ? L.F("searchAs", wordQ) : L.T("hintPart");
            partList.BeginUpdate(); partList.Items.Clear();
            // The displayed rows are capped at ContactListLimit even when the pure number path
            // returned more.
            foreach (int i in partHits.Take(ContactListLimit)) partList.Items.Add(new ListViewItem(new string[] { data.Brand[i], data.Number[i], data.TrName(data.Name[i]) }));
            partList.EndUpdate();
            if (partHits.Count > 0) Show(partHits[0]);
            else { curPart = -1; ClearConsistentFinderSelection(); RefreshFinderVariants(); ShowMissingFinderQuery(q, q.Length < 2); }
        }

        // A word may not be glued to another word.
        internal static bool HasWord(string text, string w)
        {
            // Each occurrence is checked, including overlapping ones, since the next search starts
            // one character after the last hit. A match counts only when both sides are a string
            // end or a non-letter, non-digit character: "ring" is found in "ring gear" but not in
            // "bearing".
            for (int i = text.IndexOf(w, StringComparison.Ordinal); i >= 0; i = text.IndexOf(w, i + 1, StringComparison.Ordinal))
            {
                bool left = i == 0 || !char.IsLetterOrDigit(text[i - 1]);
                bool right = i + w.Length >= text.Length || !char.IsLetterOrDigit(text[i + w.Length]);
                if (left && right) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns without changes when reads are blocked, the catalogue finder is active, no data
        /// is loaded, or the trial gate refuses that part number.
        /// </summary>
        void Show(int p)
        {
            if (!FinderReadAllowed || CatalogueFinderSelected || data == null
                || !TrialLookupAllowed(data.Number[p]))
                return;
            compactShown = false;
            curPart = p;
            FinderDetailRecord catalogueDetail;
            string detail = data.DescribeForFinder(p, out catalogueDetail);
            // Normalizes line ends: "a\r\nb\nc" first becomes "a\r\r\nb\r\nc", and the second
            // replace turns it into "a\r\nb\r\nc".
            SetStructuredFinderDetail(catalogueDetail, detail.Replace("\n", "\r\n").Replace("\r\r\n", "\r\n"));
            UpdateLegacyFinderSources(p);
            UpdateFinderStockLabel();
            RefreshFinderVariants();
        }

        void BuildFinderNotice()
        {
            finderNoticeLabel = new NoticeLabel
            {
                Name = "finderNotice",
                Dock = DockStyle.Bottom,
                Height = 22,
                Padding = new Padding(6, 4, 6, 4),
                ForeColor = Color.FromArgb(70, 70, 70),
                BackColor = Color.FromArgb(246, 246, 246)
            };
            // Docked at the bottom of the finder's right panel, below the detail content.
            split.Panel2.Controls.Add(finderNoticeLabel);
        }

        void ApplyFinderNoticeLanguage()
        {
            // The null check lets a language change run before the notice has been built. The
            // label shows the short text and keeps the full text in FullText.
            if (finderNoticeLabel != null)
            {
                finderNoticeLabel.Text = L.T("finderNoticeShort");
                finderNoticeLabel.FullText = L.T("finderNotice");
            }
        }
    }
}
