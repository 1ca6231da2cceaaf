/*
 * Reads workspace XML record files (purchase orders in a "purchasing" folder, shipments in a
 * "shipments" folder) and flattens them into string rows for named report sections. Sections
 * builds a fixed list of views, each pairing an XPath for row nodes with space-separated field
 * paths. Header names the columns, CurrentFiles lists the matching files with size and write time,
 * and Rows loads each file, checks its root and Id, and yields one array per row node with the
 * record id first. The purchase flag picks the folder, the file name pattern and the expected root
 * element.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace ValroLor {
    internal sealed class LocalRecordXmlSource {
        private readonly bool purchase;
        private readonly string rowPath;
        private readonly string[] fields;
        /// <summary>
        /// Whole-name match: "PO-", four digits, "-", then 4 to 8 digits and ".xml", e.g.
        /// "PO-1234-56789.xml"; \A and \z stop partial matches.
        /// </summary>
        private static readonly Regex purchaseFile = new Regex(@"\APO-[0-9]{4}-[0-9]{4,8}\.xml\z", RegexOptions.CultureInvariant);
        private static readonly Regex shipmentFile = new Regex(@"\ASHP-[0-9]{4}-[0-9]{4,8}\.xml\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// The two parent-relative paths get fixed names; any other path only has its slashes
        /// replaced, so "Tracking/MasterBl" becomes "Tracking_MasterBl".
        /// </summary>
        private static string Heading(string field) {
            if (field == "../../Id") return "receipt_id";
            if (field == "../../InvoiceCurrency") return "invoice_currency";
            return field.Replace('/', '_');
        }
        /// <summary>
        /// The first column lines up with the record id that Rows puts at index 0, so a row has one
        /// more cell than there are fields.
        /// </summary>
        internal string Header { get { return "workspace_record\t" + string.Join("\t", fields.Select(Heading).ToArray()); } }
        private LocalRecordXmlSource(bool purchase, string rowPath, string fields) { this.purchase = purchase; this.rowPath = rowPath; this.fields = fields.Split(' '); }
        /// <summary>
        /// Each entry is "name|length|ticks", sorted ordinally so the order does not depend on
        /// culture.
        /// </summary>
        internal string[] CurrentFiles(string workspace) {
            string dir = Path.Combine(workspace, purchase ? "purchasing" : "shipments");
            // A folder that CheckPath reports as not found means no records, so an empty array is
            // returned; other exceptions from CheckPath propagate.
            try { LocalRecordsReader.CheckPath(dir); } catch (FileNotFoundException) { return new string[0]; } catch (DirectoryNotFoundException) { return new string[0]; }
            var pattern = purchase ? purchaseFile : shipmentFile;
            // The wildcard only narrows the listing; the regex then keeps exact names, since a
            // wildcard alone would also accept names that the regex rejects.
            return new DirectoryInfo(dir).EnumerateFiles(purchase ? "PO-*.xml" : "SHP-*.xml").Where(f => pattern.IsMatch(f.Name)).OrderBy(f => f.Name, StringComparer.Ordinal).Select(f => f.Name + "|" + f.Length + "|" + f.LastWriteTimeUtc.Ticks).ToArray();
        }
        internal IEnumerable<string[]> Rows(string workspace, string recordId) {
            string dir = Path.Combine(workspace, purchase ? "purchasing" : "shipments");
            try { LocalRecordsReader.CheckPath(dir); } catch (FileNotFoundException) { yield break; } catch (DirectoryNotFoundException) { yield break; }
            var pattern = purchase ? purchaseFile : shipmentFile;
            // A given recordId must form a valid file name by itself, so it is checked before
            // being used as the search pattern.
            if (recordId != null && !pattern.IsMatch(recordId + ".xml")) throw new InvalidDataException();
            var search = recordId == null ? (purchase ? "PO-*.xml" : "SHP-*.xml") : (recordId + ".xml");
            // With a recordId the search names a single file, so at most one file is read.
            foreach (var f in Directory.EnumerateFiles(dir, search).Where(x => pattern.IsMatch(Path.GetFileName(x))).OrderBy(x => x, StringComparer.Ordinal)) {
                LocalRecordsReader.CheckPath(f);
                // DTDs are prohibited, no resolver is set, and the reader stops past 33554432 (32
                // × 1024 × 1024) characters.
                var doc = new XmlDocument { XmlResolver = null };
                using (var stream = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 33554432 })) doc.Load(reader);
                var id = Path.GetFileNameWithoutExtension(f); var root = doc.DocumentElement;
                // The root must be the expected element with exactly one Id child whose text
                // equals the file name without ".xml"; otherwise the file name is reported in the
                // exception.
                if (root == null || root.Name != (purchase ? "PurchaseOrder" : "Shipment") || root.SelectNodes("Id").Count != 1 || root["Id"].InnerText != id) throw new InvalidDataException(Path.GetFileName(f));
                // A rowPath of "." selects the root itself, giving one row per file.
                foreach (XmlNode row in root.SelectNodes(rowPath)) {
                    var output = new List<string>(); output.Add(id);
                    foreach (var path in fields) {
                        var nodes = row.SelectNodes(path);
                        // Each field must select at most one node, and that node may not contain
                        // child elements; a field that matches nothing becomes an empty cell.
                        if (nodes.Count > 1 || (nodes.Count == 1 && nodes[0].ChildNodes.OfType<XmlElement>().Any())) throw new InvalidDataException(Path.GetFileName(f));
                        output.Add(nodes.Count == 0 ? "" : nodes[0].InnerText);
                    }
                    // Rows are yielded lazily, so an invalid file raises its exception only after
                    // rows from earlier files have been returned.
                    yield return output.ToArray();
                }
            }
        }
        /// <summary>
        /// Rows are [shipment id, Id, Type, Attachment] for each Expense; a null shipment reads
        /// every shipment file.
        /// </summary>
        internal static IEnumerable<string[]> ExpenseAttachments(string workspace, string shipment) {
            var source = new LocalRecordXmlSource(false, "Expenses/Expense", "Id Type Attachment");
            return source.Rows(workspace, shipment);
        }
        /// <summary>
        /// Only "purchasing.read" selects purchase files; "shipments.read" and "landed.read" both
        /// read shipment files.
        /// </summary>
        private static LocalRecordsReader.Section View(string name, string action, string label, string rows, string columns) { return new LocalRecordsReader.Section(name, action, label, new LocalRecordXmlSource(action == "purchasing.read", rows, columns)); }
        internal static IEnumerable<LocalRecordsReader.Section> Sections() {
            yield return View("purchase-orders", "purchasing.read", LocalRecordsReader.P("Purchase orders","Bons de commande","Órdenes de compra","Bestellungen","采购订单"), ".", "Date Status Supplier SupplierReference SupplierCountry SupplierRegistration Currency StockCurrency ExchangeRate FxDate WarehouseName Company Notes CancelReason Archived");
            yield return View("purchase-lines", "purchasing.read", LocalRecordsReader.P("Purchase order lines","Lignes de commande","Líneas de compra","Bestellpositionen","采购明细"), "Lines/PurchaseLine", "Id Brand Number Description ItemId Quantity UnitPrice");
            yield return View("purchase-receipts", "purchasing.read", LocalRecordsReader.P("Purchase receipts","Réceptions fournisseur","Recepciones de compra","Wareneingänge","采购收货"), "Receipts/PurchaseReceipt", "Id Date Reference State CreatedUtc PostedUtc WarehouseId WarehouseName");
            // From a PurchaseReceiptLine, "../../Id" climbs past Lines to the enclosing
            // PurchaseReceipt's Id, which appears under the heading receipt_id.
            yield return View("purchase-receipt-lines", "purchasing.read", LocalRecordsReader.P("Purchase receipt lines","Lignes de réception","Líneas de recepción","Wareneingangspositionen","采购收货明细"), "Receipts/PurchaseReceipt/Lines/PurchaseReceiptLine", "../../Id OrderLineId ItemId Quantity UnitCost");
            yield return View("shipments", "shipments.read", LocalRecordsReader.P("Shipments","Expéditions","Envíos","Sendungen","货运记录"), ".", "Name Status Created Modified Supplier OriginCountry OriginPlace DestCountry DestPlace Mode Tracking/Carrier Tracking/MasterBl Tracking/HouseBl Tracking/Booking Tracking/Awb Tracking/Vessel Tracking/Voyage");
            yield return View("shipment-containers", "shipments.read", LocalRecordsReader.P("Containers","Conteneurs","Contenedores","Container","集装箱"), "Tracking/Boxes/TrackedBox", "Number SizeType Seal Notes");
            yield return View("shipment-milestones", "shipments.read", LocalRecordsReader.P("Shipment milestones","Étapes d’expédition","Hitos de envío","Sendungsmeilensteine","货运节点"), "Tracking/Milestones/Milestone", "Code Box Planned Actual ApiPlanned ApiActual");
            // From Lines/ShipLine, "../../InvoiceCurrency" climbs to the Shipment root, so every
            // goods line repeats the shipment's currency.
            yield return View("landed-goods", "landed.read", LocalRecordsReader.P("Landed goods lines","Lignes de marchandises","Mercancías importadas","Warenpositionen","到岸货物明细"), "Lines/ShipLine", "../../InvoiceCurrency Id Brand Number Name Qty UnitPrice WeightKg Cbm Hs6 NationalCode DutyRate DutyConfirmed");
            yield return View("landed-expenses", "landed.read", LocalRecordsReader.P("Landed expenses","Frais d’approche","Gastos de importación","Bezugskosten","到岸费用"), "Expenses/Expense", "Id Type Description Currency Estimate Actual Payer Recoverable InSupplierInvoice Notes");
        }
    }
}
