/*
 * Plain result holders for a contact search: verified flag, summary, checked URLs and findings
 * with source and evidence; strings default empty.
 */
using System.Collections.Generic;

namespace ValroLor {
public sealed class FairContactFinding {
public bool OwnDomain;
public string Kind = "";
public string Value = "";
public string SourceUrl = "";
public string Evidence = "";
}

public sealed class FairContactResult {
public bool IdentityVerified;
public string Summary = "";
public List<FairContactFinding> Contacts = new List<FairContactFinding>();
public List<string> CheckedUrls = new List<string>();
}
}
