/*
 * Imports stock rows from a file into the warehouse inventory. Rows come from
 * InvoiceImport.ListRows when it can tabulate the file, and otherwise from plain text lines split
 * on a guessed separator. Each row is parsed into number, quantity, cost, price, location and
 * name, matched against data to fill brand and name, and checked against ims for numbers already
 * stocked. A failing row is recorded by its one-based line number and does not stop the import.
 * After a confirmation about existing numbers, all gathered rows go to ims.ImportBatch in one
 * call, and the counts are reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace ValroLor
{
    public partial class MainForm
    {
        #region Mghazin
        private void ImportStockFile(string fileName)
        {
            List<ImsImportRow> rows = new List<ImsImportRow>();
            List<string> bad = new List<string>();
            // scanned counts rows whose first cell holds a digit, existing counts distinct numbers
            // already found in ims, and unclassifiable counts rows with no exact match in data.
            int scanned = 0, existing = 0, unclassifiable = 0;
            InvoiceImport.ListRead list = null;
            Cursor oldCur = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // When ListRows returns null or a result without Rows, the file is read as text
                // lines instead.
                list = InvoiceImport.ListRows(fileName, 1000000);
                List<List<string>> tab = list == null ? null : list.Rows;
                // Tabulated rows are turned back into lines with QuotedLine, so both sources pass
                // through the same SplitCsv loop, split on tab.
                string[] src = tab != null
                    ? tab.Select(InvoiceImport.QuotedLine).ToArray()
                    : InvoiceImport.TextLines(fileName);
                string first = src.FirstOrDefault(l => l.Trim() != "") ?? "";
                // For text input the separator is guessed from the first non-blank line, trying
                // semicolon, tab, pipe, then comma; e.g. a first line "A1;5;2,50" gives ';' even
                // though it also holds a comma.
                char sep = tab != null ? '\t'
                    : first.Contains(";") ? ';' : first.Contains("\t") ? '\t' : first.Contains("|") ? '|' : ',';
                // dupHit holds cleaned numbers already counted, so a number repeated in the file
                // raises existing only once.
                HashSet<string> dupHit = new HashSet<string>();
                for (int i = 0; i < src.Length; i++)
                {
                    if (src[i].Trim() == "") continue;
                    string[] c = SplitCsv(src[i], sep).ToArray();
                    // Such rows are skipped silently: they are neither scanned nor listed as bad.
                    if (!Data.Clean(c[0]).Any(char.IsDigit))
                        continue;                          // عنوان أو سطر ناقص
                    scanned++;
                    // has(k) guards short rows: a missing or blank cell reads as absent instead of
                    // throwing on the index.
                    Func<int, bool> has = k => c.Length > k && c[k].Trim() != "";
                    Func<int, decimal> num = k => ParseDec(c[k]);
                    try
                    {
                        string n = c[0];
                        // Any throw inside this try marks only this row as bad; a number that
                        // still contains a comma, semicolon or tab is rejected.
                        if (n.IndexOfAny(new[] { ',', ';', '\t' }) >= 0) throw new Exception();
                        decimal qty = has(1) ? num(1) : 0, cost = has(2) ? num(2) : 0, pri = has(3) ? num(3) : 0;
                        // Blank quantity, cost and price default to 0, but a negative value or a
                        // positive quantity with no cost cell is rejected; e.g. "X12;3;;9" fails
                        // while "X12;0;;9" passes.
                        if (qty < 0 || cost < 0 || pri < 0 || (qty > 0 && !has(2)))
                            throw new Exception();        // قطع افتراضي أو كلفة مجهولة: لا يلفق سعر
                        // hit is the first ranked candidate whose normalised or cleaned number
                        // equals the cleaned input, else 0, which is why assorted re-checks the
                        // match before hit is used for brand and name.
                        List<int> h = data == null ? new List<int>() : data.Rank(data.SearchNumber(n, 5), n);
                        int hit = h.FirstOrDefault(p => data.Norm[p] == Data.Clean(n) ||
                                                        Data.Clean(data.Number[p]) == Data.Clean(n));
                        bool assorted = h.Count > 0 && (data.Norm[hit] == Data.Clean(n) ||
                                                        Data.Clean(data.Number[hit]) == Data.Clean(n));
                        if (!assorted) unclassifiable++;
                        if (ims.FindByNumber(null, n) != null && dupHit.Add(Data.Clean(n))) existing++;
                        rows.Add(new ImsImportRow
                        {
                            Number = n, Qty = qty, Cost = cost, Price = pri,
                            Location = has(4) ? c[4] : "",
                            Brand = assorted ? data.Brand[hit] : "",
                            Name = has(5) ? c[5] : assorted ? (data.Name[hit] ?? "") : ""
                        });
                    }
                    catch (Exception) { bad.Add((i + 1).ToString()); }
                }
            }
            catch (Exception ex)
            {
                // A failure while reading the file restores the cursor, shows the message and
                // imports nothing.
                Cursor.Current = oldCur;
                Warn(ex.Message);
                return;
            }
            Cursor.Current = oldCur;
            // book is empty when ListRows returned null, and is otherwise appended to each report.
            string book = list == null ? "" : list.Note();
            // With no valid rows the report is shown as a warning and ims is not touched; at most
            // the first 40 bad line numbers are listed.
            if (rows.Count == 0)
            {
                Warn(L.F("importDone", scanned, 0, 0, bad.Count, unclassifiable) +
                     (bad.Count > 0 ? "\r\n" + L.F("importBad", string.Join(", ", bad.Take(40).ToArray())) : "") + book);
                return;
            }
            // Yes sets replaceQty, which is passed to ImportBatch, No leaves it false, and Cancel
            // returns before any write.
            bool replaceQty = false;
            if (existing > 0)
            {
                DialogResult r = Quiet.Box(L.F("importExisting", existing), "Bluefield Parts Desk",
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (r == DialogResult.Cancel) return;
                replaceQty = r == DialogResult.Yes;
            }
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                WarehouseEnsureInventoryTarget();
                int[] res = ims.ImportBatch(rows, replaceQty, Path.GetFileName(fileName),
                    WarehouseInventoryWriteId());
                // res[0] and res[1] are the two counts shown in importDone; the checklist action
                // is recorded only when either is non-zero.
                if (res[0] > 0 || res[1] > 0) RecordChecklistAction("import");
                Cursor.Current = oldCur;
                AfterStockChange();
                Quiet.Box(L.F("importDone", scanned, res[0], res[1], bad.Count, unclassifiable) +
                          (bad.Count > 0 ? "\r\n" + L.F("importBad", string.Join(", ", bad.Take(40).ToArray())) : "") + book, "Bluefield Parts Desk");
            }
            catch (Exception ex)
            {
                // AfterStockChange runs after a failed batch as well as after a successful one.
                Cursor.Current = oldCur;
                Warn(ex.Message);
                AfterStockChange();
            }
        }
        #endregion
    }
}
