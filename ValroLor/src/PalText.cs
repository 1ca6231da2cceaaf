/*
 * Registers the texts of the packing-list, container-loading and carton/pallet screens under
 * string keys, each key with an English, French, Spanish, German and Chinese version, and formats
 * those texts for display. Add must run before anything is looked up. It assigns its delegate and
 * registers its block, then calls AddPl2, which does the same and calls AddPl2c, so one call to
 * Add records every key in Keys and hands every text to L.A. In, F and Num read the texts back: F
 * fetches a template through In, turns each argument into a language-specific string with Num and
 * passes the result to string.Format. Nfi supplies the separators used by Num and N.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Windows.Forms.VisualStyles;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace ValroLor {
// texts of the packing-list and container-loading module, in five languages, and the
// number formats of the languages.
public static class PalText {
  /// <summary>
  /// Keys lists the registered keys in the order the three Add methods pass them to their
  /// delegates. Entries are only appended, never removed or checked for duplicates, so calling Add
  /// a second time appends the whole key set again after the first copy.
  /// </summary>
  public static readonly List<string> Keys = new List<string>();
  /// <summary>
  /// These are three delegate fields with identical bodies, one per registration method. Each is
  /// assigned as the first step of its own method, so none is null when that method starts calling
  /// it, and each stays set after the method returns.
  /// </summary>
  static Action<string,string,string,string,string,string> kvl,kvm,kvn;
  // every visible string once, in English, French, Spanish, German, Chinese.
  public static void Add() {
    // Each call appends the key to Keys, then passes the key and the five texts on in the fixed
    // order English, French, Spanish, German, Chinese. Every kvl line below must therefore list
    // its texts in that order, or a language shows another language's wording.
    kvl=delegate(string k,string en,string fr,string es,string de,string zh){Keys.Add(k);L.A(k,en,fr,es,de,zh);};
    // Texts without placeholders can go through F with no arguments: string.Format then returns
    // the template with nothing replaced.
    kvl("palBtn","Pallets (Excel)","Palettes (Excel)","Palés (Excel)","Paletten (Excel)","托盘清单 (Excel)");
    // {0} is the only placeholder. An argument that is a double, decimal or int is first turned
    // into a grouped, language-formatted string by Num; any other object is handed to
    // string.Format unchanged.
    kvl("palReading","Reading the packing list {0}…","Lecture de la liste de colisage {0}…","Leyendo la lista de empaque {0}…","Packliste {0} wird gelesen…","正在读取装箱单 {0}…");
    // Six placeholders in the same order in every language. A no-break space before {5} keeps the
    // label and the value on one line when the message wraps. The French text also uses no-break
    // spaces before its colons, while the Chinese text uses full-width punctuation and needs
    // neither.
    kvl("palDone","Packages: {0} · lines: {1} · pieces: {2} · gross weight: {3} · volume: {4}. Saved:\u00A0{5}","Colis\u00A0: {0} · lignes\u00A0: {1} · pièces\u00A0: {2} · poids brut\u00A0: {3} · volume\u00A0: {4}. Enregistré\u00A0:\u00A0{5}","Bultos: {0} · líneas: {1} · piezas: {2} · peso bruto: {3} · volumen: {4}. Guardado:\u00A0{5}","Packstücke: {0} · Zeilen: {1} · Stück: {2} · Bruttogewicht: {3} · Volumen: {4}. Gespeichert:\u00A0{5}","件数：{0} · 行数：{1} · 个数：{2} · 毛重：{3} · 体积：{4}。已保存：{5}");
    // {0} is a count of points and {1} a sheet name. Only the quote marks differ between
    // languages: straight quotes, guillemets with no-break spaces, German low-high quotes, Chinese
    // curly quotes.
    kvl("palDoneChecks","Points to check: {0}, sheet \"{1}\".","Points à vérifier\u00A0: {0}, feuille «\u00A0{1}\u00A0».","Puntos por revisar: {0}, hoja «{1}».","Zu prüfen: {0}, Blatt „{1}“.","需核对：{0} 处，见工作表“{1}”。");
    kvl("palFromPl","Read from the packing list {0}.","Lu dans la liste de colisage {0}.","Leído de la lista de empaque {0}.","Aus der Packliste {0} gelesen.","已从装箱单 {0} 读取。");
    kvl("palPickPl","Several packing lists: choose one.","Plusieurs listes de colisage\u00A0: choisissez-en une.","Varias listas de empaque: elija una.","Mehrere Packlisten: bitte eine wählen.","有多份装箱单：请选择一份。");
    // The text names the three header cues (part number, quantity, and package number or weight)
    // that a sheet needs before it counts as a packing list. {0} is filled by the caller's
    // argument.
    kvl("palNoPl","No packing list in {0}: no header with a part number, a quantity and a case number or a weight.","Pas de liste de colisage dans {0}\u00A0: aucun en-tête avec une référence, une quantité et un numéro de colis ou un poids.","No hay lista de empaque en {0}: ningún encabezado con referencia, cantidad y número de bulto o peso.","Keine Packliste in {0}: keine Kopfzeile mit Teilenummer, Menge und Kollonummer oder Gewicht.","{0} 中没有装箱单：未找到包含零件号、数量以及箱号或重量的表头。");
    kvl("palPick","Supplier's packing list","Liste de colisage du fournisseur","Lista de empaque del proveedor","Packliste des Lieferanten","供应商装箱单");
    // The palPdf texts share one form: {0} comes first in every language, and each ends by
    // advising the user to ask for the spreadsheet file instead of the PDF.
    kvl("palPdfNoText","{0}: no text can be read in this PDF (a scanned page or a picture). Ask the supplier for the Excel file.","{0}\u00A0: aucun texte lisible dans ce PDF (page scannée ou image). Demandez le fichier Excel au fournisseur.","{0}: no se puede leer ningún texto en este PDF (página escaneada o imagen). Pida el archivo Excel al proveedor.","{0}: In diesem PDF ist kein Text lesbar (gescannte Seite oder Bild). Bitten Sie den Lieferanten um die Excel-Datei.","{0}：此 PDF 中没有可读取的文字（扫描页或图片）。请向供应商索取 Excel 文件。");
    kvl("palPdfLocked","{0} is a protected PDF: its text cannot be read. Ask the supplier for the Excel file.","{0} est un PDF protégé\u00A0: son texte ne peut pas être lu. Demandez le fichier Excel au fournisseur.","{0} es un PDF protegido: su texto no se puede leer. Pida el archivo Excel al proveedor.","{0} ist ein geschütztes PDF: Sein Text kann nicht gelesen werden. Bitten Sie den Lieferanten um die Excel-Datei.","{0} 是受保护的 PDF：无法读取其文字。请向供应商索取 Excel 文件。");
    // {1} can hold a whole nested message. Num formats a PalSub argument through F, so a PalSub
    // carrying one of the palPdfWhy keys and its own arguments is rendered in the same language
    // and then placed inside the brackets.
    kvl("palPdfUnsure","{0}: the rows and columns of this PDF cannot be read with certainty ({1}). Ask the supplier for the Excel file.","{0}\u00A0: les lignes et colonnes de ce PDF ne peuvent pas être lues avec certitude ({1}). Demandez le fichier Excel au fournisseur.","{0}: las filas y columnas de este PDF no se pueden leer con certeza ({1}). Pida el archivo Excel al proveedor.","{0}: Zeilen und Spalten dieses PDF lassen sich nicht sicher lesen ({1}). Bitten Sie den Lieferanten um die Excel-Datei.","{0}：无法准确读取此 PDF 的行和列（{1}）。请向供应商索取 Excel 文件。");
    // palPdfWhyCut and palPdfWhyBig have no placeholders and read as lower-case phrases. That lets
    // them sit inside the brackets of palPdfUnsure without changing the capitalisation.
    kvl("palPdfWhyCut","the table is printed on several pages side by side","le tableau est imprimé sur plusieurs pages côte à côte","la tabla está impresa en varias páginas una al lado de otra","die Tabelle ist auf mehrere Seiten nebeneinander gedruckt","表格被并排打印在多页上");
    kvl("palPdfWhyBig","the file is too large to be read whole","le fichier est trop volumineux pour être lu en entier","el archivo es demasiado grande para leerlo entero","die Datei ist zu groß, um ganz gelesen zu werden","文件太大，无法完整读取");
    // {0} is a page number. When it is an int, Num groups its digits, so page 1200 appears as
    // "1,200" in English and "1.200" in German.
    kvl("palPdfWhyRow","page {0}: the text \"{1}\" is as close to the line above as to the line below","page {0}\u00A0: le texte «\u00A0{1}\u00A0» est aussi proche de la ligne du dessus que de celle du dessous","página {0}: el texto «{1}» está tan cerca de la fila de arriba como de la de abajo","Seite {0}: Der Text „{1}“ ist der Zeile darüber so nah wie der Zeile darunter","第 {0} 页：文字“{1}”与上一行和下一行的距离相同");
    // Needs three arguments in order: the page, then the two column titles. If a template has a
    // placeholder with no matching argument, string.Format throws a FormatException.
    kvl("palPdfWhyTwo","page {0}: the column titles \"{1}\" and \"{2}\" fall in one column","page {0}\u00A0: les titres de colonne «\u00A0{1}\u00A0» et «\u00A0{2}\u00A0» tombent dans une même colonne","página {0}: los títulos de columna «{1}» y «{2}» caen en una misma columna","Seite {0}: Die Spaltentitel „{1}“ und „{2}“ fallen in eine Spalte","第 {0} 页：列标题“{1}”和“{2}”落在同一列");
    kvl("palPdfWhyCol","page {0}: the column title \"{1}\" is as close to two columns","page {0}\u00A0: le titre de colonne «\u00A0{1}\u00A0» est aussi proche de deux colonnes","página {0}: el título de columna «{1}» está igual de cerca de dos columnas","Seite {0}: Der Spaltentitel „{1}“ ist zwei Spalten gleich nah","第 {0} 页：列标题“{1}”与两列的距离相同");
    kvl("palPdfWhyLost","page {0}: the text \"{1}\" cannot be placed in a line of the list for certain","page {0}\u00A0: le texte «\u00A0{1}\u00A0» ne peut être rattaché avec certitude à aucune ligne de la liste","página {0}: el texto «{1}» no se puede asignar con certeza a ninguna línea de la lista","Seite {0}: Der Text „{1}“ lässt sich keiner Zeile der Liste sicher zuordnen","第 {0} 页：无法确定文字“{1}”属于清单的哪一行");
    kvl("palPdfWhyLeft","page {0}: the line \"{1}\" holds figures but no part and quantity under the column titles","page {0}\u00A0: la ligne «\u00A0{1}\u00A0» contient des chiffres, mais pas de référence et de quantité sous les titres de colonne","página {0}: la línea «{1}» contiene cifras, pero ninguna referencia y cantidad bajo los títulos de columna","Seite {0}: Die Zeile „{1}“ enthält Zahlen, aber keine Teilenummer und Menge unter den Spaltentiteln","第 {0} 页：行“{1}”含有数字，但列标题下没有零件号和数量");
    // The file extensions are fixed literals inside each translation and are not formatted. Only
    // {0} comes from the caller.
    kvl("palLaterFormat","{0}: packing lists are read from Excel (.xlsx, .xls), Word (.docx), CSV or PDF files. Open it in Excel and save it as .xlsx, or in Word and save it as .docx.","{0}\u00A0: les listes de colisage sont lues dans les fichiers Excel (.xlsx, .xls), Word (.docx), CSV ou PDF. Ouvrez-la dans Excel et enregistrez-la en .xlsx, ou dans Word et enregistrez-la en .docx.","{0}: las listas de empaque se leen de archivos Excel (.xlsx, .xls), Word (.docx), CSV o PDF. Ábrala en Excel y guárdela como .xlsx, o en Word y guárdela como .docx.","{0}: Packlisten werden aus Excel- (.xlsx, .xls), Word- (.docx), CSV- oder PDF-Dateien gelesen. In Excel öffnen und als .xlsx speichern oder in Word öffnen und als .docx speichern.","{0}：装箱单从 Excel（.xlsx、.xls）、Word（.docx）、CSV 或 PDF 文件读取。请在 Excel 中打开并另存为 .xlsx，或在 Word 中打开并另存为 .docx。");
    // palBusyFile, palEdited, palNotRecorded and palDeniedFile all take {0} as the name that could
    // not be used and {1} as the name actually written. Callers can therefore pass the same two
    // arguments to whichever key applies.
    kvl("palBusyFile","{0} is open in another program: saved as {1}.","{0} est ouvert dans un autre programme\u00A0: enregistré sous {1}.","{0} está abierto en otro programa: guardado como {1}.","{0} ist in einem anderen Programm geöffnet: gespeichert als {1}.","{0} 已被其他程序打开：已另存为 {1}。");
    kvl("palEdited","{0} was changed by hand after it was made: it is kept, and the new file is {1}.","{0} a été modifié à la main après sa création\u00A0: il est conservé, le nouveau fichier est {1}.","{0} se modificó a mano después de crearse: se conserva, el archivo nuevo es {1}.","{0} wurde nach dem Erstellen von Hand geändert: Sie bleibt erhalten, die neue Datei ist {1}.","{0} 生成后被手动修改过：已保留原文件，新文件为 {1}。");
    kvl("palNotRecorded","{0} was not made by this program, or its making was not recorded: it is kept, and the new file is {1}.","{0} n'a pas été créé par ce programme, ou sa création n'a pas été notée\u00A0: il est conservé, le nouveau fichier est {1}.","{0} no fue creado por este programa, o su creación no quedó anotada: se conserva, el archivo nuevo es {1}.","{0} wurde nicht von diesem Programm erstellt, oder die Erstellung wurde nicht vermerkt: Die Datei bleibt erhalten, die neue Datei ist {1}.","{0} 不是本程序生成的，或其生成记录未能保存：已保留原文件，新文件为 {1}。");
    kvl("palDeniedFile","{0} cannot be replaced (read-only, or access refused): saved as {1}.","{0} ne peut pas être remplacé (lecture seule, ou accès refusé)\u00A0: enregistré sous {1}.","{0} no se puede reemplazar (solo lectura, o acceso denegado): guardado como {1}.","{0} kann nicht ersetzt werden (schreibgeschützt oder Zugriff verweigert): gespeichert als {1}.","{0} 无法替换（只读或拒绝访问）：已另存为 {1}。");
    kvl("palReadFail","{0} could not be read: {1}.","{0} n'a pas pu être lu\u00A0: {1}.","No se pudo leer {0}: {1}.","{0} konnte nicht gelesen werden: {1}.","无法读取 {0}：{1}。");
    // The doubled backslash is a C# escape, so the text shows a single backslash in the example
    // folder path.
    kvl("palPathLong","The folder {0} is too deep for Windows file names: move the IMS folder higher (for example C:\\IMS).","Le dossier {0} est trop profond pour les noms de fichiers Windows\u00A0: placez le dossier IMS plus haut (par exemple C:\\IMS).","La carpeta {0} es demasiado profunda para los nombres de archivo de Windows: mueva la carpeta IMS más arriba (por ejemplo C:\\IMS).","Der Ordner {0} ist für Windows-Dateinamen zu tief: den IMS-Ordner weiter oben ablegen (zum Beispiel C:\\IMS).","文件夹 {0} 层级过深，超出 Windows 文件名长度：请把 IMS 文件夹移到更上层（例如 C:\\IMS）。");
    kvl("palNoApp","No program on this PC opens .xlsx files (Excel, or the free LibreOffice): open the folder with \"{0}\".","Aucun programme de ce poste n'ouvre les fichiers .xlsx (Excel, ou LibreOffice, gratuit)\u00A0: ouvrez le dossier avec «\u00A0{0}\u00A0».","Ningún programa de este equipo abre archivos .xlsx (Excel, o LibreOffice, gratuito): abra la carpeta con «{0}».","Kein Programm auf diesem PC öffnet .xlsx-Dateien (Excel oder das kostenlose LibreOffice): den Ordner mit „{0}“ öffnen.","本机没有可打开 .xlsx 文件的程序（Excel 或免费的 LibreOffice）：请点击“{0}”。");
    kvl("palWriteError","{0} could not be saved: {1}.","{0} n'a pas pu être enregistré\u00A0: {1}.","No se pudo guardar {0}: {1}.","{0} konnte nicht gespeichert werden: {1}.","无法保存 {0}：{1}。");
    kvl("palBookTooLarge","The package sheets of {0} are too large to be made on this PC: check the package numbers of the list.","Les fiches colis de {0} sont trop volumineuses pour ce poste\u00A0: vérifiez les numéros de colis de la liste.","Las fichas de bultos de {0} son demasiado grandes para este equipo: revise los números de bulto de la lista.","Die Kollo-Blätter von {0} sind für diesen PC zu groß: die Kollonummern der Liste prüfen.","{0} 的件单过大，本机无法生成：请核对清单中的箱号。");
    // {1} is a row count. An int goes through Num with the "#,##0" pattern, so 65536 appears as
    // "65,536" in English and with a no-break space as separator in French.
    kvl("palRowsCut","{0} is too long to be read whole (only its first {1} rows were read), so nothing was made. Save it as an Excel workbook (.xlsx) and use that file.","{0} est trop long pour être lu en entier (seules ses {1} premières lignes ont été lues) : rien n'a été créé. Enregistrez-le comme classeur Excel (.xlsx) et utilisez ce fichier.","{0} es demasiado largo para leerlo entero (solo se leyeron sus primeras {1} filas), así que no se creó nada. Guárdelo como libro de Excel (.xlsx) y use ese archivo.","{0} ist zu lang, um ganz gelesen zu werden (nur die ersten {1} Zeilen wurden gelesen); es wurde nichts erstellt. Speichern Sie die Datei als Excel-Arbeitsmappe (.xlsx) und verwenden Sie diese.","{0} 太长，无法完整读取（只读取了前 {1} 行），因此未生成任何内容。请将其另存为 Excel 工作簿（.xlsx）后使用该文件。");
    kvl("palWordCut","{0} is too long or too complex to be read whole (only {1} rows were read): nothing was made. Copy the table into Excel, save it as .xlsx and use that file.","{0} est trop long ou trop complexe pour être lu en entier (seules {1} lignes ont été lues)\u00A0: rien n'a été créé. Copiez le tableau dans Excel, enregistrez au format .xlsx et utilisez ce fichier.","{0} es demasiado largo o complejo para leerlo entero (solo se leyeron {1} filas): no se creó nada. Copie la tabla en Excel, guarde el archivo como .xlsx y úselo.","{0} ist zu lang oder zu komplex, um ganz gelesen zu werden (nur {1} Zeilen gelesen): nichts wurde erstellt. Die Tabelle in Excel kopieren, als .xlsx speichern und diese Datei verwenden.","{0} 太长或太复杂，无法完整读取（只读取了 {1} 行），因此未生成任何内容。请将表格复制到 Excel，另存为 .xlsx 后使用该文件。");
    // The size limits in this sentence are written out in each translation. They are literal text
    // and are not produced from any argument.
    kvl("palTooLarge","The file is too large to read here (over 64 MB of content, or more than a million rows): save the packing list sheet alone as a new file and use that one.","Le fichier est trop volumineux pour être lu ici (plus de 64 Mo de contenu, ou plus d'un million de lignes)\u00A0: enregistrez la feuille de la liste de colisage seule dans un nouveau fichier et utilisez celui-ci.","El archivo es demasiado grande para leerlo aquí (más de 64 MB de contenido, o más de un millón de filas): guarde solo la hoja de la lista de empaque en un archivo nuevo y use ese.","Die Datei ist zu groß, um hier gelesen zu werden (über 64 MB Inhalt oder mehr als eine Million Zeilen): nur das Blatt der Packliste als neue Datei speichern und diese verwenden.","文件太大，无法在此读取（内容超过 64 MB 或超过一百万行）：请将装箱单工作表单独另存为新文件后使用。");
    // The range (2) to (99) is literal text in every language and is not a placeholder.
    kvl("palNoFreeName","{0} and the names (2) to (99) beside it are all open in another program or changed by hand: nothing was saved. Close or move some of them, then try again.","{0} et les noms (2) à (99) à côté sont tous ouverts dans un autre programme ou modifiés à la main\u00A0: rien n'a été enregistré. Fermez ou déplacez-en quelques-uns, puis réessayez.","{0} y los nombres (2) a (99) junto a él están todos abiertos en otro programa o modificados a mano: no se guardó nada. Cierre o mueva algunos y vuelva a intentarlo.","{0} und die Namen (2) bis (99) daneben sind alle in einem anderen Programm geöffnet oder von Hand geändert: Nichts wurde gespeichert. Einige schließen oder verschieben, dann erneut versuchen.","{0} 及其旁边的 (2) 至 (99) 均已被其他程序打开或被手动修改：未保存任何文件。请关闭或移走其中一些后重试。");
    // {2} is a count. When passed as an int it is grouped by Num in the target language, while {0}
    // and {1} are placed as given.
    kvl("palBreaksCap","From package {0} on, sheet \"{1}\" no longer starts each package on a new page (Excel allows at most {2} page breaks), and their page is not given.","À partir du colis {0}, la feuille «\u00A0{1}\u00A0» ne commence plus chaque colis sur une nouvelle page (Excel accepte au plus {2} sauts de page) et leur page n'est pas indiquée.","A partir del bulto {0}, la hoja «{1}» ya no empieza cada bulto en una página nueva (Excel admite como máximo {2} saltos de página) y no se indica su página.","Ab Kollo {0} beginnt Blatt „{1}“ nicht mehr jedes Kollo auf einer neuen Seite (Excel erlaubt höchstens {2} Seitenumbrüche), und ihre Seite ist nicht angegeben.","从第 {0} 件起，工作表“{1}”不再每件另起一页（Excel 最多允许 {2} 个分页符），也不再注明其页码。");
    // The Chinese version places {1} before {0}. string.Format picks arguments by index, not by
    // position in the text, so callers pass the same order for all languages.
    kvl("palCorrBad","{0} line(s) of {1} could not be read and were skipped.","{0} ligne(s) de {1} illisible(s), ignorée(s).","{0} línea(s) de {1} ilegible(s), omitida(s).","{0} Zeile(n) von {1} unlesbar, übersprungen.","{1} 中有 {0} 行无法读取，已跳过。");
    kvl("palShSheets","Package sheets","Fiches colis","Fichas de bultos","Kollo-Blätter","件单");
    kvl("palShSummary","Summary","Résumé","Resumen","Übersicht","汇总");
    kvl("palShParts","Parts","Pièces","Piezas","Teile","零件");
    kvl("palShChecks","Checks","Contrôles","Controles","Prüfungen","核对");
    // The two numbers are a position and a total. With ints, 1000 / 1200 becomes "1,000 / 1,200"
    // in English and "1.000 / 1.200" in German.
    kvl("palPkgTitle","PACKAGE {0} / {1}","COLIS {0} / {1}","BULTO {0} / {1}","KOLLO {0} / {1}","第 {0} 件 / 共 {1} 件");
    kvl("palPkgCont","PACKAGE {0} (continued)","COLIS {0} (suite)","BULTO {0} (continuación)","KOLLO {0} (Fortsetzung)","第 {0} 件（续）");
    kvl("palNoCase","WITHOUT A PACKAGE NUMBER","SANS NUMÉRO DE COLIS","SIN NÚMERO DE BULTO","OHNE KOLLONUMMER","无箱号");
    kvl("palNoCaseShort","without a package number","sans numéro de colis","sin número de bulto","ohne Kollonummer","无箱号");
    kvl("palTotal","Total","Total","Total","Summe","合计");
    // The palKind_ keys are a base name plus a suffix. The entry with nothing after the underscore
    // holds the generic word, so a key built by appending an empty kind still resolves. The plural
    // set has no empty-suffix entry, and In returns the key text itself for "palKindPl_".
    kvl("palKind_pallet","Wooden pallet","Palette bois","Palé de madera","Holzpalette","木托盘");
    kvl("palKind_case","Wooden case","Caisse bois","Caja de madera","Holzkiste","木箱");
    kvl("palKind_carton","Carton","Carton","Caja de cartón","Karton","纸箱");
    kvl("palKind_","Package","Colis","Bulto","Packstück","包装件");
    kvl("palKindPl_pallet","Wooden pallets","Palettes bois","Palés de madera","Holzpaletten","木托盘");
    kvl("palKindPl_case","Wooden cases","Caisses bois","Cajas de madera","Holzkisten","木箱");
    kvl("palKindPl_carton","Cartons","Cartons","Cajas de cartón","Kartons","纸箱");
    // {0} takes a kind word, for example one of the palKind_ texts already in the chosen language,
    // and wraps it with the note about the deduction.
    kvl("palDeduced","{0} (type deduced from the totals)","{0} (type déduit des totaux)","{0} (tipo deducido de los totales)","{0} (Art aus den Summen abgeleitet)","{0}（类型由合计推断）");
    kvl("palNoDims","size not given","dimensions non indiquées","medidas no indicadas","Maße nicht angegeben","未注明尺寸");
    // {0} is a weight. A double is rounded to at most two decimals with trailing zeros dropped:
    // 1234.5 becomes "1,234.5" in English and "1.234,5" in German.
    kvl("palWeights","Declared gross {0} kg","Poids déclaré {0} kg","Peso declarado {0} kg","Angegeben {0} kg brutto","申报毛重 {0} kg");
    kvl("palNoWeight","Declared weight not given","Poids déclaré non indiqué","Peso declarado no indicado","Kein Gewicht angegeben","未申报重量");
    // palContent, palContentG and palContentN give a choice between both weights, gross only, or
    // net only. Each contains exactly the placeholders for the weights it shows.
    kvl("palContent","contents: gross {0} kg, net {1} kg","contenu : brut {0} kg, net {1} kg","contenido: bruto {0} kg, neto {1} kg","Inhalt: brutto {0} kg, netto {1} kg","内装：毛重 {0} kg，净重 {1} kg");
    kvl("palContentG","contents: gross {0} kg","contenu : brut {0} kg","contenido: bruto {0} kg","Inhalt: brutto {0} kg","内装：毛重 {0} kg");
    kvl("palContentN","contents: net {0} kg","contenu : net {0} kg","contenido: neto {0} kg","Inhalt: netto {0} kg","内装：净重 {0} kg");
    kvl("palCounts","Part numbers: {0} · pieces: {1}","Références : {0} · pièces : {1}","Referencias: {0} · piezas: {1}","Teilenummern: {0} · Stück: {1}","零件号：{0} · 个数：{1}");
    // {2} comes first in every language, but callers still pass the supplier, then the list, then
    // the date, because placeholders are matched by index.
    kvl("palSource","Printed {2} · supplier {0} · packing list {1}","Imprimé le {2} · fournisseur {0} · liste de colisage {1}","Impreso el {2} · proveedor {0} · lista de empaque {1}","Gedruckt am {2} · Lieferant {0} · Packliste {1}","打印于 {2} · 供应商 {0} · 装箱单 {1}");
    // The upper-case texts (palToCheck, palPkgTitle, palNoCase, palSumTitle) keep their capitals
    // in each translation. Nothing in this class changes case.
    kvl("palToCheck","TO CHECK: {0}","À VÉRIFIER : {0}","POR REVISAR: {0}","ZU PRÜFEN: {0}","需核对：{0}");
    kvl("palAlsoIn","also in {0}","aussi dans {0}","también en {0}","auch in {0}","另见 {0}");
    // The palCol keys are short column headings with no placeholders, so F and In return the same
    // string for them.
    kvl("palColItem","Item","N°","N.º","Pos.","序号");
    kvl("palColPart","Part number","Référence","Referencia","Teilenummer","零件号");
    kvl("palColName","Description","Désignation","Descripción","Bezeichnung","品名");
    kvl("palColUnit","Unit","Unité","Unidad","Einheit","单位");
    kvl("palColQty","Qty","Qté","Cant.","Menge","数量");
    kvl("palColLineQty","Qty of the line","Qté de la ligne","Cant. de la línea","Menge der Zeile","该行数量");
    kvl("palColNetU","Net kg/u","Net kg/u","Neto kg/u","Netto kg/St.","单件净重 kg");
    kvl("palColGrossU","Gross kg/u","Brut kg/u","Bruto kg/u","Brutto kg/St.","单件毛重 kg");
    kvl("palColGross","Gross kg","Brut kg","Bruto kg","Brutto kg","毛重 kg");
    kvl("palColNote","Note","Note","Nota","Hinweis","备注");
    kvl("palColPkg","Package","Colis","Bulto","Kollo","件号");
    kvl("palColKind","Type","Type","Tipo","Art","类型");
    kvl("palColDims","L × W × H (cm)","L × l × H (cm)","L × A × H (cm)","L × B × H (cm)","长×宽×高 (cm)");
    kvl("palColDeclared","Declared kg","Déclaré kg","Declarado kg","Angegeben kg","申报 kg");
    kvl("palColContent","Contents kg","Contenu kg","Contenido kg","Inhalt kg","内装 kg");
    kvl("palColDiff","Difference kg","Écart kg","Diferencia kg","Abweichung kg","差异 kg");
    kvl("palColRefs","Part numbers","Références","Referencias","Teilenummern","零件号");
    kvl("palColPieces","Pieces","Pièces","Piezas","Stück","个数");
    kvl("palColPage","Page","Page","Página","Seite","页");
    kvl("palColLevel","Level","Niveau","Nivel","Stufe","级别");
    kvl("palColWhere","Where","Où","Dónde","Wo","位置");
    kvl("palColMsg","Check","Contrôle","Control","Prüfung","核对内容");
    kvl("palColCode","Code","Code","Código","Code","代码");
    // The three level names palLvlB, palLvlW and palLvlI are single words in every language.
    kvl("palLvlB","Blocking","Bloquant","Bloqueante","Blockierend","阻断");
    kvl("palLvlW","To check","À vérifier","Por revisar","Zu prüfen","需核对");
    kvl("palLvlI","Information","Information","Información","Information","信息");
    kvl("palSumTitle","PACKING LIST BY PACKAGE","LISTE DE COLISAGE PAR COLIS","LISTA DE EMPAQUE POR BULTO","PACKLISTE NACH KOLLI","按件装箱单");
    kvl("palSumDeclared","Declared","Déclaré","Declarado","Angegeben","申报");
    kvl("palSumComputed","Computed","Calculé","Calculado","Berechnet","计算");
    kvl("palSumPackages","Packages","Colis","Bultos","Packstücke","件数");
    kvl("palSumNet","Net weight (kg)","Poids net (kg)","Peso neto (kg)","Nettogewicht (kg)","净重 (kg)");
    kvl("palSumGross","Gross weight (kg)","Poids brut (kg)","Peso bruto (kg)","Bruttogewicht (kg)","毛重 (kg)");
    kvl("palSumGrossPk","Gross weight of the packages (kg)","Poids brut des colis (kg)","Peso bruto de los bultos (kg)","Bruttogewicht der Kolli (kg)","各件毛重合计 (kg)");
    kvl("palSumVolume","Volume (m³)","Volume (m³)","Volumen (m³)","Volumen (m³)","体积 (m³)");
    // {0} is a sheet name and {1} a column name. The key-press text is written separately in each
    // language, with German using its own key label.
    kvl("palSumHint","To print every package: sheet \"{0}\", Ctrl+P (one page per package). To print one again: its page in column \"{1}\".","Pour imprimer tous les colis : feuille « {0} », Ctrl+P (une page par colis). Pour en réimprimer un : sa page dans la colonne « {1} ».","Para imprimir todos los bultos: hoja «{0}», Ctrl+P (una página por bulto). Para reimprimir uno: su página en la columna «{1}».","Alle Kolli drucken: Blatt „{0}“, Strg+P (eine Seite je Kollo). Ein Kollo erneut drucken: seine Seite in Spalte „{1}“.","打印全部：工作表“{0}”，Ctrl+P（每件一页）。重印某一件：见“{1}”列中的页码。");
    // No placeholders. The sentence describes replacement behaviour that is carried out by code
    // outside this class.
    kvl("palHandNote","Changes typed in this workbook are not carried over: when it is made again, the program keeps this file and writes a new one.","Les modifications saisies dans ce classeur ne sont pas reprises : s'il est recréé, le programme garde ce fichier et en écrit un nouveau.","Los cambios escritos en este libro no se conservan en el nuevo: si se vuelve a crear, el programa guarda este archivo y escribe otro.","In dieser Mappe eingegebene Änderungen werden nicht übernommen: Beim erneuten Erstellen bleibt diese Datei erhalten und eine neue wird geschrieben.","在本工作簿中手动输入的修改不会被带入新文件：重新生成时程序保留本文件并另写新文件。");
    kvl("palFooter","package sentences","phrases des colis","frases de los bultos","Kollo-Angaben","包装说明");
    // palRdOf and palRdList take one or two values. {0} in palRdList can be a joined list: a
    // PalSub with an empty key makes Num join its arguments with the palSep text.
    kvl("palRdOf","package {0} of {1}","colis {0} sur {1}","bulto {0} de {1}","Kollo {0} von {1}","第 {0} 件（共 {1} 件）");
    kvl("palRdList","packages {0}","colis {0}","bultos {0}","Kolli {0}","第 {0} 件");
    // palRdThousands and palRdDecimal name the two separators. Their counterparts in number
    // formatting are the NumberGroupSeparator and NumberDecimalSeparator values set in Nfi.
    kvl("palRdThousands","thousands separator","séparateur de milliers","separador de miles","Tausendertrennzeichen","千位分隔符");
    kvl("palRdDecimal","decimal mark","séparateur décimal","separador decimal","Dezimaltrennzeichen","小数点");
    // This is the separator Num places between the parts of a PalSub with an empty key. French
    // uses a space on both sides, Chinese a full-width semicolon with no spaces. For example, a
    // PalSub joining "1" and "2" becomes "1; 2" in English and "1 ; 2" in French.
    kvl("palSep","; "," ; ","; ","; ","；");
    // palSplit1 covers a single package and palSplitN a range of packages with the same amount.
    // The Chinese forms add a counter word after the quantity.
    kvl("palSplit1","package {0}: {1}","colis {0} : {1}","bulto {0}: {1}","Kollo {0}: {1}","第 {0} 件：{1} 个");
    kvl("palSplitN","packages {0}-{1}: {2} each","colis {0} à {1} : {2} chacun","bultos {0} a {1}: {2} cada uno","Kolli {0} bis {1}: je {2}","第 {0}–{1} 件：各 {2} 个");
    // The palC_ keys are the check messages. Their letters and numbers are kept exactly as
    // registered, because callers look them up by key text and In falls back to showing the key
    // itself when a key is not found.
    kvl("palC_H1","No packing-list table: no row with a part number, a quantity and a case number or a weight.","Pas de tableau de colisage : aucune ligne avec une référence, une quantité et un numéro de colis ou un poids.","Sin tabla de empaque: ninguna fila con referencia, cantidad y número de bulto o peso.","Keine Packlistentabelle: keine Zeile mit Teilenummer, Menge und Kollonummer oder Gewicht.","没有装箱表：没有包含零件号、数量以及箱号或重量的行。");
    // {0} is a line number and {1} whatever the caller puts in the brackets. {2} is the raw cell
    // text, shown in quotes.
    kvl("palC_L1","Line {0} ({1}): no readable package number (\"{2}\").","Ligne {0} ({1}) : pas de numéro de colis lisible (« {2} »).","Línea {0} ({1}): sin número de bulto legible («{2}»).","Zeile {0} ({1}): keine lesbare Kollonummer („{2}“).","第 {0} 行（{1}）：无法识别箱号（“{2}”）。");
    kvl("palC_L1e","Line {0} ({1}): the package-number cell is empty.","Ligne {0} ({1}) : la cellule du numéro de colis est vide.","Línea {0} ({1}): la celda del número de bulto está vacía.","Zeile {0} ({1}): Die Zelle der Kollonummer ist leer.","第 {0} 行（{1}）：箱号单元格为空。");
    // {0} is expected to be a button label, which the caller must supply already translated or as
    // a PalSub so that Num translates it.
    kvl("palC_L1n","This list has no package-number column: choose it with \"{0}\" in the Documents window.","Cette liste n'a pas de colonne de numéro de colis : choisissez-la avec « {0} » dans la fenêtre Documents.","Esta lista no tiene columna de número de bulto: elíjala con «{0}» en la ventana Documentos.","Diese Liste hat keine Spalte für die Kollonummer: Wählen Sie sie mit „{0}“ im Fenster Dokumente.","此清单没有箱号列：请在“单据”窗口中用“{0}”选择该列。");
    // {3} appears twice: once as one reading and again as the value adopted. Six arguments are
    // needed, {0} to {5}.
    kvl("palC_L2","Line {0} ({1}): \"{2}\" gives {3} or {4}, the line says {5}; read as {3}.","Ligne {0} ({1}) : « {2} » donne {3} ou {4}, la ligne dit {5} ; lu comme {3}.","Línea {0} ({1}): «{2}» da {3} o {4}, la línea dice {5}; leído como {3}.","Zeile {0} ({1}): „{2}“ ergibt {3} oder {4}, die Zeile sagt {5}; gelesen als {3}.","第 {0} 行（{1}）：“{2}”得出 {3} 或 {4} 个，该行为 {5}；按 {3} 读取。");
    // This variant never uses {4}. string.Format ignores extra arguments, so the same six-value
    // array built for palC_L2 can be passed here unchanged.
    kvl("palC_L2s","Line {0} ({1}): \"{2}\" adds up to {3}, the line says {5}; read as {3}.","Ligne {0} ({1}) : « {2} » totalise {3}, la ligne dit {5} ; lu comme {3}.","Línea {0} ({1}): «{2}» suma {3}, la línea dice {5}; leído como {3}.","Zeile {0} ({1}): „{2}“ ergibt zusammen {3}, die Zeile sagt {5}; gelesen als {3}.","第 {0} 行（{1}）：“{2}”合计 {3} 个，该行为 {5}；按 {3} 读取。");
    kvl("palC_L3","Line {0} ({1}): \"{2}\" read as {3}; it could also mean {4}.","Ligne {0} ({1}) : « {2} » lu comme {3} ; peut aussi signifier {4}.","Línea {0} ({1}): «{2}» leído como {3}; también puede significar {4}.","Zeile {0} ({1}): „{2}“ gelesen als {3}; kann auch {4} bedeuten.","第 {0} 行（{1}）：“{2}”按 {3} 读取；也可能是 {4}。");
    kvl("palC_L4","Line {0} ({1}): net weight {2} kg per unit above the gross {3} kg.","Ligne {0} ({1}) : poids net {2} kg par unité supérieur au brut {3} kg.","Línea {0} ({1}): peso neto {2} kg por unidad mayor que el bruto {3} kg.","Zeile {0} ({1}): Nettogewicht {2} kg je Stück über dem Bruttogewicht {3} kg.","第 {0} 行（{1}）：单件净重 {2} kg 大于毛重 {3} kg。");
    kvl("palC_L6","Weights read as totals per line: the header does not say \"per unit\" or \"total\".","Poids lus comme totaux par ligne : l'en-tête ne dit pas « unitaire » ou « total ».","Pesos leídos como totales por línea: el encabezado no dice «unitario» o «total».","Gewichte als Zeilensummen gelesen: Die Kopfzeile sagt nicht „je Stück“ oder „gesamt“.","重量按每行合计读取：表头未注明“单件”或“合计”。");
    // {2} and {3} are filled by the caller. A PalSub whose key is palRdThousands or palRdDecimal
    // would be rendered in the message's own language.
    kvl("palC_L8","Column \"{0}\": numbers such as \"{1}\" are read as {2} ({3} assumed); check the column.","Colonne « {0} » : des nombres comme « {1} » sont lus {2} ({3} supposé) ; vérifiez la colonne.","Columna «{0}»: números como «{1}» se leen como {2} ({3} supuesto); revise la columna.","Spalte „{0}“: Zahlen wie „{1}“ werden als {2} gelesen ({3} angenommen); Spalte prüfen.","列“{0}”：“{1}”之类的数字按 {2} 读取（假定为{3}）；请核对该列。");
    // {4} can be a nested list. A PalSub with an empty key holding palSplit1 or palSplitN
    // sub-messages is joined with palSep by Num, each part formatted in the same language.
    kvl("palC_L9","Line {0} ({1}): quantity {2} over {3} packages, shared by default: {4}.","Ligne {0} ({1}) : quantité {2} sur {3} colis, répartie par défaut : {4}.","Línea {0} ({1}): cantidad {2} en {3} bultos, repartida por defecto: {4}.","Zeile {0} ({1}): Menge {2} auf {3} Kolli, standardmäßig verteilt: {4}.","第 {0} 行（{1}）：数量 {2} 分到 {3} 件，按默认分配：{4}。");
    kvl("palC_P1","Package {0}: {1} kg of goods listed, but no size or weight in the packing list.","Colis {0} : {1} kg de marchandises listées, mais ni dimensions ni poids dans la liste.","Bulto {0}: {1} kg de mercancía listada, pero sin medidas ni peso en la lista.","Kollo {0}: {1} kg Ware gelistet, aber weder Maße noch Gewicht in der Packliste.","第 {0} 件：列有 {1} kg 货物，但装箱单中没有尺寸和重量。");
    kvl("palC_P1p","Package {0}: no size or weight in the packing list (pieces listed: {1}).","Colis {0} : ni dimensions ni poids dans la liste (pièces listées : {1}).","Bulto {0}: sin medidas ni peso en la lista (piezas listadas: {1}).","Kollo {0}: weder Maße noch Gewicht in der Packliste (gelistete Stück: {1}).","第 {0} 件：装箱单中没有尺寸和重量（列有 {1} 个）。");
    // palC_P3 and palC_P4 take the same four values in the same order: package, declared weight,
    // contents weight, difference. Only the direction of the wording changes.
    kvl("palC_P3","Package {0}: declared {1} kg, lighter than its contents ({2} kg gross, difference {3} kg).","Colis {0} : déclaré {1} kg, plus léger que son contenu ({2} kg brut, écart {3} kg).","Bulto {0}: declarado {1} kg, más ligero que su contenido ({2} kg bruto, diferencia {3} kg).","Kollo {0}: angegeben {1} kg, leichter als sein Inhalt ({2} kg brutto, Abweichung {3} kg).","第 {0} 件：申报 {1} kg，轻于内装货物（毛重 {2} kg，差 {3} kg）。");
    kvl("palC_P4","Package {0}: declared {1} kg, far heavier than its contents ({2} kg gross, difference {3} kg).","Colis {0} : déclaré {1} kg, bien plus lourd que son contenu ({2} kg brut, écart {3} kg).","Bulto {0}: declarado {1} kg, mucho más pesado que su contenido ({2} kg bruto, diferencia {3} kg).","Kollo {0}: angegeben {1} kg, viel schwerer als sein Inhalt ({2} kg brutto, Abweichung {3} kg).","第 {0} 件：申报 {1} kg，远重于内装货物（毛重 {2} kg，差 {3} kg）。");
    kvl("palC_P6","Package {0}: the weight given, {1} kg, is the declared total gross weight; it is not taken as this package's weight.","Colis {0} : le poids indiqué, {1} kg, est le poids brut total déclaré ; il n'est pas pris comme poids du colis.","Bulto {0}: el peso indicado, {1} kg, es el peso bruto total declarado; no se toma como peso del bulto.","Kollo {0}: das genannte Gewicht von {1} kg ist das angegebene Gesamtbruttogewicht; es wird nicht als Gewicht des Kollos übernommen.","第 {0} 件：所注重量 {1} kg 即申报总毛重，未作为该件重量。");
    kvl("palC_P7","Packages {0} to {1}: {2} kg read for each one (the list says neither \"each\" nor \"total\").","Colis {0} à {1} : {2} kg lu pour chacun (la liste ne dit ni « chacun » ni « total »).","Bultos {0} a {1}: {2} kg leídos para cada uno (la lista no dice «cada uno» ni «total»).","Kolli {0} bis {1}: {2} kg je Kollo gelesen (die Liste sagt weder „je“ noch „gesamt“).","第 {0}–{1} 件：按每件 {2} kg 读取（清单未注明“每件”或“合计”）。");
    // {0} takes a weight name. The palGrossWt or palNetWt text, or a PalSub naming one of them,
    // gives the sentence its subject in the same language.
    kvl("palC_T2","{0} declared: {1} kg; computed from the lines: {2} kg.","{0} déclaré : {1} kg ; calculé sur les lignes : {2} kg.","{0} declarado: {1} kg; calculado de las líneas: {2} kg.","Angegebenes {0}: {1} kg; aus den Zeilen berechnet: {2} kg.","{0}申报：{1} kg；按各行计算：{2} kg。");
    kvl("palGrossWt","Gross weight","Poids brut","Peso bruto","Bruttogewicht","毛重");
    kvl("palNetWt","Net weight","Poids net","Peso neto","Nettogewicht","净重");
    kvl("palC_T3","Packages declared: {0}, found: {1}.","Colis déclarés : {0}, trouvés : {1}.","Bultos declarados: {0}, encontrados: {1}.","Kolli angegeben: {0}, gefunden: {1}.","申报件数：{0}，找到：{1}。");
    // palC_T4, palC_T4k and palC_T4v share their argument positions. T4k shows only {0} and {2},
    // T4v only {1} and {3}, so one four-value array serves all three.
    kvl("palC_T4","Packages total {0} kg and {1} m³; declared {2} kg and {3} m³.","Total des colis {0} kg et {1} m³ ; déclaré {2} kg et {3} m³.","Total de bultos {0} kg y {1} m³; declarado {2} kg y {3} m³.","Kolli gesamt {0} kg und {1} m³; angegeben {2} kg und {3} m³.","各件合计 {0} kg、{1} m³；申报 {2} kg、{3} m³。");
    kvl("palC_T4k","Packages total {0} kg; declared {2} kg.","Total des colis {0} kg ; déclaré {2} kg.","Total de bultos {0} kg; declarado {2} kg.","Kolli gesamt {0} kg; angegeben {2} kg.","各件合计 {0} kg；申报 {2} kg。");
    kvl("palC_T4v","Packages total {1} m³; declared {3} m³.","Total des colis {1} m³ ; déclaré {3} m³.","Total de bultos {1} m³; declarado {3} m³.","Kolli gesamt {1} m³; angegeben {3} m³.","各件合计 {1} m³；申报 {3} m³。");
    // {3} × {4} is a quantity and a unit weight. Their product is compared with {2} by the caller,
    // not here.
    kvl("palC_L5","Line {0} ({1}): total {2} kg is not {3} × {4} kg.","Ligne {0} ({1}) : total {2} kg différent de {3} × {4} kg.","Línea {0} ({1}): total {2} kg distinto de {3} × {4} kg.","Zeile {0} ({1}): Summe {2} kg ist nicht {3} × {4} kg.","第 {0} 行（{1}）：合计 {2} kg 不等于 {3} × {4} kg。");
    kvl("palC_L7","Line {0} ({1}): package number taken from the line above ({2}).","Ligne {0} ({1}) : numéro de colis repris de la ligne au-dessus ({2}).","Línea {0} ({1}): número de bulto tomado de la línea anterior ({2}).","Zeile {0} ({1}): Kollonummer von der Zeile darüber übernommen ({2}).","第 {0} 行（{1}）：箱号沿用上一行（{2}）。");
    kvl("palC_L10","Column \"{0}\": weights read in pounds (lb): only so do they add up to the declared total in kg.","Colonne « {0} » : poids lus en livres (lb) : c'est seulement ainsi qu'ils donnent le total déclaré en kg.","Columna «{0}»: pesos leídos en libras (lb): solo así suman el total declarado en kg.","Spalte „{0}“: Gewichte in Pfund (lb) gelesen: Nur so ergeben sie die angegebene Summe in kg.","列“{0}”：重量按磅 (lb) 读取：只有这样才与申报的千克总数相符。");
    kvl("palC_L10b","Weights read in pounds (lb), as the list says above its column titles (\"{0}\").","Poids lus en livres (lb), comme l'indique la liste au-dessus de ses titres de colonnes (« {0} »).","Pesos leídos en libras (lb), como indica la lista encima de sus títulos de columna («{0}»).","Gewichte in Pfund (lb) gelesen, wie die Liste über ihren Spaltentiteln angibt („{0}“).","重量按磅 (lb) 读取，如清单在列标题上方所注（“{0}”）。");
    kvl("palC_P2","Package {0}: size or weight given, but no line names it.","Colis {0} : dimensions ou poids indiqués, mais aucune ligne ne s'y rapporte.","Bulto {0}: medidas o peso indicados, pero ninguna línea lo menciona.","Kollo {0}: Maße oder Gewicht angegeben, aber keine Zeile verweist darauf.","第 {0} 件：有尺寸或重量，但没有任何行指向它。");
    kvl("palC_P5","Package {0}: {1} kg/m³, check the size and weight units.","Colis {0} : {1} kg/m³, vérifiez les unités de dimensions et de poids.","Bulto {0}: {1} kg/m³, revise las unidades de medida y peso.","Kollo {0}: {1} kg/m³, Maß- und Gewichtseinheiten prüfen.","第 {0} 件：{1} kg/m³，请核对尺寸和重量单位。");
    // palC_T1 adds "kg" after the values, while palC_T1q is for unitless quantities. Both take a
    // label and two values.
    kvl("palC_T1","{0}: the lines add up to {1} kg, the totals row says {2} kg.","{0}\u00A0: les lignes totalisent {1} kg, la ligne de total indique {2} kg.","{0}: las líneas suman {1} kg, la fila de total indica {2} kg.","{0}: Die Zeilen ergeben {1} kg, die Summenzeile sagt {2} kg.","{0}：各行合计 {1} kg，合计行为 {2} kg。");
    kvl("palC_T1q","{0}: the lines add up to {1}, the totals row says {2}.","{0}\u00A0: les lignes totalisent {1}, la ligne de total indique {2}.","{0}: las líneas suman {1}, la fila de total indica {2}.","{0}: Die Zeilen ergeben {1}, die Summenzeile sagt {2}.","{0}：各行合计 {1}，合计行为 {2}。");
    // Two numbers form a carton range. When they are ints, Num groups values of 1000 and above, so
    // a range that large shows a separator inside each number.
    kvl("palCartons","CARTONS {0}-{1}","CARTONS {0}-{1}","CAJAS {0}-{1}","KARTONS {0}-{1}","第 {0}–{1} 箱");
    kvl("palCtnSame","{0} identical cartons","{0} cartons identiques","{0} cajas idénticas","{0} gleiche Kartons","{0} 箱相同");
    kvl("palWeightsEach","Declared gross {0} kg per carton","Poids déclaré {0} kg par carton","Peso declarado {0} kg por caja","Angegeben {0} kg brutto je Karton","每箱申报毛重 {0} kg");
    kvl("palCtnNote","cartons {0}","cartons {0}","cajas {0}","Kartons {0}","箱号 {0}");
    kvl("palMapBtn","Columns…","Colonnes…","Columnas…","Spalten…","列…");
    kvl("palMapWin","Columns of the packing list","Colonnes de la liste de colisage","Columnas de la lista de empaque","Spalten der Packliste","装箱单的列");
    kvl("palMapHeader","Click the row of the column titles, then choose what each column holds.","Cliquez sur la ligne des titres de colonnes, puis choisissez ce que contient chaque colonne.","Haga clic en la fila de los títulos de columna y elija qué contiene cada columna.","Die Zeile mit den Spaltentiteln anklicken, dann für jede Spalte wählen, was sie enthält.","请点击列标题所在的行，然后为每一列选择其内容。");
    kvl("palMapNeed","Choose at least the part number (or the description) and the quantity.","Choisissez au moins la référence (ou la désignation) et la quantité.","Elija al menos la referencia (o la descripción) y la cantidad.","Mindestens die Teilenummer (oder die Bezeichnung) und die Menge wählen.","请至少选择零件号（或品名）和数量。");
    kvl("palMapSheet","Sheet:","Feuille\u00A0:","Hoja:","Blatt:","工作表：");
    kvl("palMapRole","Content","Contenu","Contenido","Inhalt","内容");
    kvl("palMapIgnore","(ignore)","(ignorer)","(ignorar)","(ignorieren)","（忽略）");
    kvl("palMapAuto","by the values","selon les valeurs","según los valores","nach den Werten","按数值判断");
    // The four palMap templates wrap a role name passed as {0}. Chinese puts no space between the
    // prefix and the name.
    kvl("palMapPerUnit","{0} per unit","{0} par unité","{0} por unidad","{0} je Stück","单件{0}");
    kvl("palMapPerLine","{0} per line","{0} par ligne","{0} por línea","{0} je Zeile","每行{0}");
    kvl("palMapPerCtn","{0} per carton","{0} par carton","{0} por caja","{0} je Karton","每箱{0}");
    kvl("palMapByTotals","{0} (per unit or per line, by the totals)","{0} (unité ou ligne selon les totaux)","{0} (por unidad o por línea, según los totales)","{0} (je Stück oder je Zeile, nach den Summen)","{0}（单件或每行，按合计判断）");
    kvl("palMapPreview","Preview","Aperçu","Vista previa","Vorschau","预览");
    kvl("palMapLines","Lines: {0} · packages: {1} · pieces: {2}","Lignes\u00A0: {0} · colis\u00A0: {1} · pièces\u00A0: {2}","Líneas: {0} · bultos: {1} · piezas: {2}","Zeilen: {0} · Kolli: {1} · Stück: {2}","行数：{0} · 件数：{1} · 个数：{2}");
    kvl("palMapLine","Line {0}","Ligne {0}","Línea {0}","Zeile {0}","第 {0} 行");
    kvl("palMapRead","Read the list","Lire la liste","Leer la lista","Liste lesen","读取清单");
    kvl("palMapRemember","Remember for this supplier","Mémoriser pour ce fournisseur","Recordar para este proveedor","Für diesen Lieferanten merken","为该供应商记住");
    // The palRole_ keys form a set with a shared prefix and a role suffix. A caller that builds a
    // key from a suffix must use exactly these spellings, or In returns the built key text.
    kvl("palRole_part","Part number","Référence","Referencia","Teilenummer","零件号");
    kvl("palRole_name","Description","Désignation","Descripción","Bezeichnung","品名");
    kvl("palRole_qty","Quantity","Quantité","Cantidad","Menge","数量");
    kvl("palRole_qtyctn","Quantity per carton","Quantité par carton","Cantidad por caja","Menge je Karton","每箱数量");
    kvl("palRole_ctns","Number of cartons","Nombre de cartons","Número de cajas","Anzahl Kartons","箱数");
    kvl("palRole_unit","Unit","Unité","Unidad","Einheit","单位");
    kvl("palRole_case","Package number","N° de colis","N.º de bulto","Kollonummer","箱号");
    kvl("palRole_caseto","Package number (to)","N° de colis (fin)","N.º de bulto (hasta)","Kollonummer (bis)","箱号（止）");
    kvl("palRole_plt","Pallet number","N° de palette","N.º de palé","Palettennummer","托盘号");
    kvl("palRole_item","Line number","N° de ligne","N.º de línea","Positionsnummer","序号");
    kvl("palRole_net","Net weight","Poids net","Peso neto","Nettogewicht","净重");
    kvl("palRole_gross","Gross weight","Poids brut","Peso bruto","Bruttogewicht","毛重");
    kvl("palRole_dims","Size L × W × H","Dimensions L × l × H","Medidas L × A × H","Maße L × B × H","尺寸 长×宽×高");
    kvl("palRole_len","Length","Longueur","Largo","Länge","长");
    kvl("palRole_wid","Width","Largeur","Ancho","Breite","宽");
    kvl("palRole_hgt","Height","Hauteur","Alto","Höhe","高");
    kvl("palRole_cbm","Volume (m³)","Volume (m³)","Volumen (m³)","Volumen (m³)","体积 (m³)");
    // {0} is a label, and {1} and {2} are the two counts being compared.
    kvl("palC_T5","{0}: {1} in the totals, {2} among the packages.","{0} : {1} dans les totaux, {2} parmi les colis.","{0}: {1} en los totales, {2} entre los bultos.","{0}: {1} in den Summen, {2} unter den Kolli.","{0}：合计中 {1} 个，各件中 {2} 个。");
    // Add ends by calling AddPl2, which in turn calls AddPl2c. This order fixes the order of the
    // three blocks in Keys.
    AddPl2();
  }

  /// <summary>
  /// AddPl2 is private and is reached only through Add. It registers the packing-and-loading
  /// window, plan result and decision texts.
  /// </summary>
  static void AddPl2() {
    // Assigned at the top of AddPl2 and identical to kvl, so these entries reach Keys and L.A in
    // the same way.
    kvm=delegate(string k,string en,string fr,string es,string de,string zh){Keys.Add(k);L.A(k,en,fr,es,de,zh);};
    kvm("palBtn2","Packing & loading…","Colisage et chargement…","Empaque y carga…","Verpackung & Beladung…","装箱与配载…");
    kvm("palWin","Packing and loading - {0}","Colisage et chargement - {0}","Empaque y carga - {0}","Verpackung und Beladung - {0}","装箱与配载 - {0}");
    // Seven placeholders. {5} is a declared value that may be NaN; Num writes NaN doubles as "-".
    kvm("palHead","{0} · {1} · {2} packages · {3} pieces · {4} kg gross (declared {5}) · {6} m³","{0} · {1} · {2} colis · {3} pièces · {4} kg brut (déclaré {5}) · {6} m³","{0} · {1} · {2} bultos · {3} piezas · {4} kg brutos (declarado {5}) · {6} m³","{0} · {1} · {2} Kolli · {3} Stück · {4} kg brutto (angegeben {5}) · {6} m³","{0} · {1} · {2} 件 · {3} 个 · 毛重 {4} kg（申报 {5}）· {6} m³");
    kvm("palChecksN","{0} points to check","{0} points à vérifier","{0} puntos por revisar","{0} Punkte zu prüfen","{0} 处需核对");
    kvm("palSee","See","Voir","Ver","Anzeigen","查看");
    kvm("palColInclude","Load","Charger","Cargar","Laden","装载");
    kvm("palColStack","Stacking","Gerbage","Apilado","Stapelung","堆叠");
    kvm("palColOnPallet","On an open pallet","Sur palette ouverte","Sobre palé abierto","Auf offener Palette","可放敞开托盘上");
    kvm("palColLen","L (cm)","L (cm)","L (cm)","L (cm)","长 (cm)");
    kvm("palColWid","W (cm)","l (cm)","A (cm)","B (cm)","宽 (cm)");
    kvm("palColHei","H (cm)","H (cm)","H (cm)","H (cm)","高 (cm)");
    // The palStack_ keys carry one suffix per stacking choice. Their Chinese texts explain the
    // rule in brackets, while the English and French fragile texts differ in detail.
    kvm("palStack_case","Closed case","Caisse fermée","Caja cerrada","Geschlossene Kiste","封闭木箱");
    kvm("palStack_pallet","Open pallet (floor only)","Palette ouverte (au sol)","Palé abierto (al suelo)","Offene Palette (nur Boden)","敞开托盘（仅底层）");
    kvm("palStack_fragile","Fragile (on top)","Fragile (dessus, rien dessus)","Frágil (arriba)","Zerbrechlich (oben)","易碎（上层，上面不放）");
    kvm("palEstimated","estimated","estimé","estimado","geschätzt","估计");
    kvm("palEstSize","Size not in the list: estimated like package {0}.","Dimensions absentes de la liste : estimées comme le colis {0}.","Medidas ausentes de la lista: estimadas como el bulto {0}.","Maße fehlen in der Liste: geschätzt wie Kollo {0}.","清单中无尺寸：按第 {0} 件估计。");
    kvm("palEstKg","Weight not in the list: estimated from the contents.","Poids absent de la liste : estimé d'après le contenu.","Peso ausente de la lista: estimado por el contenido.","Gewicht fehlt in der Liste: aus dem Inhalt geschätzt.","清单中无重量：按内装估计。");
    kvm("palMoment","Moment","Moment","Momento","Zeitpunkt","阶段");
    kvm("palMomentA","Before loading (supplier's draft list)","Avant chargement (liste provisoire du fournisseur)","Antes de cargar (lista provisional del proveedor)","Vor der Beladung (vorläufige Liste des Lieferanten)","装柜前（供应商预装箱单）");
    kvm("palMomentB","After the B/L (check of the declaration)","Après le B/L (contrôle de la déclaration)","Después del B/L (control de lo declarado)","Nach dem B/L (Prüfung der Angaben)","提单后（核对申报）");
    kvm("palBl","B/L","B/L","B/L","B/L","提单");
    kvm("palBlNone","(none)","(aucun)","(ninguno)","(keiner)","（无）");
    kvm("palBlMatch","{0} ({1}) - matches this list: {2}","{0} ({1}) - correspond à cette liste : {2}","{0} ({1}) - corresponde a esta lista: {2}","{0} ({1}) - passt zu dieser Liste: {2}","{0}（{1}）- 与本装箱单相符：{2}");
    kvm("palBlSeveral","{0} B/Ls match this list: the newest is preselected.","{0} B/L correspondent à cette liste : le plus récent est présélectionné.","{0} B/L corresponden a esta lista: se preselecciona el más reciente.","{0} B/Ls passen zu dieser Liste: das neueste ist vorgewählt.","有 {0} 份提单与本装箱单相符：已预选最新的一份。");
    kvm("palBlWhyId","L/C or invoice number {0}","n° de L/C ou de facture {0}","n.º de L/C o de factura {0}","L/C- oder Rechnungsnummer {0}","信用证或发票号 {0}");
    kvm("palBlWhyTot","{0} packages, {1} kg","{0} colis, {1} kg","{0} bultos, {1} kg","{0} Kolli, {1} kg","{0} 件，{1} kg");
    kvm("palBlAsk","{0} was added after this list: is it this shipment's B/L?","{0} a été ajouté après cette liste : est-ce le B/L de cet envoi ?","{0} se añadió después de esta lista: ¿es el B/L de este envío?","{0} wurde nach dieser Liste hinzugefügt: Ist es das B/L dieser Sendung?","{0} 在本装箱单之后添加：是否为本批货物的提单？");
    kvm("palYes","Yes","Oui","Sí","Ja","是");
    kvm("palNo","No","Non","No","Nein","否");
    kvm("palContainer","Container","Conteneur","Contenedor","Container","集装箱");
    kvm("palFromBl","From the B/L {0} ({1}): {2}","D'après le B/L {0} ({1}) : {2}","Según el B/L {0} ({1}): {2}","Laut B/L {0} ({1}): {2}","根据提单 {0}（{1}）：{2}");
    kvm("palChoose","choose…","choisir…","elegir…","auswählen…","请选择…");
    // Labels for entry fields. palBadPlate below names the requirements on the values typed into
    // them.
    kvm("palMaxGross","Max gross (CSC plate), kg","Masse brute max (plaque CSC), kg","Masa bruta máx. (placa CSC), kg","Max. Bruttomasse (CSC-Schild), kg","最大总重（CSC 铭牌），kg");
    kvm("palTare","Tare (plate), kg","Tare (plaque), kg","Tara (placa), kg","Tara (Schild), kg","自重（铭牌），kg");
    // {0} is a container type name. The suggested type in the text is literal in every language.
    kvm("pal45","{0}: not in this version of the planner; choose a 40HC to check.","{0} : pas encore dans le planificateur ; choisissez un 40HC pour contrôler.","{0}: aún no está en el planificador; elija un 40HC para comprobar.","{0}: noch nicht im Planer; zum Prüfen einen 40HC wählen.","{0}：本版本配载程序尚不支持；请选择 40HC 进行核对。");
    kvm("palNoBox","Choose the container first.","Choisissez d'abord le conteneur.","Elija primero el contenedor.","Zuerst den Container wählen.","请先选择集装箱。");
    kvm("palBadPlate","The max gross and the tare must be numbers, the max gross above the tare (CSC plate).","La masse brute max et la tare doivent être des nombres, la masse brute au-dessus de la tare (plaque CSC).","La masa bruta máx. y la tara deben ser números, la masa bruta mayor que la tara (placa CSC).","Max. Bruttomasse und Tara müssen Zahlen sein, die Bruttomasse über der Tara (CSC-Schild).","最大总重和自重须为数字，且最大总重大于自重（CSC 铭牌）。");
    kvm("palNoUnits","No package to load: tick at least one.","Aucun colis à charger : cochez-en au moins un.","Ningún bulto que cargar: marque al menos uno.","Kein Kollo zu laden: mindestens eines ankreuzen.","没有要装载的件：请至少勾选一件。");
    kvm("palCalc","Calculate","Calculer","Calcular","Berechnen","计算");
    kvm("palStop","Stop","Arrêter","Detener","Stopp","停止");
    // Four numbers. Ints are grouped per language, so 2500 shows as "2,500" in English and with a
    // no-break space in French.
    kvm("palProgress","Calculating… {0} / {1} starts - best: {2} / {3} packages","Calcul… {0} / {1} essais - meilleur : {2} / {3} colis","Calculando… {0} / {1} intentos - mejor: {2} / {3} bultos","Berechnung… {0} / {1} Versuche - bester: {2} / {3} Kolli","计算中… {0} / {1} 次尝试 - 最佳：{2} / {3} 件");
    kvm("palStopped","calculation stopped after {0} starts","calcul interrompu après {0} essais","cálculo detenido tras {0} intentos","Berechnung nach {0} Versuchen gestoppt","计算在 {0} 次尝试后停止");
    kvm("palCapped","time limit reached after {0} starts","temps limite atteint après {0} essais","tiempo límite alcanzado tras {0} intentos","Zeitgrenze nach {0} Versuchen erreicht","{0} 次尝试后达到时间上限");
    kvm("palTrying","Plan found - trying the decisions…","Plan trouvé - essai des décisions…","Plan encontrado - probando las decisiones…","Plan gefunden - Entscheidungen werden geprüft…","已找到方案 - 正在尝试各项决定…");
    // {2} is a seed. An int is grouped by Num ("123,456" in English). A long is not matched by any
    // of Num's type checks, so string.Format prints it in the current culture's format without
    // grouping.
    kvm("palStart","start {0} / {1}, seed {2}","essai {0} / {1}, graine {2}","intento {0} / {1}, semilla {2}","Versuch {0} / {1}, Startwert {2}","第 {0} / {1} 次尝试，种子 {2}");
    // Nine placeholders. {8} can be a translated limit word when it is supplied as a PalSub of one
    // of the palLim_ keys.
    kvm("palResBox","{0} no. {1}: {2} / {3} packages, {4} kg ({5} % of the payload) - floor {6} %, volume {7} % - limited by: {8}.","{0} n° {1} : {2} / {3} colis, {4} kg ({5} % de la charge utile) - plancher {6} %, volume {7} % - limité par : {8}.","{0} n.º {1}: {2} / {3} bultos, {4} kg ({5} % de la carga útil) - suelo {6} %, volumen {7} % - limitado por: {8}.","{0} Nr. {1}: {2} / {3} Kolli, {4} kg ({5} % der Nutzlast) - Boden {6} %, Volumen {7} % - begrenzt durch: {8}.","{0} 第 {1} 个：{2} / {3} 件，{4} kg（载重量的 {5} %）- 地板 {6} %，体积 {7} % - 限制因素：{8}。");
    kvm("palLim_floor","floor","plancher","suelo","Boden","地板");
    kvm("palLim_weight","weight","poids","peso","Gewicht","重量");
    kvm("palLim_height","height","hauteur","altura","Höhe","高度");
    kvm("palLim_door","door","porte","puerta","Tür","箱门");
    kvm("palLim_volume","volume","volume","volumen","Volumen","体积");
    // {1} is a direction word. palCogFront and palCogDoor fit it, and the Chinese version places
    // it before {0}. {3}, {6} and {7} take a status word such as palOk, palNear or palNonConf.
    kvm("palResCog","Centre of gravity: {0} cm {1} of mid-length, limit {2} cm: {3}. Across: {4} cm: {6}; height {5} mm: {7}.","Centre de gravité : à {0} cm {1} du milieu, limite {2} cm : {3}. En largeur : {4} cm : {6} ; hauteur {5} mm : {7}.","Centro de gravedad: a {0} cm {1} del centro, límite {2} cm: {3}. En anchura: {4} cm: {6}; altura {5} mm: {7}.","Schwerpunkt: {0} cm {1} der Mitte, Grenze {2} cm: {3}. Quer: {4} cm: {6}; Höhe {5} mm: {7}.","重心：距中点{1} {0} cm，限值 {2} cm：{3}。横向：{4} cm：{6}；高度 {5} mm：{7}。");
    kvm("palBeyondCheck","beyond the limit, to check","hors limite, à vérifier","fuera del límite, por revisar","außerhalb der Grenze, zu prüfen","超出限值，需核对");
    kvm("palCogFront","towards the front","vers l'avant","hacia el frente","zur Stirnwand hin","偏向前端");
    kvm("palCogDoor","towards the door","vers la porte","hacia la puerta","zur Tür hin","偏向箱门");
    kvm("palOk","conforming","conforme","conforme","konform","符合");
    kvm("palNear","close to the limit","proche de la limite","cerca del límite","nahe der Grenze","接近限值");
    kvm("palNonConf","NOT CONFORMING","NON CONFORME","NO CONFORME","NICHT KONFORM","不符合");
    // {0} is a percentage limit. A double is shown with at most two decimals.
    kvm("palRefused","refused: centre of gravity beyond {0} %","refusé : centre de gravité au-delà de {0} %","rechazado: centro de gravedad más allá del {0} %","abgelehnt: Schwerpunkt über {0} %","拒绝：重心超出 {0} %");
    kvm("palTheory","outside the limit (theoretical plan)","hors limite (plan théorique)","fuera del límite (plan teórico)","außerhalb der Grenze (theoretischer Plan)","超出限值（理论配载）");
    kvm("palTheoryShort","theoretical plan","plan théorique","plan teórico","theoretischer Plan","理论配载");
    // Four placeholders: a weight per metre, a distance, a limit and a status word.
    kvm("palResFloor","Max {0} kg per metre at {1} m from the front (limit {2}): {3}.","Max {0} kg par mètre à {1} m de l'avant (limite {2}) : {3}.","Máx. {0} kg por metro a {1} m del frente (límite {2}): {3}.","Max. {0} kg pro Meter bei {1} m von der Stirnwand (Grenze {2}): {3}.","最大每米 {0} kg，位于距前端 {1} m 处（限值 {2}）：{3}。");
    kvm("palResSecure","Securing: {0} points (sheet \"{1}\").","Calage : {0} points (feuille « {1} »).","Sujeción: {0} puntos (hoja «{1}»).","Ladungssicherung: {0} Punkte (Blatt „{1}“).","加固：{0} 处（见工作表“{1}”）。");
    // The weight figure in the sentence is literal text written in each language's own style. Only
    // {0} is formatted.
    kvm("palResForklift","Package {0} weighs over 3,000 kg: forklift in the container - check the axle load on the floor.","Le colis {0} pèse plus de 3 000 kg : chariot dans le conteneur - vérifier la charge par essieu sur le plancher.","El bulto {0} pesa más de 3.000 kg: carretilla dentro del contenedor - comprobar la carga por eje sobre el suelo.","Kollo {0} wiegt über 3.000 kg: Stapler im Container - Achslast auf dem Boden prüfen.","第 {0} 件超过 3,000 kg：叉车需进入集装箱 - 请核对地板的轴载荷。");
    // {2} can be a nested palLeft_ reason, rendered by Num through F in the same language.
    kvm("palResLeft","Not loaded: package {0} ({1} kg) - {2}.","Non chargé : colis {0} ({1} kg) - {2}.","No cargado: bulto {0} ({1} kg) - {2}.","Nicht geladen: Kollo {0} ({1} kg) - {2}.","未装：第 {0} 件（{1} kg）- {2}。");
    kvm("palLeft_door","does not pass the door","ne passe pas la porte","no pasa por la puerta","passt nicht durch die Tür","无法通过箱门");
    kvm("palLeft_height","too high","trop haut","demasiado alto","zu hoch","过高");
    kvm("palLeft_payload","payload reached","charge utile atteinte","carga útil alcanzada","Nutzlast erreicht","已达载重量");
    kvm("palLeft_floor","load per metre of floor","charge par mètre de plancher","carga por metro de suelo","Last pro Meter Boden","每米地板载荷");
    kvm("palLeft_size","longer or wider than the container floor","plus long ou plus large que le plancher du conteneur","más largo o más ancho que el suelo del contenedor","länger oder breiter als der Containerboden","长度或宽度超过集装箱地板");
    kvm("palLeft_stack","no floor space, and no package that may carry it","pas de place au sol, et aucun colis qui peut le porter","sin sitio en el suelo y ningún bulto que pueda llevarlo","kein Bodenplatz und kein Kollo, das es tragen darf","地面无空位，且没有可承载它的件");
    kvm("palResAlt","Everything loads if package {0} may stand on an open pallet (it then carries nothing): {1} / {2}, centre of gravity {3} cm.","Tout se charge si le colis {0} peut aller sur une palette ouverte (il ne porte alors rien) : {1} / {2}, centre de gravité {3} cm.","Todo se carga si el bulto {0} puede ir sobre un palé abierto (entonces no lleva nada encima): {1} / {2}, centro de gravedad {3} cm.","Alles wird geladen, wenn Kollo {0} auf einer offenen Palette stehen darf (es trägt dann nichts): {1} / {2}, Schwerpunkt {3} cm.","若第 {0} 件可放在敞开托盘上（其上不再放货），则全部可装：{1} / {2}，重心 {3} cm。");
    kvm("palResTheory","Theoretical plan: the real stowage may differ.","Plan théorique : le rangement réel peut différer.","Plan teórico: la estiba real puede ser distinta.","Theoretischer Plan: die tatsächliche Stauung kann abweichen.","理论配载：实际装载可能不同。");
    kvm("palHypCheck","When unloading, check the open pallets under package {0}.","Au déchargement, vérifier les palettes ouvertes sous le colis {0}.","Al descargar, revisar los palés abiertos bajo el bulto {0}.","Beim Entladen die offenen Paletten unter Kollo {0} prüfen.","卸货时请检查第 {0} 件下方的敞开托盘。");
    kvm("palInternal","Internal plan error: nothing is printed. Details saved in {0}.","Erreur interne du plan : rien n'est imprimé. Détails enregistrés dans {0}.","Error interno del plan: no se imprime nada. Detalles guardados en {0}.","Interner Planfehler: nichts wird gedruckt. Details gespeichert in {0}.","配载内部错误：不打印任何内容。详情已保存到 {0}。");
    kvm("palShLoad","Loading","Chargement","Carga","Beladung","装载");
    // {4} can take a position phrase built from the palPl_ fragments, passed as a nested PalSub.
    kvm("palLoadRow","Loading: container {0} ({1}), step {2}, row {3}, {4}","Chargement : conteneur {0} ({1}), étape {2}, mur {3}, {4}","Carga: contenedor {0} ({1}), paso {2}, fila {3}, {4}","Beladung: Container {0} ({1}), Schritt {2}, Ladereihe {3}, {4}","装载：集装箱 {0}（{1}），步骤 {2}，第 {3} 排，{4}");
    kvm("palNotLoaded","not loaded: {0}","hors conteneur : {0}","fuera del contenedor: {0}","nicht geladen: {0}","未装：{0}");
    kvm("palPrinted","printed {0}","imprimé le {0}","impreso el {0}","gedruckt am {0}","打印于 {0}");
    kvm("palPl_front","front part","avant","parte delantera","vorne","前部");
    kvm("palPl_middle","middle","milieu","centro","Mitte","中部");
    kvm("palPl_door","door side","côté porte","lado puerta","türseitig","靠门侧");
    kvm("palPl_left","left","à gauche","izquierda","links","左");
    kvm("palPl_centre","centre","au milieu","centro","Mitte","中");
    kvm("palPl_right","right","à droite","derecha","rechts","右");
    kvm("palPl_floor","on the floor","au sol","en el suelo","am Boden","地面");
    // palPl_on is the only palPl_ fragment with a placeholder, for the package underneath.
    kvm("palPl_on","on package {0}","sur le colis {0}","sobre el bulto {0}","auf Kollo {0}","放在第 {0} 件上");
    kvm("palBookBtn","Package workbook (Excel)","Excel des colis","Excel de bultos","Kolli-Excel","包装件 Excel");
    // {0} to {3} are a setting name, the value read, the allowed range and the value used. The
    // file name is literal.
    kvm("palSetBad","settings.txt: {0} = {1} is outside {2}; {3} is used.","settings.txt : {0} = {1} est hors de {2} ; {3} est utilisé.","settings.txt: {0} = {1} está fuera de {2}; se usa {3}.","settings.txt: {0} = {1} liegt außerhalb {2}; {3} wird verwendet.","settings.txt：{0} = {1} 超出 {2}；改用 {3}。");
    kvm("palNoPlanYet","Calculate first: the workbook then shows the loading.","Calculez d'abord : le classeur montre alors le chargement.","Calcule primero: el libro muestra entonces la carga.","Zuerst berechnen: die Mappe zeigt dann die Beladung.","请先计算：工作簿随后会显示装载信息。");
    kvm("palP_Order","Loading order","Ordre de chargement","Orden de carga","Ladereihenfolge","装箱顺序");
    kvm("palP_ColStep","Step","Étape","Paso","Schritt","步骤");
    kvm("palP_ColRow","Row","Mur","Fila","Reihe","横排");
    kvm("palP_ColPkg","Package","Colis","Bulto","Kollo","件号");
    kvm("palP_ColKind","Type","Type","Tipo","Art","类型");
    kvm("palP_ColPlace","Place","Place","Ubicación","Platz","位置");
    kvm("palP_ColFrom","From front wall (m)","Depuis l'avant (m)","Desde el frente (m)","Ab Stirnwand (m)","距前端 (m)");
    kvm("palP_ColDims","L × W × H (cm)","L × l × H (cm)","L × A × H (cm)","L × B × H (cm)","长×宽×高 (cm)");
    kvm("palP_ColKg","kg","kg","kg","kg","kg");
    kvm("palP_ColNotes","Notes","Remarques","Notas","Hinweise","备注");
    kvm("palP_Est","ESTIMATED","ESTIMÉ","ESTIMADO","GESCHÄTZT","估计");
    kvm("palP_OnPal","on an open pallet ({0})","sur palette ouverte ({0})","sobre palé abierto ({0})","auf offener Palette ({0})","放在敞开托盘上（{0}）");
    kvm("palP_Hyp","hypothesis","hypothèse","hipótesis","Annahme","假设");
    kvm("palP_Secure","Load securing (CTU Code)","Arrimage et calage (Code CTU)","Sujeción de la carga (Código CTU)","Ladungssicherung (CTU-Code)","加固（CTU 规则）");
    // The palP_S texts are securing instructions. S1 to S4 take measured gaps in mm and row
    // numbers, and S5 takes two package numbers.
    kvm("palP_S1","Blocking at the front: fill the {0} mm between the front wall and the first row (timber, empty pallets).","Caler l'avant : combler les {0} mm entre la paroi avant et le premier mur (bois, palettes vides).","Bloqueo delantero: rellenar los {0} mm entre la pared frontal y la primera fila (madera, palés vacíos).","Vorne blockieren: die {0} mm zwischen Stirnwand und erster Ladereihe ausfüllen (Holz, Leerpaletten).","前端塞垫：用木材或空托盘填满前端板与第一排之间的 {0} mm。");
    kvm("palP_S2","Door-end fence: timber battens 5 × 10 cm across the door end against the corner posts, at least 6 over 2.2 m (24 kN, CTU Code); last row {0} kg.","Barrière de porte : madriers 5 × 10 cm en travers, appuyés sur les montants d'angle, au moins 6 sur 2,2 m (24 kN, Code CTU) ; dernier mur {0} kg.","Barrera en la puerta: travesaños de madera de 5 × 10 cm apoyados en los montantes de esquina, al menos 6 en 2,2 m (24 kN, Código CTU); última fila {0} kg.","Türsperre: Kanthölzer 5 × 10 cm quer an den Eckpfosten, mindestens 6 auf 2,2 m (24 kN, CTU-Code); letzte Ladereihe {0} kg.","门端挡木：5 × 10 cm 木方横向顶在角柱上，2.2 m 内至少 6 根（24 kN，CTU 规则）；最后一排 {0} kg。");
    kvm("palP_S2b","More than 7.5 t in the last row: have the door-end fence calculated.","Plus de 7,5 t dans le dernier mur : faire calculer la barrière de porte.","Más de 7,5 t en la última fila: hacer calcular la barrera de la puerta.","Mehr als 7,5 t in der letzten Ladereihe: Türsperre berechnen lassen.","最后一排超过 7.5 t：门端挡木须经计算。");
    // {2} takes a side phrase. palS3_mid, palS3_sides, palS3_left or palS3_right, passed as a
    // PalSub, render in the same language. In Chinese it comes before {1}.
    kvm("palP_S3","Row {0}: {1} mm free {2}: fill with a dunnage bag or empty pallets on edge.","Mur {0} : {1} mm libres {2} : coussin de calage gonflable ou palettes vides sur chant.","Fila {0}: {1} mm libres {2}: bolsa de estiba inflable o palés vacíos de canto.","Ladereihe {0}: {1} mm frei {2}: Staupolster (Luftsack) oder hochkant gestellte Leerpaletten.","第 {0} 排：{2}空 {1} mm：用充气袋或侧立的空托盘填充。");
    kvm("palS3_mid","in the middle","au milieu","en el centro","in der Mitte","中间");
    kvm("palS3_sides","along both side walls","le long des deux parois latérales","junto a ambas paredes laterales","an beiden Seitenwänden","两侧");
    kvm("palS3_left","along the left side wall","le long de la paroi gauche","junto a la pared izquierda","an der linken Seitenwand","左侧");
    kvm("palS3_right","along the right side wall","le long de la paroi droite","junto a la pared derecha","an der rechten Seitenwand","右侧");
    kvm("palP_S4","Between rows {0} and {1}: {2} mm to fill (timber bracing or empty pallets).","Entre les murs {0} et {1} : {2} mm à combler (étais en bois ou palettes vides).","Entre las filas {0} y {1}: {2} mm a rellenar (puntales de madera o palés vacíos).","Zwischen den Ladereihen {0} und {1}: {2} mm ausfüllen (Holzabstützung oder Leerpaletten).","第 {0} 排与第 {1} 排之间：{2} mm 须填充（木支撑或空托盘）。");
    kvm("palP_S5","Lash package {0} to package {1} below it (two straps crossed).","Sangler le colis {0} au colis {1} sous lui (deux sangles en croix).","Trincar el bulto {0} al bulto {1} de debajo (dos cinchas cruzadas).","Kollo {0} an Kollo {1} darunter zurren (zwei Gurte über Kreuz).","将第 {0} 件与其下方的第 {1} 件绑扎（两条交叉绑带）。");
    kvm("palP_S6","Check that the goods on the open pallets are strapped or stretch-wrapped.","Vérifier le cerclage ou le filmage des pièces sur les palettes ouvertes.","Comprobar que la mercancía de los palés abiertos está flejada o filmada.","Prüfen, ob die Ware auf den offenen Paletten umreift oder mit Stretchfolie gesichert ist.","检查敞开托盘上货物的打带或缠绕膜。");
    kvm("palP_S7","Friction alone does not hold the cargo at sea: every void over 15 cm is filled or braced (CTU Code, Annex 7).","Le frottement seul ne retient pas la charge en mer : tout vide de plus de 15 cm est comblé ou calé (Code CTU, annexe 7).","La fricción sola no sujeta la carga en el mar: todo hueco de más de 15 cm se rellena o se apuntala (Código CTU, anexo 7).","Reibung allein hält die Ladung auf See nicht: jeder Leerraum über 15 cm wird ausgefüllt oder abgestützt (CTU-Code, Anlage 7).","海运中仅靠摩擦力无法固定货物：超过 15 cm 的空隙均须填充或支撑（CTU 规则附件 7）。");
    kvm("palP_Left","Not loaded","Non chargés","No cargados","Nicht geladen","未装");
    // palDecRelax to palDecApart are decision offers. palAccRelax to palAccApart below are the
    // matching accepted statements.
    kvm("palDecRelax","Allow package {0} on an open pallet (it then carries nothing)","Autoriser le colis {0} sur une palette ouverte (il ne porte alors rien)","Permitir el bulto {0} sobre un palé abierto (entonces no lleva nada encima)","Kollo {0} auf offener Palette erlauben (es trägt dann nichts)","允许第 {0} 件放在敞开托盘上（其上不再放货）");
    kvm("palDecHyp","Calculate with package {0} on an open pallet (hypothesis)","Calculer avec le colis {0} sur une palette ouverte (hypothèse)","Calcular con el bulto {0} sobre un palé abierto (hipótesis)","Mit Kollo {0} auf offener Palette berechnen (Annahme)","按第 {0} 件放在敞开托盘上计算（假设）");
    // {0} and {1} are distances in cm and {2} an upper bound. Doubles keep at most two decimals.
    kvm("palDecCog","Accept the centre of gravity at {0} cm from the middle (limit {1} cm, at most {2} cm)","Accepter le centre de gravité à {0} cm du milieu (limite {1} cm, au plus {2} cm)","Aceptar el centro de gravedad a {0} cm del centro (límite {1} cm, como máximo {2} cm)","Schwerpunkt {0} cm von der Mitte akzeptieren (Grenze {1} cm, höchstens {2} cm)","接受重心距中点 {0} cm（限值 {1} cm，最多 {2} cm）");
    kvm("palDecFloor","Accept up to {0} kg per metre (load-spreading timber, with the carrier's agreement)","Accepter jusqu'à {0} kg par mètre (madriers de répartition, avec l'accord du transporteur)","Aceptar hasta {0} kg por metro (maderos de reparto, con el acuerdo del transportista)","Bis {0} kg pro Meter akzeptieren (lastverteilende Hölzer, mit Zustimmung des Beförderers)","接受每米最多 {0} kg（铺垫分载木方，需承运人同意）");
    // {0} is a container type, {1} a package count and {2} a weight.
    kvm("palDecAddBox","Add a container: + 1 × {0} for {1} packages, {2} kg","Ajouter un conteneur : + 1 × {0} pour {1} colis, {2} kg","Añadir un contenedor: + 1 × {0} para {1} bultos, {2} kg","Container hinzufügen: + 1 × {0} für {1} Kolli, {2} kg","增加集装箱：+1 × {0}，装 {1} 件，{2} kg");
    kvm("palDecApart","Ship package {0} separately","Expédier le colis {0} à part","Enviar el bulto {0} por separado","Kollo {0} getrennt versenden","第 {0} 件另行发运");
    // palAccepted, palTyped and palUnticked take {0} as a user name and {1} as a date, both shown
    // exactly as given. A DateTime is not formatted by Num, so string.Format prints it in the
    // current culture's format.
    kvm("palAccepted","accepted by {0} on {1}","accepté par {0} le {1}","aceptado por {0} el {1}","akzeptiert von {0} am {1}","由 {0} 于 {1} 接受");
    kvm("palTyped","typed by {0} on {1}","saisi par {0} le {1}","introducido por {0} el {1}","eingegeben von {0} am {1}","由 {0} 于 {1} 录入");
    kvm("palAdd","Add a package","Ajouter un colis","Añadir un bulto","Kollo hinzufügen","添加包装件");
    kvm("palRevert","Restore the list","Rétablir la liste","Restablecer la lista","Liste wiederherstellen","恢复原清单");
    kvm("palRevertAsk","Remove every correction and acceptance of this list?","Supprimer toutes les corrections et acceptations de cette liste ?","¿Quitar todas las correcciones y aceptaciones de esta lista?","Alle Korrekturen und Freigaben dieser Liste entfernen?","删除本清单的所有修改和接受记录？");
    kvm("palChanged","The packing list changed after the corrections: {0} packages to review; acceptances must be given again.","La liste de colisage a changé depuis les corrections : {0} colis à revoir ; les acceptations sont à refaire.","La lista de empaque cambió después de las correcciones: {0} bultos por revisar; las aceptaciones deben darse de nuevo.","Die Packliste hat sich nach den Korrekturen geändert: {0} Kolli zu prüfen; Freigaben sind neu zu erteilen.","装箱单在修改后已变更：{0} 件需复核；接受记录需重新确认。");
    kvm("palReview","to review","à revoir","por revisar","zu prüfen","待复核");
    kvm("palSeen","Reviewed","Vu","Revisado","Geprüft","已复核");
    // {0} is the earlier value and {1} the value now in the list.
    kvm("palOldTyped","earlier entry: {0} (list now: {1})","ancienne saisie : {0} (liste : {1})","entrada anterior: {0} (lista: {1})","frühere Eingabe: {0} (Liste: {1})","原录入：{0}（清单现为：{1}）");
    kvm("palCorrNoWrite","The corrections could not be saved ({0}); they stay until the window closes.","Les corrections n'ont pas pu être enregistrées ({0}) ; elles restent jusqu'à la fermeture de la fenêtre.","No se pudieron guardar las correcciones ({0}); se mantienen hasta cerrar la ventana.","Die Korrekturen konnten nicht gespeichert werden ({0}); sie bleiben bis zum Schließen des Fensters.","修改无法保存（{0}）；在关闭窗口前仍保留。");
    kvm("palNeedKg","Package {0} has no weight: type it in the table first.","Le colis {0} n'a pas de poids : saisissez-le d'abord dans le tableau.","El bulto {0} no tiene peso: introdúzcalo primero en la tabla.","Kollo {0} hat kein Gewicht: zuerst in der Tabelle eingeben.","第 {0} 件没有重量：请先在表格中录入。");
    kvm("palBadValue","\"{0}\" cannot be used as a size or a weight: type a number above 0.","« {0} » n'est pas utilisable comme dimension ou poids : saisissez un nombre supérieur à 0.","«{0}» no sirve como medida o peso: introduzca un número mayor que 0.","„{0}“ ist als Maß oder Gewicht nicht verwendbar: eine Zahl über 0 eingeben.","“{0}”不能用作尺寸或重量：请输入大于 0 的数字。");
    kvm("palRecalc","The packages changed: calculate again.","Les colis ont changé : cliquez à nouveau sur Calculer.","Los bultos cambiaron: calcule de nuevo.","Die Kolli wurden geändert: erneut berechnen.","包装件已更改：请重新计算。");
    kvm("palExtra","+ {0} (added)","+ {0} (ajouté)","+ {0} (añadido)","+ {0} (hinzugefügt)","+ {0}（已增加）");
    kvm("palDecHead","Decisions taken:","Décisions prises :","Decisiones tomadas:","Getroffene Entscheidungen:","已作决定：");
    kvm("palP_Dec","Decisions","Décisions","Decisiones","Entscheidungen","决定");
    kvm("palAccRelax","Package {0} on an open pallet (it then carries nothing)","Colis {0} sur une palette ouverte (il ne porte alors rien)","Bulto {0} sobre un palé abierto (entonces no lleva nada encima)","Kollo {0} auf offener Palette (es trägt dann nichts)","第 {0} 件放在敞开托盘上（其上不再放货）");
    // {0} and {1} are percentages shown with a plus-or-minus sign.
    kvm("palAccCog","Centre of gravity beyond ±{0} % of the length (at most ±{1} %)","Centre de gravité au-delà de ±{0} % de la longueur (au plus ±{1} %)","Centro de gravedad más allá del ±{0} % de la longitud (como máximo ±{1} %)","Schwerpunkt über ±{0} % der Länge (höchstens ±{1} %)","重心超出长度的 ±{0} %（最多 ±{1} %）");
    kvm("palAccFloor","Floor load up to {0} kg per metre (load-spreading timber, with the carrier's agreement)","Charge au plancher jusqu'à {0} kg par mètre (madriers de répartition, avec l'accord du transporteur)","Carga en el suelo hasta {0} kg por metro (maderos de reparto, con el acuerdo del transportista)","Bodenlast bis {0} kg pro Meter (lastverteilende Hölzer, mit Zustimmung des Beförderers)","地板载荷每米最多 {0} kg（铺垫分载木方，需承运人同意）");
    kvm("palAccApart","Package {0} shipped separately","Colis {0} expédié à part","Bulto {0} enviado por separado","Kollo {0} getrennt versandt","第 {0} 件另行发运");
    kvm("palApart","shipped separately","expédié à part","enviado por separado","getrennt versandt","另行发运");
    kvm("palUnticked","left out by {0} on {1}","décoché par {0} le {1}","desmarcado por {0} el {1}","abgewählt von {0} am {1}","由 {0} 于 {1} 取消装箱");
    kvm("palCorrected","corrected","corrigé","corregido","korrigiert","已更正");
    kvm("palWeightTyped","Weight typed {0} kg ({1})","Poids saisi {0} kg ({1})","Peso introducido {0} kg ({1})","Eingegebenes Gewicht {0} kg ({1})","录入重量 {0} kg（{1}）");
    // AddPl2 ends by calling AddPl2c, the last block in the chain.
    AddPl2c();
  }

  /// <summary>
  /// AddPl2c is private and is reached only through AddPl2. It registers the PDF plan, built-pallet
  /// and carton-window texts.
  /// </summary>
  static void AddPl2c() {
    // Assigned at the top of AddPl2c and identical to kvl and kvm.
    kvn=delegate(string k,string en,string fr,string es,string de,string zh){Keys.Add(k);L.A(k,en,fr,es,de,zh);};
    kvn("palPdfBtn","Loading plan (PDF)","Plan de chargement (PDF)","Plan de carga (PDF)","Ladeplan (PDF)","配载图 (PDF)");
    kvn("palPdfLang","Plan language","Langue du plan","Idioma del plan","Sprache des Plans","配载图语言");
    // {0} can be one of the palWhy reasons, supplied as a PalSub so that it takes the plan's
    // language.
    kvn("palPdfRefused","The plan cannot be printed: {0}","Le plan ne peut pas être imprimé : {0}","El plan no se puede imprimir: {0}","Der Plan kann nicht gedruckt werden: {0}","配载图无法打印：{0}");
    kvn("palWhyReview","{0} packages to review","{0} colis à revoir","{0} bultos por revisar","{0} Kolli zu prüfen","{0} 件待复核");
    kvn("palWhyAccept","{0} must be accepted first","{0} : à accepter d'abord","{0}: hay que aceptarlo antes","{0}: zuerst akzeptieren","{0}：须先接受");
    kvn("palWhyCalc","calculate it first","calculez-le d'abord","calcúlelo primero","zuerst berechnen","请先计算");
    // {1} is the page count and {0} the saved path. Both are placed after a no-break space, as in
    // palDone.
    kvn("palPdfDone","Loading plan: {1} pages. Saved:\u00A0{0}","Plan de chargement\u00A0: {1} pages. Enregistré\u00A0:\u00A0{0}","Plan de carga: {1} páginas. Guardado:\u00A0{0}","Ladeplan: {1} Seiten. Gespeichert:\u00A0{0}","配载图：{1} 页。已保存：{0}");
    kvn("palNoPdfApp","No program on this PC opens PDF files: open the folder with \"{0}\".","Aucun programme de ce poste n'ouvre les fichiers PDF\u00A0: ouvrez le dossier avec «\u00A0{0}\u00A0».","Ningún programa de este equipo abre archivos PDF: abra la carpeta con «{0}».","Kein Programm auf diesem PC öffnet PDF-Dateien: den Ordner mit „{0}“ öffnen.","本机没有可打开 PDF 文件的程序：请点击“{0}”。");
    kvn("palP_TitleA","LOADING PLAN","PLAN DE CHARGEMENT","PLAN DE CARGA","LADEPLAN","配载图");
    kvn("palP_TitleB","THEORETICAL LOADING PLAN - the real stowage may differ","PLAN THÉORIQUE - le rangement réel peut différer","PLAN TEÓRICO - la estiba real puede ser distinta","THEORETISCHER LADEPLAN - die tatsächliche Stauung kann abweichen","理论配载图 - 实际装载可能不同");
    // {4} and {5} sit next to each other. palP_BlNo begins with its own separator, so it can fill
    // {5}, and an empty string leaves the line without it.
    kvn("palP_Head","Supplier {0} · packing list {1} · container {2} of {3}: {4}{5}","Fournisseur {0} · liste de colisage {1} · conteneur {2} sur {3} : {4}{5}","Proveedor {0} · lista de empaque {1} · contenedor {2} de {3}: {4}{5}","Lieferant {0} · Packliste {1} · Container {2} von {3}: {4}{5}","供应商 {0} · 装箱单 {1} · 集装箱 {2} / {3}：{4}{5}");
    kvn("palP_BlNo"," · B/L {0}"," · B/L {0}"," · B/L {0}"," · B/L {0}"," · 提单 {0}");
    // Eight numbers, formatted per language. For example, 12032 mm becomes "12,032" in English and
    // "12 032" (no-break space) in French.
    kvn("palP_Box","Inside {0} × {1} × {2} mm · door {3} × {4} mm · max gross {5} kg · tare {6} kg · payload {7} kg","Intérieur {0} × {1} × {2} mm · porte {3} × {4} mm · masse brute max {5} kg · tare {6} kg · charge utile {7} kg","Interior {0} × {1} × {2} mm · puerta {3} × {4} mm · masa bruta máx. {5} kg · tara {6} kg · carga útil {7} kg","Innen {0} × {1} × {2} mm · Tür {3} × {4} mm · max. Bruttomasse {5} kg · Tara {6} kg · Nutzlast {7} kg","内部 {0} × {1} × {2} mm · 箱门 {3} × {4} mm · 最大总重 {5} kg · 自重 {6} kg · 载重量 {7} kg");
    kvn("palP_Result","Loaded {0} / {1} packages, {2} kg · volume {3} % · floor {4} % · weight {5} % · limited by: {6}","Chargé {0} / {1} colis, {2} kg · volume {3} % · plancher {4} % · poids {5} % · limité par : {6}","Cargado {0} / {1} bultos, {2} kg · volumen {3} % · suelo {4} % · peso {5} % · limitado por: {6}","Geladen {0} / {1} Kolli, {2} kg · Volumen {3} % · Boden {4} % · Gewicht {5} % · begrenzt durch: {6}","已装 {0} / {1} 件，{2} kg · 体积 {3} % · 地板 {4} % · 重量 {5} % · 限制因素：{6}");
    kvn("palP_Top","Top view (front wall on the left, doors on the right)","Vue de dessus (paroi avant à gauche, portes à droite)","Vista superior (pared frontal a la izquierda, puertas a la derecha)","Draufsicht (Stirnwand links, Türen rechts)","俯视图（左为前端板，右为箱门）");
    kvn("palP_Side","Side view","Vue de côté","Vista lateral","Seitenansicht","侧视图");
    kvn("palP_Front","Front view from the doors","Vue depuis les portes","Vista desde las puertas","Ansicht von den Türen","从箱门看的正视图");
    // The caption describes the chart's bucket size and its dashed line. The chart is drawn
    // outside this class.
    kvn("palP_Weight","Weight along the length (kg per 0.5 m; dashed: half the limit per metre)","Poids sur la longueur (kg par 0,5 m ; tirets : moitié de la limite par mètre)","Peso a lo largo (kg por 0,5 m; trazos: mitad del límite por metro)","Gewicht über die Länge (kg je 0,5 m; gestrichelt: halbe Grenze pro Meter)","沿长度的重量（每 0.5 m 的 kg；虚线：每米限值的一半）");
    kvn("palP_Cog","Centre of gravity {0} cm {1} of mid-length (limit {2} cm): {3}","Centre de gravité à {0} cm {1} du milieu (limite {2} cm) : {3}","Centro de gravedad a {0} cm {1} del centro (límite {2} cm): {3}","Schwerpunkt {0} cm {1} der Mitte (Grenze {2} cm): {3}","重心：距中点{1} {0} cm（限值 {2} cm）：{3}");
    kvn("palP_Upper","(on top)","(dessus)","(encima)","(oben)","（上层）");
    kvn("palP_Cont","{0} (continued)","{0} (suite)","{0} (continuación)","{0} (Fortsetzung)","{0}（续）");
    // Seven placeholders. {4}, {5} and {6} repeat the start number, the total starts and the seed
    // shown in palStart.
    kvn("palP_Set","Settings: centre of gravity ±{0} % (accepted up to ±{1} %), floor {2} kg/m, support {3} %, start {4} / {5}, seed {6}","Réglages : centre de gravité ±{0} % (accepté jusqu'à ±{1} %), plancher {2} kg/m, appui {3} %, essai {4} / {5}, graine {6}","Ajustes: centro de gravedad ±{0} % (aceptado hasta ±{1} %), suelo {2} kg/m, apoyo {3} %, intento {4} / {5}, semilla {6}","Einstellungen: Schwerpunkt ±{0} % (akzeptiert bis ±{1} %), Boden {2} kg/m, Auflage {3} %, Versuch {4} / {5}, Startwert {6}","设置：重心 ±{0} %（最多可接受 ±{1} %），地板 {2} kg/m，支撑 {3} %，第 {4} / {5} 次尝试，种子 {6}");
    kvn("palP_Sign1","Prepared by","Préparé par","Preparado por","Erstellt von","编制");
    kvn("palP_Sign2","Loaded by","Chargé par","Cargado por","Geladen von","装箱");
    kvn("palP_Sign3","Checked by","Vérifié par","Verificado por","Geprüft von","核对");
    kvn("palP_Page","Page {0} / {1}","Page {0} / {1}","Página {0} / {1}","Seite {0} / {1}","第 {0} / {1} 页");
    // Two numbers: the pallet's position and the total.
    kvn("palPalTitle","PALLET {0} / {1}","PALETTE {0} / {1}","PALÉ {0} / {1}","PALETTE {0} / {1}","第 {0} 托 / 共 {1} 托");
    kvn("palBuiltKind","{0} pallet, built from cartons","Palette {0} constituée de cartons","Palé {0} montado con cajas","Palette {0}, aus Kartons gebildet","{0} 托盘（纸箱组托）");
    kvn("palKind_built","Built pallet","Palette constituée","Palé montado","Gebildete Palette","组托托盘");
    kvn("palWeightBuilt","Computed weight {0} kg (cartons {1} kg + pallet {2} kg)","Poids calculé {0} kg (cartons {1} kg + palette {2} kg)","Peso calculado {0} kg (cajas {1} kg + palé {2} kg)","Berechnet {0} kg (Kartons {1} kg + Palette {2} kg)","计算重量 {0} kg（纸箱 {1} kg + 托盘 {2} kg）");
    kvn("palCountsBuilt","Cartons: {0} · part numbers: {1} · pieces: {2}","Cartons\u00A0: {0} · références\u00A0: {1} · pièces\u00A0: {2}","Cajas: {0} · referencias: {1} · piezas: {2}","Kartons: {0} · Teilenummern: {1} · Stück: {2}","纸箱：{0} · 零件号：{1} · 个数：{2}");
    kvn("palCtnOn","{0} cartons: {1}","{0} cartons\u00A0: {1}","{0} cajas: {1}","{0} Kartons: {1}","{0} 箱：{1}");
    // {5} takes one of the palBuiltMixed, palBuiltSingle or palBuiltMixedOnly phrases, supplied as
    // a nested PalSub.
    kvn("palBuiltSum","Pallets built: {0} cartons on {1} {2} pallets (overall height ≤ {3} mm, goods ≤ {4} kg), {5}.","Palettes constituées\u00A0: {0} cartons sur {1} palettes {2} (hauteur ≤ {3} mm, marchandise ≤ {4} kg), {5}.","Palés montados: {0} cajas en {1} palés {2} (altura ≤ {3} mm, mercancía ≤ {4} kg), {5}.","Gebildete Paletten: {0} Kartons auf {1} Paletten {2} (Höhe ≤ {3} mm, Ware ≤ {4} kg), {5}.","组托：{0} 箱装成 {1} 个 {2} 托盘（总高 ≤ {3} mm，货物 ≤ {4} kg），{5}。");
    kvn("palBuiltMixed","mixed pallets (single-part pallets would be {0})","palettes mixtes (en mono-référence\u00A0: {0})","palés mixtos (de una sola referencia serían {0})","gemischte Paletten (sortenrein wären es {0})","混装托盘（单一零件号需 {0} 托）");
    kvn("palBuiltSingle","single-part pallets first (mixed pallets only would be {0})","palettes mono-référence d'abord (en mixte seulement\u00A0: {0})","primero palés de una sola referencia (solo mixtos serían {0})","zuerst sortenreine Paletten (nur gemischt wären es {0})","优先单一零件号托盘（全部混装需 {0} 托）");
    // {1} can be a joined list of palLoose_ reasons: a PalSub with an empty key joins its parts
    // with palSep.
    kvn("palBuiltLoose","{0} cartons stay loose: {1}.","{0} cartons restent en vrac\u00A0: {1}.","{0} cajas quedan sueltas: {1}.","{0} Kartons bleiben lose: {1}.","{0} 箱不组托：{1}。");
    kvn("palLoose_nosize","size not known","dimensions inconnues","medidas desconocidas","Maße unbekannt","尺寸未知");
    kvn("palLoose_nokg","weight not known","poids inconnu","peso desconocido","Gewicht unbekannt","重量未知");
    kvn("palLoose_size","larger than the pallet","plus grand que la palette","más grande que el palé","größer als die Palette","大于托盘");
    kvn("palLoose_weight","heavier than a pallet may carry","plus lourd que la charge d'une palette","más pesado que la carga de un palé","schwerer als die Last einer Palette","超过托盘承重");
    kvn("palLoose_internal","pallet refused by the check","palette refusée par le contrôle","palé rechazado por el control","Palette von der Prüfung abgelehnt","托盘未通过校验");
    kvn("palLoose_small","a side under 2 cm (check the unit of the sizes)","un côté de moins de 2 cm (vérifier l'unité des dimensions)","un lado de menos de 2 cm (verificar la unidad de las medidas)","eine Seite unter 2 cm (Maßeinheit prüfen)","有边小于 2 cm（请核对尺寸单位）");
    kvn("palLoose_time","time limit reached","temps de calcul dépassé","tiempo de cálculo agotado","Rechenzeit überschritten","超出计算时间");
    kvn("palBuiltMixedOnly","mixed pallets","palettes mixtes","palés mixtos","gemischte Paletten","混装托盘");
    kvn("palEstCtnSize","carton sizes assumed: those of the same part","dimensions de cartons supposées : celles de la même référence","medidas de cajas supuestas: las de la misma referencia","Kartonmaße angenommen: die derselben Teilenummer","部分纸箱尺寸按同一零件号推定");
    kvn("palMk_fragile","fragile","fragile","frágil","zerbrechlich","易碎");
    kvn("palMk_nostack","do not stack","ne pas gerber","no apilar","nicht stapeln","勿堆叠");
    kvn("palMk_up","this way up","haut","este lado arriba","oben","向上");
    // palMk_high and palMk_topkg take a count and a weight. The other palMk_ markings are fixed
    // words.
    kvn("palMk_high","{0} high max","{0} hauteurs max","máx. {0} de alto","max. {0} hoch","最多堆 {0} 层");
    kvn("palMk_topkg","{0} kg max on top","{0} kg max dessus","máx. {0} kg encima","max. {0} kg darauf","上方最多 {0} kg");
    kvn("palCtnBtn","Cartons and pallets…","Cartons et palettes…","Cajas y palés…","Kartons und Paletten…","纸箱与托盘…");
    kvn("palCtnWin","Cartons and pallets - {0}","Cartons et palettes - {0}","Cajas y palés - {0}","Kartons und Paletten - {0}","纸箱与托盘 - {0}");
    kvn("palCtnType","Pallet","Palette","Palé","Palette","托盘");
    kvn("palCtnH","Overall height (mm)","Hauteur totale (mm)","Altura total (mm)","Gesamthöhe (mm)","总高 (mm)");
    kvn("palCtnKg","Goods per pallet (kg)","Marchandise par palette (kg)","Mercancía por palé (kg)","Ware je Palette (kg)","每托货物 (kg)");
    kvn("palCtnStack","A pallet may carry a lighter pallet in the container","Une palette peut porter une palette plus légère dans le conteneur","Un palé puede llevar otro más ligero en el contenedor","Eine Palette darf im Container eine leichtere tragen","柜内托盘上可再放较轻的托盘");
    // {0} is a height in mm; an int is grouped per language.
    kvn("palCtnTwo","{0} mm: two pallets high in a 40HC","{0} mm\u00A0: deux palettes l'une sur l'autre en 40HC","{0} mm: dos palés uno sobre otro en un 40HC","{0} mm: zwei Paletten übereinander im 40HC","{0} mm：40HC 内可叠两层");
    // The palType_ keys carry one suffix per pallet size. palType_custom takes two sizes, and
    // palType_none means no pallets.
    kvn("palType_eur","EUR 1200 × 800","EUR 1200 × 800","EUR 1200 × 800","EUR 1200 × 800","欧标 1200 × 800");
    kvn("palType_1200x1000","1200 × 1000","1200 × 1000","1200 × 1000","1200 × 1000","1200 × 1000");
    kvn("palType_1100x1100","1100 × 1100","1100 × 1100","1100 × 1100","1100 × 1100","1100 × 1100");
    kvn("palType_1140x1140","1140 × 1140","1140 × 1140","1140 × 1140","1140 × 1140","1140 × 1140");
    kvn("palType_custom","Other ({0} × {1})","Autre ({0} × {1})","Otro ({0} × {1})","Andere ({0} × {1})","其他（{0} × {1}）");
    kvn("palType_none","No pallets (loose cartons)","Pas de palettes (cartons en vrac)","Sin palés (cajas sueltas)","Keine Paletten (lose Kartons)","不组托（散箱）");
    kvn("palCtnColPart","Part","Référence","Referencia","Teilenummer","零件号");
    kvn("palCtnColName","Description","Désignation","Descripción","Bezeichnung","名称");
    kvn("palCtnColCtns","Cartons","Cartons","Cajas","Kartons","箱数");
    kvn("palCtnColKg","kg / carton","kg / carton","kg / caja","kg / Karton","kg/箱");
    kvn("palCtnColFragile","Fragile","Fragile","Frágil","Zerbrechlich","易碎");
    kvn("palCtnColNoStack","Do not stack","Ne pas gerber","No apilar","Nicht stapeln","勿堆叠");
    kvn("palCtnColUp","This way up","Haut","Este lado arriba","Oben","向上");
    kvn("palCtnColHigh","Max high","Hauteurs max","Alto máx.","Max. hoch","最多层数");
    kvn("palCtnColTopKg","Max kg on top","Kg max dessus","Kg máx. encima","Max. kg darauf","上方最大 kg");
    kvn("palCtnFromList","given by the packing list","donné par la liste de colisage","dado por la lista de empaque","aus der Packliste","装箱单给出");
    kvn("palCtnFromStock","kept on the inventory item","gardé sur l'article en stock","guardado en el artículo de inventario","am Lagerartikel gespeichert","库存物品中保存的数据");
    kvn("palCtnHint","What the list does not give is typed once per part and kept on the inventory item for its next lists. Grey: given by the list.","Ce que la liste ne donne pas se saisit une fois par référence et reste sur l'article en stock pour ses prochaines listes. En gris\u00A0: donné par la liste.","Lo que la lista no da se escribe una vez por referencia y se guarda en el artículo de inventario para sus próximas listas. En gris: dado por la lista.","Was die Liste nicht angibt, wird einmal je Teilenummer eingegeben und für die nächsten Listen am Lagerartikel gespeichert. Grau: aus der Liste.","装箱单未给出的数据按零件号输入一次，并保存在库存物品中供以后的装箱单使用。灰色：装箱单给出。");
    kvn("palCtnRo","This copy of the program is read-only: the values serve this list, the inventory items keep them only on the PC that holds the inventory.","Cette copie du programme est en lecture seule\u00A0: les valeurs servent à cette liste, les articles en stock ne les gardent qu'au poste qui détient l'inventaire.","Esta copia del programa es de solo lectura: los valores sirven para esta lista; los artículos solo los guardan en el equipo que tiene el inventario.","Diese Programmkopie ist schreibgeschützt: Die Werte gelten für diese Liste, die Lagerartikel speichern sie nur am PC mit dem Lager.","本程序副本为只读：数值仅用于本装箱单，只有持有库存的电脑才会把它们保存到库存物品。");
    // The numeric limits in palCtnBadSize, palCtnBadKg and palCtnBadPallet are literal text in
    // each language, with thousands separators written by hand. They are not taken from code.
    kvn("palCtnBadSize","{0}: type the three sizes in cm (more than 0, at most 300).","{0}\u00A0: saisissez les trois dimensions en cm (plus de 0, au plus 300).","{0}: escriba las tres medidas en cm (más de 0, como máximo 300).","{0}: die drei Maße in cm eingeben (über 0, höchstens 300).","{0}：请输入三个尺寸（厘米，大于 0，最多 300）。");
    kvn("palCtnBadKg","{0}: type a weight in kg (more than 0, at most 3,000).","{0}\u00A0: saisissez un poids en kg (plus de 0, au plus 3 000).","{0}: escriba un peso en kg (más de 0, como máximo 3.000).","{0}: ein Gewicht in kg eingeben (über 0, höchstens 3.000).","{0}：请输入重量（千克，大于 0，最多 3,000）。");
    kvn("palCtnBadPallet","Type an overall height from 500 to 3,000 mm and a weight from 50 to 3,000 kg.","Saisissez une hauteur totale de 500 à 3 000 mm et un poids de 50 à 3 000 kg.","Escriba una altura total de 500 a 3.000 mm y un peso de 50 a 3.000 kg.","Gesamthöhe von 500 bis 3.000 mm und Gewicht von 50 bis 3.000 kg eingeben.","请输入 500 至 3,000 mm 的总高和 50 至 3,000 kg 的重量。");
    kvn("palCtnKept","Carton data kept on {0} inventory items.","Données de carton gardées sur {0} articles en stock.","Datos de caja guardados en {0} artículos de inventario.","Kartondaten an {0} Lagerartikeln gespeichert.","已将纸箱数据保存到 {0} 个库存物品。");
    // The doubled backslash in the path is a C# escape for a single backslash.
    kvn("palBuiltCheck","Internal error of the pallets: {0}. Their cartons stay loose; details in palettes\\plan-error.txt.","Erreur interne des palettes\u00A0: {0}. Leurs cartons restent en vrac\u00A0; détails dans palettes\\plan-error.txt.","Error interno de los palés: {0}. Sus cajas quedan sueltas; detalles en palettes\\plan-error.txt.","Interner Fehler der Paletten: {0}. Ihre Kartons bleiben lose; Einzelheiten in palettes\\plan-error.txt.","托盘内部错误：{0}。其纸箱不组托；详见 palettes\\plan-error.txt。");
  }

  // the string of the key for a language ; the key itself when it is missing.
  public static string In(string lang,string key){
    // The array fetched for the key is indexed by the language position that Lang returns.
    string[] t=L.All(key);
    // For an unknown or null code Lang returns index 1, so a text in that slot is shown instead of
    // nothing.
    int i=Lang(lang);
    // The key text itself is returned when the array is shorter than the index or that slot is
    // null, so a missing translation shows the key rather than throwing.
    return i<t.Length&&t[i]!=null?t[i]:key;
  }
  /// <summary>
  /// Formats a message. Every argument is first converted by Num, then string.Format fills the
  /// translated template from In. Example: F("de","palPkgTitle",3,12) converts both ints through
  /// Num and returns "KOLLO 3 / 12".
  /// </summary>
  public static string F(string lang,string key,params object[] args){
    // The converted values go into a new array, so the caller's args array is not modified.
    object[] a=new object[args.Length];
    // Each argument is converted in the same language as the template, so nested messages and
    // numbers match the surrounding text.
    for(int i=0;i<args.Length;i++) a[i]=Num(lang,args[i]);
    // string.Format uses the current culture only for arguments Num returned unchanged, such as
    // long, float or DateTime. Numbers Num converted are already strings.
    return string.Format(In(lang,key),a);
  }
  /// <summary>
  /// Returns the index of the language code in L.Codes. A null code is searched as an empty string.
  /// </summary>
  public static int Lang(string lang){
    int i=Array.IndexOf(L.Codes,lang??"");
    // When the code is not found, 1 is returned rather than -1, so In and callers can index
    // without a bounds failure.
    return i>=0?i:1;
  }
  // the number format of a language: a non-breaking space and a comma in French, a full
  // stop and a comma in Portuguese, Spanish and German, that of ar-DZ in Arabic, a comma
  // and a full stop otherwise.
  public static NumberFormatInfo Nfi(string lang){
    // The invariant number format is read-only, so it is cloned before its separators are changed.
    // Cloning also means the shared instance is never altered.
    NumberFormatInfo n=(NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
    switch(lang){
      // French: a no-break space groups thousands and a comma marks decimals, so 1234.5 becomes "1
      // 234,5".
      case "fr": n.NumberGroupSeparator="\u00A0";n.NumberDecimalSeparator=",";break;
      // Portuguese, Spanish and German share a full stop for grouping and a comma for decimals, so
      // 1234.5 becomes "1.234,5".
      case "pt": case "es": case "de": n.NumberGroupSeparator=".";n.NumberDecimalSeparator=",";break;
      // Arabic returns the format of a specific culture directly instead of the modified clone, so
      // its separators and symbols come from that culture.
      case "ar": return CultureInfo.GetCultureInfo("ar-DZ").NumberFormat;
      // Every other code, including English, Chinese and unknown codes, uses a comma for grouping
      // and a full stop for decimals.
      default: n.NumberGroupSeparator=",";n.NumberDecimalSeparator=".";break;
    }
    return n;
  }
  // an argument of a message, in the language. PalSub is a message put inside another
  // (with an empty key, its arguments joined with palSep), PalDec a number with a given
  // count of decimals; other numbers keep at most two decimals, NaN is written "-".
  public static object Num(string lang,object v){
    // A nested message is detected by type before any number check, so a PalSub argument is always
    // formatted as text.
    PalSub s=v as PalSub;
    // With an empty key, each argument is converted by Num and then joined with the palSep text.
    // The invariant culture in Convert.ToString only affects values Num returned unchanged. With a
    // non-empty key, the message is formatted through F, recursing into its own arguments. Null
    // Args are treated as none.
    if(s!=null)
      return s.Key==""?string.Join(In(lang,"palSep"),
        (s.Args??new object[0]).Select(x=>Convert.ToString(Num(lang,x),CultureInfo.InvariantCulture)).ToArray())
        :F(lang,s.Key,s.Args??new object[0]);
    // PalDec is the case where the caller sets the maximum number of decimals.
    PalDec d=v as PalDec;
    // The pattern is "#,##0." followed by at least one '#'. With D=3 it is "#,##0.###", so 2.5
    // shows as "2.5" and 1234.5678 as "1,234.568" in English. A D of 0 or below still allows one
    // decimal. NaN shows as "-".
    if(d!=null) return double.IsNaN(d.V)?"-":d.V.ToString("#,##0."+new string('#',Math.Max(1,d.D)),Nfi(lang));
    // Doubles keep at most two decimals with trailing zeros dropped: 3.0 becomes "3", 0.125 rounds
    // to two decimals, and NaN becomes "-".
    if(v is double){ double x=(double)v;return double.IsNaN(x)?"-":x.ToString("#,##0.##",Nfi(lang)); }
    // Decimals use the same two-decimal pattern. They cannot be NaN, so they need no check.
    if(v is decimal) return ((decimal)v).ToString("#,##0.##",Nfi(lang));
    // Ints are grouped without decimals: 1500 becomes "1,500" in English and "1.500" in German.
    if(v is int) return ((int)v).ToString("#,##0",Nfi(lang));
    // Any other type, such as long, float, string or a date, is returned as is and left to
    // string.Format.
    return v;
  }
  // a number with a given format (“0.0”, “0.000”), in the language.
  public static string N(string lang,double v,string format){return double.IsNaN(v)?"-":v.ToString(format,Nfi(lang));}
}
}
