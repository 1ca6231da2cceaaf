using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
    public static class Reprise
    {
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        private static readonly string[] Formats = {
            "dd/MM/yyyy","d/M/yyyy","dd-MM-yyyy","d-M-yyyy","dd.MM.yyyy","d.M.yyyy",
            "yyyy-MM-dd","yyyy-M-d","yyyy/MM/dd","dd/MM/yy","d/M/yy" };

        /// <summary>Reprise date: yyyy-MM-dd, any slash style, or an Excel serial.</summary>
        public static bool ParseDate(string s, out DateTime d)
        {
            d = DateTime.MinValue;
            s = (s ?? "").Trim();
            if (s == "") return false;
            int cut = s.IndexOf(' ');      // strip a trailing time ("2020-06-30 00:00")
            if (cut > 0 && s.IndexOf(':', cut) > 0) s = s.Substring(0, cut);
            if (s.All(c => char.IsDigit(c) || c == '.'))
            {
                double od;
                if (s.Count(c => c == '.') <= 1 && s.Length <= 12
                    && double.TryParse(s, NumberStyles.AllowDecimalPoint, IC, out od))
                {
                    if (od < 2d || od > 2958465d)
                        return false;
                    d = DateTime.FromOADate(Math.Floor(od)).Date;
                    return d.Year >= 1980 && d.Year <= 2100;
                }
            }
            if (!DateTime.TryParseExact(s, Formats, IC, DateTimeStyles.None, out d)) return false;
            return d.Year >= 1980 && d.Year <= 2100;
        }

        /// <summary>Reprise amount: the shop's own grouping/decimals; strips a trailing DZD/DA/د.ج.</summary>
        public static bool ParseAmount(string s, out decimal v)
        {
            v = 0;
            s = (s ?? "").Trim();
            foreach (string unit in new[] { "DZD", "DA", "د.ج", "دج" })
                if (s.EndsWith(unit, StringComparison.OrdinalIgnoreCase))
                { s = s.Substring(0, s.Length - unit.Length).Trim(); break; }
            if (s == "") return false;
            try { v = ImsStore.R2(ImsStore.ParseNumber(s)); } catch (Exception) { return false; }
            return v > 0;
        }

        /// <summary>Reprise rows from pasted/imported text lines (5 tab-separated columns).</summary>
        public static List<RepriseRow> Parse(IList<string> lines, DateTime today)
        {
            var rows = new List<RepriseRow>();
            bool noHeader = true;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = (lines[i] ?? "").TrimEnd('\r');
                if (line.Trim() == "") continue;
                string[] c = line.Split('\t').Select(x => ErpStore.Clean(x, true)).ToList().ToArray();
                var parts = c.ToList();
                while (parts.Count < 5) parts.Add("");     // missing trailing cells are just empty
                DateTime d, dd;
                decimal amt;
                bool dOk = ParseDate(parts[2], out d), aOk = ParseAmount(parts[4], out amt);
                if (noHeader)
                {
                    // a word header row drops out silently, once
                    noHeader = false;
                    if (!dOk && !aOk && !line.Any(char.IsDigit)) continue;
                }
                var r = new RepriseRow { Line = i + 1, Client = parts[0], Ref = parts[1],
                    DateText = parts[2], DueText = parts[3], AmountText = parts[4] };
                if (r.Client == "") r.State = "errclient";
                else if (!dOk || d > today.Date) r.State = "errdate";
                else if (parts[3] != "" && (!ParseDate(parts[3], out dd) || dd < d)) r.State = "errdate";
                else if (!aOk) r.State = "erramount";
                else
                {
                    r.Date = d.ToString("yyyy-MM-dd", IC);
                    r.Due = parts[3] != "" && ParseDate(parts[3], out dd) ? dd.ToString("yyyy-MM-dd", IC) : r.Date;
                    r.Amount = amt;
                }
                rows.Add(r);
            }
            return rows;
        }

        // who a pasted name resolves to: an existing customer (exact, then by accent-blind key) or a
        // new one (the import's own capitalisation).
        /// <summary>Resolve every good row against the ims; mark duplicates of an earlier reprise.</summary>
        public static void Match(ImsStore ims, ErpStore erp, List<RepriseRow> rows)
        {
            var byName = new Dictionary<string, ImsCustomer>(StringComparer.OrdinalIgnoreCase);
            var byKey = new Dictionary<string, ImsCustomer>();
            foreach (var c in ims.Customers.Values.OrderBy(c => c.Id))
            {
                string nm = (c.Name ?? "").Trim(), nk = Accounts.NameKey(nm);
                if (nm != "" && !byName.ContainsKey(nm)) byName[nm] = c;
                if (nk != "" && !byKey.ContainsKey(nk)) byKey[nk] = c;
            }
            var dupKeys = new HashSet<string>();
            if (erp != null)
            {
                var voided = new HashSet<string>(erp.Payments.Where(p => p.Kind == "VOID").Select(p => p.Link));
                foreach (var pay in erp.Payments)
                    if (pay.Kind == "OB" && !voided.Contains(pay.Seq.ToString(IC)))
                        dupKeys.Add(DupKey(pay.CustomerId.ToString(IC), pay.Ref, pay.Date, pay.Amount));
            }
            var repTarget = new Dictionary<string, string>();
            var seen = new HashSet<string>();
            foreach (var r in rows)
            {
                if (r.State.StartsWith("err")) { r.Tick = false; continue; }
                string nk = Accounts.NameKey(r.Client), who;
                r.CustomerId = 0;
                r.Tick = true;
                ImsCustomer c;
                if (byName.TryGetValue(r.Client, out c)) { r.State = "found"; r.CustomerId = c.Id; r.Target = c.Name; who = c.Id.ToString(IC); }
                else if (nk != "" && byKey.TryGetValue(nk, out c)) { r.State = "match"; r.CustomerId = c.Id; r.Target = c.Name; who = c.Id.ToString(IC); }
                else
                {
                    // a new customer takes the import's spelling (first occurrence wins its casing)
                    string grp = nk != "" ? nk : "#" + r.Client.ToUpperInvariant(), target;
                    if (!repTarget.TryGetValue(grp, out target)) repTarget[grp] = target = r.Client;
                    r.Target = target;
                    r.State = string.Equals(target, r.Client, StringComparison.OrdinalIgnoreCase) ? "new" : "match";
                    who = "new " + grp;
                }
                string key = DupKey(who, r.Ref, r.Date, r.Amount);
                // only a known customer can already carry the line (payments are keyed by id)
                if (r.CustomerId > 0 && dupKeys.Contains(key)) { r.State = "dup"; r.Tick = false; continue; }
                if (!seen.Add(key)) { r.State = "twice"; r.Tick = false; continue; }
            }
        }

        private static string DupKey(string who, string reference, string date, decimal amount)
        {
            return who + "|" + (reference ?? "").Trim().ToUpperInvariant() + "|" + date + "|" + ImsStore.R2(amount).ToString("0.00", IC);
        }

        /// <summary>Create the new customers, append the reprise lines and one audit row.</summary>
        public static int[] Import(ErpStore erp, List<RepriseRow> rows)
        {
            var good = rows.Where(r => r.Tick && r.Importable).ToList();
            if (good.Count == 0) throw new Exception(L.T("erpRepNothing"));
            erp.CheckWritable();
            erp.Ims.EnsureFree("customers.tsv", "payments.tsv", "audit.tsv");

            var targets = good.Where(r => r.CustomerId <= 0).Select(r => r.Target).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            int accounts;
            var added = erp.AddCustomers(targets, out accounts);
            var idByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < targets.Count; i++) idByName[targets[i]] = added[i].Id;
            foreach (var r in good.Where(r => r.CustomerId <= 0)) r.CustomerId = idByName[r.Target];

            var ob = good.Select(r => new PayRow
            {
                Kind = "OB", Date = r.Date, CustomerId = r.CustomerId, Amount = r.Amount,
                Ref = r.Ref, Expected = r.Due, Note = "reprise"
            }).ToList();
            erp.AppendPayments(ob);
            try { erp.Ims.Audit("acc-reprise", "",
                good.Count + " rows, total " + good.Sum(r => r.Amount).ToString("0.00", IC) +
                ", " + accounts + " new customers, " + ob.First().Key + " .. " + ob.Last().Key); }
            catch (Exception) { }
            return new[] { good.Count, accounts };
        }

        // ---- file / pasted clipboard text -> lines -------------------------------------------------

        /// <summary>Lines of a pasted rectangle: Excel/Sheets copies put a cell that spans lines
        /// inside RFC 4180 quotes, and a pasted header row passes through as text the parser
        /// skips as "the header".</summary>
        public static List<string> PasteLines(string text)
        {
            var lines = new List<string>();
            var cells = new List<string>();
            text = text ?? "";
            int n = text.Length, i = 0;
            while (i < n)
            {
                string cell;
                if (text[i] == '"' && Quoted(text, i, out cell, out i)) { /* cell received */ }
                else
                {
                    int e = i;
                    while (e < n && text[e] != '\t' && text[e] != '\r' && text[e] != '\n') e++;
                    cell = text.Substring(i, e - i);
                    i = e;
                }
                cells.Add(cell.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '));
                if (i >= n) break;
                if (text[i] == '\t') { if (++i == n) cells.Add(""); }          // a trailing tab is an empty cell
                else
                {
                    i += text[i] == '\r' && i + 1 < n && text[i + 1] == '\n' ? 2 : 1;
                    lines.Add(string.Join("\t", cells.ToArray()));
                    cells.Clear();
                }
            }
            if (cells.Count > 0) lines.Add(string.Join("\t", cells.ToArray()));
            return lines;
        }

        private static bool Quoted(string text, int start, out string cell, out int end)
        {
            var sb = new StringBuilder();
            cell = "";
            end = start;
            for (int i = start + 1; i < text.Length; i++)
            {
                if (text[i] != '"') { sb.Append(text[i]); continue; }
                if (i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; continue; }
                if (i + 1 < text.Length && text[i + 1] != '\t' && text[i + 1] != '\r' && text[i + 1] != '\n')
                    return false;                 // stray quote: plain text, and the caller resyncs
                cell = sb.ToString();
                end = i + 1;
                return true;
            }
            return false;
        }

        /// <summary>Any readable spreadsheet/delimited file -> its cell lines, via the import
        /// reader shared with the invoice sheets.</summary>
        public static List<string> FileLines(string path, out string error)
        {
            ImportResult r = InvoiceImport.Read(path);
            error = r.Error ?? "";
            return error == "" ? r.CellLines : new List<string>();
        }
    }
}
