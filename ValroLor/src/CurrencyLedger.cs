/*
 * Keeps money amounts comparable in a single base currency. A workspace counts as confirmed once
 * its settings hold a confirmation stamp and a three-letter base code; until then, amounts are
 * used as stored and the "currency" setting names the currency. Drafts get a rate through
 * SetDraftRate and are checked by ValidateDraft. FreezeDocument then fills in a same-currency rate
 * where needed and stores BaseNet. Later reads (BaseValue, DocumentBaseNet, PaymentBase) recompute
 * values and throw when a stored snapshot disagrees. CurrencyPayments keeps each payment's rate
 * snapshot in its own XML file, bound to the exact row text by SHA-256.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace ValroLor
{
    public sealed class CurrencyRate
    {
        public string Currency = "";
        public string BaseCurrency = "";
        public decimal Rate = 1m;
        public string Date = "";
        public string Source = "";
        public decimal Convert(decimal amount) { return ImsStore.R2(amount * Rate); }
    }

    public static class CurrencyLedger
    {
        internal const string BaseKey = "money.base_currency";
        internal const string ConfirmedKey = "money.legacy_confirmed_utc";
        /// <summary>
        /// A null store, a missing key and a null value all read as "".
        /// </summary>
        private static string Setting(ImsStore ims, string key) { string value; return ims == null || !ims.Settings.TryGetValue(key, out value) ? "" : value ?? ""; }
        /// <summary>
        /// Trims and upper-cases the value; "da" becomes "DZD", and null becomes "".
        /// </summary>
        public static string Code(string value) { string code = (value ?? "").Trim().ToUpperInvariant(); return code == "DA" ? "DZD" : code; }
        /// <summary>
        /// The base code is tested raw, so a stored "dzd" leaves the workspace unconfirmed even
        /// when the stamp is set.
        /// </summary>
        public static bool Confirmed(ImsStore ims) { return Setting(ims, ConfirmedKey) != "" && Regex.IsMatch(Setting(ims, BaseKey), "^[A-Z]{3}$"); }
        /// <summary>
        /// Before confirmation, the base is the normalised "currency" setting, which may be "" or
        /// something that is not a three-letter code.
        /// </summary>
        public static string BaseCurrency(ImsStore ims) { return Confirmed(ims) ? Setting(ims, BaseKey) : Code(Setting(ims, "currency")); }
        public static string DisplayCurrency(ImsStore ims) { return BaseCurrency(ims) + (Confirmed(ims) ? "" : " · " + CurrencyText.T("moneyUnconfirmed")); }
        internal static bool CanPreviewStockValue(ImsStore ims, string currency)
        {
            string saved = Code(Setting(ims, BaseKey));
            // Rejects a value that is not a three-letter code, a code that differs from an already
            // saved base, and USD while a new workspace is pending.
            if (!Regex.IsMatch(currency, "^[A-Z]{3}$") || (saved != "" && saved != currency) || (currency == "USD" && ims.NewWorkspacePending)) return false;
            // Runs the full history check without accepting untagged documents, turning any
            // failure into false.
            try { ValidateHistoricalCurrencies(ims, currency, false); } catch (InvalidOperationException) { return false; }
            return true;
        }
        internal static void ValidateHistoricalCurrencies(ImsStore ims, string currency, bool allowUntagged)
        {
            foreach (ImsDoc document in ims.Docs)
            {
                string historical = HistoricalCurrency(document);
                // A document with a snapshot needs a valid rate, the target base, a currency
                // matching the seller's historical one (or the target when there is none), and a
                // stored BaseNet equal to the recomputed Net × FxRate.
                if (document.Currency != "" || document.FxRate > 0m)
                {
                    ValidateRate(DocumentRate(document), document.Date);
                    if (document.BaseCurrency != currency || document.Currency != (historical == "" ? currency : historical) || ImsStore.R2(document.Net * document.FxRate) != document.BaseNet) throw new InvalidOperationException(CurrencyText.T("moneyErrLegacy"));
                }
                else if (historical == "" ? !allowUntagged : historical != currency) throw new InvalidOperationException(CurrencyText.T("moneyErrLegacy"));
            }
        }
        /// <summary>
        /// Reads "currency" from the document's seller data and normalises it, or returns "" when
        /// that key is absent.
        /// </summary>
        public static string HistoricalCurrency(ImsDoc document) { string value; return ImsStore.SellerOf(document).TryGetValue("currency", out value) ? Code(value) : ""; }
        /// <summary>
        /// Order of precedence: the document's own currency, then the seller's, then the "currency"
        /// setting.
        /// </summary>
        public static string DocumentCurrency(ImsStore ims, ImsDoc document) { if (!string.IsNullOrEmpty(document.Currency)) return Code(document.Currency); string value = HistoricalCurrency(document); return value == "" ? Code(Setting(ims, "currency")) : value; }
        public static CurrencyRate DocumentRate(ImsDoc document) { return new CurrencyRate { Currency = document.Currency, BaseCurrency = document.BaseCurrency, Rate = document.FxRate, Date = document.FxDate, Source = document.FxSource }; }
        public static void ValidateRate(CurrencyRate rate, string transactionDate)
        {
            // Both codes must be three letters after normalisation, and the rate must lie in (0,
            // 1000000000].
            if (rate == null || !Regex.IsMatch(Code(rate.Currency), "^[A-Z]{3}$") || !Regex.IsMatch(Code(rate.BaseCurrency), "^[A-Z]{3}$") || rate.Rate <= 0m || rate.Rate > 1000000000m) throw new InvalidOperationException(CurrencyText.T("moneyErrRate"));
            // The transaction date must be strict yyyy-MM-dd in the invariant culture.
            DateTime parsed, transaction; if (!DateTime.TryParseExact(transactionDate ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out transaction)) throw new InvalidOperationException(CurrencyText.T("moneyErrDate"));
            // A same-currency rate must be exactly 1, and it skips the date and source checks.
            if (Code(rate.Currency) == Code(rate.BaseCurrency)) { if (rate.Rate != 1m) throw new InvalidOperationException(CurrencyText.T("moneyErrRate")); return; }
            // A foreign rate's date may not be after the transaction or after today; its source
            // must be non-blank, not the reserved "same currency" text, at most 500 characters and
            // free of control characters.
            if (!DateTime.TryParseExact(rate.Date ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) || parsed.Date > transaction.Date || parsed.Date > DateTime.Today || string.IsNullOrWhiteSpace(rate.Source) || string.Equals(rate.Source.Trim(), "same currency", StringComparison.OrdinalIgnoreCase) || rate.Source.Length > 500 || rate.Source.Any(char.IsControl)) throw new InvalidOperationException(CurrencyText.T("moneyErrDate"));
        }
        /// <summary>
        /// The plan feature check runs before the baseline check.
        /// </summary>
        public static void RequireBaseline(ImsStore ims) { PlanAccess.Require("multicurrency"); if (!Confirmed(ims)) throw new InvalidOperationException(CurrencyText.T("moneyErrBaseline")); }
        public static void ValidateDraft(ImsStore ims, ImsDoc document)
        {
            string currency = DocumentCurrency(ims, document), baseCurrency = BaseCurrency(ims);
            // Using a currency other than the "currency" setting, or carrying a foreign snapshot,
            // needs both the multicurrency plan and a confirmed base.
            if (currency != Code(Setting(ims, "currency")) || (document.FxRate > 0m && document.Currency != document.BaseCurrency)) RequireBaseline(ims);
            if (currency != baseCurrency) { RequireBaseline(ims); ValidateRate(DocumentRate(document), document.Date); if (document.Currency != currency || document.BaseCurrency != baseCurrency) throw new InvalidOperationException(CurrencyText.T("moneyErrBaseMismatch")); }
            // A cash document in a foreign currency needs a manually confirmed stamp that is not
            // negative.
            if (Confirmed(ims) && currency != baseCurrency && document.Payment == "CASH" && (!document.ManualStampConfirmed || document.Timbre < 0m)) throw new InvalidOperationException(CurrencyText.T("moneyErrStamp"));
        }
        public static void FreezeDocument(ImsStore ims, ImsDoc document)
        {
            ValidateDraft(ims, document);
            // While unconfirmed, no rate is written; BaseNet mirrors Net only on documents that
            // carry a currency tag.
            if (!Confirmed(ims)) { if (document.Currency != "") document.BaseNet = document.Net; return; }
            string currency = DocumentCurrency(ims, document), baseCurrency = BaseCurrency(ims);
            // The identity snapshot with source "same currency" passes ValidateRate only because
            // equal codes return before the source check.
            if (currency == baseCurrency) { document.Currency = currency; document.BaseCurrency = baseCurrency; document.FxRate = 1m; document.FxDate = document.Date; document.FxSource = "same currency"; }
            ValidateRate(DocumentRate(document), document.Date);
            // BaseNet is derived last, after validation, so a frozen document always has a
            // snapshot that passed ValidateRate.
            document.BaseNet = ImsStore.R2(document.Net * document.FxRate);
        }
        public static decimal BaseValue(ImsStore ims, ImsDoc document, decimal amount)
        {
            if (!Confirmed(ims)) return amount;
            if (document.Currency != "" || document.FxRate > 0m)
            {
                ValidateRate(DocumentRate(document), document.Date);
                // The snapshot's base must still match the workspace base; otherwise the amount
                // cannot be converted.
                if (document.BaseCurrency != BaseCurrency(ims)) throw new InvalidOperationException(CurrencyText.T("moneyErrBaseMismatch"));
                return ImsStore.R2(amount * document.FxRate);
            }
            // An untagged document counts as base currency unless its seller's currency says
            // otherwise.
            string historical = HistoricalCurrency(document); if (historical != "" && historical != BaseCurrency(ims)) throw new InvalidOperationException(CurrencyText.T("moneyErrLegacy"));
            return amount;
        }
        /// <summary>
        /// Recomputes the base net and also requires it to equal the stored BaseNet whenever a rate
        /// exists.
        /// </summary>
        public static decimal DocumentBaseNet(ImsStore ims, ImsDoc document) { decimal value = BaseValue(ims, document, document.Net); if (Confirmed(ims) && document.FxRate > 0m && value != document.BaseNet) throw new InvalidOperationException(CurrencyText.T("moneyErrSnapshot")); return value; }
        /// <summary>
        /// Rounds to 4 decimals away from zero; for example, a price of 10 at rate 0.123456 gives
        /// 1.23456, which becomes 1.2346.
        /// </summary>
        public static decimal BaseLinePrice(ImsStore ims, ImsDoc document, ImsLine line) { if (!Confirmed(ims) || document.FxRate <= 0m) return line.Price; return Math.Round(line.Price * document.FxRate, 4, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Only the price is converted; Cost is used as stored.
        /// </summary>
        public static decimal BaseProfit(ImsStore ims, ImsDoc document) { return document.Lines.Sum(line => ImsStore.R2(line.Qty * (BaseLinePrice(ims, document, line) - line.Cost))); }
        public static decimal PaymentBase(ImsStore ims, PayRow payment)
        {
            // An untagged payment amount is returned as is, even before confirmation; a tagged one
            // requires a confirmed base.
            if (payment.Currency == "") return payment.Amount; if (!Confirmed(ims)) throw new InvalidOperationException(CurrencyText.T("moneyErrBaseline"));
            CurrencyRate rate = new CurrencyRate { Currency = payment.Currency, BaseCurrency = payment.BaseCurrency, Rate = payment.FxRate, Date = payment.FxDate, Source = payment.FxSource }; ValidateRate(rate, payment.Date);
            // The stored BaseAmount must equal the recomputed conversion, so an edited amount or
            // rate is detected.
            if (rate.BaseCurrency != BaseCurrency(ims) || rate.Convert(payment.Amount) != payment.BaseAmount) throw new InvalidOperationException(CurrencyText.T("moneyErrSnapshot"));
            return payment.BaseAmount;
        }
        public static void SetDraftRate(ImsStore ims, ImsDoc document, CurrencyRate rate, bool manualStamp, decimal stamp)
        {
            // Needs sales write permission and is limited to drafts with no number (No == ""); a
            // negative stamp is rejected.
            EmployeeAccess.Require("sales.write"); ims.Guard(); if (document.No != "") throw new InvalidOperationException(CurrencyText.T("moneyErrImmutable")); if (stamp < 0m) throw new InvalidOperationException(CurrencyText.T("moneyErrStamp"));
            string currency = Code(rate.Currency), baseCurrency = BaseCurrency(ims); if (currency != baseCurrency) { RequireBaseline(ims); ValidateRate(rate, document.Date); }
            // The rate's base is compared without normalisation, so it must already be an
            // upper-case code.
            if (rate.BaseCurrency != baseCurrency) throw new InvalidOperationException(CurrencyText.T("moneyErrBaseMismatch"));
            // For the same currency, the caller's rate, date and source are ignored and the
            // identity values are stored instead.
            document.Currency = currency; document.BaseCurrency = baseCurrency; document.FxRate = currency == baseCurrency ? 1m : rate.Rate; document.FxDate = currency == baseCurrency ? document.Date : rate.Date; document.FxSource = currency == baseCurrency ? "same currency" : rate.Source; document.ManualStampConfirmed = manualStamp; document.Timbre = ImsStore.R2(stamp);
        }
    }
    public sealed class CurrencyPaymentSnapshot
    {
        /// <summary>
        /// ReadSnapshot accepts only Version 1.
        /// </summary>
        public int Version = 1, Sequence;
        public string RowSha256 = "", Currency = "", BaseCurrency = "", FxDate = "", FxSource = "";
        public decimal FxRate, BaseAmount;
    }
    internal static class CurrencyPayments
    {
        internal const string Marker = "currency-v1";
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(CurrencyPaymentSnapshot));
        /// <summary>
        /// Sequence numbers below 1 are rejected; each snapshot is stored at
        /// currency-payments/&lt;sequence&gt;.xml under the store folder.
        /// </summary>
        private static string FileOf(ImsStore ims, int sequence) { if (sequence < 1) throw new InvalidDataException(CurrencyText.T("moneyErrSnapshot")); return Path.Combine(Path.Combine(ims.Folder, "currency-payments"), sequence.ToString(CultureInfo.InvariantCulture) + ".xml"); }
        /// <summary>
        /// Lowercase hex SHA-256 of the row's UTF-8 bytes, written without a BOM.
        /// </summary>
        private static string Hash(string row) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(new UTF8Encoding(false).GetBytes(row))).Replace("-", "").ToLowerInvariant(); }
        internal static void Prepare(ImsStore ims, PayRow row, string exactRow)
        {
            CurrencyLedger.RequireBaseline(ims); CurrencyRate rate = new CurrencyRate { Currency = row.Currency, BaseCurrency = row.BaseCurrency, Rate = row.FxRate, Date = row.FxDate, Source = row.FxSource }; CurrencyLedger.ValidateRate(rate, row.Date);
            // Besides matching the recomputed conversion, the base amount must be positive.
            if (row.BaseCurrency != CurrencyLedger.BaseCurrency(ims) || rate.Convert(row.Amount) != row.BaseAmount || row.BaseAmount <= 0m) throw new InvalidOperationException(CurrencyText.T("moneyErrSnapshot"));
            CurrencyPaymentSnapshot snapshot = new CurrencyPaymentSnapshot { Sequence = row.Seq, RowSha256 = Hash(exactRow), Currency = row.Currency, BaseCurrency = row.BaseCurrency, FxRate = row.FxRate, FxDate = row.FxDate, FxSource = row.FxSource, BaseAmount = row.BaseAmount };
            string path = FileOf(ims, row.Seq), temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The snapshot is written to a temporary file first, then swapped in with File.Replace
            // (keeping a .bak copy) or moved, so the target file changes in one step.
            try { using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { using (XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false })) Serializer.Serialize(writer, snapshot); output.Flush(true); } if (File.Exists(path)) File.Replace(temporary, path, path + ".bak", true); else File.Move(temporary, path); }
            finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (Exception) { } }
        }
        internal static void Apply(ImsStore ims, PayRow row, string exactRow)
        {
            // Only rows whose By field holds the marker have a snapshot file; other rows are left
            // alone.
            if (row.By != Marker) return;
            CurrencyPaymentSnapshot snapshot = ReadSnapshot(FileOf(ims, row.Seq), row.Seq, exactRow);
            row.Currency = snapshot.Currency; row.BaseCurrency = snapshot.BaseCurrency; row.FxRate = snapshot.FxRate; row.FxDate = snapshot.FxDate; row.FxSource = snapshot.FxSource; row.BaseAmount = snapshot.BaseAmount;
            // PaymentBase is called here only for its checks; its result is discarded.
            if (!CurrencyLedger.Confirmed(ims)) throw new InvalidDataException(CurrencyText.T("moneyErrBaseline")); CurrencyLedger.PaymentBase(ims, row);
        }
        internal static CurrencyPaymentSnapshot ReadSnapshot(string path, int sequence, string exactRow)
        {
            // The size check runs before parsing, using the same 16384 limit that the reader
            // enforces.
            FileInfo info = new FileInfo(path); if (!info.Exists || info.Length > 16384) throw new InvalidDataException(CurrencyText.T("moneyErrSnapshot"));
            // DTDs are prohibited and no resolver is set, so the snapshot XML cannot pull in
            // external content.
            CurrencyPaymentSnapshot value; using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16384 })) value = (CurrencyPaymentSnapshot)Serializer.Deserialize(reader);
            // The hash ties the snapshot to the exact row text; any change to that text makes the
            // snapshot invalid.
            if (value.Version != 1 || value.Sequence != sequence || value.RowSha256 != Hash(exactRow)) throw new InvalidDataException(CurrencyText.T("moneyErrSnapshot"));
            return value;
        }
    }
}
