using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    public static partial class ErpTests
    {
        /// <summary>
        /// The four Accounting dialogs at the window's own font (Tahoma 9), in the 5 languages: every
        /// control inside the dialog, no two showing controls over each other, every one-line caption
        /// and every button whole, and no scroll bar on the dialog itself.
        /// </summary>
        static void Layout(string root)
        {
            Application.EnableVisualStyles();
            World w = NewWorld(root, "layout");
            ImsCustomer c = Cust(w, "SARL Mise en Page Demo");
            Opening(w, c, "FAC 2025/131 BL 4471", "2025-03-01", "2025-04-01", 1234567.89m);
            Opening(w, c, "FACTURE N° 2025/000123 DU 14/10", "2025-04-01", "2025-05-01", 2500000m);
            Font font = new Font("Tahoma", 9f);
            List<string> probs = new List<string>();
            int saved = L.Cur;
            try
            {
                for (int li = 0; li < 5; li++)
                {
                    L.Cur = li;
                    Form[] forms = {
                        new PayForm(w.Ims, w.Erp, c.Id, font),
                        new CustomerForm(w.Erp, c, font),
                        new RepriseForm(w.Ims, w.Erp, font),
                        new ReasonForm(L.F("erpAskVoid", L.F("erpLblPayment", PayForm.PayModeText("EFFET")) + " VIR BNA 0001234567"), font) };
                    foreach (Form d in forms)
                    {
                        try
                        {
                            d.StartPosition = FormStartPosition.Manual;
                            d.Location = new Point(-4000, -4000);
                            d.ShowInTaskbar = false;
                            d.Show();
                            Application.DoEvents();
                            string where = L.Codes[li] + " " + d.GetType().Name + ": ";
                            // -16 is GWL_STYLE; 0x100000 is WS_HSCROLL and 0x200000 WS_VSCROLL.
                            if ((GetWindowLong(d.Handle, -16) & 0x300000) != 0)
                                probs.Add(where + "scroll bar on the dialog");
                            // A label without text draws nothing, so two labels sharing one place
                            // (only one of them written at a time) do not count as over each other.
                            List<Control> shown = d.Controls.Cast<Control>()
                                .Where(x => x.Visible && !(x is Label && x.Text == "")).ToList();
                            foreach (Control x in shown)
                            {
                                string name = x.GetType().Name + " '" + x.Text + "'";
                                if (x.Left < 0 || x.Top < 0 || x.Right > d.ClientSize.Width || x.Bottom > d.ClientSize.Height)
                                    probs.Add(where + name + " " + x.Bounds + " outside " + d.ClientSize);
                                int need = TextRenderer.MeasureText(x.Text, x.Font).Width;
                                // Buttons keep 4 px a side for their border; a one-line label must
                                // hold its caption unless it cuts it with '...' on purpose.
                                if (x is Button && need + 8 > x.Width
                                    || x is CheckBox && x.PreferredSize.Width > x.Width
                                    || x is Label && !((Label)x).AutoEllipsis && x.Height < 2 * x.Font.Height
                                        && x.Text.IndexOf('\n') < 0 && need > x.Width)
                                    probs.Add(where + name + " needs " + need + " has " + x.Width);
                            }
                            for (int i = 0; i < shown.Count; i++)
                                for (int k = i + 1; k < shown.Count; k++)
                                    if (shown[i].Bounds.IntersectsWith(shown[k].Bounds))
                                        probs.Add(where + shown[i].GetType().Name + " '" + shown[i].Text + "' " + shown[i].Bounds
                                            + " over " + shown[k].GetType().Name + " '" + shown[k].Text + "' " + shown[k].Bounds);
                        }
                        finally { d.Dispose(); }
                    }
                }
            }
            finally { L.Cur = saved; }
            Ok(probs.Count == 0, "layout: Record payment, customer card, opening balances and the reason question - every control inside the dialog, none over another, captions and buttons whole, no scroll bar, 5 languages"
                + (probs.Count > 0 ? ": " + string.Join(" | ", probs.ToArray()) : ""));
        }
    }
}
