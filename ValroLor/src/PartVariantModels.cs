/*
 * Plain data holders for part-variant lookups, with public fields and no methods. A
 * PartVariantResult gathers PartVariantMatch entries, open PartVariantResearch questions and
 * warning strings. Each match wraps a PartVariantRecord with its attributes, plus the differences
 * and relations that tie it to the selected part. PartVariantEvidence carries source, rights and
 * scope details and hangs off attributes, records, relations and differences. Every list field
 * starts empty, so callers can add items without a null check.
 */
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Imaging;

namespace ValroLor
{
    public sealed class PartVariantEvidence
    {
        /// <summary>
        /// Each item is free text, and nothing here checks its format.
        /// </summary>
        public string SourceId, Title, Publisher, Url, File, Page, Snippet, Status;
        public string Rights, RightsEvidence, Verified;
        public string EngineBrand, EngineModels, Component;
        /// <summary>
        /// Unlike the other fields, this flag is internal, so only code in the same assembly can
        /// set or read it.
        /// </summary>
        internal bool AssociationOnly;
    }
    public sealed class PartVariantAttribute
    {
        public string Key, Value, Unit;
        public string EngineBrand, EngineModels, Component;
        public PartVariantEvidence Evidence;
    }
    public sealed class PartVariantRecord
    {
        public string Id, Brand, Number, Name;
        public string EngineBrand, EngineModels, Component;
        public List<PartVariantAttribute> Attributes = new List<PartVariantAttribute>();
        public List<PartVariantEvidence> Evidence = new List<PartVariantEvidence>();
    }
    public sealed class PartVariantRelation
    {
        public string FromId, ToId, Kind;
        public PartVariantEvidence Evidence;
    }
    public sealed class PartVariantDifference
    {
        /// <summary>
        /// One compared attribute. It holds the value on the selected part and on the related part,
        /// plus the evidence lists behind them.
        /// </summary>
        public string Key, SelectedValue, RelatedValue, Unit;
        public List<PartVariantEvidence> Evidence = new List<PartVariantEvidence>();
        public string Status;
    }
    public sealed class PartVariantResearch
    {
        public string Id, EngineBrand, EngineModels, Component, Brand, Number, Question, Status, SourceUrl, Result, Verified;
    }
    public sealed class PartVariantMatch
    {
        public PartVariantRecord Part;
        /// <summary>
        /// Free-text labels; nothing here limits which values may appear.
        /// </summary>
        public string Relationship, ScopeStatus;
        public List<PartVariantDifference> Differences = new List<PartVariantDifference>();
        public List<PartVariantRelation> Relations = new List<PartVariantRelation>();
    }
    public sealed class PartVariantResult
    {
        public string Family, Component;
        public List<PartVariantMatch> Matches = new List<PartVariantMatch>();
        public List<PartVariantResearch> Research = new List<PartVariantResearch>();
        public List<string> Warnings = new List<string>();
    }
}
