/*
 * Wraps a part catalog and a brand-finder session so that their queries and counts run through
 * CatalogueWait.Run with an owner control. The catalog wrapper also passes a busy callback to that
 * call. The catalog's visitor methods and the session's Catalog property call the wrapped object
 * directly instead. Both constructors unwrap an inner object that is already a wrapper of the same
 * kind, so wrappers never nest.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ValroLor {
internal sealed class ResponsiveCatalog:UnifiedPartCatalog {
 readonly UnifiedPartCatalog inner;
 readonly Control owner;
 readonly Action<bool> busy;
 internal ResponsiveCatalog(UnifiedPartCatalog inner,Control owner,Action<bool> busy)
  :base(new CatalogProjection()) {
  if(inner==null)throw new ArgumentNullException("inner");
  // Unwrapping one level is enough. A ResponsiveCatalog's inner can never be another
  // ResponsiveCatalog, because this same check ran when that wrapper was built, so wrapping twice
  // adds no second wait.
  this.inner=inner is ResponsiveCatalog ? ((ResponsiveCatalog)inner).inner : inner;
  this.owner=owner;
  this.busy=busy;
 }
 internal UnifiedPartCatalog Inner { get { return inner; } }
 /// <summary>
 /// Each waited query goes through this helper, which hands the owner, the work and the busy
 /// callback to CatalogueWait.Run and returns its result.
 /// </summary>
 T Wait<T>(Func<T> work) { return CatalogueWait.Run<T>(owner,work,busy); }
 public override int Count { get { return Wait(delegate {return inner.Count;}); } }
 public override List<string> Brands { get { return Wait(delegate {return inner.Brands;}); } }
 public override CatalogPart Get(string id) {
  return Wait(delegate {return inner.Get(id);});
 }
 public override List<CatalogPart> Search(
  string query,string brand,bool includeCandidates,int limit) {
  return Wait(delegate{return inner.Search(
   query,brand,includeCandidates,limit);});
 }
 public override List<CatalogRelation> Relations(string id) {
  return Wait(delegate {return inner.Relations(id);});
 }
 public override List<CatalogApplication> Applications(string id) {
  return Wait(delegate {return inner.Applications(id);});
 }
 public override CatalogReplacementResult ReplacementChains(
  string id,int maxDepth,int maxNodes) {
  return Wait(delegate{return inner.ReplacementChains(id,maxDepth,maxNodes);});
 }
 public override CatalogCompatibility Assess(
  string id,EngineIdentity engine) {
  return Wait(delegate {return inner.Assess(id,engine);});
 }
 /// <summary>
 /// The visitors call inner directly without Wait, so busy is never invoked for them.
 /// </summary>
 internal override void VisitPartIdentities(
  Action<string,string,string,bool> visitor) {
  inner.VisitPartIdentities(visitor);
 }
 internal override void VisitRelationIdentities(
  Action<string,string,string,bool> visitor) {
  inner.VisitRelationIdentities(visitor);
 }
 internal override void VisitMatchingPartIds(
  string query,Action<string> visitor) {
  inner.VisitMatchingPartIds(query,visitor);
 }
 internal override void VisitRawSnapshot(
  Action<CatalogPart> part,Action<CatalogRelation> relation,
  Action<CatalogApplication> application) {
  inner.VisitRawSnapshot(part,relation,application);
 }
}

internal sealed class ResponsiveBrandSession:BrandFinderSession {
 readonly BrandFinderSession inner;
 readonly Control owner;
 internal ResponsiveBrandSession(BrandFinderSession inner,Control owner) {
  if(inner==null)throw new ArgumentNullException("inner");
  // Same one-level unwrap as ResponsiveCatalog, so inner is never itself a ResponsiveBrandSession.
  this.inner=inner is ResponsiveBrandSession ?
   ((ResponsiveBrandSession)inner).inner : inner;
  this.owner=owner;
 }
 internal BrandFinderSession Inner { get { return inner; } }
 /// <summary>
 /// Unlike the catalog wrapper, no busy callback is passed here.
 /// </summary>
 T Wait<T>(Func<T> work) { return CatalogueWait.Run<T>(owner,work); }
 /// <summary>
 /// Returns inner's catalog unwrapped, so calls made on it skip this session's wait.
 /// </summary>
 public override UnifiedPartCatalog Catalog { get { return inner.Catalog; } }
 public override int ReferenceCount {
  get { return Wait(delegate {return inner.ReferenceCount;}); }
 }
 public override int ComparisonCount {
  get { return Wait(delegate {return inner.ComparisonCount;}); }
 }
 public override List<string> Scopes() {
  return Wait(delegate {return inner.Scopes();});
 }
 public override List<string> Families(string scope) {
  return Wait(delegate {return inner.Families(scope);});
 }
 public override List<string> Models(string scope,string family) {
  return Wait(delegate {return inner.Models(scope,family);});
 }
 public override List<CatalogPart> Search(
  string query,string scope,string family,
  bool includeCandidates,int limit) {
  return Wait(delegate{return inner.Search(query,scope,family,
   includeCandidates,limit);});
 }
 public override List<CatalogPart> ApplicationParts(
  string scope,string family,string model,
  bool includeCandidates,int limit) {
  return Wait(delegate{return inner.ApplicationParts(scope,family,model,
   includeCandidates,limit);});
 }
}
}
