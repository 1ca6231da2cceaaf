/*
 * Tests one notice against a query, rejecting it at the first failing check: publication date
 * range, then lifecycle state, then keyword.
 */
using System;
namespace ValroLor
{
 internal static class OpportunityAmericasFilter
 {
  internal static bool Match(OpportunityNotice n,OpportunityNationalQuery q)
  {DateTimeOffset d;string raw=n.PublicationRaw;if(DateTimeOffset.TryParse(raw,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out d)){if(d.Date<q.From.Date||d.Date>q.To.Date)return false;}
   if(!q.Historical&&(n.LifecycleState=="awarded"||n.LifecycleState=="cancelled"||n.LifecycleState=="closed"))return false;
   return string.IsNullOrWhiteSpace(q.Keywords)||(n.Title+" "+n.Description+" "+n.Buyer).IndexOf(q.Keywords.Trim(),StringComparison.OrdinalIgnoreCase)>=0;}
 }
}
