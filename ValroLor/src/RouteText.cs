/*
 * Holds the route dialog's wording in five UI languages and returns the entry for the current one.
 * Each key maps to a five-element array, and every array lists its languages in the same order:
 * English, French, Spanish, German, Chinese. T passes that array and the current language L.Cur to
 * AdditionalUiLanguages.Select. NamedLabel turns an Incoterms rule id into the key of its
 * named-place caption and resolves that key through T. The caption therefore depends on both the
 * rule and the language in force at the moment of the call.
 */
using System.Collections.Generic;

namespace ValroLor
{
    // Translations for Incoterms 2020 route wording.
    public static class RouteText
    {
        /// <summary>
        /// Every array has exactly five entries in the shared language order. A new key needs all
        /// five, in that order, so its positions line up with every other key. Keys are matched by
        /// the dictionary's default comparer, which is ordinal and case-sensitive, so "Route" does
        /// not find "route".
        /// </summary>
        static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]> {
            {"choose", new[] {"Choose…", "Choisir…", "Elegir…", "Wählen…", "选择…"}},
            {"route", new[] {"Route details", "Détails du trajet", "Detalles de ruta", "Routendetails", "路线详情"}},
            {"dispatch", new[] {"Dispatch", "Expédition", "Expedición", "Versand", "发货地点"}},
            {"loading", new[] {"Loading", "Chargement", "Carga", "Verladung", "装货地点"}},
            {"discharge", new[] {"Discharge", "Déchargement", "Descarga", "Entladung", "卸货地点"}},
            {"customs", new[] {"Customs clearance", "Dédouanement", "Despacho aduanero", "Zollabfertigung", "清关地点"}},
            {"delivery", new[] {"Final delivery", "Livraison finale", "Entrega final", "Endlieferung", "最终交货地点"}},
            {"country", new[] {"Country", "Pays", "País", "Land", "国家"}},
            {"clear", new[] {"Clear", "Effacer", "Borrar", "Leeren", "清除"}},
            {"save", new[] {"Apply", "Appliquer", "Aplicar", "Anwenden", "应用"}},
            {"cancel", new[] {"Cancel", "Annuler", "Cancelar", "Abbrechen", "取消"}},
            {"close", new[] {"Close", "Fermer", "Cerrar", "Schließen", "关闭"}},
            {"edition", new[] {"Edition", "Édition", "Edición", "Ausgabe", "版本"}},
            {"routeHint", new[] {"Each location has its own country. Discharge, customs and final delivery may be in different countries. Manual locations remain unverified.",
                "Chaque lieu a son propre pays. Déchargement, douane et livraison finale peuvent être dans des pays différents. Les lieux saisis restent à vérifier.",
                "Cada lugar tiene su propio país. Descarga, aduana y entrega final pueden estar en países diferentes. Los lugares manuales requieren verificación.",
                "Jeder Ort hat ein eigenes Land. Entladung, Zoll und Endlieferung können in verschiedenen Ländern liegen. Manuelle Orte bleiben ungeprüft.",
                "每个地点都有自己的国家。卸货、清关及最终交货可以位于不同国家。手工输入的地点仍待核实。"}},
            {"legend", new[] {"Costs: green yours · grey other party · amber to confirm. Risk: red flag.",
                "Frais : vert pour vous · gris autre partie · jaune à confirmer. Risques : drapeau rouge.",
                "Costes: verde propios · gris otra parte · ámbar por confirmar. Riesgo: bandera roja.",
                "Kosten: grün eigene · grau Gegenpartei · gelb bestätigen. Risiko: rote Flagge.",
                "费用：绿色为我方 · 灰色为对方 · 黄色待确认。风险：红旗。"}},
            {"dispatchMismatch", new[] {"Dispatch country changed: reselect the saved location.", "Pays d'expédition modifié : resélectionnez le lieu enregistré.", "Cambió el país de expedición: vuelva a elegir el lugar guardado.", "Versandland geändert: gespeicherten Ort neu auswählen.", "发货国家已更改：请重新选择保存的地点。"}},
            {"deliveryMismatch", new[] {"Final-delivery country changed: reselect the saved location.", "Pays de livraison modifié : resélectionnez le lieu enregistré.", "Cambió el país de entrega: vuelva a elegir el lugar guardado.", "Lieferland geändert: gespeicherten Ort neu auswählen.", "最终交货国家已更改：请重新选择保存的地点。"}},
            {"dispatchUnverified", new[] {"Dispatch location: country/identity not verified; choose a reference record.", "Lieu d'expédition : pays/identité non vérifiés ; choisissez une référence.", "Expedición: país/identidad sin verificar; elija una referencia.", "Versandort: Land/Identität ungeprüft; Referenz auswählen.", "发货地点：国家及身份未核实；请选择参考记录。"}},
            {"deliveryUnverified", new[] {"Final-delivery location: country/identity not verified; choose a reference record.", "Lieu de livraison : pays/identité non vérifiés ; choisissez une référence.", "Entrega final: país/identidad sin verificar; elija una referencia.", "Lieferort: Land/Identität ungeprüft; Referenz auswählen.", "最终交货地点：国家及身份未核实；请选择参考记录。"}},
            {"dischargeMismatch", new[] {"Discharge port differs from its selected country: reselect the port or its country.", "Le port de déchargement ne correspond pas au pays choisi : revoyez le port ou son pays.", "El puerto de descarga no corresponde al país elegido: revise el puerto o el país.", "Löschhafen passt nicht zum gewählten Land: Hafen oder Land neu auswählen.", "卸货港与所选国家不一致：请重新选择港口或国家。"}},
            {"editionUnsupported", new[] {"This Incoterms edition is not supported by the current 2020 rules.", "Cette édition des Incoterms n'est pas prise en charge par les règles 2020 actuelles.", "Esta edición de Incoterms no está cubierta por las reglas 2020 actuales.", "Diese Incoterms-Ausgabe wird von den aktuellen Regeln 2020 nicht unterstützt.", "当前2020规则不支持此Incoterms版本。"}},
            {"loadingNamed", new[] {"Named port of loading", "Port de chargement convenu", "Puerto de carga convenido", "Benannter Verladehafen", "指定装货港"}},
            {"destinationNamed", new[] {"Named port of destination", "Port de destination convenu", "Puerto de destino convenido", "Benannter Bestimmungshafen", "指定目的港"}},
            {"originNamed", new[] {"Named place of delivery at origin", "Lieu de livraison au départ", "Lugar de entrega en origen", "Benannter Lieferort am Ursprung", "指定起运交货地点"}},
            {"carriageNamed", new[] {"Named place of destination", "Lieu de destination convenu", "Lugar de destino convenido", "Benannter Bestimmungsort", "指定目的地"}},
            {"deliveryNamed", new[] {"Named place of delivery", "Lieu de livraison convenu", "Lugar de entrega convenido", "Benannter Lieferort", "指定交货地点"}},
            {"fcaAdvice", new[] {"FOB container shipment: consider FCA when the carrier receives goods at a terminal before loading. Keep the agreed contract term.",
                "Conteneur sous FOB : envisagez FCA si le transporteur reçoit les marchandises au terminal avant chargement. Conservez le terme convenu au contrat.",
                "Contenedor FOB: considere FCA si el transportista recibe la mercancía en terminal antes de cargar. Mantenga el término contractual acordado.",
                "FOB-Container: FCA erwägen, wenn der Frachtführer die Ware vor Verladung am Terminal übernimmt. Vereinbarte Vertragsklausel beibehalten.",
                "FOB集装箱运输：如承运人在装船前于码头接收货物，可考虑FCA。请保留合同约定条款。"}},
            {"kindInvalid", new[] {"Choose a type of place permitted by the selected Incoterm.", "Choisissez un type de lieu autorisé par l'Incoterm sélectionné.", "Elija un tipo de lugar permitido por el Incoterm elegido.", "Einen für die gewählte Incoterm zulässigen Ortstyp auswählen.", "请选择所选Incoterm允许的地点类型。"}},
            {"countryMismatch", new[] {"Saved place belongs to a different country; select it again or keep it for review.", "Le lieu enregistré appartient à un autre pays ; resélectionnez-le ou gardez-le pour vérification.", "El lugar guardado pertenece a otro país; vuelva a elegirlo o consérvelo para revisión.", "Gespeicherter Ort liegt in einem anderen Land; neu auswählen oder zur Prüfung behalten.", "保存地点属于另一个国家；请重新选择或保留以便核查。"}}
        };
        /// <summary>
        /// An unknown key comes back unchanged, so a misspelt key appears as raw text in the UI
        /// rather than raising an error. A null key, however, throws from TryGetValue.
        /// </summary>
        public static string T(string key)
        {
            // L.Cur is read on every call and nothing is cached, so the returned text follows a
            // language change right away.
            string[] v; return Texts.TryGetValue(key, out v) ? AdditionalUiLanguages.Select(v, L.Cur) : key;
        }
        /// <summary>
        /// Maps a rule to the caption for the place it names. FOB and FAS name a port of loading,
        /// CFR and CIF a port of destination, EXW and FCA a place at origin, and CPT and CIP a
        /// place of destination.
        /// </summary>
        public static string NamedLabel(string term)
        {
            // The comparisons are exact and case-sensitive. Anything not listed falls through to
            // "deliveryNamed": DAP, DPU, DDP, a lower-case id such as "fob", an empty string or
            // null. Example: "CIF" fails the FOB/FAS test and passes the CFR/CIF test, giving
            // "destinationNamed". T renders that in English as "Named port of destination".
            return T(term == "FOB" || term == "FAS" ? "loadingNamed" : term == "CFR" || term == "CIF" ? "destinationNamed"
                : term == "EXW" || term == "FCA" ? "originNamed" : term == "CPT" || term == "CIP" ? "carriageNamed" : "deliveryNamed");
        }
    }
}
