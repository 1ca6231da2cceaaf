/*
 * Exposes the Caterpillar catalogue through the brand finder interface with one fixed scope,
 * CATERPILLAR, and no families or models. Every member first requires the parts plan and data.read
 * permission.
 */
using System;
using System.Collections.Generic;

namespace ValroLor
{
    internal sealed class CaterpillarFinderSession : BrandFinderSession
    {
        private readonly CaterpillarCatalog catalogue;
        internal CaterpillarFinderSession(CaterpillarCatalog source){catalogue = source;}
        /// <summary>
        /// Runs at the start of every member, so permission is checked again on each call rather
        /// than once at construction.
        /// </summary>
        private static void Guard(){PlanAccess.Require("parts");EmployeeAccess.Require("data.read");}
        public override UnifiedPartCatalog Catalog { get {Guard();return catalogue;} }
        public override int ReferenceCount { get {Guard();return catalogue.Count;} }
        public override int ComparisonCount { get {Guard();return catalogue.PairCount;} }
        public override List<string> Scopes(){Guard();return new List<string>{"CATERPILLAR"};}
        public override List<string> Families(string scope){Guard();return new List<string>();}
        public override List<string> Models(string scope,string family){Guard();return new List<string>();}
        public override List<CatalogPart> Search(string query,string scope,string family,bool candidates,int limit)
        {
            // Families is always empty, so no family filter can match, and any non-blank family
            // gives an empty list. The scope argument is ignored and CATERPILLAR is always passed.
            Guard();if(!string.IsNullOrWhiteSpace(family))return new List<CatalogPart>();
            return catalogue.Search(query,"CATERPILLAR",candidates,limit);
        }
        public override List<CatalogPart> ApplicationParts(string scope,string family,string model,bool candidates,int limit)
        {
            // The limit is still checked against 1..500 before the empty result, so an
            // out-of-range limit throws here.
            Guard();if(limit<1||limit>500)throw new ArgumentOutOfRangeException("limit");
            return new List<CatalogPart>();
        }
    }
}
