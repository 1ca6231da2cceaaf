namespace ValroLor {
    // One supplier-role statement for an exhibitor, with the page it was seen on.
    public class FairSupplierRoleEvidence {
        public string Role = "";             // component_manufacturer|oe_supplier|authorized_distributor|aftermarket_manufacturer|reseller
        public string Scope = "";            // fair_directory|company_website
        public string EvidenceUrl = "";      // page where this was seen
        public string EvidenceText = "";     // exact matched text (capped)
        public string VerifiedUtc = "";
        public FairSupplierRoleEvidence() { }
    }
}
