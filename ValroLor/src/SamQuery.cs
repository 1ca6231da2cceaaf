using System;

namespace ValroLor
{
    // One bounded SAM.gov notice search. Types are space/comma separated ptype letters; Psc and
    // Naics are exact codes. The defaults allow 3 pages of 25 per type and 6 requests in all.
    public sealed class SamQuery
    {
        public bool Historical;
        public DateTime From, To;
        public string Types = "", Title = "", State = "", Psc = "", Naics = "", Solnum = "";
        public int MaxRequests = 6, MaxPages = 3, PageSize = 25;
    }
}
