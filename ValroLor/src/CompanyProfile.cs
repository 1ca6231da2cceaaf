using System.Collections.Generic;

namespace ValroLor
{
    /// <summary>
    /// The company identity, country, currency, language and invoice template of a workspace,
    /// stored by CompanyProfileStore under "company.profile.v1". Text fields start empty rather than
    /// null, because validation refuses null text and an empty template id goes with version 0.
    /// </summary>
    public sealed class CompanyProfile
    {
        public string Company = "", Activity = "", Address = "", Phone = "", Email = "";
        public string Capital = "", Rib = "", Bank = "", Currency = "";
        public string Country = "", Language = "", Role = "", Registration = "";
        public string TemplateId = "";
        public int TemplateVersion;
        public bool Completed, LanguageExplicit;
        public List<CompanyIdentifier> Identifiers = new List<CompanyIdentifier>();
    }
}
