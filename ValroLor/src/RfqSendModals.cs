/*
 * Two data holders with no behaviour: a contact target that groups a supplier, an exhibitor, a
 * fair and a found result, and one row of company contact details.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace ValroLor
{
    internal sealed class RfqContactTarget
    {
        public RfqSupplier Supplier;
        public FairExhibitor Exhibitor;
        public FairResult Fair;
        public bool NoSave;
        public FairContactResult Found;
    }

    internal sealed class RfqListRow
    {
        public string Company = "";
        /// <summary>
        /// Contact channels and sources are lists created here, so they can be filled but never
        /// replaced.
        /// </summary>
        public readonly List<string> Email = new List<string>();
        public readonly List<string> WhatsApp = new List<string>();
        public readonly List<string> WeChat = new List<string>();
        public readonly List<string> Phone = new List<string>();
        public string Country = "";
        public string Brands = "";
        public string Fair = "";
        public string Hall = "";
        public string Stand = "";
        public string Website = "";
        public readonly List<string> Sources = new List<string>();
        public string Note = "";
    }
}
