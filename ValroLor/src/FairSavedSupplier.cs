/*
 * Plain data holder pairing a FairResult with four string fields that default to empty.
 */
using System.Windows.Forms;

namespace ValroLor
{
    public sealed class FairSavedSupplier
    {
        public FairResult Result;

        public string Id = "";
        public string Notes = "";
        public string CreatedUtc = "";
        public string SnapshotUtc = "";
    }
}
