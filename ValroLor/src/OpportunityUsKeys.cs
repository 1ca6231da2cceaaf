namespace ValroLor
{
    // The two US source keys as held by OpportunityUsCredentialStore; "" means no key.
    public sealed class OpportunityUsKeys
    {
        public string SamKey = "", CensusKey = "";
    }
}
