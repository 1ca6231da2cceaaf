/*
 * Public data holders for a stored future order. A record holds the customer and source-document
 * details, a status, the requested lines, an event log and a list of revisioned plans, whose
 * allocation lines are IncomingOrderAllocation values. Every string field starts as an empty
 * string and every list starts as a new list, so readers can use them without null checks.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ValroLor;

public sealed class FutureOrderLine
{
    public string SourceLineId = "", Brand = "", Reference = "", Description = "", Unit = "";
    /// <summary>
    /// Page is zero-based, and the default of -1 means the page is unknown; the form shows it as
    /// "unknown" and otherwise shows Page + 1.
    /// </summary>
    public int ItemId, Row, Page = -1; public decimal Requested, AvailableAtCreation, ShortageAtCreation, Cancelled;
    public string OriginalText = "", Sheet = "", CatalogId = "", ResolutionState = "", SourcePriceText = "";
    public string SourceCurrency = "", QuantityText = "";
}

public sealed class FutureOrderPlan
{
    public int Revision;
    public string AllocationId = "", Hash = "", DocumentHash = "", CreatedUtc = "", DraftJson = "";
    public List<IncomingOrderAllocation> Lines = new();
}

public sealed class FutureOrderRecord
{
    public int Revision, CustomerId;
    public string RequestId = "", OperationId = "", PayloadHash = "", CreatedUtc = "", UpdatedUtc = "", CreatedBy = "";
    /// <summary>
    /// Status starts as "open". The form also checks for "cancelled", and only "open" requests can
    /// be cancelled from the form.
    /// </summary>
    public string Status = "open", Company = "", Address = "", SourceDocumentNo = "", SourceDocumentDate = "";
    public string SourceFileName = "", SourceSha256 = "", SourcePath = "", WarehouseId = "main", Currency = "";
    public string CancelReason = "", CancelledUtc = "";
    public List<FutureOrderLine> Lines = new();
    public List<FutureOrderPlan> Plans = new();
    public List<string> Events = new();
}
