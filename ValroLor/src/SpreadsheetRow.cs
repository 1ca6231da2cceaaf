using System;
using System.Linq;

namespace ValroLor {
	/// <summary>
	/// One data row of a spreadsheet import plan (SpreadsheetPlan): where it stands in the sheet,
	/// what it matched and what the import will do with it. The status is a SpreadsheetWords key.
	/// </summary>
	internal sealed class SpreadsheetRow {
		// The statuses that import something, and the ones that leave the row alone without
		// calling it wrong; every other status is a rejection.
		private static readonly string[] ReadyStatuses = { "addstock", "addcust", "receiveaction", "update" };
		private static readonly string[] SkippedStatuses = { "headerrow", "exists", "same", "done", "zero" };

		internal int Index;
		internal string Key = "";
		internal string Status = "";
		internal int ItemId;
		internal decimal PreviousPrice;
		internal ImsImportRow Stock;
		internal ImsCustomer Customer;

		internal bool Ready { get { return ReadyStatuses.Contains(Status); } }
		internal bool Skipped { get { return SkippedStatuses.Contains(Status); } }
	}
}
