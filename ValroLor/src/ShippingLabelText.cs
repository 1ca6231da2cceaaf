/*
 * Provides the pieces used by the shipping label feature. ShippingLabelText is a static table,
 * filled once by its static constructor, that maps each key to five strings in English, French,
 * Spanish, German and Simplified Chinese order. It hands back one of them for the current
 * language, or the key itself when the key is unknown. ShippingQrEncoder loads a QR library
 * embedded in the program only after checking its byte length and SHA-256 hash, caches it, and
 * draws a code as a bitmap through reflection. SpotlightStep and SpotlightTab are plain holders of
 * texts and callbacks for pointing at a control on screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Data;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Reflection;
using System.CodeDom.Compiler;
using System.Security.Permissions;
using System.Media;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor {
	#region Shipping labels
	// Text of the 100 × 150 mm shipping label window, in English, French, Spanish, German and
	// Simplified Chinese. T(key) returns the text for the label language that is in use.
	internal static class ShippingLabelText {
		/// <summary>
		/// Ordinal comparison makes keys case-sensitive, so "Title" does not find "title". Each
		/// value is an array in the fixed order en, fr, es, de, zh that P writes.
		/// </summary>
		private static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>(StringComparer.Ordinal);
		/// <summary>
		/// Registers one key. A repeated key replaces the earlier entry because the indexer assigns
		/// rather than adds, so the last P call for a key wins.
		/// </summary>
		private static void P(string key, string en, string fr, string es, string de, string zh) {
			// Exactly five strings per key; T and All both work from this array.
			Words[key] = new[] { en, fr, es, de, zh };
		}
		/// <summary>
		/// An unknown key comes back unchanged: T("missing") returns "missing", so a mistyped key
		/// shows on screen instead of throwing. Which of the five strings is returned is left to
		/// AdditionalUiLanguages.Select with L.Cur.
		/// </summary>
		internal static string T(string key) {
			string[] words;
			if (!Words.TryGetValue(key, out words)) return key;
			return AdditionalUiLanguages.Select(words, L.Cur);
		}
		/// <summary>
		/// Formats with the current-culture overload of string.Format. Keys with placeholders, such
		/// as "caption", "labelsCount", "tooLong" or "printerUnusable", must go through F, because
		/// T leaves {0} in the text. Example: F("caption", 2, 5) in English gives "Label 2 of 5  ·
		/// 100 × 150 mm".
		/// </summary>
		internal static string F(string key, params object[] values) { return string.Format(T(key), values); }
		/// <summary>
		/// Returns the stored array itself, not a copy, so writing into it changes the table. An
		/// unknown key gives an empty array instead of null.
		/// </summary>
		internal static string[] All(string key) {
			string[] words;
			return Words.TryGetValue(key, out words) ? words : new string[0];
		}
		/// <summary>
		/// A live view of the dictionary's keys, in whatever order the dictionary enumerates them.
		/// </summary>
		internal static IEnumerable<string> Keys { get { return Words.Keys; } }
		// Label field names shown in the window, for example "Sender company".
		internal static string Field(string field) { return T("f" + field); }
		// "1 page to print ..." or "2 pages to print ...".
		internal static string Pages(int count) { return count == 1 ? T("pagesOne") : F("pages", count); }

		/// <summary>
		/// Runs once, before any member of the class is first used, so T, All and Keys always see
		/// the full table. Because P is private, every entry has to be registered here.
		/// </summary>
		static ShippingLabelText() {
			P("title", "Shipping labels", "Étiquettes d'expédition", "Etiquetas de envío", "Versandetiketten", "发货标签");
			P("open", "Shipping labels…", "Étiquettes d'expédition…", "Etiquetas de envío…", "Versandetiketten…", "发货标签…");
			// {0} is a count: F("labelsCount", 4) gives "Labels (4)" in English.
			P("labelsCount", "Labels ({0})", "Étiquettes ({0})", "Etiquetas ({0})", "Etiketten ({0})", "标签（{0}）");
			// Two placeholders: {0} is the label shown and {1} is the total number of labels.
			P("caption", "Label {0} of {1}  ·  100 × 150 mm",
				"Étiquette {0} sur {1}  ·  100 × 150 mm", "Etiqueta {0} de {1}  ·  100 × 150 mm",
				"Etikett {0} von {1}  ·  100 × 150 mm", "第 {0} 张，共 {1} 张  ·  100 × 150 mm");
			P("previous", "◀ Previous", "◀ Précédente", "◀ Anterior", "◀ Zurück", "◀ 上一张");
			P("next", "Next ▶", "Suivante ▶", "Siguiente ▶", "Weiter ▶", "下一张 ▶");
			P("printPreview", "Print preview…", "Aperçu avant impression…", "Vista previa de impresión…", "Druckvorschau…", "打印预览…");
			P("printPreviewTitle", "Print preview - shipping labels",
				"Aperçu avant impression - étiquettes d'expédition", "Vista previa de impresión - etiquetas de envío",
				"Druckvorschau - Versandetiketten", "打印预览 - 发货标签");
			P("print", "Print…", "Imprimer…", "Imprimir…", "Drucken…", "打印…");
			P("close", "Close", "Fermer", "Cerrar", "Schließen", "关闭");
			P("labelLanguage", "Label language", "Langue de l'étiquette", "Idioma de la etiqueta", "Sprache des Etiketts", "标签语言");
			P("stockCode", "Stock code", "Code de stock", "Código de existencias", "Bestandscode", "库存码");
			P("qr", "QR code", "Code QR", "Código QR", "QR-Code", "二维码");
			P("code128", "Barcode (Code 128)", "Code-barres (Code 128)", "Código de barras (Code 128)", "Strichcode (Code 128)", "条形码（Code 128）");

			// Pages(1) picks this singular entry. Any other count, 0 included, uses "pages"
			// through F, so Pages(3) starts with "3 pages to print on 100 × 150 mm labels."
			P("pagesOne", "1 page to print on a 100 × 150 mm label. Printing does not change stock.",
				"1 page à imprimer sur une étiquette 100 × 150 mm. L'impression ne modifie pas le stock.",
				"1 página para imprimir en una etiqueta de 100 × 150 mm. Imprimir no cambia las existencias.",
				"1 Seite zum Drucken auf ein Etikett 100 × 150 mm. Das Drucken ändert den Bestand nicht.",
				"将打印 1 页，标签尺寸 100 × 150 mm。打印不会改变库存。");
			P("pages", "{0} pages to print on 100 × 150 mm labels. Printing does not change stock.",
				"{0} pages à imprimer sur des étiquettes 100 × 150 mm. L'impression ne modifie pas le stock.",
				"{0} páginas para imprimir en etiquetas de 100 × 150 mm. Imprimir no cambia las existencias.",
				"{0} Seiten zum Drucken auf Etiketten 100 × 150 mm. Das Drucken ändert den Bestand nicht.",
				"将打印 {0} 页，标签尺寸 100 × 150 mm。打印不会改变库存。");
			// F fills {0} and {1} in argument order.
			P("labelN", "Label {0}: {1}", "Étiquette {0} : {1}", "Etiqueta {0}: {1}", "Etikett {0}: {1}", "标签 {0}：{1}");

			P("from", "From (your company)", "Expéditeur (votre société)", "Remitente (su empresa)", "Absender (Ihre Firma)", "发货人（贵公司）");
			P("to", "To (recipient)", "Destinataire", "Destinatario", "Empfänger", "收货人");
			P("parcel", "Parcel", "Envoi", "Paquete", "Paket", "包裹");
			P("company", "Company", "Société", "Empresa", "Firma", "公司");
			P("address", "Address", "Adresse", "Dirección", "Adresse", "地址");
			P("phone", "Phone", "Téléphone", "Teléfono", "Telefon", "电话");
			P("customer", "Customer", "Client", "Cliente", "Kunde", "客户");
			P("chooseCustomer", "Choose a saved customer…", "Choisir un client enregistré…", "Elegir un cliente guardado…",
				"Gespeicherten Kunden wählen…", "选择已保存的客户…");
			P("name", "Name", "Nom", "Nombre", "Name", "名称");
			P("sameParties", "Same sender and recipient on all labels", "Même expéditeur et destinataire sur toutes les étiquettes",
				"Mismo remitente y destinatario en todas las etiquetas", "Gleicher Absender und Empfänger auf allen Etiketten",
				"所有标签使用相同的发货人和收货人");

			P("item", "Item", "Article", "Artículo", "Artikel", "品名");
			P("reference", "Reference", "Référence", "Referencia", "Referenz", "零件号");
			P("brand", "Brand", "Marque", "Marca", "Marke", "品牌");
			P("quantity", "Quantity", "Quantité", "Cantidad", "Menge", "数量");
			P("carton", "Carton", "Colis", "Caja", "Karton", "箱号");
			P("of", "of", "sur", "de", "von", "/");
			P("weight", "Weight (kg)", "Poids (kg)", "Peso (kg)", "Gewicht (kg)", "重量 (kg)");
			P("copies", "Copies", "Copies", "Copias", "Kopien", "份数");
			P("document", "Document", "Document", "Documento", "Dokument", "单据");
			P("note", "Note", "Note", "Nota", "Hinweis", "备注");

			P("printOnly", "Changes are used for this print only. They do not change the item, the customer or the invoice.",
				"Les modifications servent uniquement à cette impression. Elles ne modifient ni l'article, ni le client, ni la facture.",
				"Los cambios solo se usan para esta impresión. No modifican el artículo, el cliente ni la factura.",
				"Änderungen gelten nur für diesen Druck. Artikel, Kunde und Rechnung bleiben unverändert.",
				"修改仅用于本次打印，不会更改产品、客户或发票。");
			P("helpSame", "Ticked: what you type under From and To is written on every label. Not ticked: only on the label shown.",
				"Coché : ce que vous saisissez sous Expéditeur et Destinataire est repris sur toutes les étiquettes. Décoché : uniquement sur l'étiquette affichée.",
				"Marcado: lo que escribe en Remitente y Destinatario se pone en todas las etiquetas. Sin marcar: solo en la etiqueta mostrada.",
				"Angekreuzt: Was Sie unter Absender und Empfänger eingeben, steht auf allen Etiketten. Nicht angekreuzt: nur auf dem angezeigten Etikett.",
				"勾选：在发货人和收货人下填写的内容会写到所有标签上。不勾选：只写到当前显示的标签上。");
			P("helpCustomer", "Click a saved customer in the list, or go to it with the arrow keys and press Enter: its name, address and phone are filled in. You can still change them.",
				"Cliquez sur un client enregistré dans la liste, ou allez-y avec les flèches et appuyez sur Entrée : son nom, son adresse et son téléphone sont remplis. Vous pouvez encore les modifier.",
				"Haga clic en un cliente guardado de la lista, o llegue a él con las flechas y pulse Intro: se rellenan su nombre, su dirección y su teléfono. Después puede cambiarlos.",
				"Klicken Sie in der Liste auf einen gespeicherten Kunden, oder gehen Sie mit den Pfeiltasten zu ihm und drücken Sie die Eingabetaste: Name, Adresse und Telefon werden eingetragen. Sie können sie danach noch ändern.",
				"在列表中点击一个已保存的客户，或用方向键移到该客户后按回车键：将填入其名称、地址和电话，之后仍可修改。");
			P("helpCopies", "How many times this label is printed.",
				"Nombre d'exemplaires imprimés de cette étiquette.", "Cuántas veces se imprime esta etiqueta.",
				"Wie oft dieses Etikett gedruckt wird.", "此标签打印的张数。");
			P("helpWeight", "Optional. Printed after the quantity.", "Facultatif. Imprimé après la quantité.",
				"Opcional. Se imprime después de la cantidad.", "Optional. Wird nach der Menge gedruckt.", "可不填。打印在数量之后。");
			P("helpCode", "The code printed at the bottom of the label. It identifies the item in your stock; it is not a carrier tracking number.",
				"Le code imprimé en bas de l'étiquette. Il identifie l'article dans votre stock ; ce n'est pas un numéro de suivi du transporteur.",
				"El código impreso al pie de la etiqueta. Identifica el artículo en sus existencias; no es un número de seguimiento del transportista.",
				"Der Code unten auf dem Etikett. Er kennzeichnet den Artikel in Ihrem Bestand; er ist keine Sendungsnummer des Paketdienstes.",
				"打印在标签底部的码，用于在您的库存中识别该产品；它不是承运商的运单号。");

			// These are the keys Field reaches by prefixing "f": Field("RecipientCompany") reads
			// "fRecipientCompany", which shows "Recipient name" in English. A field name with no
			// such entry comes back as the prefixed key.
			P("fSenderCompany", "Sender company", "Société de l'expéditeur", "Empresa del remitente", "Firma des Absenders", "发货人公司");
			P("fSenderAddress", "Sender address", "Adresse de l'expéditeur", "Dirección del remitente", "Adresse des Absenders", "发货人地址");
			P("fSenderPhone", "Sender phone", "Téléphone de l'expéditeur", "Teléfono del remitente", "Telefon des Absenders", "发货人电话");
			P("fRecipientCompany", "Recipient name", "Nom du destinataire", "Nombre del destinatario", "Name des Empfängers", "收货人名称");
			P("fRecipientAddress", "Recipient address", "Adresse du destinataire", "Dirección del destinatario", "Adresse des Empfängers", "收货人地址");
			P("fRecipientPhone", "Recipient phone", "Téléphone du destinataire", "Teléfono del destinatario", "Telefon des Empfängers", "收货人电话");
			P("fItemName", "Item", "Article", "Artículo", "Artikel", "品名");
			P("fReference", "Reference", "Référence", "Referencia", "Referenz", "零件号");
			P("fBrand", "Brand", "Marque", "Marca", "Marke", "品牌");
			P("fQuantity", "Quantity, carton and weight", "Quantité, colis et poids", "Cantidad, caja y peso", "Menge, Karton und Gewicht", "数量、箱号和重量");
			P("fDocument", "Document", "Document", "Documento", "Dokument", "单据");
			P("fNote", "Note", "Note", "Nota", "Hinweis", "备注");
			P("fTitle", "Label heading", "Titre de l'étiquette", "Título de la etiqueta", "Etikettenüberschrift", "标签标题");

			// {0} takes a field name, for example one from Field, and {1} a maximum number of
			// characters; the limit itself is not stored in this table.
			P("tooLong", "{0} is too long ({1} characters at most).", "{0} : texte trop long ({1} caractères au plus).",
				"{0}: texto demasiado largo ({1} caracteres como máximo).", "{0}: Text zu lang (höchstens {1} Zeichen).", "{0}太长（最多 {1} 个字符）。");
			P("noFit", "{0} does not fit on the label. Shorten it or use fewer lines.",
				"{0} : le texte ne tient pas sur l'étiquette. Raccourcissez-le ou utilisez moins de lignes.",
				"{0}: el texto no cabe en la etiqueta. Acórtelo o use menos líneas.",
				"{0}: Der Text passt nicht auf das Etikett. Kürzen Sie ihn oder verwenden Sie weniger Zeilen.",
				"{0}的内容在标签上放不下。请缩短内容或减少行数。");
			P("oneLine", "{0} must be on one line, without tabs or other special characters.",
				"{0} : écrivez sur une seule ligne, sans tabulation ni autre caractère spécial.",
				"{0}: escriba en una sola línea, sin tabuladores ni otros caracteres especiales.",
				"{0}: Bitte in einer Zeile schreiben, ohne Tabulatoren oder andere Sonderzeichen.",
				"{0}必须写在一行内，不能含制表符或其他特殊字符。");
			P("badChars", "{0} contains a tab or another special character. Type the text again.",
				"{0} : le texte contient une tabulation ou un autre caractère spécial. Saisissez-le de nouveau.",
				"{0}: el texto contiene un tabulador u otro carácter especial. Escríbalo de nuevo.",
				"{0}: Der Text enthält einen Tabulator oder ein anderes Sonderzeichen. Bitte neu eingeben.",
				"{0}含有制表符或其他特殊字符。请重新输入。");
			// These messages only quote limits, such as 1 to 100 copies or at most 9,999 cartons;
			// nothing in this class checks a value against them.
			P("badQuantity", "Quantity must be a number greater than 0, for example 2 or 2.5.",
				"La quantité doit être un nombre supérieur à 0, par exemple 2 ou 2,5.",
				"La cantidad debe ser un número mayor que 0, por ejemplo 2 o 2,5.",
				"Die Menge muss eine Zahl größer als 0 sein, zum Beispiel 2 oder 2,5.",
				"数量必须是大于 0 的数字，例如 2 或 2.5。");
			P("badCarton", "Carton must be between 1 and the number of cartons (at most 9,999).",
				"Le numéro de colis doit être compris entre 1 et le nombre de colis (9 999 au plus).",
				"El número de caja debe estar entre 1 y el total de cajas (9.999 como máximo).",
				"Die Kartonnummer muss zwischen 1 und der Anzahl der Kartons liegen (höchstens 9.999).",
				"箱号必须在 1 和总箱数之间（最多 9,999）。");
			P("badCopies", "Copies must be between 1 and 100.", "Le nombre de copies doit être compris entre 1 et 100.",
				"El número de copias debe estar entre 1 y 100.", "Die Anzahl der Kopien muss zwischen 1 und 100 liegen.", "份数必须在 1 到 100 之间。");
			P("badWeight", "Weight must be a number of kilograms, for example 12.5, or left empty.",
				"Le poids doit être un nombre de kilogrammes, par exemple 12,5, ou rester vide.",
				"El peso debe ser un número de kilogramos, por ejemplo 12,5, o quedar vacío.",
				"Das Gewicht muss eine Zahl in Kilogramm sein, zum Beispiel 12,5, oder leer bleiben.",
				"重量必须是以千克为单位的数字，例如 12.5，也可以留空。");
			// Both 1,000-label messages quote the same cap and differ only in what the user is
			// told to reduce.
			P("tooMany", "At most 1,000 labels can be printed at once. Reduce the copies.",
				"Vous pouvez imprimer au plus 1 000 étiquettes à la fois. Réduisez le nombre de copies.",
				"Se pueden imprimir como máximo 1.000 etiquetas a la vez. Reduzca las copias.",
				"Es können höchstens 1.000 Etiketten auf einmal gedruckt werden. Verringern Sie die Kopien.",
				"一次最多可打印 1,000 张标签。请减少份数。");
			P("tooManyItems", "At most 1,000 labels can be printed at once. Select fewer items.",
				"Vous pouvez imprimer au plus 1 000 étiquettes à la fois. Sélectionnez moins d'articles.",
				"Se pueden imprimir como máximo 1.000 etiquetas a la vez. Seleccione menos artículos.",
				"Es können höchstens 1.000 Etiketten auf einmal gedruckt werden. Wählen Sie weniger Artikel aus.",
				"一次最多可打印 1,000 张标签。请少选一些产品。");
			P("selectFirst", "Select one or more items in the list first, then press Shipping labels.",
				"Sélectionnez d'abord un ou plusieurs articles dans la liste, puis appuyez sur Étiquettes d'expédition.",
				"Seleccione primero uno o varios artículos de la lista y después pulse Etiquetas de envío.",
				"Wählen Sie zuerst einen oder mehrere Artikel in der Liste aus und klicken Sie dann auf Versandetiketten.",
				"请先在列表中选择一个或多个产品，然后点击“发货标签”。");
			P("salesFirst", "Open or select a sales document with at least one item first, then press Shipping labels.",
				"Ouvrez ou sélectionnez d'abord un document de vente contenant au moins un article, puis appuyez sur Étiquettes d'expédition.",
				"Abra o seleccione primero un documento de venta con al menos un artículo y después pulse Etiquetas de envío.",
				"Öffnen oder wählen Sie zuerst einen Verkaufsbeleg mit mindestens einem Artikel und klicken Sie dann auf Versandetiketten.",
				"请先打开或选择至少含有一个产品的销售单据，然后点击“发货标签”。");
			P("itemGone", "One of the items is no longer in the inventory, so its label cannot be made. Refresh the list and try again.",
				"Un des articles n'est plus dans le stock : son étiquette ne peut pas être préparée. Actualisez la liste et réessayez.",
				"Uno de los artículos ya no está en el inventario y no se puede preparar su etiqueta. Actualice la lista y vuelva a intentarlo.",
				"Einer der Artikel ist nicht mehr im Bestand, sein Etikett kann nicht erstellt werden. Aktualisieren Sie die Liste und versuchen Sie es erneut.",
				"其中一个产品已不在库存中，无法制作其标签。请刷新列表后重试。");
			P("unknownItem", "A label belongs to an item that is not in this inventory. Close this window and select the items again.",
				"Une étiquette correspond à un article absent de ce stock. Fermez cette fenêtre et sélectionnez de nouveau les articles.",
				"Una etiqueta corresponde a un artículo que no está en este inventario. Cierre esta ventana y seleccione de nuevo los artículos.",
				"Ein Etikett gehört zu einem Artikel, der nicht in diesem Bestand ist. Schließen Sie dieses Fenster und wählen Sie die Artikel erneut aus.",
				"有一张标签对应的产品不在此库存中。请关闭此窗口并重新选择产品。");
			P("paperSmall", "The paper chosen for this printer is too small, or its margins would cut the label. Choose paper of 100 × 150 mm or larger, then try again. A label is never shrunk.",
				"Le papier choisi pour cette imprimante est trop petit, ou ses marges couperaient l'étiquette. Choisissez un papier de 100 × 150 mm ou plus grand, puis réessayez. Une étiquette n'est jamais réduite.",
				"El papel elegido para esta impresora es demasiado pequeño, o sus márgenes cortarían la etiqueta. Elija un papel de 100 × 150 mm o mayor y vuelva a intentarlo. Una etiqueta nunca se reduce.",
				"Das für diesen Drucker gewählte Papier ist zu klein, oder seine Ränder würden das Etikett abschneiden. Wählen Sie Papier mit 100 × 150 mm oder größer und versuchen Sie es erneut. Ein Etikett wird nie verkleinert.",
				"为这台打印机选择的纸张太小，或其页边距会裁掉标签内容。请选择 100 × 150 mm 或更大的纸张后重试。标签不会被缩小。");
			// {0} is filled with a printer name through F.
			P("printerUnusable", "The printer '{0}' cannot be used: it is not installed or does not answer. Switch it on and connect it, or choose another default printer in Windows, then try again.",
				"L'imprimante « {0} » est inutilisable : elle n'est pas installée ou ne répond pas. Allumez-la et branchez-la, ou choisissez une autre imprimante par défaut dans Windows, puis réessayez.",
				"No se puede usar la impresora «{0}»: no está instalada o no responde. Enciéndala y conéctela, o elija otra impresora predeterminada en Windows y vuelva a intentarlo.",
				"Der Drucker „{0}“ kann nicht verwendet werden: Er ist nicht installiert oder antwortet nicht. Schalten Sie ihn ein und schließen Sie ihn an, oder wählen Sie in Windows einen anderen Standarddrucker und versuchen Sie es erneut.",
				"无法使用打印机“{0}”：它未安装或没有响应。请打开并连接这台打印机，或在 Windows 中选择另一台默认打印机，然后重试。");
			P("noPrinter", "No printer is installed on this computer. Install a printer in Windows, then try again.",
				"Aucune imprimante n'est installée sur cet ordinateur. Installez une imprimante dans Windows, puis réessayez.",
				"No hay ninguna impresora instalada en este equipo. Instale una impresora en Windows y vuelva a intentarlo.",
				"Auf diesem Computer ist kein Drucker installiert. Installieren Sie einen Drucker in Windows und versuchen Sie es erneut.",
				"此电脑上没有安装打印机。请在 Windows 中安装打印机，然后重试。");
			P("noDefaultPrinter", "Windows has no default printer. Choose a default printer in Windows, then try again.",
				"Windows n'a pas d'imprimante par défaut. Choisissez une imprimante par défaut dans Windows, puis réessayez.",
				"Windows no tiene una impresora predeterminada. Elija una impresora predeterminada en Windows y vuelva a intentarlo.",
				"Windows hat keinen Standarddrucker. Wählen Sie in Windows einen Standarddrucker und versuchen Sie es erneut.",
				"Windows 没有默认打印机。请在 Windows 中选择一台默认打印机，然后重试。");
			P("printerMargins", "This printer reported page margins that cannot be used. Choose another printer, then try again.",
				"Cette imprimante indique des marges de page inutilisables. Choisissez une autre imprimante, puis réessayez.",
				"Esta impresora indica márgenes de página que no se pueden usar. Elija otra impresora y vuelva a intentarlo.",
				"Dieser Drucker meldet Seitenränder, die nicht verwendet werden können. Wählen Sie einen anderen Drucker und versuchen Sie es erneut.",
				"这台打印机报告的页边距无法使用。请选择另一台打印机后重试。");
		}
	}
	#endregion

	#region Offline shipping QR encoding
	/// <summary>
	/// Offline QR encoder for the shipping label.
	///
	/// The QR code is drawn with the embedded ZXing.Net library, which is loaded only after
	/// its size and SHA-256 checksum have been checked.
	/// </summary>
	internal static class ShippingQrEncoder {
		/// <summary>
		/// The expected SHA-256 of the embedded library in lowercase hex, compared with the hash
		/// computed in Library. Replacing the resource means changing this value and the byte
		/// length checked below together.
		/// </summary>
		private const string Sha256 = "52f00a43f9574a411009899a6236f3efb5b597fbae0f3163dfec9cbb0c1f4d38";
		/// <summary>
		/// Serialises the lazy load, so concurrent first calls load the assembly only once.
		/// </summary>
		private static readonly object Sync = new object();
		/// <summary>
		/// Set only after a successful check. After a failure it stays null, so the next call runs
		/// every check again.
		/// </summary>
		private static Assembly library;
		private static Assembly Library() {
			lock (Sync) {
				if (library != null) return library;
				// A null stream means no resource by this name is in the build.
				using (var stream = typeof(ShippingQrEncoder).Assembly.GetManifestResourceStream("ValroLor.ShippingZxing")) {
					// The length is checked first, so a resource of any other size is rejected
					// before anything is read or hashed.
					if (stream == null || stream.Length != 531968L) throw new InvalidDataException("The verified offline QR encoder is missing from this application build.");
					// Stream.Read may return fewer bytes than asked for, so the loop keeps reading
					// until the buffer is full or the stream ends; n then shows whether every byte
					// arrived.
					var raw = new byte[531968]; int n = 0; int r;
					while (n < raw.Length && (r = stream.Read(raw, n, raw.Length - n)) > 0) n += r;
					using (var algorithm = SHA256.Create()) {
						// Hashes the whole buffer and writes it as lowercase hex without dashes to
						// match the constant. A short read also fails here.
						if (n != raw.Length || BitConverter.ToString(algorithm.ComputeHash(raw)).Replace("-", "").ToLowerInvariant() != Sha256)
							throw new InvalidDataException("The offline QR encoder checksum does not match.");
					}
					// Loading from the checked bytes rather than from a file means the bytes that
					// were verified are the bytes that run.
					library = Assembly.Load(raw);
					return library;
				}
			}
		}
		/// <summary>
		/// Uses reflection because the library's types exist only in the assembly loaded at run
		/// time. Every GetType call passes true, so a missing type throws rather than returning
		/// null, and any exception from Library reaches the caller.
		/// </summary>
		internal static Bitmap Render(string code, int dpi) {
			// The first call pays for reading and hashing; later calls get the cached assembly.
			Assembly zxing = Library();
			Type writer = zxing.GetType("ZXing.BarcodeWriter", true);
			// A new writer is created on each call, so no encoder state is shared between renders.
			object encoder = Activator.CreateInstance(writer);
			// The format is set from the enum member named QR_CODE, parsed at run time.
			writer.GetProperty("Format").SetValue(encoder, Enum.Parse(zxing.GetType("ZXing.BarcodeFormat", true), "QR_CODE"), null);
			Type options = zxing.GetType("ZXing.QrCode.QrCodeEncodingOptions", true);
			object settings = Activator.CreateInstance(options);
			// UTF-8 lets text outside Latin scripts be encoded.
			options.GetProperty("CharacterSet").SetValue(settings, "UTF-8", null);
			options.GetProperty("Margin").SetValue(settings, 4, null);
			// Width and Height of 0 ask for no fixed pixel size, so the matrix width read back
			// below is the figure the scaling divides by.
			options.GetProperty("Width").SetValue(settings, 0, null);
			options.GetProperty("Height").SetValue(settings, 0, null);
			writer.GetProperty("Options").SetValue(encoder, settings, null);
			// Selects the Encode overload that takes exactly one string.
			MethodInfo encode = writer.GetMethod("Encode", new[] { typeof(string) });
			object matrix = encode.Invoke(encoder, new object[] { code });
			Type bits = matrix.GetType();
			// The matrix is square, so this one width serves for both axes.
			int size = (int)bits.GetProperty("Width").GetValue(matrix, null);
			// Aims at a 25 mm square: 25 mm converted to pixels at the given dpi, divided by the
			// matrix width with integer division, and never below 2 pixels per module. At dpi 300,
			// 25 × 300 / 25.4 rounds to 295; with a width of 33, 295 / 33 = 8, giving 264 pixels,
			// about 22 mm. A wide matrix at low dpi falls back to 2 pixels per module and can
			// exceed 25 mm.
			int module = Math.Max(2, (int)Math.Round(25m * dpi / 25.4m) / size);
			// Each side is size × module pixels.
			var image = new Bitmap(size * module, size * module);
			// Stamping the dpi on the bitmap makes it print at the physical size the module
			// calculation assumed.
			image.SetResolution(dpi, dpi);
			using (Graphics graphics = Graphics.FromImage(image)) {
				// The background is painted white first, because only the dark modules are drawn.
				graphics.Clear(Color.White);
				// Item is the matrix indexer taking (x, y); each true cell is filled as one black
				// square of module pixels.
				PropertyInfo item = bits.GetProperty("Item");
				for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
					if ((bool)item.GetValue(matrix, new object[] { x, y })) graphics.FillRectangle(Brushes.Black, x * module, y * module, module, module);
			}
			// The returned bitmap is new on every call, and the caller owns it and should dispose
			// it.
			return image;
		}
	}
	#endregion

	#region Highlight a control in the running program
	/// <summary>One control to show: an id, where it is, its label, and what it does.</summary>
	internal sealed class SpotlightStep {
		internal string Id;
		internal string Title;
		internal string Text;
		/// <summary>
		/// Prepare, Bounds and Allowed are callbacks, so the work they do, the rectangle and the
		/// yes/no answer are worked out each time they are called, not when the step is built.
		/// </summary>
		internal Action Prepare;
		/// <summary>
		/// A function rather than a stored rectangle, so a control that has moved or resized
		/// reports where it is now.
		/// </summary>
		internal Func<Rectangle> Bounds;
		internal Func<bool> Allowed;
	}

	/// <summary>One tab of the interface, the tab item's own place, and its steps.</summary>
	internal sealed class SpotlightTab {
		internal string Title;
		/// <summary>
		/// The rectangle of the tab item itself, kept apart from the rectangles of its steps.
		/// </summary>
		internal Func<Rectangle> Bounds;
		/// <summary>
		/// Produced by a function, so the step list is built on each call and can differ from one
		/// call to the next.
		/// </summary>
		internal Func<IList<SpotlightStep>> Steps;
	}
	#endregion
}
