/*
 * Declares the shared contracts and enumerations that other code builds on. Three interfaces cover
 * catalog queries, brand resolution for imported part lines, and searches against national
 * opportunity sources. The enums name logistics stages, transport modes, places, parties,
 * inventory scan actions, spreadsheet modes, record scopes, mail security and failure kinds, and
 * sheet cell styles.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ValroLor
{
    public interface ICatalogReadStore
    {
        int Count { get; }
        System.Collections.Generic.List<string> Brands { get; }
        CatalogPart Get(string id);
        /// <summary>
        /// Search combines a free-text query with a brand filter, a flag for including candidates,
        /// and a result limit.
        /// </summary>
        System.Collections.Generic.List<CatalogPart> Search(string query, string brand, bool includeCandidates, int limit);
        System.Collections.Generic.List<CatalogRelation> Relations(string id);
        System.Collections.Generic.List<CatalogApplication> Applications(string id);
        /// <summary>
        /// Replacement chains are requested with both a depth limit and a node-count limit.
        /// </summary>
        CatalogReplacementResult ReplacementChains(string id, int maxDepth, int maxNodes);
        CatalogCompatibility Assess(string id, EngineIdentity engine);
    }
    public interface IMixedBrandResolver
    {
        /// <summary>
        /// The brand mode is passed together with a single brand string, so callers supply both
        /// even in mixed mode.
        /// </summary>
        ImportedPartResolution Resolve(ImportedPartLine line, ImportedBrandMode mode, string singleBrand, bool includeCandidates);
    }

    public interface IOpportunityNationalSource
    {
        string Id { get; }
        string Name { get; }
        string Country { get; }
        /// <summary>
        /// The cancellation callback is a Func&lt;bool&gt; rather than a token, and progress
        /// messages arrive as plain strings.
        /// </summary>
        OpportunityNationalReport Search(OpportunityNationalQuery query, Func<bool> cancelled, Action<string> progress);
        OpportunityNotice Refresh(OpportunityNotice notice, Func<bool> cancelled);
    }

    public enum ImportedBrandMode
    {
        Single,
        Mixed
    }

    /// <summary>
    /// Declaration order fixes the underlying values 0 through 7, from Factory to Warehouse, so
    /// reordering these members changes their numeric values.
    /// </summary>
    public enum Stage
    {
        Factory,
        OriginTransport,
        ExportPort,
        MainCarriage,
        DestPort,
        Customs,
        LocalTransport,
        Warehouse
    }

    public enum TransportMode
    {
        Sea,
        Air,
        Road,
        Rail,
        Multimodal
    }

    public enum PlaceKind
    {
        Unspecified,
        SellerPremises,
        OriginTerminal,
        DestTerminal,
        BuyerPremises
    }

    public enum Party { Seller, Buyer, Depends }

    internal enum InventoryScanAction
    {
        Verify,
        Add,
        Remove
    }

    internal enum SpreadsheetMode
    {
        Stock,
        Customers,
        Prices
    }

    internal enum SharedRecordScope
    {
        Stock,
        Sales,
        Purchases,
        Shipments
    }

    /// SSL/TLS on 465 (implicit) or STARTTLS on 587 (explicit), as each provider requires.
    public enum MailSecurity { Ssl, StartTls, None }

    /// <summary>
    /// None is declared first, so default(MailFailure) is None.
    /// </summary>
    public enum MailFailure
    {
        None,
        Network,
        Security,
        Login,
        Recipient,
        Refused,
        Size,
        Timeout,
        Cancelled,
        Setup,
        Uncertain
    }

    internal interface IFairHotelPaymentBrowser : IDisposable
    {
        System.Windows.Forms.Control Control { get; }
        void Load(string url);
    }

    public enum XStyle
    {
        Plain, Bold, Bold11, Title22, Title22Right, Title16, Head, Boxed,
        Num0, Num1, Num2, Num3, TextRed, TotalNum0, TotalNum1, TotalNum2, TotalNum3, TotalText,
        Note, Wrap, HeadFit, Fit, TextRedWrap, Title, Small
    }
}
