/*
 * Stores shipment landed-cost records as one XML file per shipment in the IMS folder's "shipments"
 * subfolder, plus timestamped history snapshots and a separate folder of user tax schedules. Reads
 * check plan and employee read permissions, often both before and after touching disk. Writes go
 * through Guard, which also needs a loaded, writable IMS. A shipment write serializes the record
 * and picks a format version from its content. It then swaps a temp file in with a backup, copies
 * the same bytes into history and records an audit entry. Tracking-only calls use the narrower
 * "shipments" permissions and a view without cost data.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
    /// <summary>Landed-cost records in the IMS root.</summary>
    public class LandedStore
    {
        /// <summary>
        /// Write stamps one of these on every shipment (2 plain, 3 reviewed or advanced-location
        /// data, 4 with an applied tax schedule), and any record whose Version exceeds
        /// FormatVersion is refused on write.
        /// </summary>
        public const int LegacyFormatVersion = 2;
        public const int ReviewedFormatVersion = 3;
        public const int FormatVersion = 4;

        static readonly XmlSerializer Ser = new XmlSerializer(typeof(Shipment));
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        public readonly string Folder;
        private readonly ImsStore ims;

        public LandedStore(ImsStore ims)
        {
            this.ims = ims;
            Folder = Path.Combine(ims.Folder, "shipments");
        }

        public string WriteProblem()
        {
            return WriteProblem(false);
        }

        public string TrackingWriteProblem()
        {
            return WriteProblem(true);
        }

        /// <summary>
        /// Checks run in a fixed order: plan, employee permission, IMS loaded, IMS read-only. The
        /// first failure's message is returned and null means writable; trackingOnly switches to
        /// the "shipments" keys.
        /// </summary>
        private string WriteProblem(bool trackingOnly)
        {
            if (!PlanAccess.Has(trackingOnly ? "shipments" : "landed"))
                return "This workflow requires Professional or Business. Open Plan & features to review your subscription.";
            if (!EmployeeAccess.Has(trackingOnly ? "shipments.write" : "landed.write"))
                return "Your local employee profile cannot edit this workflow. Contact your local administrator.";
            if (ims == null || !ims.Loaded)
                return L.T("imsNotLoaded");
            if (ims.ReadOnly)
                return L.T("imsReadOnly");
            return null;
        }

        public bool CanWrite { get { return WriteProblem() == null; } }

        /// <summary>
        /// Runs both Require calls and then turns any WriteProblem message into an
        /// InvalidOperationException, so an unloaded or read-only IMS also blocks the write.
        /// </summary>
        private void Guard(bool trackingOnly = false)
        {
            PlanAccess.Require(trackingOnly ? "shipments" : "landed");
            EmployeeAccess.Require(trackingOnly ? "shipments.write" : "landed.write");
            string problem = WriteProblem(trackingOnly);
            if (problem != null) throw new InvalidOperationException(problem);
        }

        /// <summary>
        /// Checks only plan and employee read permission; IMS loaded or read-only state is not
        /// consulted.
        /// </summary>
        private void GuardRead(bool trackingOnly = false)
        {
            PlanAccess.Require(trackingOnly ? "shipments" : "landed");
            EmployeeAccess.Require(trackingOnly ? "shipments.read" : "landed.read");
        }

        private string FileOf(string id) { return Path.Combine(Folder, id + ".xml"); }

        static string Clean(string v)
        {
            if (v == null) return null;
            if (v.Any(ch => ch < 32 && ch != '\t' && ch != '\r' && ch != '\n'))
                return new string(v.Where(ch => ch >= 32 || ch == '\t' || ch == '\r' || ch == '\n').ToArray());
            return v;
        }

        /// <summary>
        /// Walks public fields by reflection: string fields are replaced with their cleaned value,
        /// fields whose type is a class in the ValroLor namespace are recursed into, and each item
        /// of an enumerable field is recursed into; properties are not visited.
        /// </summary>
        internal static void CleanStrings(object o)
        {
            if (o == null) return;
            foreach (FieldInfo f in o.GetType().GetFields())
            {
                if (f.FieldType == typeof(string))
                {
                    f.SetValue(o, Clean((string)f.GetValue(o)));
                }
                else if (f.FieldType.Namespace == "ValroLor" && f.FieldType.IsClass)
                {
                    CleanStrings(f.GetValue(o));
                }
                else if (typeof(IEnumerable).IsAssignableFrom(f.FieldType) && f.FieldType != typeof(string))
                {
                    var e = f.GetValue(o) as IEnumerable;
                    if (e != null)
                        foreach (object a in e) CleanStrings(a);
                }
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark, indented, with character checking off so the
        /// serializer does not reject characters in field values; Duplicate also uses it for a deep
        /// copy.
        /// </summary>
        public static byte[] ToXml(Shipment s)
        {
            using (var ms = new MemoryStream())
            {
                using (var xw = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CheckCharacters = false }))
                    Ser.Serialize(xw, s);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Character checking is off to match ToXml, so files holding characters the XML rules
        /// disallow still load.
        /// </summary>
        static Shipment FromXml(Stream st)
        {
            using (var xr = XmlReader.Create(st, new XmlReaderSettings { CheckCharacters = false }))
                return (Shipment)Ser.Deserialize(xr);
        }

        static readonly XmlSerializer TrackSer = new XmlSerializer(typeof(ShipTracking));

        /// <summary>
        /// A null tracking object is serialized as an empty ShipTracking, so the result is never
        /// empty XML.
        /// </summary>
        public static byte[] TrackingXml(ShipTracking t)
        {
            using (var ms = new MemoryStream())
            {
                using (var xw = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), CheckCharacters = false }))
                    TrackSer.Serialize(xw, t ?? new ShipTracking());
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Deep copy by XML round trip; a null argument yields a new empty ShipTracking.
        /// </summary>
        internal static ShipTracking CopyTracking(ShipTracking tracking)
        {
            using (var ms = new MemoryStream(TrackingXml(tracking)))
                return (ShipTracking)TrackSer.Deserialize(ms);
        }

        /// <summary>
        /// Sorting paths descending puts the highest id first, since ids are "SHP-", year and a
        /// four-digit zero-padded number.
        /// </summary>
        public List<ShipmentInfo> List()
        {
            GuardRead();
            var list = new List<ShipmentInfo>();
            if (!Directory.Exists(Folder)) return list;
            foreach (string f in Directory.GetFiles(Folder, "*.xml").OrderByDescending(f => f))
            {
                try
                {
                    // The Incoterm column joins term and named place with a space, so "FOB" and
                    // "Hamburg" show as "FOB Hamburg".
                    var s = Read(f);
                    list.Add(new ShipmentInfo { Id = s.Id, Name = s.Name, Status = s.Status,
                        Supplier = s.Supplier, Incoterm = s.Incoterm + " " + s.NamedPlace,
                        ScenarioOf = s.ScenarioOf, Modified = s.Modified });
                }
                catch (Exception) { list.Add(new ShipmentInfo { Id = Path.GetFileNameWithoutExtension(f), Name = "?", Status = "unreadable" }); }
            }
            // The read check runs again after the disk scan, so the list is returned only if it
            // still passes.
            GuardRead();
            return list;
        }

        /// <summary>
        /// Any IO or deserialization exception propagates to the caller.
        /// </summary>
        static Shipment Read(string file) { using (var fs = File.OpenRead(file)) return FromXml(fs); }

        public Shipment Load(string id)
        {
            GuardRead();
            Shipment shipment = Read(FileOf(id));
            GuardRead();
            return shipment;
        }

        /// <summary>
        /// Copies only identity, mode, incoterm and tracking fields, so tracking-only readers get
        /// no lines, costs or customs data; Tracking is the same object as in the source.
        /// </summary>
        private static Shipment TrackingView(Shipment s)
        {
            return new Shipment {
                Id = s.Id, Name = s.Name, Supplier = s.Supplier, Status = s.Status, Mode = s.Mode,
                Incoterm = s.Incoterm, NamedPlace = s.NamedPlace, Tracking = s.Tracking };
        }

        public Shipment LoadTracking(string id)
        {
            GuardRead(true);
            Shipment shipment = TrackingView(Read(FileOf(id)));
            GuardRead(true);
            return shipment;
        }

        public List<Shipment> LoadAllTracking()
        {
            return LoadAllTracking(false);
        }

        /// <summary>
        /// XmlSerializer reports malformed XML as InvalidOperationException. With requireReadable,
        /// that and IO failures are rethrown; otherwise the file is skipped. Other exception types
        /// always propagate.
        /// </summary>
        internal List<Shipment> LoadAllTracking(bool requireReadable)
        {
            GuardRead(true);
            var list = new List<Shipment>();
            if (Directory.Exists(Folder))
                foreach (string file in Directory.GetFiles(Folder, "*.xml").OrderByDescending(f => f))
                    try { list.Add(TrackingView(Read(file))); }
                    catch (IOException) { if (requireReadable) throw; }
                    catch (InvalidOperationException) { if (requireReadable) throw; }
            GuardRead(true);
            return list;
        }

        public string StatusOnDisk(string id)
        {
            GuardRead();
            // Returns "" for an empty id, a missing file, a null status or any read failure, so
            // these cases look alike to callers.
            try { return !string.IsNullOrEmpty(id) && File.Exists(FileOf(id)) ? Read(FileOf(id)).Status ?? "" : ""; } catch (Exception) { return ""; }
        }

        public List<Shipment> LoadAll()
        {
            GuardRead();
            var list = new List<Shipment>();
            if (!Directory.Exists(Folder)) return list;
            foreach (string f in Directory.GetFiles(Folder, "*.xml").OrderByDescending(f => f))
                try { list.Add(Read(f)); } catch (Exception) { }
            GuardRead();
            return list;
        }

        /// <summary>
        /// Scans current-year shipment files and history folders, so ids of deleted shipments with
        /// history are never reused. It takes the number after the last '-' and adds one. With
        /// files ending -0007 and a history folder ending -0012, the next id ends -0013.
        /// </summary>
        string NextId()
        {
            string year = DateTime.Today.Year.ToString(IC);
            int max = 0;
            foreach (string d in (Directory.Exists(Folder) ? Directory.GetFiles(Folder, "SHP-" + year + "-*.xml") : new string[0])
                    .Concat(Directory.Exists(Path.Combine(Folder, "history")) ? Directory.GetDirectories(Path.Combine(Folder, "history"), "SHP-" + year + "-*") : new string[0]))
            { int n; if (int.TryParse(Path.GetFileNameWithoutExtension(d).Split('-').Last(), out n)) max = Math.Max(max, n); }
            return "SHP-" + year + "-" + (max + 1).ToString("0000", IC);
        }

        public void Save(Shipment s, string note)
        {
            Save(s, note, false);
        }

        /// <summary>
        /// Full saves clean every string field and use the landed permissions; allowReceived lets a
        /// caller overwrite a record already marked received.
        /// </summary>
        public void Save(Shipment s, string note, bool allowReceived)
        {
            Write(s, note, allowReceived, true);
        }

        /// <summary>
        /// Rereads the disk copy and replaces only its Tracking, so other in-memory edits are not
        /// written. It passes allowReceived so tracking can change after receipt, and cleanAll
        /// false so only the tracking strings are cleaned.
        /// </summary>
        public void SaveTracking(string id, ShipTracking tracking)
        {
            Guard(true);
            if (string.IsNullOrEmpty(id) || !File.Exists(FileOf(id))) throw new InvalidOperationException(L.T("saveFirst"));
            Shipment current = Read(FileOf(id));
            if (current.Version > FormatVersion) throw new InvalidOperationException(L.T("lcErrNewer"));
            CleanStrings(tracking);
            current.Tracking = tracking ?? new ShipTracking();
            Write(current, "tracking", true, false);
        }

        void Write(Shipment s, string note, bool allowReceived, bool cleanAll)
        {
            // cleanAll false marks a tracking-only write, which needs only the "shipments"
            // permissions.
            Guard(!cleanAll);
            if (s.Version > FormatVersion) throw new InvalidOperationException(L.T("lcErrNewer"));
            Directory.CreateDirectory(Folder);
            // A record whose disk copy is "received" is locked unless allowReceived; a disk copy
            // that cannot be read does not block the save.
            if (!string.IsNullOrEmpty(s.Id) && File.Exists(FileOf(s.Id)) && !allowReceived)
            {
                Shipment prior = null;
                try { prior = Read(FileOf(s.Id)); } catch (Exception) { }
                if (prior != null && prior.Status == "received")
                    throw new InvalidOperationException(L.F("lcErrReceived", s.Id));
            }
            // Id and Created are assigned only for a new record; Modified is refreshed on every
            // save.
            if (string.IsNullOrEmpty(s.Id))
            {
                s.Id = NextId();
                s.Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", IC);
            }
            bool hasAdvancedLocations = (s.Route != null &&
                    new[] { s.Route.Dispatch, s.Route.Loading, s.Route.Discharge,
                        s.Route.CustomsClearance, s.Route.FinalDelivery }.Any(LandedRoute.HasLocation)) ||
                LandedRoute.HasLocation(s.NamedLocation) ||
                (s.Tracking != null && (!string.IsNullOrEmpty(s.Tracking.DischargeCountry) ||
                    LandedRoute.HasLocation(s.Tracking.LoadingLocation) ||
                    LandedRoute.HasLocation(s.Tracking.DischargeLocation)));
            // Version never goes down because each branch also keeps an existing higher value. An
            // applied tax schedule gives 4; calculation revision 2 without a schedule gives 3; a
            // plain record with no advanced locations gives 2.
            s.Version = !string.IsNullOrEmpty(s.AppliedTaxScheduleXml) || s.Version >= FormatVersion ? FormatVersion
                : (s.CalculationRevision >= 2 || hasAdvancedLocations || s.Version >= ReviewedFormatVersion
                    ? ReviewedFormatVersion : LegacyFormatVersion);
            s.Modified = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", IC);
            // Ensures every saved file has a tracking element, even an empty one.
            if (s.Tracking == null) s.Tracking = new ShipTracking();
            if (cleanAll) CleanStrings(s);
            LandedReceiptStore.GuardFinancialMutation(ims, s);
            // Final or received records with calculation revision 2 or later must carry a frozen
            // profile that LandedAssessment can restore, or the save is refused before anything is
            // written.
            if (s.CalculationRevision >= 2 && (s.Status == "final" || s.Status == "received") &&
                    (string.IsNullOrWhiteSpace(s.FrozenProfileXml) || LandedAssessment.RestoreResult(s) == null))
                throw new InvalidOperationException(LandedReviewText.T("final"));
            byte[] xml = ToXml(s);
            // Permissions are checked again right before the disk is touched, after serialization.
            Guard(!cleanAll);
            string current = FileOf(s.Id);
            string temp = current + ".tmp";
            // Flush(true) pushes the bytes to disk before the swap, so the main file is only
            // replaced by a fully written temp file.
            using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(xml, 0, xml.Length);
                fs.Flush(true);
            }
            if (!File.Exists(current))
                File.Move(temp, current);
            else
            {
                // File.Replace keeps the previous content as ".bak". If it throws IOException, the
                // same result comes from copying the old file to .bak, copying temp over the main
                // file and deleting temp.
                try { File.Replace(temp, current, current + ".bak", true); }
                catch (IOException)
                {
                    File.Copy(current, current + ".bak", true);
                    File.Copy(temp, current, true);
                    File.Delete(temp);
                }
            }
            // Each save also stores the identical bytes under history/<id>, named by timestamp to
            // the millisecond, so names sort chronologically.
            string historyFolder = Path.Combine(Path.Combine(Folder, "history"), s.Id);
            Directory.CreateDirectory(historyFolder);
            File.WriteAllBytes(Path.Combine(historyFolder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", IC) + ".xml"), xml);
            // Optional audit persistence must never take down the save flow.
            try { ims.Audit("shipment-save", s.Id, (note ?? "") + " | " + s.Status); } catch (Exception) { }
        }

        public IEnumerable<string> History(string id)
        {
            GuardRead();
            string folder = Path.Combine(Path.Combine(Folder, "history"), id);
            // Paths are sorted ascending, which is oldest first because snapshot names are
            // timestamps.
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.xml").OrderBy(f => f).ToList()
                : new List<string>();
        }

        /// <summary>
        /// Reads whatever path is given, normally one returned by History.
        /// </summary>
        public Shipment LoadVersion(string file)
        {
            GuardRead();
            Shipment shipment = Read(file);
            GuardRead();
            return shipment;
        }

        public Shipment Duplicate(Shipment s, string name)
        {
            GuardRead();
            Shipment copy;
            // Deep copy by XML round trip, so edits to the copy never touch the source.
            using (var ms = new MemoryStream(ToXml(s))) copy = FromXml(ms);
            // An empty Id makes the next Save assign a fresh id, and ScenarioOf links the copy to
            // its source for Family.
            copy.Id = ""; copy.Created = ""; copy.Status = "draft"; copy.ScenarioOf = s.Id;
            copy.Name = name;
            // Actual evidence describes one purchase and is never cloned.
            copy.CustomsActuals.Clear();
            copy.CustomsConfirmed = false;
            copy.Tracking = new ShipTracking();   // carrier identifiers describe exactly one container/AWB, never a clone
            return copy;
        }

        /// <summary>
        /// Copies the customs review of goods lines (tariff, origin, duty, preference) onto the
        /// shipment's lines with the same ids; lines are neither added nor removed.
        /// </summary>
        public static void ReplaceLines(Shipment s, List<ShipLine> reviewed)
        {
            // Reviewed lines whose id has no match are skipped; if several shipment lines share an
            // id, only the first is updated.
            foreach (ShipLine line in reviewed)
            {
                ShipLine x = s.Lines.FirstOrDefault(z => z.Id == line.Id);
                if (x == null) continue;
                x.Hs6 = line.Hs6; x.Hs6Flag = line.Hs6Flag; x.OriginCountry = line.OriginCountry; x.DutyKind = line.DutyKind;
                x.DutyRate = line.DutyRate; x.DutySpecificRate = line.DutySpecificRate; x.DutySpecificBasisQuantity = line.DutySpecificBasisQuantity;
                x.DutySpecificUnit = line.DutySpecificUnit; x.DutySupplementaryQuantity = line.DutySupplementaryQuantity;
                x.DutySupplementaryUnit = line.DutySupplementaryUnit; x.DutyReviewed = line.DutyReviewed; x.DutyConfirmed = line.DutyConfirmed;
                x.DutySource = line.DutySource; x.PrefRate = line.PrefRate; x.PrefEligible = line.PrefEligible;
            }
        }

        /// <summary>The origin claims recorded on every saved shipment.</summary>
        public List<LandedOriginClaim> LandedOrigins()
        {
            // Draws on LoadAll, so unreadable files are skipped; a null claim list counts as
            // empty.
            return LoadAll().SelectMany(s => s.OriginClaims ?? new List<LandedOriginClaim>()).ToList();
        }

        public List<ShipmentInfo> Family(string id)
        {
            var all = List();
            // Maps each id to its ScenarioOf parent, with "" for none; a duplicate id keeps its
            // first entry.
            var parent = all.GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First().ScenarioOf ?? "");
            // Walks parents until it reaches a record with no parent or a parent missing from the
            // list; the seen set stops the walk if ScenarioOf links form a cycle.
            Func<string, string> root = delegate(string x) { var seen = new HashSet<string>(); while (parent.ContainsKey(x) && parent[x] != "" && seen.Add(x)) x = parent[x]; return x; };
            string r = root(id ?? "");
            // With C a scenario of B and B of A, every one of A, B and C has root A, so Family of
            // any of them returns all three.
            return all.Where(x => x.Id == r || root(x.Id) == r).ToList();
        }

        string TaxFolder { get { return Path.Combine(Folder, "tax-profiles"); } }

        /// <summary>
        /// Keeps schedules whose country and currency match exactly and sorts them by name ignoring
        /// case. Any file that fails to read or validate throws and ends the whole listing.
        /// </summary>
        public List<UserTaxSchedule> ListTaxSchedules(string country, string currency)
        {
            GuardRead();
            if (!Directory.Exists(TaxFolder)) return new List<UserTaxSchedule>();
            var values = new List<UserTaxSchedule>();
            foreach (string path in Directory.GetFiles(TaxFolder, "*.xml"))
            {
                UserTaxSchedule schedule = ReadTaxSchedule(path);
                if (schedule.Rules.Country == country && schedule.Rules.Currency == currency)
                    values.Add(schedule);
            }
            return values.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        static UserTaxSchedule ReadTaxSchedule(string file)
        {
            // Files over 1 MiB (1048576 bytes) are refused before reading.
            if (new FileInfo(file).Length > 1048576L)
                throw new InvalidDataException(TaxScheduleText.T("steps"));
            // The wide share flags let this read run while another process writes or replaces the
            // file; the reader honours a byte-order mark if present.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                UserTaxSchedule s = UserTaxSchedule.Read(reader.ReadToEnd());
                s.Validate();
                return s;
            }
        }

        public UserTaxSchedule SaveTaxSchedule(UserTaxSchedule edit)
        {
            Guard(false);
            if (edit == null) throw new ArgumentNullException("edit");
            // Works on a copy made by an XML round trip, so the caller's object is not changed by
            // trimming, confirmation or revision updates.
            UserTaxSchedule value = UserTaxSchedule.Read(edit.ToXml());
            value.Name = value.Name.Trim();
            value.Validate();
            // Every step takes the schedule-level Confirmed flag, so steps cannot disagree with
            // the schedule.
            foreach (TaxStep step in value.Rules.Steps) step.Confirmed = value.Rules.Confirmed;
            Directory.CreateDirectory(TaxFolder);
            // Opening the lock file with FileShare.None lets only one save proceed at a time; a
            // second opener gets an IOException. The file stays on disk, and only the open handle
            // matters.
            using (new FileStream(Path.Combine(TaxFolder, "edit-lock.tmp"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                Guard(false);
                var others = ListTaxSchedules(value.Rules.Country, value.Rules.Currency);
                // Names must be unique, ignoring case, among schedules with the same country and
                // currency; the schedule being saved is excluded by id.
                if (others.Any(x => x.Id != value.Id && string.Equals(x.Name, value.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(TaxScheduleText.T("duplicate"));
                string path = Path.Combine(TaxFolder, value.Id + ".xml");
                if (File.Exists(path))
                {
                    UserTaxSchedule disk = ReadTaxSchedule(path);
                    // An existing schedule cannot move to another country or currency.
                    if (disk.Rules.Country != value.Rules.Country || disk.Rules.Currency != value.Rules.Currency)
                        throw new InvalidOperationException(TaxScheduleText.T("mismatch"));
                    int expected = value.Revision;
                    // The revision is set to the disk value before comparing, so unchanged content
                    // returns the disk copy with no new revision or write.
                    value.Revision = disk.Revision;
                    if (disk.ToXml() == value.ToXml()) return disk;
                    // Optimistic concurrency: the caller's revision must equal the disk's. With
                    // disk at 3, an edit holding 3 is saved as 4 and one holding 2 is rejected as
                    // stale.
                    if (expected != disk.Revision)
                        throw new InvalidOperationException(TaxScheduleText.T("stale"));
                }
                else if (value.Revision != 0)
                {
                    throw new InvalidOperationException(TaxScheduleText.T("stale"));
                }
                value.Revision = checked(value.Revision + 1);
                // A unique temp name and CreateNew keep concurrent writers from sharing a temp
                // file; the finally block removes any temp left after a failure.
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(value.ToXml());
                    using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        fs.Write(bytes, 0, bytes.Length);
                        fs.Flush(true);
                    }
                    Guard(false);
                    // Replace without a backup file; a new schedule is moved into place instead.
                    if (File.Exists(path)) File.Replace(temp, path, null);
                    else File.Move(temp, path);
                }
                finally
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
                return value;
            }
        }

        public void ApplyTaxSchedule(Shipment draft, UserTaxSchedule selected)
        {
            Guard(false);
            // Only drafts are accepted, not records above FormatVersion, and not a draft whose
            // disk copy is already received.
            if (draft == null || draft.Status != "draft" || draft.Version > FormatVersion || !string.IsNullOrEmpty(draft.Id) && StatusOnDisk(draft.Id) == "received")
                throw new InvalidOperationException(TaxScheduleText.T("draft"));
            string snapshot = null;
            if (selected != null)
            {
                selected.Validate();
                if (!selected.Rules.Confirmed) throw new InvalidOperationException(TaxScheduleText.T("confirm"));
                // The schedule must be validated and confirmed, and must match the draft's customs
                // country and currency.
                if (selected.Rules.Country != LandedRoute.CustomsCountry(draft) || selected.Rules.Currency != draft.CustomsCurrency)
                    throw new InvalidOperationException(TaxScheduleText.T("mismatch"));
                // The on-disk XML must equal the selected one, so a selection edited or saved
                // elsewhere is rejected as stale; the disk text becomes the snapshot.
                UserTaxSchedule disk = ReadTaxSchedule(Path.Combine(TaxFolder, selected.Id + ".xml"));
                snapshot = disk.ToXml();
                if (snapshot != selected.ToXml())
                    throw new InvalidOperationException(TaxScheduleText.T("stale"));
            }
            // Reapplying the same snapshot, or clearing when none is applied, changes nothing and
            // keeps existing confirmations.
            if ((draft.AppliedTaxScheduleXml ?? "") == (snapshot ?? "")) return;
            // A schedule cannot change once customs actuals are recorded.
            if (draft.CustomsActuals.Count > 0)
                throw new InvalidOperationException(TaxScheduleText.T("actuals"));
            // Only the in-memory draft changes and confirmations are reset; the caller must Save,
            // which then stamps FormatVersion because a schedule is present.
            draft.AppliedTaxScheduleXml = snapshot;
            draft.CustomsConfirmed = false;
            draft.ProfileConfirmed = false;
            LandedCustomsRules.RecordSelection(draft);
        }
    }
    /// <summary>
    /// Carries a failure kind with its detail text; Detail is "" when constructed with null.
    /// </summary>
    public class FxException : Exception
    {
        public FxFail Kind;
        public string Detail;
        public FxException(FxFail kind, string detail) : base(detail) { Kind = kind; Detail = detail ?? ""; }
    }
    /// <summary>
    /// Holds rates keyed by string with the quote's date and source, both defaulting to "".
    /// </summary>
    public class FxQuote
    {
        public Dictionary<string, decimal> Rates = new Dictionary<string, decimal>();
        public string Date = "";
        public string Source = "";
    }
}
