/*
 * Keeps supplier quotations and the credentials that go with them for one inventory folder.
 * SupplierDeskOffers turns a quotation into a list of offer groups, one per requested line. Schema
 * 2 quotations already hold an offers array on each line, while older ones become one "legacy"
 * offer per line. SupplierDeskStore saves named JSON records under the inventory folder, with
 * private keys stripped, and keeps credentials encrypted per Windows user in a separate folder.
 * Every store operation runs under one static lock, checks license and permissions, and writes
 * through a temp file that then replaces the target.
 */
using System; using System.IO; using System.Drawing; using System.Text.RegularExpressions; using System.Collections.Generic; using System.Linq; using System.Text; using System.Security.Cryptography;
namespace ValroLor {
internal static class SupplierDeskOffers {
 private static Dictionary<string, object> O(object x){ return SupplierDeskJson.Obj(x); }
 private static string T(Dictionary<string,object> x,string k){ return SupplierDeskJson.Text(x,k); }
 internal static List<object> Groups(Dictionary<string,object> quote) {
  // An empty schemaVersion counts as the old format. For example, "3" throws here, while "" and
  // "1" both go to the ungrouped branch below.
  string v=T(quote,"schemaVersion"); if(v.Length>0&&v!="1"&&v!="2") throw new ArgumentException("Unsupported quotation schema. Update Supplier Desk to review it.");
  var r=new List<object>(); bool grouped=T(quote,"schemaVersion")=="2";
  foreach(object item in SupplierDeskJson.Arr(quote,"lines")){ var line=O(item); var offers=new List<object>();
   // Each offer is round-tripped through JSON text, so the group holds a separately decoded
   // dictionary rather than the object taken from the quote.
   if(grouped) foreach(object offer in SupplierDeskJson.Arr(line,"offers")) offers.Add(SupplierDeskJson.Decode(SupplierDeskJson.Encode(O(offer))));
   else { var o=SupplierDeskJson.Decode(SupplierDeskJson.Encode(line)); o.Remove("lineId"); o["offerId"]="legacy"; if(!o.ContainsKey("unit")) o["unit"]=""; offers.Add(o); }
   r.Add(new Dictionary<string,object>{{"lineId",T(line,"lineId")},{"offers",offers}});
  }
  return r;
 }
 internal static List<Dictionary<string,object>> Flatten(Dictionary<string,object> quote) {
  // Puts the group's lineId back onto each offer, so every flattened row names the requested line
  // it answers.
  var result=new List<Dictionary<string,object>>(); foreach(object item in Groups(quote)) { var group=O(item); foreach(object offer in SupplierDeskJson.Arr(group,"offers")) { var line=O(offer); line["lineId"]=T(group,"lineId"); result.Add(line); } }
  return result;
 }
 internal static void Validate(Dictionary<string,object> quote) {
  // Only schema 2 quotations are checked. Older quotations pass without any checks.
  if(T(quote,"schemaVersion")!="2") return; var groups=SupplierDeskJson.Arr(quote,"lines"); if(groups.Count>500) throw new ArgumentException("At most 500 requested lines are supported.");
  int total=0; var seen=new HashSet<string>(StringComparer.Ordinal);
  // total counts offers across all lines, so 63 lines of 16 offers each fail on the 63rd line
  // (1008 > 1000). A line with more than 16 offers fails before it is added to total.
  foreach(object item in groups) { var line=O(item); string id=T(line,"lineId"); if(id.Length==0||!seen.Add(id)) throw new ArgumentException("Each requested line needs a unique identity."); var offers=SupplierDeskJson.Arr(line,"offers"); if(offers.Count>16||(total+=offers.Count)>1000) throw new ArgumentException("Use at most 16 alternatives per item and 1000 per quotation."); var offerIds=new HashSet<string>(StringComparer.Ordinal);
   foreach(object raw in offers) {
    // A missing or null unitPrice is allowed, and so is an empty string. A non-empty string is
    // passed to Number only as a parse check, and its result is discarded.
    var offer=O(raw); string offerId=T(offer,"offerId"); if(offerId.Length==0||!offerIds.Add(offerId)) throw new ArgumentException("Each offer needs a unique identity within its requested item."); if(T(offer,"unit").Trim().Length==0) throw new ArgumentException("Review the unit for every offer; packs and individual pieces are different units."); if(SupplierDeskJson.Number(offer,"quantity")<=0m) throw new ArgumentException("Enter a positive offered quantity."); object price; if(offer.TryGetValue("unitPrice",out price)&&price!=null) { if(!(price is string)) throw new FormatException("Prices must be decimal strings."); if(((string)price).Length>0) SupplierDeskJson.Number((string)price); }
   }
  }
 }
 internal static bool Grouped(Dictionary<string,object> quote){ return T(quote,"schemaVersion")=="2"; }
 /// <summary>
 /// An explicit total wins. Without one, a grouped quotation asks the user to choose an offer per
 /// item, and an old-format quotation shows nothing.
 /// </summary>
 internal static string TotalLabel(Dictionary<string,object> quote){ string v=T(quote,"total"); return v.Length>0?v:(Grouped(quote)?"Select one offer per item":""); }
}
internal sealed class SupplierDeskPartPicker:ManufacturerPickerForm {
 internal SupplierDeskPartPicker(ManufacturerCandidateSession session,bool buyer,string seed,Font font,Action guard):base(session,buyer,seed,font,guard){}
}
internal sealed class SupplierDeskStore {
 /// <summary>
 /// Sync is static, so every store instance in the process waits on the same lock, and so do the
 /// static owner-credential calls.
 /// </summary>
 private static readonly object Sync=new object(); private readonly ImsStore ims; private readonly string folder; private readonly string secretFolder;
 private static readonly byte[] Entropy=Encoding.UTF8.GetBytes("ExampleMaker.SupplierDesk.Credentials.v1");
 /// <summary>
 /// Keys are matched without regard to case, so "Token" and "TOKEN" are stripped as well.
 /// </summary>
 private static readonly HashSet<string> PrivateFields=new HashSet<string>(new[]{"code","link","session","token","sessionToken","invitationCode","accessCode","privateCode","credential","credentials","authorization","ownerSecret","accessToken","secret","codeHash","sessionHash","tokenHash"},StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// The workspace id is the lowercase hex SHA-256 of the full folder path, with any trailing
 /// separator trimmed and the path upper-cased. Paths that differ only in case or a trailing
 /// separator therefore share one credential folder.
 /// </summary>
 internal SupplierDeskStore(ImsStore value) { if(value==null||string.IsNullOrWhiteSpace(value.Folder)) throw new ArgumentException("Select an inventory folder first."); ims=value; folder=Path.Combine(Path.GetFullPath(value.Folder),"SupplierDesk"); string id; using(var hash=SHA256.Create()) id=BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(value.Folder).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()))).Replace("-","").ToLowerInvariant(); secretFolder=Path.Combine(CredentialRoot,"workspaces",id); }
 internal string Folder{get{return folder;}} internal string SecretFolder{get{return secretFolder;}}
 /// <summary>
 /// A folder beside a test location is used when L returns one. Otherwise credentials go under the
 /// user's roaming AppData.
 /// </summary>
 internal static string CredentialRoot{get{return L.BesideTestFolder("SupplierDeskCredentials")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"ExampleMaker","SupplierDeskCredentials");}}
 internal static string OwnerCredentialPath{get{return Path.Combine(CredentialRoot,"owner.bin");}}
 internal static string ReadOwnerCredential() { lock(Sync) return ReadProtected(OwnerCredentialPath);}
 internal static void WriteOwnerCredential(string value) { lock(Sync) WriteProtected(OwnerCredentialPath,value,null);}
 /// <summary>
 /// In prefix mode the name may be empty or begin with "-" or "_". A record name must begin with a
 /// letter or digit. Both are limited to 96 characters.
 /// </summary>
 private static string Name(string name,bool prefix) { if(name==null || (!prefix && name.Length==0) || name.Length>96 || !Regex.IsMatch(name,prefix?"^[A-Za-z0-9_-]*$":"^[A-Za-z0-9][A-Za-z0-9_-]*$")) throw new ArgumentException("Use a short Supplier Desk record name containing letters, numbers, dash or underscore."); return name; }
 private void RequireRead() { if(!PlanAccess.IsActive) throw new UnauthorizedAccessException("An active license is required for Supplier Desk."); EmployeeAccess.Require("data.read"); if(!ims.Loaded) throw new InvalidOperationException("Load the inventory folder before using Supplier Desk."); }
 private void RequireWrite() { RequireRead(); EmployeeAccess.Require("data.write"); if(ims.ReadOnly) throw new InvalidOperationException("The inventory folder is read-only. Supplier Desk changes cannot be saved."); }
 /// <summary>
 /// Strips private keys at every nesting depth, building new dictionaries and lists. Any other
 /// value is returned as it is.
 /// </summary>
 internal static object BusinessOnly(object value) { var d=value as Dictionary<string,object>; if(d!=null){ var r=new Dictionary<string,object>(StringComparer.Ordinal); foreach(var e in d) if(!PrivateFields.Contains(e.Key)) r[e.Key]=BusinessOnly(e.Value); return r;} var l=value as List<object>; if(l!=null){ var r=new List<object>(); foreach(var e in l) r.Add(BusinessOnly(e)); return r;} return value; }
 /// <summary>
 /// Write permission is checked before encoding, again before the atomic write, and again by Atomic
 /// just before it swaps the file in.
 /// </summary>
 internal void Save(string name,Dictionary<string,object> data) { lock(Sync) { RequireWrite(); string path=Path.Combine(folder,Name(name,false)+".json"); var bytes=Encoding.UTF8.GetBytes(SupplierDeskJson.Encode(BusinessOnly(data))); RequireWrite(); Atomic(path,bytes,RequireWrite,true);} }
 /// <summary>
 /// A missing record reads as an empty dictionary. Files are capped at 2 MiB, and invalid UTF-8
 /// throws instead of being replaced.
 /// </summary>
 internal Dictionary<string,object> Load(string name) { lock(Sync) { RequireRead(); string path=Path.Combine(folder,Name(name,false)+".json"); if(!File.Exists(path)) return new Dictionary<string,object>(StringComparer.Ordinal); return SupplierDeskJson.Decode(new UTF8Encoding(false,true).GetString(ReadBounded(path,2*1024*1024))); } }
 /// <summary>
 /// Only files whose names pass the record-name rule are listed. At most 2000 are returned, sorted
 /// ordinally.
 /// </summary>
 internal List<string> List(string prefix) { lock(Sync) { RequireRead(); Name(prefix,true); if(!Directory.Exists(folder)) return new List<string>(); return Directory.GetFiles(folder,"*.json").Select(Path.GetFileNameWithoutExtension).Where(n=>n.StartsWith(prefix,StringComparison.Ordinal) && Regex.IsMatch(n,"^[A-Za-z0-9][A-Za-z0-9_-]{0,95}$")).OrderBy(n=>n,StringComparer.Ordinal).Take(2000).ToList(); } }
 internal void SaveSecret(string name,string value) { lock(Sync) { RequireWrite(); WriteProtected(Path.Combine(secretFolder,Name(name,false)+".bin"),value,RequireWrite); } }
 internal string LoadSecret(string name) { lock(Sync) { RequireRead(); return ReadProtected(Path.Combine(secretFolder,Name(name,false)+".bin")); } }
 /// <summary>
 /// A null value becomes "". Only printable ASCII from '!' to '~' is accepted, so spaces and line
 /// breaks are rejected.
 /// </summary>
 private static string Token(string value) { value=value??""; if(value.Length>8192) throw new ArgumentException("Supplier Desk credential is too long."); foreach(char c in value) if(c<33 || c>126) throw new ArgumentException("Supplier Desk credential must be one bounded access token."); return value; }
 /// <summary>
 /// Writing an empty value deletes the stored credential. The plaintext bytes are cleared once
 /// protection finishes, whether it succeeds or fails.
 /// </summary>
 private static void WriteProtected(string path,string value,Action guard) { value=Token(value); if(guard!=null) guard(); if(value.Length==0) { if(File.Exists(path)) File.Delete(path); return; } var data=Encoding.UTF8.GetBytes(value); byte[] protectedBytes; try { protectedBytes=ProtectedData.Protect(data,Entropy,DataProtectionScope.CurrentUser); } catch(CryptographicException) { throw new InvalidDataException("Windows could not protect the Supplier Desk credential for this user."); } finally { Array.Clear(data,0,data.Length); } Atomic(path,protectedBytes,guard,false); }
 /// <summary>
 /// Decryption, IO and argument errors, including a bad decoded token, all become one
 /// InvalidDataException. Any other exception is rethrown unchanged.
 /// </summary>
 private static string ReadProtected(string path) { if(!File.Exists(path)) return ""; byte[] data=null; try { data=ProtectedData.Unprotect(ReadBounded(path,32768),Entropy,DataProtectionScope.CurrentUser); return Token(new UTF8Encoding(false,true).GetString(data)); } catch(Exception ex) { if(!(ex is CryptographicException)&&!(ex is IOException)&&!(ex is ArgumentException)) throw; throw new InvalidDataException("Supplier Desk credentials cannot be opened by this Windows user. Join the enquiry again."); } finally { if(data!=null) Array.Clear(data,0,data.Length); } }
 /// <summary>
 /// Reads until the expected length, then requires end of stream, so a file that changed size
 /// during the read is rejected.
 /// </summary>
 internal static byte[] ReadBounded(string path,int maximum) { using(var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) { if(s.Length<1||s.Length>maximum) throw new InvalidDataException("Supplier Desk file is empty or too large."); var b=new byte[(int)s.Length];int off=0,r;while(off<b.Length && (r=s.Read(b,off,b.Length-off))>0) off+=r;if(off!=b.Length || s.ReadByte()!=-1) throw new InvalidDataException("Supplier Desk file could not be read consistently."); return b; } }
 /// <summary>
 /// The temp name is unique and opened with CreateNew, and it is flushed to disk before the guard
 /// runs again. File.Replace swaps it in when the target exists, optionally keeping a .bak copy.
 /// Failures to delete a leftover temp file are ignored.
 /// </summary>
 internal static void Atomic(string path,byte[] bytes,Action guard,bool keepBackup) { if(guard!=null) guard(); Directory.CreateDirectory(Path.GetDirectoryName(path)); string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; try { using(var s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { s.Write(bytes,0,bytes.Length); s.Flush(true);} if(guard!=null) guard(); if(File.Exists(path)) File.Replace(temp,path,keepBackup?path+".bak":null,true); else File.Move(temp,path);} finally { if(File.Exists(temp)) { try { File.Delete(temp);} catch(IOException) {} catch(UnauthorizedAccessException) {} } }
 }
}
}
