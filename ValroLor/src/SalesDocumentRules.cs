/*
 * Reads, checks and writes the versioned JSON that holds extra sales-document details, and turns
 * those details into labelled rows for display. SalesDocumentDetails.Decode is the single check
 * point: Encode builds JSON and then decodes it again, and Validate and Summary both start by
 * decoding a document's metadata. SalesDocumentRules holds document-level decisions: which
 * documents can be converted or cancelled, how seller and customer registration data is read back,
 * and how a saved document is copied into a new draft. Customer identifiers come either from a
 * version "2" registration record or from older separate fields merged with decoded registration
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace ValroLor
{
    /// <summary>
    /// An empty string means "not set" for every field. Decoding starts from these empty defaults,
    /// so any key absent from the JSON stays "".
    /// </summary>
    public sealed class SalesDocumentDetails
    {
        public string Language = "", Presentation = "", ValidUntil = "", PaymentTerms = "", DeliveryTerms = "",
            Incoterm = "", DeliveryPlace = "", OriginCountry = "", Packing = "", ShipmentDate = "",
            HsCode = "", GrossWeight = "", NetWeight = "",
            Transaction = "", PlaceOfSupplyCountry = "", DestinationCountry = "";
        /// <summary>
        /// Null or empty input returns all-empty details with no checks. The size cap counts UTF-8
        /// bytes, not characters: 6000 three-byte characters make 18000 bytes and are rejected. The
        /// version must be the text "1".
        /// </summary>
        public static SalesDocumentDetails Decode(string json)
        {
            var d = new SalesDocumentDetails();
            if (string.IsNullOrEmpty(json)) return d;
            if (Encoding.UTF8.GetByteCount(json) > 16384) throw new InvalidDataException("Document details exceed 16 KB.");
            var obj = SupplierDeskJson.Decode(json);
            if (SupplierDeskJson.Text(obj, "version") != "1") throw new InvalidDataException("Unsupported document details version.");
            d.Language = SupplierDeskJson.Text(obj, "language");
            var recipientLanguage = SupplierDeskJson.Text(obj, "recipientLanguage");
            // A recipientLanguage overrides language, but only "pt" or "ar" are accepted there.
            // Encode stores these two under recipientLanguage and writes "en" as language, so the
            // pair survives a round trip.
            if (recipientLanguage != "")
            {
                if (recipientLanguage != "pt" && recipientLanguage != "ar")
                    throw new InvalidDataException("Select an available document language.");
                d.Language = recipientLanguage;
            }
            d.Presentation = SupplierDeskJson.Text(obj, "presentation");
            d.ValidUntil = SupplierDeskJson.Text(obj, "validUntil");
            d.PaymentTerms = SupplierDeskJson.Text(obj, "paymentTerms");
            d.DeliveryTerms = SupplierDeskJson.Text(obj, "deliveryTerms");
            d.Incoterm = SupplierDeskJson.Text(obj, "incoterm");
            d.DeliveryPlace = SupplierDeskJson.Text(obj, "deliveryPlace");
            d.OriginCountry = SupplierDeskJson.Text(obj, "originCountry");
            d.Packing = SupplierDeskJson.Text(obj, "packing");
            d.ShipmentDate = SupplierDeskJson.Text(obj, "shipmentDate");
            d.HsCode = SupplierDeskJson.Text(obj, "hsCode");
            d.GrossWeight = SupplierDeskJson.Text(obj, "grossWeight"); d.NetWeight = SupplierDeskJson.Text(obj, "netWeight");
            // These fields are normalised before they are checked. " Export " becomes "export",
            // and "dz" becomes "DZ" and passes the country check below.
            d.Transaction = SupplierDeskJson.Text(obj, "transaction").Trim().ToLowerInvariant();
            d.PlaceOfSupplyCountry = SupplierDeskJson.Text(obj, "placeOfSupplyCountry").Trim().ToUpperInvariant();
            d.DestinationCountry = SupplierDeskJson.Text(obj, "destinationCountry").Trim().ToUpperInvariant();
            // This check runs after the override, so "pt" and "ar" must also appear in
            // SalesDocumentText.Languages.
            if (d.Language != "" && !SalesDocumentText.Languages.Contains(d.Language)) throw new InvalidDataException("Select an available document language.");
            if (d.Presentation != "" && d.Presentation != "tax" && d.Presentation != "commercial") throw new InvalidDataException("Invalid invoice presentation.");
            if (d.Transaction != "" && d.Transaction != "domestic" && d.Transaction != "export") throw new InvalidDataException("Select Domestic or Export for the transaction.");
            // Only the free-text fields get the length and control-character check, because the
            // other fields are matched against fixed values above. CR and LF are allowed so that
            // multi-line terms pass.
            foreach (var field in new[] { d.ValidUntil, d.PaymentTerms, d.DeliveryTerms, d.Incoterm, d.DeliveryPlace, d.OriginCountry, d.Packing, d.ShipmentDate, d.HsCode, d.GrossWeight, d.NetWeight })
                if (field.Length > 1200 || field.Any(c => char.IsControl(c) && c != '\r' && c != '\n')) throw new InvalidDataException("Document detail is invalid or too long.");
            // Dates must match yyyy-MM-dd exactly, so a month written without its leading zero
            // fails.
            foreach (var date in new[] { d.ValidUntil, d.ShipmentDate })
            {
                DateTime parsed;
                if (date != "" && !IsoDate(date, out parsed)) throw new InvalidDataException("Use YYYY-MM-DD for validity and shipment dates.");
            }
            // OriginCountry is not uppercased during decoding, so a lowercase origin fails here
            // while a lowercase place of supply passes.
            foreach (var code in new[] { d.OriginCountry, d.PlaceOfSupplyCountry, d.DestinationCountry })
                if (code != "" && (code.Length != 2 || code.Any(c => c < 'A' || c > 'Z')))
                    throw new InvalidDataException("Use two-letter country codes for origin, place of supply and destination.");
            return d;
        }
        /// <summary>
        /// Transaction and the two supply countries are normalised the same way Decode does it, and
        /// a null value in any of these three becomes "".
        /// </summary>
        public static string Encode(SalesDocumentDetails d)
        {
            if (d == null) throw new ArgumentNullException("d");
            var recipientLanguage = d.Language == "pt" || d.Language == "ar";
            var values = new Dictionary<string, object>{{"version",1},{"language",recipientLanguage?"en":d.Language},{"presentation",d.Presentation},
                {"validUntil",d.ValidUntil},{"paymentTerms",d.PaymentTerms},{"deliveryTerms",d.DeliveryTerms},{"incoterm",d.Incoterm},
                {"deliveryPlace",d.DeliveryPlace},{"originCountry",d.OriginCountry},{"packing",d.Packing},{"shipmentDate",d.ShipmentDate},
                {"hsCode",d.HsCode},{"grossWeight",d.GrossWeight},{"netWeight",d.NetWeight},
                {"transaction",(d.Transaction ?? "").Trim().ToLowerInvariant()},{"placeOfSupplyCountry",(d.PlaceOfSupplyCountry ?? "").Trim().ToUpperInvariant()},
                {"destinationCountry",(d.DestinationCountry ?? "").Trim().ToUpperInvariant()}};
            if (recipientLanguage) values["recipientLanguage"] = d.Language;
            var json = SupplierDeskJson.Encode(values);
            // The result of decoding is discarded. The call is made only so that it throws
            // InvalidDataException for any details Decode would reject, and such JSON is never
            // returned.
            Decode(json);
            return json;
        }
        /// <summary>
        /// Parsing uses the invariant culture and one exact format, so the outcome does not depend
        /// on the machine's locale.
        /// </summary>
        static bool IsoDate(string value, out DateTime date)
        {
            return DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
        }
        /// <summary>
        /// Malformed metadata throws for every document type. The validity rule applies only to QUO
        /// documents where both dates parse, and because the test is strictly "less than", a
        /// validity date equal to the document date passes.
        /// </summary>
        public static void Validate(ImsDoc document)
        {
            var d = Decode(document.DocumentMetadata);
            if (d.ValidUntil != "")
            {
                DateTime validUntil, documentDate;
                if (IsoDate(document.Date, out documentDate) && IsoDate(d.ValidUntil, out validUntil) && validUntil < documentDate && document.Type == "QUO")
                    throw new InvalidDataException(SalesDocumentText.Get("validityError"));
            }
        }
        /// <summary>
        /// Rows come out in a fixed order: transaction, place of supply, destination, validUntil
        /// (quotes only), then the listed terms. Empty values are skipped. The transaction value is
        /// itself looked up as a text key ("domestic" or "export"), while the other values are
        /// shown as stored.
        /// </summary>
        public IEnumerable<KeyValuePair<string,string>> Rows(string type, string language)
        {
            if (Transaction != "") yield return Row("transaction", SalesDocumentText.Get(Transaction, language), language);
            if (PlaceOfSupplyCountry != "") yield return Row("placeOfSupplyCountry", PlaceOfSupplyCountry, language);
            if (DestinationCountry != "") yield return Row("destinationCountry", DestinationCountry, language);
            if (type == "QUO" && ValidUntil != "") yield return Row("validUntil", ValidUntil, language);
            foreach (var pair in new[] { new[]{"paymentTerms",PaymentTerms},new[]{"deliveryTerms",DeliveryTerms},new[]{"incoterm",Incoterm},
                new[]{"deliveryPlace",DeliveryPlace},new[]{"originCountry",OriginCountry},new[]{"packing",Packing},
                new[]{"shipmentDate",ShipmentDate},new[]{"hsCode",HsCode},new[]{"grossWeight",GrossWeight},new[]{"netWeight",NetWeight} })
                if (pair[1] != "") yield return Row(pair[0], pair[1], language);
        }
        /// <summary>
        /// Only the label is looked up in the requested language; the value passes through
        /// unchanged.
        /// </summary>
        static KeyValuePair<string,string> Row(string key,string value,string language) { return new KeyValuePair<string,string>(SalesDocumentText.Get(key,language), value); }
        /// <summary>
        /// Each row becomes "Label: value", and the rows are joined with "\n". Empty metadata gives
        /// an empty string, because Decode then returns all-empty details.
        /// </summary>
        public static string Summary(ImsDoc document, string language)
        {
            return string.Join("\n", Decode(document.DocumentMetadata).Rows(document.Type, language).Select(x=>x.Key+": "+x.Value).ToArray());
        }
    }

    /// <summary>
    /// ToString shows the translated text for Code, while Code keeps the raw value.
    /// </summary>
    public sealed class SalesDocumentChoice
    {
        public string Code;
        public SalesDocumentChoice(string code) { Code = code; }
        public override string ToString() { return SalesDocumentText.Get(Code); }
    }

    public static class SalesDocumentRules
    {
        /// <summary>
        /// Only saved documents (non-empty No) of type PRO or QUO with status "open" qualify.
        /// </summary>
        public static bool CanConvert(ImsDoc d) { return d != null && d.No != "" && (d.Type == "PRO" || d.Type == "QUO") && d.Status == "open"; }
        /// <summary>
        /// Any saved document qualifies unless it is already cancelled or converted.
        /// </summary>
        public static bool CanCancel(ImsDoc d) { return d != null && d.No != "" && d.Status != "cancelled" && d.Status != "converted"; }
        /// <summary>
        /// Any one marker is enough: quote type, any metadata, a customer country or registration,
        /// or a seller snapshot with the "sales.document.v1" key.
        /// </summary>
        public static bool UsesReviewedCaptions(ImsDoc d)
        {
            return d != null && (d.Type == "QUO" || !string.IsNullOrEmpty(d.DocumentMetadata) ||
                !string.IsNullOrEmpty(d.CustCountry) || !string.IsNullOrEmpty(d.CustRegistration) ||
                ImsStore.SellerOf(d).ContainsKey("sales.document.v1"));
        }
        /// <summary>
        /// Builds a profile from the seller key/value map of a document. Missing keys become "",
        /// and the language falls back to "en".
        /// </summary>
        public static CompanyProfile LegacySnapshotProfile(ImsDoc d)
        {
            var seller = ImsStore.SellerOf(d);
            Func<string, string> text = k => seller.TryGetValue(k, out var value) ? value : "";
            var p = new CompanyProfile { Company=text("company"), Activity=text("activity"), Address=text("address"), Phone=text("phone"), Email=text("email"), Capital=text("capital"), Rib=text("rib"), Bank=text("bank"), Currency=text("currency"), Language=text("document.language"), Country=text("document.issuer.country") };
            if (p.Language=="") p.Language="en";
            // Identifiers are added in the order nif, nis, rc, ai, each labelled with its key in
            // upper case, and empty ones are skipped.
            foreach (var key in new[]{"nif","nis","rc","ai"}) if (text(key)!="") p.Identifiers.Add(new CompanyIdentifier{Key=key,Label=key.ToUpperInvariant(),Value=text(key)});
            return p;
        }
        /// <summary>
        /// An empty country is allowed. Otherwise the code must be exactly two uppercase ASCII
        /// letters, and a lowercase code is rejected because it is not normalised first.
        /// </summary>
        public static void ValidateRegistration(string country,string registration)
        {
            if (country!="" && !System.Text.RegularExpressions.Regex.IsMatch(country??"","^[A-Z]{2}$")) throw new InvalidDataException("Use a two-letter customer country code.");
            PartyRegistration.Validate(registration);
        }
        /// <summary>
        /// Rejects null, values longer than size, and any control character other than CR or LF.
        /// </summary>
        static void Bound(string value,int size) { if (value==null || value.Length>size || value.Any(c=>char.IsControl(c)&&c!='\r'&&c!='\n')) throw new InvalidDataException("Customer registration field is invalid or too long."); }
        public static List<CompanyIdentifier> DecodeRegistration(string json)
        {
            return PartyRegistration.All(json);
        }
        /// <summary>
        /// Writes version 1 with a key/label/value list, then decodes it, so anything
        /// DecodeRegistration rejects throws before the JSON is returned.
        /// </summary>
        public static string EncodeRegistration(IEnumerable<CompanyIdentifier> fields)
        {
            var json=SupplierDeskJson.Encode(new Dictionary<string,object>{{"version",1},{"fields",fields.Select(x=>(object)new Dictionary<string,object>{{"key",x.Key},{"label",x.Label},{"value",x.Value}}).ToList()}});
            DecodeRegistration(json); return json;
        }
        /// <summary>
        /// Existing fields are kept, and country identifiers are appended when their key is not
        /// already present (ignoring case). For example, an existing "NIF" blocks a suggested
        /// "nif". Nothing is added once the list holds 32 fields.
        /// </summary>
        public static List<CompanyIdentifier> SuggestedRegistration(string country,string existing)
        {
            var fields=DecodeRegistration(existing);
            foreach (var id in CompanyCountries.Identifiers(country)) if (fields.Count<32 && !fields.Any(x=>string.Equals(x.Key,id.Key,StringComparison.OrdinalIgnoreCase))) fields.Add(id);
            return fields;
        }
        /// <summary>
        /// Version "2" records show only their visible, non-empty fields. Otherwise the four older
        /// fields come first, dropping any whose key (ignoring case) and exact value repeat a
        /// decoded field, and the non-empty decoded fields follow. With CustNif "123", a field nif
        /// "123" prints once, while a field nif "456" gives two lines.
        /// </summary>
        public static string CustomerIdentifiers(ImsDoc d)
        {
            if (!string.IsNullOrEmpty(d.CustRegistration) && SupplierDeskJson.Text(SupplierDeskJson.Decode(d.CustRegistration),"version")=="2")
                return string.Join("\n",PartyRegistration.Fields(d.CustCountry,d.CustRegistration,"","","","").Where(x=>x.Visible&&x.Value!="").Select(x=>x.Label+": "+x.Value).ToArray());
            var fields=DecodeRegistration(d.CustRegistration);
            var legacy=new[]{new CompanyIdentifier{Key="nif",Label="NIF",Value=d.CustNif},new CompanyIdentifier{Key="nis",Label="NIS",Value=d.CustNis},new CompanyIdentifier{Key="rc",Label="RC",Value=d.CustRc},new CompanyIdentifier{Key="ai",Label="AI",Value=d.CustAi}};
            return string.Join("\n",legacy.Where(x=>x.Value!=""&&!fields.Any(f=>string.Equals(f.Key,x.Key,StringComparison.OrdinalIgnoreCase)&&f.Value==x.Value)).Concat(fields.Where(x=>x.Value!="")).Select(x=>x.Label+": "+x.Value).ToArray());
        }
        /// <summary>
        /// Only a saved source can be copied. The copy has no No and takes no Status. DueDate is
        /// kept only for "TERME" payment when it is not before the new date by ordinal comparison,
        /// which matches date order when both are fixed-width yyyy-MM-dd strings; otherwise the new
        /// date is used.
        /// </summary>
        public static ImsDoc CopyDraft(ImsDoc source,string date)
        {
            if (source==null || source.No=="") throw new InvalidOperationException(L.T("saveFirst"));
            var d=new ImsDoc{Type=source.Type,Date=date,CustomerId=source.CustomerId,CustName=source.CustName,CustAddress=source.CustAddress,CustPhone=source.CustPhone,CustNif=source.CustNif,CustNis=source.CustNis,CustRc=source.CustRc,CustAi=source.CustAi,CustActivity=source.CustActivity,CustPro=source.CustPro,CustCountry=source.CustCountry,CustRegistration=source.CustRegistration,TvaRate=source.TvaRate,Timbre=source.Timbre,Payment=source.Payment,Note=source.Note,WarehouseId=source.WarehouseId,DueDate=source.Payment=="TERME" && string.CompareOrdinal(source.DueDate,date)>=0?source.DueDate:date,Currency=source.Currency,BaseCurrency=source.BaseCurrency,FxRate=source.FxRate,FxDate=source.FxDate,FxSource=source.FxSource,ManualStampConfirmed=source.ManualStampConfirmed,DocumentMetadata=source.DocumentMetadata};
            // Each line is rebuilt as a new ImsLine, and only item, number, name, quantity and
            // price are carried over.
            foreach (var l in source.Lines) d.Lines.Add(new ImsLine{ItemId=l.ItemId,Number=l.Number,Name=l.Name,Qty=l.Qty,Price=l.Price});
            return d;
        }
    }
}
