/*
 * Loads an optional pack of approved part replacement claims from a directory whose current.txt
 * names the active generation folder, then checks that folder's manifest, the SHA-256 of
 * claims.json and every record, all or nothing. Accepted claims become a small CatalogProjection:
 * one part per claim endpoint, plus replaced_by relations only for unconditional, independently
 * corroborated supersessions. VerifiedClaimsGraph exposes that projection as a catalogue, and
 * VerifiedClaimsCatalog merges it with another catalogue. Dispose sets a flag that Check turns
 * into ObjectDisposedException for the claims object, its graph and any combined catalogue.
 * LoadOptional turns data and I/O failures into an empty instance marked unavailable.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.Serialization.Json;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2;
using Microsoft.Web.WebView2.Core;

namespace ValroLor
{
    // A verified replacement/supersession pack is an optional overlay.
    // Its approved records are add-only and cannot silently replace an
    // existing publisher relation.  Validation is all-or-nothing: a damaged
    // or unusually large pack becomes unavailable instead of causing a false
    // result.
    internal sealed class VerifiedReplacementClaims : IDisposable
    {
        /// <summary>
        /// Upper bound on the size of claims.json, 32 MiB; Read rejects a longer file before
        /// allocating its buffer.
        /// </summary>
        internal const int MaximumClaimsBytes = 32 * 1024 * 1024;
        /// <summary>
        /// Upper bound on the size of manifest.json, 64 KiB.
        /// </summary>
        internal const int MaximumManifestBytes = 64 * 1024;
        /// <summary>
        /// When non-null, DefaultDirectory returns this path instead of data/verified-replacements
        /// under the application base directory.
        /// </summary>
        internal static string OverrideDirectory;
        UnifiedPartCatalog graph;
        /// <summary>
        /// Set only on LoadOptional's failure path; it makes UnavailableReason and Describe return
        /// the localized failure message.
        /// </summary>
        bool unavailable;
        /// <summary>
        /// Volatile so that a write from Dispose is seen by Check calls running on other threads.
        /// </summary>
        volatile bool disposed;
        internal static void Guard() { CatalogueCacheSources.Guard(); }
        /// <summary>
        /// Instance members call this first, and many call it again after their work, so a Dispose
        /// that lands mid-call still makes that call throw instead of returning.
        /// </summary>
        internal void Check() { Guard(); if (disposed) throw new ObjectDisposedException("VerifiedReplacementClaims"); }
        internal static string DefaultDirectory { get { Guard(); return OverrideDirectory ?? Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "data", "verified-replacements"); } }
        internal string UnavailableReason
        {
            get
            {
                Check();
                // A pack that loaded, including an empty one, has no reason text.
                if (!unavailable) return "";
                // The five arguments carry the same message in English, French, Spanish, German
                // and Chinese.
                return ReadabilityText.P(
                    "Verified replacement data unavailable: pack validation failed. " +
                    "Existing catalogues remain available; this optional source is excluded.",
                    "Remplacements vérifiés indisponibles : validation du paquet échouée. Les catalogues existants restent " +
                    "disponibles ; cette source facultative est exclue.",
                    "Datos de sustitución verificados no disponibles: validación fallida. Los catálogos " +
                    "existentes siguen disponibles; esta fuente opcional se excluye.",
                    "Geprüfte Ersatzangaben nicht verfügbar: Paketprüfung fehlgeschlagen. Bestehende Kataloge bleiben " +
                    "verfügbar; diese optionale Quelle wird ausgeschlossen.",
                    "已核实的替换数据不可用：数据包验证失败。现有目录仍可使用；此可选来源已排除。");
            }
        }

        /// <summary>
        /// Never surfaces a pack validation failure to the caller; it returns an instance with an
        /// empty graph, so callers still get a catalogue with no parts.
        /// </summary>
        internal static VerifiedReplacementClaims LoadOptional(string root)
        {
            Guard();
            try { return Load(root); }
            catch (Exception ex)
            {
                // Only data, I/O and format failures are absorbed; anything else is rethrown with
                // its stack intact. Strict UTF-8 decoding errors are ArgumentExceptions, so a pack
                // with malformed bytes lands here too.
                if (!(ex is InvalidDataException || ex is IOException ||
                      ex is FormatException || ex is ArgumentException ||
                      ex is OverflowException)) throw;
                // The replacement instance keeps generation as the empty string and has no claims.
                Guard();
                VerifiedReplacementClaims unavailableClaims = new VerifiedReplacementClaims {
                    unavailable = true };
                unavailableClaims.graph = new VerifiedClaimsGraph(
                    unavailableClaims, new CatalogProjection());
                return unavailableClaims;
            }
        }
        /// <summary>
        /// Empty for a missing or unavailable pack; otherwise the validated folder name from
        /// current.txt.
        /// </summary>
        internal string Generation { get { Check(); return generation; } }
        /// <summary>
        /// Every validation failure uses this one exception type, which LoadOptional catches.
        /// </summary>
        static InvalidDataException Bad() { return new InvalidDataException("Invalid verified replacement pack."); }
        /// <summary>
        /// Reads a whole file as strict UTF-8, refusing files longer than limit bytes.
        /// </summary>
        static string Read(string path, int limit)
        {
            Guard();
            CatalogueCacheSources.OrdinaryPath(path);
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Checking Length first keeps oversized files from being allocated and keeps the
                // int cast below in range, since both limits are well under int.MaxValue.
                if (fs.Length > limit) throw Bad();
                byte[] buffer = new byte[(int)fs.Length];
                int offset = 0;
                while (offset < buffer.Length)
                {
                    Guard();
                    int n = fs.Read(buffer, offset, buffer.Length - offset);
                    // A zero-byte read before the buffer is full means the file became shorter
                    // than its reported Length; partial text is rejected rather than returned.
                    if (n == 0) throw Bad();
                    offset += n;
                }
                Guard();
                // throwOnInvalidBytes is true, so malformed UTF-8 throws instead of being replaced
                // with substitute characters.
                return new UTF8Encoding(false, true).GetString(buffer);
            }
        }
        /// <summary>
        /// Returns the SHA-256 of the text's UTF-8 bytes as 64 lowercase hex characters, the same
        /// form that Load requires for claims_sha256.
        /// </summary>
        static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] data = sha.ComputeHash(new UTF8Encoding(false, true).GetBytes(text));
                // BitConverter yields pairs separated by dashes, such as "AB-0F"; removing the
                // dashes and lowercasing gives "ab0f".
                return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Requires the decoded value to be a JSON object, read here as a string-keyed dictionary.
        /// </summary>
        static Dictionary<string,object> Obj(object value)
        {
            Dictionary<string,object> obj = value as Dictionary<string,object>;
            if (obj == null) throw Bad();
            return obj;
        }
        /// <summary>
        /// Demands an exact key set: the counts must match and every expected name must be present,
        /// so a missing, extra or renamed key fails. For example, a manifest with the five required
        /// keys plus a sixth is rejected.
        /// </summary>
        static void Keys(Dictionary<string,object> d,string list)
        {
            string[] expected=list.Split(',');
            if (d.Count!=expected.Length || expected.Any(k=>!d.ContainsKey(k)))throw Bad();
        }
        /// <summary>
        /// Reads a required string field with a length cap and no control characters other than
        /// newline, carriage return and tab. The empty flag allows an empty or whitespace-only
        /// value.
        /// </summary>
        static string S(Dictionary<string,object> d,string key,int max,bool empty)
        {
            object v;
            if (!d.TryGetValue(key, out v) || !(v is string)) throw Bad();
            string s = (string)v;
            if (s.Length > max || s.Any(c => char.IsControl(c) && c != '\n' && c != '\r' && c != '\t') ||
                (!empty && String.IsNullOrWhiteSpace(s))) throw Bad();
            return s;
        }

        /// <summary>
        /// Accepts only integral boxed values (long or int); a decoded fractional or string number
        /// fails.
        /// </summary>
        static long N(Dictionary<string,object> d,string key)
        {
            object v;
            if (!d.TryGetValue(key,out v) || !(v is long || v is int)) throw Bad();
            return Convert.ToInt64(v,CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Accepts only an absolute https URL with a DNS host name that contains a dot, with no
        /// user info, not loopback, and with no query parameter named key, token, access_token,
        /// auth or signature. An http URL or a bare single-label host fails.
        /// </summary>
        static string Url(string value,bool empty)
        {
            // The empty string passes only when the field is optional, which is the corroboration
            // URL.
            if (value=="" && empty) return value;
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.UserInfo != "" ||
                uri.IsLoopback || uri.HostNameType != UriHostNameType.Dns || uri.Host.IndexOf('.') < 0 ||
                System.Text.RegularExpressions.Regex.IsMatch(
                    uri.Query,"[?&](?:key|token|access_token|auth|signature)=",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                throw Bad();
            return value;
        }
        /// <summary>
        /// Allows empty or an exact yyyy-MM-dd value. The input string is returned unchanged, so
        /// zero-padded dates can later be compared ordinally.
        /// </summary>
        static string Date(string value)
        {
            DateTime parsed;
            if (value!="" && !DateTime.TryParseExact(value,"yyyy-MM-dd",CultureInfo.InvariantCulture,
                DateTimeStyles.None,out parsed)) throw Bad();
            return value;
        }
        /// <summary>
        /// Builds the evidence record used for relations and Sources. new Uri cannot fail here
        /// because Url already validated Source as absolute. The corroboration line is labelled as
        /// a catalogue identity source for manufacturer claims and as corroboration otherwise.
        /// </summary>
        static CatalogEvidence Evidence(Claim c)
        {
            return new CatalogEvidence { SourceId = "verified-claim:" + c.Id, Title =
                c.Approval == "primary_manufacturer" ? "Manufacturer-published replacement" : "Independently corroborated replacement",
                Publisher = new Uri(c.Source).Host, Url = c.Source, Note =
                "Approved source assertion; verify exact applicability. " + c.Text +
                (c.Corroboration == "" ? "" : "\n" + (c.Approval == "primary_manufacturer" ?
                    "Additional catalogue source (part identity): " : "Corroboration: ") + c.Corroboration), Candidate = false };
        }
        /// <summary>
        /// Attached to each endpoint part so that the part's presence is traceable to a claim; it
        /// carries no URL and disclaims any replacement meaning.
        /// </summary>
        static CatalogEvidence EndpointEvidence(Claim c)
        {
            return new CatalogEvidence { SourceId = "verified-claim-identity:" + c.Id, Title =
                "Reference endpoint in an approved claim", Publisher = new Uri(c.Source).Host, Url = "",
                Note = "Identity record only; no replacement, equivalence or fitment assertion. Open Verified replacement claims for the qualified statement and sources.",
                Candidate = false };
        }
        /// <summary>
        /// Only these claims become graph relations; manufacturer-approved or restricted claims
        /// appear only through Describe and Sources.
        /// </summary>
        static bool GlobalReplacement(Claim c)
        {
            return c.Unconditional && c.Relation == "superseded_by" &&
                   c.Approval == "independently_corroborated";
        }
        internal bool HasGlobalReplacements {
            // Scans all claims on every call.
            get { Check(); return claims.Any(GlobalReplacement); }
        }
        /// <summary>
        /// Peels off any ResponsiveCatalog wrappers, then returns the claims held by a composite,
        /// combined or graph catalogue, or null for any other type. A disposed result throws here.
        /// </summary>
        internal static VerifiedReplacementClaims For(UnifiedPartCatalog catalog)
        {
            while (catalog is ResponsiveCatalog) catalog = ((ResponsiveCatalog)catalog).Inner;
            CompositePartCatalog composite = catalog as CompositePartCatalog;
            VerifiedClaimsCatalog combined = catalog as VerifiedClaimsCatalog;
            VerifiedClaimsGraph graph = catalog as VerifiedClaimsGraph;
            VerifiedReplacementClaims result = composite != null ? composite.Claims :
                (combined != null ? combined.Claims : (graph != null ? graph.Claims : null));
            if (result != null) result.Check();
            return result;
        }

        /// <summary>
        /// Steps run in a fixed order: read current.txt, validate the manifest, hash-check
        /// claims.json, validate each record into the projection, then confirm that current.txt is
        /// unchanged. Any failure throws before generation or graph is set.
        /// </summary>
        internal static VerifiedReplacementClaims Load(string root)
        {
            Guard();
            VerifiedReplacementClaims result = new VerifiedReplacementClaims();
            root = Path.GetFullPath(root);
            CatalogueCacheSources.OrdinaryPath(root);
            string currentPath = Path.Combine(root, "current.txt");
            CatalogProjection p = new CatalogProjection();
            // With no current.txt the pack is simply absent: the result is available and empty,
            // with an empty generation.
            if (!File.Exists(currentPath))
            {
                result.graph = new VerifiedClaimsGraph(result, p);
                Guard();
                return result;
            }
            // The raw text is kept so the final re-read can detect a switch of generation during
            // loading.
            string currentIndicated = Read(currentPath, 256);
            string current = currentIndicated.Trim();
            // The name must start with a letter or digit and may contain only letters, digits,
            // underscore and hyphen, up to 81 characters. It therefore cannot hold separators or
            // "..", and Path.Combine stays inside root.
            if (!System.Text.RegularExpressions.Regex.IsMatch(current, @"\A[A-Za-z0-9][A-Za-z0-9_-]{0,80}\z")) throw Bad();
            string dir = Path.Combine(root, current);
            Dictionary<string,object> manifest = VerifiedClaimsJson.Decode(Read(
                Path.Combine(dir, "manifest.json"), MaximumManifestBytes));
            Keys(manifest,"schema_version,generation,claims_file,claims_sha256,approved_count");
            // The manifest must name the same generation as current.txt; its cap of 81 matches the
            // name pattern's maximum length.
            if (N(manifest,"schema_version")!=1 || S(manifest,"generation",81,false)!=current ||
                S(manifest,"claims_file",32,false)!="claims.json") throw Bad();
            string expectedHash = S(manifest,"claims_sha256",64,false);
            // Only lowercase hex is accepted, matching Hash's output; an uppercase digest fails
            // even if the bytes agree.
            if (!System.Text.RegularExpressions.Regex.IsMatch(expectedHash,@"\A[a-f0-9]{64}\z")) throw Bad();
            long expectedCount=N(manifest,"approved_count");
            // approved_count must lie between 0 and 100000 inclusive.
            if (expectedCount<0 || expectedCount>100000) throw Bad();

            string claimsText = Read(Path.Combine(dir, "claims.json"), MaximumClaimsBytes);
            // The hash is verified before any parsing, so the JSON decoder only sees content that
            // the manifest vouches for.
            if (Hash(claimsText) != expectedHash) throw Bad();
            // Wrapping the array as the value of a claims key lets an object decoder read a file
            // whose top level is an array.
            Dictionary<string,object> doc = VerifiedClaimsJson.Decode("{\"claims\":" + claimsText + "}");
            object listValue;
            if (!doc.TryGetValue("claims", out listValue)) throw Bad();
            List<object> list = listValue as List<object>;
            // The record count must match the manifest exactly; for example, approved_count 3 with
            // two records fails.
            if (list == null || list.Count!=expectedCount) throw Bad();
            // Claim ids are compared ordinally, and a repeated id rejects the whole pack.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            // Tracks part ids already added to the projection, so a part named by several claims
            // is added once and its evidence accumulates.
            ISet<string> endpoints = new HashSet<string>(StringComparer.Ordinal);
            foreach (object entry in list)
            {
                Guard();
                Dictionary<string, object> d = Obj(entry);
                Keys(d,"id,from_brand,from_number,to_brand,to_number,relation,approval,source_url,corroboration_url,source_text,conditions_json");
                // Brands are canonicalized before the brand rules below, so those comparisons use
                // canonical forms.
                Claim claim = new Claim {
                    Id = S(d, "id", 96, false),
                    FromBrand = BrandCatalogRules.CanonicalBrand(S(d, "from_brand", 100, false)),
                    FromNumber = S(d, "from_number", 100, false),
                    ToBrand = BrandCatalogRules.CanonicalBrand(S(d, "to_brand", 100, false)),
                    ToNumber = S(d, "to_number", 100, false),
                    Relation = S(d, "relation", 32, false),
                    Approval = S(d, "approval", 32, false),
                    Source = Url(S(d, "source_url", 2048, false), false),
                    Corroboration = Url(S(d, "corroboration_url", 2048, true), true),
                    Text = S(d, "source_text", 16384, false)
                };
                // Rejects a malformed or duplicate id, a source brand other than the two accepted
                // ones, and any relation or approval outside the two allowed values of each.
                if (!System.Text.RegularExpressions.Regex.IsMatch(claim.Id,@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,95}\z") ||
                    !ids.Add(claim.Id) ||
                    (claim.FromBrand!="HYUNDAI" && claim.FromBrand!="KOBELCO") ||
                    (claim.Relation!="superseded_by" && claim.Relation!="supplier_equivalent") ||
                    (claim.Approval!="primary_manufacturer" && claim.Approval!="independently_corroborated"))
                    throw Bad();
                if (claim.Approval=="independently_corroborated")
                {
                    // Corroborated claims need a second, distinct URL. Comparing AbsoluteUri
                    // normalizes forms such as host case, so two URLs that differ only in host
                    // capitals count as the same.
                    if (claim.Corroboration=="" || new Uri(claim.Source).AbsoluteUri==new Uri(claim.Corroboration).AbsoluteUri)
                        throw Bad();
                }
                // A supersession must stay within one brand; the next check requires a supplier
                // equivalent to cross brands.
                if (claim.Relation=="superseded_by" && claim.FromBrand!=claim.ToBrand)
                    throw Bad();
                // Placeholder brand names cannot be a target.
                if (new[]{"UNKNOWN","OTHER","OEM","MANUFACTURER","UNSPECIFIED","N/A"}.Contains(claim.ToBrand) ||
                    (claim.Relation=="supplier_equivalent" && claim.FromBrand==claim.ToBrand))
                    throw Bad();
                claim.From = BrandCatalogRules.IdFor(claim.FromBrand, claim.FromNumber);
                claim.To = BrandCatalogRules.IdFor(claim.ToBrand, claim.ToNumber);
                // Compared after IdFor, so two spellings that map to the same part id are also
                // rejected as a self-relation.
                if (claim.From == claim.To) throw Bad();
                // Despite its name, conditions_json must already be a decoded object, not a JSON
                // string.
                Dictionary<string,object> c=Obj(d["conditions_json"]);
                Keys(c,"unconditional,raw,models,serial_from,serial_to,effective_from,effective_to");
                if(!(c["unconditional"] is bool)) throw Bad();
                claim.Unconditional=(bool)c["unconditional"];
                claim.Raw=S(c,"raw",16384,true);claim.SerialFrom=S(c,"serial_from",256,true);
                claim.SerialTo=S(c,"serial_to",256,true);claim.DateFrom=Date(S(c,"effective_from",10,true));
                claim.DateTo=Date(S(c,"effective_to",10,true));
                List<object> models=c["models"] as List<object>;
                if(models==null || models.Count>200 || models.Any(x=>!(x is string) || string.IsNullOrWhiteSpace((string)x) || ((string)x).Length>256)) throw Bad();
                claim.Models=models.Cast<string>().ToArray();
                // Zero-padded year-month-day strings sort in date order, so an ordinal comparison
                // detects a start after the end.
                if(claim.DateFrom!="" && claim.DateTo!="" && string.CompareOrdinal(claim.DateFrom,claim.DateTo)>0) throw Bad();
                // An unconditional claim must leave every restriction field empty; a conditional
                // claim may still leave all of them empty.
                if(claim.Unconditional && (claim.Raw!="" || claim.Models.Length>0 || claim.SerialFrom!="" || claim.SerialTo!="" || claim.DateFrom!="" || claim.DateTo!="")) throw Bad();
                // Each endpoint, From then To, becomes a listed part on first sight; later
                // sightings only append endpoint evidence through a linear lookup.
                result.claims.Add(claim);foreach(string[] x in new[]{new[]{claim.From,claim.FromBrand,claim.FromNumber},new[]{claim.To,claim.ToBrand,claim.ToNumber}}){
                    if(endpoints.Add(x[0])) p.Parts.Add(new CatalogPart{Id=x[0],Brand=x[1],DisplayNumber=x[2],Name="",Status="listed",Evidence=new List<CatalogEvidence>{EndpointEvidence(claim)}});
                    else p.Parts.First(z=>z.Id==x[0]).Evidence.Add(EndpointEvidence(claim));}
                // Only global replacements contribute a replaced_by edge, which is what
                // ReplacementChains on the graph can follow.
                if(GlobalReplacement(claim))p.Relations.Add(new CatalogRelation{FromId=claim.From,ToId=claim.To,Kind="replaced_by",Evidence=Evidence(claim)});}
            // If current.txt changed while loading, the claims may belong to another generation;
            // the IOException makes LoadOptional mark the pack unavailable.
            if (Read(currentPath,256) != currentIndicated) throw new IOException(
                "Verified replacement generation changed while opening.");
            // Both fields are assigned only after every check has passed.
            result.generation = current;
            result.graph = new VerifiedClaimsGraph(result, p);
            Guard();
            return result;
        }
        // Published/supplier aliases may make a replacement graph global,
        // but they do not certify that a restricted replacement can be
        // substituted.  Keep the visible catalogue in its own explicit
        // source and require exact restriction evidence for any consumer
        // that opts into combined reasoning.
        internal UnifiedPartCatalog Catalog { get { Check(); return graph; } }

        /// <summary>
        /// Returns a new combined view on each call; the source catalogue itself is not modified.
        /// </summary>
        internal UnifiedPartCatalog Overlay(UnifiedPartCatalog source)
        {
            Check(); return new VerifiedClaimsCatalog(source, this);
        }

        /// <summary>
        /// Takes the first 200 claims that touch the id. Each yields its claim evidence plus, when
        /// a corroboration URL exists, a second entry, so up to 400 entries are returned.
        /// </summary>
        internal List<CatalogEvidence> Sources(string id)
        {
            Check(); List<CatalogEvidence> result=new List<CatalogEvidence>();
            foreach(Claim c in claims.Where(x=>x.From==id || x.To==id).Take(200))
            {
                result.Add(Evidence(c));
                // For manufacturer claims the second URL is labelled as an identity source rather
                // than as independent corroboration.
                if(c.Corroboration!="") result.Add(new CatalogEvidence{SourceId="verified-claim:"+c.Id+":corroboration",
                    Title=(c.Approval=="primary_manufacturer" ? "Additional catalogue source (part identity)" : "Corroborating evidence"),
                    Publisher=new Uri(c.Corroboration).Host,Url=c.Corroboration,
                        Note=(c.Approval=="primary_manufacturer" ?
                            "Part identity source only; not independent interchange corroboration." : c.Text),
                    Candidate=false});
            }
            Check(); return result;
        }

        internal bool HasClaims(string id)
        {
            Check(); bool result = claims.Any(c=>c.From==id || c.To==id); Check(); return result;
        }

        /// <summary>
        /// Produces one text block per matching claim, at most 200, followed by a notice when more
        /// exist.
        /// </summary>
        internal string Describe(string id)
        {
            Check();
            // An unavailable pack has no claims, so the failure reason is shown instead.
            if (unavailable) return UnavailableReason;
            StringBuilder b = new StringBuilder();
            foreach (Claim c in claims.Where(c=>c.From==id || c.To==id).Take(200))
            {
                b.AppendLine(c.FromBrand + " " + c.FromNumber + " → " + c.Relation + " → " +
                    c.ToBrand + " " + c.ToNumber);
                b.AppendLine(c.Approval=="primary_manufacturer" ? "Manufacturer-published replacement" :
                    "Independently corroborated replacement");
                b.AppendLine(c.Unconditional ? "Source records no application restriction; verify exact part and machine before use." :
                    "RESTRICTED — not an unrestricted replacement. " +
                    "Applicability must be checked; unknown until confirmed.");
                if (c.Relation == "supplier_equivalent") {
                    b.AppendLine("Direct manufacturer mapping only; " +
                        "no OEM-to-OEM or transitive interchange inferred.");
                }
                b.AppendLine("No guarantee of OEM engineering endorsement or fitment.");
                if(c.Raw!="") b.AppendLine(c.Raw);
                if(c.Models.Length>0) b.AppendLine("Models: "+String.Join(", ",c.Models));
                if(c.SerialFrom!="" || c.SerialTo!="") b.AppendLine("Serial: "+c.SerialFrom+" — "+c.SerialTo);
                if(c.DateFrom!="" || c.DateTo!="") b.AppendLine("Effective dates: "+c.DateFrom+" — "+c.DateTo);
                b.AppendLine(c.Text); b.AppendLine(c.Source);
                if (c.Corroboration != "") b.AppendLine(c.Corroboration);
                b.AppendLine();
            }
            // All matching claims are counted again, not just the 200 shown, to decide whether the
            // notice applies.
            if (claims.Count(c=>c.From==id||c.To==id)>200)
                b.AppendLine("Display limited to the first200 assertions; inspect the approved pack for additional records.");
            Check(); return b.ToString();
        }

        readonly List<Claim> claims = new List<Claim>(); string generation = "";
        /// <summary>
        /// Sets the flag only, so repeat calls are harmless; later calls on this object and its
        /// catalogues throw from Check.
        /// </summary>
        public void Dispose() {disposed = true;}
        /// <summary>
        /// One validated record. After Load every string field is non-null, optional ones being
        /// empty, and Models is a non-null array.
        /// </summary>
        sealed class Claim
        {
            internal string Id, From, To, FromBrand, FromNumber, ToBrand, ToNumber;
            internal string Relation, Approval, Source, Corroboration, Text;
            internal string Raw, SerialFrom, SerialTo, DateFrom, DateTo;
            internal string[] Models;
            internal bool Unconditional;
        }
    }

    /// <summary>
    /// Read-only catalogue over the projection built by Load. Each override checks the owning
    /// claims object before and after delegating to the base, so disposal during a call throws
    /// rather than returning.
    /// </summary>
    internal sealed class VerifiedClaimsGraph : UnifiedPartCatalog
    {
        readonly VerifiedReplacementClaims owner;
        internal VerifiedReplacementClaims Claims {
            get { owner.Check(); return owner; }
        }
        internal VerifiedClaimsGraph(VerifiedReplacementClaims source,CatalogProjection p):
            base(p) { owner = source; }
        public override int Count {get{owner.Check();int n=base.Count;owner.Check();return n;}}
        public override List<string> Brands {get{owner.Check();var r=base.Brands;owner.Check();return r;}}
        public override CatalogPart Get(string id){owner.Check();var r=base.Get(id);owner.Check();return r;}
        public override List<CatalogPart> Search(string q,string b,bool c,int n){owner.Check();var r=base.Search(q,b,c,n);owner.Check();return r;}
        public override List<CatalogRelation> Relations(string id){owner.Check();var r=base.Relations(id);owner.Check();return r;}
        public override List<CatalogApplication> Applications(string id){owner.Check();var r=base.Applications(id);owner.Check();return r;}
        public override CatalogReplacementResult ReplacementChains(string id,int d,int n){owner.Check();var r=base.ReplacementChains(id,d,n);owner.Check();return r;}
        public override CatalogCompatibility Assess(string id,EngineIdentity engine){owner.Check();var r=base.Assess(id,engine);owner.Check();return r;}
        internal override void VisitPartIdentities(Action<string,string,string,bool> v){owner.Check();base.VisitPartIdentities(v);owner.Check();}
        internal override void VisitRelationIdentities(Action<string,string,string,bool> v){owner.Check();base.VisitRelationIdentities(v);owner.Check();}
        internal override void VisitMatchingPartIds(string q,Action<string> v){owner.Check();base.VisitMatchingPartIds(q,v);owner.Check();}
        internal override void VisitRawSnapshot(Action<CatalogPart> p,Action<CatalogRelation> r,Action<CatalogApplication> a){owner.Check();base.VisitRawSnapshot(p,r,a);owner.Check();}
    }

    /// <summary>
    /// Combines another catalogue with the claims graph: parts and search results are merged,
    /// relations are concatenated, applications and assessments come from the inner catalogue
    /// alone, and replacement chains depend on whether the pack has global replacements.
    /// </summary>
    internal sealed class VerifiedClaimsCatalog : UnifiedPartCatalog
    {
        readonly UnifiedPartCatalog inner;
        readonly VerifiedReplacementClaims claims;
        /// <summary>
        /// Number of claim endpoint parts that the inner catalogue also knew at construction,
        /// subtracted so Count does not list them twice. For example, 1000 inner parts, 10 claim
        /// parts and 3 shared give 1007.
        /// </summary>
        readonly int shared;
        internal VerifiedReplacementClaims Claims { get { Check(); return claims; } }
        internal VerifiedClaimsCatalog(UnifiedPartCatalog source, VerifiedReplacementClaims verified) :
            base(new CatalogProjection())
        {
            VerifiedReplacementClaims.Guard();
            if (source == null || verified == null) throw new ArgumentNullException();
            inner = source; claims = verified;int v=0;claims.Catalog.VisitPartIdentities((id,b,k,c)=>{if(inner.Get(id)!=null)v++;});shared=v;
        }
        /// <summary>
        /// Reading Generation runs the claims object's Check, so disposing that object makes every
        /// member here throw.
        /// </summary>
        void Check() { VerifiedReplacementClaims.Guard(); string current = claims.Generation; }
        public override int Count { get { Check(); return inner.Count + claims.Catalog.Count - shared; } }
        /// <summary>
        /// Union of both brand lists, deduplicated and sorted ordinally.
        /// </summary>
        public override List<string> Brands { get {Check();return inner.Brands.Concat(claims.Catalog.Brands).Distinct(
            StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToList();} }
        public override CatalogPart Get(string id)
        {
            // Both sources are looked up, and CompositePartCatalog.Merge combines their records
            // for the id.
            Check(); CatalogPart r = CompositePartCatalog.Merge(new[]{inner.Get(id),claims.Catalog.Get(id)}); Check(); return r;
        }
        public override List<CatalogPart> Search(string query,string brand,bool candidates,int limit)
        {
            Check();
            // limit must be between 1 and 500.
            if (limit < 1 || limit > 500) throw new ArgumentOutOfRangeException("limit");
            // Each source returns up to limit hits; results sharing an id are merged, sorted by
            // brand then NumberKey, and cut to limit. With limit 10, up to 20 hits are reduced to
            // 10.
            List<CatalogPart> p = inner.Search(query, brand, candidates, limit).Concat(
                claims.Catalog.Search(query,brand,candidates,limit)).GroupBy(x=>x.Id,StringComparer.Ordinal)
                .Select(g=>CompositePartCatalog.Merge(g)).OrderBy(x=>x.Brand,StringComparer.Ordinal).
                ThenBy(x=>x.NumberKey,StringComparer.Ordinal).Take(limit).ToList();
            Check(); return p;
        }
        public override List<CatalogRelation> Relations(string id)
        {
            // Inner relations come first, and there is no deduplication across sources.
            Check(); List<CatalogRelation> l = inner.Relations(id).Concat(claims.Catalog.Relations(id)).ToList(); Check(); return l;
        }
        public override CatalogReplacementResult ReplacementChains(string id, int depth, int nodes)
        {
            // When the pack has a global replacement, the base implementation of this combined
            // catalogue answers; otherwise the inner catalogue alone does, since the claims graph
            // then has no relations.
            Check(); CatalogReplacementResult u = claims.HasGlobalReplacements ?
                base.ReplacementChains(id, depth,nodes) : inner.ReplacementChains(id, depth, nodes);
            Check(); return u;
        }
        public override List<CatalogApplication> Applications(string id)
        {
            // Claims carry no application data, so only the inner catalogue answers here and in
            // Assess.
            Check(); List<CatalogApplication> a = inner.Applications(id); Check(); return a;
        }
        public override CatalogCompatibility Assess(string id, EngineIdentity engine)
        {
            Check(); CatalogCompatibility c = inner.Assess(id, engine); Check(); return c;
        }
    }
}
