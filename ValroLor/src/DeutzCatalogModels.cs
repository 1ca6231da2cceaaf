/*
 * Plain data holders for a parts catalogue built from cited sources: the sources themselves,
 * per-source part evidence, cross-brand number relations and machine applications. They also
 * include coverage and import summaries, plus a snapshot that groups the four lists. The Copy
 * methods make member-wise copies of types whose fields are only strings and ints.
 */
using System;
using System.Collections.Generic;
namespace ValroLor
{
public sealed class DeutzSource
{
public string Id;
public string Title;
public string Publisher;
public string Url;
public string Published;
public string Verified;
public string Rights;
public string Evidence;
public string Scope;
public string Edition;
public string DenominatorEvidence;
public int Denominator;
internal DeutzSource Copy(){return (DeutzSource)MemberwiseClone();}
}
public sealed class DeutzPartEvidence
{
public string Number;
public string Name;
public string Category;
public string SourceId;
public string Page;
public string Status;
internal DeutzPartEvidence Copy(){return (DeutzPartEvidence)MemberwiseClone();}
}
public sealed class DeutzPart
{
public string Number;
public string Name;
public string Category;
public string Status;
/// <summary>
/// Starts as an empty list, so a new part never has a null Evidence.
/// </summary>
public List<DeutzPartEvidence> Evidence=new List<DeutzPartEvidence>();
}
public sealed class DeutzRelation
{
public string FromBrand;
public string FromNumber;
public string Relation;
public string ToBrand;
public string ToNumber;
public string SourceId;
public string Page;
public string Note;
internal DeutzRelation Copy(){return (DeutzRelation)MemberwiseClone();}
}
public sealed class DeutzApplication
{
public string Number;
public string Family;
public string Model;
public string SerialFrom;
public string SerialTo;
public string SourceId;
public string Page;
public string Note;
internal DeutzApplication Copy(){return (DeutzApplication)MemberwiseClone();}
}
public sealed class DeutzSourceCoverage
{
public string SourceId;
public string Scope;
public string Edition;
public string DenominatorEvidence;
public int References;
public int Denominator;
public double? Percent
{
get
{
// A zero or negative denominator has no meaningful share, so it reports null instead of dividing.
if(Denominator<=0)return null;
// For example, 37 references against a denominator of 150 gives 24.67.
return Math.Round(100d*References/Denominator,2);
}
}
}
public sealed class DeutzCoverage
{
public int TotalReferences;
public int TotalRelations;
public int TotalApplications;
public int TotalSources;
/// <summary>
/// Always null; no brand-wide percentage is computed.
/// </summary>
public double? BrandPercent{get{return null;}}
public List<DeutzSourceCoverage> Rows=new List<DeutzSourceCoverage>();
}
public sealed class DeutzImportReport
{
public int AddedReferences;
public int AddedEvidence;
public int AddedRelations;
public int AddedApplications;
public int AddedSources;
public string Generation;
}
public sealed class DeutzCatalogSnapshot
{
public List<DeutzSource> Sources=new List<DeutzSource>();
public List<DeutzPartEvidence> Parts=new List<DeutzPartEvidence>();
public List<DeutzRelation> Relations=new List<DeutzRelation>();
public List<DeutzApplication> Applications=new List<DeutzApplication>();
}
}
