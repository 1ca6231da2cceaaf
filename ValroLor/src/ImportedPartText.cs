/*
 * Holds a table of interface texts for reading documents and pictures, each a row of English,
 * French, Spanish, German and Simplified Chinese wording under a string key, built once by Build
 * when the static field rows is initialised. K looks a key up and hands its row with L.Cur to
 * AdditionalUiLanguages.Select to pick one entry, F then feeds that entry to string.Format, and T
 * makes the same pick from five texts given inline. Notice and LineNote take English messages,
 * spot known sentences by prefix, substring or regular expression, and swap them for the matching
 * keyed text. Text they do not recognise is passed through as it came, trimmed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ValroLor
{
    /// <summary>Texts for reading documents and pictures: English, French, Spanish, German and Simplified Chinese.</summary>
    internal static class ImportedPartText
    {
        /// <summary>
        /// Picks one of five texts given inline rather than from the table. The array is built in
        /// the same order A stores table rows (English, French, Spanish, German, Chinese), so
        /// AdditionalUiLanguages.Select sees the same layout whether a text comes from T or from K.
        /// Changing the argument order here without changing A would make the two disagree.
        /// </summary>
        internal static string T(string en, string fr, string es, string de, string zh)
        {
            return AdditionalUiLanguages.Select(new[] { en, fr, es, de, zh }, L.Cur);
        }

        /// <summary>
        /// Looks a key up in the table and passes its five-text row with L.Cur to
        /// AdditionalUiLanguages.Select. The key is compared ordinally, so "Review.title" does not
        /// find "review.title".
        /// </summary>
        internal static string K(string key)
        {
            string[] row;
            // An unknown key is returned as it stands instead of throwing. A misspelt key
            // therefore shows up on screen as the raw key, for example "res.nonee", which is the
            // sign to look for when a text seems missing.
            if (!rows.TryGetValue(key, out row)) return key;
            return AdditionalUiLanguages.Select(row, L.Cur);
        }

        /// <summary>
        /// Formats the text K returns with the given values. CultureInfo.CurrentCulture decides how
        /// numeric values are written, so the number 20000 can come out as "20,000" or "20 000";
        /// values passed as strings, as Notice does, are inserted unchanged. If the chosen text has
        /// a placeholder such as {2} but fewer values are given, string.Format throws
        /// FormatException. When K falls back to the key, the key has no placeholders and the
        /// values are ignored.
        /// </summary>
        internal static string F(string key, params object[] values)
        {
            return string.Format(CultureInfo.CurrentCulture, K(key), values);
        }

        /// <summary>
        /// Exposes the table's live key collection. Dictionary does not promise an enumeration
        /// order, so callers should not rely on keys coming back in the order Build adds them.
        /// </summary>
        internal static IEnumerable<string> Keys { get { return rows.Keys; } }
        /// <summary>
        /// Returns the stored five-element array itself, not a copy, so writing into it changes
        /// what K returns for that key from then on. Unlike K, a missing key gives null here rather
        /// than the key text.
        /// </summary>
        internal static string[] Row(string key) { string[] row; return rows.TryGetValue(key, out row) ? row : null; }

        /// <summary>
        /// Adds one row to the table being built. Every row it stores has exactly five entries in
        /// the order English, French, Spanish, German, Simplified Chinese, which is the layout T
        /// also uses.
        /// </summary>
        private static void A(Dictionary<string, string[]> d, string key, string en, string fr, string es, string de, string zh)
        {
            // The indexer replaces any row already stored under the same key, so if a key were
            // added twice the later call would win silently instead of throwing as Dictionary.Add
            // would.
            d[key] = new[] { en, fr, es, de, zh };
        }

        /// <summary>
        /// Builds the whole text table in one pass. It runs only from the initialiser of rows, so
        /// its contents are fixed once the class is first used. Keys are grouped by prefix: review,
        /// col, res, why, err, ev, note, line, prog, ocr, img, file and list.
        /// </summary>
        private static Dictionary<string, string[]> Build()
        {
            // Ordinal comparison keeps lookups exact and independent of the current culture, so a
            // key matches only when every character is the same.
            var d = new Dictionary<string, string[]>(StringComparer.Ordinal);

            // The review group holds the title, instructions and button labels for the screen
            // where the read lines are checked before use.
            A(d, "review.title", "Check the lines read from the document", "Vérifiez les lignes lues dans le document",
                "Compruebe las líneas leídas del documento", "Gelesene Zeilen prüfen", "核对从文件读取的行");
            // Two variants of the same instruction: this one asks the user to compare with the
            // picture on the right, and review.how below leaves that part out, so the caller can
            // pick whichever fits whether a picture is shown.
            A(d, "review.howPicture", "Tick the lines to use. Correct any number that was read wrong (compare with the picture on the right), then press Use ticked lines.",
                "Cochez les lignes à utiliser. Corrigez tout numéro mal lu (comparez avec l'image à droite), puis cliquez sur Utiliser les lignes cochées.",
                "Marque las líneas que quiere usar. Corrija cualquier número mal leído (compárelo con la imagen de la derecha) y pulse Usar las líneas marcadas.",
                "Haken Sie die Zeilen an, die Sie verwenden möchten. Korrigieren Sie falsch gelesene Nummern (mit dem Bild rechts vergleichen) und klicken Sie dann auf Markierte Zeilen verwenden.",
                "勾选要使用的行。读错的号码请改正（对照右侧图片），然后点击“使用已勾选的行”。");
            A(d, "review.how", "Tick the lines to use. Correct any number that is wrong, then press Use ticked lines.",
                "Cochez les lignes à utiliser. Corrigez tout numéro erroné, puis cliquez sur Utiliser les lignes cochées.",
                "Marque las líneas que quiere usar. Corrija cualquier número incorrecto y pulse Usar las líneas marcadas.",
                "Haken Sie die Zeilen an, die Sie verwenden möchten. Korrigieren Sie falsche Nummern und klicken Sie dann auf Markierte Zeilen verwenden.",
                "勾选要使用的行。有误的号码请改正，然后点击“使用已勾选的行”。");
            // Four of the five texts start with a space and the Chinese one does not, so joining
            // this straight after the end of another sentence leaves a space in those four
            // languages and none in Chinese, where sentences run on without one.
            A(d, "review.howQty", " Each line needs a quantity.", " Chaque ligne doit avoir une quantité.", " Cada línea necesita una cantidad.",
                " Jede Zeile braucht eine Menge.", "每一行都要有数量。");
            A(d, "review.use", "Use ticked lines", "Utiliser les lignes cochées", "Usar las líneas marcadas", "Markierte Zeilen verwenden", "使用已勾选的行");
            A(d, "review.cancel", "Cancel", "Annuler", "Cancelar", "Abbrechen", "取消");
            A(d, "review.showAll", "Show all text lines", "Afficher toutes les lignes de texte", "Mostrar todas las líneas de texto",
                "Alle Textzeilen anzeigen", "显示所有文字行");
            // The mode texts offer a choice between one brand for the whole document and a brand
            // per line; later err.single and err.several messages refer back to these labels by
            // their wording.
            A(d, "review.mode", "Brands in the document", "Marques dans le document", "Marcas en el documento", "Marken im Dokument", "文件中的品牌");
            A(d, "review.single", "Single brand", "Une seule marque", "Una sola marca", "Eine Marke", "单一品牌");
            A(d, "review.mixed", "Mixed brands", "Plusieurs marques", "Varias marcas", "Mehrere Marken", "多个品牌");
            A(d, "review.singleName", "Brand name", "Nom de la marque", "Nombre de la marca", "Markenname", "品牌名称");
            A(d, "review.manual", "Add manual reference", "Ajouter une référence", "Añadir referencia", "Referenz ergänzen", "手动添加件号");
            // {0} is a page number; F formats it with the current culture if it is passed as a
            // number.
            A(d, "review.page", "Page {0}", "Page {0}", "Página {0}", "Seite {0}", "第 {0} 页");

            // Column headings for the review grid. The err and why texts below name some of these
            // columns by their wording, so a heading change here may need matching changes there.
            A(d, "col.use", "Use", "Utiliser", "Usar", "Verwenden", "使用");
            A(d, "col.docBrand", "Brand in document", "Marque dans le document", "Marca en el documento", "Marke im Dokument", "文件中的品牌");
            A(d, "col.quantity", "Quantity", "Quantité", "Cantidad", "Menge", "数量");
            A(d, "col.ack", "Brand change confirmed", "Changement de marque confirmé", "Cambio de marca confirmado",
                "Markenänderung bestätigt", "已确认更改品牌");
            A(d, "col.result", "Result", "Résultat", "Resultado", "Ergebnis", "结果");

            // The res texts are short status words for the Result column; {0} and {1} here take
            // two values in that order, and the why texts further down give the longer explanation
            // for each status.
            A(d, "res.found", "Found: {0} {1}", "Trouvé : {0} {1}", "Encontrado: {0} {1}", "Gefunden: {0} {1}", "已找到：{0} {1}");
            // Paired with why.several and err.several: the same case is described as a short
            // status, a longer explanation and a blocking message with a line number.
            A(d, "res.several", "Listed under several brands: type the brand", "Existe sous plusieurs marques : saisissez la marque",
                "Figura en varias marcas: escriba la marca", "Bei mehreren Marken gelistet: Marke eingeben", "多个品牌下都有此号码：请输入品牌");
            // Paired with why.limit and err.limit for the case where too many catalogue parts
            // match one line's text.
            A(d, "res.limit", "Too many matches: type the brand and the exact number", "Trop de résultats : saisissez la marque et le numéro exact",
                "Demasiados resultados: escriba la marca y el número exacto", "Zu viele Treffer: Marke und genaue Nummer eingeben", "匹配结果太多：请输入品牌和准确号码");
            A(d, "res.none", "Not in the catalogue", "Absent du catalogue", "No está en el catálogo", "Nicht im Katalog", "目录中没有");
            // Paired with why.differs, why.confirmed and err.differs; the wording tells the user
            // to tick the col.ack column, whose heading is the text "Brand change confirmed".
            A(d, "res.differs", "Brand differs from the document: tick Brand change confirmed",
                "Marque différente du document : cochez Changement de marque confirmé",
                "La marca difiere del documento: marque Cambio de marca confirmado",
                "Marke weicht vom Dokument ab: Markenänderung bestätigt anhaken", "品牌与文件不同：请勾选“已确认更改品牌”");
            A(d, "res.single", "Type the brand name above", "Saisissez le nom de la marque ci-dessus", "Escriba el nombre de la marca arriba",
                "Markennamen oben eingeben", "请在上方输入品牌名称");
            A(d, "res.brand", "Check the brand", "Vérifiez la marque", "Compruebe la marca", "Marke prüfen", "请检查品牌");
            A(d, "res.number", "Type the part number", "Saisissez le numéro de pièce", "Escriba el número de pieza", "Teilenummer eingeben", "请输入零件号");
            A(d, "res.quantity", "Check the quantity", "Vérifiez la quantité", "Compruebe la cantidad", "Menge prüfen", "请检查数量");
            A(d, "res.unused", "Not used", "Non utilisée", "No se usa", "Nicht verwendet", "不使用");

            // Takes two values: {0} for the other brands the number is also listed under and {1}
            // for the brand whose part was taken. In Chinese the sentence order differs but the
            // same placeholders are kept, so callers pass values in the same order for every
            // language.
            A(d, "why.also", "Also listed under {0}. The {1} part was taken; type another brand to change it.",
                "Existe aussi sous {0}. La pièce {1} a été retenue ; saisissez une autre marque pour changer.",
                "También figura en {0}. Se tomó la pieza de {1}; escriba otra marca para cambiarla.",
                "Auch gelistet unter {0}. Das Teil von {1} wurde übernommen; geben Sie eine andere Marke ein, um das zu ändern.",
                "{0} 下也有此号码。已采用 {1} 的零件；如需更改，请输入其他品牌。");
            // The why texts are full sentences explaining a line's result, longer versions of the
            // res statuses above.
            A(d, "why.several", "This number is listed under several brands. Type its brand in the Brand column.",
                "Ce numéro existe sous plusieurs marques. Saisissez sa marque dans la colonne Marque.",
                "Este número figura en varias marcas. Escriba su marca en la columna Marca.",
                "Diese Nummer ist bei mehreren Marken gelistet. Geben Sie die Marke in der Spalte Marke ein.",
                "多个品牌下都有此号码。请在“品牌”列输入品牌。");
            A(d, "why.limit", "Too many parts match this text. Type the brand and the exact number.",
                "Trop de pièces correspondent à ce texte. Saisissez la marque et le numéro exact.",
                "Demasiadas piezas coinciden con este texto. Escriba la marca y el número exacto.",
                "Zu viele Teile passen zu diesem Text. Geben Sie die Marke und die genaue Nummer ein.",
                "与此文字匹配的零件太多。请输入品牌和准确号码。");
            // Used when a number has no catalogue match; the wording promises the number is kept
            // exactly as written.
            A(d, "why.none", "Not in the catalogue. The number is kept as written.",
                "Absent du catalogue. Le numéro est conservé tel qu'il est écrit.",
                "No está en el catálogo. El número se conserva tal como está escrito.",
                "Nicht im Katalog. Die Nummer bleibt wie geschrieben.",
                "目录中没有。号码按原样保留。");
            // why.differs asks for confirmation and why.confirmed below reports that it was given,
            // so the two cover the same brand mismatch before and after the tick.
            A(d, "why.differs", "The brand differs from the brand in the document. Tick Brand change confirmed if your brand is the right one.",
                "La marque diffère de celle du document. Cochez Changement de marque confirmé si votre marque est la bonne.",
                "La marca difiere de la del documento. Marque Cambio de marca confirmado si su marca es la correcta.",
                "Die Marke weicht von der Marke im Dokument ab. Haken Sie Markenänderung bestätigt an, wenn Ihre Marke stimmt.",
                "品牌与文件中的品牌不同。如果您输入的品牌正确，请勾选“已确认更改品牌”。");
            A(d, "why.confirmed", "The brand differs from the document; you confirmed the change.",
                "La marque diffère du document ; vous avez confirmé le changement.",
                "La marca difiere del documento; usted confirmó el cambio.",
                "Die Marke weicht vom Dokument ab; Sie haben die Änderung bestätigt.",
                "品牌与文件不同；您已确认更改。");
            A(d, "why.single", "Type the brand name in the box above.", "Saisissez le nom de la marque dans la case ci-dessus.",
                "Escriba el nombre de la marca en la casilla de arriba.", "Geben Sie den Markennamen in das Feld oben ein.", "请在上方的框中输入品牌名称。");
            A(d, "why.brand", "The brand name is not valid. Type it again.", "Le nom de la marque n'est pas valide. Saisissez-le à nouveau.",
                "El nombre de la marca no es válido. Escríbalo de nuevo.", "Der Markenname ist ungültig. Geben Sie ihn erneut ein.", "品牌名称无效。请重新输入。");
            // Explains why a brand read from the document was dropped, giving two reasons: too
            // long or spread over several lines.
            A(d, "why.docBrand", "The brand written in the document cannot be used (too long, or on several lines), so it was left aside. If needed, type the brand in the Brand column.",
                "La marque écrite dans le document est inutilisable (trop longue, ou sur plusieurs lignes) : elle a été laissée de côté. Si besoin, saisissez la marque dans la colonne Marque.",
                "La marca escrita en el documento no se puede usar (demasiado larga, o en varias líneas), así que se dejó de lado. Si hace falta, escriba la marca en la columna Marca.",
                "Die Marke im Dokument ist nicht verwendbar (zu lang oder mehrzeilig) und wurde nicht berücksichtigt. Geben Sie bei Bedarf die Marke in der Spalte Marke ein.",
                "文件中写的品牌无法使用（太长或分成了多行），已忽略。如有需要，请在“品牌”列输入品牌。");
            // States a 200-character limit for part numbers; err.numberBad repeats the same
            // figure, so both texts must change together if the limit does.
            A(d, "why.number", "Type the part number (200 characters at most).",
                "Saisissez le numéro de pièce (200 caractères au plus).",
                "Escriba el número de pieza (200 caracteres como máximo).",
                "Geben Sie die Teilenummer ein (höchstens 200 Zeichen).",
                "请输入零件号（最多 200 个字符）。");

            // The err texts are blocking messages. Most take {0} as the line number and {1} as
            // that line's part number or text in brackets, the same two values in the same order
            // for every language.
            A(d, "err.none", "Tick at least one line to use.", "Cochez au moins une ligne à utiliser.", "Marque al menos una línea para usar.",
                "Haken Sie mindestens eine Zeile an.", "请至少勾选一行。");
            // Points the user to two ways out: a brand in the Brand column for this line, or the
            // Single brand mode from review.single.
            A(d, "err.several", "Line {0} ({1}) is listed under several brands. Type its brand in the Brand column, or choose Single brand above.",
                "La ligne {0} ({1}) existe sous plusieurs marques. Saisissez sa marque dans la colonne Marque, ou choisissez Une seule marque ci-dessus.",
                "La línea {0} ({1}) figura en varias marcas. Escriba su marca en la columna Marca, o elija Una sola marca arriba.",
                "Zeile {0} ({1}) ist bei mehreren Marken gelistet. Geben Sie die Marke in der Spalte Marke ein oder wählen Sie oben Eine Marke.",
                "第 {0} 行（{1}）在多个品牌下都有。请在“品牌”列输入品牌，或在上方选择“单一品牌”。");
            A(d, "err.limit", "Line {0} ({1}): too many parts match. Type its brand in the Brand column and check the number.",
                "Ligne {0} ({1}) : trop de pièces correspondent. Saisissez sa marque dans la colonne Marque et vérifiez le numéro.",
                "Línea {0} ({1}): demasiadas piezas coinciden. Escriba su marca en la columna Marca y compruebe el número.",
                "Zeile {0} ({1}): Zu viele Teile passen. Geben Sie die Marke in der Spalte Marke ein und prüfen Sie die Nummer.",
                "第 {0} 行（{1}）：匹配的零件太多。请在“品牌”列输入品牌并检查号码。");
            // Offers unticking the line as an alternative to typing a brand, so a line not in the
            // catalogue need not block the others.
            A(d, "err.noBrand", "Line {0} ({1}) is not in the catalogue. Type its brand, or untick the line.",
                "La ligne {0} ({1}) est absente du catalogue. Saisissez sa marque, ou décochez la ligne.",
                "La línea {0} ({1}) no está en el catálogo. Escriba su marca, o desmarque la línea.",
                "Zeile {0} ({1}) ist nicht im Katalog. Geben Sie die Marke ein oder entfernen Sie den Haken.",
                "第 {0} 行（{1}）不在目录中。请输入品牌，或取消勾选该行。");
            A(d, "err.quantity", "Enter a quantity for line {0} ({1}).",
                "Saisissez une quantité pour la ligne {0} ({1}).", "Escriba una cantidad para la línea {0} ({1}).",
                "Geben Sie eine Menge für Zeile {0} ({1}) ein.", "请为第 {0} 行（{1}）输入数量。");
            // Takes a third value, {2}, the quantity text as typed, shown in quotes using each
            // language's own quotation marks. The examples 2000 and 1,5 show a whole number
            // without a thousands separator and a comma used as the decimal mark.
            A(d, "err.quantityBad", "Line {0} ({1}): the quantity \"{2}\" is not clear. Type a number above zero without a thousands separator, for example 2000 or 1,5.",
                "Ligne {0} ({1}) : la quantité « {2} » n'est pas claire. Saisissez un nombre supérieur à zéro sans séparateur de milliers, par exemple 2000 ou 1,5.",
                "Línea {0} ({1}): la cantidad «{2}» no está clara. Escriba un número mayor que cero sin separador de miles, por ejemplo 2000 o 1,5.",
                "Zeile {0} ({1}): Die Menge „{2}“ ist unklar. Geben Sie eine Zahl über null ohne Tausendertrennzeichen ein, zum Beispiel 2000 oder 1,5.",
                "第 {0} 行（{1}）：数量“{2}”不清楚。请输入大于零的数字，不要用千位分隔符，例如 2000 或 1,5。");
            A(d, "err.differs", "Line {0} ({1}): the brand differs from the document. Tick Brand change confirmed on that line, or correct the brand.",
                "Ligne {0} ({1}) : la marque diffère du document. Cochez Changement de marque confirmé sur cette ligne, ou corrigez la marque.",
                "Línea {0} ({1}): la marca difiere del documento. Marque Cambio de marca confirmado en esa línea, o corrija la marca.",
                "Zeile {0} ({1}): Die Marke weicht vom Dokument ab. Haken Sie in dieser Zeile Markenänderung bestätigt an oder korrigieren Sie die Marke.",
                "第 {0} 行（{1}）：品牌与文件不同。请在该行勾选“已确认更改品牌”，或改正品牌。");
            // Shown when Single brand mode is chosen but the brand box is empty; err.singleBrand
            // below covers a box that holds an invalid name.
            A(d, "err.single", "Type the brand name in the box above, or choose Mixed brands.",
                "Saisissez le nom de la marque dans la case ci-dessus, ou choisissez Plusieurs marques.",
                "Escriba el nombre de la marca en la casilla de arriba, o elija Varias marcas.",
                "Geben Sie den Markennamen in das Feld oben ein oder wählen Sie Mehrere Marken.",
                "请在上方的框中输入品牌名称，或选择“多个品牌”。");
            A(d, "err.singleBrand", "The brand name in the box above is not valid. Type it again, or choose Mixed brands.",
                "Le nom de la marque dans la case ci-dessus n'est pas valide. Saisissez-le à nouveau, ou choisissez Plusieurs marques.",
                "El nombre de la marca en la casilla de arriba no es válido. Escríbalo de nuevo, o elija Varias marcas.",
                "Der Markenname im Feld oben ist ungültig. Geben Sie ihn erneut ein oder wählen Sie Mehrere Marken.",
                "上方框中的品牌名称无效。请重新输入，或选择“多个品牌”。");
            A(d, "err.brand", "Line {0} ({1}): the brand name is not valid. Type it again.",
                "Ligne {0} ({1}) : le nom de la marque n'est pas valide. Saisissez-le à nouveau.",
                "Línea {0} ({1}): el nombre de la marca no es válido. Escríbalo de nuevo.",
                "Zeile {0} ({1}): Der Markenname ist ungültig. Geben Sie ihn erneut ein.",
                "第 {0} 行（{1}）：品牌名称无效。请重新输入。");
            // Takes the line number as {0} and, unlike the other err texts, a column name as {1}
            // rather than the line's text, since the line has no number to show.
            A(d, "err.number", "Line {0} has no part number. Type it in the {1} column, or untick the line.",
                "La ligne {0} n'a pas de numéro de pièce. Saisissez-le dans la colonne {1}, ou décochez la ligne.",
                "La línea {0} no tiene número de pieza. Escríbalo en la columna {1}, o desmarque la línea.",
                "Zeile {0} hat keine Teilenummer. Geben Sie sie in der Spalte {1} ein oder entfernen Sie den Haken.",
                "第 {0} 行没有零件号。请在“{1}”列输入，或取消勾选该行。");
            // Only a line number is taken; the limits quoted are 200 characters and a single line,
            // matching why.number.
            A(d, "err.numberBad", "Line {0}: the part number is not valid (200 characters at most, on one line). Correct it, or untick the line.",
                "Ligne {0} : le numéro de pièce n'est pas valide (200 caractères au plus, sur une seule ligne). Corrigez-le, ou décochez la ligne.",
                "Línea {0}: el número de pieza no es válido (200 caracteres como máximo, en una sola línea). Corríjalo, o desmarque la línea.",
                "Zeile {0}: Die Teilenummer ist ungültig (höchstens 200 Zeichen, einzeilig). Korrigieren Sie sie oder entfernen Sie den Haken.",
                "第 {0} 行：零件号无效（最多 200 个字符，且不能换行）。请改正，或取消勾选该行。");
            // Shown when no more lines can be added to the review list; it takes no values.
            A(d, "err.rows", "No more lines can be added.", "Impossible d'ajouter d'autres lignes.", "No se pueden añadir más líneas.",
                "Es können keine weiteren Zeilen hinzugefügt werden.", "无法再添加行。");
            // Refers to one page's picture, while note.noPreview further down says the same for
            // all pages.
            A(d, "err.preview", "The picture of this page cannot be shown. Open the original file to compare.",
                "L'image de cette page ne peut pas être affichée. Ouvrez le fichier d'origine pour comparer.",
                "No se puede mostrar la imagen de esta página. Abra el archivo original para comparar.",
                "Das Bild dieser Seite kann nicht angezeigt werden. Öffnen Sie die Originaldatei zum Vergleichen.",
                "无法显示此页的图片。请打开原文件进行对照。");

            // The ev texts label where a line came from and what was read, each taking at most one
            // value: a sheet, page or line number, a price, a file name or a fingerprint.
            A(d, "ev.sheet", "sheet {0}", "feuille {0}", "hoja {0}", "Blatt {0}", "工作表 {0}");
            A(d, "ev.page", "page {0}", "page {0}", "página {0}", "Seite {0}", "第 {0} 页");
            A(d, "ev.line", "line {0}", "ligne {0}", "línea {0}", "Zeile {0}", "第 {0} 行");
            A(d, "ev.read", "As read:", "Texte lu :", "Texto leído:", "Gelesen:", "读到的内容：");
            A(d, "ev.price", "Price in the document: {0}", "Prix dans le document : {0}", "Precio en el documento: {0}",
                "Preis im Dokument: {0}", "文件中的价格：{0}");
            A(d, "ev.manual", "Manually added line (not in the document)", "Ligne ajoutée à la main (absente du document)",
                "Línea añadida a mano (no está en el documento)", "Von Hand hinzugefügte Zeile (nicht im Dokument)", "手动添加的行（文件中没有）");
            A(d, "ev.title", "The line as it was read", "La ligne telle qu'elle a été lue", "La línea tal como se leyó",
                "Die Zeile, wie sie gelesen wurde", "读到的原始行");
            A(d, "ev.file", "File: {0}", "Fichier : {0}", "Archivo: {0}", "Datei: {0}", "文件：{0}");
            // {0} takes the file fingerprint; the label names SHA-256 in every language, so the
            // value put in should be that hash.
            A(d, "ev.print", "File fingerprint (SHA-256): {0}", "Empreinte du fichier (SHA-256) : {0}",
                "Huella del archivo (SHA-256): {0}", "Fingerabdruck der Datei (SHA-256): {0}", "文件指纹（SHA-256）：{0}");
            A(d, "ev.sources", "Catalogue sources", "Sources du catalogue", "Fuentes del catálogo", "Katalogquellen", "目录来源");
            // The heading tells the user to check each cross-reference suggestion before using it,
            // in all five languages.
            A(d, "ev.xrefs", "Cross-reference suggestions (check each one before using it)",
                "Suggestions de références croisées (à vérifier avant usage)",
                "Referencias alternativas sugeridas (compruebe cada una antes de usarla)",
                "Vorgeschlagene Vergleichsnummern (vor Verwendung einzeln prüfen)", "交叉件号建议（使用前请逐一核对）");

            // The note texts are the translations Notice returns for English notices it
            // recognises; this one and note.noHead state fixed limits and findings in words, with
            // no values to fill.
            A(d, "note.rows", "Only the first 20,000 rows were read. Check the end of the original document.",
                "Seules les 20 000 premières lignes ont été lues. Vérifiez la fin du document d'origine.",
                "Solo se leyeron las primeras 20 000 filas. Compruebe el final del documento original.",
                "Nur die ersten 20.000 Zeilen wurden gelesen. Prüfen Sie das Ende des Originaldokuments.",
                "只读取了前 20,000 行。请核对原文件的末尾部分。");
            A(d, "note.noHead", "No column headings were found (Reference, Qty, Brand). Check each number; no quantity was guessed.",
                "Aucun titre de colonne trouvé (Référence, Qté, Marque). Vérifiez chaque numéro ; aucune quantité n'a été devinée.",
                "No se encontraron títulos de columna (Referencia, Cant., Marca). Compruebe cada número; no se adivinó ninguna cantidad.",
                "Keine Spaltenüberschriften gefunden (Referenz, Menge, Marke). Prüfen Sie jede Nummer; es wurde keine Menge geraten.",
                "未找到列标题（件号、数量、品牌）。请核对每个号码；数量没有自动猜测。");
            A(d, "note.sheets", "All sheets of the Excel file were read together.",
                "Toutes les feuilles du fichier Excel ont été lues ensemble.", "Todas las hojas del archivo Excel se leyeron juntas.",
                "Alle Blätter der Excel-Datei wurden zusammen gelesen.", "Excel 文件的所有工作表已一起读取。");
            // Takes two values: {0} the TIFF's total page count and {1} how many were read. Notice
            // fills them from the two numbers captured in that order from the English notice.
            A(d, "note.tiff", "This TIFF file has {0} pages; the first {1} were read.",
                "Ce fichier TIFF a {0} pages ; les {1} premières ont été lues.",
                "Este archivo TIFF tiene {0} páginas; se leyeron las {1} primeras.",
                "Diese TIFF-Datei hat {0} Seiten; die ersten {1} wurden gelesen.",
                "此 TIFF 文件有 {0} 页；已读取前 {1} 页。");
            // Notice fills {0} with the page number taken from an English notice of the form "Page
            // N: blank or unreadable.".
            A(d, "note.blank", "Page {0}: no text could be read. Check that it is the right way up, or type its numbers.",
                "Page {0} : aucun texte lisible. Vérifiez qu'elle est dans le bon sens, ou saisissez ses numéros.",
                "Página {0}: no se pudo leer ningún texto. Compruebe que está en el sentido correcto, o escriba sus números.",
                "Seite {0}: kein Text lesbar. Prüfen Sie, ob sie richtig herum liegt, oder geben Sie die Nummern ein.",
                "第 {0} 页：无法读出文字。请检查方向是否正确，或手动输入号码。");
            // Target of the English notice about a page holding both native PDF text and extra OCR
            // text; {0} is the page number.
            A(d, "note.mixed", "Page {0} holds typed text and a scanned picture. Both were read: check for lines listed twice.",
                "La page {0} contient du texte et une image scannée. Les deux ont été lus : vérifiez les lignes en double.",
                "La página {0} contiene texto y una imagen escaneada. Se leyeron ambos: compruebe si hay líneas repetidas.",
                "Seite {0} enthält Text und ein gescanntes Bild. Beides wurde gelesen: Prüfen Sie auf doppelte Zeilen.",
                "第 {0} 页既有文字又有扫描图片。两者都已读取：请检查是否有重复的行。");
            // Returned by Notice for three English forms: notices starting "No installed Windows
            // OCR language", ones starting "Supplemental OCR could not verify", and "Local OCR
            // unavailable:" notices that mention a missing OCR language.
            A(d, "note.noLanguage", "Windows cannot read the text of pictures on this computer (no reading language is installed). Type the numbers, or ask for the Excel or PDF file.",
                "Windows ne peut pas lire le texte des images sur cet ordinateur (aucune langue de lecture installée). Saisissez les numéros, ou demandez le fichier Excel ou PDF.",
                "Windows no puede leer el texto de las imágenes en este equipo (no hay ningún idioma de lectura instalado). Escriba los números, o pida el archivo Excel o PDF.",
                "Windows kann auf diesem Computer keinen Text in Bildern lesen (keine Lesesprache installiert). Geben Sie die Nummern ein oder bitten Sie um die Excel- oder PDF-Datei.",
                "此电脑上的 Windows 无法读取图片中的文字（未安装识别语言）。请手动输入号码，或索取 Excel 或 PDF 文件。");
            // Returned by Notice for "Local OCR unavailable:" notices that do not mention a
            // missing OCR language.
            A(d, "note.ocrFailed", "The text of the picture could not be read on this computer. Type the numbers, or try another picture.",
                "Le texte de l'image n'a pas pu être lu sur cet ordinateur. Saisissez les numéros, ou essayez une autre image.",
                "No se pudo leer el texto de la imagen en este equipo. Escriba los números, o pruebe con otra imagen.",
                "Der Text des Bildes konnte auf diesem Computer nicht gelesen werden. Geben Sie die Nummern ein oder versuchen Sie ein anderes Bild.",
                "此电脑无法读出图片中的文字。请手动输入号码，或换一张图片。");
            A(d, "note.noPreview", "The pages cannot be shown as pictures here. Open the original file to compare.",
                "Les pages ne peuvent pas être affichées en image ici. Ouvrez le fichier d'origine pour comparer.",
                "Las páginas no se pueden mostrar como imágenes aquí. Abra el archivo original para comparar.",
                "Die Seiten können hier nicht als Bild angezeigt werden. Öffnen Sie die Originaldatei zum Vergleichen.",
                "此处无法以图片显示各页。请打开原文件进行对照。");
            // States the same 12-page limit as file.pages further down; the two texts should agree
            // if the limit changes.
            A(d, "note.pages12", "Only the first 12 pages were read.", "Seules les 12 premières pages ont été lues.", "Solo se leyeron las 12 primeras páginas.",
                "Nur die ersten 12 Seiten wurden gelesen.", "只读取了前 12 页。");
            A(d, "note.tooWide", "This picture is too large for Windows to read. Make it smaller, or cut out the part with the list.",
                "Cette image est trop grande pour être lue par Windows. Réduisez-la, ou découpez la partie avec la liste.",
                "Esta imagen es demasiado grande para que Windows la lea. Redúzcala, o recorte la parte con la lista.",
                "Dieses Bild ist zu groß für Windows. Verkleinern Sie es oder schneiden Sie den Teil mit der Liste aus.",
                "此图片太大，Windows 无法读取。请缩小图片，或裁出清单所在的部分。");
            // Quotes a 64 MB limit, matching file.tooBig; Notice picks it for English notices
            // starting "Local OCR/page preview is limited to 64 MiB".
            A(d, "note.big", "This file is larger than 64 MB: only its typed text was read, scanned pages may be missing. Split the file to read them.",
                "Ce fichier dépasse 64 Mo : seul son texte a été lu, des pages scannées peuvent manquer. Divisez le fichier pour les lire.",
                "Este archivo supera los 64 MB: solo se leyó su texto, pueden faltar páginas escaneadas. Divida el archivo para leerlas.",
                "Diese Datei ist größer als 64 MB: Nur der Text wurde gelesen, gescannte Seiten können fehlen. Teilen Sie die Datei, um sie zu lesen.",
                "此文件超过 64 MB：只读取了其中的文字，扫描页可能缺失。请拆分文件后再读取。");
            A(d, "note.pdfPartial", "This PDF is very heavy: some lines may be missing. Compare with the original.",
                "Ce PDF est très lourd : des lignes peuvent manquer. Comparez avec l'original.",
                "Este PDF es muy pesado: pueden faltar líneas. Compare con el original.",
                "Dieses PDF ist sehr umfangreich: Es können Zeilen fehlen. Vergleichen Sie mit dem Original.",
                "此 PDF 内容过多：可能缺少部分行。请与原文件对照。");
            // note.turned is for a single picture and note.turnedPage below for one page of a
            // document, which takes the page number as {0}.
            A(d, "note.turned", "The picture was sideways or upside down: it was turned to read it.",
                "L'image était de côté ou à l'envers : elle a été tournée pour la lire.",
                "La imagen estaba de lado o al revés: se giró para leerla.",
                "Das Bild lag quer oder stand auf dem Kopf: Es wurde zum Lesen gedreht.",
                "图片是横着或倒着的：已旋转后读取。");
            A(d, "note.turnedPage", "Page {0} was sideways or upside down: it was turned to read it.",
                "La page {0} était de côté ou à l'envers : elle a été tournée pour la lire.",
                "La página {0} estaba de lado o al revés: se giró para leerla.",
                "Seite {0} lag quer oder stand auf dem Kopf: Sie wurde zum Lesen gedreht.",
                "第 {0} 页是横着或倒着的：已旋转后读取。");
            // The fallback for any English notice starting "Page N: " that no earlier check in
            // Notice matched; only the page number is kept.
            A(d, "note.pageProblem", "Page {0} could not be read.", "La page {0} n'a pas pu être lue.", "No se pudo leer la página {0}.",
                "Seite {0} konnte nicht gelesen werden.", "第 {0} 页无法读取。");
            // Takes no values; it tells the user that all text lines are shown so numbers can be
            // typed in.
            A(d, "note.noNumbers", "No part number was found in the text that was read. All text lines are shown: type the numbers where they are missing.",
                "Aucun numéro de pièce trouvé dans le texte lu. Toutes les lignes de texte sont affichées : saisissez les numéros manquants.",
                "No se encontró ningún número de pieza en el texto leído. Se muestran todas las líneas de texto: escriba los números que falten.",
                "Im gelesenen Text wurde keine Teilenummer gefunden. Alle Textzeilen werden angezeigt: Geben Sie die fehlenden Nummern ein.",
                "读到的文字中未找到零件号。已显示所有文字行：请在缺少的地方输入号码。");

            // The line texts are what LineNote puts together; each one stands for one English
            // phrase LineNote looks for.
            A(d, "line.qtyUnclear", "The quantity on this line is not clear: type it.",
                "La quantité de cette ligne n'est pas claire : saisissez-la.", "La cantidad de esta línea no está clara: escríbala.",
                "Die Menge in dieser Zeile ist unklar: Geben Sie sie ein.", "此行的数量不清楚：请输入。");
            A(d, "line.qtySeveral", "This line shows several quantities: type the right one.",
                "Cette ligne indique plusieurs quantités : saisissez la bonne.", "Esta línea muestra varias cantidades: escriba la correcta.",
                "Diese Zeile enthält mehrere Mengen: Geben Sie die richtige ein.", "此行有多个数量：请输入正确的数量。");
            // {0} takes the list of references found on the line, already joined with commas by
            // LineNote, and {1} takes a column name, which LineNote gets from L.T("colNumber").
            A(d, "line.refsSeveral", "This line shows several numbers ({0}): type the right one in the {1} column.",
                "Cette ligne contient plusieurs numéros ({0}) : saisissez le bon dans la colonne {1}.",
                "Esta línea contiene varios números ({0}): escriba el correcto en la columna {1}.",
                "Diese Zeile enthält mehrere Nummern ({0}): Geben Sie die richtige in der Spalte {1} ein.",
                "此行有多个号码（{0}）：请在“{1}”列输入正确的号码。");
            // Chosen by LineNote when the English warning mentions checking O/0 and I/1, letters
            // easily confused with digits when a picture is read.
            A(d, "line.o0", "Compare the letters O and I with the digits 0 and 1 in the picture.",
                "Comparez les lettres O et I avec les chiffres 0 et 1 sur l'image.",
                "Compare las letras O e I con las cifras 0 y 1 de la imagen.",
                "Vergleichen Sie die Buchstaben O und I mit den Ziffern 0 und 1 im Bild.",
                "请对照图片，区分字母 O、I 与数字 0、1。");
            A(d, "line.noRef", "No part number was found on this line.", "Aucun numéro de pièce trouvé sur cette ligne.",
                "No se encontró ningún número de pieza en esta línea.", "In dieser Zeile wurde keine Teilenummer gefunden.", "此行未找到零件号。");

            // The prog texts are titles and lines for the progress display, one pair for a picture
            // and one for a document, plus a text shown while stopping.
            A(d, "prog.titlePicture", "Reading the picture…", "Lecture de l'image…", "Leyendo la imagen…", "Bild wird gelesen…", "正在读取图片…");
            A(d, "prog.titleDocument", "Reading the document…", "Lecture du document…", "Leyendo el documento…", "Dokument wird gelesen…", "正在读取文件…");
            A(d, "prog.textPicture", "Reading the picture on this computer. Nothing is sent over the internet.",
                "Lecture de l'image sur cet ordinateur. Rien n'est envoyé sur Internet.",
                "Leyendo la imagen en este equipo. No se envía nada por Internet.",
                "Das Bild wird auf diesem Computer gelesen. Es wird nichts über das Internet gesendet.",
                "正在本机读取图片。不会通过互联网发送任何内容。");
            A(d, "prog.textDocument", "Reading the document on this computer. Nothing is sent over the internet.",
                "Lecture du document sur cet ordinateur. Rien n'est envoyé sur Internet.",
                "Leyendo el documento en este equipo. No se envía nada por Internet.",
                "Das Dokument wird auf diesem Computer gelesen. Es wird nichts über das Internet gesendet.",
                "正在本机读取文件。不会通过互联网发送任何内容。");
            A(d, "prog.cancelling", "Stopping…", "Arrêt en cours…", "Deteniendo…", "Wird angehalten…", "正在停止…");

            // ocr.noText is what Notice returns for English notices starting "No readable text
            // found"; ocr.noTextDocument below is the same message worded for a whole document.
            A(d, "ocr.noText", "No text could be read in this picture. If it is sideways or upside down, turn it and try again, or type the numbers.",
                "Aucun texte n'a pu être lu dans cette image. Si elle est de côté ou à l'envers, tournez-la et réessayez, ou saisissez les numéros.",
                "No se pudo leer ningún texto en esta imagen. Si está de lado o al revés, gírela e inténtelo de nuevo, o escriba los números.",
                "In diesem Bild konnte kein Text gelesen werden. Liegt es quer oder steht es auf dem Kopf, drehen Sie es und versuchen Sie es erneut, oder geben Sie die Nummern ein.",
                "这张图片中读不出文字。如果图片是横着或倒着的，请转正后重试，或手动输入号码。");
            A(d, "ocr.noTextDocument", "No text could be read in this document. If its pages are sideways or upside down, turn them and try again, or type the numbers.",
                "Aucun texte n'a pu être lu dans ce document. Si ses pages sont de côté ou à l'envers, tournez-les et réessayez, ou saisissez les numéros.",
                "No se pudo leer ningún texto en este documento. Si sus páginas están de lado o al revés, gírelas e inténtelo de nuevo, o escriba los números.",
                "In diesem Dokument konnte kein Text gelesen werden. Liegen die Seiten quer oder stehen sie auf dem Kopf, drehen Sie sie und versuchen Sie es erneut, oder geben Sie die Nummern ein.",
                "这份文件中读不出文字。如果页面是横着或倒着的，请转正后重试，或手动输入号码。");
            // The img texts are for choosing and opening pictures; img.choose and img.filter list
            // the same formats, so a format added to one should be added to the other.
            A(d, "img.type", "This picture type cannot be read. Save it as JPEG or PNG, or take a screenshot of it (Windows+Shift+S) and paste it here with Ctrl+V.",
                "Ce type d'image ne peut pas être lu. Enregistrez-la en JPEG ou PNG, ou faites-en une capture d'écran (Windows+Maj+S) et collez-la ici avec Ctrl+V.",
                "Este tipo de imagen no se puede leer. Guárdela como JPEG o PNG, o haga una captura de pantalla (Windows+Mayús+S) y péguela aquí con Ctrl+V.",
                "Dieser Bildtyp kann nicht gelesen werden. Speichern Sie das Bild als JPEG oder PNG, oder machen Sie einen Screenshot davon (Windows+Umschalt+S) und fügen Sie ihn hier mit Strg+V ein.",
                "无法读取这种图片格式。请另存为 JPEG 或 PNG，或对它截图（Windows+Shift+S），再按 Ctrl+V 粘贴到这里。");
            A(d, "img.choose", "Choose a picture (.png, .jpg, .jpeg, .jfif, .tif, .tiff, .bmp or .gif).",
                "Choisissez une image (.png, .jpg, .jpeg, .jfif, .tif, .tiff, .bmp ou .gif).",
                "Elija una imagen (.png, .jpg, .jpeg, .jfif, .tif, .tiff, .bmp o .gif).",
                "Wählen Sie ein Bild (.png, .jpg, .jpeg, .jfif, .tif, .tiff, .bmp oder .gif).",
                "请选择图片（.png、.jpg、.jpeg、.jfif、.tif、.tiff、.bmp 或 .gif）。");
            A(d, "img.filter", "Pictures (PNG, JPEG, TIFF, BMP, GIF)", "Images (PNG, JPEG, TIFF, BMP, GIF)", "Imágenes (PNG, JPEG, TIFF, BMP, GIF)",
                "Bilder (PNG, JPEG, TIFF, BMP, GIF)", "图片（PNG、JPEG、TIFF、BMP、GIF）");
            A(d, "img.unreadable", "This picture could not be opened. Check the file, or choose another picture.",
                "Cette image n'a pas pu être ouverte. Vérifiez le fichier, ou choisissez une autre image.",
                "No se pudo abrir esta imagen. Compruebe el archivo, o elija otra imagen.",
                "Dieses Bild konnte nicht geöffnet werden. Prüfen Sie die Datei oder wählen Sie ein anderes Bild.",
                "无法打开这张图片。请检查文件，或另选一张图片。");
            // Gives a 32-megapixel limit; the Chinese text writes the same limit as 32 million
            // pixels, in its own units.
            A(d, "img.tooBig", "This picture is too large (more than 32 megapixels). Make it smaller, or cut out the part with the list, then try again.",
                "Cette image est trop grande (plus de 32 mégapixels). Réduisez-la, ou découpez la partie avec la liste, puis réessayez.",
                "Esta imagen es demasiado grande (más de 32 megapíxeles). Redúzcala, o recorte la parte con la lista, e inténtelo de nuevo.",
                "Dieses Bild ist zu groß (mehr als 32 Megapixel). Verkleinern Sie es oder schneiden Sie den Teil mit der Liste aus und versuchen Sie es erneut.",
                "此图片太大（超过 3200 万像素）。请缩小图片，或裁出清单所在的部分后重试。");
            // The file texts report whole-file problems: size over 64 MB, a missing file, more
            // than 12 pages, too much text, and password protection.
            A(d, "file.tooBig", "This file is too large (more than 64 MB). Split it into smaller files.",
                "Ce fichier est trop volumineux (plus de 64 Mo). Divisez-le en fichiers plus petits.",
                "Este archivo es demasiado grande (más de 64 MB). Divídalo en archivos más pequeños.",
                "Diese Datei ist zu groß (mehr als 64 MB). Teilen Sie sie in kleinere Dateien.",
                "此文件太大（超过 64 MB）。请拆分成较小的文件。");
            A(d, "file.missing", "The file was not found.", "Le fichier est introuvable.", "No se encontró el archivo.", "Die Datei wurde nicht gefunden.", "找不到该文件。");
            A(d, "file.pages", "Only 12 pages can be read at a time. Split the document into smaller files.",
                "Seules 12 pages peuvent être lues à la fois. Divisez le document en fichiers plus petits.",
                "Solo se pueden leer 12 páginas a la vez. Divida el documento en archivos más pequeños.",
                "Es können nur 12 Seiten auf einmal gelesen werden. Teilen Sie das Dokument in kleinere Dateien.",
                "一次只能读取 12 页。请把文件拆分成较小的文件。");
            A(d, "file.tooMuch", "This document holds too much text to read at once. Split it into smaller files.",
                "Ce document contient trop de texte pour être lu en une fois. Divisez-le en fichiers plus petits.",
                "Este documento contiene demasiado texto para leerlo de una vez. Divídalo en archivos más pequeños.",
                "Dieses Dokument enthält zu viel Text, um es auf einmal zu lesen. Teilen Sie es in kleinere Dateien.",
                "此文件的文字太多，无法一次读取。请拆分成较小的文件。");
            A(d, "file.protected", "This document is protected by a password. Open it, save a copy without the password, then read that copy.",
                "Ce document est protégé par un mot de passe. Ouvrez-le, enregistrez une copie sans mot de passe, puis lisez cette copie.",
                "Este documento está protegido con contraseña. Ábralo, guarde una copia sin contraseña y lea esa copia.",
                "Dieses Dokument ist kennwortgeschützt. Öffnen Sie es, speichern Sie eine Kopie ohne Kennwort und lesen Sie diese Kopie.",
                "此文件有密码保护。请打开它，另存一份不带密码的副本，再读取该副本。");

            // {0} is the number of lines and {1} the source, for example a file name or
            // list.pasted. list.summaryOne below is the variant for exactly one line.
            A(d, "list.summary", "{0} lines from {1}. Click a line for its cross references; double-click it for the line as it was read.",
                "{0} lignes lues dans {1}. Cliquez sur une ligne pour voir ses correspondances ; double-cliquez pour voir la ligne telle qu'elle a été lue.",
                "{0} líneas de {1}. Haga clic en una línea para ver sus referencias alternativas; doble clic para ver la línea tal como se leyó.",
                "{0} Zeilen aus {1}. Klicken Sie auf eine Zeile für ihre Querverweise; Doppelklick zeigt die Zeile, wie sie gelesen wurde.",
                "来自 {1} 的 {0} 行。单击一行查看互换参考；双击查看读到的原始行。");
            // In Chinese both variants read the same, since the language does not mark the plural;
            // the two keys still exist so every other language gets the right form.
            A(d, "list.summaryOne", "{0} line from {1}. Click it for its cross references; double-click it for the line as it was read.",
                "{0} ligne lue dans {1}. Cliquez dessus pour voir ses correspondances ; double-cliquez pour voir la ligne telle qu'elle a été lue.",
                "{0} línea de {1}. Haga clic en ella para ver sus referencias alternativas; doble clic para ver la línea tal como se leyó.",
                "{0} Zeile aus {1}. Klicken Sie darauf für ihre Querverweise; Doppelklick zeigt die Zeile, wie sie gelesen wurde.",
                "来自 {1} 的 {0} 行。单击该行查看互换参考；双击查看读到的原始行。");
            // Takes four values: {0} to {2} name three features that stay off for the line and {3}
            // names a tab. list.readOnlyNone below takes a fifth, {4}, and there {3} names the
            // action used to create the part.
            A(d, "list.readOnly", "This part is not in the Finder's cross references, so {0}, {1} and {2} stay off for this line. To use them, look for its number on the {3} tab.",
                "Cette pièce n'est pas dans les correspondances de la recherche de pièces : {0}, {1} et {2} restent désactivés pour cette ligne. Pour les utiliser, cherchez son numéro dans l'onglet {3}.",
                "Esta pieza no está en las referencias cruzadas del buscador de piezas: {0}, {1} y {2} quedan desactivados para esta línea. Para usarlos, busque su número en la pestaña {3}.",
                "Dieses Teil ist nicht in den Querverweisen des Teilefinders: {0}, {1} und {2} bleiben für diese Zeile aus. Um sie zu nutzen, suchen Sie die Nummer auf der Registerkarte {3}.",
                "此零件不在配件查询的互换参考中，因此该行的“{0}”、“{1}”和“{2}”不可用。如需使用，请在“{3}”页签中查找其号码。");
            A(d, "list.readOnlyNone", "This number is not in the catalogue, so {0}, {1} and {2} stay off for this line. To stock or sell it, create it with {3} on the {4} tab.",
                "Ce numéro est absent du catalogue : {0}, {1} et {2} restent désactivés pour cette ligne. Pour le stocker ou le vendre, créez-le avec {3} dans l'onglet {4}.",
                "Este número no está en el catálogo: {0}, {1} y {2} quedan desactivados para esta línea. Para tenerlo en stock o venderlo, créelo con {3} en la pestaña {4}.",
                "Diese Nummer ist nicht im Katalog: {0}, {1} und {2} bleiben für diese Zeile aus. Um sie zu lagern oder zu verkaufen, legen Sie sie mit {3} auf der Registerkarte {4} an.",
                "此号码不在目录中，因此该行的“{0}”、“{1}”和“{2}”不可用。如需入库或销售，请在“{4}”页签中用“{3}”新建。");
            A(d, "list.pasted", "the pasted picture", "l'image collée", "la imagen pegada", "dem eingefügten Bild", "粘贴的图片");
            A(d, "list.title", "Read a document into the Parts list", "Lire un document dans la liste de pièces",
                "Leer un documento en la lista de piezas", "Dokument in die Teileliste einlesen", "把文件读入零件清单");
            // list.quantity takes the quantity as {0}, and list.suggestion takes two values, {0}
            // and {1}, marked as a suggestion.
            A(d, "list.quantity", "qty {0}", "qté {0}", "cant. {0}", "Menge {0}", "数量 {0}");
            A(d, "list.suggestion", "{0} {1} (suggestion)", "{0} {1} (suggestion)", "{0} {1} (sugerencia)", "{0} {1} (Vorschlag)", "{0} {1}（建议）");

            // img.tip describes picture reading and img.tipPlan names the plans it belongs to; the
            // plan names stay in English in every language.
            A(d, "img.tip", "Reads the part numbers in a photo, a screenshot or a scan. The picture stays on this computer.",
                "Lit les numéros de pièces dans une photo, une capture d'écran ou un scan. L'image reste sur cet ordinateur.",
                "Lee los números de pieza de una foto, una captura de pantalla o un escaneo. La imagen se queda en este equipo.",
                "Liest die Teilenummern aus einem Foto, einem Screenshot oder einem Scan. Das Bild bleibt auf diesem Computer.",
                "读取照片、截图或扫描件中的零件号。图片只保留在本机。");
            A(d, "img.tipPlan", "Reading pictures and invoices is part of the Professional and Business plans.",
                "La lecture des images et des factures fait partie des offres Professional et Business.",
                "La lectura de imágenes y facturas forma parte de los planes Professional y Business.",
                "Das Lesen von Bildern und Rechnungen gehört zu den Tarifen Professional und Business.",
                "读取图片和发票属于 Professional 和 Business 套餐的功能。");

            // The finished table is returned to the initialiser of rows and is not changed by any
            // code shown after that.
            return d;
        }

        /// <summary>
        /// Static field initialiser, so Build runs once, before the first use of the class's static
        /// members. If Build threw, every later use of the class would fail with
        /// TypeInitializationException.
        /// </summary>
        private static readonly Dictionary<string, string[]> rows = Build();

        /// <summary>A notice the reading reports, in English, put into the current language. Only the reading's English wording is translated.</summary>
        internal static string Notice(string english)
        {
            // A null notice is treated as empty, and surrounding spaces are removed so that the
            // anchored patterns below can match text that came with padding or a trailing line
            // break.
            var s = (english ?? "").Trim();
            if (s == "") return "";
            Match m;
            // Anchored at both ends, so the whole notice must match. For example "This TIFF has 40
            // pages; the first 12 were read." captures "40" and "12" and becomes note.tiff, which
            // in English reads "This TIFF file has 40 pages; the first 12 were read.". Any text
            // after the full stop makes the match fail, and the notice then comes back unchanged.
            if ((m = Regex.Match(s, @"^This TIFF has (\d+) pages; the first (\d+) were read\.$")).Success)
                return F("note.tiff", m.Groups[1].Value, m.Groups[2].Value);
            // Anchored only at the start, so any detail after "blank or unreadable." is dropped.
            // This check must stay above the general "Page N: " match further down, which would
            // otherwise turn blank pages into note.pageProblem.
            if ((m = Regex.Match(s, @"^Page (\d+): blank or unreadable\.")).Success)
                return F("note.blank", m.Groups[1].Value);
            // Like the blank-page check, only the page number is kept and the rest of the notice
            // is dropped.
            if ((m = Regex.Match(s, @"^Page (\d+) contains native PDF text and additional OCR text\.")).Success)
                return F("note.mixed", m.Groups[1].Value);
            // This notice is suppressed: the caller gets an empty string, the same result as for
            // empty input, whatever text follows the matched sentence.
            if (s.StartsWith("Review every included reference against the original.", StringComparison.Ordinal)) return "";
            // Two different English openings lead to the same missing-language text.
            if (s.StartsWith("No installed Windows OCR language", StringComparison.Ordinal)
                || s.StartsWith("Supplemental OCR could not verify", StringComparison.Ordinal)) return K("note.noLanguage");
            // A "Local OCR unavailable:" notice is split by its detail: if the missing-language
            // phrase appears anywhere in it the result is note.noLanguage, otherwise
            // note.ocrFailed. For example "Local OCR unavailable: access denied" gives
            // note.ocrFailed.
            if (s.StartsWith("Local OCR unavailable:", StringComparison.Ordinal))
                return K(s.IndexOf("No installed Windows OCR language", StringComparison.Ordinal) >= 0
                    ? "note.noLanguage" : "note.ocrFailed");
            // Two preview notices, one for pages in general and one for PDF pages, lead to the
            // same text; the second has no colon in its prefix.
            if (s.StartsWith("Local page preview unavailable:", StringComparison.Ordinal)
                || s.StartsWith("Local PDF page preview unavailable", StringComparison.Ordinal)) return K("note.noPreview");
            // These prefix checks compare ordinally and are case-sensitive, so a notice with
            // different capitals or wording at the start falls through and is returned in English.
            if (s.StartsWith("Preview/OCR limited to the first 12 pages", StringComparison.Ordinal)) return K("note.pages12");
            if (s.StartsWith("Image dimensions exceed Windows OCR limits", StringComparison.Ordinal)) return K("note.tooWide");
            // The English notice says 64 MiB while the texts it maps to say 64 MB; only the prefix
            // is compared, so the unit written in the notice does not matter here.
            if (s.StartsWith("Local OCR/page preview is limited to 64 MiB", StringComparison.Ordinal)) return K("note.big");
            if (s.StartsWith("Text PDF extraction reached its work limit", StringComparison.Ordinal)) return K("note.pdfPartial");
            if (s.StartsWith("The picture was turned", StringComparison.Ordinal)) return K("note.turned");
            // Anchored at both ends, like the TIFF check. It has no colon after the number, so it
            // does not overlap with the general "Page N: " match below in either order.
            if ((m = Regex.Match(s, @"^Page (\d+) was turned to read it\.$")).Success)
                return F("note.turnedPage", m.Groups[1].Value);
            // Becomes the picture wording of ocr.noText; Notice never picks the document wording,
            // ocr.noTextDocument.
            if (s.StartsWith("No readable text found", StringComparison.Ordinal)) return K("ocr.noText");
            // Catch-all for any remaining notice that starts with "Page N: ", kept last among the
            // page checks so the more specific ones run first. Only the page number survives; for
            // example "Page 4: renderer error" becomes note.pageProblem with "4".
            if ((m = Regex.Match(s, @"^Page (\d+): ")).Success) return F("note.pageProblem", m.Groups[1].Value);
            // Notices that match nothing above are returned trimmed but otherwise untouched, still
            // in English.
            return s;
        }

        /// <summary>A per-line warning, in English, put into the current language.</summary>
        internal static string LineNote(string english)
        {
            // Null and blank warnings give an empty string, matching Notice.
            var s = (english ?? "").Trim();
            if (s == "") return "";
            // One warning can name several problems, so each recognised phrase adds its own
            // translated sentence here instead of the method stopping at the first match.
            var parts = new List<string>();
            // Phrases are found anywhere in the text, case-sensitively and ordinally. The output
            // order follows the order of these checks, not the order of the phrases in the input:
            // "Check O/0 and I/1. Ambiguous quantity." gives the unclear-quantity text first, then
            // the O/0 text.
            if (s.IndexOf("Ambiguous quantity", StringComparison.Ordinal) >= 0) parts.Add(K("line.qtyUnclear"));
            if (s.IndexOf("Multiple quantities", StringComparison.Ordinal) >= 0) parts.Add(K("line.qtySeveral"));
            // The lazy group stops at the first ". Choose one." after the prefix. For example
            // "Multiple references: 12-345 | 12-346. Choose one." captures "12-345 | 12-346".
            // Without the closing ". Choose one." the match fails and no references sentence is
            // added.
            var r = Regex.Match(s, @"Multiple references: (.*?)\. Choose one\.");
            // The " | " separators become ", ", so the example gives "12-345, 12-346" as {0}. The
            // text from L.T("colNumber") fills {1}, which the wording uses as a column name.
            if (r.Success) parts.Add(F("line.refsSeveral", r.Groups[1].Value.Replace(" | ", ", "), L.T("colNumber")));
            // Each of these two checks adds one fixed sentence with no values taken from the
            // warning.
            if (s.IndexOf("Check O/0 and I/1", StringComparison.Ordinal) >= 0) parts.Add(K("line.o0"));
            if (s.IndexOf("No unique reference suggested", StringComparison.Ordinal) >= 0) parts.Add(K("line.noRef"));
            // When at least one phrase was recognised, only the translated sentences are returned
            // and any other English text in the warning is dropped. When none was recognised, the
            // trimmed English warning is returned unchanged.
            return parts.Count > 0 ? string.Join(" ", parts.ToArray()) : s;
        }
    }
}
