/*
 * Registers a one-time table of translated interface strings under an "sd." prefix. It also
 * manages a company timezone preference and bundles support and help actions as replaceable
 * delegates. Timezone choices are Windows/IANA id pairs read from an embedded tab-separated
 * resource. They travel as dictionaries with "windowsId" and "ianaId" keys, which Resolve checks
 * against the loaded pairs and the system zones before any conversion. A chosen pair is stored as
 * encoded text in the IMS settings, and callers can compare buyer and supplier offsets at a given
 * UTC instant. String lookups through T always trigger registration first, so callers need no
 * separate setup call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace ValroLor
{
    /// <summary>
    /// Supplies supplier-desk text by registering all rows with L on first use and prefixing every
    /// key with "sd.".
    /// </summary>
    internal static class SupplierDeskText
    {
        /// <summary>
        /// Guards registration so the rows are passed to L.A at most once per process.
        /// </summary>
        private static bool added;
        /// <summary>
        /// Registers the table if needed, then asks L for the prefixed key; for example T("denied")
        /// looks up "sd.denied".
        /// </summary>
        internal static string T(string key) { Add(); return L.T("sd." + key); }
        internal static void Add()
        {
            // The flag is set before the rows are built, so later calls return immediately even if
            // an earlier registration stopped partway.
            if (added) return;
            added = true;
            // Each row is a key followed by five translations, all separated by '|', so no text
            // may contain '|'. Texts with {0}, such as supplierAhead, are format patterns that
            // callers fill with a value.
            string[] rows = new string[] {
                "finderRequest|Parts Finder requests…|Demandes de la recherche de pièces…|Solicitudes del buscador de piezas…|Anfragen aus der Teilesuche…|零件查找器询价…",
                "linkedLocal|Opened the linked enquiry saved on this PC.|La demande liée enregistrée sur ce PC est ouverte.|Se abrió la consulta vinculada guardada en este equipo.|Die auf diesem PC gespeicherte verknüpfte Anfrage wurde geöffnet.|已打开保存在此电脑上的关联询价。",
                "keepBuyer|The current enquiry has unsaved edits. Write access is required to save them before switching.|La demande en cours contient des modifications non enregistrées. Un accès en écriture est nécessaire pour les enregistrer avant de changer de demande.|La consulta actual tiene cambios sin guardar. Se necesita permiso de escritura para guardarlos antes de cambiar de consulta.|Die aktuelle Anfrage enthält ungespeicherte Änderungen. Zum Speichern vor dem Wechsel ist Schreibzugriff erforderlich.|当前询价有未保存的更改。切换前需要写入权限以保存这些更改。",
                "removeLine|Remove selected line|Retirer la ligne choisie|Quitar línea seleccionada|Gewählte Position entfernen|移除所选行",
                "buyerClock|Buyer|Acheteur|Comprador|Käufer|买方",
                "supplierClock|Supplier|Fournisseur|Proveedor|Lieferant|供应商",
                "changeTimeZone|Timezone…|Fuseau horaire…|Zona horaria…|Zeitzone…|时区…",
                "saveTimeZone|Save and share|Enregistrer et partager|Guardar y compartir|Speichern und teilen|保存并共享",
                "timeZoneSystem|Computer timezone|Fuseau de l’ordinateur|Zona del equipo|Computerzeitzone|电脑时区",
                "timeZoneUnknown|Timezone not shared / unavailable|Fuseau non partagé / indisponible|Zona no compartida / no disponible|Zeitzone nicht geteilt / unbekannt|时区未共享或不可用",
                "timeDifferenceUnknown|Time difference unavailable|Décalage indisponible|Diferencia horaria no disponible|Zeitunterschied unbekannt|时差不可用",
                "timeZoneSame|Buyer and supplier have the same local time|Acheteur et fournisseur : même heure locale|Comprador y proveedor tienen la misma hora|Käufer und Lieferant haben dieselbe Ortszeit|买方与供应商当地时间相同",
                "supplierAhead|Supplier is {0} ahead of buyer|Fournisseur : {0} d’avance sur l’acheteur|Proveedor: {0} por delante del comprador|Lieferant ist {0} vor dem Käufer|供应商比买方快 {0}",
                "supplierBehind|Supplier is {0} behind buyer|Fournisseur : {0} de retard sur l’acheteur|Proveedor: {0} por detrás del comprador|Lieferant ist {0} hinter dem Käufer|供应商比买方慢 {0}",
                "timeZonePreferenceNotice|Choose your company’s timezone. Your next chat update shares it with the private chat partner. The initial choice uses your computer’s timezone.|Choisissez le fuseau de votre entreprise. La prochaine mise à jour le partage avec ce contact privé. Le choix initial vient de l’ordinateur.|Elija la zona horaria de su empresa. La próxima actualización la comparte con este contacto privado. El valor inicial procede del equipo.|Wählen Sie die Zeitzone Ihrer Firma. Die nächste Aktualisierung teilt sie mit dem privaten Gesprächspartner. Anfangs gilt die Computerzeitzone.|选择公司时区。下次更新会与此私密聊天对象共享。初始值使用电脑时区。",
                "timeZoneInvalid|Select an available timezone.|Sélectionnez un fuseau disponible.|Seleccione una zona horaria disponible.|Wählen Sie eine verfügbare Zeitzone.|请选择可用时区。",
                "selectedTotal|Preferred total / subtotal|Total préféré / sous-total|Total preferido / subtotal|Bevorzugte Summe / Teilsumme|首选总计 / 小计",
                "selectionStatus|Selection status|État de sélection|Estado de selección|Auswahlstatus|选择状态",
                "manufacturer|Manufacturer|Fabricant|Fabricante|Hersteller|制造商",
                "evidence|Source evidence|Sources|Fuentes|Quellenbelege|来源证据",
                "desk|Supplier Desk|Espace fournisseurs|Proveedores|Lieferanten|供应商工作台",
                "buying|Buying|Achats|Compras|Einkauf|采购",
                "supplying|Supplying|Fourniture|Suministro|Angebote|供货",
                "refresh|Refresh|Actualiser|Actualizar|Aktualisieren|刷新",
                "new|New enquiry|Nouvelle demande|Nueva consulta|Neue Anfrage|新询价",
                "local|Save local draft|Brouillon local|Guardar borrador local|Lokal speichern|保存本地草稿",
                "online|Save online|Enregistrer en ligne|Guardar en línea|Online speichern|在线保存",
                "publish|Publish revision|Publier la révision|Publicar revisión|Revision veröffentlichen|发布修订",
                "import|Add current Parts list|Ajouter la liste de pièces|Añadir lista de piezas|Aktuelle Teileliste hinzufügen|添加当前零件清单",
                "title|Title|Titre|Título|Titel|标题",
                "company|Company|Société|Empresa|Firma|公司",
                "contact|Contact|Contact|Contacto|Kontakt|联系人",
                "destination|Delivery destination|Destination|Destino de entrega|Lieferziel|交货地点",
                "deadline|Deadline|Échéance|Plazo|Frist|截止日期",
                "notes|Notes|Notes|Notas|Hinweise|备注",
                "lines|Requested lines|Lignes demandées|Líneas solicitadas|Angefragte Positionen|询价明细",
                "brand|Brand|Marque|Marca|Marke|品牌",
                "reference|Reference|Référence|Referencia|Referenz|参考号",
                "description|Description|Description|Descripción|Beschreibung|描述",
                "unit|Unit|Unité|Unidad|Einheit|单位",
                "quantity|Quantity|Quantité|Cantidad|Menge|数量",
                "invitations|Private invitations|Invitations privées|Invitaciones privadas|Private Einladungen|私密邀请",
                "supplierLabel|Supplier label|Libellé fournisseur|Etiqueta del proveedor|Lieferantenname|供应商标签",
                "invite|Create invitation|Créer une invitation|Crear invitación|Einladung erstellen|创建邀请",
                "copyCode|Copy private code|Copier le code privé|Copiar código privado|Privaten Code kopieren|复制私密代码",
                "copyLink|Copy browser link|Copier le lien web|Copiar enlace web|Browserlink kopieren|复制浏览器链接",
                "revoke|Revoke|Révoquer|Revocar|Widerrufen|撤销",
                "reissue|Reissue|Réémettre|Reemitir|Neu ausstellen|重新签发",
                "state|State|État|Estado|Status|状态",
                "expiry|Expires|Expiration|Vence|Ablauf|到期",
                "messages|Private conversation|Conversation privée|Conversación privada|Private Unterhaltung|私密对话",
                "send|Send message|Envoyer|Enviar mensaje|Nachricht senden|发送消息",
                "comparison|Submitted quote comparison|Comparaison des devis soumis|Comparación de ofertas enviadas|Vergleich eingereichter Angebote|已提交报价比较",
                "preferred|Mark preferred for review|Marquer préféré pour examen|Marcar preferida para revisión|Zur Prüfung bevorzugen|标记首选以供审核",
                "excel|Export Excel|Exporter Excel|Exportar Excel|Excel exportieren|导出 Excel",
                "pdf|Export PDF|Exporter PDF|Exportar PDF|PDF exportieren|导出 PDF",
                "close|Close enquiry|Clôturer la demande|Cerrar consulta|Anfrage schließen|关闭询价",
                "archive|Archive|Archiver|Archivar|Archivieren|归档",
                "join|Join enquiry|Rejoindre la demande|Unirse a consulta|Anfrage beitreten|加入询价",
                "code|Private invitation code|Code d'invitation privé|Código privado|Privater Einladungscode|私密邀请代码",
                "connections|Saved connections|Connexions enregistrées|Conexiones guardadas|Gespeicherte Verbindungen|保存的连接",
                "requested|Shared enquiry (read only)|Demande partagée (lecture seule)|Consulta compartida (solo lectura)|Geteilte Anfrage (schreibgeschützt)|共享询价（只读）",
                "quote|Your quotation|Votre devis|Su oferta|Ihr Angebot|您的报价",
                "currency|Currency|Devise|Moneda|Währung|币种",
                "validUntil|Valid until|Valide jusqu'au|Válida hasta|Gültig bis|有效期至",
                "deliveryTerms|Delivery / shipping terms|Conditions de livraison|Condiciones de entrega|Lieferbedingungen|交货／运输条款",
                "offeredReference|Offered reference (alternatives unverified)|Référence proposée (alternative non vérifiée)|Referencia ofertada (alternativa no verificada)|Angebotene Referenz (Alternative ungeprüft)|所报参考号（替代品未核实）",
                "unitPrice|Unit price (blank = unquoted)|Prix unitaire (vide = non chiffré)|Precio unitario (vacío = sin cotizar)|Stückpreis (leer = ohne Angebot)|单价（留空表示未报价）",
                "availability|Availability|Disponibilité|Disponibilidad|Verfügbarkeit|供货情况",
                "leadTime|Lead time|Délai|Plazo de entrega|Lieferzeit|交期",
                "remarks|Remarks|Remarques|Observaciones|Bemerkungen|说明",
                "ack|I acknowledge the current published enquiry revision|Je confirme la révision publiée actuelle|Confirmo la revisión publicada actual|Ich bestätige die aktuelle veröffentlichte Revision|我确认当前已发布的询价修订",
                "draft|Save quote draft|Enregistrer le brouillon du devis|Guardar borrador de oferta|Angebotsentwurf speichern|保存报价草稿",
                "submit|Submit / revise quotation|Soumettre / réviser le devis|Enviar / revisar oferta|Angebot einreichen / überarbeiten|提交／修订报价",
                "history|Submitted revision history|Historique des révisions soumises|Historial de revisiones enviadas|Eingereichte Revisionen|已提交的修订历史",
                "revision|Revision|Révision|Revisión|Revision|修订",
                "total|Total (original currency)|Total (devise d'origine)|Total (moneda original)|Summe (Originalwährung)|合计（原币种）",
                "busy|Connecting… unsent changes are retained locally.|Connexion… modifications conservées localement.|Conectando… cambios guardados localmente.|Verbindung… Änderungen bleiben lokal erhalten.|正在连接…未发送的更改保存在本地。",
                "ready|Ready. Refresh to load online records.|Prêt. Actualisez les données en ligne.|Listo. Actualice para cargar registros.|Bereit. Online-Daten aktualisieren.|就绪。刷新以加载在线记录。",
                "denied|Current plan, employee access or read-only IMS prevents this action.|L'offre, les droits employé ou le mode lecture seule empêchent cette action.|El plan, permisos o modo solo lectura impide esta acción.|Tarif, Mitarbeiterrechte oder Schreibschutz verhindern diese Aktion.|当前套餐、员工权限或 IMS 只读状态不允许此操作。",
                "failed|Request failed. Edits retained. Refresh explicitly to resolve conflicts; retry unchanged edits safely.|Échec. Modifications conservées. Actualisez pour résoudre les conflits ; réessayez sans modification.|Error. Cambios guardados. Actualice para resolver conflictos; reintente sin cambios.|Fehler. Änderungen bleiben erhalten. Konflikte durch Aktualisieren lösen; unverändert erneut versuchen.|请求失败，更改已保留。请主动刷新解决冲突；可安全重试未更改的内容。",
                "saved|Local draft saved.|Brouillon local enregistré.|Borrador local guardado.|Lokaler Entwurf gespeichert.|本地草稿已保存。",
                "quantityReview|Enter a positive numeric quantity for every line before publishing. Imported quantities require review.|Saisissez une quantité positive sur chaque ligne avant publication. Vérifiez les quantités importées.|Indique cantidades positivas en cada línea antes de publicar. Revise las cantidades importadas.|Vor Veröffentlichung für jede Position eine positive Menge eingeben. Importmengen prüfen.|发布前为每行填写正数数量。导入的数量需要检查。",
                "revWarning|Publish a new immutable revision? Previous quotations retain their original enquiry revision.|Publier une nouvelle révision figée ? Les devis antérieurs conservent leur révision d'origine.|¿Publicar nueva revisión inmutable? Las ofertas anteriores conservan su revisión original.|Neue unveränderliche Revision veröffentlichen? Frühere Angebote behalten ihre ursprüngliche Revision.|发布新的不可变修订？先前报价保留其原询价修订。",
                "privateNotice|Possession of a private code grants access to one supplier thread. Contact details are self-provided. Share manually.|Le code privé donne accès à une conversation fournisseur. Coordonnées déclarées, partage manuel.|El código privado da acceso a un hilo. Datos autodeclarados. Compartir manualmente.|Privater Code gewährt Zugriff auf einen Lieferantendialog. Kontaktdaten sind Selbstauskünfte. Manuell teilen.|持有私密代码即可访问一个供应商会话。联系方式由对方提供。请手动分享。",
                "compareNotice|Currencies remain separate. Preferred selection is for review and does not create an order.|Devises distinctes. Le choix préféré est à examiner et ne crée pas de commande.|Monedas separadas. La selección preferida es para revisión y no crea un pedido.|Währungen bleiben getrennt. Bevorzugte Auswahl dient der Prüfung und erstellt keine Bestellung.|币种分别显示。首选仅供审核，不会创建订单。",
                "select|Select a saved enquiry, invitation or quotation first.|Sélectionnez une demande, invitation ou devis.|Seleccione una consulta, invitación u oferta.|Zuerst Anfrage, Einladung oder Angebot auswählen.|请先选择询价、邀请或报价。",
                "ackRequired|Acknowledge the displayed enquiry revision before submitting.|Confirmez la révision affichée avant envoi.|Confirme la revisión mostrada antes de enviar.|Angezeigte Revision vor Einreichung bestätigen.|提交前请确认显示的询价修订。",
                "confirmReload|Refreshing replaces the displayed editor with the online snapshot. Your local draft is retained. Continue?|L'actualisation remplace l'éditeur par la version en ligne. Le brouillon local est conservé. Continuer ?|Actualizar reemplaza el editor por la versión en línea. El borrador local se conserva. ¿Continuar?|Aktualisieren ersetzt den Editor durch den Online-Stand. Lokaler Entwurf bleibt erhalten. Fortfahren?|刷新会用在线快照替换当前编辑器，本地草稿将保留。继续？",
                "restore|Restore local draft|Restaurer brouillon local|Restaurar borrador local|Lokalen Entwurf laden|恢复本地草稿",
                "quoteDetails|View selected quotation|Voir le devis sélectionné|Ver oferta seleccionada|Ausgewähltes Angebot anzeigen|查看所选报价",
                "enquiryRevision|Source enquiry revision|Révision source de demande|Revisión de consulta origen|Quellrevision der Anfrage|来源询价修订",
                "createdAt|Submitted at|Soumis le|Enviada el|Eingereicht am|提交时间",
                "submittedAt|Submitted at|Soumis le|Enviada el|Eingereicht am|提交时间",
                "lineTotal|Line total|Total de ligne|Total de línea|Positionssumme|行合计",
                "unquoted|Unquoted|Non chiffré|Sin cotizar|Ohne Angebot|未报价",
                "sourceUnavailable|This historical source revision is unavailable; requested references are left blank.|La révision source historique est indisponible ; les références demandées restent vides.|La revisión histórica no está disponible; las referencias solicitadas quedan vacías.|Historische Quellrevision nicht verfügbar; angefragte Referenzen bleiben leer.|此历史来源修订不可用；所请求的参考号留空。",
                "publicNumber|Public enquiry number|Numéro public de demande|Número público de consulta|Öffentliche Anfragenummer|公开询价编号",
                "findPart|Find part / reference|Trouver pièce / référence|Buscar pieza / referencia|Teil / Referenz suchen|查找零件／参考号",
                "workspacePreference|Preferred workspace|Espace préféré|Espacio preferido|Bevorzugter Arbeitsbereich|首选工作区",
                "both|Buying and Supplying|Achats et Fourniture|Compras y Suministro|Einkauf und Angebote|采购和供货",
                "searchParts|Search|Rechercher|Buscar|Suchen|搜索",
                "allBrands|All brands|Toutes les marques|Todas las marcas|Alle Marken|所有品牌",
                "useSelected|Use selected parts|Utiliser la sélection|Usar selección|Auswahl verwenden|使用所选零件",
                "cancelPicker|Cancel|Annuler|Cancelar|Abbrechen|取消",
                "selectPartLine|Select a requested line first.|Sélectionnez une ligne demandée.|Seleccione una línea solicitada.|Zuerst eine angefragte Position auswählen.|请先选择一行询价明细。",
                "alternativeReview|Selecting an offered reference does not confirm compatibility. Review source evidence.|Choisir une référence proposée ne confirme pas la compatibilité. Vérifiez les sources.|Seleccionar una referencia ofertada no confirma compatibilidad. Revise las fuentes.|Eine angebotene Referenz bestätigt keine Kompatibilität. Quellen prüfen.|选择所报参考号并不确认兼容性。请检查来源证据。",
                "pickerBuyerNotice|Select one or more parts. Enter quantities in the enquiry after adding.|Sélectionnez une ou plusieurs pièces. Saisissez ensuite les quantités.|Seleccione una o varias piezas. Introduzca las cantidades después.|Ein oder mehrere Teile wählen. Mengen anschließend in der Anfrage eingeben.|选择一个或多个零件。添加后请在询价中填写数量。",
                "candidateEvidence|Candidate evidence; not independently confirmed.|Source candidate ; non confirmée indépendamment.|Evidencia candidata; no confirmada de forma independiente.|Vorläufiger Nachweis; nicht unabhängig bestätigt.|候选证据；未经独立确认。",
                "reviewCompany|Review company details|Vérifier les coordonnées|Revisar datos de empresa|Firmendaten prüfen|查看公司信息",
                "clearSharedProfile|Clear shared business details|Ne plus partager ces détails|Borrar datos compartidos|Geteilte Firmendaten entfernen|清除共享公司信息",
                "closeReview|Close|Fermer|Cerrar|Schließen|关闭",
                "shareProfileNotice|These reviewed company details accompany this enquiry or quotation. Changing the company name clears the shared identifiers. Contact edits stay with the same company.|Ces coordonnées vérifiées accompagnent cette demande ou ce devis. Changer le nom efface les identifiants partagés. Le contact reste lié à la même société.|Estos datos revisados acompañan la consulta u oferta. Cambiar el nombre borra los identificadores compartidos. Los cambios de contacto se vinculan a la misma empresa.|Diese geprüften Firmendaten begleiten Anfrage oder Angebot. Ein anderer Firmenname entfernt die geteilten Kennungen. Kontaktänderungen gelten für dieselbe Firma.|这些已审核的公司信息将随询价或报价共享。更改公司名称会清除共享标识符。联系人编辑保留在同一公司下。",
                "noSharedProfile|No structured company details are shared. The editable Company and Contact fields are still included.|Aucun détail structuré partagé. Les champs Société et Contact restent inclus.|No se comparten datos estructurados. Se incluyen los campos editables Empresa y Contacto.|Keine strukturierten Firmendaten geteilt. Die Felder Firma und Kontakt bleiben enthalten.|未共享结构化公司信息。仍将包含可编辑的公司和联系人字段。",
                "address|Address|Adresse|Dirección|Adresse|地址",
                "country|Country|Pays|País|Land|国家",
                "language|Language|Langue|Idioma|Sprache|语言"
            };
            // Splits each row and passes the five translations to L.A in column order. A row with
            // fewer than six fields throws IndexOutOfRangeException here, and any fields past the
            // sixth are ignored.
            foreach (string row in rows) { string[] p = row.Split('|'); L.A("sd." + p[0], p[1], p[2], p[3], p[4], p[5]); }
        }
    }

    /// <summary>
    /// Loads the allowed timezone pairs once and validates metadata dictionaries against them. It
    /// reads and writes the company preference in IMS settings and converts UTC instants into wall
    /// times, offsets and offset text.
    /// </summary>
    internal static class SupplierDeskTimeZones
    {
        /// <summary>
        /// Settings key whose value is the encoded metadata dictionary of the chosen Choice.
        /// </summary>
        internal const string PreferenceKey = "company.timezone.v1";
        /// <summary>
        /// Pairs a Windows timezone id with an IANA id exactly as read from the resource. Both are
        /// needed because Resolve accepts only pairs that exist in the loaded list.
        /// </summary>
        internal sealed class Choice
        {
            internal string WindowsId;
            internal string IanaId;
            /// <summary>
            /// Builds a new dictionary in the shape Resolve expects and Save encodes, so the
            /// metadata of any loaded Choice passes the pair check in Resolve.
            /// </summary>
            internal Dictionary<string, object> Metadata()
            { return new Dictionary<string, object> { { "windowsId", WindowsId }, { "ianaId", IanaId } }; }
            /// <summary>
            /// Shows the system display name followed by the IANA id. It falls back to the raw
            /// Windows id when this machine lacks or cannot read that zone.
            /// </summary>
            public override string ToString()
            {
                TimeZoneInfo info;
                try { info = TimeZoneInfo.FindSystemTimeZoneById(WindowsId); }
                catch (Exception exception)
                {
                    // Only the two lookup failures are turned into the fallback text; any other
                    // exception is rethrown.
                    if (!(exception is TimeZoneNotFoundException || exception is InvalidTimeZoneException)) throw;
                    return WindowsId + " · " + IanaId;
                }
                return info.DisplayName + " · " + IanaId;
            }
        }
        /// <summary>
        /// Filled once when the class is first used, so changes to the resource or the system zones
        /// are not picked up until the process restarts.
        /// </summary>
        private static readonly List<Choice> choices = LoadChoices();
        /// <summary>
        /// Parses the embedded list line by line, keeping well-formed distinct pairs in file order;
        /// an empty list results if the resource is absent.
        /// </summary>
        private static List<Choice> LoadChoices()
        {
            List<Choice> result = new List<Choice>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ValroLor.WindowsZones"))
            {
                // A missing resource leaves no choices, which makes Find fail and therefore every
                // Known check return false.
                if (stream == null) return result;
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Blank lines and lines starting with '#' are treated as comments.
                        if (line == "" || line.StartsWith("#", StringComparison.Ordinal)) continue;
                        string[] fields = line.Split('\t');
                        // Keeps only lines with exactly two tab-separated fields, skips the header
                        // row and drops ids longer than 128 characters. For example "A\tB\tC" has
                        // three fields and is skipped, while "X\t" gives an empty IANA id and is
                        // kept.
                        if (fields.Length != 2 || fields[0] == "windowsId" || fields[0].Length > 128 || fields[1].Length > 128) continue;
                        // Deduplicates on the exact pair, so one Windows id listed with two
                        // different IANA ids yields two choices.
                        if (seen.Add(fields[0] + "\t" + fields[1])) result.Add(new Choice { WindowsId = fields[0], IanaId = fields[1] });
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Rebuilt on every call and limited to the pairs whose Windows id resolves on this
        /// machine, since each pair's own metadata always passes the pair check.
        /// </summary>
        internal static List<Choice> Choices()
        { return choices.Where(c => Known(c.Metadata())).ToList(); }
        /// <summary>
        /// Requires an exact, case-sensitive match on both ids and returns null when the pair was
        /// not loaded.
        /// </summary>
        private static Choice Find(string windows, string iana)
        {
            return choices.FirstOrDefault(c =>
                string.Equals(c.WindowsId, windows, StringComparison.Ordinal) &&
                string.Equals(c.IanaId, iana, StringComparison.Ordinal));
        }
        /// <summary>
        /// Accepts only a Dictionary&lt;string, object&gt; holding string values for both keys that
        /// form a loaded pair, and throws ArgumentException otherwise. The system lookup can still
        /// throw TimeZoneNotFoundException or InvalidTimeZoneException.
        /// </summary>
        private static TimeZoneInfo Resolve(object metadata)
        {
            Dictionary<string, object> d = metadata as Dictionary<string, object>;
            object w, i;
            if (d == null || !d.TryGetValue("windowsId", out w) || !d.TryGetValue("ianaId", out i)
                || !(w is string) || !(i is string) || Find((string)w, (string)i) == null)
                throw new ArgumentException("Unknown timezone.");
            return TimeZoneInfo.FindSystemTimeZoneById((string)w);
        }
        /// <summary>
        /// Turns the three expected Resolve failures into false; any other exception still
        /// propagates.
        /// </summary>
        internal static bool Known(object metadata)
        {
            try { Resolve(metadata); return true; }
            catch (TimeZoneNotFoundException) { return false; }
            catch (InvalidTimeZoneException) { return false; }
            catch (ArgumentException) { return false; }
        }
        /// <summary>
        /// Treats a missing store or an absent key as the default, so a stored but unreadable value
        /// still counts as an explicit preference.
        /// </summary>
        internal static bool IsDefault(ImsStore ims)
        { return ims == null || !ims.Settings.ContainsKey(PreferenceKey); }
        /// <summary>
        /// Returns the saved preference if it decodes and resolves. Otherwise it returns the first
        /// loaded pair whose Windows id matches the computer's zone, and failing that a dictionary
        /// with the computer's id and an empty IANA id.
        /// </summary>
        internal static Dictionary<string, object> LocalMetadata(ImsStore ims)
        {
            string raw;
            if (ims != null && ims.Settings.TryGetValue(PreferenceKey, out raw) && !string.IsNullOrEmpty(raw))
            {
                try
                {
                    // Decoding errors of the two caught kinds are ignored, so a corrupt stored
                    // value falls back to the computer timezone instead of failing.
                    Dictionary<string, object> saved = SupplierDeskJson.Decode(raw);
                    if (Known(saved))
                        return Find(SupplierDeskJson.Text(saved, "windowsId"), SupplierDeskJson.Text(saved, "ianaId")).Metadata();
                }
                catch (FormatException) { }
                catch (InvalidDataException) { }
            }
            // Unlike Find, this match ignores case. When several pairs share the computer's
            // Windows id, the first one in resource order wins.
            Choice local = choices.FirstOrDefault(c => string.Equals(c.WindowsId, TimeZoneInfo.Local.Id, StringComparison.OrdinalIgnoreCase));
            if (local != null) return local.Metadata();
            // This fallback fails Known unless the resource lists the same Windows id with an
            // empty IANA id, so callers see it as an unavailable timezone.
            return new Dictionary<string, object> { { "windowsId", TimeZoneInfo.Local.Id }, { "ianaId", "" } };
        }
        /// <summary>
        /// Mirrors Save's permission and store checks without throwing, so the interface can decide
        /// whether to offer editing.
        /// </summary>
        internal static bool CanEdit(ImsStore ims)
        {
            return ims != null && ims.Loaded && !ims.ReadOnly && EmployeeAccess.Has("settings.manage") && EmployeeAccess.Has("data.write");
        }
        /// <summary>
        /// Runs the access checks first, then the store checks, then validates the pair, and only
        /// then changes the setting. A rejected call therefore leaves the settings untouched.
        /// </summary>
        internal static void Save(ImsStore ims, string windows, string iana)
        {
            EmployeeAccess.Require("settings.manage"); EmployeeAccess.Require("data.write");
            if (ims == null || !ims.Loaded || ims.ReadOnly) throw new InvalidOperationException(SupplierDeskText.T("denied"));
            Choice match = Find(windows, iana);
            if (match == null || !Known(match.Metadata()))
                throw new ArgumentException(SupplierDeskText.T("timeZoneInvalid"));
            // Called before the in-memory value changes, so if it throws nothing has been altered.
            ims.EnsureFree("settings.txt");
            // Keeps the previous value and whether it existed, so a failed save can restore the
            // exact prior state, including a missing key.
            string before; bool existed = ims.Settings.TryGetValue(PreferenceKey, out before);
            try
            {
                ims.Settings[PreferenceKey] = SupplierDeskJson.Encode(match.Metadata());
                ims.SaveSettings();
            }
            catch { if (existed) ims.Settings[PreferenceKey] = before; else ims.Settings.Remove(PreferenceKey); throw; }
            // Audits only a real change; saving the same pair twice writes settings both times but
            // records one audit entry. Audit errors are swallowed so a completed save is not
            // reported as failed.
            if (!existed || before != ims.Settings[PreferenceKey])
            { try { ims.Audit("settings", "", PreferenceKey); } catch (Exception) { } }
        }
        /// <summary>
        /// SpecifyKind relabels the value as UTC without shifting its ticks, so a Local or
        /// Unspecified input is treated as already being UTC. Resolve errors are not caught here,
        /// so callers need a metadata value that passes Known.
        /// </summary>
        internal static DateTime WallTime(object metadata, DateTime utc)
        { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Resolve(metadata)); }
        internal static TimeSpan Offset(object metadata, DateTime utc)
        { return Resolve(metadata).GetUtcOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)); }
        /// <summary>
        /// Subtracts the buyer offset from the supplier offset at the same instant, so
        /// daylight-saving rules apply for that moment. For example, buyer +01:00 and supplier
        /// +08:00 give +07:00, and the result is negative when the supplier's offset is smaller.
        /// </summary>
        internal static TimeSpan Difference(object buyer, object supplier, DateTime utc)
        { return Offset(supplier, utc) - Offset(buyer, utc); }
        /// <summary>
        /// Formats the sign separately from the absolute minutes and drops seconds through the int
        /// cast. For example -5h30m gives 330 minutes, so the text is "UTC-05:30", and zero gives
        /// "UTC+00:00".
        /// </summary>
        internal static string OffsetText(TimeSpan offset)
        {
            int minutes = (int)Math.Abs(offset.TotalMinutes);
            return "UTC" + (offset < TimeSpan.Zero ? "-" : "+") + (minutes / 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":" + (minutes % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
    /// <summary>
    /// Holds the help actions as instance delegates, so a caller can replace any of them on one
    /// instance. DirectCrash has no default and is null until assigned.
    /// </summary>
    internal class SupportHelpActions
    {
        internal Func<string, Task<bool>> DirectCrash;
        /// <summary>
        /// Uses no language segment for English or for any language that
        /// AdditionalUiLanguages.Extended reports. Otherwise it inserts "/" plus the code from
        /// L.Codes for the current language before the suffix.
        /// </summary>
        internal static string Website(string suffix)
        {
            string site = AdditionalUiLanguages.Extended(L.Cur) ? "en" : L.Codes[L.Cur];
            return "https://www.product.example" + (site == "en" ? "" : "/" + site) + suffix;
        }
        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled; the dialog is disposed in
        /// both cases.
        /// </summary>
        private static string PickScreenshot(IWin32Window owner)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.CheckFileExists = true; dialog.Multiselect = false; dialog.RestoreDirectory = true;
                // The filter joins the translated label and the patterns with '|', so only PNG and
                // JPEG files are listed.
                dialog.Title = L.T("support.chooseImage"); dialog.Filter = L.T("support.images") + "|*.png;*.jpg;*.jpeg";
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
            }
        }
        /// <summary>
        /// UseShellExecute lets the operating system open the target with its associated handler.
        /// Exceptions from Process.Start reach the caller.
        /// </summary>
        internal Action<string> Open = target =>
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        };
        internal Func<nint, string, string, string, uint> Compose = SupportMailDraft.WithScreenshot;
        /// <summary>
        /// Defaults to the file dialog above, so callers must handle a null result when the user
        /// cancels.
        /// </summary>
        internal Func<IWin32Window, string> ChooseImage = PickScreenshot;
    }
}
