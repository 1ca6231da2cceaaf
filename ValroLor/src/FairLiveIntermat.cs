/*
 * Refuses every live exhibitor lookup for one trade fair: the request and profile checks reject
 * all URIs, and Search checks its arguments and then always throws instead of returning a list.
 */
using System;
using System.Collections.Generic;
namespace ValroLor
{
 public static class FairLiveIntermat
 {
  public const string DirectoryUrl="https://www.intermatconstruction.com/en";
  /// <summary>
  /// Both ignore the URI and return false for any input, including null.
  /// </summary>
  public static bool AllowsRequest(Uri uri){return false;} public static bool AllowsProfile(Uri uri){return false;}
  public static string OfficialSearchUrl(FairSearchQuery query,FairEdition edition){return DirectoryUrl;}
  public static List<FairExhibitor> Search(FairLiveContext context,FairSearchQuery query,FairEdition edition)
  {
   if(context==null)throw new ArgumentNullException("context");if(query==null)throw new ArgumentNullException("query");if(edition==null)throw new ArgumentNullException("edition");
   // Only the exact 2027 edition passes, with id, year and both dates all matching; any mismatch,
   // such as year 2026, throws with code unsupported.
   if(edition.Id!="intermat-2027"||edition.Year!=2027||edition.StartDate!="2027-04-21"||edition.EndDate!="2027-04-24")throw new FairLiveUnavailableException("unsupported","This INTERMAT edition has no verified public directory-search interface. No other edition's attendance was substituted.");
   // The matching edition also throws, with code not_published, so callers must catch
   // FairLiveUnavailableException rather than expect results.
   throw new FairLiveUnavailableException("not_published","No public INTERMAT 2027 exhibitor query endpoint or hall/stand directory could be verified. Its official site links an authenticated exhibitor registration area; legacy profiles are unavailable. The ordinary homepage request also returned a Cloudflare block. Applicable written permission would additionally be needed for restricted commercial integration; permission alone cannot enable an unverified endpoint. No endpoint, stand or upcoming attendance was invented; open the official site for publication updates.");
  }
 }
}
