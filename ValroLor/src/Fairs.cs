using Microsoft.Web.WebView2.WinForms;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace ValroLor {
    // --- Data model ----------------------------------------------------

    public class FairEdition {
        /// <summary>
        /// Empty-string defaults mean a freshly constructed or partly deserialized edition never
        /// has null text fields.
        /// </summary>
        public string Id = "";
        public string Fair = "";             // user-facing fair name
        public int Year;
        public string Country = "";
        public string City = "";
        public string StartDate = "";        // yyyy-MM-dd, may be blank
        public string EndDate = "";
        public string DirectoryUrl = "";
        /// <summary>
        /// The default means an edition counts as not imported until an importer sets this
        /// explicitly.
        /// </summary>
        public string Completeness = "not_imported"; // complete|partial|not_imported
        public string PermissionStatus = "unverified";
        public string PermissionEvidence = "";
        /// <summary>
        /// Defaults to false, so an edition has no redistribution allowance until it is set.
        /// </summary>
        public bool RedistributionAllowed;
        public string VerifiedUtc = "";
        public FairEdition() { }
    }

    public class FairBrandClaim {
        public string Brand = "";            // a known brand tag, verbatim when possible
        public string Relation = "possible"; // official_brand|authorised_distributor|own_brand|related_brand|possible
        public string EvidenceUrl = "";      // page where this was seen
        public string EvidenceText = "";     // exact matched text (capped)
        public string VerifiedUtc = "";
        public FairBrandClaim() { }
    }

    public class FairExhibitor {
        /// <summary>
        /// Two exhibitors whose names normalize to the same key share this Id.
        /// </summary>
        public string Id = "";               // normalized name key
        public string EditionId = "";
        public string CompanyId = "";        // FK into companies.Id
        public string SourceId = "";         // source-scoped stable key when the fair exhibitor id is known
        public string Name = "";
        public string Country = "";
        public string Website = "";
        public string Email = "";
        public string Phone = "";
        public string Address = "";
        public string Categories = "";       // semicolon list from the fair
        public string Hall = "";             // location/pavilion
        public string Stand = "";
        public string Section = "";          // special area, competition or show section
        public string ProfileUrl = "";
        public string SourceUrl = "";        // page the row was scraped from
        public string VerifiedUtc = "";
        // How sure we are this company was ACTUALLY at this edition: "exhibited" =
        // attendance confirmed (distinct booth number or an organiser exhibitor
        // flag), "listed" = only present in the directory (an editorial ad counts).
        public string Attendance = "listed";
        public string Description = "";      // capped free text (cleaned) for FTS
        public List<FairBrandClaim> Brands = new List<FairBrandClaim>();
        public List<FairProductEvidence> Products = new List<FairProductEvidence>();
        public List<FairSupplierRoleEvidence> SupplierRoles = new List<FairSupplierRoleEvidence>();

        // A detached snapshot with fresh copies of the three list fields. The
        // plain scalar members are immutable strings, so a one-level MemberwiseClone
        // cannot expose a shared Brands/Products/SupplierRoles list to a background
        // publisher while an importer continues appending to the live record.
        internal FairExhibitor LiveSnapshot() {
            // MemberwiseClone copies every scalar field and shares the three list references,
            // which the next three lines then replace with new lists.
            var copy = (FairExhibitor)MemberwiseClone();
            // Only the lists are new; the claim, product and role objects inside them stay shared
            // with the live record, so those elements must not be edited in place after a snapshot
            // is taken.
            copy.Brands = new List<FairBrandClaim>(Brands);
            copy.Products = new List<FairProductEvidence>(Products);
            copy.SupplierRoles = new List<FairSupplierRoleEvidence>(SupplierRoles);
            return copy;
        }
    }

    public class FairSearchQuery {
        /// <summary>
        /// An empty list matches no brands, so a query for all brands must set AllBrands rather
        /// than leave this empty.
        /// </summary>
        public List<string> Brands = new List<string>(); // brand names to match (empty = none)
        public string EditionId = "";        // "" = all editions
        public string Country = "";
        public string Category = "";         // substring on categories
        public string Text = "";             // FTS terms
        public string FromDate = "";         // yyyy-MM-dd; both blank = any date
        public string ToDate = "";
        public string SupplierRole = "";     // curated sub-fair supplier role, for example Catering
        public string EvidenceScope = "";    // "" = any verified evidence; otherwise a structured evidence type
        public bool OnlyShortlist;
        public bool AllBrands;
        /// <summary>
        /// Past editions stay hidden unless a caller clears this flag.
        /// </summary>
        public bool UpcomingOnly = true;     // hide past editions by default
        public bool IncludePossible = true; // also return 'possible' brand claims
        /// <summary>
        /// Results are capped at this many rows by default.
        /// </summary>
        public int Limit = 500;
    }

    public class FairResult {
        public FairExhibitor Exhibitor;
        public FairEdition Edition;
        public List<FairBrandClaim> Matches = new List<FairBrandClaim>();
        public bool Shortlisted;
    }

    public class FairImportResult {
        /// <summary>
        /// These four counters record how each exhibitor row fared in a single import.
        /// </summary>
        public int Added;
        public int Updated;
        public int Unchanged;
        public int Removed;
        public string Summary = "";
    }

    public class FairChange {
        /// <summary>
        /// A new change notice starts unread.
        /// </summary>
        public bool Read;
        public string Id = "";
        /// <summary>
        /// Timestamps can be compared as plain strings only while every value keeps the same ISO
        /// UTC format and width.
        /// </summary>
        public string Timestamp = ""; // ISO UTC, lexically sortable
        public string Kind = "";      // "new_exhibitor" | "removed_exhibitor"
        public string EditionId = "";
        public string RecordId = "";
        public string Name = "";
        public string Detail = "";
    }
}
