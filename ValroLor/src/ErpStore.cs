using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ValroLor
{
/// <summary>Accounts receivable, incoming payments and customer records. The payments journal (payments.tsv) is append-only;
/// payments drive the customer balance.</summary>
public class ErpStore
{
    public const string FPay = "payments.tsv";
    public const string HPay = "seq	time	user	kind	date	customer_id	mode	amount	ref	bank	expected	alloc	link	by	note	end";
    public const string KRepriseDone = "acc.reprise.done";
    public static readonly string[] PayModes = new[] { "CASH", "CHEQUE", "VIREMENT", "VERSEMENT", "CARTE", "EFFET", "AUTRE" };
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    public readonly ImsStore Ims;
    public readonly List<PayRow> Payments = new List<PayRow>();
    public readonly List<string> Warnings = new List<string>();
    /// <summary>Journal lines that were skipped as damaged or duplicated — file name and line number.</summary>
    public readonly List<KeyValuePair<string, int>> Torn = new List<KeyValuePair<string, int>>();
    /// <summary>Set when a journal cannot be trusted — its file name.</summary>
    public string Bad = "";
    /// <summary>Set when the journal could not be read because the file is busy elsewhere (share-locked),
    /// so the refusal can name the right cause.</summary>
    public bool BadBusy;
    public bool Loaded;
    /// <summary>The read-authority stamp.</summary>
    public DateTime LoadedAt;
    /// <summary>Number of successful appends to the journal.</summary>
    public int Appends;

    public ErpStore(ImsStore ims) { Ims = ims; }

    /// <summary>Same gate on every write — neither the account store nor the master data is readonly/unloaded.</summary>
    public bool CanWrite { get { return Loaded && Ims.Loaded && !Ims.ReadOnly && Bad == ""; } }

    public void Load()
    {
        Loaded = false; Payments.Clear(); Warnings.Clear(); Torn.Clear(); Bad = ""; BadBusy = false;
        if (!Ims.Loaded) return;
        try
        {
            int[] map;
            var lines = ReadJournal(FPay, HPay, out map, ValidPay);
            if (Bad == "")
                foreach (var kv in lines)
                {
                    var c = kv.Value;
                    var p = new PayRow
                    {
                        Line = kv.Key,
                        Seq = int.Parse(c[map[0]], IC), Time = c[map[1]], User = c[map[2]], Kind = c[map[3]],
                        Date = c[map[4]], CustomerId = int.Parse(c[map[5]], IC), Mode = c[map[6]],
                        Amount = decimal.Parse(c[map[7]], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, IC),
                        Ref = c[map[8]], Bank = c[map[9]], Expected = c[map[10]], Alloc = c[map[11]], Link = c[map[12]],
                        By = c[map[13]], Note = c[map[14]]
                    };
                    // Currency data is restored against the exact serialized line, the same text
                    // that Prepare saw when the row was appended.
                    CurrencyPayments.Apply(Ims, p, Row(p));
                    Payments.Add(p);
                }
        }
        catch (Exception)
        {
            // A journal value can pass the line check yet fail to parse (an id, an amount). Surface it, never crash.
            // Empty the payment list so a cut-short parse cannot masquerade as a real account.
            Payments.Clear(); Bad = FPay;
        }
        // Seq is used as a key everywhere, so two rows on one number would break every lookup.
        // Keep the first; count the rest as torn.
        var seen = new HashSet<int>();
        // The loop runs over a copy because rows are removed while iterating. Rows come in file
        // order, so the earliest line on a given seq is the one kept.
        foreach (var pr in Payments.ToList())
            if (!seen.Add(pr.Seq)) { Payments.Remove(pr); Torn.Add(new KeyValuePair<string, int>(FPay, pr.Line)); }
        // Damage found while reading and duplicates found afterwards land in one list, so it is
        // re-sorted by line number before the first five are shown.
        Torn.Sort(delegate(KeyValuePair<string, int> x, KeyValuePair<string, int> y) { return x.Value.CompareTo(y.Value); });
        // A refused journal's parsed rows are discarded from memory, so nothing from it may be shown as a payment.
        if (Bad != "") { Payments.Clear(); Warnings.Add(BadText); }
        if (Torn.Count > 0) Warnings.Add(TornText());
        if (Orphans().Count > 0) Warnings.Add(OrphanText());
        Warnings.AddRange(NameDiffTexts());
        // The floor comes from payments that survive loading. Ids above 99999999 are left out, so
        // a single oversized id cannot push the floor there.
        Ims.CustomerIdFloor = Payments.Where(p => p.CustomerId <= 99999999).Select(p => p.CustomerId).DefaultIfEmpty(0).Max();
        LoadedAt = DateTime.Now; Loaded = true;
    }

    public string BadText { get { return Bad == "" ? "" : L.F(BadBusy ? "erpBusyFile" : "erpBadFile", Bad); } }

    public List<int> Orphans()
    {
        // Customer id 0 is never reported as an orphan; only positive ids missing from the
        // customer list are.
        return Payments.Where(p => p.CustomerId > 0 && !Ims.Customers.ContainsKey(p.CustomerId)).Select(p => p.CustomerId).Distinct().OrderBy(i => i).ToList();
    }

    public string OrphanText()
    {
        var o = Orphans();
        return o.Count == 0 ? "" : L.F("erpOrphans", string.Join(", ", o.Take(10).Select(i => "#" + i.ToString(IC)).ToArray()) + (o.Count > 10 ? ", ..." : ""));
    }

    public List<string> NameDiffTexts()
    {
        var outw = new List<string>();
        var groups = Ims.Docs.Where(d => d.Type == "FAC" && d.No != "" && d.Status == "valid" && d.CustomerId > 0 && Ims.Customers.ContainsKey(d.CustomerId) && !Ims.CustomerNameMatches(d.CustomerId, d.CustName))
            .GroupBy(d => d.CustomerId + "|" + string.Join(" ", (d.CustName ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant())
            .OrderBy(g => g.First().CustomerId);
        foreach (var g in groups)
        {
            var nos = g.Select(d => d.No).OrderBy(n => n, StringComparer.Ordinal).ToList();
            var d0 = g.First();
            outw.Add(L.F("erpNameDiff", string.Join(", ", nos.Take(3).ToArray()) + (nos.Count > 3 ? ", ..." : ""),
                d0.CustName.Trim(), d0.CustomerId.ToString(IC), Ims.Customers[d0.CustomerId].Name));
        }
        return outw;
    }

    public string TornText()
    {
        if (Torn.Count == 0) return "";
        return L.F("erpTorn", Torn.Count, string.Join(", ", Torn.Take(5).Select(t => L.F("erpTornAt", t.Key, t.Value.ToString("#,##0", CultureInfo.CurrentCulture))).ToArray()) + (Torn.Count > 5 ? ", ..." : ""));
    }

    /// <summary>A sharing or lock violation — the file is held open by another process.</summary>
    private static bool Sharing(Exception ex)
    {
        // The low 16 bits of the HRESULT carry the Win32 error; 32 is a sharing violation and 33 a
        // lock violation, the two cases where another process holds the file.
        int code = Marshal.GetHRForException(ex) & 0xFFFF;
        return code == 32 || code == 33;
    }

    private static bool IsoDay(string s)
    {
        DateTime d;
        return DateTime.TryParseExact(s, "yyyy-MM-dd", IC, DateTimeStyles.None, out d);
    }

    private static bool Int(string s)
    {
        int i;
        return int.TryParse(s, NumberStyles.None, IC, out i);
    }

    private static bool Money(string s)
    {
        decimal m;
        return s.Length > 0 && decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, IC, out m);
    }

    private static bool Positive(string s)
    {
        decimal m;
        return s.Length > 0 && decimal.TryParse(s, NumberStyles.AllowDecimalPoint, IC, out m) && m > 0m;
    }

    private static bool ValidPay(string[] c, int[] m)
    {
        var kind = c[m[3]];
        // Int uses NumberStyles.None, so seq and customer id must be plain unsigned digits; a
        // sign, space or thousands separator makes the line torn.
        if (!Int(c[m[0]]) || !Int(c[m[5]]) || !Money(c[m[7]]) || !IsoDay(c[m[4]])) return false;
        if (kind == "PAY" || kind == "OB")
            return Positive(c[m[7]]) && c[m[5]].Any(ch => ch != '0') && (c[m[10]] == "" || IsoDay(c[m[10]]));
        // A VOID must carry a numeric link to the seq it cancels. Any other kind passes on the
        // common checks alone.
        return kind != "VOID" || Int(c[m[12]]);
    }

    /// <summary>Reads a journal: the header must start with the expected columns and carry all of them; every line must have
    /// the header's width, end with "." and pass <paramref name="valid"/>, otherwise it is recorded as torn. A busy file is
    /// retried a few times before the journal is refused.</summary>
    internal List<KeyValuePair<int, string[]>> ReadJournal(string file, string header, out int[] map, Func<string[], int[], bool> valid)
    {
        var rows = new List<KeyValuePair<int, string[]>>();
        var want = header.Split('\t');
        map = new int[want.Length];
        var path = Path.Combine(Ims.Folder, file);
        if (!File.Exists(path)) return rows;
        string text = null;
        long size = 0;
        for (int attempt = 1; text == null; attempt++)
        {
            try
            {
                using (var fs = InvoiceImport.OpenShared(path))
                {
                    size = fs.Length;
                    using (var sr = new StreamReader(fs, new UTF8Encoding(false), true))
                        text = sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                // Only a share-lock counts as busy and is retried: three attempts in all, 300 ms
                // apart. A missing file or any other I/O error refuses the journal at once.
                bool busy = ex is UnauthorizedAccessException || (ex is IOException && !(ex is FileNotFoundException) && Sharing(ex));
                if (busy && attempt < 3) { Thread.Sleep(300); continue; }
                Bad = file; BadBusy = busy;
                return rows;
            }
        }
        if (text.Length == 0)
        {
            // An empty decode from a non-empty file means the bytes were not readable text, so the
            // journal is refused rather than treated as having no payments.
            if (size > 0) Bad = file;
            return rows;
        }
        // A BOM left in by the decoder would otherwise become part of the "seq" header and fail
        // the header check.
        if (text[0] == '\uFEFF') text = text.Substring(1);
        var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        var heads = lines[0].Split('\t');
        // The first two columns must be seq and time in that order. Later columns are found by
        // name, so the file may add or reorder them, but a header missing any expected column
        // refuses the whole journal.
        if (lines[0].IndexOf('\0') >= 0 || heads.Length < 2 || heads[0] != want[0] || heads[1] != want[1])
        {
            Bad = file;
            return rows;
        }
        for (int i = 0; i < want.Length; i++)
        {
            map[i] = Array.IndexOf(heads, want[i]);
            if (map[i] < 0) { Bad = file; return rows; }
        }
        int end = Array.IndexOf(heads, "end");
        for (int n = 1; n < lines.Length; n++)
        {
            var line = lines[n];
            if (line.Trim() == "") continue;
            var cells = line.Split('\t');
            // Line numbers are 1-based with the header as line 1. A line lacking the trailing "."
            // cell was cut short mid-write, so it is skipped as torn instead of being read as a
            // shorter payment.
            if (line.IndexOf('\0') >= 0 || cells.Length != heads.Length || cells[end] != "." || !valid(cells, map))
                Torn.Add(new KeyValuePair<string, int>(file, n + 1));
            else
                rows.Add(new KeyValuePair<int, string[]>(n + 1, cells));
        }
        return rows;
    }

    private static string Esc(string s)
    {
        return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Replace('\0', ' ').Trim();
    }

    private static string Row(PayRow p)
    {
        // The column order here must match HPay exactly. Time, Kind, Date and Expected are written
        // without Esc, so they must never contain a tab or newline.
        return string.Join("\t", new[] { p.Seq.ToString(IC), p.Time, Esc(p.User), p.Kind, p.Date, p.CustomerId.ToString(IC), Esc(p.Mode),
            ImsStore.R2(p.Amount).ToString("0.00", IC), Esc(p.Ref), Esc(p.Bank), p.Expected, Esc(p.Alloc), Esc(p.Link), Esc(p.By), Esc(p.Note), "." });
    }

    public int NextSeq()
    {
        // Seq is the highest seq in memory plus one, not the count, so gaps left by torn or
        // dropped rows are never reused.
        return Payments.Count == 0 ? 1 : Payments.Max(x => x.Seq) + 1;
    }

    internal void CheckWritable()
    {
        if (!Loaded) throw new InvalidOperationException(L.T("imsNotLoaded"));
        Ims.Guard();
        if (Bad != "") throw new Exception(BadText);
    }

    /// <summary>Numbers the rows from the next free seq and appends them. If another device has meanwhile written a row
    /// on one of those numbers, the store is reloaded and the append refused.</summary>
    public void AppendPayments(List<PayRow> rows)
    {
        PlanAccess.Require("customers");
        EmployeeAccess.Require("payments.write");
        CheckWritable();
        if (rows.Count == 0) return;
        int seq = NextSeq();
        var now = ImsStore.Now();
        foreach (var r in rows)
        {
            r.Seq = seq++;
            r.Time = now;
            r.User = EmployeeAccess.CurrentActor;
            r.Amount = ImsStore.R2(r.Amount);
            if (r.Currency != "") r.By = "currency-v1";
        }
        try
        {
            var path = Path.Combine(Ims.Folder, FPay);
            if (File.Exists(path))
            {
                bool clash = false;
                // Another device may have appended since the last load. Any valid line already
                // holding one of the seqs about to be written means this data is stale.
                var mine = new HashSet<int>(rows.Select(x => x.Seq));
                using (var sr = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    var heads = (sr.ReadLine() ?? "").TrimStart('\uFEFF').Split('\t');
                    int iSeq = Array.IndexOf(heads, "seq");
                    int iEnd = Array.IndexOf(heads, "end");
                    var cols = HPay.Split('\t').Select(x => Array.IndexOf(heads, x)).ToArray();
                    string line;
                    while (iSeq >= 0 && (line = sr.ReadLine()) != null)
                    {
                        var cells = line.Split('\t');
                        int n;
                        if (cells.Length == heads.Length && iEnd >= 0 && cells[iEnd] == "."
                            && cols.All(x => x >= 0) && ValidPay(cells, cols) && int.TryParse(cells[iSeq], out n) && mine.Contains(n))
                        {
                            clash = true;
                            break;
                        }
                    }
                }
                if (clash)
                {
                    // The store is reloaded before the refusal, so a retry numbers from the fresh
                    // journal.
                    Load();
                    throw new InvalidOperationException(CurrencyText.T("moneyErrChanged"));
                }
            }
            foreach (var p in rows)
            {
                if (p.Currency != "") CurrencyPayments.Prepare(Ims, p, Row(p));
                else if (p.By == "currency-v1") throw new InvalidDataException(CurrencyText.T("moneyErrSnapshot"));
            }
            Ims.AppendLines(FPay, HPay, rows.Select(Row).ToList());
        }
        catch (Exception ex)
        {
            // Seq numbers are taken back on failure so that no caller treats these rows as
            // written. Payments is left unchanged.
            foreach (var r in rows) r.Seq = 0;
            if (ex is UnauthorizedAccessException || (ex is IOException && Sharing(ex)))
                throw new Exception(L.F("imsErrFileBusy", FPay));
            throw;
        }
        Appends++;
        Payments.AddRange(rows);
    }

    public PayRow RecordPayment(int customerId, string date, string mode, decimal amount, string reference, string bank, string expected, IList<KeyValuePair<string, decimal>> alloc, string note)
    {
        return RecordPayment(customerId, date, mode, amount, reference, bank, expected, alloc, note, null);
    }

    /// <summary>One receipt is ONE journal line even when it is split across several invoices: the balance is the sum of
    /// payment amounts and the journal is append-only, so splitting it into one row per invoice would count the same money
    /// repeatedly. <paramref name="alloc"/> is the allocation (invoice No→amount) stored on the row; an empty allocation
    /// touches no invoice and is an unallocated credit on the customer. <paramref name="expected"/> is the due date for a
    /// cheque / bill of exchange (the payment date when left blank) and "" for any other mode.</summary>
    public PayRow RecordPayment(int customerId, string date, string mode, decimal amount, string reference, string bank, string expected, IList<KeyValuePair<string, decimal>> alloc, string note, CurrencyRate money)
    {
        PlanAccess.Require("customers");
        EmployeeAccess.Require("payments.write");
        CheckWritable();
        if (!Ims.Customers.ContainsKey(customerId)) throw new Exception(L.T("imsErrCustomer"));
        DateTime day;
        if (!DateTime.TryParseExact(date ?? "", "yyyy-MM-dd", IC, DateTimeStyles.None, out day) || day > DateTime.Today)
            throw new Exception(L.T("erpErrPayDate"));
        if (Array.IndexOf(PayModes, mode) < 0) throw new Exception(L.T("imsErrPayment"));
        // The amount is rounded to cents before the check, so 0.004 becomes 0 and is rejected.
        amount = ImsStore.R2(amount);
        if (amount <= 0m) throw new Exception(L.T("erpErrAmount"));
        decimal baseAmount = amount;
        if (money != null)
        {
            CurrencyLedger.RequireBaseline(Ims);
            CurrencyLedger.ValidateRate(money, date);
            if (CurrencyLedger.Code(money.BaseCurrency) != CurrencyLedger.BaseCurrency(Ims))
                throw new InvalidOperationException(CurrencyText.T("moneyErrBaseMismatch"));
            // Allocations are checked against the converted base amount, because invoices are held
            // in base currency. Row.Amount keeps the foreign amount.
            baseAmount = money.Convert(amount);
            if (baseAmount <= 0m) throw new InvalidOperationException(L.T("erpErrAmount"));
        }
        bool deferred = mode == "CHEQUE" || mode == "EFFET";
        if (deferred && (expected ?? "") != "" && !IsoDay(expected)) throw new Exception(L.T("erpErrPayDate"));
        var parts = new List<string>();
        decimal applied = 0m;
        foreach (var kv in alloc ?? (IList<KeyValuePair<string, decimal>>)new KeyValuePair<string, decimal>[0])
        {
            var v = ImsStore.R2(kv.Value);
            if (v < 0m) throw new Exception(L.T("erpErrAmount"));
            if (v == 0m) continue;
            // ':' and ';' separate the parts of Alloc ("F001:50.00;F002:25.00"), so an invoice
            // number containing them would corrupt the stored allocation.
            if ((kv.Key ?? "").Trim() == "" || kv.Key.IndexOfAny(new[] { ':', ';', '\t' }) >= 0) throw new Exception(L.T("erpErrAmount"));
            applied += v;
            parts.Add(kv.Key.Trim() + ":" + v.ToString("0.00", IC));
        }
        // Paying 100.00 against invoices of 60.00 and 30.00 leaves 10.00 as unallocated credit.
        // Allocating 120.00 is refused.
        if (applied > baseAmount)
            throw new Exception(L.F("erpErrApplied", applied.ToString("#,##0.00", CultureInfo.CurrentCulture), baseAmount.ToString("#,##0.00", CultureInfo.CurrentCulture)));
        var row = new PayRow
        {
            Kind = "PAY", Date = date, CustomerId = customerId, Mode = mode, Amount = amount, Ref = reference ?? "",
            Bank = deferred ? (bank ?? "") : "",
            Expected = deferred ? ((expected ?? "") != "" ? expected : date) : "",
            Alloc = string.Join(";", parts.ToArray()), Note = note ?? ""
        };
        if (money != null)
        {
            row.Currency = CurrencyLedger.Code(money.Currency);
            row.BaseCurrency = CurrencyLedger.Code(money.BaseCurrency);
            row.FxRate = money.Rate;
            row.FxDate = money.Date;
            row.FxSource = money.Source;
            row.BaseAmount = baseAmount;
        }
        AppendPayments(new List<PayRow> { row });
        return row;
    }

    /// <summary>Cancels a payment or opening balance by appending a VOID line linked to its seq; a line is voided once.</summary>
    public PayRow VoidRow(int seq, string reason)
    {
        PlanAccess.Require("customers");
        EmployeeAccess.Require("payments.void");
        CheckWritable();
        if ((reason ?? "").Trim() == "") throw new Exception(L.T("imsErrReason"));
        var target = Payments.FirstOrDefault(x => x.Seq == seq && (x.Kind == "PAY" || x.Kind == "OB"));
        if (target == null) throw new Exception(L.T("erpErrNoLine"));
        var link = seq.ToString(IC);
        // Once a VOID links to a seq, that seq cannot be voided again. Voids themselves are never
        // targets, because only PAY or OB rows are looked up.
        if (Payments.Any(x => x.Kind == "VOID" && x.Link == link)) throw new Exception(L.T("erpErrVoided"));
        var row = new PayRow { Kind = "VOID", Date = ImsStore.Today(), CustomerId = target.CustomerId, Link = link, Note = reason.Trim() };
        AppendPayments(new List<PayRow> { row });
        return row;
    }

    internal static string Clean(string s, bool collapse)
    {
        s = s ?? "";
        if (s.Any(char.IsControl))
            s = new string(s.Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray());
        if (collapse)
            while (s.Contains("  ")) s = s.Replace("  ", " ");
        return s.Trim();
    }

    /// <summary>Saves a customer: an existing id, or failing that an existing name, is updated in place; otherwise the
    /// account is added. <paramref name="changed"/> says whether any field differed.</summary>
    public ImsCustomer SaveCustomer(ImsCustomer c)
    {
        bool changed;
        return SaveCustomer(c, out changed);
    }

    public ImsCustomer SaveCustomer(ImsCustomer c, out bool changed)
    {
        PlanAccess.Require("customers");
        EmployeeAccess.Require("customers.write");
        c = new ImsCustomer { Id = c.Id, Name = Clean(c.Name, false), Address = Clean(c.Address, false), Phone = Clean(c.Phone, false), Email = Clean(c.Email, false), Activity = Clean(c.Activity, false), Nif = Clean(c.Nif, false), Nis = Clean(c.Nis, false), Rc = Clean(c.Rc, false), Ai = Clean(c.Ai, false), Country = Clean(c.Country, false), Registration = c.Registration ?? "", Pro = c.Pro };
        c.Id = Ims.CustomerRecordId(c.Id, c.Name);
        ImsCustomer old = null;
        if (c.Id != 0) Ims.Customers.TryGetValue(c.Id, out old);
        // Never mint a second code for a name already on file.
        if (old == null)
            old = Ims.Customers.Values
                .Where(x => string.Equals(x.Name.Trim(), c.Name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Id).FirstOrDefault();
        var o = Ims.SaveCustomer(c);
        var d = Changes(old, o);
        changed = d != "";
        // The audit entry is best effort: the customer is already saved, so a failing audit must
        // not undo or fail the save.
        if (changed) try { Ims.Audit(old == null ? "cust-add" : "cust-edit", o.Name, d); } catch (Exception) { }
        return o;
    }

    public ImsCustomer EditCustomerRecord(ImsCustomer c, out bool changed)
    {
        PlanAccess.Require("customers");
        EmployeeAccess.Require("customers.write");
        Ims.Guard();
        ImsCustomer old;
        if (c == null || !Ims.Customers.TryGetValue(c.Id, out old))
            throw new InvalidOperationException(BusinessRecordLifecycleText.T("lifeMissingCustomer"));
        // The edit goes through only if some audited field differs; otherwise the stored record is
        // returned untouched.
        changed = Changes(old, c) != "";
        return changed ? Ims.EditCustomerRecord(c) : old;
    }

    /// <summary>Adds a list of names. <paramref name="created"/> is how many were <i>added</i>; the returned list is every
    /// saved account.</summary>
    public List<ImsCustomer> AddCustomers(IList<string> names, out int created)
    {
        PlanAccess.Require("customers");
        EmployeeAccess.Require("customers.write");
        Ims.Guard();
        var folded = names.Select(n => Clean(n, true)).ToList();
        var added = new List<ImsCustomer>();
        var all = Ims.AddCustomers(folded, added);
        created = added.Count;
        if (added.Count > 0) try { Ims.AuditMany(added.Select(c => new[] { "cust-add", c.Name, Changes(null, c) }).ToList()); } catch (Exception) { }
        return all;
    }

    /// <summary>"field 'old' -> 'new'" entries for the audit detail. A null <paramref name="a"/> is an addition, so the
    /// old side reads as blank.</summary>
    private static string Changes(ImsCustomer a, ImsCustomer b)
    {
        if (a == null) a = new ImsCustomer();
        var outw = new List<string>();
        Action<string, string, string> add = (n, x, y) => { if ((x ?? "") != (y ?? "")) outw.Add(n + " '" + x + "' -> '" + y + "'"); };
        add("name", a.Name, b.Name); add("address", a.Address, b.Address); add("phone", a.Phone, b.Phone);
        add("email", a.Email, b.Email); add("activity", a.Activity, b.Activity); add("nif", a.Nif, b.Nif);
        add("nis", a.Nis, b.Nis); add("rc", a.Rc, b.Rc); add("ai", a.Ai, b.Ai);
        add("country", a.Country, b.Country); add("registration", a.Registration, b.Registration);
        if (a.Pro != b.Pro)
            outw.Add("pro " + (a.Pro ? "1" : "0") + " -> " + (b.Pro ? "1" : "0"));
        return string.Join("; ", outw.ToArray());
    }

    /// <summary>"I have taken legacy opening rows into account" acknowledgement. Same-value calls are no-ops.</summary>
    public void SetRepriseDone(bool done)
    {
        PlanAccess.Require("customers");
        EmployeeAccess.Require("customers.write");
        Ims.Guard();
        string before;
        Ims.Settings.TryGetValue(KRepriseDone, out before);
        before = (before ?? "").Trim();
        // The flag is done when the setting holds any non-blank value, which is the date it was
        // set.
        if (done == (before != "")) return;
        var after = done ? ImsStore.Today() : "";
        if (done) Ims.Settings[KRepriseDone] = after; else Ims.Settings.Remove(KRepriseDone);
        try { Ims.SaveSettings(); }
        catch { if (before == "") Ims.Settings.Remove(KRepriseDone); else Ims.Settings[KRepriseDone] = before; throw; }
        try { Ims.Audit("acc-reprise-done", KRepriseDone, "acc.reprise.done '" + before + "' -> '" + after + "'"); } catch (Exception) { }
    }
}
}
