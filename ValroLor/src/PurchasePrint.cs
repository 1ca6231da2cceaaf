using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    // A purchase order as a single accessible HTML page, which prints from the browser and saves as a PDF.
    public static class PurchasePrint
    {
        /// <summary>
        /// Null becomes an empty string before encoding, so every field below can be passed
        /// unchecked and a missing value prints as nothing.
        /// </summary>
        static string H(string value) { return WebUtility.HtmlEncode(value ?? ""); }

        /// <summary>
        /// Builds the whole page in memory. Every value from the order or from translations goes
        /// through H, and only fixed markup and invariant-formatted numbers are appended raw.
        /// </summary>
        public static string Html(PurchaseOrder order)
        {
            // Both checks run before the null check, so a caller without access is refused even
            // for a null order.
            PlanAccess.Require("purchasing");
            EmployeeAccess.Require("purchasing.read");
            if (order == null) throw new ArgumentNullException("order");
            var s = new StringBuilder("<!doctype html><html><head><meta charset=\"utf-8\"><title>")
                .Append(H(order.Id)).Append("</title><style>")
                .Append("body{font:12px Arial;margin:25px;color:#111}h1{font-size:20px}table{border-collapse:collapse;width:100%;margin-top:18px}")
                .Append("th,td{border:1px solid #888;padding:6px;text-align:left}td.n{text-align:right}.note{margin-top:15px}@media print{button{display:none}}@page{size:A4;margin:14mm}")
                .Append("</style></head><body><button onclick=\"window.print()\">Print / PDF</button><h1>")
                .Append(H(PurchaseText.T("poNumber") + " " + order.Id)).Append("</h1>")
                .Append("<p>").Append(H(order.Company)).Append("<br>").Append(H(order.CompanyAddress)).Append("</p>")
                .Append("<p>").Append(H(PurchaseText.T("poSupplier"))).Append(": ").Append(H(order.Supplier)).Append("<br>")
                .Append(H(PurchaseText.T("poReference"))).Append(": ").Append(H(order.SupplierReference)).Append("<br>");
            // No country line for an empty country; a null country is not equal to "" and still
            // prints the label.
            if (order.SupplierCountry != "")
            {
                s.Append(H(PartyRegistrationUi.CountryLabel)).Append(": ").Append(H(order.SupplierCountry)).Append("<br>");
            }
            // Only the supplier's country and registration are passed; the other four inputs are
            // empty, so only identifiers that are both visible and filled in are listed.
            foreach (var id in PartyRegistration.Fields(order.SupplierCountry, order.SupplierRegistration, "", "", "", "").Where(delegate(CompanyIdentifier id) { return id.Visible && id.Value != ""; }))
            {
                s.Append(H(id.Label)).Append(": ").Append(H(id.Value)).Append("<br>");
            }
            // The status is looked up as a key, for example status "open" reads the text
            // "po_open".
            s.Append(H(order.Date)).Append(" · ").Append(H(PurchaseText.T("po_" + order.Status))).Append("<br>")
                .Append(H(PurchaseText.T("poWarehouse"))).Append(": ").Append(H(order.WarehouseName == "" ? order.WarehouseId : order.WarehouseName)).Append("</p>")
                .Append("<table><thead><tr>");
            // Column keys in display order; the cells appended per line below must keep the same
            // order.
            foreach (var c in new[] { "poItem", "poDescription", "poQty", "poPrice", "poReceived", "poOutstanding" })
            {
                s.Append("<th>").Append(H(PurchaseText.T(c))).Append("</th>");
            }
            s.Append("</tr></thead><tbody>");
            foreach (var l in order.Lines)
            {
                // Quantities and prices use the invariant culture with up to four decimals and no
                // trailing zeros, so 2.5000 prints as "2.5" and 3 as "3".
                s.Append("<tr><td>").Append(H(l.Number)).Append("</td><td>").Append(H(l.Description))
                    .Append("</td><td class=n>").Append(l.Quantity.ToString("0.####", CultureInfo.InvariantCulture))
                    .Append("</td><td class=n>").Append(l.UnitPrice.ToString("0.####", CultureInfo.InvariantCulture)).Append(" ").Append(H(order.Currency))
                    .Append("</td><td class=n>").Append(l.Received.ToString("0.####", CultureInfo.InvariantCulture))
                    .Append("</td><td class=n>").Append(l.Outstanding.ToString("0.####", CultureInfo.InvariantCulture)).Append("</td></tr>");
            }
            // Unlike the line cells, the total follows the current culture with two decimals and
            // group separators, for example 1234.5 prints as "1,234.50" in en-US.
            s.Append("</tbody></table><p><b>").Append(order.Total.ToString("N2", CultureInfo.CurrentCulture)).Append(" ").Append(H(order.Currency)).Append("</b></p>")
                .Append("<p>").Append(H(order.Currency)).Append(" → ").Append(H(order.StockCurrency)).Append(": ")
                .Append(order.ExchangeRate.ToString("0.##########", CultureInfo.InvariantCulture))
                .Append(" · ").Append(H(order.FxDate)).Append(" · ").Append(H(order.FxSource)).Append("</p>");
            if (order.CancelReason != "")
            {
                s.Append("<p>").Append(H(PurchaseText.T("poReason"))).Append(": ").Append(H(order.CancelReason)).Append("</p>");
            }
            // Encoding runs first, so only the inserted line breaks become markup; a "\r\n" keeps
            // its "\r" in front of the break.
            s.Append("<p class=note>").Append(H(order.Notes).Replace("\n", "<br>")).Append("</p>")
                .Append("<p class=note>").Append(H(PurchaseText.T("poCostNote"))).Append("</p></body></html>");
            return s.ToString();
        }

        // Write the printable page under the data folder and return its path. The order id is proved to be of
        // the generated form first, so nothing path-shaped can reach the filesystem.
        public static string Write(string folder, PurchaseOrder order)
        {
            // Checked here as well as in Html, so no folder is created for a caller without
            // access.
            PlanAccess.Require("purchasing");
            EmployeeAccess.Require("purchasing.read");
            // Anchored pattern: the id must be exactly like "PO-2024-00017", four digits then four
            // to eight digits, so it cannot hold separators or "..". A null id is refused too.
            if (!Regex.IsMatch(order.Id ?? "", "^PO-[0-9]{4}-[0-9]{4,8}$"))
            {
                throw new InvalidOperationException(PurchaseText.T("poErrId"));
            }
            var dir = Path.Combine(folder, "prints");
            // Creates the folder when missing and does nothing when it exists.
            Directory.CreateDirectory(dir);
            // An existing print of the same order is overwritten.
            var path = Path.Combine(dir, order.Id + ".html");
            // The encoder writes a UTF-8 byte-order mark, so the file is read as UTF-8 even before
            // the meta tag is parsed.
            File.WriteAllText(path, Html(order), new UTF8Encoding(true));
            return path;
        }
    }

    // Quiet mode: the program runs without audible alerts. Message boxes are recorded and answered instead of
    // shown, unhandled UI-thread faults are recorded instead of reported by a dialog, and Enter or Escape keys
    // that would only ring the system sound are swallowed.
    public static class Quiet
    {
        /// <summary>
        /// Turning the switch on also silences window errors; turning it off does not undo that.
        /// </summary>
        public static bool Forced { get { return forced; } set { forced = value; if (value) SilenceWindowErrors(); } }

        static bool forced;
        /// <summary>
        /// 0 until SilenceWindowErrors has run, then 1; swapped atomically so two threads cannot
        /// both register the handler.
        /// </summary>
        static int silenced;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern uint SetErrorMode(uint mode);

        // The texts of recorded message boxes and of recorded faults; faults are capped at 200.
        public static readonly System.Collections.Generic.List<string> Boxes = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Boxes has no cap. Both lists are locked on themselves when written.
        /// </summary>
        public static readonly System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();

        // Whether this session is to make no sound: forced by the switch, or set by the store's override.
        public static bool On { get { return Forced || ImsStore.Override != null; } }

        // Once per process: record UI-thread faults instead of showing them, and turn off the system's own
        // critical-error and fault dialogs.
        public static void SilenceWindowErrors()
        {
            // Exchange returns the old value, so only the first caller goes on.
            if (System.Threading.Interlocked.Exchange(ref silenced, 1) == 1) return;
            try
            {
                // Forms routes UI-thread exceptions to this handler instead of its own error
                // dialog.
                System.Windows.Forms.Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(QuietWindowError);
            }
            catch (Exception) { /* no message loop to register with, so there is nothing to guard */ }
            try
            {
                const uint SEM_FAILCRITICALERRORS = 1, SEM_NOGPFAULTERRORBOX = 2;
                // Reading the current mode with SetErrorMode(0) and OR-ing it back keeps flags
                // already set. The inner call briefly clears the mode.
                SetErrorMode(SetErrorMode(0) | SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX);
            }
            catch (Exception) { /* not fatal: the handler above still catches thread faults */ }
        }

        // Recorded rather than shown: kept in Errors, written to the console, and appended to a log file in the
        // temporary folder, each best effort.
        static void QuietWindowError(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // A null exception still leaves a record.
            var text = e.Exception == null ? "(no exception details)" : e.Exception.ToString();
            // Past 200 entries further faults are dropped from memory but still go to the console
            // and the log.
            lock (Errors) if (Errors.Count < 200) Errors.Add(text);
            try { Console.Error.WriteLine("QUIET WINDOW ERROR: " + text); Console.Error.Flush(); }
            catch (Exception) { /* no console attached */ }
            try
            {
                string name;
                // The process name only labels the entry; failing to read it must not cost the
                // record.
                try { name = System.Diagnostics.Process.GetCurrentProcess().ProcessName; }
                catch (Exception) { name = "?"; }
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kk-quiet-errors.log"),
                    "==== " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC  " + name + "\r\n" + text + "\r\n\r\n");
            }
            catch (Exception) { /* no durable record is possible */ }
        }

        // Callers keep their ordinary MessageBox calls; this receives and records the text.
        public static System.Windows.Forms.DialogResult Box(string text, string caption)
        { return Box(null, text, caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.None, System.Windows.Forms.DialogResult.None); }

        /// <summary>
        /// These overloads carry MessageBox.Show's argument lists and pass None, which asks for the
        /// default answer.
        /// </summary>
        public static System.Windows.Forms.DialogResult Box(string text, string caption, System.Windows.Forms.MessageBoxButtons buttons, System.Windows.Forms.MessageBoxIcon icon)
        { return Box(null, text, caption, buttons, icon, System.Windows.Forms.DialogResult.None); }

        public static System.Windows.Forms.DialogResult Box(System.Windows.Forms.IWin32Window owner, string text, string caption, System.Windows.Forms.MessageBoxButtons buttons, System.Windows.Forms.MessageBoxIcon icon)
        { return Box(owner, text, caption, buttons, icon, System.Windows.Forms.DialogResult.None); }

        // Outside quiet mode the box is shown. In quiet mode the text is recorded and quietAnswer, when not None,
        // is returned; otherwise the safe answer for the set of buttons.
        public static System.Windows.Forms.DialogResult Box(System.Windows.Forms.IWin32Window owner, string text, string caption, System.Windows.Forms.MessageBoxButtons buttons, System.Windows.Forms.MessageBoxIcon icon, System.Windows.Forms.DialogResult quietAnswer)
        {
            // Outside quiet mode nothing is recorded, and the box shows with or without an owner.
            if (!On) return owner == null
                ? System.Windows.Forms.MessageBox.Show(text, caption, buttons, icon)
                : System.Windows.Forms.MessageBox.Show(owner, text, caption, buttons, icon);
            lock (Boxes) Boxes.Add(text ?? "");
            if (quietAnswer != System.Windows.Forms.DialogResult.None) return quietAnswer;
            switch (buttons)
            {
                case System.Windows.Forms.MessageBoxButtons.OK: return System.Windows.Forms.DialogResult.OK;
                // Never Yes: a question nobody answered grants nothing.
                case System.Windows.Forms.MessageBoxButtons.YesNo: return System.Windows.Forms.DialogResult.No;
                // Abort is the choice that stops the action.
                case System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore: return System.Windows.Forms.DialogResult.Abort;
                // Covers OKCancel, YesNoCancel and RetryCancel: Cancel is the answer that goes no
                // further.
                default: return System.Windows.Forms.DialogResult.Cancel;
            }
        }

        // Once per thread: a second registration would see every keystroke twice.
        [ThreadStatic]
        static bool installed;

        public static void Install()
        {
            // The flag is per thread, so each UI thread gets its own filter and none gets two.
            if (installed) return;
            installed = true;
            System.Windows.Forms.Application.AddMessageFilter(new NoDing());
        }

        sealed class NoDing : System.Windows.Forms.IMessageFilter
        {
            // The character message that carries Enter and Escape.
            const int WM_CHAR = 0x102;

            public bool PreFilterMessage(ref System.Windows.Forms.Message m)
            {
                // Returning true removes the message, so the control never beeps for it. Key-down
                // messages are not filtered, so accept and cancel buttons still act.
                return m.Msg == WM_CHAR && Eats(m.HWnd, (int)m.WParam);
            }
        }

        // Whether an Enter or Escape keystroke is to be swallowed: in a single-line text box, or in a combo box
        // whose list is not dropped down. Anything else, including grid editors and multi-line boxes, keeps its
        // ordinary handling.
        internal static bool Eats(System.IntPtr hwnd, int ch)
        {
            // 13 is the carriage return from Enter and 27 is Escape.
            if (ch != 13 && ch != 27) return false;
            var control = System.Windows.Forms.Control.FromHandle(hwnd);
            if (control == null)
            {
                // The edit part of a combo box is a child window of the combo itself.
                control = System.Windows.Forms.Control.FromChildHandle(hwnd);
                // Only combo children are handled here; keys in any other unknown window go
                // through.
                if (!(control is System.Windows.Forms.ComboBox)) return false;
            }

            // Grid cell editors need Enter and Escape to commit or cancel the edit.
            var editingGrid = control as System.Windows.Forms.IDataGridViewEditingControl;
            if (editingGrid != null) return false;

            // Within a multi-line box Enter is text, so it is left alone.
            var textField = control as System.Windows.Forms.TextBoxBase;
            if (textField != null) return !textField.Multiline;

            var combo = control as System.Windows.Forms.ComboBox;
            if (combo == null) return false;

            // An open list needs the key to close or to pick; if asking fails, the key is left alone.
            try
            {
                if (combo.IsHandleCreated && combo.DroppedDown) return false;
            }
            catch (Exception) { return false; }
            return true;
        }

        // Move a dialog next to its owner when the owner lies on no screen; otherwise leave it where it is.
        public static void Place(System.Windows.Forms.Form dialog, System.Windows.Forms.Control owner)
        {
            if (dialog == null || owner == null) return;
            var rectangle = owner.RectangleToScreen(owner.ClientRectangle);
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
                if (s.Bounds.IntersectsWith(rectangle)) return;

            dialog.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            // The position follows the owner's on-screen client area, so the dialog shows up
            // beside it even if that spot is off every screen.
            dialog.Location = new System.Drawing.Point(rectangle.Left + 20, rectangle.Top + 20);
        }
    }
}
