using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ValroLor {
/// <summary>
/// One payment or opening-balance transaction for a customer.
/// </summary>
public class PayRow {
    // A PAY- and an OB- transaction can share a numeric seq, so seq alone is not a unique
    // identity; the prefixed key is.
    public int Seq, CustomerId, Line;
    /// <summary>
    /// BaseAmount is Amount converted with FxRate into BaseCurrency.
    /// </summary>
    public decimal Amount, FxRate, BaseAmount;
    public string Key { get { return Kind == "OB" ? "OB-" + Seq : "PAY-" + Seq; } }
    public string Time = "", User = "", Kind = "", Date = "", Mode = "", Ref = "", Bank = "", Expected = "";
    public string Alloc = "", Link = "", By = "", Note = "";
    public string Currency = "", BaseCurrency = "", FxDate = "", FxSource = "";
}
}
