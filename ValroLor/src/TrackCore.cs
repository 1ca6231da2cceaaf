using System;

namespace ValroLor {
    /// <summary>One issue found in a shipment.</summary>
    public class TrackIssue {
        public int Level;
        public string Text = "";
    }

    /// <summary>One container's demurrage clock.</summary>
    public class TrackClock {
        public DateTime Start;
        public bool Ended;
        public int FreeDays;
        public decimal Rate;
        /// <summary>
        /// F is a FreeTime value whose meaning is not shown here.
        /// </summary>
        public FreeTime F;
        public string Box = "", Kind = "";
    }
}
