namespace ValroLor
{
    // Paging record of one notice type within a SAM search. TotalPages stays null until a page of
    // the type has been read.
    public sealed class SamTypeCoverage
    {
        public string Type = "";
        public int Requests, PagesRead;
        public long TotalRecords;
        public int? TotalPages;
        public bool RequestFailed;
        public int? RemainingPages { get { return TotalPages.HasValue ? System.Math.Max(0, TotalPages.Value - PagesRead) : (int?)null; } }
    }
}
