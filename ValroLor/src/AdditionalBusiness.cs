/*
 * Plain data holders for a sales and stock analytics report: access switches, a query filter,
 * report totals with lists of sales, products, trend points and stock rows, and warnings. None of
 * these types runs any logic except the two Margin properties. Those divide known profit by known
 * revenue and return null rather than dividing by zero.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Windows.Forms;

namespace ValroLor
{
	// -------------------------------------------------------------------
	// Business analytics data -- sales, margin, top products and stock.
	// Margin percentages use known profit only.
	// -------------------------------------------------------------------
	public sealed class BusinessAnalyticsAccess
	{
		/// <summary>
		/// Every flag defaults to false, so a newly created instance enables none of these
		/// sections.
		/// </summary>
		public bool Sales;
		public bool Stock;
		public bool Customers;
		public bool Audit;
		public bool Purchasing;
		public bool Warehouses;
		public bool Currencies;
		public bool Export;
	}

	public sealed class BusinessAnalyticsFilter
	{
		/// <summary>
		/// From and To default to DateTime.MinValue until set.
		/// </summary>
		public DateTime From;
		public DateTime To;
		public string WarehouseId = "";
		public string Currency = "";
		public bool BaseView;
		/// <summary>
		/// Ranking starts as "revenue" and InactiveDays as 90 when the caller leaves them
		/// unchanged.
		/// </summary>
		public string Ranking = "revenue";
		public int InactiveDays = 90;
	}

	public sealed class BusinessAnalyticsReport
	{
		public decimal Revenue;
		public decimal Quantity;
		public decimal KnownProfit;
		public decimal KnownRevenue;
		public int KnownLines;
		public int UnknownLines;
		public int ExcludedDocuments;
		public decimal StockQuantity;
		/// <summary>
		/// Nullable, so an absent total stays distinct from a total of zero.
		/// </summary>
		public decimal? StockValue;
		public decimal? PurchaseValue;
		public int UnverifiedStockItems;
		public decimal? Margin
		{
			// Null when KnownRevenue is zero or negative; otherwise a percentage, e.g. KnownProfit
			// 25 over KnownRevenue 200 gives 12.5.
			get { return KnownRevenue > 0 ? KnownProfit / KnownRevenue * 100m : (decimal?)null; }
		}
		public string Currency = "";
		public string StockCurrency = "";
		/// <summary>
		/// Keyed by document: Add throws on a repeated key, while the indexer overwrites the
		/// earlier reason.
		/// </summary>
		public readonly Dictionary<ImsDoc, string> Excluded = new Dictionary<ImsDoc, string>();
		public readonly List<BusinessAnalyticsSale> Sales = new List<BusinessAnalyticsSale>();
		public readonly List<BusinessAnalyticsProduct> Products = new List<BusinessAnalyticsProduct>();
		public readonly List<BusinessAnalyticsTrend> Trend = new List<BusinessAnalyticsTrend>();
		public readonly List<BusinessAnalyticsStock> Stock = new List<BusinessAnalyticsStock>();
		public readonly List<string> Warnings = new List<string>();
	}

	public sealed class BusinessAnalyticsSale
	{
		public ImsDoc Document;
		public ImsLine Line;
		public DateTime Date;
		public bool Cancellation;
		public decimal Revenue;
		public decimal Quantity;
		/// <summary>
		/// Nullable per line, so a sale without a profit figure can be told apart from one with
		/// zero profit.
		/// </summary>
		public decimal? Profit;
		public string Currency = "";
		public string Brand = "";
		public string Identity = "";
	}

	public sealed class BusinessAnalyticsProduct
	{
		public int ItemId;
		public decimal Revenue;
		public decimal Quantity;
		public decimal KnownProfit;
		public decimal KnownRevenue;
		public int KnownLines;
		public int UnknownLines;
		public decimal? Margin
		{
			// Same formula as the report margin, applied to this product's known figures only;
			// null when KnownRevenue is not positive.
			get { return KnownRevenue > 0 ? KnownProfit / KnownRevenue * 100m : (decimal?)null; }
		}
		public string Identity = "";
		public string Brand = "";
		public string Number = "";
		public string Name = "";
	}

	public sealed class BusinessAnalyticsTrend
	{
		public DateTime Date;
		public decimal Revenue;
		public decimal Quantity;
	}

	public sealed class BusinessAnalyticsStock
	{
		public ImsItem Item;
		public decimal Quantity;
		public decimal CompanyQuantity;
		public decimal Value;
		public decimal TargetGap;
		public DateTime? LastSale;
		public bool EnoughHistory;
		public int Days;
	}

}
