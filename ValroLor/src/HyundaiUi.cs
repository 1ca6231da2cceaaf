/*
 * Holds the localized text for a parts-catalogue browser, a WinForms control that browses that
 * catalogue, and the model and adapter for imported part lists. The control fills a catalogue list
 * from HyundaiCatalog. Choosing a catalogue loads its assembly groups and coverage label. Choosing
 * a group shows its source rows 200 at a time. Each user action runs behind HyundaiCatalog.Guard,
 * and an access denial empties the control. ImportedPartAdapter turns an ImportResult or
 * PartOcrDocument into an ImportedPartDocument: it hashes the source file, maps header columns to
 * fields and numbers each line through Add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor {
/// <summary>
/// Registers its text keys lazily on first lookup, so callers never need to call Register first.
/// </summary>
internal static class HyundaiText {
 static bool registered;
 /// <summary>
 /// Prefixes the key with "hyundai." so callers pass the same short key that Register stores after
 /// that prefix.
 /// </summary>
 internal static string T(string key){Register();return L.T("hyundai."+key);} 
 /// <summary>
 /// The flag is set before any L.A call, so a T call made during registration returns at once
 /// instead of registering again. Every L.A call passes a key, then English, French, Spanish,
 /// German and Chinese text in that order.
 /// </summary>
 internal static void Register(){if(registered)return;registered=true;L.A("hyundai.unavailable","The Hyundai catalogue could not be opened. Check its validated data pack.","Impossible d’ouvrir le catalogue Hyundai. Vérifiez son paquet de données validé.","No se pudo abrir el catálogo Hyundai. Compruebe sus datos validados.","Der Hyundai-Katalog konnte nicht geöffnet werden. Prüfen Sie das validierte Datenpaket.","无法打开现代目录。请检查已验证的数据包。");
 L.A("hyundai.invalidQuery","Enter a shorter search without control characters.","Saisissez une recherche plus courte sans caractères de contrôle.","Introduzca una búsqueda más corta sin caracteres de control.","Geben Sie eine kürzere Suche ohne Steuerzeichen ein.","请输入较短且不含控制字符的搜索内容。");
 L.A("hyundai.tooManyGroups","This catalogue exceeds the supported group list. Its data remains unchanged.","Ce catalogue dépasse la limite des groupes affichables. Les données restent intactes.","El catálogo supera el límite de grupos. Sus datos permanecen intactos.","Dieser Katalog überschreitet die Gruppenlisten-Grenze. Die Daten bleiben unverändert.","此目录超出支持的组列表范围。数据保持不变。");
 L.A("hyundai.source","Hyundai source book observations","Observations des catalogues Hyundai","Observaciones de catálogos Hyundai","Hyundai-Katalogbeobachtungen","现代源目录记录");
 L.A("hyundai.qualification","Observed source rows only. Missing sources have unknown coverage; no equivalence or confirmed engine fitment is inferred.","Lignes observées uniquement. La couverture des sources manquantes est inconnue ; aucune équivalence ni compatibilité moteur n’est déduite.","Solo filas observadas. La cobertura de fuentes ausentes es desconocida; no se infieren equivalencias ni compatibilidad de motor.","Nur beobachtete Quellzeilen. Fehlende Quellen haben unbekannte Abdeckung; keine Gleichwertigkeit oder Motorpassung wird abgeleitet.","仅显示已观察的源记录。缺失来源的覆盖范围未知；不推断等效或发动机适配关系。");
 L.A("hyundai.catalogue","Catalogue","Catalogue","Catálogo","Katalog","目录");
 L.A("hyundai.assembly","Assembly","Groupe","Grupo","Baugruppe","总成");
 L.A("hyundai.previous","Previous page","Page précédente","Página anterior","Vorherige Seite","上一页");
 L.A("hyundai.next","Next page","Page suivante","Página siguiente","Nächste Seite","下一页");
 L.A("hyundai.position","Position","Position","Posición","Position","位置");
 L.A("hyundai.reference","Reference as printed","Référence imprimée","Referencia impresa","Gedruckte Referenz","原始参考号");
 L.A("hyundai.quantity","Quantity as printed","Quantité imprimée","Cantidad impresa","Gedruckte Menge","原始数量");
 L.A("hyundai.name","Source description","Description source","Descripción original","Quellbeschreibung","源描述");
 L.A("hyundai.comment","Source comment","Commentaire source","Comentario original","Quellkommentar","源注释");
 L.A("hyundai.serial","Serial applicability as printed","Application série imprimée","Aplicación de serie impresa","Gedruckte Serienzuordnung","原始序列适用范围");
 L.A("hyundai.note","Source annotation / note","Annotation / note source","Anotación / nota original","Quellanmerkung / Notiz","源标注或备注");
 // The three placeholders are first row, last row and total row count, filled by Render.
 L.A("hyundai.page","Source rows {0}-{1} of {2}","Lignes source {0}-{1} sur {2}","Filas originales {0}-{1} de {2}","Quellzeilen {0}-{1} von {2}","源记录 {0}-{1}，共 {2} 条");
 // CoverageLabel appends HyundaiCoverage.Status to "coverage.", so a status only gets its own text
 // when it is one of these four suffixes.
 L.A("hyundai.coverage.complete","Observed groups collected","Groupes observés collectés","Grupos observados recopilados","Beobachtete Gruppen erfasst","已收集观察到的组");
 L.A("hyundai.coverage.partial","Partial source coverage; missing scope unknown","Couverture partielle ; portée manquante inconnue","Cobertura parcial; alcance ausente desconocido","Teilweise Abdeckung; fehlender Umfang unbekannt","部分来源覆盖；缺失范围未知");
 L.A("hyundai.coverage.source_unavailable","Source unavailable; catalogue scope unknown","Source indisponible ; portée du catalogue inconnue","Fuente no disponible; alcance del catálogo desconocido","Quelle nicht verfügbar; Katalogumfang unbekannt","来源不可用；目录范围未知");
 L.A("hyundai.coverage.no_groups_observed","No assembly groups observed; reference cards do not establish fitment","Aucun groupe observé ; les références ne prouvent pas la compatibilité","No se observaron grupos; las referencias no prueban compatibilidad","Keine Baugruppen beobachtet; Referenzkarten belegen keine Passung","未观察到总成组；参考卡不证明适配关系");}}

/// <summary>
/// Each helper calls HyundaiCatalog.Guard before touching its argument.
/// </summary>
internal static class HyundaiUi {
 /// <summary>
 /// Guard runs before the null check, so an access failure is raised ahead of the argument error.
 /// </summary>
 internal static Control CreateMachineControl(HyundaiCatalog catalogue){HyundaiCatalog.Guard();if(catalogue==null)throw new ArgumentNullException("catalogue");return new HyundaiBookControl(catalogue);} 
 /// <summary>
 /// A missing coverage record is shown with the partial-coverage text rather than an empty label.
 /// </summary>
 internal static string CoverageLabel(HyundaiCoverage value){HyundaiCatalog.Guard();return value==null?HyundaiText.T("coverage.partial"):HyundaiText.T("coverage."+value.Status);} 
 internal static string AssemblyLabel(HyundaiAssemblyInfo value){HyundaiCatalog.Guard();return value==null?"":value.Label;} 
 /// <summary>
 /// Returns a new list in both cases, so callers may change the result without affecting the source
 /// sequence.
 /// </summary>
 internal static List<HyundaiBookRow> SourceRows(IEnumerable<HyundaiBookRow> rows){HyundaiCatalog.Guard();return rows==null?new List<HyundaiBookRow>():rows.ToList();} 
}

/// <summary>
/// The layout stacks filters, coverage text, qualification note, the row grid and the paging bar.
/// Data flows from families to groups to Render.
/// </summary>
internal sealed class HyundaiBookControl:UserControl {
 /// <summary>
 /// For example, 450 rows give pages at offsets 0, 200 and 400, and the last page reads "401-450 of
 /// 450".
 /// </summary>
 const int PageSize=200;
 readonly HyundaiCatalog catalogue;
 /// <summary>
 /// Zero-based index of the first shown row. It is reset to 0 whenever the catalogue or group
 /// changes.
 /// </summary>
 int offset;
 /// <summary>
 /// True while the group list is being refilled or cleared, so the groups handler does not render
 /// half-built state.
 /// </summary>
 bool changing;
 readonly ComboBox families=new ComboBox();readonly ComboBox groups=new ComboBox();readonly DataGridView grid=new DataGridView();readonly Label coverage=new Label();readonly Label page=new Label();readonly Button previous=new Button();readonly Button next=new Button();
 /// <summary>
 /// Maps each shown catalogue label back to its id. Because of Add in the constructor, two
 /// catalogues with the same label make the constructor throw an ArgumentException.
 /// </summary>
 readonly Dictionary<string,int>ids=new Dictionary<string,int>(StringComparer.Ordinal);
 internal HyundaiBookControl(HyundaiCatalog source){
  // The root table has five rows. Only row 3, the grid, takes the remaining height; the others
  // size to their content.
  HyundaiCatalog.Guard();catalogue=source;Name="hyundai.machine";Dock=DockStyle.Fill;var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5};root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.Percent,100F));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));Controls.Add(root);
  families.Name="hyundai.catalogue";groups.Name="hyundai.assembly";families.DropDownStyle=groups.DropDownStyle=ComboBoxStyle.DropDownList;families.Width=groups.Width=320;
  // A MaximumSize of 1000 by 0 makes these labels wrap at 1000 pixels while growing in height as
  // needed.
  var top=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};top.Controls.Add(new Label{Text=HyundaiText.T("catalogue"),AutoSize=true});top.Controls.Add(families);top.Controls.Add(new Label{Text=HyundaiText.T("assembly"),AutoSize=true});top.Controls.Add(groups);root.Controls.Add(top,0,0);coverage.Name="hyundai.coverage";coverage.AutoSize=true;coverage.MaximumSize=new System.Drawing.Size(1000,0);root.Controls.Add(coverage,0,1);root.Controls.Add(new Label{Text=HyundaiText.T("qualification"),AutoSize=true,MaximumSize=new System.Drawing.Size(1000,0)},0,2);
  grid.Name="hyundai.rows";grid.Dock=DockStyle.Fill;grid.ReadOnly=true;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.AutoGenerateColumns=false;grid.RowHeadersVisible=false;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.ColumnHeadersDefaultCellStyle.WrapMode=DataGridViewTriState.True;grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize;
  // These three arrays are parallel, so entry i describes grid column i. Each name is both a
  // column name and a text key, and Render adds cell values in this same order.
  var names=new[]{"position","reference","quantity","name","comment","serial","note"};var minimum=new[]{60,130,85,200,200,140,170};var weight=new float[]{6,15,9,23,22,12,13};
  // Columns.Add returns the new column's index, which is used to set its minimum width and share
  // of the fill width.
  for(int i=0;i<names.Length;i++){int column=grid.Columns.Add(names[i],HyundaiText.T(names[i]));grid.Columns[column].MinimumWidth=minimum[i];grid.Columns[column].FillWeight=weight[i];}
  grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
  root.Controls.Add(grid,0,3);var flow=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true};previous.Name="hyundai.previous";next.Name="hyundai.next";previous.Text=HyundaiText.T("previous");next.Text=HyundaiText.T("next");previous.AutoSize=next.AutoSize=true;page.AutoSize=true;flow.Controls.Add(previous);flow.Controls.Add(next);flow.Controls.Add(page);root.Controls.Add(flow,0,4);
  // Only labels go into the combo box. The id is recovered through ids when a label is selected.
  foreach(var group in catalogue.Catalogues()){ids.Add(group.Label,group.Id);families.Items.Add(group.Label);}
  // The handler clears the groups and grid, resets the offset, loads the assemblies for the
  // selected id, and takes the first coverage record with that id; none yields the partial label.
  // Setting the group index after the finally block fires the groups handler, which renders. With
  // no groups, Render is called directly with a null group key.
  families.SelectedIndexChanged+=delegate{Safe(delegate{changing=true;try{groups.Items.Clear();grid.Rows.Clear();offset=0;int id=SelectedId();foreach(var assembly in catalogue.Assemblies(id))groups.Items.Add(assembly.Label);var value=catalogue.Coverage().FirstOrDefault(delegate(HyundaiCoverage candidate){return candidate.CatalogueId==id;});coverage.Text=HyundaiUi.CoverageLabel(value);}finally{changing=false;}if(groups.Items.Count>0)groups.SelectedIndex=0;else Render();});};
  // The changing flag skips renders fired while the catalogue handler is refilling the group list.
  groups.SelectedIndexChanged+=delegate{if(changing)return;offset=0;Safe(Render);};
  // Clamped at 0, so repeated clicks on the first page keep offset at 0.
  previous.Click+=delegate{Safe(delegate{offset=Math.Max(0,offset-PageSize);Render();});};
  // Offset only advances when adding 200 cannot overflow Int32. Render still runs, so the page is
  // refreshed either way.
  next.Click+=delegate{Safe(delegate{if(offset<=Int32.MaxValue-PageSize)offset+=PageSize;Render();});};
  // These handlers are subscribed here and removed in Dispose.
  PlanAccess.Changed+=AccessChanged;EmployeeAccess.Changed+=AccessChanged;
  // Selecting the first catalogue runs its handler, which fills the groups and shows the first
  // page.
  if(families.Items.Count>0)families.SelectedIndex=0;
 }
 /// <summary>
 /// Returns 0 when nothing is selected or the label is not in ids.
 /// </summary>
 int SelectedId(){int value;return families.SelectedItem!=null&&ids.TryGetValue(families.SelectedItem as string,out value)?value:0;}
 /// <summary>
 /// The note column joins annotation and note with " | " only when NoteText is non-empty. The long
 /// cast keeps offset plus row count from overflowing in the next-page test. For example, offset
 /// 200, 200 rows and count 450 give "201-400 of 450" with Next enabled. An empty page shows 0 as
 /// its first number.
 /// </summary>
 void Render(){HyundaiCatalog.Guard();grid.Rows.Clear();int id=SelectedId();var group=catalogue.GroupKey(id,groups.SelectedItem as string);int count=catalogue.GroupRowCount(id,group);var rows=catalogue.GroupRows(id,group,offset,PageSize);foreach(var row in rows)grid.Rows.Add(row.PositionRaw,row.RawNumber,row.QtyRaw,row.DescriptionRaw,row.Comment,row.SerialApplicabilityRaw,row.AnnotationRaw+(row.NoteText==""?"":" | "+row.NoteText));previous.Enabled=offset>0;next.Enabled=(long)offset+rows.Count<count;page.Text=String.Format(System.Globalization.CultureInfo.CurrentCulture,HyundaiText.T("page"),rows.Count==0?0:offset+1,offset+rows.Count,count);}
 /// <summary>
 /// Only UnauthorizedAccessException is turned into a cleared control; any other exception
 /// propagates to the caller.
 /// </summary>
 void Safe(Action action){try{HyundaiCatalog.Guard();action();}catch(System.UnauthorizedAccessException){ClearProtected();}}
 /// <summary>
 /// Families are filled only in the constructor, so once this runs the control stays empty. The
 /// coverage label then explains why: it shows the trial message when TrialCatalogue is active,
 /// otherwise the unavailable text.
 /// </summary>
 void ClearProtected(){changing=true;try{grid.Rows.Clear();groups.Items.Clear();families.Items.Clear();ids.Clear();previous.Enabled=next.Enabled=false;page.Text="";coverage.Text=TrialCatalogue.IsActive?TrialCatalogue.FullCatalogueRequired:HyundaiText.T("unavailable");}finally{changing=false;}}
 /// <summary>
 /// A call from another thread is re-posted to the UI thread once the handle exists. When Guard
 /// still passes, nothing changes; the handler only clears the control on denial and never refills
 /// it.
 /// </summary>
 void AccessChanged(object sender,EventArgs e){if(IsDisposed)return;if(IsHandleCreated&&InvokeRequired){BeginInvoke((Action)delegate{AccessChanged(sender,e);});return;}try{HyundaiCatalog.Guard();}catch(System.UnauthorizedAccessException){ClearProtected();}}
 /// <summary>
 /// Removing the handlers stops the access events from calling into this control after disposal.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing){PlanAccess.Changed-=AccessChanged;EmployeeAccess.Changed-=AccessChanged;}base.Dispose(disposing);}
}

/// <summary>
/// Lines keeps source order, and each line gets its SourceLineId from Add when appended.
/// </summary>
public sealed class ImportedPartDocument { public string ImportId="";public string SourceFileName="";public string SourceSha256="";public string SourcePath="";public string SourceDocumentNo="";public string SourceDocumentDate="";public string ExtractedSellerText="";public ImportedBrandMode BrandMode=ImportedBrandMode.Mixed;public string SingleBrand="";public List<ImportedPartLine> Lines=new List<ImportedPartLine>();public List<string> Warnings=new List<string>(); }
/// <summary>
/// Page stays -1 for lines that did not come from OCR pages. RequestedQuantity is null whenever
/// QuantityText fails TryQuantity.
/// </summary>
public sealed class ImportedPartLine { public string SourceLineId="";public int Page=-1;public int Row;public string Sheet="";public string OriginalText="";public string Reference="";public string Description="";public string ExplicitBrand="";public string ReviewedBrand="";public string Unit="";public string QuantityText="";public string SourcePriceText="";public string SourceCurrency="";public decimal? RequestedQuantity;public decimal? SourceUnitPrice;public bool Included=true;public bool QuantityReviewed;public bool BrandReviewed;public string Note="";public ImportedPartResolution Resolution; }
/// <summary>
/// State starts as "unmatched", and each new resolution starts with empty candidate and warning
/// lists.
/// </summary>
public sealed class ImportedPartResolution { public string State="unmatched";public string SelectedPartId="";public string Brand="";public string DisplayNumber="";public string Reason="";public List<CatalogPart> Candidates=new List<CatalogPart>();public List<string> Warnings=new List<string>(); }
public static class ImportedPartAdapter {
 /// <summary>
 /// Column matches these patterns against the whole trimmed cell, ignoring case, so "Qty." matches
 /// but "Qty ordered" does not.
 /// </summary>
 internal const string BrandHead=@"^(brand|make|manufacturer|marque|marke|marca|品牌)$";internal const string QuantityHead=@"^(qty\.?|qt[ée]\.?|quantity|quantit[ée]|menge|cantidad|数量)$";internal const string NameHead=@"^(description|designation|d[ée]signation|name|libell[ée]|bezeichnung|descripci[oó]n|品名)$";
 /// <summary>
 /// Called at entry and on every loop pass, so an access change during a long import stops it
 /// part-way.
 /// </summary>
 public static void Guard(){PlanAccess.Require("imports");PlanAccess.Require("parts");EmployeeAccess.Require("data.read");}
 /// <summary>
 /// Accepts only values above 0 and up to 1,000,000,000. For "0", value is 0 and the result is
 /// false; an out-of-range parse leaves the parsed number in value while returning false.
 /// </summary>
 public static bool TryQuantity(string text,out decimal value){value=0;try{if(String.IsNullOrWhiteSpace(text))return false;value=ImsStore.ParseNumber(text);return value>0&&value<=1000000000;}catch(Exception){return false;}}
 public static void ValidateReference(string text){if(String.IsNullOrWhiteSpace(text)||text.Length>200||text.Any(Char.IsControl))throw new ArgumentException("Use a reference of 1–200 characters without control characters.");}
 /// <summary>
 /// Blank or unparseable text gives null. There is no range check, so zero or negative prices are
 /// kept.
 /// </summary>
 static decimal? Price(string text){try{return String.IsNullOrWhiteSpace(text)?(decimal?)null:ImsStore.ParseNumber(text);}catch(Exception){return null;}}
 /// <summary>
 /// The file is hashed to 64 lowercase hex characters of SHA-256. An empty path leaves every source
 /// field empty.
 /// </summary>
 static ImportedPartDocument New(string path){Guard();var d=new ImportedPartDocument{ImportId=Guid.NewGuid().ToString("N")};if(!String.IsNullOrEmpty(path)){d.SourcePath=System.IO.Path.GetFullPath(path);d.SourceFileName=System.IO.Path.GetFileName(path);using(var stream=InvoiceImport.OpenShared(path))using(var sha=System.Security.Cryptography.SHA256.Create())d.SourceSha256=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}return d;}
 /// <summary>
 /// A column of -1 from a missing header gives an empty field instead of an index error.
 /// </summary>
 static string Cell(string[] cells,int col){return col<0||col>=cells.Length?"":(cells[col]??"").Trim();}
 /// <summary>
 /// Returns the first matching index, or -1.
 /// </summary>
 internal static int Column(string[] cells,string pattern){for(int i=0;i<cells.Length;i++)if(System.Text.RegularExpressions.Regex.IsMatch(cells[i].Trim(),pattern,System.Text.RegularExpressions.RegexOptions.IgnoreCase))return i;return -1;}
 /// <summary>
 /// A line only counts as reviewed when its quantity also parsed.
 /// </summary>
 static void Quantity(ImportedPartLine line,string text,bool reviewed){line.QuantityText=text??"";decimal q;line.RequestedQuantity=TryQuantity(text,out q)?(decimal?)q:null;line.QuantityReviewed=reviewed&&line.RequestedQuantity.HasValue;}
 /// <summary>
 /// The file is hashed before the error checks, so an unreadable path fails first. Rows before the
 /// first reference header are skipped, and a later header row remaps every column. Blank
 /// references and total or VAT rows are kept but excluded. At most 20000 lines are read. Without
 /// any header, a leading "#n\t" is dropped and the first tab field becomes the reference, so
 /// "#3\tABC-1\t2" gives "ABC-1". A single-field line only gets a reference when it yields exactly
 /// one distinct candidate.
 /// </summary>
 public static ImportedPartDocument FromImportResult(ImportResult source,string path){if(source==null)throw new ArgumentNullException("source");var d=New(path);d.ExtractedSellerText=source.Seller??"";if(source.Error!="")throw new System.IO.InvalidDataException(source.Error);if(source.Protected)throw new System.IO.InvalidDataException(ImportedPartText.K("file.protected"));if(source.OcrReviewNeeded||source.Scanned)throw new System.IO.InvalidDataException(ImportedPartText.K("img.choose"));if(source.Truncated)d.Warnings.Add(ImportedPartText.K("note.rows"));var lines=source.CellLines.Count>0?source.CellLines:source.RawLines;int r=-1,b=-1,qt=-1,dsg=-1,u=-1,p=-1,cur=-1;bool header=false;for(int i=0;i<lines.Count&&i<20000;i++){Guard();var raw=lines[i]??"";var c=raw.Split('\t');int ri=Array.FindIndex(c,delegate(string text){return InvoiceImport.IsRefHeader(text);});if(ri>=0){header=true;r=ri;b=Column(c,BrandHead);qt=Column(c,QuantityHead);dsg=Column(c,NameHead);u=Column(c,@"^(unit|uom|unit[ée]|unite|unidad|einheit|单位)$");p=Column(c,@"^(unit[ _-]?price|price|prix(?: unitaire)?|pu|preis|单价)$");cur=Column(c,@"^(currency|devise|monnaie|w[aä]hrung|moneda|币种)$");}else if(header&&!String.IsNullOrWhiteSpace(raw)){var row=new ImportedPartLine{Row=i+1,OriginalText=raw,Reference=Cell(c,r),ExplicitBrand=Cell(c,b),Description=Cell(c,dsg),Unit=Cell(c,u),SourcePriceText=Cell(c,p),SourceCurrency=Cell(c,cur)};row.Included=row.Reference!=""&&!System.Text.RegularExpressions.Regex.IsMatch(row.Reference,@"^(total|subtotal|grand total|net total|TVA|VAT)\b",System.Text.RegularExpressions.RegexOptions.IgnoreCase);row.SourceUnitPrice=Price(row.SourcePriceText);Quantity(row,Cell(c,qt),false);Add(d,row);}}if(!header){foreach(string raw in source.Lines.Take(20000)){Guard();string body=System.Text.RegularExpressions.Regex.Replace(raw??"",@"^#\d+\t","");var words=body.Split('\t');string reference=words.Length>0?words[0].Trim():"";if(words.Length==1){var candidates=InvoiceImport.Candidates(body,true).Distinct(StringComparer.Ordinal).ToList();reference=candidates.Count==1?candidates[0]:"";}var line=new ImportedPartLine{OriginalText=raw??"",Row=d.Lines.Count+1,Reference=reference,Included=reference!=""&&reference!="—"};Add(d,line);}d.Warnings.Add(ImportedPartText.K("note.noHead"));}if(!String.IsNullOrEmpty(path)&&new[]{".xlsx",".xlsm",".xls"}.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant()))d.Warnings.Add(ImportedPartText.K("note.sheets"));Guard();return d;}
 /// <summary>
 /// The id is the 1-based position computed before appending, so the third line gets "line-3".
 /// </summary>
 static void Add(ImportedPartDocument d,ImportedPartLine line){line.SourceLineId="line-"+(d.Lines.Count+1).ToString(System.Globalization.CultureInfo.InvariantCulture);d.Lines.Add(line);}
 /// <summary>
 /// With no review needed and no OCR lines, it falls back to the plain import and adds the OCR
 /// warnings. Otherwise, when lines span more than one page, rows are renumbered 1, 2, 3 so Row
 /// stays unique across pages. OCR quantities count as reviewed when they parse.
 /// </summary>
 public static ImportedPartDocument FromOcr(PartOcrDocument source,string path){if(source==null)throw new ArgumentNullException("source");if(!source.NeedsReview&&source.Lines.Count==0){var direct=FromImportResult(source.Original,path);direct.Warnings.AddRange(source.Warnings);return direct;}var d=New(path);d.ExtractedSellerText=source.Original.Seller??"";d.Warnings.AddRange(source.Warnings);bool sequence=source.Lines.Select(delegate(PartOcrLine row){return row.Page;}).Distinct().Count()>1;int ordinal=0;foreach(PartOcrLine row in source.Lines){Guard();var line=new ImportedPartLine{Page=row.Page,Row=sequence?++ordinal:row.Number,OriginalText=row.OriginalText,Reference=row.Reference??"",Included=row.Included,ExplicitBrand=(row.Brand??"").Trim(),Description=row.Description??"",Note=row.Warning??""};Quantity(line,row.Quantity,true);Add(d,line);}Guard();return d;}
 /// <summary>
 /// Lines and Warnings are new lists, so changing the copy's lists leaves the source's lists as
 /// they were. Resolution is not carried over, so each copied line has a null Resolution.
 /// </summary>
 public static ImportedPartDocument Copy(ImportedPartDocument source){var d=new ImportedPartDocument{ImportId=source.ImportId,SourcePath=source.SourcePath,SourceFileName=source.SourceFileName,SourceSha256=source.SourceSha256,SourceDocumentNo=source.SourceDocumentNo,SourceDocumentDate=source.SourceDocumentDate,ExtractedSellerText=source.ExtractedSellerText,BrandMode=source.BrandMode,SingleBrand=source.SingleBrand,Warnings=new List<string>(source.Warnings)};foreach(var row in source.Lines)d.Lines.Add(new ImportedPartLine{SourceLineId=row.SourceLineId,Page=row.Page,Row=row.Row,Sheet=row.Sheet,OriginalText=row.OriginalText,Reference=row.Reference,Description=row.Description,ExplicitBrand=row.ExplicitBrand,ReviewedBrand=row.ReviewedBrand,Unit=row.Unit,QuantityText=row.QuantityText,SourcePriceText=row.SourcePriceText,SourceCurrency=row.SourceCurrency,RequestedQuantity=row.RequestedQuantity,SourceUnitPrice=row.SourceUnitPrice,Included=row.Included,QuantityReviewed=row.QuantityReviewed,BrandReviewed=row.BrandReviewed,Note=row.Note});return d;}
}
}
