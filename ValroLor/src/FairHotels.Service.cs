/*
 * Talks to the hotel reservation service and checks every answer before the hotel view uses it.
 * Each request method first checks plan and employee access and its own inputs, then sends a JSON
 * body through Json and Send. The reply bytes go to a Parse method that rejects a malformed or
 * out-of-range answer. Send polls a stop callback and a 45-second budget from a timer and between
 * read chunks, and turns a refusal body into ParseError's exception. The static state is the
 * optional endpoint base and a lazily built set of known country codes; quote answers also keep a
 * stopwatch started when they arrived.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ValroLor
{
    /// <summary>
    /// Client of the hotel reservation service behind FairHotelsView: stay rules, search, hotel
    /// details and photos, quote, checkout, booking status, confirmation PDF and cancellation.
    /// Every call is a bounded JSON POST to the service (photos are a bounded GET of the supplier
    /// image URL). Each answer has its own Parse method, so the answers can be checked without
    /// the network. Access needs the "hotels" plan feature and the "hotels.read" employee action.
    /// </summary>
    internal static class FairHotels
    {
        /// <summary>
        /// Default base of the service; each route is appended after a slash, and endpointBase
        /// replaces it when set.
        /// </summary>
        const string Endpoint = "https://brivador.example/api/hotels";
        /// <summary>
        /// Kept without a trailing slash, so Json can append "/" + route without doubling it; null
        /// means Endpoint is used.
        /// </summary>
        static string endpointBase;
        // Another base for the service (the ServiceStandIns setting), which then also serves the supplier photos
        // as <base>/photos/<host><path>; https, or http on this computer. Null keeps Endpoint.
        internal static string EndpointBase { get { return endpointBase; } set { Uri parsed; if (value != null && (!Uri.TryCreate(value, UriKind.Absolute, out parsed) || !CatalogueDownload.Allowed(parsed) || parsed.Query.Length > 0 || parsed.Fragment.Length > 0)) throw new ArgumentException("The hotel endpoint must be https, or http on this computer (127.0.0.1 / localhost)."); endpointBase = value == null ? null : value.TrimEnd('/'); } }
        /// <summary>
        /// Byte limits for a JSON answer (2 MiB), a photo (8 MiB) and a confirmation PDF (10 MiB),
        /// checked against the declared length and again while reading. Seconds is the total budget
        /// of one Send, counted from its start across connecting, writing and reading.
        /// </summary>
        const int MaxJson = 2 * 1024 * 1024, MaxPhoto = 8 * 1024 * 1024, MaxPdf = 10 * 1024 * 1024, Seconds = 45;
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Stay currencies Validate accepts; DefaultCurrency never suggests one outside this list.
        /// </summary>
        static readonly string[] Currencies = { "USD", "EUR", "GBP", "CAD", "AUD", "CHF", "AED", "SAR", "DZD" };
        /// <summary>
        /// Every booking status ParseStatus and ParseCancellation accept; any other status text
        /// makes the whole answer a bad response.
        /// </summary>
        static readonly string[] Statuses = { "creating_checkout", "awaiting_payment", "fulfilling", "confirmed", "pending_support", "refund_pending", "refunded",
            "payment_failed", "expired", "cancelling", "cancellation_review", "cancelled_refund_review", "cancelled_refund_pending", "cancelled_refunded" };
        // Uninhabited territories have no hotels to offer.
        static readonly string[] NoHotels = { "AQ", "BV", "GS", "HM", "IO", "TF", "UM" };
        /// <summary>
        /// Country codes for which DefaultCurrency answers EUR without asking CompanyCountries.
        /// </summary>
        static readonly string[] Euro = { "AD", "AT", "BE", "CY", "DE", "EE", "ES", "FI", "FR", "GR", "HR", "IE", "IT", "LT", "LU", "LV", "MC", "ME", "MT", "NL", "PT", "SI", "SK", "SM", "VA", "XK" };
        /// <summary>
        /// Two-letter codes of CompanyCountries, built on first use by Known and kept for the life
        /// of the process.
        /// </summary>
        static HashSet<string> known;

        // ---- access ---------------------------------------------------------------------------

        internal static bool HasPlanAccess { get { return PlanAccess.Has("hotels"); } }
        /// <summary>
        /// Allowed only reads the two checks. RequireAccess enforces them at the start of every
        /// request method and, through Check, again before each read of a transfer.
        /// </summary>
        internal static bool Allowed { get { return HasPlanAccess && EmployeeAccess.Has("hotels.read"); } }
        internal static void RequireAccess() { PlanAccess.Require("hotels"); EmployeeAccess.Require("hotels.read"); }

        // ---- stay rules -----------------------------------------------------------------------

        internal static string UnconfirmedDatesText { get { return L.T("hotelArchiveDates"); } }

        /// <summary>The edition of the picked result, else the chosen edition (null for none).</summary>
        internal static FairEdition ResolveEdition(FairEdition chosen, FairResult picked)
        {
            // A picked result whose Edition is null falls back to the chosen edition, so both null
            // gives null.
            return picked != null && picked.Edition != null ? picked.Edition : chosen;
        }

        static bool Known(string code)
        {
            // Codes of any other length are left out, so a three-letter entry never counts as
            // known.
            if (known == null) known = new HashSet<string>(CompanyCountries.All().Select(c => c.Code).Where(c => c.Length == 2), StringComparer.Ordinal);
            return known.Contains(code);
        }

        /// <summary>
        /// The ISO code of an offered country from a code ("IT", "uk", "USA") or an English name
        /// ("Italy", "United Arab Emirates", "People's Republic of China"); "" when none.
        /// </summary>
        internal static string CountryCode(string value)
        {
            string text = (value ?? "").Trim();
            if (text.Length == 0) return "";
            string code;
            string upper = text.ToUpperInvariant();
            // The aliases UK, USA and UAE are tested before the two-letter rule, so "uk" becomes
            // GB rather than being taken as the code UK. Any other two letters are only
            // upper-cased, e.g. "it" gives IT.
            if (upper == "UK") code = "GB";
            else if (upper == "USA") code = "US";
            else if (upper == "UAE") code = "AE";
            else if (text.Length == 2 && text.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))) code = upper;
            else
            {
                // Longer text is matched against a few English aliases, then case-insensitively
                // against the country names, so "Italy" finds IT only if CompanyCountries lists
                // that exact name.
                switch (upper)
                {
                    case "UNITED STATES OF AMERICA": code = "US"; break;
                    case "GREAT BRITAIN": case "ENGLAND": code = "GB"; break;
                    case "PEOPLE'S REPUBLIC OF CHINA": code = "CN"; break;
                    default:
                        var hit = CompanyCountries.All().FirstOrDefault(c => c.Code.Length == 2 && string.Equals(c.Name, text, StringComparison.OrdinalIgnoreCase));
                        code = hit == null ? "" : hit.Code;
                        break;
                }
            }
            // Every path ends here: the result must be a known two-letter code and not one of
            // NoHotels. So "AQ" and an unknown "XX" both give "", like an unmatched name.
            return code.Length == 2 && Known(code) && Array.IndexOf(NoHotels, code) < 0 ? code : "";
        }

        /// <summary>The stay currency suggested for a country; EUR when it has no offered one.</summary>
        internal static string DefaultCurrency(string country)
        {
            // A code and a name work alike, since CountryCode normalises both; "it" gives IT and,
            // being in Euro, EUR.
            string code = CountryCode(country);
            if (Array.IndexOf(Euro, code) >= 0) return "EUR";
            // An empty code skips the lookup. A suggestion outside Currencies, or no suggestion,
            // falls back to EUR.
            string currency = code.Length == 0 ? "" : CompanyCountries.SuggestedCurrency(code);
            return Array.IndexOf(Currencies, currency) >= 0 ? currency : "EUR";
        }

        /// <summary>
        /// Blank is no children; otherwise up to 6 comma-separated ages from 0 to 17.
        /// </summary>
        internal static List<int> ParseChildren(string text)
        {
            var ages = new List<int>();
            // Null, empty and all-blank text mean no children rather than an error.
            if (string.IsNullOrWhiteSpace(text)) return ages;
            foreach (string part in text.Split(','))
            {
                int age;
                // NumberStyles.None rejects signs, decimals and inner spaces, so "-1", "1.5" and
                // the empty part of "3,,5" all throw. The count is checked before Add, so six ages
                // pass and a seventh throws.
                if (!int.TryParse(part.Trim(), NumberStyles.None, IC, out age) || age > 17 || ages.Count == 6) throw Invalid("hotelInvalidChildren");
                ages.Add(age);
            }
            return ages;
        }

        /// <summary>
        /// The stay proposed for a fair edition: the fair's country and currency, from its opening
        /// day to the day after closing. Editions without exact dates give unconfirmed dates
        /// (tomorrow, one night); past dates are marked historical.
        /// </summary>
        internal static FairHotelStay Prefill(FairEdition edition, DateTime today)
        {
            if (edition == null) throw new ArgumentNullException("edition");
            today = today.Date;
            string code = CountryCode(edition.Country);
            // An unknown country leaves Country "" and currency EUR; the stay is still built, and
            // Validate later refuses the country.
            var stay = new FairHotelStay { Fair = edition.Fair ?? "", FairEditionId = edition.Id ?? "", City = (edition.City ?? "").Trim(), Country = code, Currency = DefaultCurrency(code) };
            if (FairSeries.HasDates(edition))
            {
                stay.CheckIn = DateTime.ParseExact(edition.StartDate, "yyyy-MM-dd", IC);
                // Check-out is the day after the closing day, so a fair open over three days gives
                // three nights.
                stay.CheckOut = DateTime.ParseExact(edition.EndDate, "yyyy-MM-dd", IC).AddDays(1);
                // Only check-in is compared, so a stay starting today is not historical; Validate
                // refuses a past check-in anyway.
                stay.Historical = stay.CheckIn < today;
            }
            else
            {
                // DatesUnconfirmed makes Validate refuse the stay, so these dates can be shown but
                // never searched until the flag is cleared.
                stay.DatesUnconfirmed = true;
                stay.CheckIn = today.AddDays(1);
                stay.CheckOut = today.AddDays(2);
            }
            return stay;
        }

        /// <summary>
        /// Every stay and checkout rule fails through this, as an ArgumentException carrying the
        /// localised text of the key.
        /// </summary>
        static ArgumentException Invalid(string key) { return new ArgumentException(L.T(key)); }

        /// <summary>
        /// Throws ArgumentException with the user text of the first rule the stay breaks.
        /// </summary>
        internal static void Validate(FairHotelStay stay, DateTime today)
        {
            if (stay == null) throw new ArgumentNullException("stay");
            today = today.Date;
            // Rules run in this order and the first broken one decides the message; an empty city
            // is reported even when the dates are also wrong.
            string city = (stay.City ?? "").Trim();
            if (city.Length == 0 || city.Length > 100 || city.Any(char.IsControl)) throw Invalid("hotelInvalidCity");
            // The country must already be the canonical code. "it", "Italy" and a NoHotels code
            // all fail, because CountryCode returns something else for them.
            if (string.IsNullOrEmpty(stay.Country) || CountryCode(stay.Country) != stay.Country) throw Invalid("hotelInvalidCountry");
            // Nationality must be upper-case and known but, unlike the country, may be one of
            // NoHotels.
            if (!Regex.IsMatch(stay.Nationality ?? "", "^[A-Z]{2}$") || !Known(stay.Nationality)) throw Invalid("hotelInvalidNationality");
            // A stay may start today and lasts one to 21 nights. Check-in today with check-out 22
            // days later fails, and unconfirmed dates always fail.
            if (stay.DatesUnconfirmed || stay.CheckIn.Date < today || stay.CheckOut.Date <= stay.CheckIn.Date || stay.CheckOut.Date > stay.CheckIn.Date.AddDays(21)) throw Invalid("hotelInvalidDates");
            // Adults 1 to 8 and rooms 1 to 4, with at least one adult per room, so 2 adults in 3
            // rooms fails.
            if (stay.Adults < 1 || stay.Adults > 8 || stay.Rooms < 1 || stay.Rooms > 4 || stay.Adults < stay.Rooms) throw Invalid("hotelInvalidOccupancy");
            // Unlike ParseChildren's blank input, a null list is an error here.
            if (stay.ChildrenAges == null || stay.ChildrenAges.Count > 6 || stay.ChildrenAges.Any(a => a < 0 || a > 17)) throw Invalid("hotelInvalidChildren");
            if (Array.IndexOf(Currencies, stay.Currency ?? "") < 0) throw Invalid("hotelInvalidCurrency");
        }

        // ---- tokens, URLs and policy text ---------------------------------------------------

        /// <summary>An opaque service token: 32 to 128 letters, digits, '-' or '_'.</summary>
        internal static bool ValidToken(string token)
        {
            // Length 32 to 128, using only letters, digits, '-' and '_'; null is false.
            return token != null && Regex.IsMatch(token, "^[A-Za-z0-9_-]{32,128}$", RegexOptions.CultureInvariant);
        }

        static bool PublicHttps(string url, int maximum)
        {
            Uri uri;
            // The maximum bounds the text length before any parsing.
            if (string.IsNullOrEmpty(url) || url.Length > maximum || !Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            // Requires https on port 443, no user info and a DNS name, so IP literals fail the
            // host type check. The host also needs a dot after its first character and must not be
            // loopback or end in .local or .internal, so "localhost" and "shop.internal" fail.
            return uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.HostNameType == UriHostNameType.Dns
                && !uri.IsLoopback && uri.Host.IndexOf('.') > 0 && !uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) && !uri.Host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>An absolute https page on a public DNS host, default port, no user info.</summary>
        internal static bool SafePaymentUrl(string url) { return PublicHttps(url, 4096); }

        /// <summary>
        /// Text of a structured policy as the service sends it: summary text, cancellation
        /// penalties (from, amount, currency), taxes and fees (name, amount, currency, included
        /// true/false/unknown) and room conditions. A plain string is returned as it is.
        /// </summary>
        internal static string PolicyText(object policy)
        {
            // Null gives "" and a plain string is returned untrimmed; any other node is read as an
            // object, with absent lists treated as empty.
            if (policy == null) return "";
            if (policy is string) return (string)policy;
            var b = new StringBuilder();
            string summary = MiniJson.Str(policy, "text");
            if (summary.Length > 0) b.AppendLine(summary);
            // Each penalty line is the label, the from text, then Amount. For from "X", amount 50
            // and EUR it prints "X: 50.00 EUR" in a culture using '.' decimals.
            foreach (object penalty in MiniJson.Node(policy, "penalties") as List<object> ?? new List<object>())
                b.AppendLine(L.T("hotelPenalty") + " " + MiniJson.Str(penalty, "from") + ": " + Amount(penalty));
            foreach (object tax in MiniJson.Node(policy, "taxes") as List<object> ?? new List<object>())
            {
                object included = MiniJson.Node(tax, "included");
                // Only a JSON boolean decides included or excluded; a missing or non-boolean value
                // prints the unknown label.
                string key = included is bool ? ((bool)included ? "hotelTaxIncluded" : "hotelTaxExcluded") : "hotelTaxUnknown";
                b.AppendLine(L.T(key) + ": " + MiniJson.Str(tax, "name") + " " + Amount(tax));
            }
            // Non-string and blank conditions are dropped, so the heading appears only when at
            // least one condition has text.
            var conditions = (MiniJson.Node(policy, "room_conditions") as List<object> ?? new List<object>()).OfType<string>().Where(s => s.Trim().Length > 0).ToList();
            if (conditions.Count > 0)
            {
                b.AppendLine(L.T("hotelRoomConditions") + ":");
                foreach (string condition in conditions) b.AppendLine("· " + condition.Trim());
            }
            // TrimEnd removes the line break after the last line; an object with nothing usable
            // gives "".
            return b.ToString().TrimEnd();
        }

        static string Amount(object node)
        {
            decimal value;
            string raw = MiniJson.Str(node, "amount");
            // Amount text that is not an invariant number is shown as sent, without the currency.
            if (!decimal.TryParse(raw, NumberStyles.Number, IC, out value)) return raw;
            // A parsed amount uses the user's culture with two decimals; Trim drops the trailing
            // space when the currency is empty.
            return (value.ToString("N2", CultureInfo.CurrentCulture) + " " + MiniJson.Str(node, "currency")).Trim();
        }

        // ---- requests -------------------------------------------------------------------------

        /// <summary>Searches hotels for a valid stay. The hotels come back cheapest first.</summary>
        internal static FairHotelSearchResult Search(FairHotelStay stay, Func<bool> stop)
        {
            // Validation uses the local date, so nothing is sent for a stay these rules refuse.
            RequireAccess(); Validate(stay, DateTime.Today);
            // Dates go as invariant yyyy-MM-dd text and the city trimmed; the three preference
            // flags are sent as they are on the stay.
            var body = new Dictionary<string, object> {
                { "fair_edition_id", stay.FairEditionId ?? "" }, { "fair", stay.Fair ?? "" }, { "city", stay.City.Trim() }, { "country", stay.Country },
                { "check_in", stay.CheckIn.ToString("yyyy-MM-dd", IC) }, { "check_out", stay.CheckOut.ToString("yyyy-MM-dd", IC) },
                { "adults", stay.Adults }, { "rooms", stay.Rooms }, { "children_ages", stay.ChildrenAges.Cast<object>().ToList() },
                { "nationality", stay.Nationality }, { "currency", stay.Currency },
                { "free_cancellation", stay.FreeCancellation }, { "cancellation_through_arrival", stay.CancellationThroughArrival }, { "breakfast_included", stay.BreakfastIncluded } };
            // ParseSearch puts priced hotels first, ordered by amount.
            return ParseSearch(Json("search", body, stop));
        }

        /// <summary>Photos, distances and features of one hotel of a search, as a FairHotelOffer.</summary>
        internal static object Details(string searchId, string hotelId, Func<bool> stop)
        {
            RequireAccess();
            // Empty ids are refused before any request, with the same text as a bad answer.
            if (string.IsNullOrEmpty(searchId) || string.IsNullOrEmpty(hotelId)) throw new ArgumentException(L.T("hotelBadResponse"));
            return ParseDetails(Json("details", new Dictionary<string, object> { { "search_id", searchId }, { "hotel_id", hotelId } }, stop));
        }

        /// <summary>The bitmap of one supplier photo URL (https only, at most 8 MiB).</summary>
        internal static object LoadPhoto(string url, Func<bool> stop)
        {
            RequireAccess();
            // The URL must pass the same public https rule that ParseSearch applies to photos, so
            // an unchecked URL is never fetched.
            if (!PublicHttps(url, 4096)) throw new ArgumentException(L.T("hotelBadResponse"));
            // With an endpoint base the photo is fetched through it as base/photos/ followed by
            // the host, path and query. A null body makes Send use GET, and any image/ media type
            // is accepted.
            byte[] data = Send(endpointBase == null ? url : endpointBase + "/photos/" + new Uri(url).Host + new Uri(url).PathAndQuery, null, "image/*", MaxPhoto, stop);
            return ParsePhoto(data);
        }

        /// <summary>The final bounded quote of one offer.</summary>
        internal static object Quote(string searchId, string hotelId, string offerId, Func<bool> stop)
        {
            RequireAccess();
            // The stopwatch is created stopped. Json starts it only once the whole answer is read,
            // so it measures the time since arrival rather than the round trip.
            var clock = new Stopwatch();
            string json = Json("quote", new Dictionary<string, object> { { "search_id", searchId ?? "" }, { "hotel_id", hotelId ?? "" }, { "offer_id", offerId ?? "" } }, stop, clock);
            return ParseQuote(json, clock);
        }

        /// <summary>
        /// The checkout request body. Checks acceptance, quote expiry, contact, guest names per
        /// quoted room and the business billing fields; throws ArgumentException with user text.
        /// </summary>
        internal static string CheckoutBodyWithBilling(FairHotelQuote quote, FairHotelHolder holder, List<FairHotelGuest> guests, bool accepted, DateTime utcNow, FairHotelBilling billing)
        {
            // The exception names the first null argument in the order quote, holder, guests,
            // billing.
            if (quote == null || holder == null || guests == null || billing == null) throw new ArgumentNullException(quote == null ? "quote" : holder == null ? "holder" : guests == null ? "guests" : "billing");
            if (!accepted) throw Invalid("hotelAcceptRequired");
            // Expiry is judged by the quote itself against utcNow, so a quote with no time left is
            // refused before any name check.
            if (quote.Remaining(utcNow) <= TimeSpan.Zero) throw Invalid("hotelQuoteExpired");
            if (!Name(holder.FirstName) || !Name(holder.LastName)) throw Invalid("hotelInvalidGuestName");
            string email = (holder.Email ?? "").Trim(), phone = (holder.Phone ?? "").Trim();
            // Email needs one '@' and a dot in the domain, within 254 characters. Phone needs '+',
            // a digit and 5 to 24 more digits, spaces, parentheses, dots or hyphens, e.g. "+39 02
            // 1234567".
            if (email.Length > 254 || !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") || !Regex.IsMatch(phone, @"^\+[0-9][0-9 ().-]{5,24}$")) throw Invalid("hotelInvalidContact");
            // A null guest or a bad name fails here, before the room checks read the guests'
            // fields.
            if (guests.Any(g => g == null || !Name(g.FirstName) || !Name(g.LastName))) throw Invalid("hotelInvalidGuestName");
            for (int room = 0; room < quote.RoomPlan.Count; room++)
            {
                // Each quoted room must hold exactly its quoted adults and the same multiset of
                // child ages; a child with no age counts as -1 and never matches. For a room
                // planned as 2 adults and a child of 5, two adults and a child aged 5 pass, while
                // a third adult or an ageless child fails.
                var inRoom = guests.Where(g => g.RoomIndex == room).ToList();
                var children = inRoom.Where(g => g.Type == "child").Select(g => g.Age ?? -1).OrderBy(a => a);
                if (inRoom.Count(g => g.Type == "adult") != quote.RoomPlan[room].Adults || !children.SequenceEqual(quote.RoomPlan[room].ChildrenAges.OrderBy(a => a)))
                    throw Invalid("hotelGuestMismatch");
            }
            // Guests outside every quoted room, or of another type, are never seen by the loop
            // above, so this second pass catches them.
            if (guests.Any(g => g.RoomIndex < 0 || g.RoomIndex >= quote.RoomPlan.Count || (g.Type != "adult" && g.Type != "child"))) throw Invalid("hotelGuestMismatch");
            string company = (billing.CompanyName ?? "").Trim(), address = (billing.Address ?? "").Trim(), tax = (billing.TaxId ?? "").Trim();
            // Billing is checked only for a business expense: company 1 to 200 characters, address
            // 1 to 1000, tax id up to 80 and possibly empty.
            if (billing.BusinessExpense && (company.Length == 0 || company.Length > 200 || address.Length == 0 || address.Length > 1000 || tax.Length > 80)) throw Invalid("hotelInvalidBilling");
            // Names are sent trimmed and a missing age as JSON null; accepted_terms is always
            // true, since a refusal stopped earlier.
            var body = new Dictionary<string, object> {
                { "quote_id", quote.QuoteId },
                { "holder", new Dictionary<string, object> { { "first_name", holder.FirstName.Trim() }, { "last_name", holder.LastName.Trim() }, { "email", email }, { "phone", phone } } },
                { "guests", guests.Select(g => (object)new Dictionary<string, object> { { "room", g.RoomIndex }, { "type", g.Type }, { "first_name", g.FirstName.Trim() }, { "last_name", g.LastName.Trim() }, { "age", g.Age.HasValue ? (object)g.Age.Value : null } }).ToList() },
                { "accepted_terms", true } };
            // Without a business expense the billing fields are left out of the body entirely.
            if (billing.BusinessExpense) body.Add("billing", new Dictionary<string, object> { { "company_name", company }, { "address", address }, { "tax_id", tax } });
            return SupplierDeskJson.Encode(body);
        }

        /// <summary>
        /// A name has 1 to 80 characters after trimming and no control characters.
        /// </summary>
        static bool Name(string value) { string v = (value ?? "").Trim(); return v.Length > 0 && v.Length <= 80 && !v.Any(char.IsControl); }

        /// <summary>
        /// Starts the booking of an accepted quote and returns the payment page and the booking
        /// and management tokens. stop may be null: a checkout already sent is never abandoned.
        /// </summary>
        internal static FairHotelCheckout CheckoutWithBilling(FairHotelQuote quote, FairHotelHolder holder, List<FairHotelGuest> guests, bool accepted, FairHotelBilling billing, Func<bool> stop)
        {
            RequireAccess();
            // The body is built and checked before any request, so an unaccepted, expired or
            // mismatched checkout sends nothing.
            string body = CheckoutBodyWithBilling(quote, holder, guests, accepted, DateTime.UtcNow, billing);
            // No clock is kept for the checkout answer.
            return ParseCheckout(Json("checkout", body, stop, null));
        }

        internal static object Status(string token, Func<bool> stop)
        {
            RequireAccess();
            // A malformed token is refused locally, before any network use.
            if (!ValidToken(token)) throw new ArgumentException(L.T("hotelBadResponse"));
            return ParseStatus(Json("status", new Dictionary<string, object> { { "booking_token", token } }, stop));
        }

        /// <summary>The confirmation PDF bytes of a confirmed booking.</summary>
        internal static object Confirmation(string token, Func<bool> stop)
        {
            RequireAccess();
            if (!ValidToken(token)) throw new ArgumentException(L.T("hotelBadResponse"));
            // The PDF goes straight through Send with its own size limit rather than Json, so it
            // is never decoded as text.
            return ParseConfirmation(Send((endpointBase ?? Endpoint) + "/confirmation", SupplierDeskJson.Encode(new Dictionary<string, object> { { "booking_token", token } }), "application/pdf", MaxPdf, stop));
        }

        internal static object CheckCancellation(string token, string management, Func<bool> stop)
        {
            RequireAccess();
            if (!ValidToken(token) || !ValidToken(management)) throw new ArgumentException(L.T("hotelBadResponse"));
            var clock = new Stopwatch();
            // As with Quote, the clock starts when the answer arrives, and ParseCancellationQuote
            // keeps it only on a cancellable quote.
            return ParseCancellationQuote(Json("cancellation/quote", SupplierDeskJson.Encode(new Dictionary<string, object> { { "booking_token", token }, { "management_token", management } }), stop, clock), clock);
        }

        /// <summary>
        /// The Seconds budget in Send still applies without stop, so a slow cancellation ends as a
        /// TimeoutException.
        /// </summary>
        internal static object CancelReservation(string token, string management, FairHotelCancellationQuote reviewed, Func<bool> stop)
        {
            RequireAccess();
            // Cancelling needs a reviewed quote that said it can cancel; its QuoteId is sent with
            // both tokens.
            if (!ValidToken(token) || !ValidToken(management) || reviewed == null || !reviewed.CanCancel) throw new ArgumentException(L.T("hotelCancelRecheck"));
            // Like a checkout, a cancellation once sent is not abandoned half way; stop is only
            // honoured by the caller, which drops a late result.
            return ParseCancellation(Json("cancellation", SupplierDeskJson.Encode(new Dictionary<string, object> { { "booking_token", token }, { "management_token", management }, { "quote_id", reviewed.QuoteId } }), null, null));
        }

        // ---- answers --------------------------------------------------------------------------

        static FormatException Bad() { return new FormatException(L.T("hotelBadResponse")); }

        static object Root(string json)
        {
            object root;
            // A leading byte order mark is removed because the strict decoder keeps it. A MiniJson
            // FormatException is replaced by the user text of a bad response.
            try { root = MiniJson.Parse((json ?? "").TrimStart('\uFEFF')); } catch (FormatException) { throw Bad(); }
            // Only an object at the top is an answer; an array or a bare value is bad.
            if (!(root is Dictionary<string, object>)) throw Bad();
            return root;
        }

        static string Text(object node, string key, int maximum, bool required)
        {
            object value = MiniJson.Node(node, key);
            // A missing or JSON null value is "" unless required; required also refuses a value
            // that is blank after trimming.
            if (value == null) { if (required) throw Bad(); return ""; }
            string text = value as string;
            // Length is checked before trimming, so padding counts toward the maximum; a number or
            // object where text is expected is bad.
            if (text == null || text.Length > maximum || (required && text.Trim().Length == 0)) throw Bad();
            return text.Trim();
        }

        static decimal? Number(object node, string key)
        {
            object value = MiniJson.Node(node, key);
            if (value == null) return null;
            // Only a non-negative decimal node counts. A negative number, a string such as "12" or
            // a boolean is bad, while a missing value gives null.
            if (value is decimal && (decimal)value >= 0) return (decimal)value;
            throw Bad();
        }

        static bool? Flag(object node, string key)
        {
            object value = MiniJson.Node(node, key);
            if (value == null) return null;
            // A missing value gives null, so callers can tell unknown from false; any non-boolean
            // is bad.
            if (value is bool) return (bool)value;
            throw Bad();
        }

        static string Currency(object node, string key, bool required)
        {
            // Text is first limited to three characters, so "EURO" fails on length and "eur" on
            // the pattern; empty passes only when not required.
            string value = Text(node, key, 3, required);
            if (value.Length > 0 && !Regex.IsMatch(value, "^[A-Z]{3}$")) throw Bad();
            return value;
        }

        static string Day(object node, string key)
        {
            string value = Text(node, key, 10, true); DateTime day;
            // The text is checked as an exact calendar day, then returned unchanged rather than as
            // a DateTime.
            if (!DateTime.TryParseExact(value, "yyyy-MM-dd", IC, DateTimeStyles.None, out day)) throw Bad();
            return value;
        }

        static DateTime Instant(object node, string key)
        {
            DateTime value;
            // A time without an offset is taken as UTC, and one with an offset is converted, so
            // 12:00+02:00 gives 10:00 UTC; the kind is then set to Utc.
            if (!DateTime.TryParse(Text(node, key, 40, true), IC, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value)) throw Bad();
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        static List<object> Items(object node, string key, int maximum)
        {
            object value = MiniJson.Node(node, key);
            // A missing value means an empty list. A non-array, or more items than maximum,
            // rejects the whole answer rather than truncating it.
            if (value == null) return new List<object>();
            var list = value as List<object>;
            if (list == null || list.Count > maximum) throw Bad();
            return list;
        }

        static FairHotelOffer Offer(object row)
        {
            // Id and name are required; other text fields default to "" and stars to 0 when
            // absent.
            if (!(row is Dictionary<string, object>)) throw Bad();
            var offer = new FairHotelOffer {
                Id = Text(row, "id", 200, true), Name = Text(row, "name", 300, true), Amount = Number(row, "amount"), Currency = Currency(row, "currency", false),
                OfferId = Text(row, "offer_id", 500, false), RoomName = Text(row, "room_name", 500, false), Address = Text(row, "address", 1000, false), Stars = Number(row, "stars") ?? 0 };
            // A price needs a currency; a missing price is allowed and keeps Amount null.
            if (offer.Amount.HasValue && offer.Currency.Length == 0) throw Bad();
            // Photo entries that are not public https URLs, or repeat an earlier one, are skipped
            // silently, while more than 100 entries is bad.
            foreach (object photo in Items(row, "photos", 100)) { string url = photo as string; if (PublicHttps(url, 4096) && !offer.Photos.Contains(url)) offer.Photos.Add(url); }
            object distances = MiniJson.Node(row, "distances");
            // Without a distances object the offer keeps Distances as created. Inside it, each
            // distance may be missing (null) but never negative.
            if (distances != null)
            {
                var d = offer.Distances;
                d.FairKm = Number(distances, "fair_km"); d.TransportKm = Number(distances, "transport_km"); d.CentreKm = Number(distances, "centre_km"); d.TransportRadiusKm = Number(distances, "transport_radius_km");
                d.FairName = Text(distances, "fair_name", 300, false); d.TransportName = Text(distances, "transport_name", 300, false); d.TransportType = Text(distances, "transport_type", 100, false);
                d.CentreName = Text(distances, "centre_name", 300, false); d.Method = Text(distances, "method", 500, false); d.Attribution = Text(distances, "attribution", 1000, false); d.VerifiedAtUtc = Text(distances, "verified_at_utc", 40, false);
                // Unlike photos, sources fail the whole answer on a non-string or over-long entry.
                foreach (object source in Items(distances, "sources", 20)) { string text = source as string; if (text == null || text.Length > 500) throw Bad(); d.Sources.Add(text.Trim()); }
            }
            object features = MiniJson.Node(row, "features");
            // Without a features object the three flags stay as the offer holds them; inside it,
            // each flag is null when unknown.
            if (features != null)
            {
                offer.Features.FreeCancellation = Flag(features, "free_cancellation");
                offer.Features.CancellationThroughArrival = Flag(features, "cancellation_through_arrival");
                offer.Features.BreakfastIncluded = Flag(features, "breakfast_included");
            }
            object policy = MiniJson.Node(row, "policy");
            // A policy object keeps its raw node in PolicyData and its rendered text in Policy;
            // anything else must be text of at most 20000 characters.
            if (policy is Dictionary<string, object>) { offer.PolicyData = policy; offer.Policy = PolicyText(policy); }
            else offer.Policy = Text(row, "policy", 20000, false);
            return offer;
        }

        /// <summary>
        /// {search_id, hotels:[{id, name, amount, currency, offer_id, room_name, address, stars,
        /// photos[], distances{fair_km, transport_km, centre_km, transport_radius_km, fair_name,
        /// transport_name, transport_type, centre_name, method, attribution, verified_at_utc,
        /// sources[]}, features{free_cancellation, cancellation_through_arrival,
        /// breakfast_included}, policy (text or {text, penalties, taxes, room_conditions})}],
        /// warnings[]}
        /// </summary>
        internal static FairHotelSearchResult ParseSearch(string json)
        {
            object root = Root(json);
            // search_id is required even when no hotels come back.
            var result = new FairHotelSearchResult { SearchId = Text(root, "search_id", 200, true) };
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var hotels = new List<FairHotelOffer>();
            // A repeated hotel id rejects the whole answer rather than keeping either copy.
            foreach (object row in Items(root, "hotels", 500)) { var offer = Offer(row); if (!seen.Add(offer.Id)) throw Bad(); hotels.Add(offer); }
            // Priced hotels come first by ascending amount, and unpriced ones after. OrderBy is
            // stable, so equal amounts and the unpriced hotels keep the service's order.
            result.Hotels = hotels.OrderBy(h => h.Amount.HasValue ? 0 : 1).ThenBy(h => h.Amount ?? 0).ToList();
            // Up to 20 warnings, each a string of at most 500 characters; blank ones are dropped
            // after trimming.
            foreach (object warning in Items(root, "warnings", 20)) { string text = warning as string; if (text == null || text.Length > 500) throw Bad(); if (text.Trim().Length > 0) result.Warnings.Add(text.Trim()); }
            return result;
        }

        /// <summary>{hotel:{…the search hotel fields…}}</summary>
        internal static FairHotelOffer ParseDetails(string json) { return Offer(MiniJson.Node(Root(json), "hotel")); }

        internal static Image ParsePhoto(byte[] data)
        {
            // Null or empty data is bad before any decoding.
            if (data == null || data.Length == 0) throw Bad();
            try
            {
                // The image is copied into a new Bitmap so it no longer needs the stream, which
                // GDI+ keeps using for an image loaded from it. Both the stream and the image are
                // disposed on return.
                using (var stream = new MemoryStream(data))
                using (var image = Image.FromStream(stream))
                    return new Bitmap(image);
            }
            catch (ArgumentException) { throw Bad(); }
            // GDI+ reports an undecodable image as OutOfMemoryException.
            catch (OutOfMemoryException) { throw Bad(); }
        }

        /// <summary>
        /// {quote_id, amount, currency, hotel_name, room_name, policy, check_in, check_out,
        /// room_plan:[{adults, children_ages[]}], expires_at, server_time?}. clock (may be null)
        /// is the running stopwatch started when the answer arrived.
        /// </summary>
        internal static FairHotelQuote ParseQuote(string json, Stopwatch clock)
        {
            object root = Root(json);
            var quote = new FairHotelQuote {
                QuoteId = Text(root, "quote_id", 200, true), Amount = Number(root, "amount") ?? -1, Currency = Currency(root, "currency", true),
                HotelName = Text(root, "hotel_name", 300, true), RoomName = Text(root, "room_name", 500, false), CheckIn = Day(root, "check_in"), CheckOut = Day(root, "check_out"),
                ExpiresAt = Instant(root, "expires_at") };
            // A missing amount becomes -1, so a missing and a zero amount are both refused; a
            // quote must have a positive price.
            if (quote.Amount <= 0) throw Bad();
            object policy = MiniJson.Node(root, "policy");
            if (policy is Dictionary<string, object>) { quote.PolicyData = policy; quote.Policy = PolicyText(policy); }
            else quote.Policy = Text(root, "policy", 20000, false);
            // One to four rooms. Each room needs a whole number of adults from 1 to 8 and up to
            // six whole child ages from 0 to 17, so 2.5 adults or a child aged 18 is bad.
            var plan = Items(root, "room_plan", 4);
            if (plan.Count == 0) throw Bad();
            foreach (object room in plan)
            {
                decimal? adults = Number(room, "adults");
                if (!adults.HasValue || adults.Value < 1 || adults.Value > 8 || adults.Value != decimal.Truncate(adults.Value)) throw Bad();
                var r = new FairHotelRoomPlan { Adults = (int)adults.Value };
                foreach (object age in Items(room, "children_ages", 6)) { if (!(age is decimal) || (decimal)age < 0 || (decimal)age > 17 || (decimal)age != decimal.Truncate((decimal)age)) throw Bad(); r.ChildrenAges.Add((int)(decimal)age); }
                quote.RoomPlan.Add(r);
            }
            // server_time is optional; when present it is kept as ServerNow beside the clock, and
            // a malformed one is bad.
            if (MiniJson.Node(root, "server_time") != null) quote.ServerNow = Instant(root, "server_time");
            // A null clock is stored as it is.
            quote.RequestClock = clock;
            return quote;
        }

        /// <summary>{checkout_url, booking_token, management_token}</summary>
        internal static FairHotelCheckout ParseCheckout(string json)
        {
            object root = Root(json);
            // checkout_url has the same 4096 bound as SafePaymentUrl and the booking token
            // ValidToken's 128; a missing management token is allowed.
            var checkout = new FairHotelCheckout { Url = Text(root, "checkout_url", 4096, true), BookingToken = Text(root, "booking_token", 128, true), ManagementToken = Text(root, "management_token", 128, false) };
            // An invalid booking token leaves no booking to refer to, so this fault is a plain bad
            // response.
            if (!ValidToken(checkout.BookingToken))
                throw Bad();
            // The booking exists once a valid booking token is known, so any later fault is a
            // support case for that token, not an unknown outcome.
            if (!SafePaymentUrl(checkout.Url) || (checkout.ManagementToken.Length > 0 && (!ValidToken(checkout.ManagementToken) || checkout.ManagementToken == checkout.BookingToken)))
                throw new FairHotelRequestException(L.T("hotelBadResponse"), "bad_response", checkout.BookingToken);
            return checkout;
        }

        static string NoticeKey(string notice)
        {
            // Only "", busy and declined are known; any other notice rejects the answer.
            switch (notice) { case "": return ""; case "busy": return "hotelCancelBusy"; case "declined": return "hotelCancelDeclined"; default: throw Bad(); }
        }

        /// <summary>
        /// {status, booking_reference, hotel_name, room_name, check_in, check_out, amount,
        /// currency, message, confirmation_available, cancellation_available,
        /// cancellation_notice (busy|declined), refund_amount}
        /// </summary>
        internal static FairHotelBookingStatus ParseStatus(string json)
        {
            object root = Root(json);
            // All fields are read before the status is checked, so any malformed field fails
            // first. The two availability flags count only when exactly true; a missing flag and
            // false both give false.
            var status = new FairHotelBookingStatus {
                Status = Text(root, "status", 40, true), BookingReference = Text(root, "booking_reference", 200, false), HotelName = Text(root, "hotel_name", 300, false),
                RoomName = Text(root, "room_name", 500, false), CheckIn = Text(root, "check_in", 10, false), CheckOut = Text(root, "check_out", 10, false),
                Amount = Number(root, "amount"), Currency = Currency(root, "currency", false), Message = Text(root, "message", 2000, false),
                ConfirmationAvailable = Flag(root, "confirmation_available") == true, CancellationAvailable = Flag(root, "cancellation_available") == true,
                CancellationNotice = NoticeKey(Text(root, "cancellation_notice", 40, false)), RefundAmount = Number(root, "refund_amount") };
            // A status outside Statuses rejects the answer.
            if (Array.IndexOf(Statuses, status.Status) < 0) throw Bad();
            // Only a confirmed booking has a confirmation document or can be cancelled.
            if (status.Status != "confirmed") status.ConfirmationAvailable = status.CancellationAvailable = false;
            return status;
        }

        internal static byte[] ParseConfirmation(byte[] pdf)
        {
            // The data must hold at least five bytes and start with the PDF header; anything
            // shorter or different is bad.
            if (pdf == null || pdf.Length < 5 || Encoding.ASCII.GetString(pdf, 0, 5) != "%PDF-") throw Bad();
            return pdf;
        }

        /// <summary>{can_cancel, estimated_refund, currency, message, quote_id, expires_at, server_time?}</summary>
        internal static FairHotelCancellationQuote ParseCancellationQuote(string json, Stopwatch clock)
        {
            object root = Root(json);
            // can_cancel counts only when exactly true. Otherwise the other fields are not read,
            // keep their defaults, and no clock is kept.
            var quote = new FairHotelCancellationQuote { CanCancel = Flag(root, "can_cancel") == true, Message = Text(root, "message", 2000, false) };
            if (quote.CanCancel)
            {
                // A missing refund becomes -1 and is refused, while zero is allowed, unlike the
                // amount of a hotel quote.
                quote.QuoteId = Text(root, "quote_id", 200, true); quote.EstimatedRefund = Number(root, "estimated_refund") ?? -1; quote.Currency = Currency(root, "currency", true); quote.ExpiresAt = Instant(root, "expires_at");
                if (quote.EstimatedRefund < 0) throw Bad();
                if (MiniJson.Node(root, "server_time") != null) quote.ServerNow = Instant(root, "server_time");
                quote.RequestClock = clock;
            }
            return quote;
        }

        /// <summary>{status, notice (busy|declined)}</summary>
        internal static FairHotelCancellationResult ParseCancellation(string json)
        {
            object root = Root(json);
            // status must be one of Statuses, and notice maps through NoticeKey, so an unknown
            // notice also fails.
            var result = new FairHotelCancellationResult { Status = Text(root, "status", 40, true), NoticeKey = NoticeKey(Text(root, "notice", 40, false)) };
            if (Array.IndexOf(Statuses, result.Status) < 0) throw Bad();
            return result;
        }

        /// <summary>
        /// A refusal answer {error:{code, message}, booking_token?} as the exception the view
        /// reads; anything else gives the generic request failure.
        /// </summary>
        internal static Exception ParseError(int status, string json)
        {
            try
            {
                object root = MiniJson.Parse((json ?? "").TrimStart('\uFEFF'));
                // A blank message, or one over 500 characters, keeps the code but shows the
                // generic text; booking_token is passed on with it.
                string code = MiniJson.Str(root, "error", "code"), message = MiniJson.Str(root, "error", "message").Trim();
                // The code must be lower-case, start with a letter and have at most 64 characters;
                // otherwise, as with malformed JSON, the generic request failure is returned.
                if (Regex.IsMatch(code, "^[a-z][a-z0-9_]{0,63}$"))
                    return new FairHotelRequestException(message.Length == 0 || message.Length > 500 ? L.T("hotelRequestFailed") : message, code, MiniJson.Str(root, "booking_token"));
            }
            catch (FormatException) { }
            return new InvalidOperationException(L.T("hotelRequestFailed"));
        }

        // ---- transport ------------------------------------------------------------------------

        static string Json(string route, object body, Func<bool> stop) { return Json(route, SupplierDeskJson.Encode(body), stop, null); }
        static string Json(string route, Dictionary<string, object> body, Func<bool> stop, Stopwatch clock) { return Json(route, SupplierDeskJson.Encode(body), stop, clock); }

        static string Json(string route, string body, Func<bool> stop, Stopwatch clock)
        {
            // Every JSON route shares the endpoint base and the 2 MiB limit.
            byte[] data = Send((endpointBase ?? Endpoint) + "/" + route, body, "application/json", MaxJson, stop);
            // The clock starts after the whole answer has been read and before decoding.
            if (clock != null) clock.Start();
            // Decoding is strict, so invalid UTF-8 is a bad response rather than replacement
            // characters.
            try { return new UTF8Encoding(false, true).GetString(data); }
            catch (DecoderFallbackException) { throw Bad(); }
        }

        static void Check(Func<bool> stop, Stopwatch watch)
        {
            // Check runs before the request and before each read chunk, so the access, stop and
            // Seconds checks happen between reads as well as on the timer.
            RequireAccess();
            if (stop != null && stop()) throw new OperationCanceledException(L.T("hotelCancelled"));
            if (watch.Elapsed.TotalSeconds > Seconds) throw new TimeoutException(L.T("hotelTimeout"));
        }

        /// <summary>
        /// POST (body given) or GET, no redirects, bounded time and size. Only 200 with the
        /// expected media type is data; a refusal becomes ParseError's exception.
        /// </summary>
        static byte[] Send(string url, string body, string accept, int maximum, Func<bool> stop)
        {
            // watch measures the whole call from here, including connecting and writing the body.
            var watch = Stopwatch.StartNew();
            Check(stop, watch);
            // TLS 1.2 is added to the process-wide protocol set, and any protocol already enabled
            // stays enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(url);
            // A redirect is not followed; it arrives as a non-200 status and is treated as a bad
            // response.
            request.Method = body == null ? "GET" : "POST"; request.AllowAutoRedirect = false;
            // Each blocking step also has its own 30-second timeout, inside the 45-second total.
            request.Timeout = 30000; request.ReadWriteTimeout = 30000;
            request.Accept = accept; request.UserAgent = "BrivaDor-Hotels/1.0";
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // No credentials or cookies are sent.
            request.Credentials = null; request.UseDefaultCredentials = false; request.CookieContainer = null;
            bool cancelled = false, expired = false;
            // Every 100 ms the timer aborts the request when stop returns true or Seconds has
            // passed, and records which one so the catch can choose the exception. If stop itself
            // throws, the request is aborted as well.
            using (var timer = new Timer(ignored => {
                try {
                    if (stop != null && stop()) { cancelled = true; request.Abort(); }
                    else if (watch.Elapsed.TotalSeconds > Seconds) { expired = true; request.Abort(); }
                } catch { request.Abort(); } }, null, 100, 100))
            {
                try
                {
                    if (body != null)
                    {
                        // The body is strict UTF-8 without a byte order mark and is sent with an
                        // exact Content-Length.
                        byte[] payload = new UTF8Encoding(false, true).GetBytes(body);
                        request.ContentType = "application/json; charset=utf-8"; request.ContentLength = payload.Length;
                        using (var stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
                    }
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        // Only the media type before any ';' parameters is compared.
                        string type = (response.ContentType ?? "").Split(';')[0].Trim();
                        bool typeOk = accept == "image/*" ? type.StartsWith("image/", StringComparison.OrdinalIgnoreCase) : string.Equals(type, accept, StringComparison.OrdinalIgnoreCase);
                        // ContentLength is -1 when the length is undeclared, so this check only
                        // stops a declared oversize; Read enforces the real limit.
                        if (response.StatusCode != HttpStatusCode.OK || !typeOk || response.ContentLength > maximum) throw Bad();
                        return Read(response, maximum, stop, watch);
                    }
                }
                catch (WebException ex)
                {
                    // Cancellation takes precedence over timeout, and stop is asked again in case
                    // it turned true after the timer's last tick.
                    if (cancelled || (stop != null && stop())) throw new OperationCanceledException(L.T("hotelCancelled"), ex);
                    if (expired || ex.Status == WebExceptionStatus.Timeout) throw new TimeoutException(L.T("hotelTimeout"), ex);
                    var response = ex.Response as HttpWebResponse;
                    // A failure with no response, such as a refused connection, gives the generic
                    // request failure.
                    if (response == null) throw new InvalidOperationException(L.T("hotelRequestFailed"), ex);
                    using (response)
                    {
                        string text = "";
                        // The refusal body is read up to 64 KiB if possible. Any read or decoding
                        // failure leaves it empty, which ParseError turns into the generic
                        // failure.
                        try { text = new UTF8Encoding(false, true).GetString(Read(response, 65536, stop, watch)); } catch (Exception) { }
                        throw ParseError((int)response.StatusCode, text);
                    }
                }
            }
        }

        static byte[] Read(HttpWebResponse response, int maximum, Func<bool> stop, Stopwatch watch)
        {
            using (var stream = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                // Reading in 8 KiB chunks lets access, stop and the time budget be checked between
                // chunks.
                byte[] chunk = new byte[8192];
                for (;;)
                {
                    Check(stop, watch);
                    int count = stream.Read(chunk, 0, chunk.Length); if (count == 0) break;
                    // The limit is checked before writing, so an answer of exactly maximum bytes
                    // is kept and one more byte is bad.
                    if (buffer.Length + count > maximum) throw Bad();
                    buffer.Write(chunk, 0, count);
                }
                return buffer.ToArray();
            }
        }
    }
}
