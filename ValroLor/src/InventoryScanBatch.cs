using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroLor
{
    /// <summary>
    /// A queue of scanned stock rows for one warehouse of one inventory workspace, applied in one go
    /// by ImsStore.ApplyScanBatch. The operation id is fixed for the queue's life, so applying the
    /// same queue twice books its moves once.
    /// </summary>
    internal sealed class InventoryScanBatch
    {
        public readonly string WorkspaceId, WarehouseId;
        public readonly string OperationId = Guid.NewGuid().ToString("N");
        public readonly List<InventoryScanRow> Rows = new List<InventoryScanRow>();

        public InventoryScanBatch(ImsStore ims, string warehouseId)
        {
            RequireRead(ims);
            WorkspaceId = InventoryBarcode.WorkspaceId(ims);
            WarehouseId = string.IsNullOrWhiteSpace(warehouseId) ? "main" : warehouseId.Trim();
        }

        /// <summary>Scanning, labels and counts need the stock plan and read rights on a loaded workspace.</summary>
        internal static void RequireRead(ImsStore ims)
        {
            if (ims == null) throw new ArgumentNullException("ims");
            PlanAccess.Require("stock"); EmployeeAccess.Require("data.read"); EmployeeAccess.Require("stock.read");
            if (!ims.Loaded) throw new InvalidOperationException("Load inventory first.");
        }

        /// <summary>
        /// A verify count may be zero; an add or remove quantity must be above zero. Up to 12 whole
        /// digits and 6 decimal places, as for stocktake counts.
        /// </summary>
        internal static void ValidateQuantity(decimal quantity, bool verify)
        {
            if (quantity < 0 || (!verify && quantity == 0) || quantity >= 1000000000000m || decimal.Round(quantity, 6) != quantity)
                throw new ArgumentException(verify
                    ? "Enter a counted quantity of zero or more, with up to 6 decimal places."
                    : "Enter a quantity above zero, with up to 6 decimal places.");
        }

        /// <summary>Identifies the action, reason and selected rows (with their scan-time baseline).</summary>
        internal string Hash(InventoryScanAction action, string reason, List<InventoryScanRow> rows)
        {
            var payload = new Dictionary<string, object>
            {
                { "workspace", WorkspaceId }, { "warehouse", WarehouseId }, { "operation", OperationId },
                { "action", action.ToString() }, { "reason", reason ?? "" },
                { "rows", rows.Select(r => (object)new Dictionary<string, object> {
                    { "item", r.ItemId.ToString(System.Globalization.CultureInfo.InvariantCulture) }, { "code", r.Code },
                    { "quantity", StocktakeSessions.Decimal(r.Quantity) }, { "expected", StocktakeSessions.Decimal(r.Expected) },
                    { "baseline", r.BaselineMarker ?? "" } }).ToList() }
            };
            return StocktakeSessions.Hash(payload);
        }
    }
}
