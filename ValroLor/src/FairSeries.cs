/*
 * Keeps a fixed, ordered list of trade-fair series and matches FairEdition records against it.
 * ForEdition recovers a series from an edition's Id by cutting at the last hyphen, then accepts it
 * only if the Id, year, fair name and country all agree. SortKey and KeyFor both depend on that
 * match. HasDates and IsHistorical check the edition's ISO date strings against its year and
 * against a given day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValroLor {
    public sealed class FairSeriesDefinition {
        public readonly string Key;
        public readonly string Name;
        public readonly string Country;
        public readonly string City;
        public readonly string Region;
        public readonly string Venue;
        public readonly string OfficialUrl;
        readonly string[] hosts;
        /// <summary>
        /// Returns a new copy on every read, so a caller that edits the array cannot change the
        /// hosts stored in the definition.
        /// </summary>
        public string[] OfficialHosts { get { return (string[])hosts.Clone(); } }

        internal FairSeriesDefinition(string key, string name, string country, string city, string region, string venue, string officialUrl, params string[] officialHosts) {
            // The host list is cloned here as well, so later changes to the caller's array do not
            // reach the definition.
            Key = key; Name = name; Country = country; City = city; Region = region; Venue = venue; OfficialUrl = officialUrl; hosts = (string[])officialHosts.Clone();
        }

        /// <summary>
        /// Matches the full country name, ignoring case, or one of the codes and aliases listed for
        /// that country. A null value becomes empty and never matches. For example, with Country
        /// "United Kingdom", the value " uk " is trimmed to "uk" and matches "UK". A country with
        /// no alias list only matches by its full name.
        /// </summary>
        public bool MatchesCountry(string value) {
            string v = (value ?? "").Trim();
            if (v.Equals(Country, StringComparison.OrdinalIgnoreCase)) return true;
            string list;
            switch (Country) {
                case "Italy": list = "IT|ITA"; break;
                case "Germany": list = "DE|DEU"; break;
                case "France": list = "FR|FRA"; break;
                case "China": list = "CN|CHN|People's Republic of China"; break;
                case "India": list = "IN|IND"; break;
                case "United States": list = "US|USA|United States of America"; break;
                case "United Arab Emirates": list = "AE|ARE|UAE"; break;
                case "United Kingdom": list = "GB|GBR|UK|Great Britain"; break;
                case "Algeria": list = "DZ|DZA"; break;
                default: return false;
            }
            return list.Split('|').Contains(v, StringComparer.OrdinalIgnoreCase);
        }
    }

    public static class FairSeries {
        /// <summary>
        /// The order of this array matters, because SortKey returns an entry's position as its sort
        /// order. An empty venue string means no venue is recorded.
        /// </summary>
        static readonly FairSeriesDefinition[] Definitions = new[] {
            new FairSeriesDefinition("eima", "EIMA International", "Italy", "Bologna", "Europe", "", "https://www.eima.it/en/", "www.eima.it", "eima.it"),
            new FairSeriesDefinition("bauma", "BAUMA Munich", "Germany", "Munich", "Europe", "", "https://bauma.de/en/", "bauma.de", "www.bauma.de", "exhibitors.bauma.de"),
            new FairSeriesDefinition("agritechnica", "AGRITECHNICA", "Germany", "Hanover", "Europe", "", "https://www.agritechnica.com/en/", "www.agritechnica.com", "agritechnica.com", "digital.agritechnica.com"),
            new FairSeriesDefinition("automechanika", "Automechanika Frankfurt", "Germany", "Frankfurt", "Europe", "", "https://automechanika.messefrankfurt.com/frankfurt/en.html", "automechanika.messefrankfurt.com"),
            new FairSeriesDefinition("intermat", "INTERMAT Paris", "France", "Paris", "Europe", "", "https://www.intermatconstruction.com/en", "www.intermatconstruction.com", "intermatconstruction.com"),
            new FairSeriesDefinition("bauma-china", "bauma CHINA", "China", "Shanghai", "Asia", "Shanghai New International Expo Centre (SNIEC); Shanghai World Expo Exhibition & Convention Center (SWEECC)", "https://bauma-china.com/en/", "bauma-china.com", "www.bauma-china.com", "community.b-china.cn"),
            new FairSeriesDefinition("conexpo", "CONEXPO-CON/AGG", "United States", "Las Vegas", "North America", "Las Vegas Convention Center", "https://www.conexpoconagg.com/", "www.conexpoconagg.com", "conexpoconagg.com", "directory.conexpoconagg.com"),
            new FairSeriesDefinition("automechanika-dubai", "Automechanika Dubai", "United Arab Emirates", "Dubai", "Middle East", "Dubai Exhibition Centre (DEC), Expo City Dubai", "https://automechanika-dubai.ae.messefrankfurt.com/dubai/en.html", "automechanika-dubai.ae.messefrankfurt.com", "automechanikadubai.ae.messefrankfurt.com", "ae.messefrankfurt.com"),
            new FairSeriesDefinition("bauma-india", "bauma CONEXPO INDIA", "India", "Greater Noida", "Asia", "India Expo Centre", "https://bcindia.com/en/", "bcindia.com", "www.bcindia.com", "mmiconnect.in"),
            new FairSeriesDefinition("minexpo", "MINExpo INTERNATIONAL", "United States", "Las Vegas", "North America", "", "https://www.minexpo.com/", "www.minexpo.com", "minexpo.com", "mine2024.mapyourshow.com"),
            new FairSeriesDefinition("hillhead", "Hillhead", "United Kingdom", "Buxton", "Europe", "Hillhead Quarry", "https://www.hillhead.com/", "www.hillhead.com", "hillhead.com"),
            new FairSeriesDefinition("sitp", "SITP Algeria", "Algeria", "Algiers", "Africa", "Palais des Expositions, Pins Maritimes, Mohammadia", "https://www.algeriaexhibitions.dz/en/events/SITP-2026", "www.algeriaexhibitions.dz", "algeriaexhibitions.dz")
        };

        /// <summary>
        /// Returns a new list so callers cannot reorder Definitions, but the definition objects
        /// themselves are shared.
        /// </summary>
        public static List<FairSeriesDefinition> All() { return new List<FairSeriesDefinition>(Definitions); }
        /// <summary>
        /// Compares keys exactly and with case. Returns null when no key matches.
        /// </summary>
        public static FairSeriesDefinition Find(string key) { return Definitions.FirstOrDefault(value => value.Key == key); }

        public static FairSeriesDefinition ForEdition(FairEdition edition) {
            if (edition == null || string.IsNullOrEmpty(edition.Id)) return null;
            int separator = edition.Id.LastIndexOf('-');
            // A result of -1 means there is no hyphen, and 0 means the Id starts with one. Neither
            // leaves a series key, so both give null.
            if (separator < 1) return null;
            FairSeriesDefinition definition = Find(edition.Id.Substring(0, separator));
            // Cutting at the last hyphen keeps hyphenated keys whole: "bauma-china-2026" gives
            // "bauma-china". The match is then rejected unless the Id is exactly key, hyphen and
            // Year, and the Fair and Country also agree. So "conexpo-2026" with Year 2025 gives
            // null.
            return definition != null && edition.Id == definition.Key + "-" + edition.Year.ToString(CultureInfo.InvariantCulture) && edition.Fair == definition.Name && definition.MatchesCountry(edition.Country) ? definition : null;
        }

        /// <summary>
        /// Position of the edition's series in the curated list above; editions of no known
        /// series sort after all of them.
        /// </summary>
        public static int SortKey(FairEdition edition) {
            FairSeriesDefinition definition = ForEdition(edition);
            // There are twelve definitions, so an unmatched edition gets 12, "bauma" gets 1 and
            // "hillhead" gets 10.
            return definition == null ? Definitions.Length : Array.IndexOf(Definitions, definition);
        }

        public static string KeyFor(FairEdition edition) {
            FairSeriesDefinition definition = ForEdition(edition);
            // An edition that matches no series gets an empty key rather than null.
            return definition == null ? "" : definition.Key;
        }

        public static bool HasDates(FairEdition edition) {
            DateTime start;
            DateTime end;
            // Both dates must be in strict yyyy-MM-dd form and fall in the edition's Year, and the
            // end must not come before the start, so a one-day fair passes. For example, start
            // "2025-12-30" and end "2026-01-02" with Year 2025 fail because the end year differs.
            return edition != null && DateTime.TryParseExact(edition.StartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out start) && DateTime.TryParseExact(edition.EndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out end) && start.Year == edition.Year && end.Year == edition.Year && end >= start;
        }

        public static bool IsHistorical(FairEdition edition, DateTime today) {
            // ParseExact cannot fail here because HasDates has already parsed EndDate. Only the
            // date part of today is compared, so a fair that ends today is not historical until
            // the next day.
            return HasDates(edition) && DateTime.ParseExact(edition.EndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture) < today.Date;
        }
    }
}
