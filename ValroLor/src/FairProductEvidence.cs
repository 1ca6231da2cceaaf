namespace ValroLor {
    // One product statement for an exhibitor: a curated category, the product text and an optional
    // part reference, with the page it was seen on.
    public class FairProductEvidence {
        public string CategoryId = "";       // curated FairProducts category id, "" when none
        public string Product = "";
        public string PartReference = "";
        public string Scope = "";            // fair_directory|company_website
        public string EvidenceUrl = "";      // page where this was seen
        public string EvidenceText = "";     // exact matched text (capped)
        public string VerifiedUtc = "";
        public FairProductEvidence() { }
    }
}
