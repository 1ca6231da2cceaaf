using System;

namespace ValroLor {
    /// <summary>
    /// Where one free-time clock stands on a given day: the last free day, and either the free
    /// days still left or the days already over it.
    /// </summary>
    public class FreeTime {
        public DateTime LastFree;
        public int Left, Over;
    }
}
