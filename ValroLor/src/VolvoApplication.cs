namespace ValroLor
{
    /// <summary>
    /// One row of applications.tsv: a published family, model and serial range a reference fits.
    /// </summary>
    public sealed class VolvoApplication
    {
        public string Brand;
        public string Number;
        public string Family;
        public string Model;
        public string SerialFrom;
        public string SerialTo;
        public string SourceId;
        public string Page;
        public string Note;
        internal VolvoApplication Copy() { return (VolvoApplication)MemberwiseClone(); }
    }
}
