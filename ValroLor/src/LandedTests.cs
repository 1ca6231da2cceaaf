/*
 * Self-test suite for the landed-cost engine and the code around it, started through Run with the
 * program folder. It loads the data tables and builds shipments in code. It runs
 * LandedEngine.Calculate and compares taxes, totals, blockers and errors with figures worked out
 * by hand, then checks the rate parsing, currency lookup, tax profiles, HS data, the shipment
 * store and the layout of the risk-transfer flag. Every check goes through Ok into one shared
 * report, and Finish writes it and returns the exit code. Many checks mutate the same shipment, so
 * later expectations depend on the state earlier steps left behind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace ValroLor
{
    // Tests of the landed-cost calculator. The expected figures follow the Algerian import taxes:
    // customs duty (D.D), special import tax (T.C.S), VAT (TVA), safeguard duty (D.A.P.S),
    // PRCT (2 %) and the bank's T.D.B (minimum 20,000 DZD, once per file).
    public static class LandedTests
    {
        /// <summary>
        /// Report text shared by every check. Run creates a fresh builder before any check, so Ok
        /// and Finish must not be reached before Run has started.
        /// </summary>
        static StringBuilder o;
        /// <summary>
        /// Count of failed checks. Run resets it; Finish turns it into the header line and the
        /// return code.
        /// </summary>
        static int fails;

        /// <summary>
        /// Records one check by appending PASS or FAIL and the message, and counting a failure. It
        /// never throws, so a failed check does not stop the checks after it.
        /// </summary>
        static void Ok(bool c, string msg)
        {
            o.AppendLine((c ? "PASS " : "FAIL ") + msg);
            if (!c) fails++;
        }

        // an expense of the given type, with its frozen rate to DZD
        static Expense Ex(string type, decimal amount, string cur, decimal rate, bool actual)
        {
            // Looks up the expense type in the loaded Incoterms table only to copy its stage; for
            // an unknown type the stage keeps its default. LandedRules.Load must already have run.
            var m = LandedRules.TypeOf(type);
            // The Id joins type and amount, so two expenses of the same type and amount would
            // share an Id; the checks find an expense's result by the expense object itself
            // instead.
            var e = new Expense { Id = type + "-" + amount, Type = type, Description = type,
                Estimate = amount, Currency = cur,
                Fx = new FxRate { From = cur, To = "DZD", Rate = rate, Date = "2026-10-19", Source = "test" } };
            if (m != null) e.Stage = m.Stage;
            // When actual is false the expense carries only an estimate; that is what the
            // 'estimated' and 'have no amount' checks further down depend on.
            if (actual) e.Actual = amount;
            return e;
        }

        // one line of goods at the given DZD value, 15 % duty, shipped by sea to Algiers
        static Shipment Dz(string term, decimal goodsDzd)
        {
            // Invoice, report and customs currencies are all DZD, so no exchange rate is involved
            // and the goods value is simply the unit price of the single unit.
            var h = new Shipment { Id = "T", Incoterm = term, NamedPlace = "Alger", Mode = TransportMode.Sea,
                DestCountry = "DZ", InvoiceCurrency = "DZD", ReportCurrency = "DZD", CustomsCurrency = "DZD" };
            // One unit at goodsDzd with a confirmed 15 % duty rate, so the Algerian figures below
            // are plain percentages of goodsDzd plus any freight and insurance added.
            h.Lines.Add(new ShipLine { Id = "L1", Number = "3978818", Name = "BEARING,MAIN",
                Qty = 1, UnitPrice = goodsDzd, DutyRate = 15m, DutyConfirmed = true, WeightKg = 1, Cbm = 0.01m });
            return h;
        }

        /// <summary>
        /// Sums one tax code over every line in customs currency; a code found on no line sums to
        /// 0, which the D.D, D.A.P.S and TDB zero checks rely on.
        /// </summary>
        static decimal Tax(LandedResult r, string code)
        {
            return r.Lines.SelectMany(l => l.Taxes).Where(t => t.Code == code).Sum(t => t.AmountCustoms);
        }

        /// <summary>
        /// Runs all checks in a fixed order and returns 0 when every one passes, 1 otherwise.
        /// exeDir must contain the data folder; the report and the store test folder are written
        /// under it too.
        /// </summary>
        public static int Run(string exeDir)
        {
            o = new StringBuilder();
            fails = 0;

            // Every payer, stage and risk lookup below reads this table; when it fails to load,
            // LandedRules.LoadError is appended to the failure message.
            bool dataOk = LandedRules.Load(Path.Combine(Path.Combine(exeDir, "data"), "incoterms2020.tsv"));
            Ok(dataOk, "Incoterms 2020 table loads with a rule for every term and expense" +
                (dataOk ? "" : ": " + LandedRules.LoadError));
            // One Algerian profile serves all the Algerian calculations; France gets its own
            // profile further down.
            var prof = TaxProfiles.Algeria();

            // ---- allocation: everything must add up to the cent, never a lost or invented cent ----
            var share = LandedEngine.Allocate(8000m, new decimal[] { 1, 1, 1 });
            // 8,000 / 3 = 2,666.666…; two shares take 2,666.67 and the last takes 2,666.66, so the
            // three add back to exactly 8,000.00.
            Ok(share.Sum() == 8000m && share[0] == 2666.67m && share[1] == 2666.67m && share[2] == 2666.66m,
                "8,000 split 3 ways: 2,666.67 + 2,666.67 + 2,666.66 = 8,000.00");
            // 0.05 over seven equal weights is below a cent each: five lines get 0.01 and two get
            // 0, and the sum stays exactly 0.05.
            var thin = LandedEngine.Allocate(0.05m, new decimal[] { 1, 1, 1, 1, 1, 1, 1 });
            Ok(thin.Sum() == 0.05m && thin.Count(x => x == 0.01m) == 5, "5 cents over 7 lines: exact, no cent lost");
            Ok(LandedEngine.Allocate(100m, new decimal[] { 0, 0 }) == null, "all-zero weights are refused (no silent split)");
            // Weights 1 and 3 take a quarter and three quarters of -10: -2.50 and -7.50.
            var neg = LandedEngine.Allocate(-10m, new decimal[] { 1, 3 });
            Ok(neg.Sum() == -10m && neg[1] == -7.5m, "a negative adjustment is split exactly too");
            // Markup is on cost: 100 x (1 + 25/100) = 125. Margin is on price: 100 / (1 - 25/100)
            // = 133.33.
            Ok(LandedEngine.PriceForMarkup(100m, 25m) == 125m, "markup 25 % on cost 100 -> price 125");
            Ok(LandedEngine.PriceForMargin(100m, 25m) == 133.33m, "margin 25 % on cost 100 -> price 133.33 (not 125)");
            bool refused = false;
            // At 100 % the divisor 1 - 100/100 would be zero, so PriceForMargin must throw
            // ArgumentException instead of returning a price.
            try { LandedEngine.PriceForMargin(100m, 100m); } catch (ArgumentException) { refused = true; }
            Ok(refused, "a margin of 100 % is refused");

            // Every later check needs the rule table, so without it the run ends here with the
            // failures counted so far.
            if (!dataOk) return Finish(exeDir);

            // ---- Algerian import taxes, one line, 90,000 DZD of goods, 9,000 freight + 1,000 insurance ----
            var h = Dz("FOB", 90000m);
            // Worked FOB case: customs value 90,000 + 9,000 + 1,000 = 100,000; D.D 15 % = 15,000;
            // T.C.S 3,000; TVA 19 % x (100,000 + 15,000 + 3,000) = 22,420; PRCT 2 % x (118,000 +
            // 22,420) = 2,808.40; TDB at its 20,000 minimum.
            h.Expenses.Add(Ex("MAIN_FREIGHT", 9000m, "DZD", 1m, true));
            h.Expenses.Add(Ex("CARGO_INSURANCE", 1000m, "DZD", 1m, true));
            var r = LandedEngine.Calculate(h, prof);
            Ok(r.Ok, "FOB example calculates without errors" + (r.Ok ? "" : ": " + string.Join("; ", r.Errors.ToArray())));
            Ok(r.Lines[0].CvRep == 100000m, "customs value = goods + freight + insurance = 100,000 (got " + r.Lines[0].CvRep + ")");
            Ok(Tax(r, "DD") == 15000m && Tax(r, "TCS") == 3000m && Tax(r, "TVA") == 22420m
                && Tax(r, "PRCT") == 2808.40m && Tax(r, "TDB") == 20000m,
                "D.D 15,000 / T.C.S 3,000 / TVA 19 % x 118,000 = 22,420 / PRCT 2 % x 140,420 = 2,808.40 / TDB minimum 20,000");
            // Cost part 15,000 + 3,000 + 20,000 = 38,000; recoverable part 22,420 + 2,808.40 =
            // 25,228.40.
            Ok(r.TaxNonRecovRep == 38000m && r.TaxRecovRep == 25228.40m,
                "non-recoverable 38,000 (D.D + T.C.S + TDB), recoverable 25,228.40 (TVA + PRCT)");
            // Landed = customs value 100,000 + non-recoverable 38,000 = 138,000; cash also
            // advances the recoverable 25,228.40, giving 163,228.40.
            Ok(r.LandedRep == 138000m && r.CashRep == 163228.40m,
                "landed cost 138,000; cash needed 163,228.40 (as in the research example)");

            // ---- preferential origin (EUR.1) and D.A.P.S ----
            h.PrefOrigin = "EU"; h.OriginProofAvailable = true;
            // Same shipment, now EU origin at a zero preferential rate: D.D 0, TVA 19 % x (100,000
            // + 3,000) = 19,570, PRCT 2 % x (103,000 + 19,570) = 2,451.40.
            h.Lines[0].PrefRate = 0m; h.Lines[0].PrefEligible = true;
            r = LandedEngine.Calculate(h, prof);
            Ok(Tax(r, "DD") == 0m && Tax(r, "TVA") == 19570m && Tax(r, "PRCT") == 2451.40m,
                "EU origin + EUR.1: D.D 0, TVA 19,570, PRCT 2,451.40");

            // Without the proof of origin the preferential rate is not applied, so the full 15,000
            // comes back along with a warning that names the missing proof.
            h.OriginProofAvailable = false;
            r = LandedEngine.Calculate(h, prof);
            Ok(Tax(r, "DD") == 15000m && r.Warnings.Any(w => w.Contains("proof of origin")),
                "no EUR.1 in hand: full duty and a warning");

            // Proof restored and a 60 % safeguard rate added; while the origin is still
            // preferential no D.A.P.S may be charged.
            h.OriginProofAvailable = true;
            h.Lines[0].SafeguardRate = 60m;
            r = LandedEngine.Calculate(h, prof);
            Ok(Tax(r, "DAPS") == 0m, "D.A.P.S is not due on a preferential import");
            // Clearing PrefOrigin makes the import non-preferential: D.A.P.S 60 % x 100,000 =
            // 60,000 joins the TVA base, 19 % x (118,000 + 60,000) = 33,820.
            h.PrefOrigin = "";
            r = LandedEngine.Calculate(h, prof);
            Ok(Tax(r, "DAPS") == 60000m && Tax(r, "TVA") == R(33820m),
                "D.A.P.S 60 % on CV, inside the TVA base, outside the PRCT base");
            // The expected PRCT is built from 118,000 plus the TVA just computed, so it passes
            // only if the 60,000 D.A.P.S stays out of that base.
            Ok(Tax(r, "PRCT") == R(2m * (118000m + Tax(r, "TVA")) / 100m), "PRCT base excludes D.A.P.S");

            // ---- payer-by-payer expense rules ----
            var cif = Dz("CIF", 100000m);
            // Under CIF the 100,000 price already holds the freight, so the freight is the
            // seller's and not added; landed stays 138,000 as in the FOB case.
            var fr = Ex("MAIN_FREIGHT", 9000m, "DZD", 1m, true);
            cif.Expenses.Add(fr);
            r = LandedEngine.Calculate(cif, prof);
            var er = r.Expenses.First(x => x.E == fr);
            Ok(!er.Included && er.Payer == Party.Seller, "CIF: freight is the seller's and is not added to the landed cost");
            Ok(r.Lines[0].CvRep == 100000m && r.LandedRep == 138000m, "CIF: customs value 100,000 from the price alone; landed 138,000 (no double count)");
            // Even with the payer forced to the buyer, an amount marked as in the supplier invoice
            // must stay out of the landed cost.
            fr.InSupplierInvoice = true; fr.Payer = Party.Buyer; fr.PayerOverridden = true; fr.OverrideReason = "test";
            r = LandedEngine.Calculate(cif, prof);
            Ok(r.LandedRep == 138000m, "an amount ticked 'in the supplier invoice' is never added, even if marked buyer-paid");

            // ---- wrong Incoterm for the mode is refused; FCA suggested ----
            var air = Dz("FOB", 1000m); air.Mode = TransportMode.Air;
            // FOB is a sea term, so by air the calculation must fail with an error that names FCA.
            r = LandedEngine.Calculate(air, prof);
            Ok(!r.Ok && r.Errors.Any(e => e.Contains("FCA")), "FOB by air is refused and FCA is suggested");

            // ---- foreign-currency example: four lines in USD at 134.5, freight allocated by weight ----
            var n = new Shipment { Id = "C", Incoterm = "FOB", NamedPlace = "Shanghai", Mode = TransportMode.Sea, DestCountry = "DZ",
                InvoiceCurrency = "USD", ReportCurrency = "DZD", CustomsCurrency = "DZD",
                InvoiceFx = new FxRate { From = "USD", To = "DZD", Rate = 134.5m, Date = "2026-10-19", Source = "test" } };
            // Four USD lines converted at 134.5 DZD per USD; the crankshaft line has a 5 % duty
            // and the others 15 %.
            n.Lines.Add(new ShipLine { Id = "P1", Number = "4983836", Name = "oil pump", Qty = 100, UnitPrice = 85m, WeightKg = 650, DutyRate = 15m, DutyConfirmed = true });
            n.Lines.Add(new ShipLine { Id = "P2", Number = "3802560", Name = "piston", Qty = 200, UnitPrice = 42m, WeightKg = 520, DutyRate = 15m, DutyConfirmed = true });
            n.Lines.Add(new ShipLine { Id = "P3", Number = "3978818", Name = "bearing set", Qty = 500, UnitPrice = 12.5m, WeightKg = 400, DutyRate = 15m, DutyConfirmed = true });
            n.Lines.Add(new ShipLine { Id = "P4", Number = "3929037", Name = "crankshaft", Qty = 50, UnitPrice = 610m, WeightKg = 4250, DutyRate = 5m, DutyConfirmed = true });
            // Freight kept as an estimate and split by weight; the lines weigh 650 + 520 + 400 +
            // 4,250 = 5,820 kg, so the crankshafts take most of it.
            var freight = Ex("MAIN_FREIGHT", 8000m, "USD", 134.5m, false); freight.Alloc = AllocBasis.Weight;
            n.Expenses.Add(freight);
            r = LandedEngine.Calculate(n, prof);
            var fe = r.Expenses.First(x => x.E == freight);
            // 8,000 x 134.5 = 1,076,000 DZD, and the per-line shares must add back to it without
            // losing a cent.
            Ok(fe.AmountRep == 1076000m && fe.PerLine.Sum() == 1076000m,
                "freight 8,000 USD x 134.5 = 1,076,000 DZD, allocated by weight to the cent");
            // The line totals must reconcile with the shipment total, and every unit cost must be
            // positive.
            Ok(r.Lines.Sum(l => l.LandedTotal) == r.LandedRep && r.Lines.All(l => l.LandedUnit > 0),
                "line landed costs add up to the shipment total");
            // duty per product at its own rate
            Ok(Tax(r, "DD") == r.Lines.Sum(l => l.Taxes.Where(t => t.Code == "DD").Sum(t => t.AmountCustoms))
                && r.Lines[3].Taxes.First(t => t.Code == "DD").AmountCustoms == R(r.Lines[3].CvCustoms * 5m / 100m),
                "duty per product at its own rate (crankshafts 5 %, others 15 %)");
            // The freight has no actual amount yet, so the result must be kept from 'final'.
            Ok(r.Blockers.Any(x => x.Contains("estimated")), "an estimated freight blocks the 'final' status");

            // ---- actual freight arrives: landed cost rises, profit and margin per product ----
            decimal before = r.LandedRep, perBefore = r.Lines[0].LandedUnit;
            // The totals captured just before show both the shipment total and the oil-pump unit
            // cost rising; 2,000 USD over the estimate x 134.5 = 269,000 DZD between current and
            // estimate.
            freight.Actual = 10000m;
            r = LandedEngine.Calculate(n, prof);
            Ok(r.CurrentRep - r.EstimateRep == 269000m && r.LandedRep > before && r.Lines[0].LandedUnit > perBefore,
                "freight 8,000 -> 10,000 USD: +269,000 DZD vs estimate, landed costs rise");

            // Price per unit for the 100 oil pumps, so ProfitTotal is checked as 100 x 25,000 =
            // 2,500,000 minus the line's landed total.
            n.Lines[0].SellPrice = 25000m;
            r = LandedEngine.Calculate(n, prof);
            var t0 = r.Lines[0];
            // Margin divides the profit by the price and markup divides it by the landed cost,
            // both as percentages passed through R like the engine's own figures.
            Ok(t0.ProfitUnit == 25000m - t0.LandedUnit
                && t0.MarginPct == R((25000m - t0.LandedUnit) / 25000m * 100)
                && t0.MarkupPct == R((25000m - t0.LandedUnit) / t0.LandedUnit * 100),
                "profit, margin (on price) and markup (on cost) per unit");
            // On every line, expenses split into freight and other costs, and landed total = goods
            // + expenses + non-recoverable taxes.
            Ok(t0.ProfitTotal == 2500000m - t0.LandedTotal && r.Lines.All(x => x.FreightRep + x.OtherRep == x.ExpensesRep)
                && r.Lines.All(x => x.GoodsRep + x.ExpensesRep + x.TaxNonRecovRep == x.LandedTotal),
                "profit from the line totals; landed = goods + freight + other costs + customs (cost part), per line");

            // ---- other currencies convert frozen, the same way; add one in EUR ----
            var eur = Ex("CARGO_INSURANCE", 1000m, "EUR", 152.3456m, true);
            // The rate is frozen on the expense: 1,000 EUR x 152.3456 = 152,345.60 DZD.
            n.Expenses.Add(eur);
            r = LandedEngine.Calculate(n, prof);
            Ok(r.Expenses.First(x => x.E == eur).AmountRep == 152345.60m, "1,000 EUR at the frozen rate 152.3456 = 152,345.60 DZD");

            // ---- a missing rate blocks the calculation; a negative amount is refused ----
            eur.Fx.Rate = 0m;
            // A zero rate counts as missing and must fail the calculation with an error naming
            // EUR; the rate is restored right after for the following checks.
            r = LandedEngine.Calculate(n, prof);
            Ok(!r.Ok && r.Errors.Any(e => e.Contains("EUR")), "a missing exchange rate is an error, never a silent zero");
            eur.Fx.Rate = 152.3456m;
            // Only ADJUSTMENT may be negative, so this -50 pre-carriage is refused; it is removed
            // again so that shipment n stays valid for the save checks.
            var neg2 = Ex("PRECARRIAGE", -50m, "DZD", 1m, true);
            n.Expenses.Add(neg2);
            r = LandedEngine.Calculate(n, prof);
            Ok(!r.Ok && r.Errors.Any(e => e.Contains("negative")), "a negative expense is refused (only ADJUSTMENT may be negative)");
            n.Expenses.Remove(neg2);

            // ---- who pays each expense under each term ----
            Func<string, string, Party> party = (t, e) => LandedRules.Rule(t, e).Payer;
            // Reads the payer straight from the rule table for a term and an expense type, without
            // building a shipment.
            Ok(party("EXW", "EXPORT_CLEARANCE") == Party.Buyer && party("FCA", "EXPORT_CLEARANCE") == Party.Seller,
                "export clearance: buyer under EXW, seller from FCA on");
            Ok(party("FAS", "LOADING_ON_MAIN_CARRIAGE") == Party.Buyer && party("FOB", "LOADING_ON_MAIN_CARRIAGE") == Party.Seller,
                "loading on board: buyer under FAS, seller under FOB");
            Ok(party("FOB", "MAIN_FREIGHT") == Party.Buyer && party("CFR", "MAIN_FREIGHT") == Party.Seller
                && party("CPT", "MAIN_FREIGHT") == Party.Seller, "main freight: buyer under FOB, seller under CFR / CPT");
            Ok(party("CIF", "CARGO_INSURANCE") == Party.Seller && party("CIP", "CARGO_INSURANCE") == Party.Seller
                && party("CFR", "CARGO_INSURANCE") != Party.Seller, "insurance: seller's obligation only under CIF and CIP");
            Ok(party("DAP", "IMPORT_DUTY") == Party.Buyer && party("DDP", "IMPORT_DUTY") == Party.Seller
                && party("DDP", "IMPORT_VAT") == Party.Seller, "import duty and VAT: buyer except DDP");
            Ok(party("DPU", "UNLOADING_AT_DESTINATION") == Party.Seller && party("DAP", "UNLOADING_AT_DESTINATION") != Party.Seller,
                "unloading at destination: seller under DPU only");
            Ok(party("DAP", "IMPORT_CLEARANCE") == Party.Buyer && party("DDP", "IMPORT_CLEARANCE") == Party.Seller,
                "import clearance: buyer except DDP");
            // RiskStage values are compared as ordered stages: equal for FOB and CIF, and a later
            // stage for DAP than for CPT.
            Ok(LandedRules.RiskStage("FOB") == LandedRules.RiskStage("CIF")
                && LandedRules.RiskStage("DAP") > LandedRules.RiskStage("CPT"),
                "risk: FOB and CIF pass at the same point (on board); DAP later than CPT");

            // ---- nothing breaks with any Incoterm (terms not reserved to sea go by road) ----
            foreach (string term in LandedRules.Incoterms)
            {
                // Every term on 100,000 DZD of goods; sea-only terms go by sea and the rest by
                // road, since a sea-only term on another mode is refused, as the air FOB case
                // showed.
                var hh = Dz(term, 100000m);
                hh.Mode = LandedRules.SeaOnly.Contains(term) ? TransportMode.Sea : TransportMode.Road;
                // The listed terms get no freight expense; every other term gets a 9,000 DZD
                // freight.
                if (!new[] { "CFR", "CIF", "CPT", "CIP", "DAP", "DPU", "DDP" }.Contains(term))
                    hh.Expenses.Add(Ex("MAIN_FREIGHT", 9000m, "DZD", 1m, true));
                var rr = LandedEngine.Calculate(hh, prof);
                bool ddp = term == "DDP";
                // Under DDP only TDB may be counted as the buyer's, and the cost part must be
                // exactly the 20,000 TDB; under any other term it must exceed 20,000 because D.D
                // and T.C.S are the buyer's too.
                bool yoursNone = rr.Lines.SelectMany(l => l.Taxes).Where(x => x.Yours).All(x => x.Code == "TDB");
                Ok(rr.Ok && (ddp ? yoursNone && rr.TaxNonRecovRep == 20000m : rr.TaxNonRecovRep > 20000m),
                    term + ": calculates; " + (ddp ? "DDP: the import taxes are the seller's, the buyer keeps only the bank's TDB (20,000)"
                                                    : "the import taxes are the buyer's"));
            }

            // ---- a frozen rate is used only for its own currency pair ----
            var kept = new FxRate { From = "USD", To = "DZD", Rate = 134.5m };
            // A rate that carries a currency pair is returned only for that pair (0 for EUR ->
            // DZD); a rate with no pair set is returned for the pair asked.
            Ok(LandedEngine.Rate(kept, "EUR", "DZD") == 0m && LandedEngine.Rate(new FxRate { Rate = 134.5m }, "USD", "DZD") == 134.5m,
                "a frozen rate is used only for its own currency pair (an old rate without a pair is trusted)");
            // With EUR as the report currency, the DZD-based rates cannot be reused: both DZD ->
            // EUR and USD -> EUR must be reported as errors.
            h = Dz("FOB", 90000m); h.Expenses.Add(Ex("MAIN_FREIGHT", 100m, "USD", 134.5m, true));
            h.ReportCurrency = "EUR";
            r = LandedEngine.Calculate(h, prof);
            Ok(!r.Ok && r.Errors.Any(e => e.Contains("DZD -> EUR")) && r.Errors.Any(e => e.Contains("USD -> EUR")),
                "report currency switched to EUR: the old DZD rates are never reused (errors, not wrong figures)");

            // ---- Algerian customs take their own rate on the declaration date ----
            // customs rate of 19 Oct 2026: USD 134.62
            var a = new Shipment { Id = "R", Incoterm = "FOB", NamedPlace = "Shanghai", PlaceKind = PlaceKind.OriginTerminal,
                Mode = TransportMode.Sea, DestCountry = "DZ", InvoiceCurrency = "USD", ReportCurrency = "DZD", CustomsCurrency = "DZD",
                InvoiceFx = new FxRate { From = "USD", To = "DZD", Rate = 134.5m, Date = "2026-10-19", Source = "test" } };
            // 1,000 USD of goods plus 100 USD freight. With no customs rate, the payment rate
            // gives 1,100 x 134.5 = 147,950, and 'final' is blocked.
            a.Lines.Add(new ShipLine { Id = "L1", Number = "3978818", Qty = 1, UnitPrice = 1000m, DutyRate = 15m, DutyConfirmed = true, WeightKg = 1 });
            a.Expenses.Add(Ex("MAIN_FREIGHT", 100m, "USD", 134.5m, true));
            r = LandedEngine.Calculate(a, prof);
            Ok(r.Blockers.Any(x => x.Contains("official customs rate USD -> DZD")) && r.Lines[0].CvCustoms == 147950m,
                "no customs rate of the declaration date: the payment rate is used (147,950) and 'final' is blocked");
            // With the customs rate: customs value 1,100 x 134.62 = 148,082 and D.D 15 % =
            // 22,212.30, while CvRep stays at the paid rate, 147,950.
            a.CustomsRates.Add(new FxRate { From = "USD", To = "DZD", Rate = 134.62m, Date = "2026-10-19", Source = "test" });
            r = LandedEngine.Calculate(a, prof);
            Ok(!r.Blockers.Any(x => x.Contains("official customs rate"))
                && r.Lines[0].CvCustoms == 148082m && Tax(r, "DD") == 22212.30m && r.Lines[0].CvRep == 147950m,
                "customs value at the customs rate: (1,000 + 100) USD x 134.62 = 148,082 DZD, D.D 22,212.30; the cost stays at the rate paid");

            // ---- DDP: the import taxes are inside the price the buyer pays ----
            var dd = Dz("DDP", 100000m); dd.ForResale = false; dd.Mode = TransportMode.Road;
            // The DDP price holds the import taxes, so the customs value is solved back from it;
            // the window around 71,215 fits 100,000 / (1 + 0.15 + 0.03 + 0.19 x 1.18), and value
            // plus line taxes must come back to 100,000 within 2 cents.
            r = LandedEngine.Calculate(dd, prof);
            decimal cvDdp = r.Lines[0].CvCustoms;
            decimal taxDdp = r.Lines[0].Taxes.Sum(t => t.AmountCustoms);
            Ok(Math.Abs(cvDdp + taxDdp - 100000m) <= 0.02m && cvDdp > 71214m && cvDdp < 71216m
                && r.Lines[0].Taxes.All(t => !t.Yours) && r.TaxNonRecovRep == 0m,
                "DDP 100,000: customs value solved net of the taxes inside the price (CV " + cvDdp + " + taxes " + taxDdp + "); none of them is the buyer's");
            // TVA not paid at customs: it is the buyer's, the price still holds D.D + T.C.S
            dd.DdpVatUnpaid = true;
            // With the TVA unpaid at customs only D.D and T.C.S are in the price: 100,000 / 1.18 =
            // 84,745.76, and TVA 19 % x (84,745.76 x 1.18) = 19,000 becomes the buyer's.
            r = LandedEngine.Calculate(dd, prof);
            var tvaDdp = r.Lines[0].Taxes.First(t => t.Code == "TVA");
            Ok(Math.Abs(r.Lines[0].CvCustoms - 84745.76m) <= 0.02m && tvaDdp.Yours && Math.Abs(tvaDdp.AmountCustoms - 19000m) <= 0.05m,
                "DDP VAT unpaid: the price holds D.D and T.C.S only (CV 84,745.76); the TVA (19,000) is the buyer's");

            // ---- exporter view: own unit cost plus own expenses ----
            var ex = Dz("FOB", 100000m); ex.UserIsBuyer = false; ex.PlaceKind = PlaceKind.OriginTerminal;
            // Seller's view: the export clearance is marked as in the invoice, and without the own
            // unit cost 'final' is blocked.
            var ec = Ex("EXPORT_CLEARANCE", 5000m, "DZD", 1m, true); ec.InSupplierInvoice = true; ex.Expenses.Add(ec);
            r = LandedEngine.Calculate(ex, prof);
            Ok(r.Blockers.Any(x => x.Contains("own unit cost")), "exporter view: the own unit cost is required");
            // 60,000 own cost + 5,000 clearance = 65,000; sold at 100,000, so the profit is
            // 35,000, and no import tax is the seller's.
            ex.Lines[0].UnitCost = 60000m;
            r = LandedEngine.Calculate(ex, prof);
            Ok(r.Lines[0].LandedTotal == 65000m && r.ProfitTotal == 35000m && r.TaxNonRecovRep == 0m
                && r.Lines[0].Taxes.All(t => !t.Yours),
                "exporter FOB: cost 60,000 + export clearance 5,000 (counted although 'in the invoice'), sold 100,000 -> profit 35,000; import taxes are the buyer's");

            // ---- an expense of yours left without an amount blocks 'final' ----
            var miss = Dz("FOB", 100000m); miss.Expenses.Add(Ex("MAIN_FREIGHT", 9000m, "DZD", 1m, true));
            // Import clearance with a zero estimate and no actual counts as left empty; setting
            // Actual to 0 records that it is known to cost nothing.
            var ic = Ex("IMPORT_CLEARANCE", 0m, "DZD", 1m, false); miss.Expenses.Add(ic);
            r = LandedEngine.Calculate(miss, prof);
            Ok(r.Blockers.Any(x => x.Contains("have no amount")), "an expense of yours left empty blocks 'final' (enter 0 when not used)");
            ic.Actual = 0m;
            r = LandedEngine.Calculate(miss, prof);
            Ok(!r.Blockers.Any(x => x.Contains("have no amount")), "0 entered as the real amount: complete");

            // ---- Algeria imports CIF: a foreign-base Incoterm needs the main freight ----
            var noFrt = Dz("FOB", 100000m);
            // An FOB import with no freight expense into a CIF-valued customs blocks 'final';
            // under CIF the freight is in the price, and CPT to the buyer's premises only warns.
            r = LandedEngine.Calculate(noFrt, prof);
            Ok(r.Blockers.Any(x => x.Contains("needs the main freight")), "FOB into Algeria (CIF value) without the main freight: 'final' blocked");
            noFrt.Incoterm = "CIF";
            r = LandedEngine.Calculate(noFrt, prof);
            Ok(!r.Blockers.Any(x => x.Contains("needs the main freight")), "CIF: the freight is in the price, nothing missing");
            var cpt = Dz("CPT", 100000m); cpt.PlaceKind = PlaceKind.BuyerPremises; cpt.Mode = TransportMode.Road;
            r = LandedEngine.Calculate(cpt, prof);
            Ok(r.Warnings.Any(x => x.Contains("costs after the border")),
                "CPT to the buyer's premises: the price may hold costs after the border (warning)");

            // ---- a manual payer choice is tied to the Incoterm it was made under ----
            var ovr = Dz("FOB", 100000m); ovr.Expenses.Add(Ex("MAIN_FREIGHT", 9000m, "DZD", 1m, true));
            // Export clearance taken over by hand under FOB; the choice is stored together with
            // its term and role.
            var oe = Ex("EXPORT_CLEARANCE", 3000m, "DZD", 1m, true); oe.Payer = Party.Buyer;
            oe.PayerOverridden = true; oe.OverrideReason = "agreed"; oe.OverrideTerm = "FOB"; oe.OverrideRole = "buyer";
            ovr.Expenses.Add(oe);
            r = LandedEngine.Calculate(ovr, prof);
            // Captured under FOB, before the term changes: no blocker, and the expense is counted.
            bool keptChoice = !r.Blockers.Any(x => x.Contains("another Incoterm")) && r.Expenses.First(x => x.E == oe).Included;
            ovr.Incoterm = "FCA";      // FCA: the export clearance is the seller's - the 'yours' choice no longer applies
            r = LandedEngine.Calculate(ovr, prof);
            Ok(keptChoice && r.Blockers.Any(x => x.Contains("another Incoterm")),
                "a payer chosen by hand under FOB must be chosen again after a change to FCA");

            // ---- computed customs amounts become final only after the declaration ----
            var cadm = Dz("FOB", 90000m);
            // The same 90,000 FOB case as at the top, so the computed D.D is 15,000 and stays
            // pending until a declaration or a check.
            cadm.Expenses.Add(Ex("MAIN_FREIGHT", 9000m, "DZD", 1m, true));
            cadm.Expenses.Add(Ex("CARGO_INSURANCE", 1000m, "DZD", 1m, true));
            r = LandedEngine.Calculate(cadm, prof);
            Ok(r.Blockers.Any(x => x.Contains("customs declaration")), "computed customs amounts block 'final' until checked or declared");
            // A declared 15,500 replaces the computed D.D on the line and is marked Declared,
            // while ComputedTaxTotals keeps the 15,000 for comparison.
            cadm.CustomsActuals.Add(new TaxActual { Code = "DD", Amount = 15500m });
            r = LandedEngine.Calculate(cadm, prof);
            Ok(Tax(r, "DD") == 15500m && r.Lines[0].Taxes.First(t => t.Code == "DD").Declared
                && !r.Blockers.Any(x => x.Contains("customs declaration")) && r.ComputedTaxTotals["DD"] == 15000m,
                "declared D.D 15,500 replaces the computed 15,000 (kept for comparison)");
            // With the declared amounts cleared, CustomsConfirmed alone also lifts the declaration
            // blocker.
            cadm.CustomsActuals.Clear(); cadm.CustomsConfirmed = true;
            r = LandedEngine.Calculate(cadm, prof);
            Ok(!r.Blockers.Any(x => x.Contains("customs declaration")), "'checked against the declaration' completes the computed amounts");

            // ---- a customs valuation amount: an own expense that is not transport or insurance ----
            var roy = new Expense { Id = "C1", Type = "CUSTOM", Description = "royalty", Stage = Stage.Factory,
                Estimate = 2000m, Actual = 2000m, Currency = "DZD",
                Fx = new FxRate { From = "DZD", To = "DZD", Rate = 1m }, Payer = Party.Buyer, PayerOverridden = true,
                OverrideReason = "own", OverrideRole = "buyer" };
            // A buyer-paid royalty of 2,000 at stage Factory: the customs value stays 100,000
            // until InCustomsValue is set, then becomes 102,000. It is removed after the check.
            cadm.Expenses.Add(roy);
            r = LandedEngine.Calculate(cadm, prof);
            decimal cvNo = r.Lines[0].CvRep;
            roy.InCustomsValue = true;
            r = LandedEngine.Calculate(cadm, prof);
            Ok(cvNo == 100000m && r.Lines[0].CvRep == 102000m, "an own expense counts in the customs value only when marked so (royalty 2,000 -> CV 102,000)");
            cadm.Expenses.Remove(roy);

            // ---- specific tax is outside the TVA base but inside the PRCT base ----
            cadm.Lines[0].SpecificTaxPerUnit = 1000m;
            // Specific tax of 1,000 on one unit: TVA unchanged at 22,420, and PRCT 2 % x (118,000
            // + 22,420 + 1,000) = 2,828.40. It is reset to 0 afterwards.
            r = LandedEngine.Calculate(cadm, prof);
            Ok(Tax(r, "SPEC") == 1000m && Tax(r, "TVA") == 22420m && Tax(r, "PRCT") == 2828.40m,
                "specific tax 1,000: outside the TVA base, inside the PRCT base (2 % x 141,420 = 2,828.40)");
            cadm.Lines[0].SpecificTaxPerUnit = 0m;

            // ---- T.D.B is paid once per customs file ----
            cadm.DomiciliationFiles = 0;
            // With zero domiciliation files, no TDB falls on this shipment.
            r = LandedEngine.Calculate(cadm, prof);
            Ok(Tax(r, "TDB") == 0m, "0 domiciliation files (TDB paid on another shipment's file): no TDB here");

            // ---- the optional user rate key and its validation ----
            string kBlank = LandedFx.Key("");
            // Key("") may give an empty string or a 24-character lowercase hexadecimal key; an
            // explicit key comes back with its surrounding spaces trimmed.
            Ok((kBlank.Length == 0 || (kBlank.Length == 24 && kBlank.All(ch => "0123456789abcdef".IndexOf(ch) >= 0)))
                && LandedFx.Key(" own-key ") == "own-key",
                "the optional rate key is empty or well-formed; an explicit settings key takes precedence");

            // ---- rates are read from the live answers (keyed reply and the open key-free feed) ----
            FxQuote parsed = LandedFx.Parse(
                "{\"result\":\"success\",\"time_last_update_utc\":\"Mon, 19 Oct 2026 00:00:01 +0000\",\"base_code\":\"USD\","
                + "\"conversion_rates\":{\"USD\":1,\"DZD\":134.4411,\"EUR\":0.8609}}", "exchangerate-api.com");
            FxQuote open = LandedFx.Parse(
                "{\"result\":\"success\",\"provider\":\"https://www.exchangerate-api.com\","
                + "\"time_last_update_utc\":\"Mon, 19 Oct 2026 00:02:32 +0000\",\"base_code\":\"USD\","
                + "\"rates\":{\"USD\":1,\"DZD\":134.441124,\"EUR\":0.890861}}", "open.er-api.com");
            // The two answer formats differ only in the name of the rates field; the update time
            // becomes a year-month-day string, and all three rates of the open answer must be
            // kept.
            Ok(parsed != null && parsed.Date == "2026-10-19" && parsed.Rates["DZD"] == 134.4411m
                && open != null && open.Rates["EUR"] == 0.890861m && open.Rates.Count == 3,
                "both answer formats read: keyed 'conversion_rates' and open feed 'rates', with the rate date");
            // An answer whose result is error must give null from Parse, and ErrorType must return
            // its error-type value.
            Ok(LandedFx.Parse("{\"result\":\"error\",\"error-type\":\"invalid-key\"}", "x") == null
                && LandedFx.ErrorType("{\"result\":\"error\",\"terms-of-use\":\"t\",\"error-type\":\"quota-reached\"}") == "quota-reached",
                "an error answer is never read as rates; its error type is recognised");
            // no answer at all (no connection) falls back; a secure-channel failure reports a service problem
            Ok(LandedFx.Classify(WebExceptionStatus.NameResolutionFailure) == FxFail.Offline
                && LandedFx.Classify(WebExceptionStatus.ConnectFailure) == FxFail.Offline
                && LandedFx.Classify(WebExceptionStatus.Timeout) == FxFail.Offline
                && LandedFx.Classify(WebExceptionStatus.SecureChannelFailure) == FxFail.Service
                && LandedFx.Classify(WebExceptionStatus.ProtocolError) == FxFail.Service,
                "no answer from the network = 'no internet' message; a secure-channel or HTTP error = service message (and the open feed is tried)");

            // ---- the currency of every country, in every language ----
            Currencies.Load(Path.Combine(Path.Combine(exeDir, "data"), "currencies.tsv"));
            // The currency table must list at least 150 currencies; the second argument of Name
            // selects the language, with index 0 English, 1 French and 4 Chinese in the expected
            // strings.
            Ok(Currencies.All.Count >= 150 && Currencies.OfCountry("DZ") == "DZD" && Currencies.OfCountry("MX") == "MXN"
                && Currencies.OfCountry("FR") == "EUR" && Currencies.OfCountry("US") == "USD" && Currencies.OfCountry("CN") == "CNY",
                "every currency in use is listed (" + Currencies.All.Count + "); each country has its currency (DZ DZD, MX MXN, FR EUR, US USD, CN CNY)");
            Ok(Currencies.Name("MXN", 1) == "peso mexicain" && Currencies.Name("DZD", 4) == "阿尔及利亚第纳尔"
                && Currencies.Name("USD", 0) == "US Dollar",
                "currency names in the screen language (fr peso mexicain, zh 阿尔及利亚第纳尔)");
            Ok(Currencies.FromText("peso mexicain", out _) == "MXN" && Currencies.FromText("Mexican Peso", out _) == "MXN"
                && Currencies.FromText("dinar algerien", out _) == "DZD" && Currencies.FromText("yen", out _) == "JPY",
                "a currency typed by its name in any language is found ('peso mexicain' / 'Mexican Peso' -> MXN, 'dinar algerien' -> DZD, 'yen' -> JPY)");
            // A name shared by several currencies gives null, and the candidate codes are returned
            // in the out string.
            string cq;
            Ok(Currencies.FromText("peso", out cq) == null && cq.Contains("MXN") && cq.Contains("ARS"),
                "an ambiguous name ('peso') is not guessed: the matching codes are listed");
            // CustomsCurrencyOf must give a non-empty code even for a country outside the
            // researched set, here Panama.
            Ok(TaxProfiles.CustomsCurrencyOf("DZ", "") == "DZD" && TaxProfiles.CustomsCurrencyOf("MX", "") == "MXN"
                && TaxProfiles.CustomsCurrencyOf("PA", "") != "",
                "the customs currency is known for every country, not only those of the tax research");
            // ---- the tax profile of another country: taxes with their bases, nothing fixed ----
            TaxProfiles.LoadCountries(Path.Combine(Path.Combine(exeDir, "data"), "countries.tsv"));
            // The countries table must be loaded before TaxProfiles.For. The French shipment keeps
            // its goods in DZD and reaches EUR through a frozen customs rate.
            var france = TaxProfiles.For("FR", "EUR");
            var fshipment = Dz("FOB", 100000m); fshipment.DestCountry = "FR"; fshipment.CustomsCurrency = "EUR";
            fshipment.CustomsFx = new FxRate { From = "DZD", To = "EUR", Rate = 0.0068m, Date = "2026-10-19", Source = "test" };
            fshipment.Expenses.Add(Ex("MAIN_FREIGHT", 0m, "DZD", 1m, true));
            r = LandedEngine.Calculate(fshipment, france);
            Ok(france.StdVat == 20m && !france.Confirmed && r.Blockers.Any(x => x.Contains("not confirmed"))
                && r.Lines[0].Taxes.Any(t => t.Code == "VAT" && t.AmountCustoms > 0m),
                "France: VAT 20 % prefilled from the research; the generic profile blocks 'final' until confirmed");
            // Once ProfileConfirmed is set, both the not-confirmed blocker and any warning about
            // assumed bases must be gone.
            fshipment.ProfileConfirmed = true;
            r = LandedEngine.Calculate(fshipment, france);
            Ok(!r.Blockers.Any(x => x.Contains("not confirmed")) && !r.Warnings.Any(x => x.Contains("assumed")),
                "France: once the user has checked the profile, no generic-profile blocker or basis warning");

            // ---- HS data: tariffs per country and 6-digit heading suggestions ----
            var hd0 = HsData.Get(Path.Combine(Path.Combine(exeDir, "data"), "kk-hs.pack"));
            // When the pack fails to load, the message carries HsData.LoadError and all the tariff
            // checks below are skipped.
            Ok(hd0 != null && hd0.Tariffs.Count >= 30, "HS data file loads (" + (hd0 == null ? HsData.LoadError : hd0.Tariffs.Count + " tariffs") + ")");
            if (hd0 != null)
            {
                int ti;
                // TariffFor returns the tariff covering a country and its index through ti; Lines
                // takes that index and a six-digit heading. France resolves to the EU tariff.
                var eu = hd0.TariffFor("FR", out ti);
                Ok(eu != null && eu.Code == "EU" && hd0.Lines(ti, "848330").Any(x => x.Code.Replace(" ", "") == "8483303210"),
                    "France -> EU tariff; HS 848330 lists TARIC 8483 30 32 10");
                Ok(hd0.TariffFor("SG", out ti) == null && hd0.TariffFor("ZA", out ti) == null && hd0.TariffFor("DZ", out ti) == null,
                    "no tariff packed for Singapore / South Africa (restricted) or Algeria (not yet)");
                // the tariffs re-based on the customs law
                var missing = new[] { "CA", "CH", "LI", "BR", "UY", "SZ", "TH" }.Where(iso => hd0.TariffFor(iso, out ti) == null).ToList();
                // Each of these countries must have a tariff; any that are missing are named in
                // the message.
                Ok(missing.Count == 0 && hd0.TariffFor("BW", out ti) == null && hd0.TariffFor("TH", out ti) != null
                    && hd0.Lines(ti, "848330").Count > 0,
                    "tariffs re-based on the law (Canada, Switzerland + Liechtenstein, Brazil, Uruguay, Eswatini, Thailand) are in; Botswana (permission) is not"
                    + (missing.Count > 0 ? ": missing " + string.Join(",", missing.ToArray()) : ""));
                // Suggest takes a category and a part name and returns a six-digit heading; basis
                // says how it was found, 'rule' for the bearing.
                string basis;
                Ok(hd0.Suggest("bearings", "BEARING,MAIN", out basis) == "848330" && basis == "rule", "main bearing -> 8483.30 (researched rule)");
                Ok(hd0.Suggest("pistons", "RING,PISTON", out basis) == "840999", "piston ring -> 8409.99");
                Ok(hd0.Suggest("hardware", "SCREW,HEX FLANGE HEAD", out basis) == "731815", "screw -> 7318.15");
                Ok(hd0.Suggest("filters", "FILTER,LUBRICATING OIL", out basis) == "842123", "oil filter -> 8421.23");
                // AdValorem reads a percentage with or without a space and 'Free' as 0; a duty per
                // weight gives null and is left for the user.
                Ok(HsData.AdValorem("15%") == 15m && HsData.AdValorem("6.5 %") == 6.5m && HsData.AdValorem("Free") == 0m
                    && HsData.AdValorem("€ 3/100 kg") == null, "duty text: 15% / 6.5 % / Free read; a specific duty is left for the user");
            }

            // ---- save and reload identically (goods plus the full calculation state) ----
            string lPath = Path.Combine(exeDir, "lctest-data");
            // The test store folder is deleted first, so numbering starts again from the first
            // free number.
            if (Directory.Exists(lPath)) Directory.Delete(lPath, true);
            var lStore = new ImsStore(lPath); lStore.Load();
            var ls = new LandedStore(lStore);
            // An empty Id makes Save assign the next number, SHP-<current year>-0001 in the empty
            // store, and write it back into n.Id.
            n.Id = "";                               // save as new: takes the next free number
            ls.Save(n, "test");
            // Reloaded from disk and recalculated; its landed total must equal the one from the
            // shipment still in memory.
            var back = ls.Load(n.Id);
            r = LandedEngine.Calculate(back, prof);
            Ok(n.Id == "SHP-" + DateTime.Today.Year + "-0001" && back.Expenses.Count == n.Expenses.Count
                && back.Expenses.First(x => x.Type == "MAIN_FREIGHT").Actual == 10000m
                && back.InvoiceFx.Rate == 134.5m
                && r.LandedRep == LandedEngine.Calculate(n, prof).LandedRep,
                "shipment saved and reloaded identically (rates and actual amounts kept)");

            // ---- every save leaves a dated copy ----
            ls.Save(back, "second save");
            // Two saves of the same shipment must leave two history copies.
            Ok(ls.History(n.Id).Count() == 2, "every save leaves a dated copy in the history");

            // ---- a scenario is a new file with its own number ----
            var scenario = ls.Duplicate(back, "CIF Algiers offer");
            // Duplicate gives the copy the next number, 0002, with ScenarioOf pointing to the
            // original; List then holds two shipments.
            ls.Save(scenario, "scenario");
            Ok(scenario.Id == "SHP-" + DateTime.Today.Year + "-0002" && scenario.ScenarioOf == n.Id
                && ls.List().Count == 2, "a scenario is a full copy with its own number, linked to the original");
            // A second store opened read-only on the same folder must refuse to save with
            // InvalidOperationException.
            var ro = new ImsStore(lPath) { ReadOnly = true }; ro.Load();
            bool roStopped = false; try { new LandedStore(ro).Save(scenario, "x"); } catch (InvalidOperationException) { roStopped = true; }
            Ok(roStopped, "a read-only copy of the program cannot save shipments");

            // ---- pasted text: control characters are dropped on save, and a file holding them reads back ----
            back.Notes = "line\u000Cfeed\u0001";
            // A form feed and a 0x01 are pasted into Notes; the save drops both, and the reloaded
            // Version must be 2.
            ls.Save(back, "control characters");
            var loadedCc = ls.Load(back.Id);
            Ok(loadedCc.Notes == "linefeed" && loadedCc.Version == 2, "control characters pasted into a text are dropped, the file loads; legacy format version preserved");
            // Writes a file by hand: ToXml output with a form feed inserted as a character
            // reference, saved as UTF-8 without a byte order mark. Loading it must keep the form
            // feed.
            File.WriteAllText(Path.Combine(ls.Folder, "SHP-1999-0001.xml"), Encoding.UTF8.GetString(LandedStore.ToXml(
                new Shipment { Id = "SHP-1999-0001", Name = "old" })).Replace("<Name>old</Name>", "<Name>o&#xC;ld</Name>"), new UTF8Encoding(false));
            Ok(ls.Load("SHP-1999-0001").Name == "o\u000Cld", "a file holding a control character (older build) still opens");

            // ---- a scenario of a scenario keeps the family reachable ----
            var sc2 = ls.Duplicate(scenario, "scenario of scenario");
            // A scenario of the scenario; asking for the family from either end must find all
            // three shipments.
            ls.Save(sc2, "scenario 2");
            Ok(ls.Family(sc2.Id).Count == 3 && ls.Family(n.Id).Count == 3, "the family of a shipment includes scenarios of scenarios");

            // ---- customs amounts are never copied (they are for one file) ----
            scenario.CustomsActuals.Add(new TaxActual { Code = "DD", Amount = 1m });
            scenario.CustomsConfirmed = true;
            // The customs receipt is set on the scenario before duplicating, so the copy must
            // start with no declared amounts and unconfirmed.
            var sdup = ls.Duplicate(scenario, "x");
            Ok(sdup.CustomsActuals.Count == 0 && !sdup.CustomsConfirmed, "a copy never carries the customs receipt of the original");

            // ---- a received shipment is never rewritten, except to add a document ----
            back.Status = "received"; ls.Save(back, "received");
            var rec = ls.Load(back.Id);
            rec.Notes = "changed";
            refused = false;
            // After the shipment is saved as received, an ordinary save must throw. Notes are set
            // back to the stored value before the allowReceived save, so that only the attachment
            // differs.
            try { ls.Save(rec, "after receipt"); } catch (InvalidOperationException) { refused = true; }
            bool allowed = false;
            try { rec.Notes = "linefeed"; rec.Expenses[0].Attachment = @"docs\x.pdf";
                  ls.Save(rec, "attachment", allowReceived: true); allowed = true; }
            catch (Exception) { }
            Ok(refused && allowed, "a received shipment is never rewritten, except to add a document");

            // ---- a shipment saved by a newer program is never overwritten by this one ----
            var future = ls.Load(scenario.Id);
            // A Version above the 2 this program writes must make Save throw
            // InvalidOperationException instead of overwriting the file.
            future.Version = 5;
            bool held = false;
            try { ls.Save(future, "newer"); } catch (InvalidOperationException) { held = true; }
            Ok(held, "a shipment saved by a newer version of the program is never overwritten by this one");

            // ---- the risk flag sits inside the journey on the right stage, whatever the width and the term ----
            RiskFlagTests();

            return Finish(exeDir);
        }

        // Where the risk-transfer flag is drawn: left or right of the term boxes, in the gap
        // between two boxes (it points at that border) or inside a box without cutting its icon
        // or name. The rule is tested across every term, every kind of place and three widths.
        static void RiskFlagTests()
        {
            // All kinds of place; the checks below run over every term and kind.
            var kinds = (PlaceKind[])Enum.GetValues(typeof(PlaceKind));
            // 1 - every boundary flags, every other place does not, and it is inside the journey
            var geoFails = new List<string>();
            int nGap = 0, nBox = 0;
            // Two normal widths and a narrow 400 px one; StageRects gives the stage boxes for a
            // width.
            foreach (int wide in new[] { 1004, 1160, 400 })
            {
                var rects = MainForm.StageRects(wide);
                foreach (string t in LandedRules.Incoterms)
                    foreach (PlaceKind k in kinds)
                    {
                        // The position is a stage index plus a fraction: 2.95 lies near the end of
                        // stage 2 and 3.05 near the start of stage 3.
                        double pos = LandedRules.RiskPosition(t, k);
                        int box = (int)Math.Floor(pos);
                        double rest = pos - box;
                        MainForm.RiskMarkGeo m = MainForm.RiskMark(pos, rects);
                        string where = t + "/" + k + "@" + wide + " (" + pos + ") x " + m.X;
                        // Within 0.1 of a whole number the point is a stage boundary and must be
                        // drawn in a gap; otherwise it lies inside a box.
                        if (rest >= 0.9 || rest <= 0.1)
                        {
                            nGap++;
                            // a point at the start or end of a stage lands in the middle of the free
                            // column between two neighbouring boxes, or just outside the outer ones
                            int column = rest >= 0.9 ? box : box - 1;
                            // 2.95 and 3.05 both give column 2, the gap between boxes 2 and 3.
                            // Column -1 places the flag 6 px left of the first box, and the last
                            // column places it 6 px right of the last box.
                            float wx = column < 0 ? rects[0].Left - 6f
                                : column >= rects.Length - 1 ? rects[rects.Length - 1].Right + 6f
                                : (rects[column].Right + rects[column + 1].Left) / 2f;
                            // The flag must also keep 3 px clear of every box, and its pole must
                            // reach at least down to the bottom of the boxes.
                            bool clear = rects.All(r => m.X <= r.Left - 3f || m.X >= r.Right + 3f);
                            if (m.InBox || Math.Abs(m.X - wx) > 0.01 || !clear || m.PoleBottom < rects[0].Bottom)
                                geoFails.Add(where + " not in the gap");
                        }
                        else
                        {
                            nBox++;
                            RectangleF box0 = rects[box];
                            float centre = box0.Left + box0.Width / 2f;
                            // the label is the icon and the name: two rectangles in which
                            // the mark neither crosses a letter nor hides behind the icon
                            RectangleF icon = new RectangleF(centre - 13, box0.Top + 7, 26, 23);
                            // Icon 26 x 23, centred 7 px below the top; name strip 34 px down and
                            // 14 high, so the tick may only start 48 px below the top.
                            RectangleF name = new RectangleF(box0.Left, box0.Top + 34, box0.Width, 14);
                            // Models what the flag draws between two heights as a 3 px wide
                            // vertical strip around its x.
                            Func<float, float, bool> hits = (y0, y1) =>
                            {
                                RectangleF ticker = new RectangleF(m.X - 1.5f, y0, 3, y1 - y0);
                                return ticker.IntersectsWith(icon) || ticker.IntersectsWith(name);
                            };
                            // Inside a box the flag must be in that same box, strictly between its
                            // edges, with the pole ending at or above its top and the tick below
                            // the name and within the box; pole, top crossing and tick must all
                            // miss the icon and the name.
                            if (!m.InBox || m.Box != box || m.X <= box0.Left || m.X >= box0.Right
                                || m.PoleBottom > box0.Top || m.TickTop < box0.Top + 48f
                                || m.TickBottom > box0.Bottom || hits(m.PoleTop, m.PoleBottom)
                                || hits(box0.Top - 1.5f, box0.Top + 4f)
                                || hits(m.TickTop, m.TickBottom))
                                geoFails.Add(where + " crosses the box");
                        }
                    }
            }
            // nGap and nBox must both be non-zero, so the run has hit boundary points and inside
            // points at least once each.
            Ok(geoFails.Count == 0 && nGap > 0 && nBox > 0,
                "risk flag: " + nGap + " points at the start or end of a stage in the middle of a gap touching no box, "
                + nBox + " points inside a stage without crossing the icon or the name (11 terms x 5 kinds of place x 3 widths)"
                + (geoFails.Count > 0 ? ": " + string.Join(" | ", geoFails.ToArray()) : ""));

            var fresh = new[] { "lcRiskTipBuyer", "lcRiskTipSeller", "lcRiskShort_FCA_SellerPremises",
                "lcRiskShort_DAP_BuyerPremises", "lcRiskShort_DPU_BuyerPremises", "lcRiskShort_DDP_DestTerminal" };
            // The keys to check are the fixed tooltip and place texts plus one short text per
            // term.
            var missing = new List<string>(fresh);
            missing.AddRange(LandedRules.Incoterms.Select(t => "lcRiskShort_" + t));
            // not only that the text exists: none of its values (one per screen language) may be empty
            var bad = missing.Where(k => L.All(k).Length != L.Codes.Length || L.All(k).Any(string.IsNullOrEmpty)).ToList();
            Ok(bad.Count == 0 && L.All("lcRiskTipBuyer")[1] == "À partir d'ici, perte ou dommage sont pour vous : assurez la marchandise à partir de ce point.",
                "risk flag: its " + missing.Count + " texts exist in the 5 languages; buyer's tooltip: "
                + L.All("lcRiskTipBuyer")[0] + " / " + L.All("lcRiskTipBuyer")[1] + (bad.Count > 0 ? "; missing: " + string.Join(", ", bad.ToArray()) : ""));

            // 2 - the words give the same answer as the position: two kinds share them exactly
            //     when the risk passes at the same point
            // 2b - the label itself is laid out, not only the words and the rectangle behind it:
            //      it sits above the boxes, entirely beside the flag and entirely inside the
            //      journey, in both fonts at 1004 and 1160 px, in every language
            var wordFails = new List<string>();
            var geometryFails = new List<string>();
            var badLabels = new List<string>();
            var shownLabels = new List<string>();
            // L.Cur is switched per language inside the loop and restored in finally, even if a
            // check throws.
            int saved = L.Cur;
            try
            {
                // The 10 x 10 bitmap only supplies a Graphics to measure text with.
                using (var probe = new Bitmap(10, 10))
                using (var graphics = Graphics.FromImage(probe))
                {
                    for (int ci = 0; ci < 5; ci++)
                    {
                        L.Cur = ci;
                        foreach (string t in LandedRules.Incoterms)
                            foreach (PlaceKind k1 in kinds)
                                foreach (PlaceKind k2 in kinds)
                                {
                                    // For every pair of place kinds, equal words must mean equal
                                    // positions and different words must mean different positions.
                                    bool sameWords = MainForm.RiskShort(t, k1) == MainForm.RiskShort(t, k2);
                                    bool sameSpot = LandedRules.RiskPosition(t, k1) == LandedRules.RiskPosition(t, k2);
                                    if (sameSpot != sameWords) wordFails.Add(L.Codes[ci] + " " + t + " " + k1 + "/" + k2);
                                }
                        // the vertical split, in this language's own fonts: the label sits
                        // entirely above the boxes, touching neither border nor margin
                        using (var f = MainForm.RiskFont())
                        {
                            // Height of a sample text in the risk font; BoxTop and RiskLabelTop
                            // place the boxes and the label from it.
                            float labelHeight = graphics.MeasureString("Ag", f).Height;
                            float top = MainForm.BoxTop(labelHeight);
                            float labelTop = MainForm.RiskLabelTop(top, labelHeight);
                            // The label must start at 0 or lower down and end at least 1 px above
                            // the boxes, and top plus 62 + 16 + 14 must not exceed 118.
                            if (labelTop < 0 || labelTop + labelHeight > top - 1f
                                || top + 62f + 16f + 14f > 118f)
                                badLabels.Add(L.Codes[ci] + " label " + labelTop + "+" + labelHeight + " boxes from " + top);
                            else
                                shownLabels.Add(L.Codes[ci] + " " + Math.Round(labelHeight, 1) + "/" + top);
                        }
                        using (var f = MainForm.RiskFont())
                        {
                            int[] widths = { 1004, 1160 };
                            foreach (int width in widths)
                            {
                                var wrects = MainForm.StageRects(width);
                                foreach (string t in LandedRules.Incoterms)
                                    foreach (PlaceKind k in kinds)
                                    {
                                        string s = MainForm.RiskShort(t, k);
                                        MainForm.RiskMarkGeo m = MainForm.RiskMark(LandedRules.RiskPosition(t, k), wrects);
                                        bool flip;
                                        float w = graphics.MeasureString(s, f).Width;
                                        // The label rectangle must be no narrower than the
                                        // measured text and stay 2 px inside each edge of the
                                        // width; the generic lcRisk text also counts as a failure.
                                        // flip is only received, never checked.
                                        RectangleF lr = MainForm.RiskLabelRect(m.X, m.PoleTop - 2f, graphics.MeasureString(s, f),
                                            width, out flip);
                                        // the short label is never the generic word, and it fits whole inside the journey
                                        if (s == L.T("lcRisk") || lr.Width < w || lr.Left < 2 || lr.Right > width - 2)
                                            geometryFails.Add(L.Codes[ci] + " " + t + "/" + k + "@" + width + " '" + s + "'");
                                    }
                            }
                        }
                    }
                }
            }
            finally { L.Cur = saved; }
            // Only the first ten entries of each failure list go into its message.
            Ok(wordFails.Count == 0, "risk flag: two kinds of place share the words exactly when the risk passes at the same point, 5 languages"
                + (wordFails.Count > 0 ? ": " + string.Join(" | ", wordFails.Take(10).ToArray()) : ""));
            Ok(geometryFails.Count == 0, "risk flag: every label sits beside the flag uncut and inside the journey, 5 languages at 1004 and 1160 px"
                + (geometryFails.Count > 0 ? ": " + string.Join(" | ", geometryFails.Take(10).ToArray()) : ""));
            Ok(badLabels.Count == 0, "risk flag: the label sits above the boxes, off their top border, in each language's font (label height / boxes from): "
                + string.Join(", ", shownLabels.ToArray()) + (badLabels.Count > 0 ? "; WRONG: " + string.Join(" | ", badLabels.ToArray()) : ""));
            // CIF and CIP: who has an insurance obligation, in the five languages
            var insurance = new[] { "lcRiskTipCIF_Buyer", "lcRiskTipCIP_Buyer", "lcRiskTipCIF_Seller", "lcRiskTipCIP_Seller" };
            // All four insurance tooltips must have a non-empty value per entry of L.Codes, and
            // the English and Spanish checks pin key words.
            Ok(insurance.All(k => L.All(k).Length == L.Codes.Length && L.All(k).All(item => !string.IsNullOrEmpty(item))) && L.All("lcRiskTipCIF_Buyer")[0].Contains("Clauses C")
                && L.All("lcRiskTipCIP_Buyer")[0].Contains("Clauses A") && L.All("lcRiskShort_DDP_DestTerminal")[0] == "risk passes once cleared, before unloading"
                && L.All("lcRiskShort_EXW")[2].StartsWith("transmisión del riesgo"),
                "risk flag: CIF / CIP insurance lines (clauses C / A) for buyer and seller in 5 languages; DDP at the terminal 'once cleared'; Spanish labels use 'transmisión del riesgo'");
        }

        /// <summary>
        /// Passes an expected value through LandedEngine.R2, so hand-made figures go through the
        /// same step as the engine's results before comparison.
        /// </summary>
        static decimal R(decimal v)
        {
            return LandedEngine.R2(v);
        }

        /// <summary>
        /// Puts "ALL PASS" or the failure count first, writes the report as UTF-8 to lctest.txt
        /// under exeDir, and returns 0 or 1.
        /// </summary>
        static int Finish(string exeDir)
        {
            o.Insert(0, (fails == 0 ? "ALL PASS" : fails + " FAIL") + "\r\n");
            File.WriteAllText(Path.Combine(exeDir, "lctest.txt"), o.ToString(), Encoding.UTF8);
            return fails == 0 ? 0 : 1;
        }
    }
}
