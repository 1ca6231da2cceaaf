using System;
using System.Collections.Generic;
using System.Linq;
namespace ValroLor
{
    // Incoterms 2020 responsibility matrix: who pays each landed-cost line, and whether the payer
    // includes it in the price quoted to the importer. The source of truth is the installed tab-separated table.
    //
    // The payer decides who books and pays a charge; it never decides the importer's liability.
    // Who bears damage or loss is transferred by "delivery" (risk), which is governed separately,
    // so "Seller pays the main carriage" on a CIF sale does not put the freight risk on the
    // seller once the goods are loaded.
    public class ExpenseType
    {
        public string Code;
        public Stage Stage;
        public bool InCustomsValue;   // part of the customs value
        public bool Computed;         // duties and taxes: no table row required
        public ExpenseType(string code, Stage stage, bool inCv, bool computed)
        { Code = code; Stage = stage; InCustomsValue = inCv; Computed = computed; }
    }
    public static class LandedRules
    {
        // Incoterms 2020 rule ids.
        public static readonly string[] Incoterms =
            { "EXW", "FCA", "FAS", "FOB", "CFR", "CIF", "CPT", "CIP", "DAP", "DPU", "DDP" };
        // Rules for sea and inland waterway transport only.
        public static readonly string[] SeaOnly = { "FAS", "FOB", "CFR", "CIF" };

        public static readonly ExpenseType[] Types = {
            new ExpenseType("PACKAGING",                Stage.Factory,         true,  false),
            new ExpenseType("CHECKING",                 Stage.Factory,         false, false),
            new ExpenseType("FACTORY_LOADING",          Stage.Factory,         true,  false),
            new ExpenseType("PRECARRIAGE",              Stage.OriginTransport, true,  false),
            new ExpenseType("EXPORT_CLEARANCE",         Stage.ExportPort,      false, false),
            new ExpenseType("EXPORT_SECURITY",          Stage.ExportPort,      false, false),
            new ExpenseType("PRESHIP_INSPECTION_EXPORT",Stage.ExportPort,      false, false),
            new ExpenseType("PRESHIP_INSPECTION_IMPORT",Stage.ExportPort,      false, false),
            new ExpenseType("ORIGIN_TERMINAL_HANDLING", Stage.ExportPort,      true,  false),
            new ExpenseType("LOADING_ON_MAIN_CARRIAGE", Stage.ExportPort,      true,  false),
            new ExpenseType("DOCUMENTS",                Stage.ExportPort,      false, false),
            new ExpenseType("ORIGIN_DOCUMENTS",         Stage.ExportPort,      false, false),
            new ExpenseType("MAIN_FREIGHT",             Stage.MainCarriage,    true,  false),
            new ExpenseType("CARRIER_SURCHARGES",       Stage.MainCarriage,    true,  false),
            new ExpenseType("CARGO_INSURANCE",          Stage.MainCarriage,    true,  false),
            new ExpenseType("TRANSIT_CLEARANCE",        Stage.MainCarriage,    false, false),
            new ExpenseType("DEST_TERMINAL_HANDLING",   Stage.DestPort,        false, false),
            new ExpenseType("UNLOADING_AT_DESTINATION", Stage.DestPort,        false, false),
            new ExpenseType("DEST_STORAGE_DEMURRAGE",   Stage.DestPort,        false, false),
            new ExpenseType("IMPORT_CLEARANCE",         Stage.Customs,         false, false),
            new ExpenseType("IMPORT_INSPECTION",        Stage.Customs,         false, false),
            new ExpenseType("IMPORT_DUTY",              Stage.Customs,         false, true),
            new ExpenseType("IMPORT_VAT",               Stage.Customs,         false, true),
            new ExpenseType("IMPORT_OTHER_TAXES",       Stage.Customs,         false, true),
            new ExpenseType("ONCARRIAGE",               Stage.LocalTransport,  false, false)
        };

        static Dictionary<string, Cell> cells;
        // #RISK and #MODE rows of the installed Incoterms table.
        static Dictionary<string, Stage> riskStage;
		static Dictionary<string, string> riskRule;
		static Dictionary<string, string> modeRule;
        public static string LoadError;
        // Advisory customs valuation basis per country; confirm with customs before relying on it.
        static readonly Dictionary<string, string> Basis = new Dictionary<string, string> {
            { "DZ", "CIF" }, { "US", "FOB" }, { "CA", "FOB" }, { "AU", "FOB" }, { "NZ", "FOB" },
            { "ZA", "FOB" }, { "BW", "FOB" }, { "NA", "FOB" }, { "LS", "FOB" }, { "SZ", "FOB" }
        };
        public static ExpenseType TypeOf(string code)
        { return Types.FirstOrDefault(t => t.Code == code); }
        public class Cell { public Party Payer; public bool InPrice; public string Condition = ""; }
        /// <summary>
        /// Parses into local dictionaries and swaps them in only after the whole file and its
        /// coverage check have passed. A failed load therefore leaves the tables empty, not
        /// half-filled, because they are cleared first.
        /// </summary>
        public static bool Load(string file)
        {
            // The tables are cleared before parsing. After a failed load, Rule falls back to its
            // computed and Depends defaults, and Loaded reports false.
            cells = new Dictionary<string, Cell>(); riskStage = new Dictionary<string, Stage>();
            riskRule = new Dictionary<string, string>(); modeRule = new Dictionary<string, string>();
            var byKey = new Dictionary<string, Cell>();
			var byRisk = new Dictionary<string, Stage>();
			var byRule = new Dictionary<string, string>();
			var byMode = new Dictionary<string, string>();
            LoadError = null;
            try {
                foreach (string line in InstalledReferenceTable.ReadLines(file, "ValroLor.Incoterms2020")) {
					if (string.IsNullOrWhiteSpace(line) || line.StartsWith("//")) continue;
					string[] fields = line.Split('\t');
					if (fields[0] == "#RISK") {
						Stage rowStage;
						if (fields.Length < 4 || !Enum.TryParse(fields[2], true, out rowStage)
							|| !Enum.IsDefined(typeof(Stage), rowStage)) throw new FormatException("Invalid Incoterms risk entry.");
                        byRisk[fields[1]] = rowStage; byRule[fields[1]] = fields[3]; continue;
                    }
					if (fields[0] == "#MODE") {
						if (fields.Length < 3) throw new FormatException("Invalid Incoterms transport mode entry.");
                        byMode[fields[1]] = fields[2]; continue;
                    }
					// Any other line starting with "#" is a directive that is not used here, and
					// it is skipped.
					if (fields[0].StartsWith("#")) continue;
					Party rowPayer;
					if (fields.Length < 4 || fields[0] == "" || fields[1] == ""
						|| !Enum.TryParse(fields[2], true, out rowPayer) || !Enum.IsDefined(typeof(Party), rowPayer))
						throw new FormatException("Invalid Incoterms expense entry.");
					bool inPrice;
					// The in-price column accepts 0 or 1 as well as true or false in any case.
					// Anything else rejects the whole file.
					if (fields[3] == "0" || fields[3] == "1") inPrice = fields[3] == "1";
					else if (!bool.TryParse(fields[3], out inPrice)) throw new FormatException("Invalid Incoterms in-price value.");
					// A repeated term and type pair in the table silently replaces the earlier
					// row.
					byKey[fields[0] + "|" + fields[1]] = new Cell {
						Payer = rowPayer,
						InPrice = inPrice,
						Condition = fields.Length > 4 ? fields[4] : ""
					};
				}
                // Every rule must have a row for every non-computed expense type. Duties and taxes
                // are exempt because Rule derives them.
                foreach (string term in Incoterms) foreach (var t in Types)
                    if (!t.Computed && !byKey.ContainsKey(term + "|" + t.Code))
                        throw new FormatException("No rule for " + term + " / " + t.Code);
            } catch (Exception ex) {
                // Only data errors are turned into LoadError. Any other exception propagates to
                // the caller.
                if (!InstalledReferenceTable.IsDataError(ex)) throw;
                LoadError = ex.Message; return false;
            }
			cells = byKey; riskStage = byRisk; riskRule = byRule; modeRule = byMode; return true;
        }
        public static bool Loaded { get { return cells != null && LoadError == null; } }
        public static Cell Rule(string term, string type)
        {
            Cell c;
            // A table row wins even for a computed type, so the installed table can override the
            // DDP default for duties and taxes.
            if (cells != null && cells.TryGetValue(term + "|" + type, out c)) return c;
            var t = TypeOf(type);
            if (t != null && t.Computed) // duties and taxes: the seller's under DDP, otherwise the buyer's
                return new Cell { Payer = term == "DDP" ? Party.Seller : Party.Buyer, InPrice = term == "DDP" };
            // An expense with no row and no computed rule is left to the contract rather than
            // guessed.
            return new Cell { Payer = Party.Depends, Condition = "not covered by the Incoterms table: agree it in the contract" };
        }
		public static Stage RiskStage(string term)
		{ return RiskStage(term, PlaceKind.Unspecified); }
		public static Stage RiskStage(string term, PlaceKind kind)
		{ return (Stage)Math.Floor(RiskPosition(term, kind)); }
		// The integer part is the Stage at which risk passes.
		public static double RiskPosition(string term, PlaceKind kind) {
			// A named place at the buyer's premises moves DAP and DPU delivery further down the
			// route. For example, DAP goes from 3.95 to 6.95.
			bool relocated = kind == PlaceKind.BuyerPremises;
			if (term == "EXW") return 0.45;
			// FCA at any kind other than the seller's premises, including an unspecified kind, is
			// treated as handover at a terminal, one stage later than at the premises.
			if (term == "FCA" && kind != PlaceKind.SellerPremises) return 1.95;
			if (term == "FCA") return 0.95;
			if (term == "FAS") return 2.45;
			if (term == "FOB" || term == "CFR" || term == "CIF") return 2.95;
			if (term == "CPT" || term == "CIP") return 1.95;
			if (term == "DAP") return relocated ? 6.95 : 3.95;
			if (term == "DPU") return relocated ? 7.35 : 4.45;
			// DDP at a destination terminal passes risk one stage earlier than at any other named
			// place.
			if (term == "DDP") return kind == PlaceKind.DestTerminal ? 5.95 : 6.95;
			Stage stage;
			// The hard-coded rules above always win over the installed #RISK rows. A term found in
			// neither place defaults to 0.45, which is Stage 0.
			return riskStage != null && riskStage.TryGetValue(term, out stage) ? (int)stage + 0.95 : 0.45;
		}
		// Rejects only a place kind that cannot fit the rule; an unspecified kind always fits.
		public static bool PlaceFits(string term, PlaceKind kind)
		{
			if (kind == PlaceKind.Unspecified) return true;
			// An origin terminal counts as a seller-side place, alongside the seller's premises.
			bool seller = kind == PlaceKind.SellerPremises || kind == PlaceKind.OriginTerminal;
			if (term == "EXW" || term == "FCA") return seller;
			if (term == "FAS" || term == "FOB") return kind == PlaceKind.OriginTerminal;
			if (term == "CFR" || term == "CIF") return kind == PlaceKind.DestTerminal;
			// Every remaining rule, including one unknown to this code, accepts any place that is
			// not on the seller's side.
			return !seller;
		}
		/// <summary>
		/// Applies overrides that depend on the kind of named place and the destination country, on
		/// top of the table cell.
		/// </summary>
		public static Cell Rule(string term, string type, PlaceKind kind, string destCountry) {
			var basic = Rule(term, type);
			// FCA: at the seller's premises the buyer's carrier collects; at a terminal the seller carries the goods there.
			if (term == "FCA" && type == "PRECARRIAGE" && kind == PlaceKind.SellerPremises)
				return new Cell { Payer = Party.Buyer,
					Condition = "FCA at the seller's premises: the buyer's carrier collects there (B4, B9(a))" };
			if (term == "FCA" && type == "PRECARRIAGE" && kind == PlaceKind.OriginTerminal)
				return new Cell { Payer = Party.Seller, InPrice = true,
					Condition = "FCA at a terminal: the seller carries the goods there (A2(b), A9(a))" };
			if ((term == "DAP" || term == "DDP") && type == "DEST_TERMINAL_HANDLING"
				&& kind == PlaceKind.BuyerPremises)
				return new Cell { Payer = Party.Seller, InPrice = true,
					Condition = "named place inland: the port handling is part of the seller's carriage to it" };
			// The insurance payer becomes Depends for imports into Algeria, but InPrice is kept
			// from the table.
			if ((term == "CIF" || term == "CIP") && type == "CARGO_INSURANCE" && destCountry == "DZ")
				return new Cell { Payer = Party.Depends, InPrice = basic.InPrice,
					Condition = "the seller insures (A5); for an import into Algeria cover may have to be placed "
						+ "with an Algeria-approved insurer (Ord. 95-07 art. 194): say who pays the cover you enter" };
			return basic;
		}
		// The installed #RISK text for a rule; blank when unknown.
		public static string RiskRule(string term) {
			string text;
			return riskRule != null && riskRule.TryGetValue(term, out text) ? text : "";
		}
		/// <summary>
		/// A term outside SeaOnly is allowed for every mode, including an unknown term.
		/// </summary>
		public static bool ModeAllowed(string term, TransportMode m) { return !SeaOnly.Contains(term) || m == TransportMode.Sea; }

        // Returns the country's valuation basis. confirmed=false means it is a default the user must
        // verify with customs, not a legal fact - never state it as certain.
        public static string ValuationBasis(string country, out bool confirmed)
        {
            string b;
            // A mapped basis other than DZ is returned unconfirmed. A null country is looked up as
            // an empty string.
            confirmed = Basis.TryGetValue(country ?? "", out b) && country == "DZ"; // only DZ actually verified
            // An unmapped or null country gets CIF, and confirmed stays false.
            return b ?? "CIF"; // CIF for unmapped countries
        }
    }
}
