/*
 * Builds and caches prepared part catalogues and brand finder sessions, and fetches an online
 * exchange rate for the open purchase order. Catalogue preparation holds preparedCatalogueGate for
 * the whole build and takes preparedStateGate only to read or publish cached results. It reads a
 * source stamp before building and again after, retrying up to three times if the sources changed,
 * and every preparing call ends in FinishPreparedWork. Rate fetching snapshots form values and a
 * generation counter into a PurchaseRateRequest. Any relevant edit, access change or form close
 * bumps the counter, so a quote that arrives after a change is refused rather than applied.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;
using System.Xml.Serialization;
namespace ValroLor {
 public partial class MainForm : Form {
  /// <summary>
  /// Edits to currency, rate, source or either date both invalidate any pending rate request and
  /// recompute whether the online rate button is enabled; access changes only invalidate.
  /// </summary>
  void InitializePurchaseOnlineRate() {
   EventHandler invalidate = delegate {
    InvalidatePurchaseRate();
    PurchaseEnableOnlineRate();
   };
   foreach (TextBox control in new [] { poCurrency, poFx, poFxSource })
    control.TextChanged += invalidate;
   poDate.ValueChanged += invalidate;
   poFxDate.ValueChanged += invalidate;
   EventHandler access = delegate { InvalidatePurchaseRate(); };
   PlanAccess.Changed += access;
   EmployeeAccess.Changed += access;
   // Closing the form invalidates once more, so a dialog still open sees its request as stale, and
   // detaches the access handlers from those events.
   FormClosed += delegate {
    InvalidatePurchaseRate();
    PlanAccess.Changed -= access;
    EmployeeAccess.Changed -= access;
   };
  }
  /// <summary>
  /// Returns the trial catalogue in trial mode, or null if building is not allowed there. Otherwise
  /// it combines the shared cached catalogue with the external packs and returns null when the
  /// shared entry is null.
  /// </summary>
  UnifiedPartCatalog PreparedSharedCatalogue(bool allowBuild) {
   RequireFinderRead();
   if (TrialCatalogue.IsActive) return allowBuild ? PreparedTrialCatalogue() : null;
   CatalogueCacheSources.Guard();
   lock(preparedCatalogueGate) try {
    Func<Data,UnifiedPartCatalog> factory = null;
    CatalogueCacheSources.Guard();
    CatalogueCacheManager manager = CatalogueManager();
    CompositePartCatalog result;
    for (int retry = 0; retry < 3; retry++) {
     string stamp = SharedCatalogueStamp();
     // The factory is created once and reused across retries; when it runs it also requests the
     // deutz and volvo entries before combining the loaded data with both brand catalogues.
     PersistentPartCatalog legacy = manager.Get("shared", data, dataFile, factory ?? (factory = delegate (Data loaded) {
     manager.Get("deutz", data, dataFile, delegate { return UnifiedPartAdapters.CreateCatalog(null, DeutzCatalog.Load(DeutzCatalog.DefaultDirectory, true), null); });
     manager.Get("volvo", data, dataFile, delegate { return UnifiedPartAdapters.CreateCatalog(null, null, VolvoCatalog.Load(VolvoCatalog.DefaultDirectory, true)); });
     return UnifiedPartAdapters.CreateCatalog(loaded,
      DeutzCatalog.Load(DeutzCatalog.DefaultDirectory, true),
      VolvoCatalog.Load(VolvoCatalog.DefaultDirectory, true));
    }), allowBuild);
    if (legacy == null) return null;
    // The brand entries are requested again with allowBuild because the factory does not run when
    // the shared entry comes from cache; the results are not used here.
    manager.Get("deutz", data, dataFile, delegate { return UnifiedPartAdapters.CreateCatalog(null, DeutzCatalog.Load(DeutzCatalog.DefaultDirectory, true), null); }, allowBuild);
    manager.Get("volvo", data, dataFile, delegate { return UnifiedPartAdapters.CreateCatalog(null, null, VolvoCatalog.Load(VolvoCatalog.DefaultDirectory, true)); }, allowBuild);
    string externalKey = CatalogueCacheSources.CaptureExternalKey();
    string compositeKey = legacy.SourceKey + "|" + externalKey;
    // The key joins both sources, e.g. SourceKey "A" and external key "B" give "A|B"; a cached
    // composite is still rebuilt if it wraps a different legacy instance.
    if (!preparedComposites.TryGetValue(compositeKey, out result) || !ReferenceEquals(result.Legacy, legacy)) {
     PreparedPacks packs = GetPreparedPacks(externalKey);
     result = new CompositePartCatalog(legacy, packs.Cat, packs.Bosch, packs.Perkins, packs.Hyundai).WithClaims(packs.Claims);
     preparedComposites[compositeKey] = result;
    }
    // If the stamp moved during the build, the loop retries; three mismatches in a row end in the
    // IOException below.
    if (stamp == SharedCatalogueStamp()) {
     CatalogueCacheSources.Guard();
     lock(preparedStateGate) {
      activePreparedCatalogue = result;
      activePreparedStamp = stamp;
     }
     return result;
    }
   }
   throw new IOException("Catalogue sources changed while the search was opening. Try again after the import finishes.");
   }
   finally {
    // Runs on every exit, including the early null returns and exceptions.
    FinishPreparedWork();
   }
  }
  ManufacturerCandidateSession BuildPreparedManufacturerSession() {
   return PreparedManufacturerSession(true);
  }
  /// <summary>
  /// Sessions are cached per catalogue instance, so a rebuilt composite gets a fresh session. The
  /// nested lock on the same gate inside PreparedSharedCatalogue is reentrant for this thread.
  /// </summary>
  ManufacturerCandidateSession PreparedManufacturerSession(bool allowBuild) {
   lock(preparedCatalogueGate) try {
    UnifiedPartCatalog catalog = PreparedSharedCatalogue(allowBuild);
    if (catalog == null) return null;
    ManufacturerCandidateSession session;
    bool found;
    // Only the dictionary access takes preparedStateGate, so TryPreparedManufacturerSession can
    // read without waiting for a build.
    lock(preparedStateGate) found = preparedManufacturerSessions.TryGetValue(catalog, out session);
    if (!found) {
     session = ManufacturerCandidateSession.Create(catalog);
     lock(preparedStateGate) preparedManufacturerSessions[catalog] = session;
    }
    RequireFinderRead();
    return session;
   }
   finally {
    FinishPreparedWork();
   }
  }
  /// <summary>
  /// Never builds: it succeeds only if a prepared catalogue exists and a session was already
  /// created for that exact instance.
  /// </summary>
  bool TryPreparedManufacturerSession(out ManufacturerCandidateSession session) {
   session = null;
   UnifiedPartCatalog catalog;
   if (!TryPreparedCatalogue(out catalog)) return false;
   bool found;
   lock(preparedStateGate) {
    RequireFinderRead();
    found = preparedManufacturerSessions.TryGetValue(catalog, out session);
   }
   return found;
  }
  /// <summary>
  /// Trial mode never uses the brand cache. A cached session counts only while its stamp equals the
  /// current brand stamp, and the brand is normalised, e.g. " deutz " becomes "DEUTZ".
  /// </summary>
  bool TryPreparedBrandSession(string brand, out BrandFinderSession result) {
   RequireFinderRead();
   result = null;
   if (TrialCatalogue.IsActive) return false;
   string root = brand.Trim().ToUpperInvariant();
   lock(preparedStateGate) {
    PreparedBrand cached;
    if (preparedBrands.TryGetValue(root, out cached) && cached.Stamp == BrandCatalogueStamp(root)) {
     result = cached.Session; return true;
    }
    return false;
   }
  }
  BrandFinderSession BuildPreparedBrandSession(string brand) { return PreparedBrandSession(brand, true); }
  BrandFinderSession PreparedBrandSession(string brand, bool allowBuild) {
   CatalogueCacheSources.Guard();
   string root = brand.Trim().ToUpperInvariant();
   lock(preparedCatalogueGate) try {
    CatalogueCacheSources.Guard();
    CatalogueCacheManager cacheManager = CatalogueManager();
    for (int retry = 0; retry < 3; retry++) {
    string stamp = BrandCatalogueStamp(root);
    lock(preparedStateGate) {
     PreparedBrand cached;
     if (preparedBrands.TryGetValue(root, out cached) && cached.Stamp == stamp) { CatalogueCacheSources.Guard(); return cached.Session; }
    }
    BrandFinderSession result;
    // DEUTZ and VOLVO come from their own cache entries, BOSCH wraps the shared composite, and the
    // remaining brands come from the packs for the current external key.
    if (root == "DEUTZ" || root == "VOLVO") {
     string kind = root == "DEUTZ" ? "deutz" : "volvo";
     PersistentPartCatalog brandCatalog = cacheManager.Get(kind, data, dataFile, delegate {
     return root == "DEUTZ"
      ? UnifiedPartAdapters.CreateCatalog(null, DeutzCatalog.Load(DeutzCatalog.DefaultDirectory, true), null)
      : UnifiedPartAdapters.CreateCatalog(null, null, VolvoCatalog.Load(VolvoCatalog.DefaultDirectory, true));
     },allowBuild);
     // Null here means the entry was not available and building was not allowed.
     if (brandCatalog == null) return null;
     result = new CachedBrandFinderSession(brandCatalog, root);
    } else if (root == "BOSCH") {
     UnifiedPartCatalog catalog = PreparedSharedCatalogue(allowBuild);
     if (catalog == null) return null;
     result = new BoschFinderSession((CompositePartCatalog)catalog);
    } else {
     PreparedPacks packs = GetPreparedPacks(CatalogueCacheSources.CaptureExternalKey());
     result = root == "HYUNDAI" ? (BrandFinderSession)new HyundaiFinderSession(packs.Hyundai, packs.Claims)
      : root == "PERKINS" ? new PerkinsFinderSession(packs.Perkins)
      : root == "CATERPILLAR" ? new CaterpillarFinderSession(packs.Cat) : null;
     // Any brand other than the six named ones is rejected.
     if (result == null) throw new ArgumentException("Select a supported catalogue brand.", "brand");
    }
    // The session is cached and returned only if the brand stamp did not change while it was
    // built; otherwise the loop retries.
    if (stamp == BrandCatalogueStamp(root)) {
     CatalogueCacheSources.Guard();
     lock(preparedStateGate) preparedBrands[root] = new PreparedBrand { Session = result, Stamp = stamp };
     return result;
    }
    }
    throw new IOException("Catalogue sources changed while the search was opening. Try again after the import finishes.");
   }
   finally {
    FinishPreparedWork();
   }
  }
  /// <summary>
  /// Atomic, so requests snapshotted on other threads compare against a consistent count.
  /// </summary>
  void InvalidatePurchaseRate() { Interlocked.Increment(ref purchaseRateGeneration); }
  /// <summary>
  /// Requires a live form, a writable store, purchasing.read access and a draft, unarchived order
  /// without pending receipts.
  /// </summary>
  bool PurchaseOnlineRateAllowed() {
   return !IsDisposed && !Disposing && poStore != null && poStore.CanWrite && EmployeeAccess.Has("purchasing.read") &&
    poCurrent != null && poCurrent.Status == "draft" && !poCurrent.Archived && !poCurrent.HasPendingReceipts;
  }
  void PurchaseEnableOnlineRate() {
   if (poOnlineRate == null) return;
   poOnlineRate.AccessibleName = PurchaseText.T("poOnlineRate");
   // Both currencies must canonicalise to exactly three capital letters, such as "EUR".
   poOnlineRate.Enabled = PurchaseOnlineRateAllowed()
    && System.Text.RegularExpressions.Regex.IsMatch(PurchaseStore.CanonicalCurrency(poCurrency.Text), "^[A-Z]{3}$")
    && System.Text.RegularExpressions.Regex.IsMatch(PurchaseStore.CanonicalCurrency(poCurrent.StockCurrency), "^[A-Z]{3}$");
  }
  PurchaseRateRequest PurchaseCreateRateRequest() {
   if (!PurchaseOnlineRateAllowed()) return null;
   // CompareExchange with 0 and 0 is used as an atomic read: it returns the current generation and
   // never changes a nonzero value.
   return new PurchaseRateRequest{Order=poCurrent,Revision=poCurrent.Revision,
    Generation=Interlocked.CompareExchange(ref purchaseRateGeneration,0,0),
    Currency=PurchaseStore.CanonicalCurrency(poCurrency.Text),
    StockCurrency=PurchaseStore.CanonicalCurrency(poCurrent.StockCurrency),
    RateText=poFx.Text,SourceText=poFxSource.Text,OrderDate=poDate.Value,RateDate=poFxDate.Value};
  }
  /// <summary>
  /// A request is current only if the same order object, revision, generation and every captured
  /// field still match exactly.
  /// </summary>
  bool PurchaseRateRequestCurrent(PurchaseRateRequest request) {
   return request!=null && PurchaseOnlineRateAllowed() && ReferenceEquals(poCurrent,request.Order)
    && poCurrent.Revision==request.Revision && request.Generation==Interlocked.CompareExchange(ref purchaseRateGeneration,0,0)
    && PurchaseStore.CanonicalCurrency(poCurrency.Text)==request.Currency
    && PurchaseStore.CanonicalCurrency(poCurrent.StockCurrency)==request.StockCurrency
    && poFx.Text==request.RateText && poFxSource.Text==request.SourceText
    && poDate.Value==request.OrderDate && poFxDate.Value==request.RateDate;
  }
  bool PurchaseApplyOnlineRate(PurchaseRateRequest request,CurrencyRate quote) {
   // The quote must match the requested currency pair and its rate must lie in the range from just
   // above zero up to 1,000,000,000.
   if (!PurchaseRateRequestCurrent(request) || quote==null || quote.Currency!=request.Currency
    || quote.BaseCurrency!=request.StockCurrency || quote.Rate<=decimal.Zero || quote.Rate>new decimal(1000000000))
    return false;
   DateTime provider;
   // The provider date must be in yyyy-MM-dd form, fit the date picker's range, not be in the
   // future, and come with a non-blank source.
   if (!DateTime.TryParseExact(quote.Date,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out provider)
    || provider<poFxDate.MinDate || provider>poFxDate.MaxDate || provider>DateTime.Today
    || string.IsNullOrWhiteSpace(quote.Source)) return false;
   // poFilling is raised during the writes and restored to its earlier value afterwards, even if a
   // write throws.
   bool previous=poFilling; poFilling=true;
   try {
    // The format keeps up to 28 decimals without trailing zeros, e.g. 1.2500 becomes "1.25" (or
    // "1,25" in a comma culture); a rate of exactly three decimals keeps a fourth, e.g. "1.0850",
    // which ImsStore.ParseNumber would otherwise refuse as a possible thousands separator.
    poFx.Text=quote.Rate.ToString(decimal.Round(quote.Rate,3)==quote.Rate&&decimal.Round(quote.Rate,2)!=quote.Rate
     ?"0.0000":"0.############################",CultureInfo.CurrentCulture);
    poFxDate.Value=provider; poFxSource.Text=quote.Source;
   } finally { poFilling=previous; }
   // The order is marked as changed and the rate label is refreshed only after all three fields
   // are written.
   poDirty=true; PurchaseRateLabel(); return true;
  }
  /// <summary>
  /// The dialog receives a callback so it can check whether the snapshot still holds. If the user
  /// accepts but the apply is refused because the form changed or the quote failed validation, a
  /// warning is shown.
  /// </summary>
  void PurchaseFetchOnlineRate() {
   PurchaseRateRequest request=PurchaseCreateRateRequest();
   if (request==null) return;
   string currency=request.Currency;
   string stock=request.StockCurrency;
   using(PurchaseOnlineRateForm dialog=new PurchaseOnlineRateForm(
    currency,stock,delegate { return PurchaseRateRequestCurrent(request); },Font)) {
    if (dialog.ShowDialog(this)==DialogResult.OK
     && !PurchaseApplyOnlineRate(request,dialog.Result))
     Warn(PurchaseText.T("poErrChanged"));
   }
  }
  /// <summary>
  /// Any exception from the action is shown as a warning and the current order is reloaded, so the
  /// form does not keep a half-applied state.
  /// </summary>
  Button PurchaseButton(string key,Action action) {
   Button b=new Button{Text=PurchaseText.T(key),Tag=key,AutoSize=true,Height=25,MinimumSize=new Size(68,25),Margin=new Padding(0,0,5,0),FlatStyle=FlatStyle.System};
   b.Click+=delegate { try { action(); } catch(Exception e) { Warn(e.Message); PurchaseRefreshCurrent(); } };
   return b;
  }
 }
}
