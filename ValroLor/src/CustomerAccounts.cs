using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Security.Authentication;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace ValroLor
{
/// <summary>One document or opening balance, as it stands now.</summary>
public class OpenItem
{
    public string Key = "";                  // invoice number, or the opening balance's key
    public string Kind = "";                 // FAC | OB
    public string Date = "";                 // when it was issued (YYYY-MM-DD)
    public string Due = "";                  // the invoice's own DueDate, else its Date
    // Amount is in the base currency; OriginalAmount is the face value in Currency.
    public decimal Amount;                   // base credit when issued
    public decimal Paid;                     // base credit allocated to this item
    public decimal OriginalAmount;           // face value in Currency
    public string Currency = "";             // this item's face-value currency
    public bool PaidAtIssue;
    public decimal OriginalRest =>
        Amount == 0 ? 0 : ImsStore.R2(Rest * OriginalAmount / Amount);
    public int DaysLate;                     // whole days past Due, when that is what it is
    public string Ref = "";                  // the mode-chip text
    public string Mode = "";                 // CASH CHEQUE VIREMENT EFFET TERME OUVERTURE
    public ImsDoc Doc;                       // null for an opening balance
    public PayRow Row;                       // null for a document

    public decimal Rest => Amount - Paid;
}

/// <summary>One money movement, with how much of it is still unapplied.</summary>
public class PayLine
{
    public PayRow Row;
    public decimal Unapplied;                // base credit unallocated
    public List<KeyValuePair<string, decimal>> Applied = new List<KeyValuePair<string, decimal>>();
}

/// <summary>Where one account stands, computed and never stored.
///
/// Everything here is derived, here and only here: the balance from the documents and
/// the payments; what is overdue from the due dates; what is unapplied from what the
/// payments say they were for. Nothing else writes a balance. That is what stops the
/// number drifting from the movements that make it.</summary>
public class AccountState
{
    public int CustomerId;                   // 0 only for a name in no movement at all
    public ImsCustomer Customer;             // null when the customer is gone, or never existed
    public string Key => CustomerId > 0 ? "#" + CustomerId : "N:" + Name.ToUpperInvariant();
    public string Name = "";
    public decimal Balance;                  // amount not yet paid; negative is an advance
    public decimal Overdue;                  // what is past its due date
    public decimal NotDue;                   // what is owed, not yet due
    public decimal Unapplied;                // paid on account, allocated to nothing
    public string Currency = "";             // the ledger's base currency
    public string CurrencyLabel = "";        // the currency the amounts are shown in
    public int OldestDays;                   // the longest any overdue balance has been late
    public string Since = "";               // the first invoice the books hold
    public string LastPayment = "";
    public bool RepriseDone;                // the one-time start-of-ledger mark is set

    /// <summary>The documents first, then the opening balances.</summary>
    public List<OpenItem> Items = new List<OpenItem>();
    public List<PayLine> Payments = new List<PayLine>();
    public List<KeyValuePair<PayRow, PayRow>> Voided = new List<KeyValuePair<PayRow, PayRow>>();

    /// <summary>The one line that words this balance.</summary>
    public string Line = "";
    public string Tone = "";                 // red | amber | green | grey | blue | bad
    public bool AutoAlloc;                   // allocators run automatically on each payment
    public bool Unknown;                     // the payment ledger is unreadable, so the figure is not there to show
    public bool Missing;                     // the payment names a customer the books no longer hold
}

/// <summary>Computes where customer accounts stand, from the documents and the payments.</summary>
public static class Accounts
{
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    /// Words stripped before comparing two company names, because "SARL DIGITAL" and
    /// "DIGITAL" are the same name written two ways. Company forms are the whole list —
    /// never words like TECH or SERVICES, which would make different companies collide.
    static readonly HashSet<string> Forms = new HashSet<string>
    { "SARL","EURL","SPA","SNC","ETS","ETABLISSEMENTS","STE","SOCIETE","ENTREPRISE" };

    /* ---------------------------------------------------------------- settings */

    static string Set(ImsStore ims, string k, string def)
    {
        // A setting that is missing or blank falls back to the default.
        string v; return ims.Settings.TryGetValue(k, out v) && (v ?? "").Trim() != "" ? v.Trim() : def;
    }
    /// <summary>How much must remain unpaid before it counts as a debt at all.</summary>
    public static decimal Tolerance(ImsStore ims)
    {
        // A tolerance with a sign, thousands separators or unreadable text falls back to 100.
        decimal d; return decimal.TryParse(Set(ims, "acc.tolerance", "100"),
            System.Globalization.NumberStyles.AllowDecimalPoint, IC, out d) ? d : 100m;
    }

    /// <summary>The one-time reprise has been set — the ledger begins at the customer's
    /// current debt.</summary>
    public static bool RepriseDone(ImsStore ims)
    { return Set(ims, "acc.reprise.done", "") != ""; }
    public static bool AutoAlloc(ImsStore ims)
    { return Set(ims, "acc.alloc.auto", "on").ToLowerInvariant() != "off"; }

    /// A document paid the day it was issued needs no later movement: it is settled at issue.
    ///
    /// Which modes count is acc.paidatissue: CASH,CHEQUE by default.
    static bool PaidAtIssue(ImsStore ims, HashSet<string> modes, ImsDoc d)
    {
        // acc.paidatissue.until.<mode> dates a change to the flag: a document of that
        // mode dated before the cut counts as paid at issue, a later one does not.
        string cut = Set(ims, "acc.paidatissue.until." + d.Payment, "");
        // A cut date replaces the mode list for that mode completely. Both sides are compared as
        // yyyy-MM-dd text.
        if (cut != "") return string.CompareOrdinal(d.Date, cut) < 0;
        return modes.Contains(d.Payment);
    }

    /* ---------------------------------------------------------------- index */

    class Index
    {
        public Dictionary<int, List<ImsDoc>> Docs = new Dictionary<int, List<ImsDoc>>();
        // Invoices under a name no customer carries, grouped by that name.
        public Dictionary<string, List<ImsDoc>> Nameless
            = new Dictionary<string, List<ImsDoc>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<int, List<PayRow>> Rows = new Dictionary<int, List<PayRow>>();
        public Dictionary<int, PayRow> VoidOf = new Dictionary<int, PayRow>();
        public Dictionary<string, int> ByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public string Since = "";
        public string Unknown = "";
    }

    static Index Build(ImsStore ims, ErpStore erp)
    {
        Index x = new Index();
        // A ledger that cannot be read is not an empty ledger. Saying 'nothing is
        // owed' here would be a false reassurance, so it says it is not there instead.
        if (erp == null || !erp.Loaded || erp.Bad != "")
            x.Unknown = erp != null && erp.Bad != "" ? erp.BadText : L.T("imsNotLoaded");

        foreach (ImsCustomer c in ims.Customers.Values.OrderBy(c => c.Id))
        {
            string nm = (c.Name ?? "").Trim();
            // Customers are taken in Id order, so when two customers share a name, the lowest Id
            // keeps it. Names are indexed before aliases, so an alias never takes over a name that
            // a customer already carries.
            if (nm != "" && !x.ByName.ContainsKey(nm)) x.ByName[nm] = c.Id;
        }
        // An alias is another way this customer is able to be named on an invoice, so
        // invoices written under the old name are found and added, instead of being
        // thrown away as belonging to someone else.
        foreach (ImsCustomer c in ims.Customers.Values.OrderBy(c => c.Id))
            foreach (string a in ims.CustomerAliases(c.Id))
                if (!x.ByName.ContainsKey(a)) x.ByName[a] = c.Id;

        // An invoice with no number is not in anyone's account.
        foreach (ImsDoc d in ims.Docs)
            if (d.Type != "FAC" || d.No == "") continue;
            else
            {
                // Since is taken from every numbered invoice, including ones that are not valid,
                // before the status check that follows.
                if (x.Since == "" || string.CompareOrdinal(d.Date, x.Since) < 0) x.Since = d.Date;
                if (d.Status != "valid") continue;
                int id = Owner(ims, x, d);
                if (id > 0) Add(x.Docs, id, d);
                else
                {
                    string nm = (d.CustName ?? "").Trim();
                    List<ImsDoc> g; if (!x.Nameless.TryGetValue(nm, out g)) x.Nameless[nm] = g = new List<ImsDoc>();
                    g.Add(d);
                }
            }

        // A void names the payment it cancels; the first void of a payment is the one kept.
        if (erp != null && erp.Loaded && erp.Bad == "")
            foreach (PayRow r in erp.Payments)
            {
                // A void's Link must be plain digits, with no sign or spaces. A later void of a
                // payment that already has one is ignored.
                if (r.Kind == "VOID") { int vk; if (int.TryParse(r.Link, System.Globalization.NumberStyles.None, IC, out vk) && !x.VoidOf.ContainsKey(vk)) x.VoidOf[vk] = r; continue; }
                if (r.Kind != "PAY" && r.Kind != "OB") continue;
                Add(x.Rows, r.CustomerId, r);
            }
        return x;
    }

    static void Add<T>(Dictionary<int, List<T>> d, int k, T v)
    { List<T> l; if (!d.TryGetValue(k, out l)) d[k] = l = new List<T>(); l.Add(v); }

    /// Whose book an invoice belongs to: the ID it was issued against, else the one
    /// this name is known by. Never both — an invoice is one person's, and having
    /// two books claim it would turn one debt into two.
    static int Owner(ImsStore ims, Index x, ImsDoc d)
    {
        // An invoice's own id counts only if that customer still exists. Otherwise the name on the
        // invoice decides who it belongs to.
        if (d.CustomerId > 0 && ims.Customers.ContainsKey(d.CustomerId)) return d.CustomerId;
        int id;
        return x.ByName.TryGetValue((d.CustName ?? "").Trim(), out id) ? id : 0;
    }

    /// <summary>Whether the name on an invoice is the name on the card, ignoring case and
    /// spacing. Empty counts as no name at all, and so never contradicts the card.</summary>
    internal static bool SameName(string card, string onInvoice)
    {
        // A blank name is not a name. Every counterparty agrees about it, which
        // would silence the question this asks.
        card = (card ?? "").Trim(); onInvoice = (onInvoice ?? "").Trim();
        if (onInvoice == "" || string.Equals(card, onInvoice, StringComparison.OrdinalIgnoreCase)) return true;
        // Runs of whitespace collapse to a single space before the names are compared without
        // regard to case.
        Func<string, string> key = s => string.Join(" ", s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
        return key(card) == key(onInvoice);
    }

    /* ---------------------------------------------------------------- compute */

    /// <summary>Where this account stands, right now.
    ///
    /// Everything is applied in this order:
    ///   1. A payment NAMES an invoice in its Alloc field — "CHQ-0001: 5000" settles that
    ///      invoice first. That is what a payment is FOR. Anything it does not name is
    ///      unapplied, and says so.
    ///   2. An invoice settled the day it was issued is settled before any later movement.
    ///   3. Auto-allocation distributes what is unapplied, oldest due first.</summary>
    public static AccountState Of(ImsStore ims, ErpStore erp, int customerId, System.DateTime today)
    { return Of(ims, erp, customerId, "", today); }

    /// <summary>An account, found by the name its invoices carry when it never had an ID.
    /// Without this an invoice the books plainly hold would read as balanced.</summary>
    public static AccountState Of(ImsStore ims, ErpStore erp, int customerId, string name, System.DateTime today)
    {
        Index x = Build(ims, erp);
        // An unknown or non-positive id falls back to a name lookup, first among customers and
        // aliases, then among nameless invoice groups.
        if (customerId <= 0 || !ims.Customers.ContainsKey(customerId))
        {
            name = (name ?? "").Trim();
            if (name == "") return null;
            if (!x.ByName.TryGetValue(name, out customerId))
            {
                List<ImsDoc> g;
                // A nameless account takes its name from the first invoice in its group.
                return x.Nameless.TryGetValue(name, out g) ? Compute(ims, x, 0, g[0].CustName.Trim(), g, today) : null;
            }
        }
        return Compute(ims, x, customerId, ims.Customers[customerId].Name, Get(x.Docs, customerId), today);
    }

    static List<ImsDoc> Get(Dictionary<int, List<ImsDoc>> d, int k)
    { List<ImsDoc> l; return d.TryGetValue(k, out l) ? l : new List<ImsDoc>(); }

    /// Every account, for the index — one pass over the books, not one per customer.
    public static List<AccountState> All(ImsStore ims, ErpStore erp, System.DateTime today)
    {
        Index x = Build(ims, erp);
        List<AccountState> r = new List<AccountState>();
        foreach (ImsCustomer c in ims.Customers.Values.OrderBy(c => c.Id)) r.Add(Compute(ims, x, c.Id, c.Name, Get(x.Docs, c.Id), today));
        // Invoices under a name no customer carries are one account per name.
        foreach (KeyValuePair<string, List<ImsDoc>> nl in x.Nameless) r.Add(Compute(ims, x, 0, (nl.Value[0].CustName ?? "").Trim(), nl.Value, today));
        // A payment against an id the books do not hold — one entered against a deleted
        // customer — is still money that came in, and still has to be somewhere.
        foreach (int k in x.Rows.Keys.Where(k => k > 0 && !ims.Customers.ContainsKey(k)).OrderBy(k => k))
            r.Add(Compute(ims, x, k, "#" + k.ToString(IC), new List<ImsDoc>(), today));
        return r;
    }

    static AccountState Compute(ImsStore ims, Index x, int id, string name,
                                List<ImsDoc> docs, System.DateTime today)
    {
        AccountState a = new AccountState { CustomerId = id, Name = name ?? "", Currency = CurrencyLedger.BaseCurrency(ims),
            CurrencyLabel = CurrencyLedger.DisplayCurrency(ims),
            RepriseDone = RepriseDone(ims), Since = x.Since,
            Unknown = x.Unknown != "", Missing = id > 0 && !ims.Customers.ContainsKey(id) };
        if (id > 0) ims.Customers.TryGetValue(id, out a.Customer);
        decimal tol = Tolerance(ims);
        string[] pm = Set(ims, "acc.paidatissue", "CASH,CHEQUE").Split(',');
        HashSet<string> mode = new HashSet<string>(pm.Select(s => s.Trim().ToUpperInvariant()).Where(s => s != ""));

        bool auto = a.AutoAlloc = AutoAlloc(ims);

        Dictionary<string, OpenItem> byKey = new Dictionary<string, OpenItem>(StringComparer.OrdinalIgnoreCase);
        decimal charged = 0, credited = 0;
        foreach (ImsDoc d in docs)
        {
            decimal net;
            // If any document cannot be converted, the partly built state is returned straight
            // away, marked Unknown with the error as its line. No figure is shown for it.
            try { net = CurrencyLedger.DocumentBaseNet(ims, d); } catch (Exception ex) { a.Unknown = true; a.Line = ex.Message; a.Tone = "bad"; return a; }
            OpenItem it = new OpenItem { Key = d.No, Kind = "FAC", Date = d.Date,
                Due = d.Payment == "TERME" && d.DueDate != "" ? d.DueDate : d.Date,
                Amount = net,
                OriginalAmount = d.Net, Currency = CurrencyLedger.DocumentCurrency(ims, d),
                Mode = d.Payment, Doc = d };
            a.Items.Add(it); byKey[it.Key] = it; charged += it.Amount;
        }

        List<PayRow> rows;
        // A nameless account (id 0) never takes payment rows, because rows are keyed by customer
        // id.
        if (!x.Rows.TryGetValue(id, out rows) || id <= 0) rows = new List<PayRow>();
        List<PayLine> pay = new List<PayLine>();
        foreach (PayRow r in rows.OrderBy(r => r.Seq))
        {
            PayRow voidedBy;
            // A voided payment is never credited or allocated. It is only listed together with the
            // void that cancels it.
            if (x.VoidOf.TryGetValue(r.Seq, out voidedBy))
            { a.Voided.Add(new KeyValuePair<PayRow, PayRow>(r, voidedBy)); continue; }
            decimal amt;
            // A payment that cannot be converted stops the computation in the same way a document
            // does.
            try { amt = CurrencyLedger.PaymentBase(ims, r); } catch (Exception ex) { a.Unknown = true; a.Line = ex.Message; a.Tone = "bad"; return a; }
            if (r.Kind == "OB")
            {
                // An opening balance is what this account is owed from before the
                // books exist — it is an OPEN INVOICE in all but number, and has to
                // go through the same allocation or a customer who already paid part
                // of it would be shown owing all of it.
                OpenItem it = new OpenItem { Key = r.Key, Kind = "OB", Date = r.Date,
                    Due = r.Expected != "" ? r.Expected : r.Date,
                    Amount = amt, OriginalAmount = r.Amount,
                    Currency = r.Currency == "" ? a.Currency : r.Currency,
                    Ref = r.Ref, Row = r };
                a.Items.Add(it); byKey[it.Key] = it; charged += it.Amount;
                continue;
            }
            pay.Add(new PayLine { Row = r, Unapplied = amt });
            credited += amt;
            // LastPayment starts empty, so any dated payment replaces it. The ordinal comparison
            // keeps the latest yyyy-MM-dd.
            if (string.CompareOrdinal(r.Date, a.LastPayment) > 0) a.LastPayment = r.Date;
        }

        // 1. What a payment says it is for.
        foreach (PayLine p in pay)
            foreach (KeyValuePair<string, decimal> al in ParseAlloc(p.Row.Alloc))
            {
                OpenItem it;
                if (!byKey.TryGetValue(al.Key, out it)) continue;
                // A named allocation takes the smallest of three amounts: what the payment names,
                // what the item still owes, and what the payment has left. A name that overstates
                // any of these cannot overpay the item or overdraw the payment.
                decimal take = Math.Min(Math.Min(al.Value, it.Rest), p.Unapplied);
                if (take <= 0) continue;
                it.Paid += take; p.Unapplied -= take;
                p.Applied.Add(new KeyValuePair<string, decimal>(it.Key, take));
            }

        // 2. An invoice settled the day it was issued is settled before any later movement.
        decimal onIssue = 0;
        foreach (OpenItem it in a.Items)
            if (it.Doc != null && PaidAtIssue(ims, mode, it.Doc))
            { it.PaidAtIssue = true; credited += it.Amount; decimal pay2 = Math.Max(0, it.Rest); it.Paid += pay2; onIssue += it.Amount - pay2; }

        // 3. What is left, oldest due first.
        if (auto)
        {
            // The order is due date, then issue date, then opening balances before invoices on a
            // tie, then key. This makes the allocation the same on every run. The ordinal
            // comparison only sorts by time because dates are yyyy-MM-dd.
            List<OpenItem> due = a.Items.OrderBy(i => i.Due, StringComparer.Ordinal)
                .ThenBy(i => i.Date, StringComparer.Ordinal).ThenBy(i => i.Kind == "OB" ? 0 : 1)
                .ThenBy(i => i.Key, StringComparer.Ordinal).ToList();
            foreach (PayLine p in pay)
                foreach (OpenItem it in due)
                {
                    if (p.Unapplied <= 0) break;
                    decimal take = Math.Min(it.Rest, p.Unapplied);
                    if (take <= 0) continue;
                    it.Paid += take; p.Unapplied -= take;
                    p.Applied.Add(new KeyValuePair<string, decimal>(it.Key, take));
                }
            // The credit left over from paid-at-issue items is spread oldest due first, but only
            // when auto-allocation is on. Otherwise it stays in onIssue and shows up as Unapplied
            // below.
            foreach (OpenItem it in due)
            {
                if (onIssue <= 0) break;
                decimal pay2 = Math.Min(it.Rest, onIssue);
                if (pay2 <= 0) continue;
                it.Paid += pay2; onIssue -= pay2;
            }
        }
        a.Payments = pay;
        a.Unapplied = pay.Sum(p => p.Unapplied) + onIssue;
        // Balance is charges minus credits and does not depend on allocation. Allocation only
        // decides which items read as overdue, not due, or unapplied.
        a.Balance = charged - credited;

        string today2 = today.ToString("yyyy-MM-dd", IC);
        foreach (OpenItem it in a.Items)
        {
            // Items whose rest is below the tolerance are left out of Overdue and OldestDays.
            // NotDue is the total rest minus Overdue, so those small rests end up counted in
            // NotDue.
            if (it.Rest <= 0 || it.Rest < tol) continue;       // a cash rounding is not a debt.
            if (string.CompareOrdinal(it.Due, today2) < 0)
            {
                DateTime due;
                it.DaysLate = DateTime.TryParseExact(it.Due, "yyyy-MM-dd", IC,
                    DateTimeStyles.None, out due) ? Math.Max(1, (today.Date - due).Days) : 1;
                a.Overdue += it.Rest;
                a.OldestDays = Math.Max(a.OldestDays, it.DaysLate);
            }
        }
        a.NotDue = a.Items.Sum(i => i.Rest) - a.Overdue;

        LineOf(a, x.Unknown, today);
        // A balance in another currency must say so in that currency.
        if (a.Currency != "" && a.Currency != "DZD")
            a.Line = a.Line.Replace(" DZD", " " + a.Currency);
        return a;
    }

    public static List<KeyValuePair<string, decimal>> ParseAlloc(string alloc)
    {
        List<KeyValuePair<string, decimal>> r = new List<KeyValuePair<string, decimal>>();
        foreach (string part in (alloc ?? "").Split(';'))
        { int i = part.LastIndexOf(':'); if (i <= 0) continue;
          // An amount with a sign or thousands separators, or one that is zero or less, is
          // dropped.
          decimal v; if (!decimal.TryParse(part.Substring(i + 1).Trim(), System.Globalization.NumberStyles.AllowDecimalPoint, IC, out v) || v <= 0) continue;
          r.Add(new KeyValuePair<string, decimal>(part.Substring(0, i).Trim(), v));
        }
        return r;
    }

    static string M(decimal v)
    { return v.ToString("#,##0.00", System.Globalization.CultureInfo.CurrentCulture); }

    static void LineOf(AccountState a, string unknown, System.DateTime today)
    {
        // An unreadable ledger overrides every figure.
        if (unknown != "") { a.Line = unknown; a.Tone = "bad"; return; }
        if (a.Overdue > 0 && a.Unapplied > 0)
            a.Line = a.Balance > 0
                ? L.F("erpOverdueUnalloc", M(a.Balance), M(a.Overdue), a.OldestDays, M(a.Unapplied))
                : L.F("erpOverdueUnallocEven", a.Balance < 0 ? L.F("erpAdvance", M(-a.Balance)) : L.T("erpUpToDate"), M(a.Overdue), a.OldestDays, M(a.Unapplied));
        else if (a.Balance > 0 && a.Overdue > 0) a.Line = L.F("erpOwesOverdue", M(a.Balance), M(a.Overdue), a.OldestDays);
        else if (a.Balance > 0)                  a.Line = L.F("erpOwes", M(a.Balance));
        else if (a.Balance < 0)                  a.Line = L.F("erpAdvance", M(-a.Balance));
        else                                     a.Line = L.T("erpUpToDate");
        if (a.Overdue > 0 && a.Unapplied > 0) a.Tone = "red";
        else if (a.Balance > 0 && a.Overdue > 0) a.Tone = "red";
        else if (a.Balance > 0)                  a.Tone = "amber";
        else if (a.Balance < 0)                  a.Tone = "blue";
        else                                     a.Tone = "green";
        // Once the reprise is set, the line stands as worded.
        if (a.RepriseDone) return;
        if (a.Balance == 0 && a.Overdue == 0)
        {
            // A zero figure next to a customer who has invoices looks like being paid
            // up, when all it can mean is that nobody has said where it starts.
            DateTime d; string since = DateTime.TryParseExact(a.Since, "yyyy-MM-dd", IC, DateTimeStyles.None, out d)
                ? d.ToString("d", System.Globalization.CultureInfo.CurrentCulture) : today.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
            a.Line = L.F("erpNoReprise", since);
            a.Tone = "grey";
            return;
        }
        // A non-zero figure is shown, but it is tagged as having no stated starting point.
        a.Line = a.Line + " " + L.T("erpNoRepriseTag");
    }

    /// The yes/no question to put to the person, worded with the same figures as the
    /// account's line.
    public static string Question(AccountState a)
    {
        if (a == null) return "";
        string q;
        // An unreadable ledger asks about the file instead of about a figure.
        if (a.Unknown) return L.F("erpBalUnknown", "payments.tsv");
        if (a.Overdue > 0 && a.Unapplied > 0) q = a.Balance > 0
            ? L.F("erpAskOverdueUnalloc", M(a.Balance), M(a.Overdue), a.OldestDays, M(a.Unapplied))
            : L.F("erpAskOverdueUnallocEven", M(a.Overdue), a.OldestDays, M(a.Unapplied));
        else if (a.Balance > 0 && a.Overdue > 0) q = L.F("erpAskOwes", M(a.Balance), M(a.Overdue), a.OldestDays);
        else if (a.Balance > 0)                  q = L.F("erpAskOwesNone", M(a.Balance));
        else if (a.Balance < 0)                  q = L.F("erpAskAdvance", M(-a.Balance));
        else return "";
        if (a.Currency != "" && a.Currency != "DZD") q = q.Replace(" DZD", " " + a.Currency);
        return a.RepriseDone ? q : q + " " + L.T("erpNoRepriseTag");
    }

    /* ---------------------------------------------------------------- search */

    /// <summary>One name, for grouping: accents and punctuation dropped, runs of single
    /// letters joined into one word, company forms removed (unless nothing else is left)
    /// and the words sorted, so the same company written two ways meets under one heading.</summary>
    public static string NameKey(string name)
    {
        List<string> words = new List<string>();
        bool lastSingle = false;
        foreach (string part in Plain(name).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            bool single = part.Length == 1 && char.IsLetter(part[0]);
            // Runs of single letters are joined together. For example, "S.A.R.L DIGITAL" becomes
            // "S A R L DIGITAL" after Plain, then "SARL DIGITAL", then "DIGITAL" once the form is
            // removed.
            if (single && lastSingle) words[words.Count - 1] += part;
            else { words.Add(part); lastSingle = single; }
        }
        List<string> kept = words.Where(w => !Forms.Contains(w)).ToList();
        // A name made only of company forms keeps them all, so it does not reduce to an empty key.
        if (kept.Count == 0) kept = words;
        kept.Sort(StringComparer.Ordinal);
        return string.Join(" ", kept.ToArray());
    }

    /// Upper case, accents removed, anything that is not a letter or a digit a space.
    static string Plain(string s)
    {
        // FormD splits accented letters into a base letter plus a combining mark. Dropping the
        // marks turns É into E.
        string t = (s ?? "").ToUpperInvariant().Normalize(NormalizationForm.FormD);
        StringBuilder b = new StringBuilder(t.Length);
        foreach (char c in t)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                b.Append(char.IsLetterOrDigit(c) ? c : ' ');
        return b.ToString();
    }

    /// Whether an account answers a search: every word in its name, or at least three
    /// digits of its phone, or at least three characters of one of its registration numbers.
    public static bool Matches(AccountState a, string text)
    {
        text = (text ?? "").Trim();
        if (text == "") return true;
        string name = Plain(a.Name);
        string[] words = Plain(text).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // Every query word only has to appear somewhere inside the name, so "DIG" matches
        // "DIGITAL".
        if (words.Length > 0 && words.All(w => name.Contains(w))) return true;
        Func<string, string> digits = s => new string((s ?? "").Where(c => c >= '0' && c <= '9').ToArray());
        string num = digits(text);
        // An account with no customer card can only match by name.
        if (a.Customer == null) return false;
        ImsCustomer cu = a.Customer;
        IEnumerable<string> ids = new[] { cu.Nif, cu.Nis, cu.Rc, cu.Ai }
            .Concat(PartyRegistration.All(cu.Registration).Select(id => id.Value));
        Func<string, string> compact = v => new string(Plain(v ?? "").Where(c => char.IsLetterOrDigit(c)).ToArray());
        string query = compact(text);
        // && binds tighter than ||, so this reads as a phone match or a registration match, each
        // with its own three-character minimum.
        return num.Length >= 3 && digits(cu.Phone).Contains(num)
            || query.Length >= 3 && ids.Any(v => compact(v).Contains(query));
    }
}

public class RepriseRow
{
    public int Line;                       // for pointing back at the file
    public string Client = "", Ref = "";
    public string DateText = "", DueText = "", AmountText = "";  // as written, for showing
    public string Date = "", Due = "";     // yyyy-MM-dd
    public decimal Amount;
    public string State = "";              // found | match | new | dup | conflict | twice | unknown
    public string Target = "";             // what goes on the row (OB:custId)
    public int CustomerId;
    public bool Tick;
    public bool Importable
    { get { return State == "found" || State == "match" || State == "new" || State == "dup" || State == "twice"; } }
}
}
