/*
 * Supplies the landed-cost texts through one static method, Add, which sends each key with its
 * English, French, Spanish, German and Chinese texts to L.A through the local six-string delegate
 * _t. The System import is there only for that Action type. The class keeps no fields and Add
 * returns nothing, so the arguments of those calls are all the class contributes. The calls are
 * grouped by key prefix: route stages and risk points, expense types, commands and field labels,
 * column headers, status, payer and split words, summary lines, the lcE_, lcB_, lcW_ and lcN_
 * messages, and then prompts, errors and currency tips.
 */
using System;

namespace ValroLor
{
    /// <summary>What the landed-cost module says, in the user's own language.</summary>
    public static class LandedText
    {

        /// <summary>Every string the module shows, registered in all five languages at once.</summary>
        public static void Add()
        {
            // Each call passes the key first, then the texts in the fixed order English, French,
            // Spanish, German, Chinese. A text placed in the wrong slot shows in the wrong
            // language without any error.
            Action<string, string, string, string, string, string> _t = L.A;
            // Keys are plain strings, so the compiler does not catch a misspelled or renamed key.
            // A key passed twice here registers two sets of texts under the same name.
            _t("tabLanded", "Landed cost", "Coût de revient", "Coste de importación", "Einstandskosten", "到岸成本");

            // The stage keys run from lcSt0 to lcSt7 in shipment order, from factory to warehouse.
            // Stages 2, 3 and 4 also have Air, Land and Multi variants; the other stages have one
            // text for every transport.
            _t("lcSt0", "Factory", "Usine", "Fábrica", "Werk", "工厂");
            // German uses Vorlauf here and Nachlauf for lcSt6. These are the paired trade words
            // for the legs before and after the main carriage, not literal renderings of the
            // English.
            _t("lcSt1", "Origin transport", "Transport départ", "Transporte origen", "Vorlauf", "起运地运输");
            // The plain lcSt2, lcSt3 and lcSt4 texts use sea wording (port, sea freight). Their
            // Air, Land and Multi keys hold the other wordings, and there is no Road or Rail
            // variant, because one Land text names both.
            _t("lcSt2", "Export port", "Port d'export", "Puerto de exportación", "Exporthafen", "出口港");
            _t("lcSt2Air", "Origin airport", "Aéroport départ", "Aeropuerto origen", "Abflughafen", "始发机场");
            // Land covers road and rail in one text, while the lcMode_ keys below list Road and
            // Rail apart. That gives five transport texts but only four wordings per stage: plain,
            // Air, Land and Multi.
            _t("lcSt2Land", "Origin terminal", "Terminal départ", "Terminal origen", "Abgangsterminal", "始发站");
            // This has the same five texts as lcSt2Land, but it is a separate key, so either one
            // can change without affecting the other.
            _t("lcSt2Multi", "Origin terminal", "Terminal départ", "Terminal origen", "Abgangsterminal", "始发站");
            _t("lcSt3", "Sea freight", "Fret maritime", "Flete marítimo", "Seefracht", "海运");
            _t("lcSt3Air", "Air freight", "Fret aérien", "Flete aéreo", "Luftfracht", "空运");
            _t("lcSt3Land", "Road / rail freight", "Fret routier / ferroviaire", "Flete terrestre", "Land- / Bahnfracht", "陆运");
            // Only the multimodal variant of stage 3 names no means of transport, Main carriage.
            // Its German text Hauptlauf completes the Vorlauf and Nachlauf pair used for stages 1
            // and 6.
            _t("lcSt3Multi", "Main carriage", "Transport principal", "Transporte principal", "Hauptlauf", "主运输");
            _t("lcSt4", "Destination port", "Port d'arrivée", "Puerto de destino", "Zielhafen", "目的港");
            _t("lcSt4Air", "Destination airport", "Aéroport d'arrivée", "Aeropuerto destino", "Zielflughafen", "目的机场");
            _t("lcSt4Land", "Destination terminal", "Terminal d'arrivée", "Terminal destino", "Zielterminal", "目的站");
            // This has the same texts as lcSt4Land, and it is a separate key for the same reason.
            _t("lcSt4Multi", "Destination terminal", "Terminal d'arrivée", "Terminal destino", "Zielterminal", "目的站");
            _t("lcSt5", "Customs", "Douane", "Aduana", "Zoll", "海关");
            _t("lcSt6", "Local transport", "Transport local", "Transporte local", "Nachlauf", "当地运输");
            // lcSt7 is the last of the eight stage keys. Nothing in this method counts or checks
            // the stages, so a new stage needs its own lcSt number and a full set of five texts
            // here.
            _t("lcSt7", "Warehouse", "Entrepôt", "Almacén", "Lager", "仓库");
            // lcRisk is a bare label with no placeholder. The lcRiskShort_ entries below are full
            // phrases that each start with the words "risk passes" themselves, so they do not
            // build on this text.
            _t("lcRisk", "risk passes", "transfert des risques", "transmisión del riesgo", "Gefahrübergang", "风险转移");
            // The suffix after lcRiskShort_ is an Incoterm code, sometimes followed by a kind of
            // named place. The place kinds match the lcPK_ keys below, such as SellerPremises,
            // BuyerPremises and DestTerminal.
            _t("lcRiskShort_EXW", "risk passes at the seller's premises", "transfert des risques chez le vendeur", "transmisión del riesgo en las instalaciones del vendedor", "Gefahrübergang beim Verkäufer", "风险在卖方处所转移");
            // FCA has two keys. This one is for a named place at the seller's premises, where risk
            // passes once the goods are loaded. The bare lcRiskShort_FCA key holds the general
            // wording about the buyer's carrier.
            _t("lcRiskShort_FCA_SellerPremises", "risk passes once loaded at the seller's", "transfert des risques au chargement chez le vendeur", "transmisión del riesgo al cargar en las instalaciones del vendedor", "Gefahrübergang nach Verladung beim Verkäufer", "风险在卖方处所装货后转移");
            _t("lcRiskShort_FCA", "risk passes to the buyer's carrier", "transfert des risques au transporteur de l'acheteur", "transmisión del riesgo al transportista del comprador", "Gefahrübergang an den Frachtführer des Käufers", "风险转移给买方指定的承运人");
            // FAS stops alongside the ship, while FOB, CFR and CIF all say on board. Each
            // translation must keep "alongside" and "on board" as two separate places.
            _t("lcRiskShort_FAS", "risk passes alongside the ship", "transfert des risques le long du navire", "transmisión del riesgo al costado del buque", "Gefahrübergang längsseits Schiff", "风险在船边转移");
            _t("lcRiskShort_FOB", "risk passes on board", "transfert des risques à bord", "transmisión del riesgo a bordo", "Gefahrübergang an Bord", "风险在装上船时转移");
            // CFR and CIF repeat the FOB text word for word. Each term still has its own key, so
            // any one of them can change alone.
            _t("lcRiskShort_CFR", "risk passes on board", "transfert des risques à bord", "transmisión del riesgo a bordo", "Gefahrübergang an Bord", "风险在装上船时转移");
            _t("lcRiskShort_CIF", "risk passes on board", "transfert des risques à bord", "transmisión del riesgo a bordo", "Gefahrübergang an Bord", "风险在装上船时转移");
            // CPT and CIP name the first carrier, while FCA names the buyer's carrier.
            // Translations must keep "first" and "buyer's" apart, because that word is the only
            // difference between the two phrases.
            _t("lcRiskShort_CPT", "risk passes to the first carrier", "transfert des risques au premier transporteur", "transmisión del riesgo al primer transportista", "Gefahrübergang an den ersten Frachtführer", "风险转移给第一承运人");
            // CIP repeats the CPT text under its own key.
            _t("lcRiskShort_CIP", "risk passes to the first carrier", "transfert des risques au premier transporteur", "transmisión del riesgo al primer transportista", "Gefahrübergang an den ersten Frachtführer", "风险转移给第一承运人");
            // Each D term has a general key and one place-kind key: DAP and DPU add BuyerPremises,
            // and DDP adds DestTerminal. These suffixes are spelled exactly like the lcPK_
            // suffixes, so renaming a place kind means renaming both sets of keys.
            _t("lcRiskShort_DAP", "risk passes on arrival, before unloading", "transfert des risques à l'arrivée, avant déchargement", "transmisión del riesgo a la llegada, antes de descargar", "Gefahrübergang bei Ankunft, vor dem Entladen", "风险在到达时转移（卸货前）");
            _t("lcRiskShort_DAP_BuyerPremises", "risk passes at the buyer's, before unloading", "transfert des risques chez l'acheteur, avant déchargement", "transmisión del riesgo en las instalaciones del comprador, antes de descargar", "Gefahrübergang beim Käufer, vor dem Entladen", "风险在买方处所转移（卸货前）");
            // Both DPU keys say "after unloading", while every DAP and DDP key says "before
            // unloading". Every translation keeps that contrast, since it is what tells DPU apart
            // from the other D terms.
            _t("lcRiskShort_DPU", "risk passes after unloading at the terminal", "transfert des risques après déchargement au terminal", "transmisión del riesgo tras descargar en la terminal", "Gefahrübergang nach Entladung am Terminal", "风险在码头卸货后转移");
            _t("lcRiskShort_DPU_BuyerPremises", "risk passes after unloading at the buyer's", "transfert des risques après déchargement chez l'acheteur", "transmisión del riesgo tras descargar en las instalaciones del comprador", "Gefahrübergang nach Entladung beim Käufer", "风险在买方处所卸货后转移");
            _t("lcRiskShort_DDP", "risk passes at destination, before unloading", "transfert des risques à destination, avant déchargement", "transmisión del riesgo en destino, antes de descargar", "Gefahrübergang am Bestimmungsort, vor dem Entladen", "风险在目的地转移（卸货前）");
            // Only this DDP variant speaks of clearance ("once cleared"), and the general DDP text
            // speaks of the destination. The Chinese 清关后 carries the same condition.
            _t("lcRiskShort_DDP_DestTerminal", "risk passes once cleared, before unloading", "transfert des risques après dédouanement, avant déchargement", "transmisión del riesgo tras el despacho, antes de descargar", "Gefahrübergang nach Verzollung, vor dem Entladen", "风险在清关后转移（卸货前）");
            // The buyer tip says "from here" and the seller tip says "up to here". The two sides
            // of the same point in the route must stay mirror images in every language.
            _t("lcRiskTipBuyer", "From here, loss or damage is yours: insure the goods from this point.", "À partir d'ici, perte ou dommage sont pour vous : assurez la marchandise à partir de ce point.", "Desde aquí, la pérdida o el daño corren de su cuenta: asegure la mercancía desde este punto.", "Ab hier tragen Sie Verlust oder Beschädigung: versichern Sie die Ware ab diesem Punkt.", "从此处起，货物的灭失或损坏由您承担：请从此点起为货物投保。");
            // The seller tip swaps the direction word in every language: German "Ab hier" becomes
            // "Bis hierher", and Chinese 从此处起 becomes 到此处为止. The rest of the sentence stays
            // parallel.
            _t("lcRiskTipSeller", "Up to here, loss or damage is yours: insure the goods up to this point.", "Jusqu'ici, perte ou dommage sont pour vous : assurez la marchandise jusqu'à ce point.", "Hasta aquí, la pérdida o el daño corren de su cuenta: asegure la mercancía hasta este punto.", "Bis hierher tragen Sie Verlust oder Beschädigung: versichern Sie die Ware bis zu diesem Punkt.", "到此处为止，货物的灭失或损坏由您承担：请为货物投保至此点。");
            // The CIF and CIP tips differ only in the clause set they name, C or A. Each language
            // must keep that letter, since it is the only thing that tells the two apart.
            _t("lcRiskTipCIF_Buyer", "CIF: the seller must already insure the goods for you from this point, at minimum cover by default (Institute Cargo Clauses C) - check the policy before taking your own.", "CIF : le vendeur doit déjà assurer la marchandise pour vous à partir de ce point, en couverture minimale par défaut (clauses C) - vérifiez la police avant d'en souscrire une autre.", "CIF: el vendedor ya debe asegurar la mercancía para usted desde este punto, con cobertura mínima por defecto (cláusulas C) - revise la póliza antes de contratar otra.", "CIF: Der Verkäufer muss die Ware ab diesem Punkt bereits für Sie versichern, standardmäßig mit Mindestdeckung (Klauseln C) - prüfen Sie die Police, bevor Sie selbst versichern.", "CIF：卖方须已为您投保自此点起的货物保险，默认为最低险别（C 条款）- 自行投保前请先核对保单。");
            // The CIP buyer tip says "broad cover", while the CIF tip says "minimum cover". French
            // uses "étendue" and "minimale", and Chinese uses 一切险 and 最低险别. These words agree with
            // the A and C letters.
            _t("lcRiskTipCIP_Buyer", "CIP: the seller must already insure the goods for you from this point, with broad cover by default (Institute Cargo Clauses A) - check the policy before taking your own.", "CIP : le vendeur doit déjà assurer la marchandise pour vous à partir de ce point, en couverture étendue par défaut (clauses A) - vérifiez la police avant d'en souscrire une autre.", "CIP: el vendedor ya debe asegurar la mercancía para usted desde este punto, con cobertura amplia por defecto (cláusulas A) - revise la póliza antes de contratar otra.", "CIP: Der Verkäufer muss die Ware ab diesem Punkt bereits für Sie versichern, standardmäßig mit umfassender Deckung (Klauseln A) - prüfen Sie die Police, bevor Sie selbst versichern.", "CIP：卖方须已为您投保自此点起的货物保险，默认为一切险（A 条款）- 自行投保前请先核对保单。");
            // The seller versions say "you must also insure ... for the buyer", and the buyer
            // versions say "the seller must already insure ... for you". Both sides name the same
            // clause letter for the same term.
            _t("lcRiskTipCIF_Seller", "CIF: you must also insure the goods for the buyer from this point, at least at minimum cover (Institute Cargo Clauses C).", "CIF : vous devez aussi assurer la marchandise pour l'acheteur à partir de ce point, au moins en couverture minimale (clauses C).", "CIF: también debe asegurar la mercancía para el comprador desde este punto, al menos con cobertura mínima (cláusulas C).", "CIF: Sie müssen die Ware ab diesem Punkt auch für den Käufer versichern, mindestens mit Mindestdeckung (Klauseln C).", "CIF：您还须为买方投保自此点起的货物保险，至少为最低险别（C 条款）。");
            // Only the CIP seller text ends with "unless agreed otherwise". The CIF seller text
            // says "at least at minimum cover" instead, and each language keeps this difference
            // between the two.
            _t("lcRiskTipCIP_Seller", "CIP: you must also insure the goods for the buyer from this point, with broad cover (Institute Cargo Clauses A) unless agreed otherwise.", "CIP : vous devez aussi assurer la marchandise pour l'acheteur à partir de ce point, en couverture étendue (clauses A) sauf accord contraire.", "CIP: también debe asegurar la mercancía para el comprador desde este punto, con cobertura amplia (cláusulas A) salvo pacto en contrario.", "CIP: Sie müssen die Ware ab diesem Punkt auch für den Käufer versichern, mit umfassender Deckung (Klauseln A), sofern nicht anders vereinbart.", "CIP：您还须为买方投保自此点起的货物保险，默认为一切险（A 条款），另有约定的除外。");

            // The lcX_ keys name expense types, and the suffix is written in upper case with
            // underscores. The list follows the cost sequence from packing at the factory to
            // transport into the warehouse.
            _t("lcX_PACKAGING", "Packaging and marking", "Emballage et marquage", "Embalaje y marcado", "Verpackung und Markierung", "包装与标记");
            _t("lcX_CHECKING", "Checking / weighing / counting", "Contrôle / pesage / comptage", "Control / pesaje / conteo", "Prüfen / Wiegen / Zählen", "检验/称重/计数");
            _t("lcX_FACTORY_LOADING", "Loading at the factory", "Chargement à l'usine", "Carga en fábrica", "Verladen im Werk", "工厂装货");
            // PRECARRIAGE and ONCARRIAGE come before and after the main freight: factory to port,
            // then port to warehouse. Both labels say "port" in every language, even though the
            // stage keys have air and land variants.
            _t("lcX_PRECARRIAGE", "Factory to port transport", "Transport usine - port", "Transporte fábrica - puerto", "Transport Werk - Hafen", "工厂至港口运输");
            _t("lcX_EXPORT_CLEARANCE", "Export customs clearance", "Dédouanement export", "Despacho de exportación", "Ausfuhrabfertigung", "出口报关");
            // Spanish shortens "exportación" to "export." here and in
            // lcX_ORIGIN_TERMINAL_HANDLING. The period after it is part of the stored text.
            _t("lcX_EXPORT_SECURITY", "Export security filing", "Formalités de sûreté export", "Requisitos de seguridad export.", "Sicherheitsanmeldung Ausfuhr", "出口安全申报");
            // The two pre-shipment keys differ by the country that requires the check, export or
            // import. lcX_IMPORT_INSPECTION further down is a separate key for the check at import
            // itself.
            _t("lcX_PRESHIP_INSPECTION_EXPORT", "Inspection required by the export country", "Inspection exigée par le pays d'export", "Inspección exigida por el país exportador", "Vom Ausfuhrland verlangte Prüfung", "出口国要求的检验");
            _t("lcX_PRESHIP_INSPECTION_IMPORT", "Pre-shipment inspection for the import country", "Inspection avant expédition (pays d'import)", "Inspección previa (país importador)", "Vorversandkontrolle (Einfuhrland)", "进口国装运前检验");
            _t("lcX_ORIGIN_TERMINAL_HANDLING", "Export terminal handling", "Manutention terminal export", "Manipulación terminal export.", "Terminalgebühren Export", "出口码头操作费");
            // English names vessel or aircraft. French, Spanish and German say "on board" without
            // naming the vehicle, and Chinese names both as 装船/装机.
            _t("lcX_LOADING_ON_MAIN_CARRIAGE", "Loading on vessel / aircraft", "Chargement à bord", "Carga a bordo", "Verladen an Bord", "装船/装机");
            _t("lcX_DOCUMENTS", "Transport and commercial documents", "Documents de transport et commerciaux", "Documentos de transporte y comerciales", "Transport- und Handelsdokumente", "运输与商业单证");
            // All five texts name both the certificate of origin and the import documents. The key
            // suffix, ORIGIN_DOCUMENTS, names only the first of the two.
            _t("lcX_ORIGIN_DOCUMENTS", "Certificate of origin / import documents", "Certificat d'origine / documents d'import", "Certificado de origen / documentos import.", "Ursprungszeugnis / Einfuhrdokumente", "原产地证/进口单证");
            // Only the English text lists sea, air and road. The other languages shorten the label
            // in different ways, so the five texts are not word-for-word matches.
            _t("lcX_MAIN_FREIGHT", "Main freight (sea / air / road)", "Fret principal (mer / air / route)", "Flete principal", "Hauptfracht", "主运费");
            _t("lcX_CARRIER_SURCHARGES", "Fuel and carrier surcharges", "Surcharges carburant et transporteur", "Recargos de combustible y transportista", "Treibstoff- und Frachtzuschläge", "燃油及承运人附加费");
            // The lcW_ins warning below refers to this expense. It says that the customs value
            // (CIF) includes the insurance cost when none is entered here.
            _t("lcX_CARGO_INSURANCE", "Cargo insurance", "Assurance marchandises", "Seguro de la mercancía", "Transportversicherung", "货物保险");
            _t("lcX_TRANSIT_CLEARANCE", "Transit through a third country", "Transit par un pays tiers", "Tránsito por un tercer país", "Transit durch Drittland", "第三国过境");
            _t("lcX_DEST_TERMINAL_HANDLING", "Destination terminal handling", "Manutention terminal arrivée", "Manipulación terminal destino", "Terminalgebühren Ziel", "目的港码头操作费");
            _t("lcX_UNLOADING_AT_DESTINATION", "Unloading at destination", "Déchargement à destination", "Descarga en destino", "Entladen am Ziel", "目的地卸货");
            // German keeps Demurrage and Detention as loan words, and Chinese packs the three
            // items into 仓储/滞期/滞箱费. The three-part content must stay the same in every language.
            _t("lcX_DEST_STORAGE_DEMURRAGE", "Storage, demurrage and detention", "Magasinage, surestaries et détention", "Almacenaje, demora y detención", "Lagergeld, Demurrage, Detention", "仓储/滞期/滞箱费");
            // English names both the customs broker and the formalities, and Spanish and Chinese
            // also keep both parts. The key suffix, IMPORT_CLEARANCE, is narrower than the label.
            _t("lcX_IMPORT_CLEARANCE", "Customs broker / import formalities", "Transitaire / formalités d'import", "Agente de aduanas / trámites", "Zollagent / Einfuhrformalitäten", "报关行/进口手续");
            _t("lcX_IMPORT_INSPECTION", "Inspection at import", "Inspection à l'import", "Inspección en importación", "Prüfung bei der Einfuhr", "进口检验");
            // lcX_ONCARRIAGE is the last expense key, and its wording matches lcSt6, Local
            // transport, at the same point of the route.
            _t("lcX_ONCARRIAGE", "Port to warehouse transport", "Transport port - entrepôt", "Transporte puerto - almacén", "Transport Hafen - Lager", "港口至仓库运输");

            // These six keys label actions. lcFinal and lcReceive are the two steps that the later
            // texts lcErrFinalFirst, lcErrNotFinal, lcErrReceived and lcErrFamily speak about.
            _t("lcScenario", "Copy as scenario", "Copier en scénario", "Copiar como escenario", "Als Szenario kopieren", "复制为方案");
            _t("lcCompare", "Compare", "Comparer", "Comparar", "Vergleichen", "比较");
            _t("lcHistory", "History", "Historique", "Historial", "Verlauf", "历史");
            _t("lcFinal", "Mark as final", "Marquer définitif", "Marcar definitivo", "Als endgültig", "设为最终");
            _t("lcReceive", "Receive into stock", "Entrer en stock", "Dar entrada en stock", "Ins Lager buchen", "入库");
            // The quoted label in lcNoFxKey and lcFxOffline repeats these texts in every language,
            // for example 'Wechselkurse' and “汇率”. If this text changes, those quotes stop
            // matching unless they change too.
            _t("lcRates", "Exchange rates", "Taux de change", "Tipos de cambio", "Wechselkurse", "汇率");

            // Four languages keep the word Incoterm. Only Chinese translates it, as 贸易术语, and that
            // same word also appears inside lcE_table, lcE_term and lcB_place.
            _t("lcTermShort", "Incoterm", "Incoterm", "Incoterm", "Incoterm", "贸易术语");
            _t("lcPlace", "Named place", "Lieu convenu", "Lugar convenido", "Benannter Ort", "指定地点");
            _t("lcMode", "Transport", "Transport", "Transporte", "Transport", "运输方式");
            _t("lcRole", "I am", "Je suis", "Soy", "Ich bin", "我是");
            _t("lcBuyer", "the buyer (importer)", "l'acheteur (importateur)", "el comprador (importador)", "Käufer (Importeur)", "买方（进口商）");
            _t("lcSeller", "the seller (exporter)", "le vendeur (exportateur)", "el vendedor (exportador)", "Verkäufer (Exporteur)", "卖方（出口商）");
            // English uses the prepositions From and To, while the other four languages use nouns
            // such as Origine and Destination. The texts need not match word for word.
            _t("lcOrigin", "From", "Origine", "Origen", "Von", "起运");
            _t("lcDest", "To", "Destination", "Destino", "Nach", "目的");
            // The label names two currencies in one text, invoice and report. Only the Chinese
            // text adds the word for currency (币种).
            _t("lcCurrencies", "Invoice / report", "Facture / rapport", "Factura / informe", "Rechnung / Bericht", "发票/报表币种");
            _t("lcInvRate", "Invoice rate", "Taux facture", "Tipo factura", "Rechnungskurs", "发票汇率");
            // This key is the entry for a place kind that has not been chosen. Its text is a
            // question in brackets so that the user sees a choice is still needed.
            _t("lcPK_Unspecified", "(kind of place?)", "(type de lieu ?)", "(¿tipo de lugar?)", "(Art des Orts?)", "（地点类型？）");
            // The place kinds run from the seller's end to the buyer's end. OriginTerminal is the
            // only one with no lcRiskShort_ variant of its own.
            _t("lcPK_SellerPremises", "seller's premises", "locaux du vendeur", "local del vendedor", "beim Verkäufer", "卖方场所");
            _t("lcPK_OriginTerminal", "origin port / terminal", "port / terminal départ", "puerto / terminal origen", "Abgangshafen / -terminal", "起运港/站");
            _t("lcPK_DestTerminal", "destination port / terminal", "port / terminal arrivée", "puerto / terminal destino", "Zielhafen / -terminal", "目的港/站");
            _t("lcPK_BuyerPremises", "buyer's premises", "locaux de l'acheteur", "local del comprador", "beim Käufer", "买方场所");
            // The lcMode_ suffixes are Sea, Air, Road, Rail and Multimodal, while the stage
            // variants use Air, Land and Multi. Only Air is spelled the same in both sets.
            _t("lcMode_Sea", "Sea", "Maritime", "Marítimo", "See", "海运");
            _t("lcMode_Air", "Air", "Aérien", "Aéreo", "Luft", "空运");
            _t("lcMode_Road", "Road", "Routier", "Carretera", "Straße", "公路");
            _t("lcMode_Rail", "Rail", "Ferroviaire", "Ferrocarril", "Bahn", "铁路");
            // Multimodal is the same word in four languages; only the Chinese text, 多式联运, is
            // translated.
            _t("lcMode_Multimodal", "Multimodal", "Multimodal", "Multimodal", "Multimodal", "多式联运");

            // German calls a shipment "Sendung" here and in the later messages that name one, such
            // as lcErrReceived, lcErrFamily and lcErrNewer.
            _t("lcNewName", "New shipment", "Nouvel envoi", "Nuevo envío", "Neue Sendung", "新货运");
            // Like the status words below, this text is in lower case in every language that has
            // case.
            _t("lcNotSaved", "not saved", "non enregistré", "sin guardar", "nicht gespeichert", "未保存");
            // The key suffix is a lowercase status name, draft, final, received or unreadable. The
            // English text for draft is "estimate", so the display text does not match the suffix.
            _t("lcStatus_draft", "estimate", "estimation", "estimación", "Schätzung", "估算");
            // This is the status that the lcFinal command names. It shares the words définitif,
            // definitivo and endgültig with that command and with lcErrFinalFirst.
            _t("lcStatus_final", "final", "définitif", "definitivo", "endgültig", "最终");
            // English says only "received", while French adds "en stock" and German uses
            // "eingebucht". That is the same verb as in lcReceived and lcErrAlreadyReceived.
            _t("lcStatus_received", "received", "reçu en stock", "recibido", "eingebucht", "已入库");
            // Unlike draft, final and received, the unreadable status has no matching action among
            // the command keys above.
            _t("lcStatus_unreadable", "unreadable", "illisible", "ilegible", "unlesbar", "无法读取");

            // The French, German and Chinese texts of lcTabExp are the same words as lcColDesc
            // (Frais, Kosten, 费用), yet each header keeps its own key and its own copy.
            _t("lcTabExp", "Expenses", "Frais", "Gastos", "Kosten", "费用");
            _t("lcTabLines", "Products", "Articles", "Productos", "Artikel", "产品");
            _t("lcTabTax", "Customs & taxes", "Douane & taxes", "Aduana e impuestos", "Zoll & Steuern", "关税与税费");

            _t("lcAdd", "Add", "Ajouter", "Añadir", "Hinzufügen", "添加");
            // The three dots at the end are part of the text in every language. The wording of
            // lcCustomReason matches this action: an expense added by hand.
            _t("lcAddCustom", "Other expense...", "Autre frais...", "Otro gasto...", "Andere Kosten...", "其他费用...");
            _t("lcDelete", "Delete", "Supprimer", "Eliminar", "Löschen", "删除");
            _t("lcAttach", "Attach document", "Joindre un document", "Adjuntar documento", "Beleg anhängen", "附加文件");
            _t("lcAddLines", "Add products", "Ajouter des articles", "Añadir productos", "Artikel hinzufügen", "添加产品");
            _t("lcByMarkup", "Price by markup %", "Prix par coefficient %", "Precio por recargo %", "Preis per Aufschlag %", "按加成定价");
            // lcByMarkup and lcByMargin name two pricing rules. lcAskMarkup and lcAskMargin below
            // give their full wording.
            _t("lcByMargin", "Price by margin %", "Prix par marge %", "Precio por margen %", "Preis per Marge %", "按毛利率定价");

            _t("lcColDesc", "Expense", "Frais", "Gasto", "Kosten", "费用");
            // German "Zahlt" is a verb meaning "pays", where the other languages say "paid by".
            // The payer values themselves are the lcParty_ texts further down.
            _t("lcColPayer", "Paid by", "Payé par", "Pagado por", "Zahlt", "支付方");
            _t("lcColEst", "Estimate", "Estimation", "Estimación", "Schätzung", "估算");
            // Estimate and Actual form a pair. lcSumEstAct later names their difference in the
            // order actual, then estimate.
            _t("lcColAct", "Actual", "Réel", "Real", "Ist", "实际");
            _t("lcColCur", "Cur.", "Dev.", "Mon.", "Wäh.", "币种");
            _t("lcColRate", "Rate", "Taux", "Tipo", "Kurs", "汇率");
            _t("lcColInInv", "In invoice", "Dans facture", "En factura", "In Rechnung", "含于发票");
            _t("lcColAlloc", "Split by", "Répartir par", "Repartir por", "Verteilen nach", "分摊方式");
            // The header asks a yes-or-no question. French uses a space before the question mark
            // ("Compté ?"), as the other French questions in this method do.
            _t("lcColState", "Counted?", "Compté ?", "¿Contado?", "Gezählt?", "是否计入");
            // German uses Beleg here, the same word as in lcAttach ("Beleg anhängen") and in
            // lcReceived ("Beleg {1}").
            _t("lcColDoc", "Doc", "Doc", "Doc", "Beleg", "文件");

            _t("lcColUnitPrice", "Unit price", "Prix unitaire", "Precio unit.", "Stückpreis", "单价");
            // kg and m³ are the same in the four European languages, and Chinese spells them out
            // as 公斤 and 立方米. This m³ uses a superscript three, while lcImportTitle writes m3 with
            // a plain digit.
            _t("lcColKg", "kg", "kg", "kg", "kg", "公斤");
            _t("lcColCbm", "m³", "m³", "m³", "m³", "立方米");
            // The French and Spanish texts use their own abbreviations for the same six-digit
            // code, SH and SA.
            _t("lcColHs6", "HS 6", "SH 6", "SA 6", "HS 6", "HS6");
            _t("lcColNat", "National code", "Code national", "Código nacional", "Nationaler Code", "国家税号");
            // French writes duty as D.D, and the same abbreviation appears in lcColRateUsed,
            // lcTaxGeneric and lcB_duty. All of them would have to change together if it were
            // spelled out.
            _t("lcColDuty", "Duty %", "D.D %", "Arancel %", "Zoll %", "关税%");
            // lcHsDutyManual tells the user to tick OK: "cochez OK", "marque OK" and "OK anhaken",
            // and in Chinese 勾选确认, which reuses this 确认. The header and that sentence must keep
            // the same word.
            _t("lcColOk", "OK", "OK", "OK", "OK", "确认");
            _t("lcColPref", "Pref. %", "Préf. %", "Pref. %", "Präf. %", "优惠%");
            // The French text D.A.P.S is kept as an abbreviation in French only. The other
            // languages use a word meaning safeguard.
            _t("lcColDaps", "Safeguard %", "D.A.P.S %", "Salvaguardia %", "Schutzzoll %", "保障税%");
            // Each language uses its own VAT abbreviation (TVA, IVA, MwSt, 增值税), which recurs in
            // lcB_vat and lcDdpVat. The exception is German lcVatReg, which says Vorsteuer.
            _t("lcColVat", "VAT %", "TVA %", "IVA %", "MwSt %", "增值税%");
            // Unlike the duty, preference, safeguard and VAT headers, this header has no % sign
            // and is stated per unit in every language.
            _t("lcColSpec", "Specific tax / unit", "Taxe spécifique / u.", "Impuesto específico / u.", "Spez. Steuer / St.", "从量税/件");
            _t("lcColLanded", "Landed / unit", "Revient / u.", "Coste / u.", "Einstand / St.", "到岸单价");
            _t("lcColSell", "Selling price", "Prix de vente", "Precio de venta", "Verkaufspreis", "售价");
            // French calls the markup Coefficient, as lcByMarkup and lcAskMarkup do, while margin
            // stays Marge. The two words must not be swapped, since the headers name two different
            // ratios.
            _t("lcColMargin", "Margin", "Marge", "Margen", "Marge", "毛利率");
            _t("lcColMarkup", "Markup", "Coefficient", "Recargo", "Aufschlag", "加成率");
            _t("lcColProfit", "Profit / unit", "Bénéfice / u.", "Beneficio / u.", "Gewinn / St.", "单件利润");
            _t("lcColCustomsAmt", "Customs currency", "Monnaie douane", "Moneda aduana", "Zollwährung", "海关币种金额");
            _t("lcColTax", "Tax", "Taxe", "Impuesto", "Abgabe", "税种");
            _t("lcColRateUsed", "Duty rate", "Taux D.D", "Tipo arancel", "Zollsatz", "关税税率");
            // Customs currency and report currency are paired amount headers. Chinese adds 金额
            // (amount) to both, which the other languages leave out.
            _t("lcColRepAmt", "Report currency", "Monnaie rapport", "Moneda informe", "Berichtswährung", "报表币种金额");
            _t("lcColKind", "Kind", "Nature", "Tipo", "Art", "性质");
            _t("lcColCheck", "Check", "À vérifier", "Verificar", "Prüfen", "核实");
            _t("lcName", "Name", "Nom", "Nombre", "Name", "名称");

            // The third payer value means "to be confirmed". German uses "Zu klären" here, "zu
            // prüfen" in lcToConfirm, and "klären" again in lcB_confirm.
            _t("lcParty_Seller", "Seller", "Vendeur", "Vendedor", "Verkäufer", "卖方");
            _t("lcParty_Buyer", "Buyer", "Acheteur", "Comprador", "Käufer", "买方");
            _t("lcParty_Depends", "To confirm", "À confirmer", "A confirmar", "Zu klären", "待确认");
            // The lcAlloc_ keys are the choices under lcColAlloc, "Split by". Chinese puts 按
            // ("by") before Value, Weight, Volume and Quantity, but not before Manual or One
            // product.
            _t("lcAlloc_Value", "Value", "Valeur", "Valor", "Wert", "按价值");
            _t("lcAlloc_Weight", "Weight", "Poids", "Peso", "Gewicht", "按重量");
            _t("lcAlloc_Volume", "Volume", "Volume", "Volumen", "Volumen", "按体积");
            _t("lcAlloc_Quantity", "Quantity", "Quantité", "Cantidad", "Menge", "按数量");
            // Manual % goes with the lcColShare header "Share %" and with lcE_manual, which says
            // the shares must add up to 100 %.
            _t("lcAlloc_Manual", "Manual %", "Manuel %", "Manual %", "Manuell %", "手动%");
            // "One product" goes with lcE_direct, the message for an expense assigned to one
            // product but given no product.
            _t("lcAlloc_Direct", "One product", "Un article", "Un producto", "Ein Artikel", "单一产品");

            // The lcWhy_ suffixes are yours, other, confirm and invoice. Both texts that end in
            // "not added" tell the user the amount is left out of the total, and every translation
            // keeps that meaning.
            _t("lcWhy_yours", "your cost", "à votre charge", "a su cargo", "Ihre Kosten", "由您承担");
            // The other-party text also says where the cost sits: in that party's price. Chinese
            // puts that into the phrase 含于其价格, and the other languages keep it in brackets.
            _t("lcWhy_other", "other party (in their price): not added", "autre partie (dans son prix) : non ajouté", "la otra parte (en su precio): no se suma", "Gegenseite (im Preis): nicht addiert", "对方承担（含于其价格）：不计入");
            // Only this reason gives no verdict on the total, because who pays is still open.
            // lcB_confirm below is the matching item that has to be settled.
            _t("lcWhy_confirm", "who pays depends on the contract", "qui paie dépend du contrat", "quién paga depende del contrato", "Zahler hängt vom Vertrag ab", "由合同决定支付方");
            _t("lcWhy_invoice", "already in the supplier invoice: not added", "déjà dans la facture fournisseur : non ajouté", "ya incluido en la factura: no se suma", "schon in der Lieferantenrechnung: nicht addiert", "已含于供应商发票：不计入");

            // lcEstimated has the same five texts as lcStatus_draft, but under its own key, so
            // either one can change alone.
            _t("lcEstimated", "estimate", "estimation", "estimación", "Schätzung", "估算");
            // English says "by hand" and French and German say manual. lcAskOverride, lcB_override
            // and lcAskOverrides speak of the same kind of change.
            _t("lcOverride", "Changed by hand", "Modifié manuellement", "Cambiado a mano", "Manuell geändert", "手动更改");
            _t("lcCustomReason", "own expense added by hand", "frais ajouté manuellement", "gasto añadido a mano", "manuell hinzugefügte Kosten", "手动添加的费用");

            _t("lcPrefOrigin", "Preferential origin", "Origine préférentielle", "Origen preferencial", "Präferenzursprung", "优惠原产地");
            // English, French and Spanish give EUR.1 as an example of proof, while German and
            // Chinese leave it out. lcW_proof below is the warning for when no proof is in hand.
            _t("lcProof", "Proof of origin in hand (EUR.1...)", "Preuve d'origine en main (EUR.1...)", "Prueba de origen (EUR.1...)", "Ursprungsnachweis vorhanden", "已有原产地证明");
            _t("lcResale", "Goods for resale as-is", "Marchandise revendue en l'état", "Mercancía para reventa", "Ware zum Weiterverkauf", "原样转售货物");
            _t("lcVatReg", "VAT recoverable", "TVA récupérable", "IVA recuperable", "Vorsteuer abziehbar", "增值税可抵扣");
            // The Chinese label ends in 数, a count. That fits lcErrFiles below, which asks for a
            // whole number of 0 or more.
            _t("lcFiles", "Domiciliation files", "Dossiers de domiciliation", "Expedientes de domiciliación", "Domizilierungsakten", "外汇登记文件数");

            // The arrow shows the direction, from report currency to customs currency. Chinese
            // keeps only 海关汇率 and drops the direction.
            _t("lcCustRate", "Customs rate (report -> customs)", "Taux douane (rapport -> douane)", "Tipo aduana (informe -> aduana)", "Zollkurs (Bericht -> Zoll)", "海关汇率");
            // These five lower-case texts are single words or short phrases with no placeholder,
            // and nothing in this method combines them.
            _t("lcCv", "customs value", "valeur en douane", "valor en aduana", "Zollwert", "完税价格");
            _t("lcPref", "preferential", "préférentiel", "preferencial", "Präferenz", "优惠");
            _t("lcRecoverable", "recoverable", "récupérable", "recuperable", "erstattungsfähig", "可抵扣");
            _t("lcCost", "cost", "coût", "coste", "Kosten", "成本");
            _t("lcToConfirm", "to confirm", "à confirmer", "a confirmar", "zu prüfen", "待确认");
            // From here on, the numbered markers such as {0}, {1} and {2} are composite-format
            // placeholders. Every translation must keep each number that the English text uses.
            // Otherwise the value is dropped, or formatting fails with a number the caller does
            // not supply.
            _t("lcTaxProfile", "Taxes of {0} from the checked official texts.", "Taxes de {0} d'après les textes officiels vérifiés.", "Impuestos de {0} según textos oficiales verificados.", "Abgaben von {0} nach geprüften amtlichen Texten.", "{0} 的税费依据已核实的官方文本。");
            // This text goes with lcTaxProfile: that one names a country in {0}, and this one has
            // no placeholder. Spanish and German leave out "for this country", and French keeps
            // "D.D + TVA".
            _t("lcTaxGeneric", "No checked tax profile for this country yet: duty + VAT only, to confirm.", "Pas encore de profil fiscal vérifié pour ce pays : D.D + TVA seulement, à confirmer.", "Aún sin perfil fiscal verificado: solo arancel + IVA, a confirmar.", "Noch kein geprüftes Steuerprofil: nur Zoll + MwSt, zu prüfen.", "该国尚无核实的税费配置：仅关税+增值税，待确认。");

            // The Chinese text leaves out the spaces before the bracket and uses full-width
            // brackets. The placeholders {0} and {1} are still both present.
            _t("lcSumStatus", "Status: {0}   ({1})", "État : {0}   ({1})", "Estado: {0}   ({1})", "Status: {0}   ({1})", "状态：{0}（{1}）");
            // The lcSum lines run from the supplier invoice through your expenses, customs cost
            // and recoverable taxes, to the landed cost, the cash needed, actual versus estimate,
            // and profit.
            _t("lcSumInvoice", "Supplier invoice", "Facture fournisseur", "Factura proveedor", "Lieferantenrechnung", "供应商发票");
            _t("lcSumExpenses", "Your expenses", "Vos frais", "Sus gastos", "Ihre Kosten", "您的费用");
            _t("lcSumCustoms", "Customs (cost)", "Douane (coût)", "Aduana (coste)", "Zoll (Kosten)", "关税（成本）");
            // Recoverable taxes have their own line, apart from the customs cost. lcRecoverable
            // and lcCost above are the lower-case single words for the same split.
            _t("lcSumRecov", "Recoverable taxes", "Taxes récupérables", "Impuestos recuperables", "Erstattbare Steuern", "可抵扣税");
            // Only this summary line is written in capitals in each language that has case.
            // Spanish uses COSTE TOTAL here, while tabLanded says "Coste de importación".
            _t("lcSumLanded", "LANDED COST", "COÛT DE REVIENT", "COSTE TOTAL", "EINSTANDSKOSTEN", "到岸总成本");
            _t("lcSumCash", "Cash needed", "Trésorerie nécessaire", "Efectivo necesario", "Liquiditätsbedarf", "所需资金");
            _t("lcSumEstAct", "Actual vs estimate", "Réel vs estimation", "Real vs estimación", "Ist vs Schätzung", "实际与估算差");
            _t("lcSumProfit", "Expected profit", "Bénéfice prévu", "Beneficio previsto", "Erwarteter Gewinn", "预计利润");
            // {0} follows a colon in all five texts. With the value CIF, the English reads
            // "Customs value basis: CIF".
            _t("lcSumBasis", "Customs value basis: {0}", "Base de la valeur en douane : {0}", "Base del valor en aduana: {0}", "Zollwertbasis: {0}", "完税价格基础：{0}");
            // This is the counterpart of lcErrNotFinal. That text ends in a colon that introduces
            // what is still incomplete, while this one has no placeholder.
            _t("lcReadyFinal", "Complete: can be marked final.", "Complet : peut être marqué définitif.", "Completo: puede marcarse definitivo.", "Vollständig: kann endgültig werden.", "已完整：可设为最终。");

            // The key prefixes sort the messages. lcE_ marks errors, lcB_ marks items that must be
            // settled first, lcW_ marks warnings and lcN_ marks notes. The prefix is only part of
            // the key name, so this code does not enforce any meaning for it.
            _t("lcE_table", "Incoterms table not loaded: {0}", "Table Incoterms non chargée : {0}", "Tabla Incoterms no cargada: {0}", "Incoterms-Tabelle nicht geladen: {0}", "未加载贸易术语表：{0}");
            // In lcE_table, {0} comes after a colon, but here it comes straight after the words. A
            // value XYZ gives "unknown Incoterm XYZ" in English and "Incoterm desconocido XYZ" in
            // Spanish.
            _t("lcE_term", "unknown Incoterm {0}", "Incoterm inconnu {0}", "Incoterm desconocido {0}", "unbekannter Incoterm {0}", "未知贸易术语 {0}");
            // The placeholders appear in a different order in some languages. In Chinese the order
            // is {0}, then {2}, then {1}. The numbers, not their position, decide which value goes
            // where, so reordering them in a translation is allowed.
            _t("lcE_mode", "{0} is for sea and inland waterway only: use {1} for transport by {2}", "{0} est réservé au transport maritime et fluvial : utilisez {1} pour le transport {2}", "{0} es solo para transporte marítimo y fluvial: use {1} para {2}", "{0} gilt nur für See- und Binnenschifffahrt: {1} für {2} verwenden", "{0} 仅适用于海运和内河运输：{2} 请使用 {1}");
            // This text has no placeholder. lcErrNoLines further down says the same thing as an
            // instruction: "Add the products first."
            _t("lcE_nolines", "the shipment has no products", "l'envoi n'a aucun article", "el envío no tiene productos", "die Sendung hat keine Artikel", "货运没有产品");
            _t("lcB_place", "the named place of the Incoterm is missing", "le lieu convenu de l'Incoterm manque", "falta el lugar convenido del Incoterm", "der benannte Ort des Incoterms fehlt", "缺少贸易术语的指定地点");
            // Spanish and German leave out the list of three place kinds. English, French and
            // Chinese name seller's premises, terminal and buyer's premises.
            _t("lcW_placekind", "say what the named place is (seller's premises, terminal or buyer's premises): it decides where the risk passes", "précisez le type de lieu convenu (locaux du vendeur, terminal ou locaux de l'acheteur) : il détermine le transfert des risques", "indique el tipo de lugar convenido: determina dónde pasa el riesgo", "Art des benannten Orts angeben: sie bestimmt den Gefahrübergang", "请说明指定地点类型（卖方场所、站点或买方场所）：它决定风险转移点");
            _t("lcE_placefit", "the named place does not fit {0}: {1}", "le lieu convenu ne convient pas à {0} : {1}", "el lugar convenido no corresponde a {0}: {1}", "der benannte Ort passt nicht zu {0}: {1}", "指定地点与 {0} 不符：{1}");
            // With the values USD and EUR, the English reads "exchange rate USD -> EUR missing".
            // lcE_fxexp adds a third value after "for", and its Chinese text moves that value,
            // {2}, to the front.
            _t("lcE_fx", "exchange rate {0} -> {1} missing", "taux de change {0} -> {1} manquant", "falta el tipo de cambio {0} -> {1}", "Wechselkurs {0} -> {1} fehlt", "缺少汇率 {0} -> {1}");
            _t("lcE_fxexp", "exchange rate {0} -> {1} missing for {2}", "taux de change {0} -> {1} manquant pour {2}", "falta el tipo {0} -> {1} para {2}", "Wechselkurs {0} -> {1} fehlt für {2}", "{2} 缺少汇率 {0} -> {1}");
            // lcE_fxcust is an error, while lcB_custrate further down is an item to settle for the
            // customs rate of the declaration date. That later text also says the payment rate is
            // used meanwhile.
            _t("lcE_fxcust", "customs exchange rate {0} -> {1} missing", "taux de change douane {0} -> {1} manquant", "falta el tipo de aduana {0} -> {1}", "Zollkurs {0} -> {1} fehlt", "缺少海关汇率 {0} -> {1}");
            // By its wording, "above 0" also rejects zero, not only negative numbers. lcE_negline
            // further down also names negative quantities.
            _t("lcE_qty", "quantity must be above 0: {0}", "la quantité doit être supérieure à 0 : {0}", "la cantidad debe ser mayor que 0: {0}", "Menge muss größer als 0 sein: {0}", "数量必须大于0：{0}");
            // The price message names only negative values, so by its wording a price of 0 is not
            // covered, unlike a quantity of 0 under lcE_qty.
            _t("lcE_price", "negative price: {0}", "prix négatif : {0}", "precio negativo: {0}", "negativer Preis: {0}", "价格为负：{0}");
            // Only the English and French texts add the note that an adjustment may be negative.
            // The other three stop after the amount.
            _t("lcE_neg", "negative amount: {0} (only an adjustment may be negative)", "montant négatif : {0} (seul un ajustement peut être négatif)", "importe negativo: {0}", "negativer Betrag: {0}", "金额为负：{0}");
            // Spanish shortens this to "gasto asignado sin producto" and drops "to one product",
            // while the other four keep it.
            _t("lcE_direct", "expense assigned to one product without its product: {0}", "frais affecté à un article sans article : {0}", "gasto asignado sin producto: {0}", "einem Artikel zugeordnete Kosten ohne Artikel: {0}", "指定单一产品的费用缺少产品：{0}");
            // English reads "split {0} by {1}", while Chinese reads "by {1} split {0}". The
            // numbers stay the same across languages even though the word order differs.
            _t("lcE_alloc", "cannot split {0} by {1}: enter it for the products", "impossible de répartir {0} par {1} : saisissez-le pour les articles", "no se puede repartir {0} por {1}: indíquelo en los productos", "{0} kann nicht nach {1} verteilt werden: bei den Artikeln eingeben", "无法按{1}分摊 {0}：请填写产品的该数据");
            // The % sign is plain text, not a placeholder. By the stated rule, shares of 50, 30
            // and 20 add up to 100 and pass, while 50, 30 and 10 add up to 90 and do not.
            _t("lcE_manual", "manual shares must add up to 100 %", "les parts manuelles doivent faire 100 %", "las partes manuales deben sumar 100 %", "manuelle Anteile müssen 100 % ergeben", "手动分摊比例合计须为100%");
            _t("lcW_fxdate", "the invoice exchange rate has no date", "le taux de change de la facture n'a pas de date", "el tipo de la factura no tiene fecha", "der Rechnungskurs hat kein Datum", "发票汇率没有日期");
            // This item is about a payer change with no reason. lcAskOverride below asks for that
            // reason and marks it required in every language.
            _t("lcB_reason", "payer changed without a reason: {0}", "payeur modifié sans motif : {0}", "pagador cambiado sin motivo: {0}", "Zahler ohne Grund geändert: {0}", "未说明原因更改了支付方：{0}");
            _t("lcB_confirm", "confirm who pays: {0}", "confirmez qui paie : {0}", "confirme quién paga: {0}", "klären, wer zahlt: {0}", "确认由谁支付：{0}");
            // This item agrees with lcErrFinalFirst, whose English asks for all amounts to be real
            // before a shipment is marked final.
            _t("lcB_est", "estimated, not yet the real amount: {0}", "estimation, pas encore le montant réel : {0}", "estimación, aún no el importe real: {0}", "geschätzt, noch nicht der Ist-Betrag: {0}", "仍为估算，尚非实际金额：{0}");
            // This message takes two values, shown as {0} x {1}, and every language keeps both.
            _t("lcW_dup", "possible double entry: {0} x {1}", "double saisie possible : {0} x {1}", "posible doble entrada: {0} x {1}", "mögliche Doppelerfassung: {0} x {1}", "可能重复录入：{0} x {1}");
            _t("lcW_basis", "customs valuation basis of {0} assumed {1}: confirm", "base de la valeur en douane de {0} supposée {1} : à confirmer", "base de valoración de {0} supuesta {1}: confirmar", "Zollwertbasis von {0} als {1} angenommen: prüfen", "{0} 的完税价格基础假定为 {1}：请确认");
            // This message and lcB_freight both put a value just before "price". French writes it
            // after the noun ("prix {0}"), and German joins it with a hyphen ("{0}-Preis").
            _t("lcW_fobfreight", "FOB customs value: enter the freight included in the {0} price so it can be deducted", "valeur en douane FOB : saisissez le fret inclus dans le prix {0} pour le déduire", "valor FOB: indique el flete incluido en el precio {0} para deducirlo", "FOB-Zollwert: die im {0}-Preis enthaltene Fracht eingeben, um sie abzuziehen", "FOB完税价格：请录入 {0} 价格中包含的运费以便扣除");
            _t("lcB_freight", "the customs value needs the main freight (the {0} price does not include it)", "la valeur en douane a besoin du fret principal (le prix {0} ne l'inclut pas)", "el valor en aduana necesita el flete principal (el precio {0} no lo incluye)", "der Zollwert braucht die Hauptfracht (nicht im {0}-Preis)", "完税价格需要主运费（{0} 价格不含）");
            // French writes the customs value basis as CAF, the French form of CIF. Spanish,
            // German and Chinese keep CIF.
            _t("lcW_ins", "no cargo insurance entered: the customs value (CIF) includes the insurance cost", "aucune assurance saisie : la valeur en douane (CAF) inclut l'assurance", "sin seguro: el valor en aduana (CIF) incluye el seguro", "keine Versicherung erfasst: der Zollwert (CIF) enthält sie", "未录入保险：完税价格（CIF）包含保险费");
            // {0} opens the text in all five languages and is followed by a colon.
            _t("lcW_dterm", "{0}: the price may include costs after the border; enter them on the seller's side to deduct them from the customs value", "{0} : le prix peut inclure des frais après la frontière ; saisissez-les côté vendeur pour les déduire de la valeur en douane", "{0}: el precio puede incluir costes tras la frontera; indíquelos del lado del vendedor", "{0}: der Preis kann Kosten nach der Grenze enthalten; beim Verkäufer eingeben, um sie abzuziehen", "{0}：价格可能含入境后费用；请在卖方一侧录入以从完税价格中扣除");
            // This is the only lcB_ text that ends in a full stop. Its wording agrees with the
            // lcProfOk label: "Taxes and value basis of this country checked".
            _t("lcB_profile", "import taxes of {0} are not confirmed.", "les taxes à l'import de {0} ne sont pas confirmées.", "los impuestos de importación de {0} no están confirmados.", "Einfuhrabgaben von {0} nicht bestätigt.", "{0} 的进口税费未确认。");
            _t("lcW_proof", "preferential duty not applied: no proof of origin in hand", "droit préférentiel non appliqué : pas de preuve d'origine", "arancel preferencial no aplicado: sin prueba de origen", "Präferenzzoll nicht angewandt: kein Ursprungsnachweis", "未适用优惠税率：无原产地证明");
            _t("lcB_duty", "duty rate not confirmed: {0}", "taux de D.D non confirmé : {0}", "tipo de arancel no confirmado: {0}", "Zollsatz nicht bestätigt: {0}", "关税税率未确认：{0}");
            // Spanish ends with "indíquelo" and drops "per product", while the other four keep
            // that part.
            _t("lcB_vat", "VAT rate of {0} unknown: enter it per product", "taux de TVA de {0} inconnu : saisissez-le par article", "tipo de IVA de {0} desconocido: indíquelo", "MwSt-Satz von {0} unbekannt: je Artikel eingeben", "{0} 增值税率未知：请按产品录入");
            // The French terms TVA, DAPS and DGD, and the quoted French phrase, are kept
            // untranslated in the other languages. The Spanish and German texts are shorter and
            // leave out the quoted phrase.
            _t("lcN_PRCT", "base taken with TVA (the text says 'droits et taxes à l'importation', DAPS excluded); no DGD circular confirms it yet", "base prise avec la TVA (le texte dit « droits et taxes à l'importation », DAPS exclu) ; aucune circulaire DGD ne le confirme encore", "base tomada con TVA; ninguna circular de la DGD lo confirma aún", "Basis mit TVA angenommen; noch keine DGD-Note bestätigt das", "计税基础含TVA（条文为“进口关税和税费”，不含DAPS）；尚无DGD通知确认");
            // This note repeats the point of lcTaxGeneric as a request to confirm the country's
            // taxes.
            _t("lcN_generic", "Generic profile: confirm the taxes of this country.", "Profil générique : confirmez les taxes de ce pays.", "Perfil genérico: confirme los impuestos de este país.", "Generisches Profil: Abgaben dieses Landes prüfen.", "通用配置：请确认该国税费。");
            // In all five languages, {0} follows a colon and ends the text.
            _t("lcTaxOthers", "Not computed here: {0}", "Non calculé ici : {0}", "No calculado aquí: {0}", "Hier nicht berechnet: {0}", "此处未计算：{0}");

            // The three dots at the end are part of the text, as in lcAddCustom and lcCustRates.
            _t("lcPickLine", "National line...", "Ligne nationale...", "Línea nacional...", "Nationale Position...", "国家税号...");
            _t("lcColLineText", "Official description", "Libellé officiel", "Descripción oficial", "Amtliche Bezeichnung", "官方品名");
            _t("lcColUnit", "Unit", "Unité", "Unidad", "Einheit", "单位");
            // The doubled backslash in a regular C# string literal produces one backslash, so the
            // user sees the path data\kk-hs.pack.
            _t("lcHsMissing", "The HS data file (data\\kk-hs.pack) could not be read.", "Le fichier HS (data\\kk-hs.pack) est illisible.", "No se pudo leer el archivo HS (data\\kk-hs.pack).", "Die HS-Datei (data\\kk-hs.pack) ist nicht lesbar.", "无法读取HS数据文件（data\\kk-hs.pack）。");
            // English, French and Chinese give two reasons in brackets. Spanish and German drop
            // the brackets and keep only the instruction to enter the code and the duty by hand.
            _t("lcHsNoTariff", "No official tariff is available for {0} in the app (not licensed for business use yet, or not built): enter the national code and duty by hand.", "Aucun tarif officiel disponible pour {0} dans l'application (pas encore autorisé ou pas construit) : saisissez le code national et le droit à la main.", "No hay arancel oficial para {0} en la aplicación: introduzca el código y el arancel a mano.", "Für {0} ist kein amtlicher Tarif in der App: nationalen Code und Zoll manuell eingeben.", "应用中暂无 {0} 的官方税则（尚未获准或尚未建立）：请手动输入国家税号和关税。");
            // This message uses two values: {0} is placed after "HS", and {1} is placed before
            // "tariff".
            _t("lcHsNoLines", "No national line under HS {0} in the {1} tariff: check the HS code.", "Aucune ligne nationale sous le SH {0} dans le tarif {1} : vérifiez le code SH.", "Ninguna línea nacional bajo SA {0} en el arancel {1}: revise el código.", "Keine nationale Position unter HS {0} im Tarif {1}: HS-Code prüfen.", "{1} 税则中 HS {0} 下没有国家税号：请检查HS编码。");
            // Both prompts ask for six digits, which is the same code that the lcColHs6 header
            // names.
            _t("lcHsAskHs6", "HS code (6 digits):", "Code SH (6 chiffres) :", "Código SA (6 dígitos):", "HS-Code (6 Stellen):", "HS编码（6位）：");
            _t("lcHsAskLine", "HS code of this goods line (6 digits):", "Code SH de cette ligne de marchandises (6 chiffres) :", "Código SA de esta línea de mercancías (6 dígitos):", "HS-Code dieser Warenposition (6 Stellen):", "此货物行的HS编码（6位）：");
            // {0} holds the duty that is not a plain percentage. It sits in brackets in every
            // language, just before the instruction to enter the rate and tick OK.
            _t("lcHsDutyManual", "The duty of this line is not a simple percentage ({0}): enter the rate yourself and tick OK.", "Le droit de cette ligne n'est pas un simple pourcentage ({0}) : saisissez le taux et cochez OK.", "El arancel no es un porcentaje simple ({0}): introdúzcalo y marque OK.", "Der Zoll ist kein einfacher Prozentsatz ({0}): Satz eingeben und OK anhaken.", "该税号关税不是简单百分比（{0}）：请手动输入税率并勾选确认。");
            _t("lcHsPickNote", "Choose the line that describes the part exactly. The code, duty and source date come from the official tariff.", "Choisissez la ligne qui décrit exactement la pièce. Code, droit et date viennent du tarif officiel.", "Elija la línea que describe exactamente la pieza. Código, arancel y fecha del arancel oficial.", "Position wählen, die das Teil genau beschreibt. Code, Zoll und Datum aus dem amtlichen Tarif.", "请选择准确描述该零件的税号。税号、关税和日期来自官方税则。");
            // The suggested code ends with an instruction to check it, the same word the
            // lcColCheck header uses ("Check", "Verificar", "Prüfen").
            _t("lcHsSuggested", "HS code suggested from the part's category and name: check it", "Code SH suggéré d'après la catégorie et le nom de la pièce : à vérifier", "Código SA sugerido por la categoría y el nombre: verificar", "HS-Code aus Kategorie und Name vorgeschlagen: prüfen", "根据零件类别和名称建议的HS编码：请核实");

            // lcAskScenario and lcAskCustom end with a colon, as prompts for text. lcAskDelete is
            // a question about the item in {0}.
            _t("lcAskScenario", "Name of the scenario:", "Nom du scénario :", "Nombre del escenario:", "Name des Szenarios:", "方案名称：");
            _t("lcAskCustom", "Description of the expense:", "Description du frais :", "Descripción del gasto:", "Beschreibung der Kosten:", "费用说明：");
            // French puts a space before the question mark ("Supprimer {0} ?"), and Spanish opens
            // the question with ¿. Both marks are part of the texts.
            _t("lcAskDelete", "Delete {0}?", "Supprimer {0} ?", "¿Eliminar {0}?", "{0} löschen?", "删除 {0}？");
            // The text quotes two parties, {0} and {1}. The word "required" sits inside each
            // translation.
            _t("lcAskOverride", "The Incoterm gives this expense to: {0}. Why is it paid by {1} here? (required)", "L'Incoterm attribue ce frais à : {0}. Pourquoi est-il payé par {1} ici ? (obligatoire)", "El Incoterm asigna este gasto a: {0}. ¿Por qué lo paga {1}? (obligatorio)", "Laut Incoterm zahlt: {0}. Warum zahlt hier {1}? (Pflicht)", "按贸易术语此费用由 {0} 承担。为何此处由 {1} 支付？（必填）");
            _t("lcAskMarkup", "Markup % added to the landed cost:", "Coefficient % ajouté au coût de revient :", "Recargo % sobre el coste:", "Aufschlag % auf die Einstandskosten:", "在到岸成本上加成%：");
            // By the wording of these prompts, a 25 % markup on a landed cost of 100 gives 125. A
            // 20 % margin of the selling price also gives 125, since 100 / (1 - 0.20) = 125. The
            // translations must keep the two bases apart.
            _t("lcAskMargin", "Gross margin % of the selling price:", "Marge brute % du prix de vente :", "Margen bruto % del precio de venta:", "Bruttomarge % vom Verkaufspreis:", "售价毛利率%：");
            // In Chinese, {1} comes before {0}. The numbers still decide which value is shown
            // where.
            _t("lcAskReceive", "Receive the {0} products of {1} into stock at their landed unit cost?", "Entrer en stock les {0} articles de {1} à leur coût de revient unitaire ?", "¿Dar entrada en stock a los {0} productos de {1} a su coste unitario?", "{0} Artikel von {1} zum Einstandspreis einbuchen?", "按到岸单价将 {1} 的 {0} 个产品入库？");

            _t("lcErrNotFinal", "This shipment is not complete yet:", "Cet envoi n'est pas encore complet :", "Este envío aún no está completo:", "Diese Sendung ist noch nicht vollständig:", "该货运尚未完整：");
            // English, French and Chinese keep the condition in brackets (all amounts real, rates
            // confirmed). Spanish and German give only the instruction.
            _t("lcErrFinalFirst", "Mark the shipment as final first (all amounts real, all rates confirmed).", "Marquez d'abord l'envoi comme définitif (montants réels, taux confirmés).", "Marque primero el envío como definitivo.", "Sendung zuerst als endgültig markieren.", "请先将货运设为最终（金额与税率均已确认）。");
            _t("lcErrAlreadyReceived", "This shipment is already received into stock: it can no longer be changed.", "Cet envoi est déjà entré en stock : il ne peut plus être modifié.", "Este envío ya está en stock: no se puede modificar.", "Diese Sendung ist eingebucht und nicht mehr änderbar.", "该货运已入库，不能再修改。");
            // lcErrAlreadyReceived has no placeholder and speaks of "this shipment". This text
            // names a shipment in {0}, and lcErrFamily extends the same case to shipments of one
            // family.
            _t("lcErrReceived", "Shipment {0} is already received into stock.", "L'envoi {0} est déjà entré en stock.", "El envío {0} ya está en stock.", "Sendung {0} ist bereits eingebucht.", "货运 {0} 已入库。");
            // The bracket around {0} names the stock currency in every language.
            _t("lcErrStockCurrency", "The report currency must be the stock currency ({0}) to receive into stock.", "La monnaie du rapport doit être celle du stock ({0}) pour entrer en stock.", "La moneda del informe debe ser la del stock ({0}).", "Berichtswährung muss die Lagerwährung ({0}) sein.", "报表币种须为库存币种（{0}）才能入库。");
            _t("lcErrBuyerOnly", "Only an import (you are the buyer) can be received into stock.", "Seule une importation (vous êtes l'acheteur) peut entrer en stock.", "Solo una importación puede darse de entrada.", "Nur ein Import (Sie sind Käufer) kann eingebucht werden.", "仅进口（您为买方）可入库。");
            _t("lcErrNoLines", "Add the products first.", "Ajoutez d'abord les articles.", "Añada primero los productos.", "Zuerst Artikel hinzufügen.", "请先添加产品。");
            // {0} is a count and {1} is a document reference, in every language.
            _t("lcReceived", "{0} products received into stock (document {1}).", "{0} articles entrés en stock (document {1}).", "{0} productos en stock (documento {1}).", "{0} Artikel eingebucht (Beleg {1}).", "{0} 个产品已入库（单据 {1}）。");
            // The five texts match tabLanded, except that English, French and Spanish begin in
            // lower case.
            _t("lcLandedNote", "landed cost", "coût de revient", "coste de importación", "Einstandskosten", "到岸成本");
            _t("lcInStock", "in stock", "en stock", "en stock", "auf Lager", "有库存");

            // The title lists six fields in the same order in all five languages: reference,
            // quantity, unit price, weight, volume and name. Chinese uses full-width semicolons
            // (；).
            _t("lcImportTitle", "Products: reference ; quantity ; unit price ; weight kg ; volume m3 ; name", "Articles : référence ; quantité ; prix unitaire ; poids kg ; volume m3 ; désignation", "Productos: referencia ; cantidad ; precio ; peso kg ; volumen m3 ; nombre", "Artikel: Nummer ; Menge ; Preis ; Gewicht kg ; Volumen m3 ; Name", "产品：零件号；数量；单价；重量kg；体积m3；名称");
            // {0} counts the products added and {1} the lines that could not be read. Every
            // language ends the text with a colon.
            _t("lcImportDone", "{0} products added, {1} lines not readable:", "{0} articles ajoutés, {1} lignes illisibles :", "{0} productos añadidos, {1} líneas ilegibles:", "{0} Artikel hinzugefügt, {1} Zeilen unlesbar:", "已添加 {0} 个产品，{1} 行无法读取：");
            // {0} is a count of rates and {1} is the rate date.
            _t("lcRatesDone", "{0} rates updated (rates of {1}). Amounts already marked real keep their rate.", "{0} taux mis à jour (taux du {1}). Les montants réels gardent leur taux.", "{0} tipos actualizados ({1}). Los importes reales conservan su tipo.", "{0} Kurse aktualisiert ({1}). Ist-Beträge behalten ihren Kurs.", "已更新 {0} 个汇率（{1}）。已确认实际金额的汇率不变。");
            // lcFxFailed only suggests that the user may be offline, with a question mark, while
            // lcFxOffline further down states it as a fact.
            _t("lcFxFailed", "Exchange rates could not be fetched (offline?). Type the rates by hand.", "Taux de change non récupérés (hors ligne ?). Saisissez-les à la main.", "No se pudieron obtener los tipos (¿sin conexión?). Introdúzcalos a mano.", "Wechselkurse nicht abrufbar (offline?). Bitte manuell eingeben.", "无法获取汇率（离线？），请手动输入。");
            _t("lcNoFxKey", "No exchange-rate key set: click the '...' button next to 'Exchange rates'.", "Aucune clé de taux de change : cliquez sur '...' à côté de 'Taux de change'.", "Sin clave de tipos de cambio: pulse '...' junto a 'Tipos de cambio'.", "Kein Kurs-Schlüssel: auf '...' neben 'Wechselkurse' klicken.", "未设置汇率密钥：点击“汇率”旁的“...”。");
            _t("lcFxOffline", "No internet connection: the exchange rates cannot be updated. Connect to the internet and click 'Exchange rates' again, or type the rates by hand.", "Pas de connexion Internet : les taux de change ne peuvent pas être mis à jour. Connectez-vous à Internet et cliquez de nouveau sur « Taux de change », ou saisissez les taux à la main.", "Sin conexión a Internet: no se pueden actualizar los tipos de cambio. Conéctese a Internet y pulse de nuevo «Tipos de cambio», o introduzca los tipos a mano.", "Keine Internetverbindung: Die Wechselkurse können nicht aktualisiert werden. Mit dem Internet verbinden und erneut auf „Wechselkurse“ klicken oder die Kurse von Hand eingeben.", "没有网络连接，无法更新汇率。请连接互联网后再次点击“汇率”，或手动输入汇率。");
            // {0} sits in brackets in all five texts, just after the sentence that says the
            // service could not be used.
            _t("lcFxService", "The exchange-rate service could not be used ({0}). Try again later, or type the rates by hand.", "Le service des taux de change n'a pas pu être utilisé ({0}). Réessayez plus tard ou saisissez les taux à la main.", "No se pudo usar el servicio de tipos de cambio ({0}). Inténtelo más tarde o introduzca los tipos a mano.", "Der Wechselkursdienst war nicht nutzbar ({0}). Später erneut versuchen oder die Kurse von Hand eingeben.", "无法使用汇率服务（{0}）。请稍后重试，或手动输入汇率。");
            _t("lcFxCurrency", "The exchange-rate service does not know the currency {0}: type its rate by hand.", "Le service des taux de change ne connaît pas la monnaie {0} : saisissez son taux à la main.", "El servicio de tipos de cambio no conoce la moneda {0}: introduzca su tipo a mano.", "Der Wechselkursdienst kennt die Währung {0} nicht: Kurs von Hand eingeben.", "汇率服务不支持货币 {0}：请手动输入其汇率。");
            // This attribution names the exchange-rate service in all five languages. It also
            // states that the rates are market rates, not customs or bank rates, and every
            // translation must keep that meaning.
            _t("lcRatesBy", "Rates by Exchange Rate API (www.exchangerate-api.com): market rates of the day, not the customs or the bank rate.", "Taux fournis par Exchange Rate API (www.exchangerate-api.com) : taux du marché du jour, ni le taux de la douane ni celui de la banque.", "Tipos de Exchange Rate API (www.exchangerate-api.com): tipos de mercado del día, no el de aduana ni el del banco.", "Kurse von Exchange Rate API (www.exchangerate-api.com): Marktkurse des Tages, weder Zoll- noch Bankkurs.", "汇率由 Exchange Rate API（www.exchangerate-api.com）提供：为当日市场汇率，并非海关汇率或银行汇率。");
            // The prompt names where the key is kept, the inventory settings on this PC. Spanish
            // shortens this to "guardada en este PC".
            _t("lcFxKeyAsk", "exchangerate-api.com key (stored in the inventory settings on this PC):", "Clé exchangerate-api.com (gardée dans les paramètres du stock sur ce PC) :", "Clave de exchangerate-api.com (guardada en este PC):", "exchangerate-api.com-Schlüssel (in den Lagereinstellungen dieses PCs):", "exchangerate-api.com 密钥（保存在本机库存设置中）：");
            _t("lcB_custrate", "official customs rate {0} -> {1} of the declaration date missing (the payment rate is used meanwhile)", "taux douane officiel {0} -> {1} du jour de la déclaration manquant (le taux de paiement est utilisé en attendant)", "falta el tipo oficial de aduana {0} -> {1} de la fecha de declaración (se usa el tipo de pago)", "amtlicher Zollkurs {0} -> {1} des Anmeldetags fehlt (vorläufig Zahlungskurs)", "缺少申报日官方海关汇率 {0} -> {1}（暂用付款汇率）");
            // The quoted word 'checked' refers to the lcCustOk box, "Checked against the
            // declaration". In every language the quote is a shortened form of that label.
            _t("lcB_customs", "import taxes not checked against the customs declaration: enter the declared amounts or tick 'checked'", "taxes d'import non vérifiées sur la déclaration : saisissez les montants déclarés ou cochez « vérifié »", "impuestos no verificados con la declaración: indique los importes declarados o marque «verificado»", "Einfuhrabgaben nicht mit der Zollanmeldung geprüft: angemeldete Beträge eingeben oder 'geprüft' anhaken", "进口税费未与报关单核对：请录入申报金额或勾选“已核对”");
            // Here {0} is a count and {1} is the list of items. The hint to enter 0 appears in
            // every language.
            _t("lcB_empty", "{0} expenses of yours have no amount (enter 0 when not used): {1}", "{0} frais à votre charge sans montant (saisissez 0 si non utilisé) : {1}", "{0} gastos a su cargo sin importe (ponga 0 si no se usan): {1}", "{0} Ihrer Kosten ohne Betrag (0 eingeben, wenn nicht genutzt): {1}", "{0} 项由您承担的费用没有金额（未发生请填0）：{1}");
            // lcAskOverrides below is the question about these same hand-made choices after a
            // change of Incoterm or role.
            _t("lcB_override", "payer chosen by hand under another Incoterm or role: choose it again: {0}", "payeur choisi à la main sous un autre Incoterm ou rôle : à refaire : {0}", "pagador elegido a mano con otro Incoterm o rol: elíjalo de nuevo: {0}", "Zahler unter anderem Incoterm oder Rolle manuell gewählt: neu wählen: {0}", "支付方是在其他贸易术语或角色下手动选择的：请重新选择：{0}");
            // This item goes with the lcColUnitCost header, "Own unit cost", in every language.
            _t("lcB_unitcost", "your own unit cost is missing: {0}", "votre coût unitaire propre manque : {0}", "falta su coste unitario propio: {0}", "eigene Stückkosten fehlen: {0}", "缺少您的自有单位成本：{0}");
            // This text lists four kinds of value that cannot be negative in one sentence. lcE_qty
            // separately asks for a quantity above 0.
            _t("lcE_negline", "negative quantity, rate, weight or share: {0}", "quantité, taux, poids ou part négatif : {0}", "cantidad, tipo, peso o parte negativa: {0}", "negative Menge, Satz, Gewicht oder Anteil: {0}", "数量、税率、重量或比例为负：{0}");
            _t("lcColUnitCost", "Own unit cost", "Coût unitaire propre", "Coste unit. propio", "Eigene Stückkosten", "自有单位成本");
            _t("lcColShare", "Share %", "Part %", "Parte %", "Anteil %", "分摊%");
            // The four per-unit headers name the goods, freight, customs and other costs. German
            // shortens the last one to "Sonstiges".
            _t("lcColGoodsU", "Goods / unit", "Marchandise / u.", "Mercancía / u.", "Ware / St.", "货值/件");
            _t("lcColFreightU", "Freight / unit", "Fret / u.", "Flete / u.", "Fracht / St.", "运费/件");
            _t("lcColTaxU", "Customs / unit", "Douane / u.", "Aduana / u.", "Zoll / St.", "关税/件");
            _t("lcColOtherU", "Other costs / unit", "Autres frais / u.", "Otros costes / u.", "Sonstiges / St.", "其他费用/件");
            _t("lcColSellExp", "Selling cost / unit", "Frais de vente / u.", "Gasto de venta / u.", "Vertriebskosten / St.", "销售费用/件");
            // By the wording of lcSumNet, net profit is profit after selling costs. For example, a
            // profit of 25 per unit with a selling cost of 5 per unit gives a net profit of 20.
            _t("lcColNet", "Net profit / unit", "Bénéfice net / u.", "Beneficio neto / u.", "Nettogewinn / St.", "单件净利润");
            _t("lcColDate", "Date", "Date", "Fecha", "Datum", "日期");
            _t("lcColComputed", "Computed", "Calculé", "Calculado", "Berechnet", "计算值");
            // Computed and Declared form a pair. lcActualsTitle says that leaving a declared
            // amount blank keeps the computed one.
            _t("lcColDeclared", "Declared", "Déclaré", "Declarado", "Angemeldet", "申报值");
            // This short button text goes with lcB_empty, which states the same rule in full:
            // enter 0 when an expense is not used.
            _t("lcZeroUnused", "Unused = 0", "Non utilisés = 0", "No usados = 0", "Ungenutzt = 0", "未用=0");
            // This question matches the lcZeroUnused button. {0} is the number of expenses that
            // will be set to 0.
            _t("lcAskZero", "Set the {0} empty expenses of yours to 0 (not used on this shipment)?", "Mettre à 0 les {0} frais vides à votre charge (non utilisés pour cet envoi) ?", "¿Poner a 0 los {0} gastos vacíos a su cargo (no usados en este envío)?", "Die {0} leeren Kosten auf 0 setzen (in dieser Sendung nicht genutzt)?", "将您承担的 {0} 项空费用设为0（本次未发生）？");
            // The three dots at the end are part of the text. lcCustRatesTitle below is the longer
            // heading for the same rates.
            _t("lcCustRates", "Customs rates...", "Taux douane...", "Tipos de aduana...", "Zollkurse...", "海关汇率...");
            // {0} here is a single currency, which follows "= ?" in every language.
            _t("lcCustRatesTitle", "Official customs rates of the declaration date: 1 unit of each currency = ? {0}", "Taux douane officiels du jour de la déclaration : 1 unité de chaque monnaie = ? {0}", "Tipos oficiales de aduana de la fecha de declaración: 1 unidad = ? {0}", "Amtliche Zollkurse des Anmeldetags: 1 Einheit = ? {0}", "申报日官方海关汇率：每种货币1单位 = ? {0}");
            _t("lcActuals", "Declared amounts", "Montants déclarés", "Importes declarados", "Angemeldete Beträge", "申报金额");
            // {0} sits in brackets after the customs receipt in every language. The second
            // sentence says a blank entry keeps the computed amount.
            _t("lcActualsTitle", "Amounts on the customs receipt ({0}). Leave blank to keep the computed amount.", "Montants de la quittance douane ({0}). Laissez vide pour garder le montant calculé.", "Importes del recibo de aduana ({0}). Deje vacío para usar el calculado.", "Beträge laut Zollquittung ({0}). Leer lassen = berechneter Betrag.", "海关收据金额（{0}）。留空则使用计算金额。");
            _t("lcCustOk", "Checked against the declaration", "Vérifié sur la déclaration", "Verificado con la declaración", "Mit der Anmeldung geprüft", "已与报关单核对");
            _t("lcProfOk", "Taxes and value basis of this country checked", "Taxes et base de valeur de ce pays vérifiées", "Impuestos y base de valor de este país verificados", "Abgaben und Wertbasis dieses Landes geprüft", "已核实该国税费与计税基础");
            _t("lcSellerReg", "Seller recovers the destination VAT", "Le vendeur récupère la TVA du pays d'arrivée", "El vendedor recupera el IVA de destino", "Verkäufer zieht die Einfuhr-MwSt ab", "卖方可抵扣目的国增值税");
            // The bracket names the buyer as the one who pays the VAT, and Chinese says the same
            // in 买方缴纳增值税.
            _t("lcDdpVat", "DDP, VAT unpaid (the buyer pays the VAT)", "DDP, TVA non payée (l'acheteur paie la TVA)", "DDP, IVA no pagado (lo paga el comprador)", "DDP, MwSt unverzollt (Käufer zahlt MwSt)", "DDP不含增值税（买方缴纳增值税）");
            _t("lcAskSave", "Save the changes to {0}?", "Enregistrer les modifications de {0} ?", "¿Guardar los cambios de {0}?", "Änderungen an {0} speichern?", "保存对 {0} 的修改？");
            // Each text contains \r\n, so the answer hint goes on a second line. "No" must stay
            // the word for the negative answer in each language.
            _t("lcAskOverrides", "{0} payer choice(s) were made by hand under the previous Incoterm or role. Keep them?\r\n(No = back to the Incoterms table)", "{0} choix de payeur ont été faits à la main sous l'Incoterm ou le rôle précédent. Les garder ?\r\n(Non = retour à la table Incoterms)", "{0} elecciones de pagador se hicieron a mano con el Incoterm o rol anterior. ¿Conservarlas?\r\n(No = volver a la tabla Incoterms)", "{0} Zahlerwahl(en) wurden unter dem vorherigen Incoterm oder der Rolle manuell getroffen. Behalten?\r\n(Nein = zurück zur Incoterms-Tabelle)", "{0} 项支付方是在之前的贸易术语或角色下手动选择的。保留吗？\r\n（否 = 恢复贸易术语表）");
            // The quoted 'New' is translated as « Nouveau », 'Neu' and “新建”. No key in this method
            // holds that word on its own.
            _t("lcErrFamily", "Shipment {0} of the same family (original or scenario) is already received into stock. Create a new order with 'New'.", "L'envoi {0} de la même famille (original ou scénario) est déjà entré en stock. Créez une nouvelle commande avec « Nouveau ».", "El envío {0} de la misma familia (original o escenario) ya está en stock. Cree un pedido nuevo con «Nuevo».", "Sendung {0} derselben Familie (Original oder Szenario) ist bereits eingebucht. Neue Bestellung mit 'Neu' anlegen.", "同一组（原始或方案）中的货运 {0} 已入库。请用“新建”创建新订单。");
            // This text and lcErrReceivedNotSaved below tell the user what not to do next. A
            // translation that softens them changes the instruction.
            _t("lcErrNewer", "This shipment was saved by a newer version of the program: it can be viewed here but not saved.", "Cet envoi a été enregistré par une version plus récente du programme : consultable ici mais pas enregistrable.", "Este envío se guardó con una versión más reciente: se puede ver pero no guardar.", "Diese Sendung stammt aus einer neueren Programmversion: hier nur ansehen, nicht speichern.", "该货运由较新版本保存：此处只能查看，不能保存。");
            // {0} in brackets gives the cause. Spanish and German drop "save it later", while
            // French and Chinese keep it.
            _t("lcErrReceivedNotSaved", "The products are received into stock, but the shipment file could not be updated ({0}). Do not receive it again: save it later.", "Les articles sont entrés en stock, mais le fichier de l'envoi n'a pas pu être mis à jour ({0}). Ne pas le recevoir à nouveau : enregistrez-le plus tard.", "Los productos están en stock pero el archivo del envío no se pudo actualizar ({0}). No lo reciba de nuevo.", "Artikel eingebucht, aber die Sendungsdatei konnte nicht aktualisiert werden ({0}). Nicht erneut einbuchen.", "产品已入库，但货运文件未能更新（{0}）。请勿重复入库，稍后再保存。");
            // The bracket lists three kinds of rate that are kept: typed by hand, real amounts,
            // and customs rates. lcRatesDone states only the real-amount case.
            _t("lcRatesKept", "Kept (typed by hand, real amounts, customs rates): {0}", "Gardés (saisis à la main, montants réels, taux douane) : {0}", "Conservados (a mano, importes reales, tipos de aduana): {0}", "Behalten (manuell, Ist-Beträge, Zollkurse): {0}", "保留（手动输入、实际金额、海关汇率）：{0}");
            _t("lcErrRate", "Not a valid exchange rate: {0}", "Taux de change non valable : {0}", "Tipo de cambio no válido: {0}", "Kein gültiger Wechselkurs: {0}", "无效汇率：{0}");
            // The example currency codes are the same in every language, because codes do not
            // change from one language to another.
            _t("lcErrCurrency", "Unknown currency: {0}. Type its 3-letter code (USD, EUR, DZD, MXN...) or its name, or pick it from the list.", "Monnaie inconnue : {0}. Saisissez son code à 3 lettres (USD, EUR, DZD, MXN...) ou son nom, ou choisissez-la dans la liste.", "Moneda desconocida: {0}. Escriba su código de 3 letras (USD, EUR, DZD, MXN...) o su nombre, o elíjala en la lista.", "Unbekannte Währung: {0}. Den 3-stelligen Code (USD, EUR, DZD, MXN...) oder den Namen eingeben oder aus der Liste wählen.", "未知货币：{0}。请输入3个字母的货币代码（USD、EUR、DZD、MXN…）或货币名称，或从列表中选择。");
            // The English text puts {0} in straight double quotes, which are escaped inside the C#
            // literal. The other languages use their own quotation marks.
            _t("lcErrCurrencyMany", "Several currencies match \"{0}\": {1}. Type the 3-letter code or pick it from the list.", "Plusieurs monnaies correspondent à « {0} » : {1}. Saisissez le code à 3 lettres ou choisissez-le dans la liste.", "Varias monedas coinciden con «{0}»: {1}. Escriba el código de 3 letras o elíjalo en la lista.", "Mehrere Währungen passen zu „{0}“: {1}. Den 3-stelligen Code eingeben oder aus der Liste wählen.", "有多种货币与“{0}”匹配：{1}。请输入3个字母的代码或从列表中选择。");
            // Both currency tips show two values, the second in brackets. This one also states the
            // rule: destination currency when importing, origin currency when exporting.
            _t("lcRepCurTip", "Reporting currency {0} ({1}): set automatically to the currency of your country (the destination when you import, the origin when you export). Type a code or a currency name, or pick one, to change it.", "Monnaie du rapport {0} ({1}) : choisie automatiquement selon votre pays (la destination si vous importez, l'origine si vous exportez). Saisissez un code ou un nom de monnaie, ou choisissez-en une, pour la changer.", "Moneda del informe {0} ({1}): se elige automáticamente según su país (el destino si importa, el origen si exporta). Escriba un código o un nombre de moneda, o elija una, para cambiarla.", "Berichtswährung {0} ({1}): automatisch die Währung Ihres Landes (Zielland beim Import, Ursprungsland beim Export). Zum Ändern einen Code oder Währungsnamen eingeben oder aus der Liste wählen.", "报表币种 {0}（{1}）：按您所在国家自动选择（进口时为目的国，出口时为起运国）。可输入货币代码或名称，或从列表中选择以更改。");
            _t("lcInvCurTip", "Supplier invoice currency {0} ({1}). Type a code or a currency name, or pick one.", "Monnaie de la facture fournisseur {0} ({1}). Saisissez un code ou un nom de monnaie, ou choisissez-en une.", "Moneda de la factura del proveedor {0} ({1}). Escriba un código o un nombre de moneda, o elija una.", "Währung der Lieferantenrechnung {0} ({1}). Code oder Währungsnamen eingeben oder aus der Liste wählen.", "供应商发票币种 {0}（{1}）。可输入货币代码或名称，或从列表中选择。");
            // {0} is the value the user typed. A whole number of 0 or more is the rule stated in
            // every language.
            _t("lcErrFiles", "Number of domiciliation files: a whole number, 0 or more: {0}", "Nombre de dossiers de domiciliation : nombre entier, 0 ou plus : {0}", "Número de expedientes: entero, 0 o más: {0}", "Anzahl Domizilierungsakten: ganze Zahl ab 0: {0}", "外汇登记文件数须为0或正整数：{0}");
            // The text matches the start of lcWhy_other. German (Gegenseite) and Chinese (对方承担)
            // use the same words in both.
            _t("lcTaxOther", "other party", "autre partie", "otra parte", "Gegenseite", "对方承担");
            // This is the lower-case form of the lcColDeclared header in each language that has
            // case.
            _t("lcDeclared", "declared", "déclaré", "declarado", "angemeldet", "申报");
            _t("lcSumNet", "Net profit (after selling costs)", "Bénéfice net (après frais de vente)", "Beneficio neto (tras gastos de venta)", "Nettogewinn (nach Vertriebskosten)", "净利润（扣除销售费用）");
            // {0} is a date and {1} is a source, in every language. The English wording reads
            // naturally only when {0} is a date.
            _t("lcRateTip", "rate of {0}, source: {1}", "taux du {0}, source : {1}", "tipo del {0}, fuente: {1}", "Kurs vom {0}, Quelle: {1}", "{0} 的汇率，来源：{1}");
        }
    }
}
