/*
 * Plain data model for shipment tracking and landed-cost receiving, kept as public fields so
 * XmlSerializer can write and read them. ShipTracking gathers one shipment's boxes, milestones,
 * vessel-ETA history and events, and LandedReceiptLedger gathers its cost lines, receipts and cost
 * adjustments. String fields start as empty strings, so a newly built object has no null text.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ValroLor
{
    public class FxRate
    {
        public decimal Rate;
        public string From = "", To = "", Date = "", Source = "";
    }

    public class TaxActual
    {
        public string Code = "";
        public decimal Amount;
    }

    public class ShipTracking
    {
        public string Carrier = "", CarrierBasis = "", MasterBl = "", HouseBl = "", Booking = "", Awb = "", Forwarder = "", Pol = "", Pod = "", Vessel = "", VesselImo = "", Voyage = "";
        public List<TrackedBox> Boxes = new List<TrackedBox>();
        public List<Milestone> Milestones = new List<Milestone>(); // planned ETA/ETD/ATA/ATD with sources + edit-lock
        public List<EtaChange> EtaLog = new List<EtaChange>(); // vessel-ETA change history
        public List<TrackEvent> Events = new List<TrackEvent>(); // normalized carrier/provider events
        public int DemurrageDays = -1, DetentionDays = -1, StorageDays = -1; // per-shipment overrides; -1 = use app setting
        public decimal DemurrageRate, DetentionRate, StorageRate; // per-shipment override charges per extra day per box
        public bool FirstDayCounts = true; // do free days count the release day?
        public string RateCurrency = "";
        public string FreeTimeSource = "";
        public bool CombinedDnD;
        public bool Auto, Closed;
        public string LastRefresh = "", LastResult = "", RefreshedBy = "", Changed = "";
        public string DischargeCountry = ""; // ISO 3166-1 alpha-2
        public LocationSnapshot LoadingLocation = new LocationSnapshot();
        public LocationSnapshot DischargeLocation = new LocationSnapshot();
        /// <summary>
        /// XmlAnyElement collects XML elements that match no field here when the object is read,
        /// and writes them back when it is saved.
        /// </summary>
        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Extra;
    }

    public class TrackedBox
    {
        public string Number = "", SizeType = "", Seal = "", Notes = "";
        public bool CheckAccepted;
        /// <summary>
        /// Same catch-all as ShipTracking.Extra, applied to each box.
        /// </summary>
        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Extra;
    }

    public class EtaChange
    {
        public string Seen = "", Eta = "", Source = "";
    }

    // One planned/actual point on our order timeline.
    public class Milestone
    {
        /// <summary>
        /// A new milestone has Source "manual" until code sets another value; ApiPlanned and
        /// ApiActual are separate fields from Planned and Actual, so both values can be stored
        /// together.
        /// </summary>
        public string Code = "", Planned = "", Actual = "", Place = "", Box = "", Source = "manual", Note = "", ApiPlanned = "", ApiActual = "";
        public bool Edited;
    }

    // A provider-neutral shipment event.
    public class TrackEvent
    {
        public string Id = "", Kind = "", Code = "", Classifier = "", When = "", Created = "", Locode = "", Facility = "";
        public string Vessel = "", Imo = "", Voyage = "", Box = "", Empty = "", DocType = "", Mode = "", MappedTo = "";
        /// <summary>
        /// WhenUtc is left out of the XML, so after loading it keeps its default value until code
        /// sets it, for example from When.
        /// </summary>
        [XmlIgnore]
        public DateTimeOffset WhenUtc;
        /// <summary>
        /// MatchingDocuments is ignored by the serializer, so it is never saved and starts as an
        /// empty list after each load.
        /// </summary>
        [XmlIgnore]
        internal List<string> MatchingDocuments = new List<string>();
    }
    public sealed class LandedReceiveLine
    {
        public string ShipmentLineId = "", DamageDisposition = "";
        public decimal Accepted, Damaged, Missing;
        public int ItemId;
        public decimal UnitCost;
    }
    public sealed class LandedReceipt
    {
        /// <summary>
        /// New receipts start in warehouse "main" with State "pending" unless these are
        /// overwritten.
        /// </summary>
        public string Id = "", Date = "", Reference = "", WarehouseId = "main", State = "pending";
        public string CreatedUtc = "", PostedUtc = "";
        public List<LandedReceiveLine> Lines = new List<LandedReceiveLine>();
    }
    public sealed class LandedCostAdjustmentLine
    {
        public string ShipmentLineId = "";
        public int ItemId;
        /// <summary>
        /// Amount, InventoryAmount and ExpenseAmount are three separate stored values; nothing in
        /// this class ties them together.
        /// </summary>
        public decimal Amount, InventoryAmount, ExpenseAmount;
    }
    public sealed class LandedCostAdjustment
    {
        public string Id = "", Date = "", Reference = "", Reason = "", SplitBasis = "", State = "pending";
        public string CreatedUtc = "", PostedUtc = "", Actor = "";
        public bool SplitConfirmed;
        public List<LandedCostAdjustmentLine> Lines = new List<LandedCostAdjustmentLine>();
    }
    public sealed class LandedReceiptCost
    {
        public string ShipmentLineId = "", Number = "", Brand = "", Name = "";
        public int ItemId;
        public decimal Ordered, UnitCost;
    }
    public sealed class LandedReceiptLedger
    {
        /// <summary>
        /// XmlSerializer builds the object first and then applies the XML, so a ledger read without
        /// a Version element keeps the value 1.
        /// </summary>
        public int Version = 1;
        /// <summary>
        /// The shipment and profile snapshots are held as XML text inside string fields, so when
        /// saved they are escaped as text content, not nested as elements.
        /// </summary>
        public string ShipmentId = "", Supplier = "", Currency = "", SourceHash = "", ShipmentSnapshotXml = "", ProfileSnapshotXml = "";
        public string Status = "partial";
        public string CostStatus = "provisional", CostConfirmationSource = "", CostConfirmationDate = "";
        public List<LandedReceiptCost> Costs = new List<LandedReceiptCost>();
        public List<LandedReceipt> Receipts = new List<LandedReceipt>();
        public List<LandedCostAdjustment> Adjustments = new List<LandedCostAdjustment>();
    }
}
