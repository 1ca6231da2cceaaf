using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace ValroLor
{
    /// <summary>A request for quotation: which parts, where they should be delivered,
    /// when an answer is needed. Line order is kept exactly as the user had it.</summary>
    public sealed class RfqRequest
    {
        public string Number = "";
        public string CreatedUtc = "";
        public string DeliverTo = "";
        /// <summary>yyyy-MM-dd, empty for no date. Stored normalised.</summary>
        public string ReplyBy = "";
        /// <summary>True when "no answer date" is ticked; ReplyBy stays empty.</summary>
        public bool ReplyByOff;
        public string Notes = "";
        public List<RfqLine> Lines = new List<RfqLine>();
        public string DeskId = "";

        public IEnumerable<string> Brands
        {
            // Blank brands are skipped, and brands that differ only by case are counted once. The
            // first spelling met is kept.
            get { return Lines.Select(delegate(RfqLine l) { return l.Brand.Trim(); }).Where(delegate(string b) { return b.Length > 0; }).Distinct(StringComparer.OrdinalIgnoreCase); }
        }
    }

    public sealed class RfqLine
    {
        public string Brand = "";
        public string Reference = "";
        public string Name = "";
        public string Unit = "pcs";
        /// <summary>
        /// A new line defaults to one piece. Compose leaves the unit "pcs" out of the mail text.
        /// </summary>
        public decimal Qty = 1;
        /// <summary>False for a row that came from the catalogue, true for something the
        /// user typed.</summary>
        public bool Typed;
    }

    /// <summary>How a supplier was found and what is known about it. Contacts are never
    /// replaced: a website change adds an entry that supersedes the old one, and the old
    /// one remains, marked unused, with the reason.</summary>
    public sealed class RfqContact
    {
        public string Kind = "";
        public string Value = "";
        public string SourceUrl = "";
        public string FoundUtc = "";
        public string Evidence = "";
        public bool Use = true;
    }

    public sealed class RfqSupplier
    {
        public string Key = "";
        public string Name = "";
        public string Country = "";
        public string Website = "";
        public string Brands = "";
        /// <summary>Semicolon-separated: distributor, maker, reseller, wholesaler, recycler,
        /// repair, exporter, retailer – whatever the page itself says, never inferred.</summary>
        public string Roles = "";
        /// <summary>Where the supplier was found, for a listing.</summary>
        public string Fair = "";
        public string SavedId = "";
        public bool DoNotContact;
        public string AddedUtc = "";
        public List<RfqContact> Contacts = new List<RfqContact>();

        /// <summary>
        /// Only contacts that are still in use, of the given kind and not blank. Superseded entries
        /// stay in Contacts but are skipped here.
        /// </summary>
        public IEnumerable<RfqContact> Usable(string kind)
        {
            return Contacts.Where(delegate(RfqContact c) { return c.Use && c.Kind == kind && c.Value.Trim().Length > 0; });
        }

        /// <summary>
        /// The first usable contact wins, so the order of entries decides which address is used.
        /// This returns "" when there is none.
        /// </summary>
        public string Email { get { RfqContact c = Usable("email").FirstOrDefault(); return c == null ? "" : c.Value; } }
        public string WhatsApp { get { RfqContact c = Usable("whatsapp").FirstOrDefault(); return c == null ? "" : c.Value; } }
        public string WeChat { get { RfqContact c = Usable("wechat").FirstOrDefault(); return c == null ? "" : c.Value; } }
        public string Phone { get { RfqContact c = Usable("phone").FirstOrDefault(); return c == null ? "" : c.Value; } }
    }

    public sealed class RfqSent
    {
        public string Request = "";
        public string SupplierKey = "";
        public string Supplier = "";
        /// <summary>email, whatsapp, wechat, or link (a quote the supplier fills in online).</summary>
        public string Channel = "";
        public string Address = "";
        public string SentUtc = "";
        /// <summary>ok, copy (sent, not saved to Sent), refused, failed.</summary>
        public string Status = "";
        public string Detail = "";
        public string MessageId = "";
        public string QuoteLink = "";
    }
}
