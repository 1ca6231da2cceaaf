/*
 * Opens a local records folder for reading and serves its tables, each described by a Section, as
 * rows of string cells. Paths are checked on every access: network locations and reparse points
 * anywhere up the path are refused. When the EmployeeAccess database is enabled, every row read,
 * CSV export and printable copy first passes Can, which checks the signed-in session's
 * permissions. Rows come from tab-separated files in the folder or from the XML and delegate
 * sources that the other record types add to Sections. Export and PrintableRecord both read
 * through Rows, so the same checks and filtering apply to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ValroLor
{
    internal sealed class LocalRecordsReader
    {
        /// <summary>
        /// One readable table: its file name, the permission action needed to read it, its
        /// tab-separated column header and a display label. Rows come from Xml when it is set,
        /// otherwise from SavedRows when that is set, otherwise from the TSV file named by
        /// FileName.
        /// </summary>
        internal sealed class Section
        {
            internal readonly string FileName;
            internal readonly string Action;
            internal readonly string Header;
            internal readonly string Label;
            internal readonly LocalRecordXmlSource Xml;
            /// <summary>
            /// Called with the folder and an optional record id, and returns the rows for that
            /// table.
            /// </summary>
            internal readonly Func<string, string, IEnumerable<string[]>> SavedRows;
            /// <summary>
            /// Checked only when the session lacks Action; either permission grants read access.
            /// </summary>
            internal readonly string AlternativeAction;
            /// <summary>
            /// When employee access is not enabled, such a section cannot be read at all.
            /// </summary>
            internal readonly bool EmployeeOnly;
            internal Section(string name, string action, string header, string label)
            { FileName = name; Action = action; Header = header; Label = label; }
            internal Section(string name, string action, string label, LocalRecordXmlSource xml)
                : this(name, action, xml.Header, label) { Xml = xml; }
            internal Section(string name, string action, string header, string label,
                Func<string, string, IEnumerable<string[]>> read,
                string alternativeAction = null, bool employeeOnly = false)
                : this(name, action, header, label)
            {
                SavedRows = read; AlternativeAction = alternativeAction; EmployeeOnly = employeeOnly;
            }
            /// <summary>
            /// String conversion yields the translated label.
            /// </summary>
            public override string ToString() { return Label; }
        }

        internal readonly string Folder;
        private readonly EmployeeStore employees;
        /// <summary>
        /// Null until SignIn or ForCurrentEmployee sets it; permission checks pass it to the
        /// employee store.
        /// </summary>
        private EmployeeSession session;
        internal readonly Section[] Sections;

        internal static string P(string en, string fr, string es, string de,
            string zh) { return ReadabilityText.P(en, fr, es, de, zh); }
        /// <summary>
        /// For example, "sale_price" looks up "records.column.saleprice"; when Translate hands the
        /// key back unchanged, no translation exists and the label falls back to "sale price".
        /// </summary>
        internal static string FieldLabel(string field)
        {
            if (AdditionalUiLanguages.Extended(L.Cur))
            {
                var key = "records.column." + field.Replace("_", "")
                    .ToLowerInvariant();
                var translated = AdditionalUiLanguages.Translate(key, L.Cur);
                if (translated != key) return translated;
            }
            return field.Replace('_', ' ');
        }
        internal static string Title
        { get { return P("Read my local records", "Consulter mes registres locaux",
            "Ver mis registros locales", "Lokale Unterlagen ansehen",
            "查看本地业务记录"); } }
        /// <summary>
        /// Throws for UNC roots and network drives, then walks from the path up to its root and
        /// throws if any level is a reparse point. A level that does not exist makes
        /// File.GetAttributes throw, which callers rely on to detect missing files.
        /// </summary>
        internal static void CheckPath(string path)
        {
            string root = Path.GetPathRoot(path);
            if (root.StartsWith(@"\\", StringComparison.Ordinal)
                || new DriveInfo(root).DriveType == DriveType.Network)
                throw new IOException(P("Open the reader on the PC that stores these records.",
                    "Ouvrez le lecteur sur le PC qui conserve ces registres.",
                    "Abra el lector en el PC que almacena estos registros.",
                    "Öffnen Sie die Ansicht auf dem PC, der diese Unterlagen speichert.",
                    "请在存储这些记录的电脑上打开查看器。"));
            for (var location = new DirectoryInfo(path); location != null;
                location = location.Parent)
                if ((File.GetAttributes(location.FullName) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException(Title);
        }
        internal LocalRecordsReader(string folder)
        {
            // The folder is made absolute first, so CheckPath and the later prefix test in Export
            // compare full paths.
            Folder = Path.GetFullPath(folder); CheckPath(Folder);
            WorkspaceStartup.RequireExisting(Folder);
            // The employee directory is validated before EmployeeStore is built over it.
            ValidateEmployeeDirectory();
            employees = new EmployeeStore(Folder, () => 0, false, null);
            // The seven core TSV tables come first; the other record types append their own
            // sections, and this instance is passed to LocalOperationRecords.
            Sections = new[] {
                new Section("items.tsv","stock.read","id\tbrand\tnumber\tname\tlocation\tsale_price\tre" +
                    "order\tcreated\tnotes\trecord_state",P("Stock items","Articles","Artículos","Lagerartikel","库存商品")),
                new Section("moves.tsv","stock.read","id\ttime\titem_id\ttype\tqty\tunit_cost\tunit_" +
                    "price\tdoc\tparty\tuser\tnote\twarehouse_id",P("Stock movements","Mouvements de stock","Movimientos de stock","Lagerbewegungen","库存变动")),
                new Section("customers.tsv","customers.read","id\tname\taddress\tphone\tnif\tnis\trc" +
                    "\tai\temail\tpro\tactivity\tcountry\tregistration",P("Customers","Clients","Clientes","Kunden","客户")),
                new Section("docs.tsv","sales.read","no\ttype\tdate\tstatus\tcustomer_id\tcust_name" +
                    "\tcust_address\tcust_phone\tcust_nif\tcust_nis\tcust_rc\tcust_ai\ttva_rate\tti" +
                    "mbre\tpayment\tbl_no\tfrom\tcreated\tnote\tdue_date\tcancel_date\tcust_pro\tcu" +
                    "st_activity\tseller\twarehouse_id\tcurrency\tbase_currency\tfx_rate\tfx_date\t" +
                    "fx_source\tbase_net\tmanual_stamp\tcust_country\tcust_registration\tdocument_m" +
                    "etadata\timport_provenance\tquote_split",P("Sales documents","Documents de vente","Documentos de venta","Verkaufsbelege","销售单据")),
                new Section("lines.tsv","sales.read","doc_no\titem_id\tnumber\tname\tqty\tprice\tco" +
                    "st",P("Sales document lines","Lignes de vente","Líneas de venta","Verkaufspositionen","销售明细")),
                new Section("payments.tsv","sales.read","seq\ttime\tuser\tkind\tdate\tcustomer_id\tm" +
                    "ode\tamount\tref\tbank\texpected\talloc\tlink\tby\tnote\tend",
                    P("Customer payments","Règlements clients","Pagos de clientes","Kundenzahlungen","客户付款")),
                new Section("audit.tsv","audit.read","time\tuser\taction\tref\tdetails",
                    P("Inventory audit","Journal du stock","Auditoría de inventario","Lagerprotokoll","库存审计"))
            }.Concat(LocalRecordXmlSource.Sections()).Concat(LocalSavedRecords.Sections())
                .Concat(LocalSavedAttachments.Sections())
                .Concat(LocalOperationRecords.Sections(this))
                .Concat(LocalOperationTables.Sections()).ToArray();
        }
        /// <summary>
        /// A missing EmployeeAccess directory means employee access is simply absent and passes. An
        /// existing one must contain employees.sqlite3, compared without case, and none of its
        /// entries may be a reparse point; an empty directory is rejected.
        /// </summary>
        private void ValidateEmployeeDirectory()
        {
            var directory = Path.Combine(Folder, "EmployeeAccess");
            try { CheckPath(directory); }
            catch (DirectoryNotFoundException) { return; }
            catch (FileNotFoundException) { return; }
            var files = new DirectoryInfo(directory).GetFileSystemInfos();
            if (files.Length == 0 || !files.Any(f => string.Equals(f.Name,
                "employees.sqlite3", StringComparison.OrdinalIgnoreCase)))
                throw new UnauthorizedAccessException(P("The local employee database is unavailable.",
                    "La base des employés est indisponible.",
                    "La base local de empleados no está disponible.",
                    "Die lokale Mitarbeiterdatenbank ist nicht verfügbar.",
                    "本地员工数据库不可用。"));
            foreach (var file in files)
                if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new UnauthorizedAccessException(Title);
        }
        /// <summary>
        /// Revalidates the directory on every query, so a database removed after construction makes
        /// this throw rather than report unmanaged.
        /// </summary>
        internal bool Managed { get { ValidateEmployeeDirectory(); return employees.Enabled; } }
        internal void SignIn(string login, string password)
        {
            // Cleared first so that a failed authentication that throws leaves no earlier session
            // in place.
            session = null;
            ValidateEmployeeDirectory();
            session = employees.Authenticate(login, password);
        }
        /// <summary>
        /// In a managed folder, the application's bound employee store must point at the same
        /// database file, compared without case, and someone must be signed in; the reader then
        /// reuses that active session instead of signing in again.
        /// </summary>
        internal static LocalRecordsReader ForCurrentEmployee(ImsStore store)
        {
            var reader = new LocalRecordsReader(store.Folder);
            if (reader.Managed)
            {
                var bound = EmployeeAccess.Store;
                if (bound == null || !string.Equals(bound.DatabasePath, reader.employees.DatabasePath,
                    StringComparison.OrdinalIgnoreCase) || EmployeeAccess.Current == null)
                    throw new UnauthorizedAccessException(SharedRecordText.Access);
                reader.session = EmployeeAccess.ActiveSession;
            }
            return reader;
        }
        private bool Allowed(EmployeeProfile profile, string action)
        { return EmployeeAccess.AllowsSession(employees, session, profile, action); }
        /// <summary>
        /// The section must be one of this reader's own instances. Unmanaged folders allow every
        /// section except EmployeeOnly ones. Managed folders need data.read, plus the section's
        /// action or its alternative, plus data.export when exporting. Any exception, such as a
        /// failed directory check, counts as a denial.
        /// </summary>
        internal bool Can(Section section, bool export)
        {
            try
            {
                if (!Sections.Contains(section)) return false;
                if (!Managed) return !section.EmployeeOnly;
                var profile = employees.Current(session);
                return Allowed(profile, "data.read")
                    && (Allowed(profile, section.Action)
                        || (section.AlternativeAction != null
                            && Allowed(profile, section.AlternativeAction)))
                    && (!export || Allowed(profile, "data.export"));
            }
            catch { return false; }
        }
        private void Require(Section section, bool export)
        {
            if (!Can(section, export))
                throw new UnauthorizedAccessException(P(
                    "Access to this record is unavailable. Sign in again or contact the local administrator.",
                    "Accès au registre indisponible. Reconnectez-vous ou contactez l’administrateur local.",
                    "Acceso no disponible. Inicie sesión o contacte al administrador local.",
                    "Zugriff nicht verfügbar. Melden Sie sich erneut an oder kontaktieren Sie den lokalen Administrator.",
                    "无法访问记录，请重新登录或联系本地管理员。"));
        }
        internal IEnumerable<string[]> Rows(Section section, string filter, bool export)
        { return Rows(section, filter, export, null); }
        /// <summary>
        /// As an iterator, this method runs nothing until enumeration starts, so Require and
        /// CheckPath throw on the first MoveNext rather than at the call. The record id is passed
        /// only to the XML and delegate sources.
        /// </summary>
        private IEnumerable<string[]> Rows(Section section, string filter, bool export,
            string recordId)
        {
            Require(section, export); CheckPath(Folder);
            if (section.Xml != null || section.SavedRows != null)
            {
                var values = section.Xml != null
                    ? section.Xml.Rows(Folder, recordId)
                    : section.SavedRows(Folder, recordId);
                foreach (var row in values)
                {
                    // Here the filter matches a single cell without regard to case, and null cells
                    // are ignored.
                    if (!string.IsNullOrEmpty(filter) && !row.Any(c => c != null
                        && c.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    yield return row;
                }
                yield break;
            }
            // A missing TSV file yields no rows rather than an error.
            var path = Path.Combine(Folder, section.FileName);
            FileStream stream;
            try
            {
                CheckPath(path);
                stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (FileNotFoundException) { yield break; }
            using (stream)
            using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true))
            {
                string[] columns = section.Header.Split('\t');
                // Older files may carry a header that is a prefix of the current schema.
                string header = reader.ReadLine();
                // With the schema "id\tname\tqty", the headers "id\tname" and "id\tname\tqty" are
                // accepted; "id\tqty" fails the prefix test, and "id" is refused because a header
                // must contain at least one tab.
                if (string.IsNullOrEmpty(header) || (!section.Header.StartsWith(
                    header + "\t", StringComparison.Ordinal) && header != section.Header)
                    || header.IndexOf('\t') < 0)
                    throw new InvalidDataException(section.FileName);
                // Blank lines are skipped and a NUL character rejects the whole file. The filter
                // is matched against the raw line, tabs included. A row may have fewer cells than
                // the schema, as older files do, but not more.
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    if (line.Length == 0) continue;
                    if (line.IndexOf('\0') >= 0)
                        throw new InvalidDataException(section.FileName);
                    if (!string.IsNullOrEmpty(filter)
                        && line.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string[] record = line.Split('\t');
                    if (record.Length > columns.Length)
                        throw new InvalidDataException(section.FileName);
                    yield return record;
                }
            }
        }

        /// <summary>
        /// Only .csv destinations outside the records folder are accepted. With the folder C:\Data,
        /// C:\Data\out.csv is refused, while C:\DataOut\out.csv passes, because the test includes
        /// the trailing separator. Output goes to a hidden temporary file in the destination
        /// directory, which is then moved into place.
        /// </summary>
        internal void Export(Section section, string filter, string destination)
        {
            Require(section, true);
            var final = Path.GetFullPath(destination);
            string directory = Path.GetDirectoryName(final);
            CheckPath(directory);
            if (!string.Equals(Path.GetExtension(final), ".csv", StringComparison.OrdinalIgnoreCase)
                || final.StartsWith(Folder.TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException(Title);
            // An existing destination is checked too, so a reparse point there is refused before
            // it is replaced.
            if (File.Exists(final)) CheckPath(final);
            string temporary = Path.Combine(directory, "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // CreateNew with a random name means an existing file is never opened by mistake.
                using (var stream = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(true)))
                {
                    // The CSV header uses the raw field names, not translated labels.
                    writer.WriteLine(string.Join(",", section.Header.Split('\t')
                        .Select(BusinessBackup.CsvCell).ToArray()));
                    foreach (string[] row in Rows(section, filter, true))
                        writer.WriteLine(string.Join(",", row.Select(BusinessBackup.CsvCell)
                            .ToArray()));
                }
                // Permission is checked again after writing, so a session that lost export rights
                // during a long export does not get a finished file.
                Require(section, true);
                // The temporary file sits in the same directory, so Replace or Move stays on one
                // volume. The finally block removes the temporary file whenever it was not moved.
                if (File.Exists(final)) File.Replace(temporary, final, null);
                else File.Move(temporary, final);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Builds a printable copy of a record.  Related detail rows are read by the
        /// record's number through the same employee-protected reader.
        /// </summary>
        internal string PrintableRecord(Section section, string[] values)
        {
            // Printing counts as export, so it needs data.export as well as read access.
            Require(section, true);
            var report = new StringBuilder(section.Label).AppendLine().AppendLine();
            string[] columns = section.Header.Split('\t');
            // Only fields present in both the values and the header are printed, and empty values
            // are left out.
            for (int i = 0; i < Math.Min(values.Length, columns.Length); i++)
                if (!string.IsNullOrEmpty(values[i])) report.Append(FieldLabel(columns[i])).Append(": ").AppendLine(values[i]);
            // Detail tables are chosen by the parent's file name; any parent not listed prints
            // without details.
            var related = new string[0];
            if (section.FileName == "docs.tsv") related = new[] { "lines.tsv" };
            if (section.FileName == "purchase-orders") related = new[] { "purchase-lines", "purchase-receipts", "purchase-receipt-lines" };
            if (section.FileName == "shipments") related = new[] { "shipment-containers", "shipment-milestones" };
            if (section.FileName == "requests") related = new[] { "request-lines" };
            if (section.FileName == "buyer-enquiries") related = new[] { "buyer-enquiry-lines" };
            if (section.FileName == "supplier-enquiries") related = new[] { "supplier-enquiry-lines" };
            if (section.FileName == "supplier-quotes") related = new[] { "supplier-offers" };
            if (section.FileName == "received-quotes") related = new[] { "received-quote-lines" };
            if (section.FileName == "future-orders") related = new[] { "future-order-lines", "future-order-events" };
            if (section.FileName == "stocktake-sessions") related = new[] { "stocktake-baselines" };
            foreach (string detail in related)
            {
                // The first value is the record key that links the detail rows; without it no
                // details are printed.
                if (values.Length == 0 || string.IsNullOrEmpty(values[0])) break;
                // Single throws if the detail table is missing from Sections or appears twice.
                var detailSection = Sections.Single(x => x.FileName == detail);
                report.AppendLine().AppendLine(detailSection.Label);
                string[] detailColumns = detailSection.Header.Split('\t');
                // The key serves both as a substring filter and as the record id; the exact test
                // on the first column then removes partial matches. For example, key "12" also
                // matches a line starting "112", and the test drops it.
                foreach (var row in Rows(detailSection, values[0], true, values[0]).Where(x => x[0] == values[0]))
                {
                    // Starts at 1 because the first column repeats the parent key already shown.
                    for (int i = 1; i < row.Length; i++)
                        if (!string.IsNullOrEmpty(row[i])) report.Append(FieldLabel(detailColumns[i])).Append(": ").Append(row[i]).Append("   ");
                    report.AppendLine();
                }
            }
            // Permission is checked once more before the report is handed back.
            Require(section, true);
            return report.ToString();
        }
    }
}
