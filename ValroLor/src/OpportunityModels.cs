/*
 * Plain data holders passed between the procurement sources, the Brazilian PNCP and
 * trade-statistics reports, and matching against a seller profile. String fields start as "" and
 * lists as empty instances, so code can compare with "" or add items without null checks. The
 * types hold no behaviour; every rule about their contents lives in the code that fills them.
 */
using System;
using System.Collections.Generic;
namespace ValroLor {
 /// <summary>
 /// Version identifies a saved profile revision that an assessment records in ProfileVersion.
 /// </summary>
 public sealed class OpportunityProfile{public int Version;public DateTime SavedUtc;public string Name="",Country="",Brands="",Categories="",Markets="",GenuineCapability="",OemAuthorization="",Certificates="",References="",SearchSettings="";}
 /// <summary>
 /// FeedOpen and LifecycleState are set independently by each source. Colombian feed rows, for
 /// example, have FeedOpen true but LifecycleState "review".
 /// </summary>
 public sealed class OpportunityNotice{public decimal? Value;public DateTime RetrievedUtc;public bool FeedOpen,Cancelled,Framework,DetailsComplete;public int SavedProfileVersion;public bool LotDeadlineAmbiguous,ProcedureTerminated,LifecycleNeedsReview;
  public string Id="",SourceId="",SourceUrl="",Title="",Description="",Buyer="",BuyerId="",Supplier="",SupplierId="",Country="",PublicationRaw="",UpdatedRaw="",DeadlineRaw="",DeadlineZone="",Stage="",SourceStatus="",Currency="",ValueKind="",DetailNote="",SavedRulesVersion="";
  public List<OpportunityItem> Items=new List<OpportunityItem>();public List<OpportunityDocument> Documents=new List<OpportunityDocument>();
  /// <summary>
  /// DeadlinePrecision tells how far DeadlineRaw can be trusted: "instant", "local-time", "date" or
  /// empty, as the sources shown assign it.
  /// </summary>
  public string Provider="",ProcedureId="",NoticeIdentifier="",NoticeVersion="",PreviousNoticeId="",NoticeType="",SourceLanguage="",DeadlineNote="",ChangeNoticeReference="",ChangeReason="",ProviderReviewNote="",LifecycleState="",StatusReason="",DeadlinePrecision="",SourceLicense="",SourceLicenseUrl="",SourceAttribution="",SourceCoverage="",QueryCoverage="";
  public List<string> CpvCodes=new List<string>(),LotIdentifiers=new List<string>(),ReceiptDates=new List<string>(),ReceiptTimes=new List<string>(),PreviousNoticeIds=new List<string>(),ChangedSections=new List<string>();
  public List<OpportunitySourceField> SourceFields=new List<OpportunitySourceField>();}
 public sealed class OpportunityItem{public decimal? Quantity;public bool? GenuineRequired;public string Id="",Description="",Brand="",Reference="",Category="",Unit="",SourceUrl="",Locator="",Equivalents="";}
 public sealed class OpportunityDocument{public string Id="",Title="",Url="",Type="",Text="",Locator="",Hash="",Note="";}
 /// <summary>
 /// Assessments default to the "brazil-1" rules version unless the producer overwrites it.
 /// </summary>
 public sealed class OpportunityAssessment{public bool Relevant;public int ProfileVersion;public string MatchLevel="",Activity="",Eligibility="",Explanation="";public List<OpportunityEvidenceMatch> Matches=new List<OpportunityEvidenceMatch>();public List<string> Requirements=new List<string>();public string RulesVersion="brazil-1";}
 public sealed class OpportunityEvidenceMatch{public string PartId="",Brand="",Reference="",Level="",Evidence="",Locator="",Fitment="";}
 /// <summary>
 /// Defaults allow up to 3 pages of 50 rows, 150 notices per query.
 /// </summary>
 public sealed class PncpQuery{public bool Historical;public DateTime From,To;public string State="";public int MaxPages=3;public int PageSize=50;}
 public sealed class PncpReport{public int PagesRead,TotalPages,Requests;public bool Limited;public DateTime CheckedUtc;public List<OpportunityNotice> Notices=new List<OpportunityNotice>();public string Summary="";}
 public sealed class ComexQuery{public int Year,FromMonth,ToMonth;public string NcmPrefix="",PartnerCode="";}
 public sealed class ComexObservation{public int Year,Month;public decimal Quantity,NetKg,FobUsd,FreightUsd,InsuranceUsd;public string Ncm="",UnitCode="",PartnerCode="",SourceUrl="",Revision="";}
 /// <summary>
 /// UnverifiedLocalSource is a fixed label for data loaded from a local CSV whose origin was not
 /// confirmed.
 /// </summary>
 public sealed class ComexReport{public const string UnverifiedLocalSource="local CSV; origin unverified";public long RowsRead,RowsMatched;public int Year,FromMonth,ToMonth;public bool ScopeComplete;public DateTime RetrievedUtc;public List<ComexObservation> Observations=new List<ComexObservation>();public string Summary="",SourceUrl="",Revision="",NcmPrefix="",PartnerCode="";}
}
