/*
 * Registers the steps of two guided module tours on the main form: one for the customer accounts
 * screen and one for the business analytics reports. Each method takes a ModuleTourBuilder and
 * passes it, call by call, the controls to highlight, each with help text in English, French,
 * Spanish, German and Chinese, always in that argument order. The customers tour adds every step
 * unconditionally. The reports tour depends on the businessAnalytics field and on
 * BusinessAnalyticsReadFacet, so which steps it adds follows the user's read access at the moment
 * the tour is described. Both methods begin with the shared currency confirmation link step.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Reflection.Emit;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Adds one step per customer-screen control with no conditions or lookups, so every
        /// control field named here must already be assigned when the tour is built; whatever each
        /// field holds is handed to the builder as is.
        /// </summary>
        private void DescribeCustomersTour(ModuleTourBuilder tour)
        {
            // The currency confirmation link step is registered before any screen control, using
            // clientConfirmCurrency as the link on this screen. The reports tour passes the
            // analytics view's own link to the same helper.
            DescribeCurrencyConfirmationLink(tour, clientConfirmCurrency);
            // Titled form: a title built by PlanText from five language variants, followed by five
            // help texts in the same language order. Both groups are plain strings, so a swapped
            // argument would compile and show one language's text in another language's slot; keep
            // the orders aligned when editing.
            tour.Add(cSearch, PlanText("Find a customer", "Rechercher un client", "Buscar un cliente", "Kunden suchen", "查找客户"), "Filter customer accounts by the identifying text entered here. Clearing the search restores the full permitted list.", "Filtre les comptes par le texte saisi. Effacer la recherche rétablit la liste autorisée complète.", "Filtra cuentas por el texto introducido. Vaciar la búsqueda restaura la lista permitida completa.", "Filtert Kundenkonten nach eingegebenem Text. Leeren stellt die vollständige erlaubte Liste wieder her.", "按输入的识别文字筛选客户账户；清空搜索后恢复允许查看的完整列表。");
            // Untitled form: only the five help texts follow the control. The titled and untitled
            // calls differ only by the leading PlanText argument, so each call must keep exactly
            // five help texts in order.
            tour.Add(cNewB, "Open a new customer card with contact details, professional status, country and registration information.", "Ouvre une nouvelle fiche : coordonnées, statut professionnel, pays et immatriculation.", "Abre una ficha nueva con contacto, condición profesional, país y registro.", "Öffnet eine neue Kundenkarte mit Kontaktdaten, Geschäftsstatus, Land und Registrierung.", "打开新客户卡，填写联系方式、企业状态、国家及登记信息。");
            tour.Add(cPayB, "Record a payment for a customer and review its allocation to open invoices or opening debts. Confirm amount, method, currency and references before posting.", "Enregistre un paiement et examine son affectation aux factures ou dettes initiales. Vérifiez montant, mode, devise et références.", "Registra un pago y revisa su aplicación a facturas o deudas iniciales. Confirme importe, método, moneda y referencias.", "Erfasst eine Kundenzahlung und deren Zuordnung zu Rechnungen oder Anfangsforderungen. Betrag, Art, Währung und Referenzen prüfen.", "登记客户收款并检查其对未结发票或期初欠款的分配。入账前确认金额、方式、币种和凭据。");
            tour.Add(cRepriseB, "Import or enter debts that existed before using this system. Review the source rows and completeness confirmation so old balances are not counted twice.", "Importez ou saisissez les dettes antérieures au logiciel. Vérifiez les lignes et la confirmation de complétude pour éviter les doublons.", "Importe o introduzca deudas anteriores al sistema. Revise filas y confirmación de integridad para evitar duplicados.", "Vor Systembeginn bestehende Forderungen importieren oder erfassen. Quellzeilen und Vollständigkeit prüfen, um Doppelzählung zu vermeiden.", "导入或输入启用本系统前的欠款。核对来源行及完整性确认，避免重复计算旧余额。");
            // The summary, status and notice steps each get a PlanText title because they are
            // labels or panels rather than buttons; their help texts describe data conditions that
            // this method only names and does not check.
            tour.Add(cSummary, PlanText("Customer totals", "Totaux clients", "Totales de clientes", "Kundensummen", "客户汇总"), "Summarizes customer balances and overdue amounts for the displayed account scope. Unknown historical or currency data can make a total unavailable.", "Résume soldes et retards du périmètre affiché. Des données historiques ou de devise inconnues peuvent rendre un total indisponible.", "Resume saldos y vencidos del ámbito mostrado. Datos históricos o de moneda desconocidos pueden impedir un total.", "Fasst Salden und Überfälligkeit im angezeigten Bereich zusammen. Unklare Historie oder Währung kann Summen verhindern.", "汇总显示范围内的客户余额及逾期金额；历史或币种资料未知时，部分合计可能不可用。");
            tour.Add(cStatus, PlanText("Account action result", "Résultat de l'opération", "Resultado de la operación", "Ergebnis der Kontoaktion", "账户操作结果"), "Shows the result or status of the most recent customer-account action.", "Affiche le résultat ou l'état de la dernière opération sur les comptes clients.", "Muestra resultado o estado de la última operación de cuentas de clientes.", "Zeigt Ergebnis oder Status der letzten Kundenkontoaktion.", "显示最近客户账户操作的结果或状态。");
            tour.Add(cNotice, PlanText("Account data notice", "Avis sur les comptes", "Aviso de datos de cuentas", "Hinweis zu Kontodaten", "账户资料提示"), "Read account-data warnings here before relying on a balance, especially if historical debt or currency information is incomplete.", "Lisez les avertissements avant de vous fier aux soldes, notamment si dettes historiques ou devises sont incomplètes.", "Lea avisos antes de confiar en saldos, especialmente con deuda histórica o moneda incompleta.", "Kontohinweise vor Verwendung eines Saldos lesen, besonders bei unvollständiger Anfangsschuld oder Währung.", "使用余额前请检查此处警示，尤其在期初欠款或币种资料不完整时。");
            // The title for the customer list comes from L.T("erpTab") rather than PlanText. The
            // help text describes column meanings and the overdue-first, possibly red ordering,
            // none of which this method sets or enforces.
            tour.Add(cList, L.T("erpTab"), "Select a customer to show their details and account below. Columns summarize identity, balance, overdue debt and delay; overdue accounts appear first and may be red.", "Sélectionnez un client pour ses détails et son compte. Les colonnes résument identité, solde, retard et délai ; les comptes en retard sont prioritaires et peuvent être rouges.", "Elija un cliente para ver sus datos y cuenta. Columnas resumen identidad, saldo, deuda vencida y retraso; los vencidos aparecen primero y pueden verse rojos.", "Kunden wählen, um Daten und Konto unten zu sehen. Spalten zeigen Identität, Saldo, überfällige Schuld und Dauer; überfällige Konten stehen zuerst und ggf. rot.", "选择客户以在下方查看资料和账目。各列汇总身份、余额、逾期欠款及天数；逾期账户优先显示，可能标为红色。");
            tour.Add(cSplit, PlanText("Resize account areas", "Redimensionner les zones", "Ajustar áreas de cuenta", "Kontobereiche anpassen", "调整账户区域"), "Drag this divider to give more space to the customer list or the selected customer's account history.", "Déplacez ce séparateur pour agrandir la liste clients ou l'historique du compte choisi.", "Arrastre el separador para ampliar la lista o el historial de la cuenta elegida.", "Diese Trennlinie verschieben, um Kundenliste oder Kontohistorie mehr Platz zu geben.", "拖动此分隔条，为客户列表或所选客户账目历史分配更多空间。");
            tour.Add(cDetails, PlanText("Selected customer details", "Détails du client choisi", "Datos del cliente elegido", "Daten des gewählten Kunden", "所选客户资料"), "Review the selected customer's name, address, contact and professional/registration details before recording activity on their account.", "Vérifiez nom, adresse, contact et données professionnelles/immatriculation avant une opération sur le compte.", "Revise nombre, dirección, contacto y datos profesionales/registro antes de operar en la cuenta.", "Name, Adresse, Kontakt und Firmen-/Registrierungsdaten vor Kontoaktionen prüfen.", "在该账户上登记业务前，核对客户姓名、地址、联系方式及企业/登记资料。");
            tour.Add(cCompleteB, "Open the selected customer's card to complete or correct contact and registration details. Saved documents keep their own historical snapshots.", "Ouvre la fiche pour compléter ou corriger coordonnées et immatriculation. Les documents enregistrés gardent leurs instantanés.", "Abre la ficha para completar o corregir contacto y registro. Los documentos guardados conservan sus instantáneas.", "Öffnet die Karte zum Ergänzen oder Korrigieren von Kontakt- und Registrierungsdaten. Belege behalten ihre historischen Stände.", "打开客户卡补充或更正联系方式与登记信息；已保存单据保留各自历史快照。");
            // The account position step sits between the details and history steps, so the
            // registered sequence runs from customer identity to balance to individual entries.
            tour.Add(cAccLine, PlanText("Selected account position", "Situation du compte choisi", "Situación de cuenta elegida", "Stand des gewählten Kontos", "所选账户状况"), "Shows the selected customer's balance, overdue amount and account warnings. A credit balance and unapplied payments need different handling from debt.", "Indique solde, retard et avertissements. Un crédit client et des paiements non affectés se traitent différemment des dettes.", "Muestra saldo, vencido y avisos. Un crédito y pagos sin aplicar requieren tratamiento distinto de la deuda.", "Zeigt Saldo, Überfälligkeit und Warnungen. Guthaben und nicht zugeordnete Zahlungen sind anders als Forderungen zu behandeln.", "显示客户余额、逾期金额和账户警示；预收余额及未分配收款的处理方式不同于欠款。");
            tour.Add(cItems, PlanText("Customer account history", "Historique du compte client", "Historial de cuenta", "Kundenkontohistorie", "客户账目历史"), "Review invoices, opening debts, payments and reversals with dates, references, debit/credit amounts, remaining balances and status. Double-click a linked invoice to open it; an eligible payment can be reversed from its menu.", "Consultez factures, dettes initiales, paiements et contrepassations : dates, références, débits/crédits, restes et états. Double-cliquez une facture liée ; le menu permet de contrepasser un paiement admissible.", "Revise facturas, deudas iniciales, pagos y reversiones con fechas, referencias, cargos/abonos, saldos y estados. Doble clic abre una factura; el menú revierte un pago admisible.", "Rechnungen, Anfangsforderungen, Zahlungen und Gegenbuchungen mit Daten, Referenzen, Soll/Haben, Resten und Status prüfen. Doppelklick öffnet Rechnungen; geeignete Zahlungen lassen sich im Menü gegenbuchen.", "查看发票、期初欠款、收款和冲销的日期、凭据、借贷金额、剩余余额及状态。双击关联发票可打开；符合条件的收款可通过菜单冲销。");
            // The three lifecycle controls (archive, payment reversal, show archived) are
            // registered last and take no title argument. Nothing in this method derives the
            // archive and reversal rules their texts state, so any change to those rules needs a
            // matching edit in all five languages here.
            tour.Add(lifeArchiveCustomer, "Archive or restore the selected customer while preserving invoices and account history. An archived account with an unsettled or unknown balance remains visible so its debt is not hidden.", "Archive ou restaure le client en conservant factures et historique. Un compte archivé au solde ouvert ou inconnu reste visible pour ne pas masquer la dette.", "Archiva o restaura al cliente conservando facturas e historial. Una cuenta archivada con saldo pendiente o desconocido sigue visible para no ocultar deuda.", "Archiviert oder reaktiviert Kunden samt Rechnungen und Historie. Archivierte Konten mit offenem oder unbekanntem Saldo bleiben sichtbar, damit Schulden nicht verschwinden.", "归档或恢复客户并保留发票及账户历史。已归档但余额未结或未知的账户仍会显示，避免隐藏欠款。");
            tour.Add(lifeVoidPayment, "Reverse an eligible selected payment with an audit reason. This records a linked reversal and restores its account effect without erasing the original payment.", "Contrepasse un paiement admissible avec motif. Une écriture liée annule son effet sans effacer le paiement d'origine.", "Revierte un pago admisible con motivo. Registra una reversión vinculada sin borrar el pago original.", "Bucht eine geeignete Zahlung mit Begründung gegen. Eine verknüpfte Gegenbuchung hebt ihre Kontowirkung auf; das Original bleibt.", "填写原因后冲销符合条件的收款；系统记录关联冲销以撤销账户影响，并保留原收款。");
            tour.Add(lifeShowArchivedCustomers, "Include archived customer cards so you can review their preserved history or restore a card.", "Inclut les clients archivés pour consulter leur historique ou restaurer une fiche.", "Incluye clientes archivados para consultar su historial o restaurar una ficha.", "Zeigt archivierte Kunden zur Prüfung der Historie oder Reaktivierung.", "包含已归档客户，便于查看保留历史或恢复客户卡。");
        }

        /// <summary>
        /// Builds the analytics tour in two layers: each tab page gets a deferred access check, and
        /// the steps for tab contents are added only when the matching facet is readable at build
        /// time. Filters, refresh, definitions, status, copy, export and open steps are added
        /// whatever the facets allow.
        /// </summary>
        private void DescribeReportsTour(ModuleTourBuilder tour)
        {
            // Without the analytics view there is nothing to point at, so the method returns
            // before registering any step, including the currency link and the shared status and
            // export steps.
            if (businessAnalytics == null) { return; }
            DescribeCurrencyConfirmationLink(tour, businessAnalytics.ConfirmCurrencyLink);
            // Every tab page of the analytics view gets an access predicate here, including pages
            // whose contents receive no steps in the blocks below.
            foreach (TabPage page in businessAnalytics.Tabs.TabPages)
            {
                // Maps a tab page's Name to the permission facet that guards it: "stock" and
                // "journal" both fall under "stock", "customers" and "audit" map to themselves,
                // and any other name, including an empty one, defaults to "sales". For example, a
                // page named "trend" is checked as "sales". A new tab that needs its own facet
                // must be added here, or it quietly inherits sales access.
                string facet = page.Name == "stock" || page.Name == "journal" ? "stock" : page.Name == "customers" ? "customers" : page.Name == "audit" ? "audit" : "sales";
                // The delegate defers the permission check: BusinessAnalyticsReadFacet runs
                // whenever the builder invokes it, not at this point. Because facet is declared
                // inside the loop body, each page's delegate captures its own variable and reads
                // the value computed for that page, not the last one.
                tour.PageAccess(page, delegate { return BusinessAnalyticsReadFacet(facet); });
            }
            // The date, warehouse, currency and ranking filters are registered before any
            // facet-gated step. They take their titles from BAT keys and give the help texts
            // inline in five languages.
            tour.Add(businessAnalytics.From, BAT("from"), "Set the first day included in sales events, movement journal and dated reports. Stock quantities and customer balances remain current snapshots.", "Fixez le premier jour des ventes, mouvements et rapports datés. Stock et soldes clients restent des instantanés actuels.", "Fije el primer día de ventas, movimientos e informes fechados. Existencias y saldos de clientes siguen siendo actuales.", "Ersten Tag für Verkaufsereignisse, Journal und Zeitberichte setzen. Bestand und Kundensalden bleiben aktuelle Stände.", "设置销售事件、库存流水及日期报表的起始日；库存数量和客户余额仍为当前快照。");
            tour.Add(businessAnalytics.To, BAT("to"), "Set the last included day, on or after the start date. Changes refresh the report scope.", "Fixez le dernier jour inclus, à partir de la date de début. Les modifications actualisent le périmètre.", "Fije el último día incluido, igual o posterior al inicial. Los cambios actualizan el ámbito.", "Letzten eingeschlossenen Tag am oder nach dem Beginn setzen. Änderungen aktualisieren den Berichtsbereich.", "设置包含在内的结束日，且不得早于起始日；更改会刷新报表范围。");
            tour.Add(businessAnalytics.Warehouse, BAT("warehouse"), "Choose one warehouse or all warehouses for stock and applicable events. Customer debt and minimum stock remain company-wide.", "Choisissez un entrepôt ou tous pour le stock et les événements concernés. Dettes clients et stocks minimum restent globaux.", "Elija uno o todos los almacenes para stock y eventos pertinentes. Deudas y stock mínimo siguen siendo globales.", "Ein oder alle Lager für Bestand und passende Ereignisse wählen. Kundenschulden und Mindestbestände bleiben firmenweit.", "为库存及适用事件选择单个或所有仓库；客户欠款和最低库存仍按全公司计算。");
            tour.Add(businessAnalytics.Currency, BAT("currency"), "Choose a native currency view or a consolidated base view using recorded exchange rates. Documents lacking a comparable currency/rate are excluded and counted in the status.", "Choisissez une devise native ou la base consolidée aux taux enregistrés. Les documents sans devise/taux comparable sont exclus et signalés.", "Elija moneda original o base consolidada con tipos registrados. Documentos sin moneda/cambio comparable se excluyen y cuentan en el estado.", "Originalwährung oder konsolidierte Basis mit erfassten Kursen wählen. Belege ohne vergleichbare Währung/Kurs werden ausgeschlossen und gemeldet.", "选择原币视图或按已记录汇率合并的本位币视图；缺少可比较币种/汇率的单据会被排除，并在状态中计数。");
            tour.Add(businessAnalytics.Ranking, BAT("rank"), "Rank product results by net sales, quantity or recorded-cost gross profit. Profit ranking cannot treat missing cost as zero.", "Classez les produits par ventes nettes, quantité ou marge brute au coût enregistré. Un coût absent n'est pas assimilé à zéro.", "Clasifique productos por ventas netas, cantidad o beneficio a coste registrado. Un coste ausente no equivale a cero.", "Produkte nach Nettoumsatz, Menge oder Rohertrag mit erfassten Kosten sortieren. Fehlende Kosten sind nicht null.", "按净销售额、数量或已记录成本毛利排序；成本缺失不能视为零成本。");
            // Named registers a step under the key "month" instead of a control reference, with
            // help text but no title; the builder is left to resolve that key to an element.
            tour.Named("month", "Reset the reporting dates to the first day of this month through today and refresh the report.", "Rétablit les dates du premier jour du mois à aujourd'hui et actualise le rapport.", "Restablece fechas desde el primer día de este mes hasta hoy y actualiza el informe.", "Setzt den Berichtszeitraum auf Monatsanfang bis heute und aktualisiert.", "将报表日期重设为本月首日至今天，并刷新报表。");
            tour.Add(businessAnalytics.RefreshButton, "Recalculate permitted report views from the currently loaded business records using the selected filters.", "Recalcule les vues autorisées depuis les données chargées et les filtres choisis.", "Recalcula vistas permitidas desde registros cargados con los filtros elegidos.", "Berechnet erlaubte Ansichten mit gewählten Filtern aus den geladenen Geschäftsdaten neu.", "根据已加载业务记录和所选筛选条件重新计算允许查看的报表。");
            // AddLocalized takes a single title and a single help text, both fetched through BAT,
            // instead of five literal translations.
            tour.AddLocalized(businessAnalytics.Definitions, BAT("definitions"), BAT("guideHelp"));
            // Unlike the per-page delegates, these facet checks run once while the tour is
            // described. If access changes later, the registered steps stay as they are until this
            // method runs again. The facet strings match the tab mapping above, so a tab's access
            // check and the steps for its contents rely on the same permission.
            if (BusinessAnalyticsReadFacet("sales"))
            {
                // Indexes Tiles 0 through 4 directly, pairing each index with its BAT key
                // (revenue, quantity, profit, margin, coverage). The collection must therefore
                // hold at least five entries in that order, or indexing fails while the tour is
                // being built.
                tour.AddLocalized(businessAnalytics.Tiles[0], BAT("revenue"), BAT("revenueHelp"));
                tour.AddLocalized(businessAnalytics.Tiles[1], BAT("quantity"), BAT("quantityHelp"));
                tour.AddLocalized(businessAnalytics.Tiles[2], BAT("profit"), BAT("profitHelp"));
                tour.AddLocalized(businessAnalytics.Tiles[3], BAT("margin"), BAT("marginHelp"));
                tour.AddLocalized(businessAnalytics.Tiles[4], BAT("coverage"), BAT("coverageHelp"));
                // The chart steps are registered before the tables, and each chart's help text
                // sends the reader to the table that holds the exact figures.
                tour.Add(businessAnalytics.TrendChart, BAT("trend"), "Visualizes net sales over the selected period. Use the Trend table for the underlying period-start dates, revenue and quantities.", "Visualise les ventes nettes de la période. Le tableau des tendances fournit dates de début, ventes et quantités.", "Visualiza ventas netas del período. La tabla de tendencias contiene fechas iniciales, ventas y cantidades.", "Zeigt Nettoumsatz im Zeitraum. Die Trendtabelle liefert Periodenanfang, Umsatz und Mengen.", "显示所选期间净销售趋势；趋势明细表提供期间起始日期、销售额和数量。");
                tour.Add(businessAnalytics.TopChart, BAT("top"), "Compares up to eight leading products using the chosen ranking measure. The Products table contains the fuller breakdown.", "Compare jusqu'à huit produits selon le classement choisi. Le tableau Produits contient le détail.", "Compara hasta ocho productos según la clasificación elegida. Productos contiene el desglose completo.", "Vergleicht bis zu acht führende Produkte anhand der Sortiergröße. Die Produkttabelle bietet mehr Details.", "根据所选排序指标比较最多八个领先产品；产品表中有更完整明细。");
                tour.Add(businessAnalytics.Trend, BAT("trendTable"), "Each row is a date bucket with net sales and net quantity. Longer periods use wider buckets; open a row to inspect its recorded events.", "Chaque ligne regroupe ventes et quantité nettes par période. Les périodes longues ont des regroupements élargis ; ouvrez une ligne pour ses événements.", "Cada fila agrupa ventas y cantidad netas por período. Períodos largos usan grupos amplios; abra una fila para ver eventos.", "Jede Zeile ist ein Zeitabschnitt mit Nettoumsatz und Nettomenge. Lange Zeiträume nutzen größere Abschnitte; Zeile für Ereignisse öffnen.", "每行为一个日期区间的净销售额和净数量；较长期间采用较宽区间，可打开行查看已记录事件。");
                tour.Add(businessAnalytics.Products, BAT("products"), "Review brand/reference, description, net quantity, net sales, known-cost profit, margin and cost coverage by product. Open one row for its sales events.", "Consultez marque/référence, description, quantité, ventes, marge brute connue, taux et couverture par produit. Ouvrez une ligne pour ses ventes.", "Revise marca/referencia, descripción, cantidad, ventas, beneficio conocido, margen y cobertura por producto. Abra una fila para sus eventos.", "Marke/Referenz, Beschreibung, Menge, Umsatz, bekannten Rohertrag, Marge und Kostenabdeckung je Produkt prüfen. Zeile für Ereignisse öffnen.", "按产品查看品牌/件号、说明、净数量、净销售额、已知成本毛利、毛利率和成本覆盖情况；打开行可查看销售事件。");
                // This is the last step of the sales block. Its help text says that excluded
                // currency rows are listed rather than totalled, which pairs with the
                // excluded-document count described in the status step added after all facet
                // blocks.
                tour.Add(businessAnalytics.SaleEvents, BAT("events"), "Review invoice and cancellation events with date, document, customer, units, revenue, profit, warehouse and cost basis. Excluded currency/FX rows are shown explicitly rather than silently totalled.", "Consultez factures et annulations : date, document, client, quantité, ventes, marge, entrepôt et coût. Les exclusions devise/taux sont explicites.", "Revise facturas y anulaciones: fecha, documento, cliente, unidades, ventas, beneficio, almacén y coste. Las exclusiones de moneda/cambio se muestran.", "Rechnungs- und Stornoereignisse mit Datum, Beleg, Kunde, Menge, Umsatz, Ertrag, Lager und Kostenbasis prüfen. Währungs-/Kursausschlüsse sind ausdrücklich sichtbar.", "查看发票和取消事件的日期、单据、客户、数量、销售额、毛利、仓库及成本依据。币种/汇率排除行会明确显示。");
            }
            // The "stock" facet covers both the stock table and the movement journal, in line with
            // the mapping that sends the "journal" tab to the same facet.
            if (BusinessAnalyticsReadFacet("stock"))
            {
                tour.Add(businessAnalytics.Stock, BAT("stock"), "This is current stock, with its value at the average purchase price, company target gap, last recorded sale, evidence flags, incoming orders and remaining target gap. Incoming and suggested amounts depend on purchasing access and readable order records.", "Stock actuel : valeur au prix d'achat moyen, écart cible, dernière vente, alertes, commandes entrantes et écart restant. Les prévisions d'entrée exigent accès achats et commandes lisibles.", "Stock actual: valor al precio de compra medio, déficit objetivo, última venta, avisos, pedidos y déficit restante. Entradas dependen de permiso de compras y pedidos legibles.", "Aktueller Bestand mit Wert zum Ø Einkaufspreis, Ziellücke, letztem Verkauf, Hinweisen, Bestellungen und Restlücke. Bestellmengen benötigen Einkaufszugriff und lesbare Daten.", "显示当前库存、按平均进价计算的价值、公司目标缺口、最近销售、依据提示、在订数量及剩余缺口。在订和建议数量依赖采购权限及可读取的采购单。");
                tour.AddLocalized(businessAnalytics.StockNote, BAT("value"), BAT("stocknote"));
                // The journal is gated by the stock facet even though its rows are dated; the From
                // help text above names the movement journal among the views that the date range
                // limits.
                tour.Add(businessAnalytics.Journal, BAT("journal"), "Shows recorded stock movements within the selected dates and warehouse scope: time, reference, type, warehouse, quantity, document, party and note.", "Affiche les mouvements des dates et entrepôts choisis : heure, référence, type, entrepôt, quantité, document, tiers et note.", "Muestra movimientos de fechas y almacén elegidos: hora, referencia, tipo, almacén, cantidad, documento, tercero y nota.", "Zeigt Lagerbewegungen im gewählten Zeitraum/Lager: Zeit, Referenz, Typ, Lager, Menge, Beleg, Partner und Notiz.", "显示所选日期和仓库范围内的库存移动：时间、件号、类型、仓库、数量、单据、往来方及备注。");
            }
            // The customer balance and aging steps appear only with the "customers" facet; the
            // aging note uses the untitled form.
            if (BusinessAnalyticsReadFacet("customers"))
            {
                tour.Add(businessAnalytics.Customers, BAT("customers"), "Current company-wide customer balances show not-due debt, overdue age buckets, credits and unapplied payments separately. Unknown accounts stay marked; open a customer to review their ledger.", "Les soldes actuels globaux séparent non-échu, tranches de retard, crédits et paiements non affectés. Les comptes inconnus sont signalés ; ouvrez un client pour son compte.", "Saldos actuales globales separan no vencido, tramos de mora, créditos y pagos sin aplicar. Los desconocidos se marcan; abra un cliente para su cuenta.", "Aktuelle firmenweite Salden trennen nicht fällige Schulden, Altersgruppen, Guthaben und offene Zahlungen. Unbekannte Konten bleiben markiert; Kundenkonto öffnen.", "当前全公司客户余额分别显示未到期欠款、各逾期账龄区间、预收款及未分配收款。未知账户保持标记；打开客户可查看账簿。");
                tour.Add(businessAnalytics.AgingNote, "Customer debt is aged as of today. The sales date range and warehouse filter do not narrow customer balances; credits and unapplied payments stay separate.", "Les dettes sont âgées à aujourd'hui. Période de vente et entrepôt ne filtrent pas les soldes ; crédits et non-affectés restent séparés.", "La antigüedad se calcula a hoy. Fechas de venta y almacén no filtran saldos; créditos y pagos sin aplicar quedan separados.", "Forderungsalter gilt für heute. Verkaufszeitraum und Lager filtern Kundensalden nicht; Guthaben und offene Zahlungen bleiben getrennt.", "客户欠款按今天计算账龄。销售日期范围和仓库筛选不缩小客户余额范围；预收和未分配收款单独列示。");
            }
            // The audit table is the only step tied to the "audit" facet.
            if (BusinessAnalyticsReadFacet("audit"))
            {
                tour.Add(businessAnalytics.Audit, BAT("audit"), "Review audit time, user, action, reference and details for the selected period. These recorded events help trace business changes and responsibility.", "Consultez date, utilisateur, action, référence et détail des événements d'audit pour retracer modifications et responsabilités.", "Revise hora, usuario, acción, referencia y detalle del período para rastrear cambios y responsabilidad.", "Prüft Zeit, Benutzer, Aktion, Referenz und Details im Zeitraum zur Nachverfolgung von Änderungen und Verantwortung.", "查看所选期间审计时间、用户、操作、参考号和详情，以追溯业务更改及责任。");
            }
            // From here on, steps are registered for anyone who reaches this point, whatever
            // facets are readable. The copy and open help texts themselves say that access still
            // applies when those buttons are used.
            tour.Add(businessAnalytics.Status, PlanText("Report scope and quality", "Périmètre et qualité", "Ámbito y calidad", "Berichtsbereich und Qualität", "报表范围及质量"), "Check the active dates, currency basis, missing-cost count and excluded-document count before interpreting results. Warnings explain unavailable or incomplete totals.", "Vérifiez dates, base devise, coûts manquants et documents exclus avant interprétation. Les avertissements expliquent les totaux incomplets.", "Compruebe fechas, base monetaria, costes ausentes y documentos excluidos. Los avisos explican totales incompletos o no disponibles.", "Aktive Daten, Währungsbasis, fehlende Kosten und ausgeschlossene Belege vor der Auswertung prüfen. Hinweise erklären unvollständige Summen.", "解读结果前检查生效日期、币种基础、缺失成本行数及排除单据数；警示解释合计不可用或不完整的原因。");
            tour.Add(businessAnalytics.CopyButton, "Copy the currently selected report table with its headings. Export permission and access to that report are required.", "Copie le tableau du rapport choisi avec en-têtes. Les droits d'export et d'accès au rapport sont requis.", "Copia la tabla seleccionada con encabezados. Requiere permiso de exportación y acceso al informe.", "Kopiert die gewählte Berichtstabelle mit Überschriften. Exportrecht und Zugriff auf den Bericht sind erforderlich.", "复制当前选定报表及列标题；需要导出权限及该报表访问权。");
            tour.Add(businessAnalytics.ExportButton, "Save the currently selected report table as CSV after choosing a file. The export contains the displayed rows and column headings.", "Enregistre le tableau choisi en CSV après choix du fichier, avec les lignes et en-têtes affichés.", "Guarda la tabla elegida como CSV tras elegir archivo, con filas y encabezados mostrados.", "Speichert die gewählte Berichtstabelle als CSV mit angezeigten Zeilen und Spaltenüberschriften.", "选择文件后将当前报表保存为 CSV，包含显示的行及列标题。");
            tour.Add(businessAnalytics.OpenButton, "Open the selected row's supporting details: a sales document, customer account or recorded events, depending on the current report and your access.", "Ouvre le détail de la ligne : document, compte client ou événements, selon le rapport et vos droits.", "Abre detalles de la fila: documento, cuenta o eventos, según informe y permisos.", "Öffnet passende Zeilendetails wie Beleg, Kundenkonto oder Ereignisse je nach Bericht und Zugriffsrecht.", "依据当前报表和权限打开所选行的支持详情：销售单据、客户账户或已记录事件。");
            // currencyReportStatus is a form field, not a member of businessAnalytics. It is
            // registered as the final step, after all the analytics view's own controls.
            tour.Add(currencyReportStatus, "Shows the company's currency-baseline state and the number of documents excluded from currency/FX consolidation.", "Indique l'état de la base devise et le nombre de documents exclus de la consolidation devise/taux.", "Muestra estado de la base monetaria y cantidad de documentos excluidos de consolidación por moneda/cambio.", "Zeigt Status der Währungsbasis und Anzahl der wegen Währung/Kurs ausgeschlossenen Belege.", "显示公司币种基准状态及因币种/汇率被排除在合并之外的单据数量。");
        }
    }
}
