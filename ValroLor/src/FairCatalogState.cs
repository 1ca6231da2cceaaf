/*
 * Plain data holders for a fair catalog: per-edition entries with availability and links, plus an
 * overall state with check times, status, feed metadata and the entry list.
 */
using System.Data.OleDb;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Net.Security;
using System.Security.Principal;
using Microsoft.Web.WebView2.WinForms;
using System.Runtime.Serialization.Json;

namespace ValroLor {
    public sealed class FairCatalogEntry {
        public FairEdition Edition;
        /// <summary>
        /// Every string field starts non-null, so a freshly built entry needs no null checks.
        /// </summary>
        public string Availability = "unverified";
        public string OfficialSearchUrl = "";
        public string TermsUrl = "";
        public string Note = "";
        public string VerifiedUtc = "";
    }

    public sealed class FairCatalogState {
        internal bool RecoveredFromBackup;
        public string LastAttemptUtc = "";
        public string LastCheckedUtc = "";
        public string LastSuccessUtc = "";
        public string NextCheckUtc = "";
        public string LastError = "";
        public string Status = "never_checked";
        public string FeedVersion = "";
        public string FeedGeneratedUtc = "";
        public string Summary = "";
        /// <summary>
        /// A new state counts as stale and never checked until these fields are set otherwise.
        /// </summary>
        public bool IsStale = true;
        public List<FairCatalogEntry> Entries = new List<FairCatalogEntry>();
        /// <summary>
        /// These are internal, so the raw feed text and its hash are hidden from code outside this
        /// assembly.
        /// </summary>
        internal string RawFeed = "";
        internal string FeedHash = "";
    }
}
