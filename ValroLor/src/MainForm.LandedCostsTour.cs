/*
 * Supplies the guided-tour text for the landed-costs part of the main form. One method hands a
 * tour builder an entry for each control, pairing the control field with the same hint in English,
 * French, Spanish, German and Chinese. The method keeps no state of its own: it reads the form's
 * control fields and passes them, with their text, to a builder that the caller creates and owns.
 * Entries are passed tab by tab: first the three tab pages, then the expense tab's controls, then
 * the product-line tab's, then the tax tab's.
 */
using System.Windows.Forms;

namespace ValroLor
{
    partial class MainForm
    {
        /// <summary>
        /// Makes only Add calls on t and returns nothing. Calling it twice on the same builder
        /// passes every control twice, and the builder decides what happens then. Each call's
        /// strings follow a fixed language order: English, French, Spanish, German, Chinese. All
        /// five are plain strings, so a swapped pair would show the wrong language with no compile
        /// error.
        /// </summary>
        private void DescribeLandedCostsTour(ModuleTourBuilder t)
        {
            // The three tab entries come before any control inside them. This one introduces the
            // expense tab, whose controls follow from lcAddType down to lcExp.
            t.Add(lcTabExp, "Review expenses for the selected journey stage, including responsibility, estimates, actuals and supporting documents.",
                "Vérifiez les frais de l'étape choisie : responsabilités, estimations, réels et justificatifs.",
                "Revise gastos de la etapa: responsabilidad, estimados, reales y documentos.",
                "Kosten der gewählten Etappe mit Verantwortung, Schätzung, Istbeträgen und Belegen prüfen.",
                "复核所选运输阶段的费用，包括承担方、估算、实际金额及证明文件。");
            // Product-line tab, whose controls run from lcAddLines to lcLines further down. The
            // allocation and profitability results named here are the columns that the lcLines
            // text later calls read-only.
            t.Add(lcTabLines, "Review shipment products, allocate expenses and inspect landed unit costs and selling profitability.",
                "Vérifiez les produits, répartissez les frais et examinez coût unitaire rendu et rentabilité.",
                "Revise productos, reparta gastos y examine coste unitario puesto y rentabilidad.",
                "Sendungsprodukte prüfen, Kosten umlegen und Einstandskosten sowie Verkaufsrentabilität ansehen.",
                "复核货运产品、分摊费用并查看到岸单位成本和销售盈利。");
            // Tax tab, whose controls start at lcPrefOrigin and run to the end of the method,
            // ending with lcTaxNote.
            t.Add(lcTabTax, "Inspect the customs and tax estimate, its input confirmations and the country profile's coverage.",
                "Examinez l'estimation douanière et fiscale, ses validations et la couverture du profil pays.",
                "Examine estimación aduanera y fiscal, confirmaciones y cobertura del perfil del país.",
                "Zoll- und Steuerschätzung, Eingabebestätigungen und Länderprofilabdeckung prüfen.",
                "检查海关与税费估算、输入确认及国家规则的覆盖范围。");
            // lcAddType and lcAddStd work as a pair. The expense type is picked here and only
            // added by the next button, so the texts describe choosing and adding as two separate
            // steps.
            t.Add(lcAddType, "Choose the standard expense type to add to the currently selected journey stage.",
                "Choisissez le type de frais standard à ajouter à l'étape sélectionnée.",
                "Elija el gasto estándar para añadir a la etapa actual.",
                "Standardkostenart für die gewählte Etappe auswählen.", "选择要添加到当前运输阶段的标准费用类型。");
            // A newly added standard expense still needs its amount and responsibility checked.
            // These are the same payer and estimate fields described for lcExp.
            t.Add(lcAddStd, "Add the selected standard expense to this stage, then review its amount and responsibility.",
                "Ajoutez le frais standard choisi puis vérifiez montant et responsabilité.",
                "Añada el gasto estándar elegido y revise importe y responsabilidad.",
                "Gewählte Standardkosten hinzufügen und Betrag sowie Verantwortung prüfen.", "添加所选标准费用后，核对金额及承担方。");
            // The custom entry covers anything outside the standard list, which is why its text
            // asks for a description instead of a type.
            t.Add(lcAddCustom, "Add an expense not covered by the standard list and describe what it represents.",
                "Ajoutez un frais absent de la liste standard et décrivez sa nature.",
                "Añada un gasto fuera de la lista estándar y describa su naturaleza.",
                "Nicht gelistete Kosten ergänzen und ihre Bedeutung beschreiben.", "添加标准列表中没有的费用并说明其用途。");
            // Deletion depends on editing being allowed. The lcDelLine text states the same
            // condition, so a locked estimate keeps both its expenses and its product lines.
            t.Add(lcDelExp, "Remove the selected expense from this estimate when editing is permitted.",
                "Retirez le frais sélectionné de l'estimation si la modification est autorisée.",
                "Quite el gasto seleccionado si se permite editar la estimación.",
                "Gewählte Kosten aus der Schätzung entfernen, sofern Bearbeitung erlaubt ist.", "允许编辑时，从本估算中移除所选费用。");
            // Files attached here are the ones that the document cell described for lcExp opens.
            t.Add(lcAttach, "Attach supporting documents to the selected expense for later review.",
                "Joignez des justificatifs au frais sélectionné pour vérification ultérieure.",
                "Adjunte justificantes al gasto seleccionado para revisión posterior.",
                "Belege an die gewählten Kosten zur späteren Prüfung anhängen.", "为所选费用附加证明文件，以供后续复核。");
            // Zero is a deliberate statement that no charge applies, not a default for an empty
            // amount. lcExpenseReviewB treats unknown and zero as distinct states.
            t.Add(lcZero, "Explicitly mark unused expenses as zero only after checking that no charge applies.",
                "Marquez explicitement les frais inutilisés à zéro après vérification de l'absence de charge.",
                "Marque gastos no usados a cero solo tras verificar que no hay cargo.",
                "Unbenutzte Kosten erst nach Prüfung ausdrücklich auf null setzen.", "确认不适用任何费用后，才将未使用费用明确设为零。");
            // The four states named here are unknown, zero, included in the invoice and charged
            // separately. Telling them apart is what the detailed review adds beyond the plain
            // expense grid.
            t.Add(lcExpenseReviewB, "Open detailed expense decisions to distinguish unknown, zero, included and separate charges, valuation and payment.",
                "Ouvrez les décisions détaillées : inconnu, zéro, inclus ou séparé, valeur et paiement.",
                "Abra decisiones detalladas: desconocido, cero, incluido o separado, valoración y pago.",
                "Kostenentscheidungen zu unbekannten, null, enthaltenen oder separaten Beträgen, Bewertung und Zahlung öffnen.",
                "打开费用详细决定，区分未知、零、已包含及另付费用，并复核估价和付款。");
            // This is the longest expense hint because the grid carries most of the editable
            // fields. "Currency/rate" means each expense row can carry its own currency and
            // conversion rate. The last sentence warns users that clicking the document cell opens
            // a file instead of editing text.
            t.Add(lcExp, "Edit this stage's expense rows: payer, estimate, actual, currency/rate, invoice inclusion, allocation and notes. The document cell opens its attachment.",
                "Modifiez payeur, estimation, réel, devise/taux, inclusion facture, répartition et notes. La cellule document ouvre la pièce jointe.",
                "Edite pagador, estimado, real, moneda/cambio, inclusión en factura, reparto y notas. La celda documento abre el adjunto.",
                "Zahler, Schätzung, Istbetrag, Währung/Kurs, Rechnungseinbeziehung, Umlage und Notizen bearbeiten. Dokumentzelle öffnet den Anhang.",
                "编辑本阶段费用行的承担方、估算、实际金额、币种/汇率、发票包含情况、分摊和备注；文件单元格可打开附件。");
            // Adding and importing are two sources for the same product grid. This button picks
            // existing inventory or catalog records, while lcImportLines brings in invoice or list
            // rows.
            t.Add(lcAddLines, "Choose products from the available inventory/catalog records to add shipment lines.",
                "Choisissez des produits du stock ou catalogue pour ajouter des lignes d'envoi.",
                "Elija productos de existencias o catálogo para añadir líneas al envío.",
                "Produkte aus Bestand oder Katalog für Sendungszeilen auswählen.", "从可用库存或目录记录中选择产品以添加货运行。");
            // Imported lines arrive for review, so they should be checked in lcLines like any
            // manually added line.
            t.Add(lcImportLines, "Open product import to bring invoice or list lines into this shipment for review.",
                "Ouvrez l'import de produits pour intégrer des lignes de facture ou de liste à vérifier.",
                "Abra importación para traer líneas de factura o lista y revisarlas.",
                "Produktimport öffnen und Rechnungs- oder Listenzeilen zur Prüfung übernehmen.", "打开产品导入，将发票或清单行导入本货运以供复核。");
            // Only the selected lines are removed, under the same editing condition as lcDelExp.
            t.Add(lcDelLine, "Remove selected product lines from the shipment estimate when editing is allowed.",
                "Retirez les lignes produit sélectionnées si l'édition est autorisée.",
                "Quite las líneas seleccionadas si se permite editar.",
                "Gewählte Produktzeilen bei erlaubter Bearbeitung aus der Schätzung entfernen.", "允许编辑时，从货运估算中移除所选产品行。");
            // Markup and margin differ only in their percentage base, which the two hints state
            // outright. For example, a cost of 80 with a 25% markup gives a price of 80 + 0.25 ×
            // 80 = 100.
            t.Add(lcMarkupB, "Set selected selling prices using a markup on cost. Markup uses cost as the percentage base.",
                "Fixez les prix sélectionnés avec une majoration sur coût. Le pourcentage est basé sur le coût.",
                "Fije precios seleccionados con recargo sobre coste. El porcentaje usa el coste como base.",
                "Verkaufspreise über Kostenaufschlag festlegen. Prozentbasis sind die Kosten.", "按成本加成设置所选售价，加成百分比以成本为基数。");
            // With selling price as the base, a price of 100 over a cost of 80 is a 20% margin,
            // since (100 − 80) / 100 = 0.20. Working the other way, a 20% target margin on a cost
            // of 80 gives 80 / (1 − 0.20) = 100. Swapping the two texts would lead users to expect
            // the wrong price.
            t.Add(lcMarginB, "Set selected selling prices using a target margin. Margin uses selling price as the percentage base.",
                "Fixez les prix sélectionnés avec une marge cible. Le pourcentage est basé sur le prix de vente.",
                "Fije precios con margen objetivo. El porcentaje usa el precio de venta como base.",
                "Verkaufspreise über Zielmarge festlegen. Prozentbasis ist der Verkaufspreis.", "按目标毛利率设置所选售价，毛利率百分比以售价为基数。");
            // The copy is meant for pasting into a spreadsheet, so the text refers to the whole
            // product grid rather than a single cell.
            t.Add(lcCopyLines, "Copy the product grid for pasting into a spreadsheet.",
                "Copiez le tableau produits pour le coller dans un tableur.",
                "Copie la tabla de productos para pegarla en una hoja de cálculo.",
                "Produktraster zum Einfügen in eine Tabellenkalkulation kopieren.", "复制产品表格以粘贴到电子表格中。");
            // Acts on the selected product's national tariff line. That national code is the one
            // the lcLines text lists beside the HS code.
            t.Add(lcPickLine, "Open tariff classification selection for the selected product's national tariff line.",
                "Ouvrez le choix du classement tarifaire national du produit sélectionné.",
                "Abra la clasificación arancelaria nacional del producto seleccionado.",
                "Auswahl der nationalen Tarifposition des gewählten Produkts öffnen.", "打开所选产品的国家税则分类选择。");
            // Allocation by quantity, weight or volume needs a clear unit basis for each product.
            // This review makes those bases explicit before the allocation shares in lcLines are
            // relied on.
            t.Add(lcProductReviewB, "Open product-unit and packaging review so quantity, weight and volume allocations have explicit bases.",
                "Vérifiez unités et emballages pour donner une base explicite aux répartitions par quantité, poids et volume.",
                "Revise unidades y embalajes para bases explícitas de reparto por cantidad, peso y volumen.",
                "Produkteinheiten und Verpackung für eindeutige Mengen-, Gewichts- und Volumenbasen prüfen.",
                "打开产品单位和包装复核，为按数量、重量和体积分摊明确依据。");
            // Separates input columns from calculated ones. Landed cost, margin, markup and profit
            // are results, so to change them users must edit inputs such as prices, quantity or
            // allocation share.
            t.Add(lcLines, "Review quantity, invoice and cost prices, weight, volume, allocation share, HS/national codes and tax confirmations. Calculated landed cost, margin, markup and profit columns are read-only.",
                "Vérifiez quantité, prix, poids, volume, part de répartition, codes SH/nationaux et validations fiscales. Coût rendu, marge et bénéfice calculés sont en lecture seule.",
                "Revise cantidad, precios, peso, volumen, reparto, códigos SA/nacionales y confirmaciones fiscales. Coste puesto, margen, recargo y beneficio calculados son de solo lectura.",
                "Menge, Preise, Gewicht, Volumen, Umlageanteil, HS-/Nationalcodes und Steuerbestätigungen prüfen. Berechnete Einstandskosten, Marge, Aufschlag und Gewinn sind schreibgeschützt.",
                "核对数量、发票及成本价格、重量、体积、分摊比例、HS/国家税号和税费确认；计算出的到岸成本、毛利率、加成及利润列只读。");
            // The origin recorded here applies to the whole estimate. Per-product origin evidence
            // is kept in the separate Customs evidence area.
            t.Add(lcPrefOrigin, "Record the preferential origin used by this estimate. Reviewed product-specific origin evidence is managed in Customs evidence.",
                "Indiquez l'origine préférentielle de l'estimation. Les preuves par produit sont dans Justificatifs douaniers.",
                "Indique el origen preferencial. Las pruebas por producto se gestionan en Pruebas aduaneras.",
                "Präferenzursprung der Schätzung erfassen. Produktspezifische Nachweise unter Zollnachweise verwalten.",
                "记录本估算使用的优惠原产地；按产品审核的原产地证据在海关证据中管理。");
            // Keeps the proof flag apart from the origin chosen in lcPrefOrigin. Ticking the box
            // records that proof exists; it does not establish eligibility for preferential duty.
            t.Add(lcProof, "Record whether origin proof is available. A checkbox alone cannot establish eligibility for preferential duty.",
                "Indiquez si une preuve d'origine existe. Une case seule n'établit pas le droit à la préférence.",
                "Indique si hay prueba de origen. Una casilla no demuestra elegibilidad preferencial.",
                "Vorhandenen Ursprungsnachweis markieren. Ein Haken allein begründet keine Zollpräferenz.",
                "记录是否具备原产地证明，单独勾选并不能确立优惠关税资格。");
            // The resale flag matters only where the selected tax profile uses that condition, and
            // the text says so rather than asking every user.
            t.Add(lcResale, "State whether the goods are for resale where the selected tax profile uses this condition.",
                "Précisez si les biens sont destinés à la revente lorsque le profil fiscal l'utilise.",
                "Indique si los bienes son para reventa cuando lo usa el perfil fiscal.",
                "Wiederverkaufszweck angeben, sofern das Steuerprofil diese Bedingung verwendet.", "当所选税务规则使用此条件时，说明货物是否用于转售。");
            // This status feeds the estimate's assumptions about recovering VAT. That is why the
            // text also asks users to confirm the recovery rules instead of treating the result as
            // settled.
            t.Add(lcVatReg, "Record your VAT-registration status used in the estimate's recovery assumptions; confirm the applicable recovery rules.",
                "Indiquez votre immatriculation TVA utilisée pour la récupération estimée ; vérifiez les règles applicables.",
                "Indique su registro de IVA para los supuestos de recuperación; confirme las reglas aplicables.",
                "Eigene MwSt.-Registrierung für Erstattungsannahmen erfassen und geltende Regeln prüfen.", "记录估算回收税款假设使用的增值税登记状态，并确认适用回收规则。");
            // Concerns the seller's registration in the destination country, as opposed to the
            // user's own registration recorded in lcVatReg.
            t.Add(lcSellerReg, "Record whether the seller is registered in the destination country for the relevant tax treatment.",
                "Indiquez si le vendeur est immatriculé dans le pays de destination pour le traitement fiscal concerné.",
                "Indique si el vendedor está registrado en el destino para el tratamiento fiscal relevante.",
                "Registrierung des Verkäufers im Zielland für die jeweilige Steuerbehandlung erfassen.", "记录卖方是否在目的国登记，以确定相关税务处理。");
            // Relevant only when VAT stays unpaid by the seller under an agreed DDP exception. The
            // text sends users to the contract and tax treatment because the form alone cannot
            // confirm the arrangement.
            t.Add(lcDdpVat, "Record the agreed DDP VAT exception when VAT remains unpaid by the seller; check the contract and tax treatment.",
                "Indiquez l'exception TVA DDP convenue si elle reste non payée par le vendeur ; vérifiez contrat et fiscalité.",
                "Indique la excepción de IVA DDP acordada si no lo paga el vendedor; revise contrato y fiscalidad.",
                "Vereinbarte DDP-MwSt.-Ausnahme erfassen, falls der Verkäufer sie nicht bezahlt; Vertrag und Steuerbehandlung prüfen.",
                "如卖方未支付增值税，记录约定的DDP增值税例外，并核对合同及税务处理。");
            // This is a count of files, not an amount. It matters only when the selected profile
            // charges per file.
            t.Add(lcFiles, "Enter the number of domiciliation files when the selected tax profile charges a per-file amount.",
                "Indiquez le nombre de dossiers de domiciliation si le profil facture un montant par dossier.",
                "Indique el número de expedientes de domiciliación si el perfil aplica cargos por expediente.",
                "Anzahl der Domizilierungsakten bei aktenbezogenen Gebühren des Steuerprofils angeben.", "所选税务规则按单收取费用时，输入银行备案文件数量。");
            // Two exchange rates are kept apart here: the invoice reporting rate and the customs
            // rate. The customs rate is to be checked against customs evidence.
            t.Add(lcCustRate, "Review the customs exchange rate separately from the invoice reporting rate; use the applicable customs evidence.",
                "Vérifiez le taux douanier séparément du taux de présentation de facture, avec ses justificatifs applicables.",
                "Revise el cambio aduanero separado del cambio de informe de factura, con pruebas aplicables.",
                "Zollwechselkurs getrennt vom Rechnungskurs anhand anwendbarer Zollnachweise prüfen.", "将海关汇率与发票报告汇率分别核对，并使用适用海关证据。");
            // This button opens editing of the estimate's customs rates. lcCustRate above is the
            // customs exchange rate.
            t.Add(lcCustRatesB, "Open customs-rate editing for the estimate and record the applicable rates.",
                "Ouvrez les taux douaniers pour enregistrer ceux applicables à l'estimation.",
                "Abra la edición de tipos aduaneros aplicables a la estimación.",
                "Zollsatzbearbeitung für die Schätzung öffnen und anwendbare Sätze erfassen.", "打开本估算的海关税率编辑，并记录适用税率。");
            // Declared amounts come from customs documents and are compared with calculated ones.
            // lcTax shows a calculated or declared amount for each tax step.
            t.Add(lcActualsB, "Open declared tax amounts to compare documented customs charges with calculated amounts.",
                "Ouvrez les montants déclarés pour comparer les charges douanières documentées aux calculs.",
                "Abra importes declarados para comparar cargos documentados con los calculados.",
                "Angemeldete Steuerbeträge öffnen und belegte Zollabgaben mit Berechnungen vergleichen.", "打开申报税额，将有文件支持的海关费用与计算金额比较。");
            // lcCustOk and lcProfOk are the two confirmations, and both texts require review
            // first. They are the input confirmations mentioned in the tax tab's hint.
            t.Add(lcCustOk, "Confirm customs inputs only after reviewing the relevant classifications, rates and evidence.",
                "Confirmez les données douanières après vérification des classements, taux et justificatifs.",
                "Confirme datos aduaneros tras revisar clasificaciones, tipos y pruebas.",
                "Zolleingaben erst nach Prüfung von Klassifizierungen, Sätzen und Nachweisen bestätigen.", "复核相关分类、税率和证据后，再确认海关输入。");
            // This confirmation covers the country profile and its limits, the same coverage that
            // lcTaxNote explains.
            t.Add(lcProfOk, "Confirm that the selected country tax profile and its limits have been reviewed for this shipment.",
                "Confirmez avoir vérifié le profil fiscal du pays et ses limites pour cet envoi.",
                "Confirme que revisó el perfil fiscal del país y sus límites para este envío.",
                "Bestätigen, dass Ländersteuerprofil und dessen Grenzen für diese Sendung geprüft wurden.", "确认已针对本货运复核所选国家税务规则及其适用限制。");
            // For each tax step the grid shows base, rate, amount and recovery treatment. The
            // amount may be either calculated or declared, which links back to lcActualsB.
            t.Add(lcTax, "Inspect each tax step's base, rate, calculated/declared amount and recovery treatment. The accompanying note explains coverage limits.",
                "Vérifiez assiette, taux, montant calculé ou déclaré et récupération de chaque taxe. La note précise les limites.",
                "Revise base, tipo, importe calculado/declarado y recuperación de cada impuesto. La nota explica límites.",
                "Bemessungsgrundlage, Satz, berechneten/angemeldeten Betrag und Erstattung jeder Steuer prüfen. Der Hinweis erklärt Abdeckungsgrenzen.",
                "检查各税费步骤的税基、税率、计算/申报金额及可回收处理，旁边说明会列出覆盖限制。");
            // Final Add call of the method. It points users to the profile's coverage limits
            // before they rely on the tax figures above.
            t.Add(lcTaxNote, "Read country-profile coverage and limitations before relying on the tax estimate.",
                "Lisez couverture et limites du profil pays avant d'utiliser l'estimation fiscale.",
                "Lea cobertura y límites del perfil de país antes de usar la estimación fiscal.",
                "Abdeckung und Grenzen des Länderprofils vor Verwendung der Steuerschätzung lesen.", "依赖税费估算前，请阅读国家规则的覆盖范围及限制。");
        }
    }
}
