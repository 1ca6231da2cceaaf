/*
 * Keeps one SQLite file of trade-fair editions, their exhibitors, brand claims, product and
 * supplier-role evidence, a shortlist, a change log and settings, and answers filtered searches
 * over it. The constructor opens or creates the file, builds the version-1 tables on an empty
 * file, and then either upgrades to version 2 (product, role and search-term tables) or, when
 * opened read-only, marks the file as legacy. Import validates rows through ValidRecord,
 * deduplicates them, and in one transaction upserts the edition and its exhibitors, rewrites
 * claims and the derived evidence through WriteEvidence, and logs changes. SaveCompanyEvidence
 * merges website evidence into the rows of one company. Search turns a query into SQL over the
 * fair_search_terms index, and matches in memory on legacy files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text;

namespace ValroLor
{
    // Locally indexed directories for a selected trade fair edition. The store
    // preserves source-verified exhibitor/brand links and never invents data.
    public sealed class FairStore : IDisposable
    {
        /// <summary>
        /// Folder is stored as a full path, and the database always has the same file name inside
        /// it.
        /// </summary>
        public readonly string Folder, DatabasePath;
        /// <summary>
        /// Set once by the constructor. Guard refuses every write while it is true.
        /// </summary>
        public readonly bool ReadOnly;
        /// <summary>
        /// Owns the connection. Dispose releases it, and so does the constructor when opening
        /// fails.
        /// </summary>
        readonly FairSqliteDb db;
        /// <summary>
        /// True only when a read-only store opens a file below SchemaVersion. Such a file has no
        /// evidence tables, so reads derive products in memory and Search skips the SQL filters
        /// that need those tables.
        /// </summary>
        readonly bool legacySchema;
        const int SchemaVersion = 2;
        /// <summary>
        /// All parsing and formatting of numbers and dates uses this culture, so stored text does
        /// not depend on the user's regional settings.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        // Only first-party company domains may prove an authorized/manufacturer
        // brand claim. Reseller pages commonly copy brand strings and therefore
        // cannot be rendered as canonical evidence by string containment.
        static readonly Dictionary<string, string[]> BrandDomains = new Dictionary<string, string[]>(StringComparer.Ordinal) {
            {"CUMMINS",new[]{"cummins.com"}},{"DEUTZ",new[]{"deutz.com"}},{"CATERPILLAR",new[]{"cat.com","caterpillar.com"}},{"ATLAS COPCO",new[]{"atlascopco.com"}},{"PERKINS",new[]{"perkins.com"}},{"KUBOTA",new[]{"kubota.com","kubota-eu.com"}},{"VOLVO",new[]{"volvogroup.com","volvoce.com","volvopenta.com"}},{"BOSCH",new[]{"bosch.com","boschrexroth.com"}},{"JOHN DEERE",new[]{"deere.com"}},{"YANMAR",new[]{"yanmar.com"}},{"FPT",new[]{"fptindustrial.com"}},{"LIEBHERR",new[]{"liebherr.com"}},{"DEUTZ-FAHR",new[]{"deutz-fahr.com"}}};
        /// <summary>
        /// Lists the editions columns in the positions ReadEdition reads, 0 to 12.
        /// </summary>
        const string EditionColumns = "id,fair,country,city,year,start_date,end_date,directory_url,completeness,permission_status,permission_evidence,verified_utc,redistribution";
        /// <summary>
        /// Lists the exhibitor columns under alias x in the positions ReadRecord reads, 0 to 17.
        /// Description, which ReadRecord reads at position 18, is not part of it.
        /// </summary>
        const string RecordColumns = "x.id,x.edition_id,x.company_id,x.source_id,x.name,x.country,x.website,x.email,x.phone,x.address,x.categories,x.hall,x.stand,x.section,x.profile_url,x.source_url,x.verified_utc,x.attendance";

        /// <summary>
        /// Opens the store in the given folder. When readOnly is true the database file must
        /// already exist. Any failure after the connection opens disposes it and rethrows.
        /// </summary>
        public FairStore(string folder, bool readOnly = false)
        {
            if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException("Choose a Trade Fairs data folder.");
            Folder = Path.GetFullPath(folder); ReadOnly = readOnly;
            DatabasePath = Path.Combine(Folder, "exhibitors.sqlite3");
            // Only a writable store creates the folder.
            if (!readOnly) Directory.CreateDirectory(Folder);
            // A read-only open refuses a folder without a database instead of going on.
            if (readOnly && !File.Exists(DatabasePath)) throw new InvalidOperationException("No offline Trade Fairs database exists in this read-only data folder yet.");
            db = new FairSqliteDb(DatabasePath, readOnly);
            try {
                // SQLite reports user_version 0 for a new, empty database, so 0 means the schema
                // must be created.
                int version = int.Parse(db.Scalar("PRAGMA user_version"), IC);
                // A file from a newer schema is refused before any statement changes it.
                if (version > SchemaVersion) throw new InvalidOperationException("This exhibitor database needs a newer Fabrikam Tools version. The data has not been changed.");
                // Guard makes a read-only store throw here, so a read-only store can never
                // initialise an empty file.
                if (version == 0) {
                    Guard();
                    // WAL journal mode is stored in the file itself, while synchronous applies to
                    // this connection only. Both are set before the schema transaction begins.
                    db.Execute("PRAGMA journal_mode=WAL");
                    db.Execute("PRAGMA synchronous=FULL");
                    // BEGIN IMMEDIATE takes the write lock up front. Either all base tables are
                    // created together, or the ROLLBACK leaves none.
                    db.Execute("BEGIN IMMEDIATE");
                    try {
                        db.Execute("CREATE TABLE editions(id TEXT PRIMARY KEY,fair TEXT NOT NULL,country TEXT NOT NULL,city TEXT NOT NULL,year INTEGER NOT NULL,start_date TEXT NOT NULL,end_date TEXT NOT NULL,directory_url TEXT NOT NULL,completeness TEXT NOT NULL,permission_status TEXT NOT NULL,permission_evidence TEXT NOT NULL,verified_utc TEXT NOT NULL,redistribution INTEGER NOT NULL DEFAULT 0)");
                        // The fingerprint column holds the Fingerprint hash. Import compares it to
                        // decide whether a row is unchanged or updated.
                        db.Execute("CREATE TABLE exhibitors(id TEXT PRIMARY KEY,edition_id TEXT NOT NULL REFERENCES editions(id),company_id TEXT NOT NULL,source_id TEXT NOT NULL,name TEXT NOT NULL,country TEXT NOT NULL,website TEXT NOT NULL,email TEXT NOT NULL,phone TEXT NOT NULL,address TEXT NOT NULL,categories TEXT NOT NULL,hall TEXT NOT NULL,stand TEXT NOT NULL,section TEXT NOT NULL,profile_url TEXT NOT NULL,source_url TEXT NOT NULL,verified_utc TEXT NOT NULL,attendance TEXT NOT NULL,fingerprint TEXT NOT NULL)");
                        db.Execute("CREATE INDEX exhibitors_edition ON exhibitors(edition_id)");
                        // The primary key allows one claim per normalised brand key per exhibitor.
                        // ValidRecord merges duplicate brands before they reach this table.
                        db.Execute("CREATE TABLE claims(record_id TEXT NOT NULL REFERENCES exhibitors(id) ON DELETE CASCADE,brand_key TEXT NOT NULL,brand TEXT NOT NULL,relation TEXT NOT NULL,evidence_url TEXT NOT NULL,evidence_text TEXT NOT NULL,verified_utc TEXT NOT NULL,PRIMARY KEY(record_id,brand_key))");
                        db.Execute("CREATE INDEX claims_brand ON claims(brand_key)");
                        // Holds at most one shortlist row per exhibitor. SetShortlist inserts or
                        // deletes it.
                        db.Execute("CREATE TABLE shortlist(record_id TEXT PRIMARY KEY REFERENCES exhibitors(id) ON DELETE CASCADE,created_utc TEXT NOT NULL)");
                        // Change entries start with read=0 until MarkChangesRead sets them to 1.
                        // Changes lists them newest first by the autoincrement id.
                        db.Execute("CREATE TABLE changes(id INTEGER PRIMARY KEY AUTOINCREMENT,timestamp TEXT NOT NULL,kind TEXT NOT NULL,edition_id TEXT NOT NULL REFERENCES editions(id),record_id TEXT NOT NULL,name TEXT NOT NULL,detail TEXT NOT NULL,read INTEGER NOT NULL DEFAULT 0)");
                        db.Execute("CREATE TABLE settings(key TEXT PRIMARY KEY,value TEXT NOT NULL)");
                        // Only version 1 is written here. The check below then runs
                        // UpgradeProducts on the same writable open, so a new file ends at version
                        // 2.
                        db.Execute("PRAGMA user_version=1");
                        db.Execute("COMMIT");
                    } catch { db.Execute("ROLLBACK"); throw; }
                } else if (!readOnly) {
                    db.Execute("PRAGMA journal_mode=WAL");
                    db.Execute("PRAGMA synchronous=FULL");
                }
                // A read-only store cannot alter the schema, so it only records that it is reading
                // an older layout. A writable store upgrades in place.
                if (version < SchemaVersion) {
                    if (readOnly) legacySchema = true; else UpgradeProducts();
                }
                // Runs on every open, after any upgrade. SQLite returns the single word ok when it
                // finds no problems.
                if (db.Scalar("PRAGMA quick_check") != "ok") throw new InvalidOperationException("The exhibitor database failed its integrity check. Restore its backup before importing.");
            } catch { db.Dispose(); throw; }
        }

        /// <summary>
        /// In one immediate transaction, adds the description column, a company index and the three
        /// evidence tables with their indexes. It then backfills them from every existing exhibitor
        /// and only then sets user_version to 2. A failure rolls back and leaves version 1, so the
        /// next writable open tries again.
        /// </summary>
        void UpgradeProducts()
        {
            db.Execute("BEGIN IMMEDIATE");
            try {
                // The empty default lets existing rows satisfy NOT NULL without being rewritten.
                db.Execute("ALTER TABLE exhibitors ADD COLUMN description TEXT NOT NULL DEFAULT ''");
                db.Execute("CREATE INDEX exhibitors_company ON exhibitors(company_id)");
                db.Execute("CREATE TABLE fair_products(record_id TEXT NOT NULL REFERENCES exhibitors(id) ON DELETE CASCADE,evidence_key TEXT NOT NULL,category_id TEXT NOT NULL,product TEXT NOT NULL,part_reference TEXT NOT NULL,reference_key TEXT NOT NULL,scope TEXT NOT NULL,evidence_url TEXT NOT NULL,evidence_text TEXT NOT NULL,verified_utc TEXT NOT NULL,PRIMARY KEY(record_id,evidence_key))");
                db.Execute("CREATE INDEX fair_products_category ON fair_products(category_id,scope,record_id)");
                db.Execute("CREATE INDEX fair_products_reference ON fair_products(reference_key,scope,record_id)");
                db.Execute("CREATE INDEX fair_products_scope ON fair_products(scope,record_id)");
                db.Execute("CREATE TABLE fair_supplier_roles(record_id TEXT NOT NULL REFERENCES exhibitors(id) ON DELETE CASCADE,evidence_key TEXT NOT NULL,role TEXT NOT NULL,scope TEXT NOT NULL,evidence_url TEXT NOT NULL,evidence_text TEXT NOT NULL,verified_utc TEXT NOT NULL,PRIMARY KEY(record_id,evidence_key))");
                db.Execute("CREATE INDEX fair_supplier_roles_role ON fair_supplier_roles(role,scope,record_id)");
                // The key starts with term, so each token is stored once per scope, record and
                // document. TextPredicate's exact and prefix-range lookups on term can use this
                // index.
                db.Execute("CREATE TABLE fair_search_terms(record_id TEXT NOT NULL REFERENCES exhibitors(id) ON DELETE CASCADE,scope TEXT NOT NULL,term TEXT NOT NULL,document_id TEXT NOT NULL,PRIMARY KEY(term,scope,record_id,document_id))");
                db.Execute("CREATE INDEX fair_search_terms_record ON fair_search_terms(record_id)");
                // Visit walks every exhibitor. Column 18 exists because the ALTER TABLE above ran
                // earlier in the same transaction.
                db.Visit("SELECT x.id,x.edition_id,x.company_id,x.source_id,x.name,x.country,x.website,x.email,x.phone,x.address,x.categories,x.hall,x.stand,x.section,x.profile_url,x.source_url,x.verified_utc,x.attendance,x.description FROM exhibitors x",
                    values => {
                        FairExhibitor row = ReadRecord(values);
                        // Claims are loaded per row so WriteEvidence can index brand names under
                        // the right scope.
                        row.Brands = ReadClaims(row.Id);
                        // A version-1 file has no stored products, so they are derived from the
                        // row's own fields by ValidProducts before they are written.
                        row.Products = FairProducts.ValidProducts(row);
                        WriteEvidence(row);
                    });
                db.Execute("PRAGMA user_version=2");
                db.Execute("COMMIT");
            } catch { db.Execute("ROLLBACK"); throw; }
        }

        /// <summary>
        /// Replaces all derived evidence of one record: it deletes its product, role and
        /// search-term rows, then inserts them again from the row's lists. The caller owns the
        /// transaction. Evidence keys are SHA-256 hex strings of ProductKey or RoleKey, and the
        /// primary key allows one row per key. SaveCompanyEvidence and Import group their lists by
        /// these keys first.
        /// </summary>
        void WriteEvidence(FairExhibitor row)
        {
            // Deleting first means calling this again for the same row reproduces the same set of
            // rows instead of adding to it.
            db.Execute("DELETE FROM fair_products WHERE record_id=?", row.Id);
            db.Execute("DELETE FROM fair_supplier_roles WHERE record_id=?", row.Id);
            db.Execute("DELETE FROM fair_search_terms WHERE record_id=?", row.Id);
            using (var insert = db.PrepareCommand("INSERT INTO fair_products VALUES(?,?,?,?,?,?,?,?,?,?)"))
            foreach (FairProductEvidence p in row.Products)
                insert.Execute(row.Id, Hash(FairProducts.ProductKey(p)), p.CategoryId, p.Product, p.PartReference, FairProducts.ReferenceKey(p.PartReference), p.Scope, p.EvidenceUrl, p.EvidenceText, p.VerifiedUtc);
            using (var insert = db.PrepareCommand("INSERT INTO fair_supplier_roles VALUES(?,?,?,?,?,?,?)"))
            foreach (FairSupplierRoleEvidence role in row.SupplierRoles)
                insert.Execute(row.Id, Hash(FairProducts.RoleKey(role)), role.Role, role.Scope, role.EvidenceUrl, role.EvidenceText, role.VerifiedUtc);
            // Remembers scope, document and term joined by newlines, so a term that repeats inside
            // one document is inserted once and the composite primary key is not hit twice.
            var tokens = new HashSet<string>(StringComparer.Ordinal);
            using (var insert = db.PrepareCommand("INSERT INTO fair_search_terms VALUES(?,?,?,?)")) {
                // Normalises the text, splits it on spaces and inserts each new term. If Normalize
                // returns "steel pipe steel", the rows for steel and pipe are inserted once each.
                Action<string, string, string> add = (scope, document, text) => {
                    foreach (string term in FairProducts.Normalize(text).Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries))
                        if (tokens.Add(scope + "\n" + document + "\n" + term)) insert.Execute(row.Id, scope, term, document);
                };
                // The company name is indexed in the identity scope under the document id company.
                add("identity", "company", row.Name);
                // Possible claims go to the possible_brand scope, so searches can leave them out
                // when IncludePossible is false. Every other relation counts as identity. The
                // document id uses BrandKey, giving one document per normalised brand.
                foreach (FairBrandClaim brand in row.Brands) add(brand.Relation == "possible" ? "possible_brand" : "identity", "brand-" + BrandKey(brand.Brand), brand.Brand);
                // Directory categories and the description share the fair_directory scope, under
                // separate document ids.
                add("fair_directory", "categories", row.Categories);
                add("fair_directory", "description", row.Description);
                // Product names are indexed in the product's own scope under product-<hash>. The
                // productsOnly filter in TextPredicate selects documents by that prefix.
                foreach (FairProductEvidence product in row.Products) add(product.Scope, "product-" + Hash(FairProducts.ProductKey(product)), product.Product);
            }
        }

        /// <summary>
        /// Appends claims to each row's Brands, and either stored products and supplier roles or,
        /// on legacy files, derived products. The rows must have distinct Ids, because ToDictionary
        /// throws on a repeated key.
        /// </summary>
        void ReadEvidence(List<FairExhibitor> rows)
        {
            // Avoid SQLite's variable limit while retaining one query per page, not
            // per row. Evidence is then attached without ambiguous split-by-brand parsing.
            for (int start = 0; start < rows.Count; start += 250) {
                // With 600 rows the loop builds pages 0–249, 250–499 and 500–599, and runs up to
                // three queries per page.
                var page = rows.Skip(start).Take(250).ToDictionary(r => r.Id, StringComparer.Ordinal);
                // Puts one ? placeholder per id. The same args array serves all queries of the
                // page, because each uses the same IN list.
                string ids = string.Join(",", page.Keys.Select(k => "?").ToArray());
                object[] args = page.Keys.Cast<object>().ToArray();
                // Ordering by brand_key gives each row its Brands in canonical brand order.
                foreach (string[] c in db.Query("SELECT record_id,brand,relation,evidence_url,evidence_text,verified_utc FROM claims WHERE record_id IN (" + ids + ") ORDER BY brand_key", args))
                    page[c[0]].Brands.Add(new FairBrandClaim{Brand=c[1],Relation=c[2],EvidenceUrl=c[3],EvidenceText=c[4],VerifiedUtc=c[5]});
                // A legacy file has no evidence tables. Products are derived from the loaded row
                // after its claims are attached, and supplier roles are left as they are.
                if (legacySchema) foreach (FairExhibitor row in page.Values) row.Products = FairProducts.ValidProducts(row);
                else {
                    foreach (string[] p in db.Query("SELECT record_id,category_id,product,part_reference,scope,evidence_url,evidence_text,verified_utc FROM fair_products WHERE record_id IN (" + ids + ") ORDER BY scope,category_id,product", args))
                        page[p[0]].Products.Add(new FairProductEvidence{CategoryId=p[1],Product=p[2],PartReference=p[3],Scope=p[4],EvidenceUrl=p[5],EvidenceText=p[6],VerifiedUtc=p[7]});
                    foreach (string[] r in db.Query("SELECT record_id,role,scope,evidence_url,evidence_text,verified_utc FROM fair_supplier_roles WHERE record_id IN (" + ids + ") ORDER BY role,scope", args))
                        page[r[0]].SupplierRoles.Add(new FairSupplierRoleEvidence{Role=r[1],Scope=r[2],EvidenceUrl=r[3],EvidenceText=r[4],VerifiedUtc=r[5]});
                }
            }
        }

        /// <summary>
        /// Merges company-website product and role evidence into every indexed row of
        /// value.CompanyId whose website matches the company's published website. It then
        /// recomputes each row's fingerprint and writes everything in one transaction. It throws
        /// when the company is unknown, no evidence remains, the company has no published website,
        /// or the reviewed website differs from it.
        /// </summary>
        public void SaveCompanyEvidence(FairExhibitor value)
        {
            PlanAccess.Require("tradefairs"); EmployeeAccess.Require("tradefairs.write"); Guard();
            if (value == null || S(value.CompanyId).Length == 0) throw new ArgumentException("Choose an indexed exhibitor with a known company identity before saving website evidence.");
            // The app assigns the website key. A caller cannot redirect evidence to an entirely other company.
            var rows = db.Query("SELECT x.id,x.edition_id,x.company_id,x.source_id,x.name,x.country,x.website,x.email,x.phone,x.address,x.categories,x.hall,x.stand,x.section,x.profile_url,x.source_url,x.verified_utc,x.attendance,x.description FROM exhibitors x WHERE x.company_id=?", value.CompanyId).Select(ReadRecord).ToList();
            if (rows.Count == 0) throw new ArgumentException("The selected company is no longer present in the local fair index.");
            // Entries scoped fair_directory are dropped, so a caller cannot add directory-tier
            // evidence here. Null entries pass this filter and are left to ValidProducts and
            // ValidRoles.
            var products = (value.Products ?? new List<FairProductEvidence>()).Where(p => p == null || p.Scope != "fair_directory").ToList();
            var roles = (value.SupplierRoles ?? new List<FairSupplierRoleEvidence>()).Where(r => r == null || r.Scope != "fair_directory").ToList();
            if (products.Count == 0 && roles.Count == 0) throw new ArgumentException("No company website evidence was supplied.");
            ReadEvidence(rows);
            // The first non-empty website, in the order the query returned the rows, is taken as
            // the company's published site.
            string publishedWebsite = rows.Where(r => S(r.Website).Length > 0).Select(r => r.Website).FirstOrDefault() ?? "";
            if (publishedWebsite.Length == 0) throw new ArgumentException("This indexed company has no published website to verify the evidence against.");
            // Only row-level evidence that independently points to the indexed
            // exhibitor website may apply. A corrected row cannot bypass this,
            // and claims to a name-collision/competitor must not be copied.
            if (S(value.Website).Length > 0 && !FairProducts.WebsiteEvidenceHost(value.Website.Replace("http://", "https://"), publishedWebsite))
                throw new ArgumentException("The reviewed website differs from the indexed exhibitor website.");
            // Rows of the same company with no website, or a website on another host, receive no
            // evidence and are not rewritten.
            rows = rows.Where(r => S(r.Website).Length > 0 && FairProducts.WebsiteEvidenceHost(publishedWebsite.Replace("http://", "https://"), r.Website)).ToList();
            foreach (FairExhibitor row in rows) {
                // The evidence remains exhibitor-scoped; the website becomes its
                // verifiable fair identity and tokenized product-scope record.
                var scoped = new FairExhibitor { Name = row.Name, Website = row.Website, Products = products, SupplierRoles = roles };
                var scopedProducts = FairProducts.ValidProducts(scoped); var scopedRoles = FairProducts.ValidRoles(scoped);
                // Existing and new items are concatenated, grouped by key, and the last of each
                // group is kept, so a new item replaces an old one with the same key. For example,
                // existing [A1, B] and new [A2] become A2 and B.
                row.Products = row.Products.Concat(scopedProducts).GroupBy(FairProducts.ProductKey, StringComparer.Ordinal).Select(g => g.Last()).ToList();
                row.SupplierRoles = row.SupplierRoles.Concat(scopedRoles).GroupBy(FairProducts.RoleKey, StringComparer.Ordinal).Select(g => g.Last()).ToList();
                // The merged lists are validated once more as a whole against the full row.
                row.Products = FairProducts.ValidProducts(row); row.SupplierRoles = FairProducts.ValidRoles(row);
            }
            // All rewrites and fingerprint updates share one immediate transaction. The permission
            // checks run again just before COMMIT, and a throw there rolls everything back.
            db.Execute("BEGIN IMMEDIATE");
            try {
                foreach (FairExhibitor row in rows) { WriteEvidence(row); db.Execute("UPDATE exhibitors SET fingerprint=? WHERE id=?", Fingerprint(row), row.Id); }
                PlanAccess.Require("tradefairs"); EmployeeAccess.Require("tradefairs.write"); db.Execute("COMMIT");
            } catch { db.Execute("ROLLBACK"); throw; }
        }
        /// <summary>
        /// Checks only the plan and employee read rights. It does not look at ReadOnly, so it also
        /// works on read-only stores.
        /// </summary>
        void GuardRead() { PlanAccess.Require("tradefairs"); EmployeeAccess.Require("tradefairs.read"); }
        /// <summary>
        /// Every writing method calls this before touching the database.
        /// </summary>
        void Guard() { if (ReadOnly) throw new InvalidOperationException("This Trade Fairs database is read-only. Close the other application before changing it."); }
        /// <summary>
        /// Turns null into an empty string and trims whitespace, so later code can test Length
        /// safely.
        /// </summary>
        static string S(string value) { return (value ?? "").Trim(); }
        /// <summary>
        /// Builds the canonical brand key used for claim keys, BrandDomains lookups, duplicate
        /// detection, search and company ids. It trims, applies NFKC (which turns fullwidth letters
        /// into ASCII), upper-cases invariantly, collapses whitespace runs, and then maps a few
        /// aliases. For example, "  acme   tools " becomes "ACME TOOLS".
        /// </summary>
        public static string BrandKey(string value)
        {
            string key = S(value).Normalize(NormalizationForm.FormKC).ToUpperInvariant();
            // Passing a null separator splits on any whitespace character, so tabs and line breaks
            // collapse as well.
            key = string.Join(" ", key.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            // Two small aliases remove common legal-suffix fragmentation in official lists.
            if (key == "CAT" || key == "CATERPILLAR INC." || key == "CATERPILLAR INC") return "CATERPILLAR";
            if (key == "DEUTZ AG") return "DEUTZ";
            if (key == "CUMMINS INC." || key == "CUMMINS INC") return "CUMMINS";
            if (key == "ATLAS-COPCO") return "ATLAS COPCO";
            return key;
        }
        /// <summary>
        /// UTC to the second in a fixed format, so stored timestamps sort correctly as text.
        /// </summary>
        static string Now() { return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", IC); }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters. Record ids,
        /// company ids, evidence keys and fingerprints are all built with it.
        /// </summary>
        static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
        static bool Https(string value) { Uri u; return Uri.TryCreate(value, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps && u.Host.Length > 0 && u.UserInfo.Length == 0; }
        /// <summary>
        /// True when the host equals the domain or is a subdomain of it. The leading dot stops a
        /// host such as notexample.com from matching example.com.
        /// </summary>
        static bool WithinHost(string host, string domain) { return host.Equals(domain, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// A brand can only be proven from an https URL whose host lies within one of the domains
        /// listed for its BrandKey. A brand that is not in BrandDomains can never pass.
        /// </summary>
        static bool OfficialBrandEvidence(string brand,string url) {
            string[] domains;
            if (!Https(url) || !BrandDomains.TryGetValue(BrandKey(brand), out domains)) return false;
            string host = new Uri(url).DnsSafeHost;
            return domains.Any(d => WithinHost(host, d));
        }
        /// <summary>
        /// Decides whether a claim's relation is proven. Every relation needs an https evidence
        /// URL, a verification time that is not in the future, and non-empty text. Authorized and
        /// manufacturer also need an official brand domain and wording checks. Independent needs
        /// evidence hosted on the exhibitor's own site. Any other relation returns true, but
        /// ValidRecord only calls this for relations other than possible.
        /// </summary>
        static bool EvidenceSupports(FairBrandClaim claim, FairExhibitor row)
        {
            if (!Https(claim.EvidenceUrl) || !Verified(claim.VerifiedUtc) || claim.EvidenceText.Length == 0) return false;
            string text = claim.EvidenceText;
            if (claim.Relation == "authorized") {
                if (!OfficialBrandEvidence(claim.Brand, claim.EvidenceUrl)) return false;
                // Contradictions and reseller-negations must never accidentally
                // use a positive word somewhere else on the page.
                if (Regex.IsMatch(text, @"\b(not\s+(an?\s+)?(authorized|authorised|official)|unauthorized|unauthorised|unofficial|independent\s+(dealer|distributor))\b", RegexOptions.IgnoreCase|RegexOptions.CultureInvariant))
                    return false;
                // The positive terms cover English, German and French wording. The [ée] classes
                // accept the French words with or without accents.
                return Regex.IsMatch(text, @"\b(authorized|authorised|dealer|distributor|autorisierter|vertragshändler)\b|distributeur\s+agr[ée][ée]|concessionnaire\s+agr[ée][ée]", RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            }
            // Manufacturer needs an official domain, a manufacturer word, and none of the negating
            // phrases.
            if (claim.Relation == "manufacturer")
                return OfficialBrandEvidence(claim.Brand, claim.EvidenceUrl) && Regex.IsMatch(text, @"\b(manufacturer|original\s+equipment\s+maker|fabricant|hersteller)\b", RegexOptions.IgnoreCase|RegexOptions.CultureInvariant) && !Regex.IsMatch(text, @"\b(not\s+(an?\s+)?manufacturer|independent\s+manufacturer)\b", RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            if (claim.Relation == "independent") {
                Uri site;
                // The exhibitor site may be http or https. The evidence URL has already passed
                // Https above, so building a Uri from it cannot fail.
                if (!Uri.TryCreate(row.Website, UriKind.Absolute, out site) || (site.Scheme != "https" && site.Scheme != "http")) return false;
                string evidence = new Uri(claim.EvidenceUrl).DnsSafeHost;
                string exhibitor = site.DnsSafeHost;
                if (exhibitor.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) exhibitor = exhibitor.Substring(4);
                return WithinHost(evidence, exhibitor) && Regex.IsMatch(text, @"\b(compatible|replacement|aftermarket|independent|adaptable|ersatzteile)\b", RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            }
            return true;
        }
        /// <summary>
        /// Accepts only exact yyyy-MM-dd, drops any time part, and throws an ArgumentException that
        /// names the field.
        /// </summary>
        static DateTime Date(string value, string field) { DateTime d; if (!DateTime.TryParseExact(value, "yyyy-MM-dd", IC, DateTimeStyles.None, out d)) throw new ArgumentException(field + " must use yyyy-MM-dd."); return d.Date; }
        // A verification instant must parse and may never lie in the future.
        static bool Verified(string value)
        {
            // AssumeUniversal treats a string without an offset as UTC, and AdjustToUniversal
            // converts one with an offset, so the comparison with UtcNow is always made in UTC.
            DateTime utc;
            return !string.IsNullOrWhiteSpace(value) && DateTime.TryParse(value, IC, DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal, out utc) && utc <= DateTime.UtcNow;
        }
        /// <summary>
        /// Validates an edition and normalises blank dates to empty strings on the caller's object.
        /// It requires an id, a fair and a country; either no dates with a year from 1900 to 9999,
        /// or two valid dates that agree with the year; an https directory URL; an optional
        /// verification time that is not in the future; known status values; and evidence whenever
        /// the status is permitted.
        /// </summary>
        static void ValidateEdition(FairEdition edition)
        {
            if (edition == null) throw new ArgumentNullException("edition");
            if (S(edition.Id).Length == 0 || S(edition.Fair).Length == 0 || S(edition.Country).Length == 0) throw new ArgumentException("An exhibition edition needs an ID, fair name and host country.");
            // If only one date is blank, the else branch runs and Date throws for the blank one.
            if (string.IsNullOrWhiteSpace(edition.StartDate) && string.IsNullOrWhiteSpace(edition.EndDate)) {
                if (edition.Year < 1900 || edition.Year > 9999) throw new ArgumentException("An undated exhibition still needs its published edition year.");
                edition.StartDate = edition.EndDate = "";
            } else {
                DateTime startDate = Date(edition.StartDate, "Exhibition start"), endDate = Date(edition.EndDate, "Exhibition end");
                // Only the start date's year must equal Year, and the span may be at most 366
                // days, so a show that starts in the last week of a year and ends in the next
                // still passes.
                if (endDate < startDate || startDate.Year != edition.Year || (endDate - startDate).TotalDays > 366) throw new ArgumentException("Exhibition year and date range do not agree.");
            }
            if (!Https(edition.DirectoryUrl)) throw new ArgumentException("An exhibition edition needs its official HTTPS directory URL.");
            if (S(edition.VerifiedUtc).Length > 0 && !Verified(edition.VerifiedUtc)) throw new ArgumentException("Exhibition verification time is invalid or in the future.");
            if (Array.IndexOf(new[] { "unverified", "requested", "permitted", "denied", "revoked" }, S(edition.PermissionStatus)) < 0) throw new ArgumentException("Unknown directory permission status.");
            if (Array.IndexOf(new[] { "not_imported", "partial", "complete", "outdated" }, S(edition.Completeness)) < 0) throw new ArgumentException("Unknown directory completeness status.");
            if (edition.PermissionStatus == "permitted" && S(edition.PermissionEvidence).Length == 0) throw new ArgumentException("Record the organizer's permission or reuse licence before permitting an import.");
        }
        /// <summary>
        /// Builds a new, trimmed exhibitor row for the edition. It computes company and record ids,
        /// validates products, roles and brand claims, and writes the computed Id and EditionId
        /// back onto the caller's object.
        /// </summary>
        static FairExhibitor ValidRecord(FairEdition edition,FairExhibitor value) {
            if (value == null) throw new ArgumentException("An exhibitor row is empty.");
            // A blank EditionId is accepted and replaced with the edition's id. Any other value
            // must match it exactly.
            if (S(value.EditionId).Length > 0 && value.EditionId != edition.Id) throw new ArgumentException("An exhibitor belongs to a different exhibition edition.");
            if (S(value.Name).Length == 0) throw new ArgumentException("Every exhibitor needs its company name.");
            if (!Https(value.ProfileUrl) || !Https(value.SourceUrl)) throw new ArgumentException("Every exhibitor needs valid HTTPS profile and original source URLs.");
            if (!Verified(value.VerifiedUtc)) throw new ArgumentException("Every exhibitor needs a valid verification time, never a future date.");
            // Attendance is checked without trimming and case-sensitively against the three
            // allowed values.
            if (Array.IndexOf(new[] { "listed", "withdrawn", "unconfirmed" }, value.Attendance) < 0) throw new ArgumentException("Unknown exhibitor attendance status.");
            var row = new FairExhibitor{EditionId=edition.Id,SourceId=S(value.SourceId),Name=S(value.Name),Country=S(value.Country),Website=S(value.Website),Email=S(value.Email),Phone=S(value.Phone),Address=S(value.Address),Categories=S(value.Categories),Description=S(value.Description),Hall=S(value.Hall),Stand=S(value.Stand),Section=S(value.Section),ProfileUrl=S(value.ProfileUrl),SourceUrl=S(value.SourceUrl),VerifiedUtc=S(value.VerifiedUtc),Attendance=value.Attendance};
            if (row.Description.Length > 16000) throw new ArgumentException("An exhibitor description must be at most 16,000 characters.");
            Uri website;
            // The website is optional. When given, it must be an absolute http or https URL
            // without user info.
            if (row.Website.Length > 0 && (!Uri.TryCreate(row.Website, UriKind.Absolute, out website) || (website.Scheme != "http" && website.Scheme != "https" || website.UserInfo.Length > 0))) throw new ArgumentException("Exhibitor website must be an HTTP or HTTPS URL.");
            // Without a supplied company id, rows with the same normalised name and country share
            // one id across editions. "Acme  ltd" and "ACME LTD" both become "ACME LTD".
            row.CompanyId = S(value.CompanyId).Length > 0 ? S(value.CompanyId) : "company-" + Hash(BrandKey(row.Name) + "\n" + BrandKey(row.Country));
            // The record id covers the edition, the source id (or the profile URL when there is
            // none), and the hall, stand and section. The same company at two stands therefore
            // gets two records, while re-importing the same stand produces the same id again.
            row.Id = "ex-" + Hash(edition.Id + "\n" + (row.SourceId.Length == 0 ? row.ProfileUrl : row.SourceId) + "\n" + row.Hall + "\n" + row.Stand + "\n" + row.Section);
            // Products and roles are validated against temporary exhibitors that carry only the
            // trimmed fields each check needs.
            row.Products = FairProducts.ValidProducts(new FairExhibitor{Categories=row.Categories,Website=row.Website,ProfileUrl=row.ProfileUrl,SourceUrl=row.SourceUrl,VerifiedUtc=row.VerifiedUtc,Products=value.Products});
            row.SupplierRoles = FairProducts.ValidRoles(new FairExhibitor{Name=row.Name,Website=row.Website,ProfileUrl=row.ProfileUrl,SourceUrl=row.SourceUrl,SupplierRoles=value.SupplierRoles});
            // A null claim list counts as empty. Null claims and claims whose brand key is blank
            // are skipped.
            foreach (FairBrandClaim claim in value.Brands ?? new List<FairBrandClaim>()) {
                if (claim == null || BrandKey(claim.Brand).Length == 0) continue;
                // Any relation outside the four known values becomes possible.
                var candidate = new FairBrandClaim{Brand=S(claim.Brand),Relation=Array.IndexOf(new[]{"manufacturer","authorized","independent","possible"},claim.Relation)<0?"possible":claim.Relation,EvidenceUrl=S(claim.EvidenceUrl),EvidenceText=S(claim.EvidenceText),VerifiedUtc=S(claim.VerifiedUtc)};
                // Missing/unverifiable proof must not overstate a brand relation.
                if (candidate.Relation!="possible" && !EvidenceSupports(candidate,row)) candidate.Relation="possible";
                // An invalid evidence URL or verification time is blanked only after
                // EvidenceSupports has judged the claim as it was given.
                if (candidate.EvidenceUrl.Length > 0 && !Https(candidate.EvidenceUrl)) candidate.EvidenceUrl = "";
                if (candidate.VerifiedUtc.Length > 0 && !Verified(candidate.VerifiedUtc)) candidate.VerifiedUtc = "";
                // One exhibitor's brand set has one unambiguous canonical order.
                // A source may list the same brand more than once; never emit two
                // competing claims and leave their search order to string ordering.
                string key = BrandKey(candidate.Brand);
                // The first claim for a brand key is kept. A later identical claim is ignored,
                // while a differing one turns the kept claim into possible with a conflict note.
                // For example, the same brand listed once as authorized and once as manufacturer
                // leaves a single possible claim.
                FairBrandClaim existing = row.Brands.FirstOrDefault(c => BrandKey(c.Brand) == key);
                if (existing == null) row.Brands.Add(candidate);
                else if (FingerprintClaim(existing) != FingerprintClaim(candidate)) { existing.Relation = "possible"; existing.EvidenceText = "Conflicting relationship claims in imported rows; review original sources."; }
            }
            // The caller's object receives the computed ids, so the caller can find the stored
            // record afterwards.
            value.Id = row.Id; value.EditionId = row.EditionId;
            return row;
        }
        /// <summary>
        /// Compares relation, evidence URL and evidence text only. The brand spelling and the
        /// verification time do not count.
        /// </summary>
        static string FingerprintClaim(FairBrandClaim c) { return c.Relation + "\n" + c.EvidenceUrl + "\n" + c.EvidenceText; }
        /// <summary>
        /// Hashes the directory fields joined with the unit separator, then the claims, products
        /// and roles, each sorted by key and joined with the record separator. Sorting makes the
        /// result independent of list order. Id, EditionId and VerifiedUtc are left out, so a fresh
        /// verification time alone does not change the fingerprint.
        /// </summary>
        static string Fingerprint(FairExhibitor row)
        {
            return Hash(string.Join("\u001F", new[]{row.CompanyId,row.SourceId,row.Name,row.Country,row.Website,row.Email,row.Phone,row.Address,row.Categories,row.Description,row.Hall,row.Stand,row.Section,row.ProfileUrl,row.SourceUrl,row.Attendance})
                +"\u001E"+string.Join("\u001E", row.Brands.OrderBy(c=>BrandKey(c.Brand),StringComparer.Ordinal).Select(c=>BrandKey(c.Brand)+"\n"+FingerprintClaim(c)).ToArray())
                +"\u001E"+string.Join("\u001E", row.Products.OrderBy(FairProducts.ProductKey,StringComparer.Ordinal).Select(p=>FairProducts.ProductKey(p)+"\n"+p.EvidenceText).ToArray())
                +"\u001E"+string.Join("\u001E", row.SupplierRoles.OrderBy(FairProducts.RoleKey,StringComparer.Ordinal).Select(r=>FairProducts.RoleKey(r)+"\n"+r.EvidenceText).ToArray()));
        }
        /// <summary>
        /// Maps a row in EditionColumns order. Year is parsed invariantly, and redistribution is
        /// true only for the text 1.
        /// </summary>
        FairEdition ReadEdition(string[] row) { return new FairEdition{Id=row[0],Fair=row[1],Country=row[2],City=row[3],Year=int.Parse(row[4],IC),StartDate=row[5],EndDate=row[6],DirectoryUrl=row[7],Completeness=row[8],PermissionStatus=row[9],PermissionEvidence=row[10],VerifiedUtc=row[11],RedistributionAllowed=row[12]=="1"}; }
        /// <summary>
        /// Start date descending, so editions without dates, whose start_date is an empty string,
        /// come last. Read rights are checked before and after the query.
        /// </summary>
        public List<FairEdition> Editions() { GuardRead(); var result = db.Query("SELECT id,fair,country,city,year,start_date,end_date,directory_url,completeness,permission_status,permission_evidence,verified_utc,redistribution FROM editions ORDER BY start_date DESC,fair,id").Select(ReadEdition).ToList(); GuardRead(); return result; }
        public void SaveEdition(FairEdition edition)
        {
            // Validation runs before any query, so an invalid edition never reaches the database.
            PlanAccess.Require("tradefairs"); EmployeeAccess.Require("tradefairs.write"); Guard(); ValidateEdition(edition);
            // The stored identity fields are compared as text, with Year formatted invariantly.
            // Once exhibitors exist, only the directory URL, statuses, permission evidence,
            // verification time and redistribution flag may change.
            var existing = db.Query("SELECT year,start_date,end_date,fair,country,city FROM editions WHERE id=?", edition.Id);
            // Never silently move already imported exhibitors to a different show/date.
            if (existing.Count > 0 && db.Scalar("SELECT count(*) FROM exhibitors WHERE edition_id=?", edition.Id) != "0" && (existing[0][0] != edition.Year.ToString(IC) || existing[0][1] != edition.StartDate || existing[0][2] != edition.EndDate || existing[0][3] != edition.Fair || existing[0][4] != edition.Country || existing[0][5] != edition.City)) throw new InvalidOperationException("This edition already contains exhibitors. Create a separate edition ID for a different fair or date range.");
            SaveEditionRow(edition);
        }

        /// <summary>
        /// Validates every edition and rejects repeated ids before opening a transaction. It then
        /// applies the same identity rule as SaveEdition to each edition, so one refused edition
        /// rolls back the whole batch.
        /// </summary>
        public void SaveEditionsMetadata(List<FairEdition> editions)
        {
            PlanAccess.Require("tradefairs"); EmployeeAccess.Require("tradefairs.write"); Guard();
            if (editions == null) throw new ArgumentNullException("editions");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (FairEdition edition in editions) { ValidateEdition(edition); if (!ids.Add(edition.Id)) throw new ArgumentException("An edition metadata batch contains duplicate IDs."); }
            db.Execute("BEGIN IMMEDIATE");
            try {
                foreach (FairEdition edition in editions) {
                    var existing = db.Query("SELECT year,start_date,end_date,fair,country,city FROM editions WHERE id=?", edition.Id);
                    if (existing.Count > 0 && db.Scalar("SELECT count(*) FROM exhibitors WHERE edition_id=?", edition.Id) != "0" && (existing[0][0] != edition.Year.ToString(IC) || existing[0][1] != edition.StartDate || existing[0][2] != edition.EndDate || existing[0][3] != edition.Fair || existing[0][4] != edition.Country || existing[0][5] != edition.City)) throw new InvalidOperationException("This edition already contains exhibitors. Metadata updates cannot change its exhibition identity or host location.");
                    SaveEditionRow(edition);
                }
                Guard(); PlanAccess.Require("tradefairs"); EmployeeAccess.Require("tradefairs.write"); db.Execute("COMMIT");
            } catch { db.Execute("ROLLBACK"); throw; }
        }

        /// <summary>
        /// Tries an UPDATE first and inserts only when no row was affected, which relies on Execute
        /// returning the changed-row count. Dates are stored untrimmed because ValidateEdition has
        /// already parsed them strictly or set them to empty strings.
        /// </summary>
        void SaveEditionRow(FairEdition edition)
        {
            // cs/sonarqube: The prepared SQL contains a literal ? for every value below.
            int updated = db.Execute("UPDATE editions SET fair=?,country=?,city=?,year=?,start_date=?,end_date=?,directory_url=?,completeness=?,permission_status=?,permission_evidence=?,verified_utc=?,redistribution=? WHERE id=?", S(edition.Fair),S(edition.Country),S(edition.City),edition.Year,edition.StartDate,edition.EndDate,S(edition.DirectoryUrl),S(edition.Completeness),S(edition.PermissionStatus),S(edition.PermissionEvidence),S(edition.VerifiedUtc),edition.RedistributionAllowed,edition.Id);
            if (updated == 0) db.Execute("INSERT INTO editions(id,fair,country,city,year,start_date,end_date,directory_url,completeness,permission_status,permission_evidence,verified_utc,redistribution) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?)", edition.Id,S(edition.Fair),S(edition.Country),S(edition.City),edition.Year,edition.StartDate,edition.EndDate,S(edition.DirectoryUrl),S(edition.Completeness),S(edition.PermissionStatus),S(edition.PermissionEvidence),S(edition.VerifiedUtc),edition.RedistributionAllowed);
        }
        /// <summary>
        /// Records an unread change stamped with the current UTC time. The row needs EditionId, Id
        /// and Name set.
        /// </summary>
        void AddChange(string kind, FairExhibitor row, string detail) { db.Execute("INSERT INTO changes(timestamp,kind,edition_id,record_id,name,detail,read) VALUES(?,?,?,?,?,?,0)", Now(), kind, row.EditionId, row.Id, row.Name, detail); }
        // Evidence may be permanent (blank expiry). Every other verified grant
        // must expire on its recorded date.
        public bool PermissionCurrent(FairEdition edition) {
            // The expiry comes from the setting permissions.expires.<edition id>. An expiry that
            // cannot be parsed returns false, and the expiry day itself still counts as current.
            if (edition == null || edition.PermissionStatus != "permitted" || S(edition.PermissionEvidence).Length == 0) return false;
            string expires = GetSetting("permissions.expires." + edition.Id);
            if (expires.Length == 0) return true;
            DateTime date;
            return DateTime.TryParseExact(expires, "yyyy-MM-dd", IC, DateTimeStyles.None, out date) && date.Date >= DateTime.Today;
        }
        /// <summary>
        /// Imports one edition's rows. It checks rights, the edition and its current permission,
        /// and deduplicates rows in memory. In one transaction it then saves the edition, inserts
        /// or updates each exhibitor with its claims and evidence, and, when complete is true,
        /// withdraws exhibitors missing from the batch. Added, updated, unchanged and withdrawn
        /// rows are counted and logged.
        /// </summary>
        public FairImportResult Import(FairEdition edition, List<FairExhibitor> records, bool complete)
        {
            PlanAccess.Require("tradefairs"); EmployeeAccess.Require("tradefairs.write"); Guard(); ValidateEdition(edition);
            if (!PermissionCurrent(edition)) throw new InvalidOperationException("Import blocked: record current commercial-use permission or a reusable-data licence for this exact official directory and edition first. Expired or invalid permission expiry dates cannot authorize an import.");
            if (records == null) throw new ArgumentNullException("records");
            // Deduplicate strictly by stable source identity, never by peer
            // company names. Conflicts inside one exact official row remain explicit.
            var unique = new Dictionary<string,FairExhibitor>(StringComparer.Ordinal);
            // Rows are keyed by record id. Identical duplicates are dropped; differing ones, such
            // as the same source and stand with another phone number, throw before the transaction
            // begins.
            foreach (FairExhibitor raw in records) { FairExhibitor row = ValidRecord(edition, raw); FairExhibitor existing; if (unique.TryGetValue(row.Id, out existing)) { if (Fingerprint(existing) != Fingerprint(row)) throw new ArgumentException("Conflicting duplicate exhibitor location: " + row.Name + ". Review the source rather than guessing a hall/stand pairing."); } else unique.Add(row.Id, row); }
            var result = new FairImportResult();
            PlanAccess.Require("tradefairs");
            // Everything from here to COMMIT is one immediate transaction, so a failure on any row
            // rolls back the whole import.
            db.Execute("BEGIN IMMEDIATE");
            try {
                var existingEdition = db.Query("SELECT year,start_date,end_date,fair,country,city FROM editions WHERE id=?", edition.Id);
                if (existingEdition.Count > 0 && db.Scalar("SELECT count(*) FROM exhibitors WHERE edition_id=?", edition.Id) != "0" && (existingEdition[0][0] != edition.Year.ToString(IC) || existingEdition[0][1] != edition.StartDate || existingEdition[0][2] != edition.EndDate || existingEdition[0][3] != edition.Fair || existingEdition[0][4] != edition.Country || existingEdition[0][5] != edition.City)) throw new InvalidOperationException("Use a new edition ID for a different exhibition edition or host location.");
                // The completeness on the caller's edition is overwritten from the complete flag,
                // whatever value it was validated with.
                edition.Completeness = complete ? "complete" : "partial";
                SaveEditionRow(edition);
                foreach (FairExhibitor row in unique.Values) {
                    // A company has one fair identity across its stand/zone
                    // records; company-website evidence matching its published
                    // website carries over, without merging the separate exhibit spaces.
                    List<FairExhibitor> local = db.Query("SELECT x.id,x.edition_id,x.company_id,x.source_id,x.name,x.country,x.website,x.email,x.phone,x.address,x.categories,x.hall,x.stand,x.section,x.profile_url,x.source_url,x.verified_utc,x.attendance,x.description FROM exhibitors x WHERE x.company_id=?", row.CompanyId).Select(ReadRecord).ToList();
                    // Only company_website evidence whose URL matches the incoming row's website
                    // is carried over. Incoming items come last in the concatenation, so they win
                    // on an equal key. Rows without a website get no carry-over.
                    if (local.Count > 0 && row.Website.Length > 0) {
                        ReadEvidence(local); string publishedWebsite = row.Website;
                        row.Products = local.SelectMany(r=>r.Products).Where(p=>p.Scope=="company_website" && FairProducts.WebsiteEvidenceHost(p.EvidenceUrl, publishedWebsite)).Concat(row.Products).GroupBy(FairProducts.ProductKey, StringComparer.Ordinal).Select(g=>g.Last()).ToList();
                        row.SupplierRoles = local.SelectMany(r=>r.SupplierRoles).Where(r=>r.Scope=="company_website" && FairProducts.WebsiteEvidenceHost(r.EvidenceUrl, publishedWebsite)).Concat(row.SupplierRoles).GroupBy(FairProducts.RoleKey, StringComparer.Ordinal).Select(g=>g.Last()).ToList();
                    }
                    string fingerprint = Fingerprint(row);
                    // The code treats an empty result as no stored row, which makes the record
                    // new.
                    string current = db.Scalar("SELECT fingerprint FROM exhibitors WHERE id=?", row.Id);
                    if (current.Length == 0) {
                        db.Execute("INSERT INTO exhibitors(id,edition_id,company_id,source_id,name,country,website,email,phone,address,categories,hall,stand,section,profile_url,source_url,verified_utc,attendance,fingerprint,description) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)", row.Id,row.EditionId,row.CompanyId,row.SourceId,row.Name,row.Country,row.Website,row.Email,row.Phone,row.Address,row.Categories,row.Hall,row.Stand,row.Section,row.ProfileUrl,row.SourceUrl,row.VerifiedUtc,row.Attendance,fingerprint,row.Description);
                        result.Added++; AddChange("added", row, "New exhibitor location reported by the official directory.");
                    } else {
                        // All columns are rewritten even when the fingerprint matches, so a newer
                        // verified_utc is still stored while the row counts as unchanged.
                        db.Execute("UPDATE exhibitors SET company_id=?,source_id=?,name=?,country=?,website=?,email=?,phone=?,address=?,categories=?,description=?,hall=?,stand=?,section=?,profile_url=?,source_url=?,verified_utc=?,attendance=?,fingerprint=? WHERE id=?", row.CompanyId,row.SourceId,row.Name,row.Country,row.Website,row.Email,row.Phone,row.Address,row.Categories,row.Description,row.Hall,row.Stand,row.Section,row.ProfileUrl,row.SourceUrl,row.VerifiedUtc,row.Attendance,fingerprint,row.Id);
                        if (current == fingerprint) result.Unchanged++;
                        else { result.Updated++; AddChange("updated", row, "Directory details or brand evidence changed; open the original profile for details."); }
                    }
                    // Claims are replaced as a whole, so a brand dropped from the source
                    // disappears from the store.
                    db.Execute("DELETE FROM claims WHERE record_id=?", row.Id);
                    foreach (FairBrandClaim claim in row.Brands) db.Execute("INSERT INTO claims(record_id,brand_key,brand,relation,evidence_url,evidence_text,verified_utc) VALUES(?,?,?,?,?,?,?)", row.Id, BrandKey(claim.Brand), claim.Brand, claim.Relation, claim.EvidenceUrl, claim.EvidenceText, claim.VerifiedUtc);
                    WriteEvidence(row);
                }
                // Only on a complete import: every stored row of the edition that is not yet
                // withdrawn and not in this batch becomes withdrawn, has its fingerprint
                // recomputed from the stored data, and is logged. Partial imports never withdraw
                // anything.
                if (complete) foreach (var old in db.Query("SELECT id,name FROM exhibitors WHERE edition_id=? AND attendance<>'withdrawn'", edition.Id))
                    if (!unique.ContainsKey(old[0])) { db.Execute("UPDATE exhibitors SET attendance='withdrawn' WHERE id=?", old[0]); FairExhibitor gone = GetExhibitor(old[0]); db.Execute("UPDATE exhibitors SET fingerprint=? WHERE id=?", Fingerprint(gone), old[0]); AddChange("not_in_directory", new FairExhibitor{Id=old[0],EditionId=edition.Id,Name=old[1]}, "Not present in the latest complete import. Previous source details are retained; attendance needs rechecking."); result.Removed++; }
                PlanAccess.Require("tradefairs"); EmployeeAccess.Require("tradefairs.write"); db.Execute("COMMIT");
            } catch { db.Execute("ROLLBACK"); throw; }
            // The summary is built only after a successful commit.
            result.Summary = string.Format(IC, "{0} added, {1} updated, {2} unchanged, {3} no longer listed. Directory: {4}.", result.Added,result.Updated,result.Unchanged,result.Removed,complete?"complete":"partial");
            return result;
        }
        /// <summary>
        /// Position 18 is optional, because legacy queries select no description column.
        /// </summary>
        static FairExhibitor ReadRecord(string[] row){return new FairExhibitor{Id=row[0],EditionId=row[1],CompanyId=row[2],SourceId=row[3],Name=row[4],Country=row[5],Website=row[6],Email=row[7],Phone=row[8],Address=row[9],Categories=row[10],Hall=row[11],Stand=row[12],Section=row[13],ProfileUrl=row[14],SourceUrl=row[15],VerifiedUtc=row[16],Attendance=row[17],Description=row.Length>18?row[18]:""};}
        /// <summary>
        /// Returns null when the id is unknown. Legacy files are queried without the description
        /// column.
        /// </summary>
        public FairExhibitor GetExhibitor(string recordId) { GuardRead(); var values = db.Query("SELECT x.id,x.edition_id,x.company_id,x.source_id,x.name,x.country,x.website,x.email,x.phone,x.address,x.categories,x.hall,x.stand,x.section,x.profile_url,x.source_url,x.verified_utc,x.attendance" + (legacySchema ? "" : ",x.description") + " FROM exhibitors x WHERE x.id=?", recordId); if (values.Count == 0) return null; FairExhibitor row = ReadRecord(values[0]); ReadEvidence(new List<FairExhibitor>{row}); GuardRead(); return row; }
        /// <summary>
        /// Used during the schema upgrade, where claims are needed per row. They come ordered by
        /// brand_key.
        /// </summary>
        List<FairBrandClaim> ReadClaims(string recordId) { var values = db.Query("SELECT brand,relation,evidence_url,evidence_text,verified_utc FROM claims WHERE record_id=? ORDER BY brand_key", recordId); return values.Select(c=>new FairBrandClaim{Brand=c[0],Relation=c[1],EvidenceUrl=c[2],EvidenceText=c[3],VerifiedUtc=c[4]}).ToList(); }
        /// <summary>
        /// Escapes the backslash first, then % and _, and wraps the result for a substring match
        /// that works with ESCAPE '\'. For example, 50%_off becomes %50\%\_off%.
        /// </summary>
        static string Like(string value) { return "%" + S(value).Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%"; }
        /// <summary>
        /// Product filtering reuses the text logic with possible brands allowed, but only against
        /// category and product documents.
        /// </summary>
        static string ProductPredicate(string text, string scope, List<object> args) { return TextPredicate(text, scope, true, args, true); }
        /// <summary>
        /// Appends its parameters to args in the same order as its ? placeholders. Tokens are
        /// ANDed, and each token is an OR of variants. Unless productsOnly is set, the combined
        /// token match is ORed with a whole-text brand-key claim match and a LIKE on the fair name.
        /// </summary>
        static string TextPredicate(string text, string scope, bool includePossible, List<object> args, bool productsOnly = false)
        {
            // The indexed search-term table avoids a full-brand-list LIKE scan for
            // ordinary searches. Query text is still converted to canonical Unicode/ASCII
            // tokens before it reaches SQL so spaces, umlauts and hyphens match.
            var tokens = FairProducts.CanonicalTerms(text);
            // The limit of twenty tokens bounds the number of subqueries and parameters per
            // search.
            if (tokens.Count > 20) throw new ArgumentException("Use at most twenty words in a fair search.");
            var predicates = new List<string>();
            for (int index = 0; index < tokens.Count; index++) {
                string token = tokens[index];
                // A token starting with # matches a stored reference key exactly, and one starting
                // with @ matches a category id. Both are restricted to the scope when one is
                // given.
                if (token.StartsWith("#", StringComparison.Ordinal)) { string p = "x.id IN (SELECT record_id FROM fair_products WHERE reference_key=?"; args.Add(token.Substring(1)); if (scope.Length>0){p+=" AND scope=?";args.Add(scope);} predicates.Add(p+")"); continue; }
                if (token.StartsWith("@", StringComparison.Ordinal)) { string p = "x.id IN (SELECT record_id FROM fair_products WHERE category_id=?"; args.Add(token.Substring(1)); if (scope.Length>0){p+=" AND scope=?";args.Add(scope);} predicates.Add(p+")"); continue; }
                // A token containing a digit must match exactly. Any other token matches as a
                // prefix through the range [token, token + U+FFFF), so pum finds pump and pumps.
                bool numeric = token.Any(char.IsDigit);
                string tokenPredicate = numeric ? "x.id IN (SELECT record_id FROM fair_search_terms WHERE term=?" : "x.id IN (SELECT record_id FROM fair_search_terms WHERE term>=? AND term<?";
                args.Add(token); if (!numeric) args.Add(token + "\uFFFF");
                // With a scope, identity terms, possible_brand terms when allowed, and the chosen
                // scope all qualify. Without a scope, every scope qualifies except possible_brand
                // when it is excluded.
                if (scope.Length>0) { tokenPredicate += " AND scope IN ('identity'," + (includePossible?"'possible_brand',":"") + "?)"; args.Add(scope); } else if (!includePossible) tokenPredicate += " AND scope<>'possible_brand'";
                // Product searches only look at the categories document and documents whose id
                // starts with product-.
                if (productsOnly) tokenPredicate += " AND (document_id='categories' OR document_id LIKE 'product-%')";
                var variants = new List<string> { tokenPredicate + ")" };
                // FairProducts.ReferenceKeysForTerm may return reference keys derived from this
                // token and its neighbours. A match on any of them is another way for the token to
                // match.
                var refs = FairProducts.ReferenceKeysForTerm(tokens, index);
                if (refs.Count>0) { string p = "x.id IN (SELECT record_id FROM fair_products WHERE reference_key IN (" + string.Join(",", refs.Select(r=>"?").ToArray()) + ")"; args.AddRange(refs.Cast<object>()); if (scope.Length>0){p+=" AND scope=?";args.Add(scope);} variants.Add(p+")"); }
                predicates.Add("(" + string.Join(" OR ", variants.ToArray()) + ")");
            }
            // With no tokens the token part is the constant 0, which is false, so only the brand
            // and fair-name alternatives can match.
            var comparisons = new List<string> { predicates.Count==0 ? "0" : "(" + string.Join(" AND ", predicates.ToArray()) + ")" };
            if (!productsOnly) {
                // The whole query text is tried as one brand key, except when any @ category token
                // is present.
                if (!tokens.Any(t=>t.StartsWith("@", StringComparison.Ordinal))) { comparisons.Add("x.id IN (SELECT record_id FROM claims WHERE brand_key=?" + (includePossible?"":" AND relation<>'possible'") + ")"); args.Add(BrandKey(text)); }
                comparisons.Add("e.fair LIKE ? ESCAPE '\\'"); args.Add(Like(text));
            }
            return "(" + string.Join(" OR ", comparisons.ToArray()) + ")";
        }
        /// <summary>
        /// Builds a query for listed exhibitors from the filters, pages through the results and
        /// returns up to Limit results, each with its edition, shortlist flag and matching brand
        /// claims.
        /// </summary>
        public List<FairResult> Search(FairSearchQuery query)
        {
            GuardRead();
            if (query == null) query = new FairSearchQuery();
            FairProducts.ValidateQuery(query);
            // The limit is checked after FairProducts.ValidateQuery and allows 1 to 10000 results.
            if (query.Limit < 1 || query.Limit > 10000) throw new ArgumentException("Search limit must be between 1 and 10000.");
            string sql = "SELECT x.id,x.edition_id,x.company_id,x.source_id,x.name,x.country,x.website,x.email,x.phone,x.address,x.categories,x.hall,x.stand,x.section,x.profile_url,x.source_url,x.verified_utc,x.attendance" + (legacySchema ? ",''" : ",x.description") + @",CASE WHEN s.record_id IS NULL THEN 0 ELSE 1 END
FROM exhibitors x
JOIN editions e ON e.id=x.edition_id
LEFT JOIN shortlist s ON s.record_id=x.id
WHERE x.attendance='listed'";
            var args = new List<object>();
            if (S(query.EditionId).Length>0) { sql+=" AND e.id=?"; args.Add(S(query.EditionId)); }
            // Upcoming-only is an opt-in filter on the edition end date.
            if (query.UpcomingOnly) { sql+=" AND e.end_date>=?"; args.Add(DateTime.Today.ToString("yyyy-MM-dd",IC)); }
            // A range is inclusive and overlap-based: a show crossing either
            // boundary is included.
            if (S(query.FromDate).Length>0) { Date(query.FromDate,"Search from date"); sql+=" AND e.end_date>=?"; args.Add(query.FromDate); }
            if (S(query.ToDate).Length>0) { Date(query.ToDate,"Search to date"); sql+=" AND e.start_date<=?"; args.Add(query.ToDate); }
            // Both dates have already passed the strict format check, so an ordinal string
            // comparison orders them correctly.
            if (S(query.FromDate).Length>0 && S(query.ToDate).Length>0 && string.CompareOrdinal(query.FromDate,query.ToDate)>0) throw new ArgumentException("Search date range is reversed.");
            // Country is a substring match, escaped by Like.
            if (S(query.Country).Length>0) { sql+=" AND x.country LIKE ? ESCAPE '\\'"; args.Add(Like(query.Country)); }
            string evidenceScope = S(query.EvidenceScope);
            if (!legacySchema) {
                // On legacy files these filters are skipped in SQL and applied through
                // FairProducts.Matches in the loop below.
                if (S(query.Category).Length>0) sql += " AND "+ProductPredicate(query.Category,evidenceScope,args);
                if (S(query.Text).Length>0) sql += " AND "+TextPredicate(query.Text,evidenceScope,query.IncludePossible,args);
                if (evidenceScope.Length>0) {
                    // The scope is one plain, mutually exclusive evidence tier.
                    sql += " AND (x.id IN (SELECT record_id FROM fair_products WHERE scope=?) OR x.id IN (SELECT record_id FROM fair_supplier_roles WHERE scope=?))";
                    args.Add(evidenceScope); args.Add(evidenceScope);
                }
                if (S(query.SupplierRole).Length>0) { sql += " AND x.id IN (SELECT record_id FROM fair_supplier_roles WHERE role=?"; args.Add(query.SupplierRole); if (evidenceScope.Length>0){sql+=" AND scope=?";args.Add(evidenceScope);} sql+=")"; }
            }
            if (query.OnlyShortlist) sql += " AND s.record_id IS NOT NULL";
            var brands = (query.Brands ?? new List<string>()).Select(BrandKey).Where(b=>b.Length>0).Distinct(StringComparer.Ordinal).ToList();
            if (brands.Count>100) throw new ArgumentException("Choose at most 100 brands per search.");
            if (brands.Count>0) {
                // With AllBrands, a record must have claims for every requested brand: three
                // brands require three distinct matching brand keys for that record.
                sql += " AND x.id IN (SELECT c.record_id FROM claims c WHERE c.brand_key IN (" + string.Join(",", brands.Select(b=>"?").ToArray()) + ")" + (query.IncludePossible?"":" AND c.relation<>'possible'") + (query.AllBrands?" GROUP BY c.record_id HAVING count(DISTINCT c.brand_key)=?":"") + ")";
                foreach (string b in brands) args.Add(b);
                if (query.AllBrands) args.Add(brands.Count);
            }
            sql += " ORDER BY e.start_date,e.fair,x.name,x.hall,x.stand,x.id";
            // Editions also checks read rights. It is needed to attach each result's edition by
            // id.
            var editions = Editions().ToDictionary(e=>e.Id,StringComparer.Ordinal);
            var results = new List<FairResult>();
            // Legacy files cannot filter by products in SQL. They read pages of 250 and
            // filter in memory.
            int batch = legacySchema ? 250 : query.Limit;
            for (int offset = 0; results.Count < query.Limit; offset += batch) {
                // LIMIT and OFFSET are always the last two parameters, after all the filter
                // arguments.
                var page = db.Query(sql + " LIMIT ? OFFSET ?", args.Concat(new object[]{batch,offset}).ToArray());
                var rows = page.Select(ReadRecord).ToList();
                ReadEvidence(rows);
                // On legacy files, a row that fails Matches is kept only when the query text
                // appears in its fair name and it passes the other filters without the text.
                // Matches keeps the claims for requested brands, or all claims when none were
                // requested, leaving out possible ones unless allowed. Column 19 is the shortlist
                // flag.
                for (int index=0;index<rows.Count && results.Count<query.Limit;index++) { FairExhibitor row=rows[index]; if (legacySchema && !FairProducts.Matches(row,query)) { if (S(query.Text).Length==0 || editions[row.EditionId].Fair.IndexOf(query.Text,StringComparison.OrdinalIgnoreCase)<0) continue; FairSearchQuery compatibility=new FairSearchQuery{Brands=query.Brands,Country=query.Country,Category=query.Category,SupplierRole=query.SupplierRole,EvidenceScope=query.EvidenceScope,IncludePossible=query.IncludePossible,AllBrands=query.AllBrands}; if (!FairProducts.Matches(row,compatibility)) continue; } results.Add(new FairResult{Exhibitor=row,Edition=editions[row.EditionId],Shortlisted=page[index][19]=="1",Matches=row.Brands.Where(c=>(brands.Count==0||brands.Contains(BrandKey(c.Brand)))&&(query.IncludePossible||c.Relation!="possible")).ToList()}); }
                if (page.Count<batch) break;
            }
            GuardRead(); return results; }
        /// <summary>
        /// Selecting twice is harmless because of INSERT OR IGNORE, and clearing a record that is
        /// not shortlisted deletes nothing. The record must exist in either case.
        /// </summary>
        public void SetShortlist(string recordId,bool selected)
        {
            PlanAccess.Require("tradefairs"); EmployeeAccess.Require("tradefairs.write"); Guard();
            if (db.Scalar("SELECT count(*) FROM exhibitors WHERE id=?",recordId)!="1") throw new ArgumentException("This exhibitor record no longer exists.");
            // cs/sonarqube: The prepared SQL contains a literal ? for every value below.
            if (selected) db.Execute("INSERT OR IGNORE INTO shortlist(record_id,created_utc) VALUES(?,?)",recordId,Now()); else db.Execute("DELETE FROM shortlist WHERE record_id=?",recordId);
        }
        /// <summary>
        /// Newest first, at most 5000 entries.
        /// </summary>
        public List<FairChange> Changes(bool unreadOnly=false) { GuardRead(); return db.Query("SELECT id,timestamp,kind,edition_id,record_id,name,detail,read FROM changes" + (unreadOnly?" WHERE read=0":"") + " ORDER BY id DESC LIMIT 5000").Select(c=>new FairChange{Id=c[0],Timestamp=c[1],Kind=c[2],EditionId=c[3],RecordId=c[4],Name=c[5],Detail=c[6],Read=c[7]=="1"}).ToList(); }
        /// <summary>
        /// Marks every unread change as read at once.
        /// </summary>
        public void MarkChangesRead() { PlanAccess.Require("tradefairs"); EmployeeAccess.Require("tradefairs.write"); Guard(); db.Execute("UPDATE changes SET read=1 WHERE read=0"); }
        /// <summary>
        /// Returns an empty string when the key is missing, the same value callers test for
        /// elsewhere.
        /// </summary>
        public string GetSetting(string key) { GuardRead(); return db.Scalar("SELECT value FROM settings WHERE key=?",key); }
        /// <summary>
        /// An empty stored value also returns the fallback.
        /// </summary>
        public string GetSetting(string key,string fallback) { string value=GetSetting(key); return value.Length==0?fallback:value; }
        /// <summary>
        /// Null is stored as an empty string, which GetSetting then reports like a missing key.
        /// </summary>
        public void SetSetting(string key,string value) { PlanAccess.Require("tradefairs"); EmployeeAccess.Require("tradefairs.write"); Guard(); db.Execute("INSERT OR REPLACE INTO settings(key,value) VALUES(?,?)",key,value??""); }
        /// <summary>
        /// Counts every exhibitor in all editions, whatever its attendance status.
        /// </summary>
        public int CountRecords() { GuardRead(); return int.Parse(db.Scalar("SELECT count(*) FROM exhibitors"),IC); }
        // Releases the database connection.
        public void Dispose() { db.Dispose(); }
    }
}
