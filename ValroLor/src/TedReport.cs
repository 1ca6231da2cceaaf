/*
 * Holds the outcome of a notice search: pages read out of the total, the request count, a limit
 * flag, the check time, the collected notices, the summary and the query text.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Schema;

namespace ValroLor
{
    public sealed class TedReport
    {
        public int PagesRead, TotalPages, Requests;
        public bool Limited;
        public DateTime CheckedUtc;
        public List<OpportunityNotice> Notices = new List<OpportunityNotice>();
        public string Summary = "";
        public string QueryText = "";
    }
}
