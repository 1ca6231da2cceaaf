using System.Collections.Generic;

namespace ValroLor
{
    /// <summary>
    /// What a carrier event file would do to one shipment: the tracking copy with the accepted
    /// events merged in, the counts of added, already present and rejected events, and one row per
    /// event (event, date, identifiers, result) for the review list.
    /// </summary>
    internal sealed class CarrierFilePreview
    {
        public ShipTracking Tracking;
        public int Added, Already, Rejected;
        public List<string[]> Rows = new List<string[]>();
    }
}
