namespace ValroLor
{
    /// <summary>
    /// One row of aliases.tsv: another printed form of a stored Volvo original, with its evidence note.
    /// </summary>
    public sealed class VolvoAlias
    {
        public string Brand;
        public string Number;
        public string Alias;
        public string SourceId;
        public string Page;
        public string Note;
        internal VolvoAlias Copy() { return (VolvoAlias)MemberwiseClone(); }
    }
}
