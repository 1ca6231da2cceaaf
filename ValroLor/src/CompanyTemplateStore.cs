/*
 * Keeps versioned invoice layout templates under a CompanyProfile folder in the workspace. Each
 * version lives in templates/<id>/v<n> as template.xml plus PNG logo assets, and private sample
 * files sit under references. Every path is resolved through SafePath, which confines it to that
 * root and refuses links. Save clones and validates the layout, builds the version in a pending
 * folder and moves it into place, while Load reads it back with DTDs disabled and checks its id,
 * version and assets. CompanyTemplateUi checks permissions and writability before building the
 * layout editor form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
namespace ValroLor {
 public static class CompanyTemplateStore {
  /// <summary>
  /// Byte limits: 1048576 is 1 MiB for template XML and 8388608 is 8 MiB for each logo.
  /// </summary>
  const int MaxXml=1048576, MaxAsset=8388608;
  /// <summary>
  /// Returns "" when no sample is attached. Otherwise the stored id must be 32 lowercase hex digits
  /// plus one of the extensions Save accepts, so it cannot carry separators or "..".
  /// </summary>
  public static string ReferencePath(ImsStore ims,CompanyInvoiceTemplate t){if(string.IsNullOrEmpty(t.ReferenceId)) return "";
   if(!Regex.IsMatch(t.ReferenceId,@"^[a-f0-9]{32}\.(pdf|png|jpg|jpeg|tif|tiff|bmp|gif|xlsx|xlsm|xls|csv|tsv|txt|docx|docm|dotx|dotm)$")) throw new IOException("Invalid private sample reference.");
   return SafePath(ims,Path.Combine("references",t.ReferenceId));}
  /// <summary>
  /// The standard layout has a fixed id at version 1. It is loaded if its folder exists and
  /// otherwise created through Save, which enforces Save's permission and workspace checks.
  /// </summary>
  public static CompanyInvoiceTemplate EnsureStandard(ImsStore ims){string f=Folder(ims,"00000000000000000000000000000001",1);
   if(Directory.Exists(f))return Load(ims,"00000000000000000000000000000001",1);var t=CompanyInvoiceTemplate.Standard();t.Id="00000000000000000000000000000001";return Save(ims,t,null,"");}
  /// <summary>
  /// For example, a valid id with version 3 maps to CompanyProfile/templates/&lt;id&gt;/v3.
  /// Versions outside 1..1000000 are rejected.
  /// </summary>
  public static string Folder(ImsStore ims,string id,int version){if(!Regex.IsMatch(id??"",@"^[a-f0-9]{32}$")||version<1||version>1000000) throw new IOException("Invalid invoice template reference.");
   return SafePath(ims,Path.Combine("templates",id,"v"+version));}
  static string SafePath(ImsStore ims,string relative){string root=Path.GetFullPath(Path.Combine(ims.Folder,"CompanyProfile"));
   // Appending the separator means the root itself, or a sibling such as CompanyProfileX, fails
   // the prefix test.
   string full=Path.GetFullPath(Path.Combine(root,relative));if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Template path is outside company data.");
   // Walks from the target up through every ancestor and rejects any existing one that is a
   // reparse point. This stops a symlink or junction from redirecting a path that passed the
   // string check; parts that do not exist yet are skipped.
   for(string p=full;p!=null;p=Path.GetDirectoryName(p))if((Directory.Exists(p)||File.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("Company template paths cannot use links or junctions.");
   return full;}
  /// <summary>
  /// Deep copy by an XML round trip, so Save can change Id, Version, ReferenceId and Elements
  /// without touching the caller's object. Only members the serializer handles are copied.
  /// </summary>
  public static CompanyInvoiceTemplate Clone(CompanyInvoiceTemplate t){using(var ms=new MemoryStream()){new XmlSerializer(typeof(CompanyInvoiceTemplate)).Serialize(ms,t);ms.Position=0;return(CompanyInvoiceTemplate)new XmlSerializer(typeof(CompanyInvoiceTemplate)).Deserialize(ms);}}
  public static CompanyInvoiceTemplate Load(ImsStore ims,string id,int version){string path=Path.Combine(Folder(ims,id,version),"template.xml");
   if(!File.Exists(path))throw new IOException("The document's frozen invoice layout is missing. Restore its CompanyProfile backup; the current layout will not be substituted.");
   // The size is checked before parsing, and MaxCharactersInDocument caps the reader as well.
   if(new FileInfo(path).Length>MaxXml)throw new IOException("Template file exceeds its size limit.");
   CompanyInvoiceTemplate t;using(var r=XmlReader.Create(path,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=MaxXml}))
    t=(CompanyInvoiceTemplate)new XmlSerializer(typeof(CompanyInvoiceTemplate)).Deserialize(r);
   // Rejects a template.xml whose own id or version differs from the folder it was read from.
   if(t.Id!=id||t.Version!=version)throw new IOException("Invoice layout reference does not match its version.");
   // Every included image element must have its PNG present and no larger than 8 MiB.
   Validate(t);foreach(var e in t.Elements.Where(x=>x.Included&&x.Kind=="Image")){string p=AssetPath(ims,t,e.Asset);if(!File.Exists(p)||new FileInfo(p).Length>MaxAsset)throw new IOException("Frozen logo asset is missing or invalid.");}return t;}
  public static string AssetPath(ImsStore ims,CompanyInvoiceTemplate t,string asset){
   // AssetPath works from t.Id and t.Version, so Save can pass a parent stub to read the previous
   // version's logo.
   if(!Regex.IsMatch(asset??"",@"^[a-f0-9]{32}\.png$"))throw new IOException("Invalid template image name.");
   return SafePath(ims,Path.Combine("templates",t.Id,"v"+t.Version,asset));
  }
  public static CompanyInvoiceTemplate Save(ImsStore ims,CompanyInvoiceTemplate source,IDictionary<string,byte[]> newAssets,string samplePath){
   EmployeeAccess.Require("settings.manage");EmployeeAccess.Require("data.write");
   if(!ims.Loaded||ims.ReadOnly)throw new IOException("Open a writable company workspace before saving a layout.");
   // Validation runs before any file is written. The incoming id and version are kept as the
   // parent for copying logos, and a new id is 32 hex digits to satisfy Folder.
   var t=Clone(source);Validate(t);string parentId=t.Id;int parentVersion=t.Version;if(t.Id=="")t.Id=Guid.NewGuid().ToString("N");
   // Example: a source at version 2 where v3 already exists gets v4.
   int next=Math.Max(1,t.Version+1);while(Directory.Exists(Folder(ims,t.Id,next)))next++;t.Version=next;string folder=Folder(ims,t.Id,t.Version);
   // The ".pending-" name never matches Folder's v<n> form, so a half-built version cannot be
   // loaded.
   string pending=SafePath(ims,Path.Combine("templates",t.Id,".pending-"+Guid.NewGuid().ToString("N")));Directory.CreateDirectory(pending);string referencePending="";
   try{
    if(!string.IsNullOrEmpty(samplePath)){string extension=Path.GetExtension(samplePath).ToLowerInvariant();
      if(!new[]{".pdf",".png",".jpg",".jpeg",".tif",".tiff",".bmp",".gif",".xlsx",".xlsm",".xls",".csv",".tsv",".txt",".docx",".docm",".dotx",".dotm"}.Contains(extension)||!File.Exists(samplePath)||new FileInfo(samplePath).Length>64L*1024*1024)throw new IOException("Private sample is missing, unsupported or exceeds 64 MiB.");
      string existing=ReferencePath(ims,t);
      // If samplePath is already the current reference file, it is reused. Otherwise it is copied
      // under a fresh id; CreateNew never overwrites, and Flush(true) forces the data to disk.
      if(existing==""||!string.Equals(Path.GetFullPath(samplePath),existing,StringComparison.OrdinalIgnoreCase)){t.ReferenceId=Guid.NewGuid().ToString("N")+extension;referencePending=ReferencePath(ims,t);Directory.CreateDirectory(Path.GetDirectoryName(referencePending));
       using(var src=new FileStream(samplePath,FileMode.Open,FileAccess.Read,FileShare.Read))using(var dst=new FileStream(referencePending,FileMode.CreateNew,FileAccess.Write,FileShare.None)){src.CopyTo(dst);dst.Flush(true);}}}
    // AssetPath is called here only for its name check.
    foreach(var e in t.Elements.Where(x=>x.Included&&x.Kind=="Image")){string asset=e.Asset;AssetPath(ims,t,asset);byte[] bytes;
     // Logos come from newAssets by file name, or else from the parent version. A brand-new
     // template must supply every one.
     if(newAssets==null||!newAssets.TryGetValue(asset,out bytes)){if(parentId==""||parentVersion<1)throw new IOException("A reviewed logo image is missing.");bytes=File.ReadAllBytes(AssetPath(ims,new CompanyInvoiceTemplate{Id=parentId,Version=parentVersion},asset));}
     if(bytes.Length>MaxAsset)throw new IOException("Logo exceeds 8 MiB.");
     // Decoding and re-saving writes a freshly encoded PNG rather than the raw bytes. The long
     // cast avoids int overflow: 4000×3000 = 12,000,000 passes, while 4001×3000 fails.
     using(var ms=new MemoryStream(bytes))using(var image=System.Drawing.Image.FromStream(ms)){if((long)image.Width*image.Height>12000000L)throw new IOException("Logo exceeds 12 megapixels.");image.Save(Path.Combine(pending,asset),System.Drawing.Imaging.ImageFormat.Png);}}
    // Excluded elements are dropped from the saved version, then the result is revalidated.
    t.Elements=t.Elements.Where(x=>x.Included).ToList();Validate(t);
    // The length is checked after serializing. An oversize layout throws, and finally deletes the
    // pending folder.
    using(var fs=new FileStream(Path.Combine(pending,"template.xml"),FileMode.CreateNew,FileAccess.Write,FileShare.None)){new XmlSerializer(typeof(CompanyInvoiceTemplate)).Serialize(fs,t);if(fs.Length>MaxXml)throw new IOException("Layout exceeds 1 MiB.");fs.Flush(true);}
    // The move publishes the whole version at once. Clearing referencePending keeps the copied
    // sample when finally runs, while any earlier failure deletes both the pending folder and the
    // copy.
    Directory.Move(pending,folder);referencePending="";return t;
   }finally{if(Directory.Exists(pending))Directory.Delete(pending,true);if(referencePending!=""&&File.Exists(referencePending))File.Delete(referencePending);}
  }
  public static void Validate(CompanyInvoiceTemplate t){
   // Validate throws IOException at the first rule broken.
   if(t==null||t.Elements==null||t.Columns==null||t.Elements.Count>250||t.Columns.Count<1||t.Columns.Count>8)throw new IOException("Layout needs 1–8 table columns and at most 250 elements.");
   // Limits chain together. For example, with PageWidth 600 and TableX 100, TableWidth must be
   // between 30 and 500.
   Check(t.PageWidth,144,1440,"Page width");Check(t.PageHeight,144,1440,"Page height");Check(t.TableX,0,t.PageWidth-30,"Table left");Check(t.TableWidth,30,t.PageWidth-t.TableX,"Table width");
   // TableBottom must lie at least 40 below TableY.
   Check(t.TableY,0,t.PageHeight-40,"Table top");Check(t.TableBottom,t.TableY+40,t.PageHeight,"Table bottom");Check(t.TableFontSize,6,32,"Table font size");
   Colour(t.TableColor);Colour(t.TableHeader);FontName(t.TableFont);foreach(var c in t.Columns){if(c==null||!new[]{"reference","description","quantity","price","amount","index"}.Contains(c.Binding))throw new IOException("Unknown table binding.");Check(c.Width,1,100,"Column width");Bound(c.Label,100,"Column label");}
   // Width and height are bounded by the page space left after X and Y.
   foreach(var e in t.Elements){if(e==null)throw new IOException("Empty template element.");Check(e.X,0,t.PageWidth,"Element left");Check(e.Y,0,t.PageHeight,"Element top");Check(e.Width,1,t.PageWidth-e.X,"Element width");Check(e.Height,1,t.PageHeight-e.Y,"Element height");Check(e.FontSize,6,72,"Font size");
    if(!new[]{"Text","Image","Line","Box"}.Contains(e.Kind))throw new IOException("Unknown element kind.");if(!new[]{"All","First","Last"}.Contains(e.Repeat))throw new IOException("Repeat must be All, First or Last.");
    if(!new[]{"left","right","center"}.Contains(e.Align))throw new IOException("Alignment must be left, right or center.");Colour(e.Color);Colour(e.Background);FontName(e.Font);Bound(e.Name,150,"Element name");Bound(e.Text,4000,"Static text");Bound(e.Binding,100,"Binding");
    // A static element, meaning one with no binding, must be reviewed before it can be included.
    if(e.Included&&e.Binding==""&&!e.Reviewed)throw new IOException("Review every static text/image region before including it.");
    if(e.Included&&!CompanyTemplateRenderer.IsBinding(e.Binding))throw new IOException("Unknown field binding: "+e.Binding);
    if(e.Kind=="Image"&&e.Included&&!e.Reviewed)throw new IOException("Approve the image crop before including it.");}
  }
  static void Bound(string s,int limit,string name){if(s==null||s.Length>limit)throw new IOException(name+" is missing or too long.");}
  static void FontName(string s){if(!Regex.IsMatch(s??"",@"^[\p{L}\p{N} \-]{1,60}$"))throw new IOException("Choose a local font name.");}
  static void Colour(string s){if(!Regex.IsMatch(s??"",@"^#[0-9a-fA-F]{6}$"))throw new IOException("Colours use six hex digits, for example #202020.");}
  /// <summary>
  /// NaN is rejected explicitly because comparisons with NaN are false and would otherwise pass.
  /// </summary>
  static void Check(double value,double min,double max,string name){if(double.IsNaN(value)||double.IsInfinity(value)||value<min||value>max)throw new IOException(name+" is outside page limits.");}
 }
 public static class CompanyTemplateUi {
  public static CompanyProfile Edit(System.Windows.Forms.IWin32Window owner,ImsStore ims,CompanyProfile draft,string samplePath){
   // The draft comes back unchanged unless the dialog ends with OK.
   using(var form=Prepare(owner,ims,draft,samplePath))return form.ShowDialog(owner)==System.Windows.Forms.DialogResult.OK?form.Result:draft;
  }
  /// <summary>
  /// If setup fails, the form is disposed here. Otherwise the caller owns it and must dispose it.
  /// </summary>
  internal static CompanyLayoutForm Prepare(System.Windows.Forms.IWin32Window owner,ImsStore ims,CompanyProfile draft,string samplePath){
   EmployeeAccess.Require("settings.manage");
   if(ims.ReadOnly||!ims.Loaded)throw new IOException(CompanySetupText.T("layWritable"));
   var form=new CompanyLayoutForm(ims,draft,samplePath);
   try{
    var owningControl=owner as System.Windows.Forms.Control;
    var mainWindow=MainOf(owner);form.FollowTextSize(mainWindow==null?null:mainWindow.CompanyLayoutTextSize);
    form.FitToScreen(owningControl);
    if(owningControl!=null)Quiet.Place(form,owningControl);
   }catch{form.Dispose();throw;}
   return form;
  }
  /// <summary>
  /// Climbs the Owner chain from the owner's form to find the MainForm, returning null if there is
  /// none.
  /// </summary>
  static MainForm MainOf(System.Windows.Forms.IWin32Window owner){var c=owner as System.Windows.Forms.Control;var f=(owner as System.Windows.Forms.Form)??(c==null?null:c.FindForm());while(f!=null){var main=f as MainForm;if(main!=null)return main;f=f.Owner;}return null;}
 }
}
