using System.Collections.Generic;

namespace ValroLor
{
    /// <summary>
    /// Flat copies of the catalogue records; parts are kept as evidence rows.
    /// </summary>
    public sealed class VolvoCatalogSnapshot
    {
        public List<VolvoSource> Sources = new List<VolvoSource>();
        public List<VolvoPartEvidence> Parts = new List<VolvoPartEvidence>();
        public List<VolvoRelation> Relations = new List<VolvoRelation>();
        public List<VolvoApplication> Applications = new List<VolvoApplication>();
        public List<VolvoAlias> Aliases = new List<VolvoAlias>();
    }
}
