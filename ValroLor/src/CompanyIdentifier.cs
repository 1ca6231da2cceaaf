namespace ValroLor
{
    /// <summary>
    /// One company registration number (for example NIF, VAT or EIN): Visible ones print on
    /// documents, Required ones must hold a value before the profile is saved.
    /// </summary>
    public sealed class CompanyIdentifier
    {
        public string Key = "", Label = "", Value = "";
        public bool Visible = true, Required;
    }
}
