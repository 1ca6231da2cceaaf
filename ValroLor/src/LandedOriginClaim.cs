/*
 * Data holders for customs evidence: LandedOriginClaim records one origin proof, its verification
 * and a list of line IDs, and LandedCustomsSelection records a chosen customs rule and its dates.
 */
using System.Collections.Generic;

namespace ValroLor
{
    public sealed class LandedOriginClaim
    {
        public string Id = "", Arrangement = "", OriginCountry = "";
        public string ProofType = "", Reference = "";
        public string IssueDate = "", ValidUntil = "";
        public bool Verified;
        public string VerifiedBy = "", VerifiedDate = "";
        public string Source = "";
        public List<string> LineIds = new List<string>();
    }

    public sealed class LandedCustomsSelection
    {
        public bool Dated, StandardRateCovered;
        public string Country = "", TaxDate = "";
        public string Id = "", Edition = "", Source = "";
        public string EffectiveFrom = "", EffectiveTo = "";
    }
}
