/*
 * Routes manufacturer-candidate queries to the Caterpillar catalogue when the brand or part
 * belongs to it, and otherwise passes them unchanged to the base session built over the legacy
 * catalogue. Catalog returns the combined reader given at construction, not the Caterpillar
 * source. Candidates builds one entry for the original part, then one for each offered part that
 * has direct source cross-references, sorted by brand and then by number key. Every public member
 * checks the parts plan and data.read permission first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroLor
{
    internal sealed class CaterpillarManufacturerSession : ManufacturerCandidateSession
    {
        private readonly CaterpillarCatalog cat; private readonly UnifiedPartCatalog combined;
        internal CaterpillarManufacturerSession(UnifiedPartCatalog legacy,CaterpillarCatalog source,UnifiedPartCatalog reader) : base(legacy){cat=source;combined=reader;}
        private static void Guard(){PlanAccess.Require("parts");EmployeeAccess.Require("data.read");}
        public override UnifiedPartCatalog Catalog { get {Guard();return combined;} }
        public override List<string> Manufacturers(string equipmentBrand,string scope,bool includeCandidates)
        {
            // Routing here depends on the selected equipment brand, while Candidates routes on
            // whether the part id is a Caterpillar original.
            Guard();if(!CaterpillarCatalog.Selected(equipmentBrand))return base.Manufacturers(equipmentBrand,scope,includeCandidates);
            return cat.Manufacturers();
        }
        public override List<CatalogPart> OriginalAnchors(string partId,string equipmentBrand)
        {
            Guard();if(!CaterpillarCatalog.Selected(equipmentBrand))return base.OriginalAnchors(partId,equipmentBrand);
            return cat.Anchors(partId);
        }
        public override List<ManufacturerCandidate> Candidates(string requestedPartId,IEnumerable<string> manufacturers,bool includeCandidates)
        {
            Guard();if(!cat.IsOriginal(requestedPartId))return base.Candidates(requestedPartId,manufacturers,includeCandidates);
            CatalogPart original=cat.Get(requestedPartId);
            // A null manufacturer list means no filter. Otherwise the names are canonicalised and
            // matched ordinally against offered.Brand.
            HashSet<string> filter=manufacturers==null?null:new HashSet<string>(manufacturers.Select(BrandCatalogRules.CanonicalBrand),StringComparer.Ordinal);
            List<ManufacturerCandidate> candidates=new List<ManufacturerCandidate>();
            // The original part gets its own entry only when CATERPILLAR passes the filter. It is
            // marked IsOriginal and is never a candidate.
            if(filter==null||filter.Contains("CATERPILLAR"))candidates.Add(new ManufacturerCandidate{Requested=original,Offered=original,IsOriginal=true,Candidate=false});
            // Relations are grouped by target id, so several assertions about the same offered
            // part produce a single entry.
            foreach(IGrouping<string,CatalogRelation> group in cat.Relations(requestedPartId).GroupBy(r=>r.ToId,StringComparer.Ordinal))
            {
                CatalogPart offered=cat.Get(group.Key);if(offered==null||(filter!=null&&!filter.Contains(offered.Brand)))continue;
                // Only source_cross_reference relations count, so a target reached only through
                // other kinds is dropped. Candidate is true only if every direct relation has no
                // evidence or evidence flagged as candidate. For example, two relations where one
                // has Evidence.Candidate false give Candidate false.
                List<CatalogRelation> direct=group.Where(r=>r.Kind=="source_cross_reference").ToList();if(direct.Count==0)continue;
                candidates.Add(new ManufacturerCandidate{Requested=original,Offered=offered,Assertions=direct,IsOriginal=false,
                    Candidate=direct.All(r=>r.Evidence==null||r.Evidence.Candidate)});
            }
            // Permission is checked again before returning, so access withdrawn while the list was
            // built still stops the result. Sorting is ordinal by brand, with ties broken by
            // number key.
            Guard();return candidates.OrderBy(c=>c.Offered.Brand,StringComparer.Ordinal).ThenBy(c=>c.Offered.NumberKey,StringComparer.Ordinal).ToList();
        }
        public override List<CatalogPart> Search(string query,string equipmentBrand,string scope,IEnumerable<string> manufacturers,bool includeCandidates,int limit)
        {
            Guard();if(!CaterpillarCatalog.Selected(equipmentBrand))return base.Search(query,equipmentBrand,scope,manufacturers,includeCandidates,limit);
            // The 1..500 limit check runs only on the Caterpillar path, after the routing
            // decision.
            if(limit<1||limit>500)throw new ArgumentOutOfRangeException("limit");
            return cat.SearchWithManufacturers(query,"CATERPILLAR",includeCandidates,limit,manufacturers);
        }
    }
}
