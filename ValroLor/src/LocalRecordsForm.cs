/*
 * A modal window for browsing the records of a local data source one section at a time, 150 rows
 * per page, with a search filter, CSV export, printing of one record and saving of an attached
 * file. Open builds the LocalRecordsReader, asks for an employee sign-in when the reader is
 * managed, then shows the form; any failure along the way becomes a message box. Each action goes
 * through the reader's Can check: Can(section,false) decides which sections are listed and whether
 * a page may be shown, and Can(section,true) gates export, printing and attachment copying. A
 * two-second timer repeats these checks while the form is open and closes it once listing access
 * is lost.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;

namespace ValroLor {
 internal sealed class LocalRecordsForm : Form { const int PageSize = 150;
  readonly LocalRecordsReader source; readonly ComboBox sections; readonly TextBox search; readonly DataGridView grid;
  /// <summary>
  /// index is the zero-based page number and filter the trimmed search text last applied; LoadPage
  /// and the CSV export both read them, so export writes the filtered results rather than only the
  /// visible page.
  /// </summary>
  readonly Button previous, next, export, print; readonly Label page; readonly Button copyAttachment; readonly System.Windows.Forms.Timer access; int index; string filter="";
  static string P(string en,string fr,string es,string de,string zh)=>LocalRecordsReader.P(en,fr,es,de,zh);
  LocalRecordsReader.Section Selected{get{return (LocalRecordsReader.Section)sections.SelectedItem;}}
  /// <summary>
  /// The constructor throws when no section is readable, and that exception ends up in the catch
  /// below like any other failure.
  /// </summary>
  internal static void Open(IWin32Window owner){try{bool direct;var data=new LocalRecordsReader(WorkspaceStartup.Resolve(out direct));
      if(data.Managed && !Authenticate(owner,data))return;
      using(var form=new LocalRecordsForm(data))form.ShowDialog(owner);
    }catch(Exception ex){MessageBox.Show(owner,ex.GetBaseException().Message,LocalRecordsReader.Title,MessageBoxButtons.OK,MessageBoxIcon.Exclamation);}}
  /// <summary>
  /// Returns true only when SignIn succeeded; closing the dialog any other way leaves DialogResult
  /// unset and the form is never opened.
  /// </summary>
  static bool Authenticate(IWin32Window owner,LocalRecordsReader data){using(var form=new Form{Text=LocalRecordsReader.Title,ClientSize=new Size(390,140),
      FormBorderStyle=FormBorderStyle.FixedDialog,StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false}){
    var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(10),ColumnCount=2};
    TextBox login=new TextBox{Name="employeeLogin",Dock=DockStyle.Fill,MaxLength=64},password=new TextBox{Name="employeePassword",
      UseSystemPasswordChar=true,Dock=DockStyle.Fill,MaxLength=256};var button=new Button{Name="employeeSignIn",AutoSize=true,Text=P("Sign in","Se connecter","Iniciar sesión","Anmelden","登录")};
    layout.Controls.Add(new Label{AutoSize=true,Text=P("Employee login","Identifiant employé","Usuario local","Mitarbeiterkennung","员工账号")},0,0);
    layout.Controls.Add(login,1,0);layout.Controls.Add(new Label{AutoSize=true,Text=P("Password","Mot de passe","Contraseña","Passwort","密码")},0,1);
    layout.Controls.Add(password,1,1);layout.Controls.Add(button,1,2);form.Controls.Add(layout);form.AcceptButton=button;
    // A failed sign-in keeps the dialog open, clears only the password and shows the reader's
    // message; success sets DialogResult, which closes the modal dialog.
    button.Click+=(s,e)=>{try{data.SignIn(login.Text,password.Text);form.DialogResult=DialogResult.OK;}catch(Exception ex){password.Clear();MessageBox.Show(form,ex.GetBaseException().Message,form.Text);}};
    AdditionalUiLanguages.ApplyWindow(form);return form.ShowDialog(owner)==DialogResult.OK;}}
  internal LocalRecordsForm(LocalRecordsReader records){source=records;Text=LocalRecordsReader.Title;StartPosition=FormStartPosition.CenterParent;Size=new Size(890,540);MinimumSize=new Size(590,330);
   sections=new ComboBox{Name="recordSection",DropDownStyle=ComboBoxStyle.DropDownList,Width=195};
   var find=new Button{Name="recordFind",AutoSize=true,Text=P("Search / refresh","Chercher / actualiser","Buscar / actualizar","Suchen / aktualisieren","搜索 / 刷新")};
   var top=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(5),WrapContents=true};
   search=new TextBox{Name="recordSearch",Width=170};top.Controls.AddRange(new Control[]{sections,search,find});
   previous=new Button{Name="recordPrevious",AutoSize=true,Text=P("Previous","Précédent","Anterior","Zurück","上一页")};
   next=new Button{Name="recordNext",AutoSize=true,Text=P("Next","Suivant","Siguiente","Weiter","下一页")};
   export=new Button{Name="recordCsv",AutoSize=true,Text=P("Export results (CSV)…","Exporter les résultats (CSV)…","Exportar resultados (CSV)…","Ergebnisse als CSV exportieren…","导出结果（CSV）…")};
   print=new Button{Name="recordPrint",AutoSize=true,Text=P("Print selected record…","Imprimer la fiche sélectionnée…","Imprimir registro seleccionado…","Ausgewählten Eintrag drucken…","打印选中的记录…")};
   page=new Label{AutoSize=true,Padding=new Padding(5,7,5,0)};
   copyAttachment=new Button{Name="recordCopyAttachment",AutoSize=true,Text=P("Save original file…","Enregistrer le fichier d’origine…","Guardar el archivo original…","Originaldatei speichern…","保存原始文件…"),Visible=false};
   var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,Padding=new Padding(5),WrapContents=true};
   bottom.Controls.AddRange(new Control[]{previous,page,next,export,print,copyAttachment});
   grid=new DataGridView{Name="recordRows",Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,
     AllowUserToOrderColumns=false,ClipboardCopyMode=DataGridViewClipboardCopyMode.Disable,MultiSelect=false,
     SelectionMode=DataGridViewSelectionMode.FullRowSelect,RowHeadersVisible=false};
   // The fill grid is added before the docked panels so the top and bottom bars are laid out first
   // and the grid takes the space left between them.
   Controls.Add(grid);Controls.Add(top);Controls.Add(bottom);
   foreach(LocalRecordsReader.Section section in source.Sections.Where(x=>source.Can(x,false)))sections.Items.Add(section);
   // Changing section resets to the first page and clears the search box, so a filter typed for
   // one section never carries over to another.
   sections.SelectedIndexChanged+=(s,e)=>{index=0;filter=search.Text="";LoadPage();};find.Click+=(s,e)=>{index=0;filter=search.Text.Trim();LoadPage();};
   // Next has no upper bound here; LoadPage only enables it when the previous fetch found more
   // than one page of rows.
   AcceptButton=find;previous.Click+=(s,e)=>{if(index>0){index--;LoadPage();}};next.Click+=(s,e)=>{index++;LoadPage();};
   export.Click+=(s,e)=>Run(()=>{using(var dialog=new SaveFileDialog{Filter="CSV (*.csv)|*.csv",DefaultExt="csv",AddExtension=true,
     FileName=Path.GetFileNameWithoutExtension(Selected.FileName)+".csv"})if(dialog.ShowDialog(this)==DialogResult.OK)source.Export(Selected,filter,dialog.FileName);});
   print.Click+=(s,e)=>Run(PrintSelected);
   copyAttachment.Click+=(s,e)=>Run(SaveSelectedAttachment);
   // Every two seconds the timer rechecks access: losing read access clears the rows and closes
   // the form, and a change in export, print or copy rights is reflected in the buttons.
   grid.SelectionChanged+=(s,e)=>UpdateSelection();access=new System.Windows.Forms.Timer{Interval=2000};access.Tick+=(s,e)=>{if(Selected!=null&&!source.Can(Selected,false)){grid.Rows.Clear();Close();}else if(Selected!=null){export.Enabled=source.Can(Selected,true);UpdateSelection();}};
   // Setting SelectedIndex raises SelectedIndexChanged, which loads the first page.
   if(sections.Items.Count==0)throw new System.UnauthorizedAccessException(LocalRecordsReader.Title);sections.SelectedIndex=0;
   Shown+=(s,e)=>access.Start();FormClosed+=(s,e)=>access.Stop();
   AdditionalUiLanguages.ApplyWindow(this);}
  protected override void Dispose(bool disposing){if(disposing)access.Dispose();base.Dispose(disposing);}
  void Run(Action action){try{action();}catch(Exception ex){MessageBox.Show(this,ex.GetBaseException().Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Exclamation);}}
  /// <summary>
  /// Printing needs exactly one selected row plus export-level access; the copy button appears for
  /// attachment sections but is usable only under the same conditions.
  /// </summary>
  void UpdateSelection(){print.Enabled=Selected!=null&&grid.SelectedRows.Count==1&&source.Can(Selected,true);
  copyAttachment.Visible=LocalSavedAttachments.IsAttachment(Selected);copyAttachment.Enabled=copyAttachment.Visible&&print.Enabled;}
  /// <summary>
  /// Null cells become empty strings through Convert.ToString, so the array has one entry per
  /// column in header order.
  /// </summary>
  string[] SelectedValues(){if(grid.SelectedRows.Count!=1||!source.Can(Selected,true))throw new System.UnauthorizedAccessException(Text);
   return grid.SelectedRows[0].Cells.Cast<DataGridViewCell>().Select(cell=>Convert.ToString(cell.Value)).ToArray();}
  void SaveSelectedAttachment(){var section=Selected;if(!LocalSavedAttachments.IsAttachment(section))return;var values=SelectedValues();
   // The second column holds the original file name; for "report.pdf" the filter becomes
   // "*.pdf|*.pdf" and DefaultExt "pdf".
   string extension=Path.GetExtension(values[1]);using(var dialog=new SaveFileDialog{Filter="*"+extension+"|*"+extension,FileName=values[1],
    AddExtension=true,DefaultExt=extension.TrimStart('.')})if(dialog.ShowDialog(this)==DialogResult.OK)CopySelectedAttachment(dialog.FileName);}
  internal void CopySelectedAttachment(string destination) {
   LocalSavedAttachments.Copy(source, Selected, SelectedValues(), destination);
  }
  void LoadPage(){grid.Rows.Clear();grid.Columns.Clear();previous.Enabled=next.Enabled=print.Enabled=export.Enabled=false;page.Text="";UpdateSelection();if(Selected==null)return;
   // One row beyond the page size is fetched to learn whether a next page exists without counting
   // the whole result; access is then checked before anything is shown.
   Run(()=>{var rows=source.Rows(Selected,filter,false).Skip(index*PageSize).Take(PageSize+1).ToList();
    if(!source.Can(Selected,false))throw new System.UnauthorizedAccessException(Text);
    foreach(string name in Selected.Header.Split('\t'))grid.Columns.Add(new DataGridViewTextBoxColumn{Name=name,HeaderText=LocalRecordsReader.FieldLabel(name),SortMode=DataGridViewColumnSortMode.NotSortable});
    // With index 1 and 151 rows fetched, 150 rows are shown, Next is enabled and the label reads
    // "151–300"; with 20 rows fetched on index 2 it reads "301–320".
    foreach(var row in rows.Take(PageSize))grid.Rows.Add(row.Cast<object>().ToArray());previous.Enabled=index>0;next.Enabled=rows.Count>PageSize;export.Enabled=source.Can(Selected,true);
    page.Text=rows.Count==0?"0":index*PageSize+1+"–"+(index*PageSize+Math.Min(rows.Count,PageSize));});}
  /// <summary>
  /// The section is captured once, so printing keeps using it even if the combo box changes; the
  /// text is built up front and consumed page by page through rest.
  /// </summary>
  internal PrintDocument SelectedDocument(){var selected=Selected;string text=source.PrintableRecord(selected,SelectedValues()),rest="";
   bool rightToLeft=RightToLeft==RightToLeft.Yes;
   var document=new PrintDocument{DocumentName=selected.Label};
   // BeginPrint restores the full text so a second print run starts again from the first page.
   document.BeginPrint+=(s,e)=>rest=text;
   // Access is rechecked on every page, and losing it cancels the job mid-print.
   document.PrintPage+=(s,e)=>{if(!source.Can(selected,true)){e.Cancel=true;return;}
    var area=e.MarginBounds;int chars,lines;StringFormat format=StringFormat.GenericTypographic;
    try{if(rightToLeft)format.FormatFlags|=StringFormatFlags.DirectionRightToLeft;
     // When nothing fits in the margins the job is cancelled; otherwise the loop would never
     // shorten rest.
     e.Graphics.MeasureString(rest,Font,area.Size,format,out chars,out lines);if(chars<=0){e.Cancel=true;return;}
     e.Graphics.DrawString(rest.Substring(0,chars),Font,Brushes.Black,area,format);}finally{if(format!=null)format.Dispose();}
    // The characters already drawn are dropped, and another page is requested while any text
    // remains.
    rest=rest.Substring(chars);e.HasMorePages=rest.Length>0;};return document;}
  /// <summary>
  /// Access is checked again after the print dialog closes, since it may have changed while the
  /// dialog was open.
  /// </summary>
  void PrintSelected(){using(var document=SelectedDocument())using(var dialog=new PrintDialog{Document=document,UseEXDialog=true})
    if(dialog.ShowDialog(this)==DialogResult.OK&&source.Can(Selected,true))document.Print();}
 }}
