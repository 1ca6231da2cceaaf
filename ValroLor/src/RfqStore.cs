using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    /// <summary>
    /// The RFQ counter, the draft, the history, the send log and the supplier book, in one
    /// folder (\Requests).
    ///
    /// `requests.json` (atomic, backup) keeps the counter, the draft, the history and the
    /// list of what we sent to whom.  The supplier book lives in shards of about 1.5 MB, named
    /// `suppliers-{generation}-{shard}.json`, each read with a 2 MB bound.
    /// A save writes fresh shards, and only after every one of them succeeded are the older
    /// generations and the old `suppliers.json` deleted.  Loading takes the newest generation
    /// that is complete; without one it falls back to `suppliers.json`.
    /// </summary>
    public sealed class RfqStore
    {
        public const int MaxLines = 500;
        public const int MaxSentLog = 5000;
        /// <summary>The reader's bound is 2 MB; this leaves headroom below it.</summary>
        const int ShardBytes = 1500000;
        const int SentLogBytes = 1100000;
        const int HistoryBytes = 550000;
        int generation;

        public readonly string Folder;
        string savedSuppliers = "";

        public int LastNumber;
        public int LastYear;
        public RfqRequest Draft = new RfqRequest();
        public List<RfqRequest> History = new List<RfqRequest>();
        public List<RfqSupplier> Suppliers = new List<RfqSupplier>();
        public List<RfqSent> Sent = new List<RfqSent>();
        public string Language = "auto";
        public bool AttachExcel = true;
        public bool QuoteLink = true;

        RfqStore(string folder)
        {
            Folder = folder;
        }

        static string RequestsFile(string folder) { return Path.Combine(folder, "requests.json"); }
        static string SuppliersFile(string folder) { return Path.Combine(folder, "suppliers.json"); }

        static string ShardFile(string folder, int generation, int shard)
        {
            return Path.Combine(folder, "suppliers-" + generation.ToString(CultureInfo.InvariantCulture)
                + "-" + (shard + 1).ToString(CultureInfo.InvariantCulture) + ".json");
        }

        /// <summary>
        /// The highest generation ever seen on disk, including damaged ones we never managed
        /// to open.  A new save must go higher than every one of them.
        /// </summary>
        int highestSeen;

        /// <summary>True while a shard exists that we could not read.  Saving then is refused
        /// rather than deleting the unreadable generation and capping the book at what fits.</summary>
        public bool SuppliersUnreadable;

        /// <summary>True when a damaged generation was skipped.  Its files were copied next to
        /// themselves first, because the next save would otherwise delete them.</summary>
        public bool SuppliersRestored;

        /// <summary>Loads the request file and the supplier book from the Requests folder
        /// under the data folder.</summary>
        public static RfqStore Load(string dataFolder)
        {
            var s = new RfqStore(Path.Combine(dataFolder, "Requests"));
            var root = ReadJson(RequestsFile(s.Folder));
            if (root != null)
            {
                s.LastNumber = Int(root, "lastNumber");
                s.LastYear = Int(root, "lastYear");
                s.Language = Str(root, "language", "auto");
                s.AttachExcel = Bool(root, "attachExcel", true);
                s.QuoteLink = Bool(root, "quoteLink", true);
                var d = Obj(root, "draft");
                if (d != null) s.Draft = ReadRequest(d);
                foreach (var o in Objs(root, "history")) s.History.Add(ReadRequest(o));
                foreach (var o in Objs(root, "sent"))
                    s.Sent.Add(new RfqSent
                    {
                        Request = Str(o, "request"), SupplierKey = Str(o, "supplierKey"), Supplier = Str(o, "supplier"),
                        Channel = Str(o, "channel"), Address = Str(o, "address"), SentUtc = Str(o, "sentUtc"),
                        Status = Str(o, "status"), Detail = Str(o, "detail"), MessageId = Str(o, "messageId"),
                        QuoteLink = Str(o, "quoteLink")
                    });
            }
            foreach (var f in s.LoadSupplierFiles())
            {
                foreach (var o in Objs(f, "suppliers"))
                {
                    var supplier = new RfqSupplier
                    {
                        Key = Str(o, "key"), Name = Str(o, "name"), Country = Str(o, "country"), Website = Str(o, "website"),
                        Brands = Str(o, "brands"), Roles = Str(o, "roles"), Fair = Str(o, "fair"), SavedId = Str(o, "savedId"),
                        AddedUtc = Str(o, "addedUtc"), DoNotContact = Bool(o, "doNotContact", false)
                    };
                    foreach (var c in Objs(o, "contacts"))
                        supplier.Contacts.Add(new RfqContact
                        {
                            Kind = Str(c, "kind"), Value = Str(c, "value"), SourceUrl = Str(c, "sourceUrl"),
                            FoundUtc = Str(c, "foundUtc"), Evidence = Str(c, "evidence"), Use = Bool(c, "use", true)
                        });
                    // Rows without key or name are dropped. For a repeated key, only the first row
                    // read is kept.
                    if (supplier.Key.Length > 0 && supplier.Name.Length > 0 && s.FindSupplier(supplier.Key) == null) s.Suppliers.Add(supplier);
                }
            }
            // The snapshot the next save compares against, to tell whether the book changed.
            s.savedSuppliers = s.SuppliersText();
            return s;
        }

        public void Save(Action guard) { Save(guard, true); }
        public void Save(Action guard, bool suppliers)
        {
            // The count cap runs first. The byte budget below then removes the oldest entries
            // until the rest fit.
            if (Sent.Count > MaxSentLog) Sent.RemoveRange(0, Sent.Count - MaxSentLog);
            // Details are cut before measuring, so the sizes below are those of the rows that get
            // written.
            foreach (var s in Sent) if (s.Detail.Length > 300) s.Detail = s.Detail.Substring(0, 300);
            var sentSizes = Sent.Select(e => Encoding.UTF8.GetByteCount(SupplierDeskJson.Encode(SentRow(e))) + 1).ToList();
            long sentTotal = sentSizes.Sum(x => (long)x);
            int evictS = 0;
            while (evictS < sentSizes.Count && sentTotal > SentLogBytes) sentTotal -= sentSizes[evictS++];
            if (evictS > 0) Sent.RemoveRange(0, evictS);
            if (History.Count > 200) History.RemoveRange(0, History.Count - 200);
            var histSizes = History.Select(r => Encoding.UTF8.GetByteCount(SupplierDeskJson.Encode(WriteRequest(r))) + 1).ToList();
            long histTotal = histSizes.Sum(x => (long)x);
            int evictH = 0;
            while (evictH < histSizes.Count && histTotal > HistoryBytes) histTotal -= histSizes[evictH++];
            if (evictH > 0) History.RemoveRange(0, evictH);
            var root = new Dictionary<string, object>
            {
                { "schema", 1 },
                { "lastNumber", LastNumber },
                { "lastYear", LastYear },
                { "language", Language },
                { "attachExcel", AttachExcel },
                { "quoteLink", QuoteLink },
                { "draft", WriteRequest(Draft) },
                { "history", History.Select(r => (object)WriteRequest(r)).ToList() },
                { "sent", Sent.Select(s => (object)SentRow(s)).ToList() }
            };
            // The request file is written before the supplier book. If SaveSuppliers throws, the
            // counter and the send log are already on disk.
            SupplierDeskStore.Atomic(RequestsFile(Folder), Encoding.UTF8.GetBytes(SupplierDeskJson.Encode(root)), guard, true);
            if (suppliers) SaveSuppliers(guard);
        }

        string SuppliersText()
        {
            var sb = new StringBuilder();
            foreach (var s in Suppliers)
                sb.Append(SupplierDeskJson.Encode(SupplierRow(s))).Append('\n');
            return sb.ToString();
        }

        /// <summary>Reads every generation, newest first, and keeps the first one that can be
        /// read whole.  A generation short of its own shards is not used.</summary>
        List<Dictionary<string, object>> LoadSupplierFiles()
        {
            var found = new List<Dictionary<string, object>>();
            var byGeneration = new Dictionary<int, List<string>>();
            if (Directory.Exists(Folder))
                foreach (var f in Directory.GetFiles(Folder, "suppliers-*-*.json"))
                {
                    // At most 9 digits, so the int.Parse below cannot overflow.
                    var m = Regex.Match(Path.GetFileName(f), @"^suppliers-(\d{1,9})-(\d{1,3})\.json$");
                    if (!m.Success) continue;
                    int g = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    if (!byGeneration.ContainsKey(g)) byGeneration[g] = new List<string>();
                    byGeneration[g].Add(f);
                }
            // Counts damaged and incomplete generations too, so that SaveSuppliers can number
            // above them.
            highestSeen = byGeneration.Count > 0 ? byGeneration.Keys.Max() : 0;
            foreach (var g in byGeneration.Keys.OrderByDescending(x => x))
            {
                var rows = new List<Dictionary<string, object>>();
                int expected = -1;
                bool unreadable = false, damaged = false;
                foreach (var p in byGeneration[g])
                {
                    Dictionary<string, object> d = null;
                    // FileNotFoundException derives from IOException, so it has to be caught
                    // first. A shard that vanished between listing and reading is skipped, not
                    // taken as unreadable.
                    try { d = SupplierDeskJson.Decode(Encoding.UTF8.GetString(SupplierDeskStore.ReadBounded(p, 2 * 1024 * 1024))); }
                    catch (FileNotFoundException) { continue; }
                    catch (IOException) { unreadable = true; continue; }
                    catch (UnauthorizedAccessException) { unreadable = true; continue; }
                    catch (OutOfMemoryException) { throw; }
                    catch (Exception) { damaged = true; continue; }
                    // A shard whose content names another generation than its file name counts as
                    // damaged, like one that fails to parse.
                    if (Int(d, "generation") != g) { damaged = true; continue; }
                    expected = Int(d, "shards");
                    rows.Add(d);
                }
                // Unreadable: what is there is usable, but saving now would cap the book
                // at whatever fits, by deleting the very file it could not finish reading.
                if (unreadable)
                {
                    SuppliersUnreadable = true;
                    // The partly read generation becomes the current one.
                    generation = g;
                    return rows;
                }
                // Damaged: keep a copy of the files next to themselves and try the next
                // older generation.
                if (damaged)
                {
                    var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    foreach (var p in byGeneration[g])
                        if (Directory.GetFiles(Folder, Path.GetFileName(p) + ".*.damaged").Length == 0)
                            try { File.Copy(p, p + "." + stamp + ".damaged", true); }
                            catch (IOException) { }
                            catch (UnauthorizedAccessException) { }
                    SuppliersRestored = true;
                    continue;
                }
                // A generation is used only when complete. The last shard read gives the expected
                // count, the number of files read must match it, and the stored shard indexes must
                // all differ. With 3 expected but only files 1 and 3 present, it falls through to
                // an older generation.
                if (expected > 0 && rows.Count == expected && rows.Select(r => Int(r, "shard")).Distinct().Count() == expected)
                {
                    generation = g;
                    return rows;
                }
            }
            var legacy = ReadJson(SuppliersFile(Folder));
            if (legacy != null) found.Add(legacy);
            else if (SuppliersRestored) { SuppliersRestored = false; SuppliersUnreadable = true; }
            return found;
        }

        void SaveSuppliers(Action guard)
        {
            string text = SuppliersText();
            // Skip only when nothing changed and the book is already in shard form, empty, or
            // unreadable. A book loaded from `suppliers.json` has generation 0, so its first save
            // writes shards even when unchanged. That is what moves it off the old single file.
            if (text == savedSuppliers && (generation > 0 || Suppliers.Count == 0 || SuppliersUnreadable)) return;
            // Reached only with real changes, or the old single file, while a shard could not be
            // read. Writing now would delete that shard in the cleanup below.
            if (SuppliersUnreadable) throw new InvalidOperationException(RfqText.T("suppliersUnreadable"));
            // Greedy packing, one supplier at a time.  A supplier bigger than one shard on its
            // own still gets a shard of its own: 1.5 MB under a 2 MB reader.
            var shards = new List<List<object>> { new List<object>() };
            int bytes = 0;
            foreach (var s in Suppliers)
            {
                var row = SupplierRow(s);
                // The +1 counts the newline each row takes in SuppliersText. It keeps the shard
                // estimate in the same units as the change check.
                int size = Encoding.UTF8.GetByteCount(SupplierDeskJson.Encode(row)) + 1;
                // A new shard opens only when the current one already holds a row. Example: rows
                // of 1,000,000 and 800,000 bytes go to two shards. A single 1,800,000-byte row
                // still gets one shard, under the 2 MB read bound.
                if (bytes + size > ShardBytes && shards[shards.Count - 1].Count > 0)
                {
                    shards.Add(new List<object>());
                    bytes = 0;
                }
                shards[shards.Count - 1].Add(row);
                bytes += size;
            }
            // The generation that was loaded is kept through the cleanup, next to the new one.
            int held = generation;
            // The new generation goes above every number seen on disk, damaged ones included. This
            // way a fresh shard never shares a name with a damaged file or its copies. Example:
            // generation 4 loaded while a damaged 7 was skipped gives 8.
            int next = Math.Max(generation, highestSeen) + 1;
            for (int i = 0; i < shards.Count; i++)
                SupplierDeskStore.Atomic(ShardFile(Folder, next, i), Encoding.UTF8.GetBytes(SupplierDeskJson.Encode(new Dictionary<string, object>
                {
                    { "schema", 2 }, { "generation", next }, { "shard", i }, { "shards", shards.Count }, { "suppliers", shards[i] }
                })), guard, false);
            generation = next;
            highestSeen = next;
            savedSuppliers = text;
            // Runs only after every shard of the new generation has been written. An exception
            // from Atomic leaves all older files in place, and loading still finds a complete
            // generation. The pattern also matches the old `suppliers.json`, which goes here too.
            foreach (var p in Directory.GetFiles(Folder, "suppliers*.json"))
            {
                string name = Path.GetFileName(p);
                if (name.StartsWith("suppliers-" + next.ToString(CultureInfo.InvariantCulture) + "-", StringComparison.Ordinal)) continue;
                if (name.StartsWith("suppliers-" + held.ToString(CultureInfo.InvariantCulture) + "-", StringComparison.Ordinal)) continue;
                try { File.Delete(p); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        static object SentRow(RfqSent s)
        {
            return new Dictionary<string, object>
            {
                { "request", s.Request }, { "supplierKey", s.SupplierKey }, { "supplier", s.Supplier },
                { "channel", s.Channel }, { "address", s.Address }, { "sentUtc", s.SentUtc },
                { "status", s.Status }, { "detail", s.Detail }, { "messageId", s.MessageId },
                { "quoteLink", s.QuoteLink }
            };
        }

        static Dictionary<string, object> SupplierRow(RfqSupplier s)
        {
            return new Dictionary<string, object>
            {
                { "key", s.Key }, { "name", s.Name }, { "country", s.Country }, { "website", s.Website },
                { "brands", s.Brands }, { "roles", s.Roles }, { "fair", s.Fair }, { "savedId", s.SavedId },
                { "addedUtc", s.AddedUtc }, { "doNotContact", s.DoNotContact },
                { "contacts", s.Contacts.Select(c => (object)new Dictionary<string, object>
                    {
                        { "kind", c.Kind }, { "value", c.Value }, { "sourceUrl", c.SourceUrl },
                        { "foundUtc", c.FoundUtc }, { "evidence", c.Evidence }, { "use", c.Use }
                    }).ToList() }
            };
        }

        // ----------------------------------------------------------------- requests

        /// <summary>Two lines are one even when the same reference is ordered from two brands:
        /// reference numbers are free-form and collide across brands.</summary>
        internal static string LineKey(string brand, string reference)
        {
            // Clean strips tabs, so the tab separator cannot appear inside either part. Brand A
            // with reference B is never confused with another split of the same text.
            return Clean(brand) + "\t" + Clean(reference);
        }

        /// <summary>Adds a line to the draft, summing the quantity of one already there.
        /// Refuses a draft that is shown at its limit.</summary>
        public RfqLine AddLine(string brand, string reference, string name, decimal qty)
        {
            brand = Clean(brand);
            reference = Clean(reference);
            name = Clean(name);
            if (reference.Length == 0) throw new ArgumentException(RfqText.T("needReference"));
            if (qty <= 0 || qty > 1000000000) throw new ArgumentException(RfqText.T("badQty"));
            // A draft already sent or uncertain is closed into history, and the line starts a new
            // request.
            if (DraftSent) Archive();
            // Any change to the lines drops the link to an earlier desk copy.
            Draft.DeskId = "";
            // The same reference under the same brand, compared without case, adds to the existing
            // line's quantity.
            var existing = Draft.Lines.FirstOrDefault(l => string.Equals(l.Reference, reference, StringComparison.OrdinalIgnoreCase)
                && string.Equals(l.Brand, brand, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Qty += qty;
                if (existing.Name.Length == 0) existing.Name = name;
                return existing;
            }
            // The limit is checked only for new lines. Adding to an existing line still works on a
            // full draft.
            if (Draft.Lines.Count >= MaxLines) throw new InvalidOperationException(RfqText.F("tooManyLines", MaxLines));
            var line = new RfqLine { Brand = brand, Reference = reference, Name = name, Qty = qty };
            Draft.Lines.Add(line);
            return line;
        }

        /// <summary>This year's next number, for showing at export.  It is only taken when an
        /// export happens: an empty draft that is never written must not burn one.</summary>
        public string NextNumber(DateTime utcNow)
        {
            if (Draft.Number.Length > 0) return Draft.Number;
            // A new year starts again at 1. With LastNumber 41 in the same year this shows 0042.
            // The padding is four digits, and larger numbers show in full.
            int n = LastYear == utcNow.Year ? LastNumber + 1 : 1;
            return "RFQ-" + utcNow.Year.ToString(CultureInfo.InvariantCulture) + "-" + n.ToString("0000", CultureInfo.InvariantCulture);
        }

        /// <summary>This year's next number.  Numbers are never re-used: an RFQ in someone's
        /// inbox with a reused number is worse than a gap.</summary>
        public string Number(DateTime utcNow)
        {
            if (Draft.Number.Length > 0) return Draft.Number;
            // The counter resets only when the year changes. It then advances and is kept even if
            // the draft is never sent.
            if (LastYear != utcNow.Year)
            {
                LastYear = utcNow.Year;
                LastNumber = 0;
            }
            LastNumber++;
            Draft.Number = "RFQ-" + utcNow.Year.ToString(CultureInfo.InvariantCulture)
                + "-" + LastNumber.ToString("0000", CultureInfo.InvariantCulture);
            if (Draft.CreatedUtc.Length == 0) Draft.CreatedUtc = Utc(utcNow);
            return Draft.Number;
        }

        public bool DraftSent
        {
            // "uncertain" counts as sent: the message may have gone out.
            get { return Draft.Number.Length > 0 && Sent.Any(s => s.Request == Draft.Number && (s.Status == "sent" || s.Status == "uncertain")); }
        }

        /// <summary>Whether this exact request has already been delivered by email to this
        /// supplier - the guard against delivering the same RFQ twice on a double-click or a retry.</summary>
        public bool HasRequest(string supplierKey, string number)
        {
            return number.Length > 0 && Sent.Any(s => s.Request == number && s.SupplierKey == supplierKey
                && s.Channel == "email" && (s.Status == "sent" || s.Status == "uncertain"));
        }

        /// <summary>Every address that must not be mailed to: every email of a supplier flagged
        /// "do not contact", and every address this request was already sent to, including the
        /// uncertain ones because they may have reached them.</summary>
        public HashSet<string> BlockedAddresses(string number)
        {
            var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in Suppliers.Where(x => x.DoNotContact))
                foreach (var c in s.Contacts.Where(c => c.Kind == "email")) blocked.Add(c.Value.Trim());
            if (number.Length > 0)
                foreach (var s in Sent.Where(x => x.Request == number && x.Channel == "email"
                    && (x.Status == "sent" || x.Status == "uncertain"))) blocked.Add(s.Address.Trim());
            return blocked;
        }

        /// <summary>WeChat ids of suppliers flagged "do not contact".</summary>
        public HashSet<string> BlockedWeChat()
        {
            return new HashSet<string>(Suppliers.Where(s => s.DoNotContact).SelectMany(s => s.Contacts)
                .Where(c => c.Kind == "wechat").Select(c => c.Value.Trim()), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Phone and WhatsApp numbers, as digits, of suppliers flagged "do not contact".</summary>
        public HashSet<string> BlockedNumbers()
        {
            // Only numbers of 7 or more digits, the same minimum AddContact enforces. Shorter
            // values would block too broadly.
            return new HashSet<string>(Suppliers.Where(s => s.DoNotContact).SelectMany(s => s.Contacts)
                .Where(c => c.Kind == "whatsapp" || c.Kind == "phone").Select(c => Digits(c.Value))
                .Where(d => d.Length >= 7));
        }

        /// <summary>Whether any supplier flagged "do not contact" has this email address.</summary>
        public bool DoNotContactAddress(string email)
        {
            return Suppliers.Any(x => x.DoNotContact && x.Contacts.Any(c => c.Kind == "email"
                && string.Equals(c.Value.Trim(), (email ?? "").Trim(), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>How many suppliers have an open channel of this request: a draft, a failed
        /// delivery or a withdrawn one has nothing open to reply to.</summary>
        public int SentCount(string number)
        {
            return Sent.Where(s => s.Request == number && (s.Status == "sent" || s.Status == "uncertain"))
                .Select(s => s.SupplierKey).Distinct().Count();
        }

        /// <summary>Closes the current draft into history when the next line is added to a request
        /// that was already exported.  A request is not edited in place: what went out stays what
        /// went out, and the new line makes a new one.</summary>
        public void Archive()
        {
            if (Draft.Lines.Count == 0 && !DraftSent) return;
            // A request with the same number already in history is replaced, not added twice.
            // Empty numbers are never matched.
            History.RemoveAll(r => r.Number.Length > 0 && r.Number == Draft.Number);
            History.Add(Draft);
            // History keeps at most 200 requests, oldest dropped first.
            if (History.Count > 200) History.RemoveRange(0, History.Count - 200);
            // The delivery address carries over to the next draft.
            Draft = new RfqRequest { DeliverTo = Draft.DeliverTo };
        }

        // ----------------------------------------------------------------- suppliers

        public RfqSupplier FindSupplier(string key)
        {
            return Suppliers.FirstOrDefault(s => s.Key == key);
        }

        /// <summary>Web sites that host everybody's pages: one who saved from any of these has
        /// no site of their own to get back to.</summary>
        static readonly string[] SharedHosts = { "facebook.com", "fb.com", "linkedin.com", "instagram.com", "twitter.com",
            "x.com", "youtube.com", "google.com", "sites.google.com", "wa.me", "whatsapp.com",
            "alibaba.com", "1688.com", "made-in-china.com", "globalsources.com", "aliexpress.com",
            "taobao.com", "tmall.com", "jd.com", "weibo.com", "qq.com", "163.com", "amazon.com",
            "ebay.com", "indiamart.com", "tradeindia.com", "ec21.com", "tradekey.com",
            "europages.com", "kompass.com", "yellowpages.com", "wix.com", "wixsite.com",
            "wordpress.com", "blogspot.com", "weebly.com", "godaddysites.com", "business.site" };

        /// <summary>The supplier this site belongs to, if already saved - which site it is is as
        /// much evidence of the same company as anything.  Only where the site is this supplier's
        /// own: on a shared host it would hang one company's record off another's page.</summary>
        public RfqSupplier FindByWebsite(string website)
        {
            string host = Host(website);
            if (host.Length == 0 || SharedHost(host)) return null;
            return Suppliers.FirstOrDefault(s => Host(s.Website) == host);
        }

        static bool SharedHost(string host)
        {
            // Matched with a dot before the suffix. "shop.facebook.com" counts as shared, while
            // "myfacebook.com" does not.
            return SharedHosts.Any(h => host == h || host.EndsWith("." + h));
        }

        /// <summary>Adds or updates a supplier by key, or by saved-profile id when there is no key.
        /// Never loses contacts.</summary>
        public RfqSupplier Upsert(string key, string name, string country, string website, string brands, string roles, string fair, string savedId, DateTime utcNow)
        {
            name = Clean(name);
            if (name.Length == 0) throw new ArgumentException("A supplier name is required.");
            var s = key.Length > 0 ? FindSupplier(key) : null;
            // With no key, or an unknown key, an existing record with the same saved-profile id is
            // updated instead of a duplicate being added.
            if (s == null && savedId.Length > 0) s = Suppliers.FirstOrDefault(x => x.SavedId == savedId);
            if (s == null)
            {
                // A supplier with no key gets "s-" followed by 12 hex characters from a new GUID.
                s = new RfqSupplier { Key = key.Length > 0 ? key : "s-" + Guid.NewGuid().ToString("N").Substring(0, 12), AddedUtc = Utc(utcNow) };
                Suppliers.Add(s);
            }
            s.Name = name;
            // Empty values never overwrite what is stored. The lists are merged rather than
            // replaced.
            if (Clean(country).Length > 0) s.Country = Clean(country);
            if (Clean(website).Length > 0) s.Website = Clean(website);
            s.Brands = MergeList(s.Brands, brands);
            s.Roles = MergeList(s.Roles, roles);
            s.Fair = MergeList(s.Fair, fair);
            if (Clean(savedId).Length > 0) s.SavedId = Clean(savedId);
            return s;
        }

        public static RfqContact AddContact(RfqSupplier supplier, string kind, string value, string sourceUrl, string evidence, bool use, DateTime utcNow)
        {
            kind = Clean(kind).ToLowerInvariant();
            value = Clean(value);
            if (kind == "email") value = value.ToLowerInvariant();
            // 254 characters is the ceiling for any contact value. Only the four kinds listed are
            // accepted.
            if (value.Length == 0 || value.Length > 254 || (kind != "email" && kind != "phone" && kind != "whatsapp" && kind != "wechat"))
                throw new ArgumentException(RfqText.T("badContact"));
            if (kind == "email" && !MailPresets.LooksLikeAddress(value)) throw new ArgumentException(RfqText.T("needEmail"));
            if ((kind == "phone" || kind == "whatsapp") && Digits(value).Length < 7) throw new ArgumentException(RfqText.T("badContact"));
            var existing = supplier.Contacts.FirstOrDefault(c => c.Kind == kind && SameValue(kind, c.Value, value));
            if (existing != null)
            {
                existing.Use = use || existing.Use; // enriching should not switch a number off again
                return existing;
            }
            var contact = new RfqContact { Kind = kind, Value = value, SourceUrl = Clean(sourceUrl), Evidence = Clean(evidence), FoundUtc = Utc(utcNow), Use = use };
            supplier.Contacts.Add(contact);
            return contact;
        }

        static bool SameValue(string kind, string a, string b)
        {
            if (kind == "email" || kind == "wechat") return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
            // A value with no digits never matches anything, so two such values are not taken as
            // one number.
            return Digits(a).Length > 0 && Digits(a) == Digits(b);
        }

        public static string Digits(string value) { return new string((value ?? "").Where(char.IsDigit).ToArray()); }

        /// <summary>The last entry in the send log for a supplier, on any channel.</summary>
        public RfqSent LastSent(string supplierKey)
        {
            return Sent.LastOrDefault(s => s.SupplierKey == supplierKey);
        }

        // ----------------------------------------------------------------- small helpers

        public static string Utc(DateTime utc) { return utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }

        /// <summary>A normalised host from a user-typed website: "https://www.Example.com/de" is
        /// "example.com", which is what makes two imports of the same supplier match.</summary>
        public static string Host(string website)
        {
            string w = Clean(website);
            if (w.Length == 0) return "";
            if (!w.Contains("://")) w = "https://" + w;
            Uri u;
            if (!Uri.TryCreate(w, UriKind.Absolute, out u)) return "";
            string host = u.Host.ToLowerInvariant();
            return host.StartsWith("www.") ? host.Substring(4) : host;
        }

        static string MergeList(string current, string extra)
        {
            // Items split on comma or semicolon, and duplicates are dropped without regard to
            // case. The first spelling is kept. "A; b" merged with "B, C" gives "A, b, C".
            var items = (current ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            foreach (var e in (extra ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0))
                if (!items.Any(i => string.Equals(i, e, StringComparison.OrdinalIgnoreCase))) items.Add(e);
            return string.Join(", ", items.ToArray());
        }

        static string Clean(string s) { return new string((s ?? "").Where(c => c != '\r' && c != '\n' && c != '\t' && c != '\0').ToArray()).Trim(); }

        // ----------------------------------------------------------------- JSON shape

        static Dictionary<string, object> WriteRequest(RfqRequest r)
        {
            return new Dictionary<string, object>
            {
                { "number", r.Number }, { "createdUtc", r.CreatedUtc }, { "deliverTo", r.DeliverTo },
                { "replyBy", r.ReplyBy }, { "replyByOff", r.ReplyByOff }, { "notes", r.Notes }, { "deskId", r.DeskId },
                { "lines", r.Lines.Select(l => (object)new Dictionary<string, object>
                    { { "brand", l.Brand }, { "reference", l.Reference }, { "name", l.Name }, { "unit", l.Unit }, { "qty", l.Qty }, { "typed", l.Typed } }).ToList() }
            };
        }

        static RfqRequest ReadRequest(Dictionary<string, object> d)
        {
            var r = new RfqRequest
            {
                Number = Str(d, "number"), CreatedUtc = Str(d, "createdUtc"), DeliverTo = Str(d, "deliverTo"),
                ReplyBy = Str(d, "replyBy"), Notes = Str(d, "notes"), DeskId = Str(d, "deskId"), ReplyByOff = Flag(d, "replyByOff")
            };
            foreach (var l in Objs(d, "lines"))
            {
                decimal q;
                string sq = Str(l, "qty", "");
                // A missing, unreadable or non-positive quantity loads as 1, so every loaded line
                // stays orderable.
                if (!decimal.TryParse(sq, NumberStyles.Number, CultureInfo.InvariantCulture, out q) || q <= 0) q = 1;
                var line = new RfqLine { Brand = Str(l, "brand"), Reference = Str(l, "reference"), Name = Str(l, "name"), Unit = Str(l, "unit", "pcs"), Qty = q, Typed = Flag(l, "typed") };
                // Lines without a reference are dropped on load, as AddLine would refuse them.
                if (line.Reference.Length > 0) r.Lines.Add(line);
            }
            return r;
        }

        static Dictionary<string, object> ReadJson(string path)
        {
            if (!File.Exists(path)) return null;
            try { return SupplierDeskJson.Decode(Encoding.UTF8.GetString(SupplierDeskStore.ReadBounded(path, 2 * 1024 * 1024))); }
            catch (OutOfMemoryException) { throw; }
            catch (Exception)
            {
                // a damaged file is kept next to itself, so whatever was in progress is not lost
                try { File.Copy(path, path + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                var bak = path + ".bak";
                // After the damaged file is copied aside, the backup written by the atomic save is
                // tried. Any failure there means no data.
                try { return File.Exists(bak) ? SupplierDeskJson.Decode(Encoding.UTF8.GetString(SupplierDeskStore.ReadBounded(bak, 2 * 1024 * 1024))) : null; }
                catch (Exception) { return null; }
            }
        }

        static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }
        static bool Flag(Dictionary<string, object> d, string key) { var v = Get(d, key); return v is bool && (bool)v; }
        static string Str(Dictionary<string, object> d, string key, string fallback = "")
        {
            var v = Get(d, key);
            // Numbers come back as invariant text and booleans as "true" or "false", so Int and
            // callers can parse them.
            return v == null ? fallback : v is string ? (string)v : v is bool ? ((bool)v ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        static int Int(Dictionary<string, object> d, string key)
        {
            int n;
            return int.TryParse(Str(d, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }
        static bool Bool(Dictionary<string, object> d, string key, bool fallback)
        {
            var v = Get(d, key);
            return v is bool ? (bool)v : fallback;
        }
        static Dictionary<string, object> Obj(Dictionary<string, object> d, string key) { return Get(d, key) as Dictionary<string, object>; }
        static IEnumerable<Dictionary<string, object>> Objs(Dictionary<string, object> d, string key)
        {
            var v = Get(d, key) as System.Collections.IEnumerable;
            // A string is enumerable too, so it is excluded here, or a text value would be walked
            // character by character.
            if (v == null || v is string) yield break;
            foreach (var x in v)
            {
                var o = x as Dictionary<string, object>;
                if (o != null) yield return o;
            }
        }
    }
}
