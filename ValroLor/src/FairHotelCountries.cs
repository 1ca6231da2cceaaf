/*
 * Builds, caches and searches per-language lists of countries, each a two-letter code with a
 * display name. ForLanguage filters the codes from CompanyCountries once, fills in names from the
 * embedded tables through LocalizedNames (English, index 0, keeps the CompanyCountry names), sorts
 * them by the language's culture and stores the result under a lock. Name and Resolve read those
 * cached lists: Name turns a code into the name for L.Cur, and Resolve turns typed text into a
 * code. The language index is shared by Cultures, the table array in LocalizedNames and the cache
 * keys, so those three must stay in the same order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValroLor
{
    // Localised display names for the countries the site offers, in the six non-English languages.
    internal static class FairHotelCountries
    {
        /// <summary>
        /// Holds one sorted list per clamped language index (0 to 6), filled lazily by ForLanguage
        /// and only touched inside lock (cache). Callers get the cached List instance itself, so
        /// changing a returned list would change what every later caller sees.
        /// </summary>
        private static readonly Dictionary<int, List<FairHotelCountry>> cache = new Dictionary<int, List<FairHotelCountry>>();
        /// <summary>
        /// The position of each culture is the language index used everywhere in this class: it
        /// picks the collation for sorting and matching, and LocalizedNames uses the same position
        /// to pick its table. The array length (7) also sets the clamp range 0 to 6.
        /// </summary>
        private static readonly string[] Cultures = { "en-US", "fr-FR", "es-ES", "de-DE", "zh-CN", "pt-BR", "ar-DZ" };

        // Country names per language as "CODE:Name|CODE:Name".
        private const string Pt = "AD:Andorra|AE:Emirados Árabes Unidos|AF:Afeganistão|AG:Antígua e Barbuda|AI:Anguila|AL:Albânia|AM:Armênia|AO:Angola|AQ:Antártida|AR:Argentina|AS:Samoa Americana|AT:Áustria|AU:Austrália|AW:Aruba|AX:Ilhas Aland|AZ:Azerbaijão|BA:Bósnia e Herzegovina|BB:Barbados|BD:Bangladesh|BE:Bélgica|BF:Burquina Faso|BG:Bulgária|BH:Barein|BI:Burundi|BJ:Benin|BL:São Bartolomeu|BM:Bermudas|BN:Brunei|BO:Bolívia|BQ:Países Baixos Caribenhos|BR:Brasil|BS:Bahamas|BT:Butão|BV:Ilha Bouvet|BW:Botsuana|BY:Bielorrússia|BZ:Belize|CA:Canadá|CC:Ilhas Cocos (Keeling)|CD:Congo - Kinshasa|CF:República Centro-Africana|CG:República do Congo|CH:Suíça|CI:Costa do Marfim|CK:Ilhas Cook|CL:Chile|CM:Camarões|CN:China|CO:Colômbia|CR:Costa Rica|CU:Cuba|CV:Cabo Verde|CW:Curaçao|CX:Ilha Christmas|CY:Chipre|CZ:Tchéquia|DE:Alemanha|DJ:Djibuti|DK:Dinamarca|DM:Dominica|DO:República Dominicana|DZ:Argélia|EC:Equador|EE:Estônia|EG:Egito|EH:Saara Ocidental|ER:Eritreia|ES:Espanha|ET:Etiópia|FI:Finlândia|FJ:Fiji|FK:Ilhas Malvinas|FM:Micronésia|FO:Ilhas Faroé|FR:França|GA:Gabão|GB:Reino Unido|GD:Granada|GE:Geórgia|GF:Guiana Francesa|GG:Guernsey|GH:Gana|GI:Gibraltar|GL:Groenlândia|GM:Gâmbia|GN:Guiné|GP:Guadalupe|GQ:Guiné Equatorial|GR:Grécia|GS:Ilhas Geórgia do Sul e Sandwich do Sul|GT:Guatemala|GU:Guam|GW:Guiné-Bissau|GY:Guiana|HK:Hong Kong, RAE da China|HM:Ilhas Heard e McDonald|HN:Honduras|HR:Croácia|HT:Haiti|HU:Hungria|ID:Indonésia|IE:Irlanda|IL:Israel|IM:Ilha de Man|IN:Índia|IO:Território Britânico do Oceano Índico|IQ:Iraque|IR:Irã|IS:Islândia|IT:Itália|JE:Jersey|JM:Jamaica|JO:Jordânia|JP:Japão|KE:Quênia|KG:Quirguistão|KH:Camboja|KI:Quiribati|KM:Comores|KN:São Cristóvão e Névis|KP:Coreia do Norte|KR:Coreia do Sul|KW:Kuwait|KY:Ilhas Cayman|KZ:Cazaquistão|LA:Laos|LB:Líbano|LC:Santa Lúcia|LI:Liechtenstein|LK:Sri Lanka|LR:Libéria|LS:Lesoto|LT:Lituânia|LU:Luxemburgo|LV:Letônia|LY:Líbia|MA:Marrocos|MC:Mônaco|MD:Moldávia|ME:Montenegro|MF:São Martinho|MG:Madagascar|MH:Ilhas Marshall|MK:Macedônia do Norte|ML:Mali|MM:Mianmar (Birmânia)|MN:Mongólia|MO:Macau, RAE da China|MP:Ilhas Marianas do Norte|MQ:Martinica|MR:Mauritânia|MS:Montserrat|MT:Malta|MU:Maurício|MV:Maldivas|MW:Malaui|MX:México|MY:Malásia|MZ:Moçambique|NA:Namíbia|NC:Nova Caledônia|NE:Níger|NF:Ilha Norfolk|NG:Nigéria|NI:Nicarágua|NL:Países Baixos|NO:Noruega|NP:Nepal|NR:Nauru|NU:Niue|NZ:Nova Zelândia|OM:Omã|PA:Panamá|PE:Peru|PF:Polinésia Francesa|PG:Papua-Nova Guiné|PH:Filipinas|PK:Paquistão|PL:Polônia|PM:São Pedro e Miquelão|PN:Ilhas Pitcairn|PR:Porto Rico|PS:Territórios palestinos|PT:Portugal|PW:Palau|PY:Paraguai|QA:Catar|RE:Reunião|RO:Romênia|RS:Sérvia|RU:Rússia|RW:Ruanda|SA:Arábia Saudita|SB:Ilhas Salomão|SC:Seicheles|SD:Sudão|SE:Suécia|SG:Singapura|SH:Santa Helena|SI:Eslovênia|SJ:Svalbard e Jan Mayen|SK:Eslováquia|SL:Serra Leoa|SM:San Marino|SN:Senegal|SO:Somália|SR:Suriname|SS:Sudão do Sul|ST:São Tomé e Príncipe|SV:El Salvador|SX:Sint Maarten|SY:Síria|SZ:Essuatíni|TC:Ilhas Turcas e Caicos|TD:Chade|TF:Territórios Franceses do Sul|TG:Togo|TH:Tailândia|TJ:Tadjiquistão|TK:Tokelau|TL:Timor-Leste|TM:Turcomenistão|TN:Tunísia|TO:Tonga|TR:Turquia|TT:Trinidad e Tobago|TV:Tuvalu|TW:Taiwan|TZ:Tanzânia|UA:Ucrânia|UG:Uganda|UM:Ilhas Menores Distantes dos EUA|US:Estados Unidos|UY:Uruguai|UZ:Uzbequistão|VA:Cidade do Vaticano|VC:São Vicente e Granadinas|VE:Venezuela|VG:Ilhas Virgens Britânicas|VI:Ilhas Virgens Americanas|VN:Vietnã|VU:Vanuatu|WF:Wallis e Futuna|WS:Samoa|YE:Iêmen|YT:Mayotte|ZA:África do Sul|ZM:Zâmbia|ZW:Zimbábue|XK:Kosovo";
        /// <summary>
        /// Entry order inside these tables does not matter (XK comes last), because LocalizedNames
        /// loads them into a dictionary and ForLanguage sorts the names afterwards.
        /// </summary>
        private const string Ar = "AD:أندورا|AE:الإمارات العربية المتحدة|AF:أفغانستان|AG:أنتيغوا وبربودا|AI:أنغويلا|AL:ألبانيا|AM:أرمينيا|AO:أنغولا|AQ:أنتاركتيكا|AR:الأرجنتين|AS:ساموا الأمريكية|AT:النمسا|AU:أستراليا|AW:أروبا|AX:جزر آلاند|AZ:أذربيجان|BA:البوسنة والهرسك|BB:بربادوس|BD:بنغلاديش|BE:بلجيكا|BF:بوركينا فاسو|BG:بلغاريا|BH:البحرين|BI:بوروندي|BJ:بنين|BL:سان بارتليمي|BM:برمودا|BN:بروناي|BO:بوليفيا|BQ:هولندا الكاريبية|BR:البرازيل|BS:جزر البهاما|BT:بوتان|BV:جزيرة بوفيه|BW:بوتسوانا|BY:بيلاروس|BZ:بليز|CA:كندا|CC:جزر كوكوس (كيلينغ)|CD:الكونغو - كينشاسا|CF:جمهورية أفريقيا الوسطى|CG:الكونغو - برازافيل|CH:سويسرا|CI:ساحل العاج|CK:جزر كوك|CL:تشيلي|CM:الكاميرون|CN:الصين|CO:كولومبيا|CR:كوستاريكا|CU:كوبا|CV:الرأس الأخضر|CW:كوراساو|CX:جزيرة كريسماس|CY:قبرص|CZ:التشيك|DE:ألمانيا|DJ:جيبوتي|DK:الدانمرك|DM:دومينيكا|DO:جمهورية الدومينيكان|DZ:الجزائر|EC:الإكوادور|EE:إستونيا|EG:مصر|EH:الصحراء الغربية|ER:إريتريا|ES:إسبانيا|ET:إثيوبيا|FI:فنلندا|FJ:فيجي|FK:جزر فوكلاند|FM:ميكرونيزيا|FO:جزر فارو|FR:فرنسا|GA:الغابون|GB:المملكة المتحدة|GD:غرينادا|GE:جورجيا|GF:غويانا الفرنسية|GG:غيرنزي|GH:غانا|GI:جبل طارق|GL:غرينلاند|GM:غامبيا|GN:غينيا|GP:غوادلوب|GQ:غينيا الاستوائية|GR:اليونان|GS:جورجيا الجنوبية وجزر ساندويتش الجنوبية|GT:غواتيمالا|GU:غوام|GW:غينيا بيساو|GY:غيانا|HK:هونغ كونغ الصينية (منطقة إدارية خاصة)|HM:جزيرة هيرد وجزر ماكدونالد|HN:هندوراس|HR:كرواتيا|HT:هايتي|HU:هنغاريا|ID:إندونيسيا|IE:أيرلندا|IL:إسرائيل|IM:جزيرة مان|IN:الهند|IO:الإقليم البريطاني في المحيط الهندي|IQ:العراق|IR:إيران|IS:آيسلندا|IT:إيطاليا|JE:جيرسي|JM:جامايكا|JO:الأردن|JP:اليابان|KE:كينيا|KG:قيرغيزستان|KH:كمبوديا|KI:كيريباتي|KM:جزر القمر|KN:سانت كيتس ونيفيس|KP:كوريا الشمالية|KR:كوريا الجنوبية|KW:الكويت|KY:جزر كايمان|KZ:كازاخستان|LA:لاوس|LB:لبنان|LC:سانت لوسيا|LI:ليختنشتاين|LK:سريلانكا|LR:ليبيريا|LS:ليسوتو|LT:ليتوانيا|LU:لوكسمبورغ|LV:لاتفيا|LY:ليبيا|MA:المغرب|MC:موناكو|MD:مولدوفا|ME:الجبل الأسود|MF:سان مارتن|MG:مدغشقر|MH:جزر مارشال|MK:مقدونيا الشمالية|ML:مالي|MM:ميانمار (بورما)|MN:منغوليا|MO:منطقة ماكاو الإدارية الخاصة|MP:جزر ماريانا الشمالية|MQ:جزر المارتينيك|MR:موريتانيا|MS:مونتسرات|MT:مالطا|MU:موريشيوس|MV:جزر المالديف|MW:ملاوي|MX:المكسيك|MY:ماليزيا|MZ:موزمبيق|NA:ناميبيا|NC:كاليدونيا الجديدة|NE:النيجر|NF:جزيرة نورفولك|NG:نيجيريا|NI:نيكاراغوا|NL:هولندا|NO:النرويج|NP:نيبال|NR:ناورو|NU:نيوي|NZ:نيوزيلندا|OM:عُمان|PA:بنما|PE:بيرو|PF:بولينيزيا الفرنسية|PG:بابوا غينيا الجديدة|PH:الفلبين|PK:باكستان|PL:بولندا|PM:سان بيير ومكويلون|PN:جزر بيتكيرن|PR:بورتوريكو|PS:الأراضي الفلسطينية|PT:البرتغال|PW:بالاو|PY:باراغواي|QA:قطر|RE:روينيون|RO:رومانيا|RS:صربيا|RU:روسيا|RW:رواندا|SA:المملكة العربية السعودية|SB:جزر سليمان|SC:سيشل|SD:السودان|SE:السويد|SG:سنغافورة|SH:سانت هيلينا|SI:سلوفينيا|SJ:سفالبارد وجان ماين|SK:سلوفاكيا|SL:سيراليون|SM:سان مارينو|SN:السنغال|SO:الصومال|SR:سورينام|SS:جنوب السودان|ST:ساو تومي وبرينسيبي|SV:السلفادور|SX:سانت مارتن|SY:سوريا|SZ:إسواتيني|TC:جزر توركس وكايكوس|TD:تشاد|TF:الأقاليم الجنوبية الفرنسية|TG:توغو|TH:تايلاند|TJ:طاجيكستان|TK:توكيلاو|TL:تيمور - ليشتي|TM:تركمانستان|TN:تونس|TO:تونغا|TR:تركيا|TT:ترينيداد وتوباغو|TV:توفالو|TW:تايوان|TZ:تنزانيا|UA:أوكرانيا|UG:أوغندا|UM:جزر الولايات المتحدة النائية|US:الولايات المتحدة|UY:أورغواي|UZ:أوزبكستان|VA:الفاتيكان|VC:سانت فنسنت وجزر غرينادين|VE:فنزويلا|VG:جزر فيرجن البريطانية|VI:جزر فيرجن الأمريكية|VN:فيتنام|VU:فانواتو|WF:جزر والس وفوتونا|WS:ساموا|YE:اليمن|YT:مايوت|ZA:جنوب أفريقيا|ZM:زامبيا|ZW:زيمبابوي|XK:كوسوفو";
        private const string Fr = "AD:Andorre|AE:Émirats arabes unis|AF:Afghanistan|AG:Antigua-et-Barbuda|AI:Anguilla|AL:Albanie|AM:Arménie|AO:Angola|AQ:Antarctique|AR:Argentine|AS:Samoa américaines|AT:Autriche|AU:Australie|AW:Aruba|AX:Îles Åland|AZ:Azerbaïdjan|BA:Bosnie-Herzégovine|BB:Barbade|BD:Bangladesh|BE:Belgique|BF:Burkina Faso|BG:Bulgarie|BH:Bahreïn|BI:Burundi|BJ:Bénin|BL:Saint-Barthélemy|BM:Bermudes|BN:Brunei|BO:Bolivie|BQ:Pays-Bas caribéens|BR:Brésil|BS:Bahamas|BT:Bhoutan|BV:Île Bouvet|BW:Botswana|BY:Biélorussie|BZ:Belize|CA:Canada|CC:Îles Cocos|CD:Congo-Kinshasa|CF:République centrafricaine|CG:Congo-Brazzaville|CH:Suisse|CI:Côte d’Ivoire|CK:Îles Cook|CL:Chili|CM:Cameroun|CN:Chine|CO:Colombie|CR:Costa Rica|CU:Cuba|CV:Cap-Vert|CW:Curaçao|CX:Île Christmas|CY:Chypre|CZ:Tchéquie|DE:Allemagne|DJ:Djibouti|DK:Danemark|DM:Dominique|DO:République dominicaine|DZ:Algérie|EC:Équateur|EE:Estonie|EG:Égypte|EH:Sahara occidental|ER:Érythrée|ES:Espagne|ET:Éthiopie|FI:Finlande|FJ:Fidji|FK:Îles Malouines|FM:Micronésie|FO:Îles Féroé|FR:France|GA:Gabon|GB:Royaume-Uni|GD:Grenade|GE:Géorgie|GF:Guyane française|GG:Guernesey|GH:Ghana|GI:Gibraltar|GL:Groenland|GM:Gambie|GN:Guinée|GP:Guadeloupe|GQ:Guinée équatoriale|GR:Grèce|GS:Géorgie du Sud-et-les Îles Sandwich du Sud|GT:Guatemala|GU:Guam|GW:Guinée-Bissau|GY:Guyana|HK:Hong Kong|HM:Îles Heard-et-MacDonald|HN:Honduras|HR:Croatie|HT:Haïti|HU:Hongrie|ID:Indonésie|IE:Irlande|IL:Israël|IM:Île de Man|IN:Inde|IO:Territoire britannique de l’océan Indien|IQ:Irak|IR:Iran|IS:Islande|IT:Italie|JE:Jersey|JM:Jamaïque|JO:Jordanie|JP:Japon|KE:Kenya|KG:Kirghizstan|KH:Cambodge|KI:Kiribati|KM:Comores|KN:Saint-Christophe-et-Niévès|KP:Corée du Nord|KR:Corée du Sud|KW:Koweït|KY:Îles Caïmans|KZ:Kazakhstan|LA:Laos|LB:Liban|LC:Sainte-Lucie|LI:Liechtenstein|LK:Sri Lanka|LR:Liberia|LS:Lesotho|LT:Lituanie|LU:Luxembourg|LV:Lettonie|LY:Libye|MA:Maroc|MC:Monaco|MD:Moldavie|ME:Monténégro|MF:Saint-Martin|MG:Madagascar|MH:Îles Marshall|MK:Macédoine du Nord|ML:Mali|MM:Myanmar (Birmanie)|MN:Mongolie|MO:Macao|MP:Îles Mariannes du Nord|MQ:Martinique|MR:Mauritanie|MS:Montserrat|MT:Malte|MU:Maurice|MV:Maldives|MW:Malawi|MX:Mexique|MY:Malaisie|MZ:Mozambique|NA:Namibie|NC:Nouvelle-Calédonie|NE:Niger|NF:Île Norfolk|NG:Nigeria|NI:Nicaragua|NL:Pays-Bas|NO:Norvège|NP:Népal|NR:Nauru|NU:Niue|NZ:Nouvelle-Zélande|OM:Oman|PA:Panama|PE:Pérou|PF:Polynésie française|PG:Papouasie-Nouvelle-Guinée|PH:Philippines|PK:Pakistan|PL:Pologne|PM:Saint-Pierre-et-Miquelon|PN:Îles Pitcairn|PR:Porto Rico|PS:Palestine|PT:Portugal|PW:Palaos|PY:Paraguay|QA:Qatar|RE:La Réunion|RO:Roumanie|RS:Serbie|RU:Russie|RW:Rwanda|SA:Arabie saoudite|SB:Îles Salomon|SC:Seychelles|SD:Soudan|SE:Suède|SG:Singapour|SH:Sainte-Hélène|SI:Slovénie|SJ:Svalbard et Jan Mayen|SK:Slovaquie|SL:Sierra Leone|SM:Saint-Marin|SN:Sénégal|SO:Somalie|SR:Suriname|SS:Soudan du Sud|ST:Sao Tomé-et-Principe|SV:Salvador|SX:Saint-Martin (partie néerlandaise)|SY:Syrie|SZ:Eswatini|TC:Îles Turques-et-Caïques|TD:Tchad|TF:Terres australes françaises|TG:Togo|TH:Thaïlande|TJ:Tadjikistan|TK:Tokelau|TL:Timor oriental|TM:Turkménistan|TN:Tunisie|TO:Tonga|TR:Turquie|TT:Trinité-et-Tobago|TV:Tuvalu|TW:Taïwan|TZ:Tanzanie|UA:Ukraine|UG:Ouganda|UM:Îles mineures éloignées des États-Unis|US:États-Unis|UY:Uruguay|UZ:Ouzbékistan|VA:État de la Cité du Vatican|VC:Saint-Vincent-et-les Grenadines|VE:Venezuela|VG:Îles Vierges britanniques|VI:Îles Vierges des États-Unis|VN:Viêt Nam|VU:Vanuatu|WF:Wallis-et-Futuna|WS:Samoa|YE:Yémen|YT:Mayotte|ZA:Afrique du Sud|ZM:Zambie|ZW:Zimbabwe|XK:Kosovo";
        private const string Es = "AD:Andorra|AE:Emiratos Árabes Unidos|AF:Afganistán|AG:Antigua y Barbuda|AI:Anguila|AL:Albania|AM:Armenia|AO:Angola|AQ:Antártida|AR:Argentina|AS:Samoa Americana|AT:Austria|AU:Australia|AW:Aruba|AX:Islas Aland|AZ:Azerbaiyán|BA:Bosnia y Herzegovina|BB:Barbados|BD:Bangladés|BE:Bélgica|BF:Burkina Faso|BG:Bulgaria|BH:Baréin|BI:Burundi|BJ:Benín|BL:San Bartolomé|BM:Bermudas|BN:Brunéi|BO:Bolivia|BQ:Caribe neerlandés|BR:Brasil|BS:Bahamas|BT:Bután|BV:Isla Bouvet|BW:Botsuana|BY:Bielorrusia|BZ:Belice|CA:Canadá|CC:Islas Cocos|CD:República Democrática del Congo|CF:República Centroafricana|CG:Congo|CH:Suiza|CI:Côte d’Ivoire|CK:Islas Cook|CL:Chile|CM:Camerún|CN:China|CO:Colombia|CR:Costa Rica|CU:Cuba|CV:Cabo Verde|CW:Curazao|CX:Isla de Navidad|CY:Chipre|CZ:Chequia|DE:Alemania|DJ:Yibuti|DK:Dinamarca|DM:Dominica|DO:República Dominicana|DZ:Argelia|EC:Ecuador|EE:Estonia|EG:Egipto|EH:Sáhara Occidental|ER:Eritrea|ES:España|ET:Etiopía|FI:Finlandia|FJ:Fiyi|FK:Islas Malvinas|FM:Micronesia|FO:Islas Feroe|FR:Francia|GA:Gabón|GB:Reino Unido|GD:Granada|GE:Georgia|GF:Guayana Francesa|GG:Guernesey|GH:Ghana|GI:Gibraltar|GL:Groenlandia|GM:Gambia|GN:Guinea|GP:Guadalupe|GQ:Guinea Ecuatorial|GR:Grecia|GS:Islas Georgia del Sur y Sandwich del Sur|GT:Guatemala|GU:Guam|GW:Guinea-Bisáu|GY:Guyana|HK:Hong Kong|HM:Islas Heard y McDonald|HN:Honduras|HR:Croacia|HT:Haití|HU:Hungría|ID:Indonesia|IE:Irlanda|IL:Israel|IM:Isla de Man|IN:India|IO:Territorio Británico del Océano Índico|IQ:Irak|IR:Irán|IS:Islandia|IT:Italia|JE:Jersey|JM:Jamaica|JO:Jordania|JP:Japón|KE:Kenia|KG:Kirguistán|KH:Camboya|KI:Kiribati|KM:Comoras|KN:San Cristóbal y Nieves|KP:Corea del Norte|KR:Corea del Sur|KW:Kuwait|KY:Islas Caimán|KZ:Kazajistán|LA:Laos|LB:Líbano|LC:Santa Lucía|LI:Liechtenstein|LK:Sri Lanka|LR:Liberia|LS:Lesoto|LT:Lituania|LU:Luxemburgo|LV:Letonia|LY:Libia|MA:Marruecos|MC:Mónaco|MD:Moldavia|ME:Montenegro|MF:San Martín|MG:Madagascar|MH:Islas Marshall|MK:Macedonia del Norte|ML:Mali|MM:Myanmar (Birmania)|MN:Mongolia|MO:Macao|MP:Islas Marianas del Norte|MQ:Martinica|MR:Mauritania|MS:Montserrat|MT:Malta|MU:Mauricio|MV:Maldivas|MW:Malaui|MX:México|MY:Malasia|MZ:Mozambique|NA:Namibia|NC:Nueva Caledonia|NE:Níger|NF:Isla Norfolk|NG:Nigeria|NI:Nicaragua|NL:Países Bajos|NO:Noruega|NP:Nepal|NR:Nauru|NU:Niue|NZ:Nueva Zelanda|OM:Omán|PA:Panamá|PE:Perú|PF:Polinesia Francesa|PG:Papúa Nueva Guinea|PH:Filipinas|PK:Pakistán|PL:Polonia|PM:San Pedro y Miquelón|PN:Islas Pitcairn|PR:Puerto Rico|PS:Palestina|PT:Portugal|PW:Palaos|PY:Paraguay|QA:Catar|RE:Reunión|RO:Rumanía|RS:Serbia|RU:Rusia|RW:Ruanda|SA:Arabia Saudí|SB:Islas Salomón|SC:Seychelles|SD:Sudán|SE:Suecia|SG:Singapur|SH:Santa Elena|SI:Eslovenia|SJ:Svalbard y Jan Mayen|SK:Eslovaquia|SL:Sierra Leona|SM:San Marino|SN:Senegal|SO:Somalia|SR:Surinam|SS:Sudán del Sur|ST:Santo Tomé y Príncipe|SV:El Salvador|SX:Sint Maarten|SY:Siria|SZ:Esuatini|TC:Islas Turcas y Caicos|TD:Chad|TF:Territorios Australes Franceses|TG:Togo|TH:Tailandia|TJ:Tayikistán|TK:Tokelau|TL:Timor-Leste|TM:Turkmenistán|TN:Túnez|TO:Tonga|TR:Turquía|TT:Trinidad y Tobago|TV:Tuvalu|TW:Taiwán|TZ:Tanzania|UA:Ucrania|UG:Uganda|UM:Islas menores alejadas de EE. UU.|US:Estados Unidos|UY:Uruguay|UZ:Uzbekistán|VA:Ciudad del Vaticano|VC:San Vicente y las Granadinas|VE:Venezuela|VG:Islas Vírgenes Británicas|VI:Islas Vírgenes de EE. UU.|VN:Vietnam|VU:Vanuatu|WF:Wallis y Futuna|WS:Samoa|YE:Yemen|YT:Mayotte|ZA:Sudáfrica|ZM:Zambia|ZW:Zimbabue|XK:Kosovo";
        private const string De = "AD:Andorra|AE:Vereinigte Arabische Emirate|AF:Afghanistan|AG:Antigua und Barbuda|AI:Anguilla|AL:Albanien|AM:Armenien|AO:Angola|AQ:Antarktis|AR:Argentinien|AS:Amerikanisch-Samoa|AT:Österreich|AU:Australien|AW:Aruba|AX:Ålandinseln|AZ:Aserbaidschan|BA:Bosnien und Herzegowina|BB:Barbados|BD:Bangladesch|BE:Belgien|BF:Burkina Faso|BG:Bulgarien|BH:Bahrain|BI:Burundi|BJ:Benin|BL:St. Barthélemy|BM:Bermuda|BN:Brunei Darussalam|BO:Bolivien|BQ:Karibische Niederlande|BR:Brasilien|BS:Bahamas|BT:Bhutan|BV:Bouvetinsel|BW:Botsuana|BY:Belarus|BZ:Belize|CA:Kanada|CC:Kokosinseln|CD:Kongo-Kinshasa|CF:Zentralafrikanische Republik|CG:Kongo-Brazzaville|CH:Schweiz|CI:Côte d’Ivoire|CK:Cookinseln|CL:Chile|CM:Kamerun|CN:China|CO:Kolumbien|CR:Costa Rica|CU:Kuba|CV:Cabo Verde|CW:Curaçao|CX:Weihnachtsinsel|CY:Zypern|CZ:Tschechien|DE:Deutschland|DJ:Dschibuti|DK:Dänemark|DM:Dominica|DO:Dominikanische Republik|DZ:Algerien|EC:Ecuador|EE:Estland|EG:Ägypten|EH:Westsahara|ER:Eritrea|ES:Spanien|ET:Äthiopien|FI:Finnland|FJ:Fidschi|FK:Falklandinseln|FM:Mikronesien|FO:Färöer|FR:Frankreich|GA:Gabun|GB:Vereinigtes Königreich|GD:Grenada|GE:Georgien|GF:Französisch-Guayana|GG:Guernsey|GH:Ghana|GI:Gibraltar|GL:Grönland|GM:Gambia|GN:Guinea|GP:Guadeloupe|GQ:Äquatorialguinea|GR:Griechenland|GS:Südgeorgien und die Südlichen Sandwichinseln|GT:Guatemala|GU:Guam|GW:Guinea-Bissau|GY:Guyana|HK:Hongkong|HM:Heard und McDonaldinseln|HN:Honduras|HR:Kroatien|HT:Haiti|HU:Ungarn|ID:Indonesien|IE:Irland|IL:Israel|IM:Isle of Man|IN:Indien|IO:Britisches Territorium im Indischen Ozean|IQ:Irak|IR:Iran|IS:Island|IT:Italien|JE:Jersey|JM:Jamaika|JO:Jordanien|JP:Japan|KE:Kenia|KG:Kirgisistan|KH:Kambodscha|KI:Kiribati|KM:Komoren|KN:St. Kitts und Nevis|KP:Nordkorea|KR:Südkorea|KW:Kuwait|KY:Kaimaninseln|KZ:Kasachstan|LA:Laos|LB:Libanon|LC:St. Lucia|LI:Liechtenstein|LK:Sri Lanka|LR:Liberia|LS:Lesotho|LT:Litauen|LU:Luxemburg|LV:Lettland|LY:Libyen|MA:Marokko|MC:Monaco|MD:Republik Moldau|ME:Montenegro|MF:St. Martin|MG:Madagaskar|MH:Marshallinseln|MK:Nordmazedonien|ML:Mali|MM:Myanmar|MN:Mongolei|MO:Macau|MP:Nördliche Marianen|MQ:Martinique|MR:Mauretanien|MS:Montserrat|MT:Malta|MU:Mauritius|MV:Malediven|MW:Malawi|MX:Mexiko|MY:Malaysia|MZ:Mosambik|NA:Namibia|NC:Neukaledonien|NE:Niger|NF:Norfolkinsel|NG:Nigeria|NI:Nicaragua|NL:Niederlande|NO:Norwegen|NP:Nepal|NR:Nauru|NU:Niue|NZ:Neuseeland|OM:Oman|PA:Panama|PE:Peru|PF:Französisch-Polynesien|PG:Papua-Neuguinea|PH:Philippinen|PK:Pakistan|PL:Polen|PM:St. Pierre und Miquelon|PN:Pitcairninseln|PR:Puerto Rico|PS:Palästina|PT:Portugal|PW:Palau|PY:Paraguay|QA:Katar|RE:Réunion|RO:Rumänien|RS:Serbien|RU:Russland|RW:Ruanda|SA:Saudi-Arabien|SB:Salomonen|SC:Seychellen|SD:Sudan|SE:Schweden|SG:Singapur|SH:St. Helena|SI:Slowenien|SJ:Spitzbergen und Jan Mayen|SK:Slowakei|SL:Sierra Leone|SM:San Marino|SN:Senegal|SO:Somalia|SR:Suriname|SS:Südsudan|ST:São Tomé und Príncipe|SV:El Salvador|SX:Sint Maarten|SY:Syrien|SZ:Eswatini|TC:Turks- und Caicosinseln|TD:Tschad|TF:Französische Süd- und Antarktisgebiete|TG:Togo|TH:Thailand|TJ:Tadschikistan|TK:Tokelau|TL:Timor-Leste|TM:Turkmenistan|TN:Tunesien|TO:Tonga|TR:Türkei|TT:Trinidad und Tobago|TV:Tuvalu|TW:Taiwan|TZ:Tansania|UA:Ukraine|UG:Uganda|UM:Amerikanische Überseeinseln|US:Vereinigte Staaten|UY:Uruguay|UZ:Usbekistan|VA:Vatikanstadt|VC:St. Vincent und die Grenadinen|VE:Venezuela|VG:Britische Jungferninseln|VI:Amerikanische Jungferninseln|VN:Vietnam|VU:Vanuatu|WF:Wallis und Futuna|WS:Samoa|YE:Jemen|YT:Mayotte|ZA:Südafrika|ZM:Sambia|ZW:Simbabwe|XK:Kosovo";
        /// <summary>
        /// These names end up ordered by zh-CN collation in ForLanguage, not by character code
        /// order.
        /// </summary>
        private const string Zh = "AD:安道尔|AE:阿拉伯联合酋长国|AF:阿富汗|AG:安提瓜和巴布达|AI:安圭拉|AL:阿尔巴尼亚|AM:亚美尼亚|AO:安哥拉|AQ:南极洲|AR:阿根廷|AS:美属萨摩亚|AT:奥地利|AU:澳大利亚|AW:阿鲁巴|AX:奥兰群岛|AZ:阿塞拜疆|BA:波斯尼亚和黑塞哥维那|BB:巴巴多斯|BD:孟加拉国|BE:比利时|BF:布基纳法索|BG:保加利亚|BH:巴林|BI:布隆迪|BJ:贝宁|BL:圣巴泰勒米|BM:百慕大|BN:文莱|BO:玻利维亚|BQ:荷属加勒比区|BR:巴西|BS:巴哈马|BT:不丹|BV:布韦岛|BW:博茨瓦纳|BY:白俄罗斯|BZ:伯利兹|CA:加拿大|CC:科科斯（基林）群岛|CD:刚果（金）|CF:中非共和国|CG:刚果（布）|CH:瑞士|CI:科特迪瓦|CK:库克群岛|CL:智利|CM:喀麦隆|CN:中国|CO:哥伦比亚|CR:哥斯达黎加|CU:古巴|CV:佛得角|CW:库拉索|CX:圣诞岛|CY:塞浦路斯|CZ:捷克|DE:德国|DJ:吉布提|DK:丹麦|DM:多米尼克|DO:多米尼加共和国|DZ:阿尔及利亚|EC:厄瓜多尔|EE:爱沙尼亚|EG:埃及|EH:西撒哈拉|ER:厄立特里亚|ES:西班牙|ET:埃塞俄比亚|FI:芬兰|FJ:斐济|FK:福克兰群岛|FM:密克罗尼西亚|FO:法罗群岛|FR:法国|GA:加蓬|GB:英国|GD:格林纳达|GE:格鲁吉亚|GF:法属圭亚那|GG:根西岛|GH:加纳|GI:直布罗陀|GL:格陵兰|GM:冈比亚|GN:几内亚|GP:瓜德罗普|GQ:赤道几内亚|GR:希腊|GS:南乔治亚和南桑威奇群岛|GT:危地马拉|GU:关岛|GW:几内亚比绍|GY:圭亚那|HK:香港|HM:赫德岛和麦克唐纳群岛|HN:洪都拉斯|HR:克罗地亚|HT:海地|HU:匈牙利|ID:印度尼西亚|IE:爱尔兰|IL:以色列|IM:马恩岛|IN:印度|IO:英属印度洋领地|IQ:伊拉克|IR:伊朗|IS:冰岛|IT:意大利|JE:泽西岛|JM:牙买加|JO:约旦|JP:日本|KE:肯尼亚|KG:吉尔吉斯斯坦|KH:柬埔寨|KI:基里巴斯|KM:科摩罗|KN:圣基茨和尼维斯|KP:朝鲜|KR:韩国|KW:科威特|KY:开曼群岛|KZ:哈萨克斯坦|LA:老挝|LB:黎巴嫩|LC:圣卢西亚|LI:列支敦士登|LK:斯里兰卡|LR:利比里亚|LS:莱索托|LT:立陶宛|LU:卢森堡|LV:拉脱维亚|LY:利比亚|MA:摩洛哥|MC:摩纳哥|MD:摩尔多瓦|ME:黑山|MF:法属圣马丁|MG:马达加斯加|MH:马绍尔群岛|MK:北马其顿|ML:马里|MM:缅甸|MN:蒙古|MO:澳门|MP:北马里亚纳群岛|MQ:马提尼克|MR:毛里塔尼亚|MS:蒙特塞拉特|MT:马耳他|MU:毛里求斯|MV:马尔代夫|MW:马拉维|MX:墨西哥|MY:马来西亚|MZ:莫桑比克|NA:纳米比亚|NC:新喀里多尼亚|NE:尼日尔|NF:诺福克岛|NG:尼日利亚|NI:尼加拉瓜|NL:荷兰|NO:挪威|NP:尼泊尔|NR:瑙鲁|NU:纽埃|NZ:新西兰|OM:阿曼|PA:巴拿马|PE:秘鲁|PF:法属波利尼西亚|PG:巴布亚新几内亚|PH:菲律宾|PK:巴基斯坦|PL:波兰|PM:圣皮埃尔和密克隆群岛|PN:皮特凯恩群岛|PR:波多黎各|PS:巴勒斯坦|PT:葡萄牙|PW:帕劳|PY:巴拉圭|QA:卡塔尔|RE:留尼汪|RO:罗马尼亚|RS:塞尔维亚|RU:俄罗斯|RW:卢旺达|SA:沙特阿拉伯|SB:所罗门群岛|SC:塞舌尔|SD:苏丹|SE:瑞典|SG:新加坡|SH:圣赫勒拿|SI:斯洛文尼亚|SJ:斯瓦尔巴和扬马延|SK:斯洛伐克|SL:塞拉利昂|SM:圣马力诺|SN:塞内加尔|SO:索马里|SR:苏里南|SS:南苏丹|ST:圣多美和普林西比|SV:萨尔瓦多|SX:荷属圣马丁|SY:叙利亚|SZ:斯威士兰|TC:特克斯和凯科斯群岛|TD:乍得|TF:法属南部领地|TG:多哥|TH:泰国|TJ:塔吉克斯坦|TK:托克劳|TL:东帝汶|TM:土库曼斯坦|TN:突尼斯|TO:汤加|TR:土耳其|TT:特立尼达和多巴哥|TV:图瓦卢|TW:台湾|TZ:坦桑尼亚|UA:乌克兰|UG:乌干达|UM:美国本土外小岛屿|US:美国|UY:乌拉圭|UZ:乌兹别克斯坦|VA:梵蒂冈|VC:圣文森特和格林纳丁斯|VE:委内瑞拉|VG:英属维尔京群岛|VI:美属维尔京群岛|VN:越南|VU:瓦努阿图|WF:瓦利斯和富图纳|WS:萨摩亚|YE:也门|YT:马约特|ZA:南非|ZM:赞比亚|ZW:津巴布韦|XK:科索沃";

        /// <summary>
        /// The filtered country set is built on the first ForLanguage call and reused for every
        /// language, so all seven lists hold the same codes and differ only in names and order. It
        /// is only assigned inside the lock in ForLanguage.
        /// </summary>
        private static List<CompanyCountry> accepted;

        // Only the two-letter countries that FairHotels.CountryCode maps to themselves, sorted by
        // name in the language's culture and cached per language.
        internal static List<FairHotelCountry> ForLanguage(int language)
        {
            // Out-of-range indexes are clamped instead of rejected: 9 gives Min(6, 9) = 6
            // (Arabic), and -1 gives Max(0, -1) = 0 (English).
            language = Math.Max(0, Math.Min(Cultures.Length - 1, language));
            // The whole lookup-or-build runs under the lock, so two threads asking for the same
            // language at once build the list only once, and accepted is never built twice.
            lock (cache)
            {
                List<FairHotelCountry> cached;
                // A hit returns the same list object that was stored on the first build for this
                // index.
                if (cache.TryGetValue(language, out cached)) return cached;

                // For index 0 this map is empty, so every name below falls back to the
                // CompanyCountry name.
                var names = LocalizedNames(language);
                // The second argument makes the sort ignore case. Culture collation matters for
                // the order: in de-DE, Österreich sorts among the O names, whereas an ordinal sort
                // would put Ö after Z.
                var comparer = StringComparer.Create(CultureInfo.GetCultureInfo(Cultures[language]), true);
                // Keeps only codes of exactly two characters that FairHotels.CountryCode returns
                // unchanged. Any code that CountryCode rewrites to something else is left out of
                // every language list.
                if (accepted == null)
                    accepted = CompanyCountries.All().Where(c => c.Code.Length == 2 && FairHotels.CountryCode(c.Code) == c.Code).ToList();
                var list = accepted.Select(c =>
                {
                    string name;
                    // A code missing from the language's table still appears, with its
                    // CompanyCountry name, so every list has the same length.
                    return new FairHotelCountry { Code = c.Code, Name = names.TryGetValue(c.Code, out name) ? name : c.Name };
                }).OrderBy(c => c.Name, comparer).ToList();
                // The sorted list is stored before returning, so later calls for this index,
                // including those from Name and Resolve, return this list.
                cache[language] = list;
                return list;
            }
        }

        /// <summary>
        /// Returns the display name of a code in the language given by L.Cur, or an empty string
        /// when the code is not one of the accepted countries.
        /// </summary>
        internal static string Name(string code)
        {
            // Normalises the input so that null becomes "" and " de " becomes "DE", which matches
            // how codes are stored in the lists.
            code = (code ?? "").Trim().ToUpperInvariant();
            // Anything that is not two characters after trimming, including empty input, returns
            // "" without building or reading a list.
            if (code.Length != 2) return "";
            // Passes L.Cur to ForLanguage, which clamps it, and then searches the cached list one
            // entry at a time.
            var c = ForLanguage(L.Cur).FirstOrDefault(x => x.Code == code);
            return c != null ? c.Name : "";
        }

        // Reads the country out of whatever is in the field: first an exact name in the given
        // language or in English, then "UK", "USA" or two capital letters as FairHotels.CountryCode
        // reads them, then a unique name prefix, and finally the text as a code.
        internal static string Resolve(string text, int language)
        {
            // Null or blank input returns "" before any list is built.
            text = (text ?? "").Trim();
            if (text.Length == 0) return "";
            // Clamped the same way as in ForLanguage, because Cultures[language] below is indexed
            // directly.
            language = Math.Max(0, Math.Min(Cultures.Length - 1, language));
            // Every later step checks against this list, so a code outside the accepted set is
            // never returned.
            var current = ForLanguage(language);
            // All comparisons in this method use the selected language's collation, even when
            // matching the English names.
            var compare = CultureInfo.GetCultureInfo(Cultures[language]).CompareInfo;
            // Exact names are tried in the selected language first and then in English, so typing
            // an English name works whatever language is set. With language 0 both entries are the
            // same list, so it is checked twice with the same result.
            foreach (var list in new[] { current, ForLanguage(0) })
            {
                // IgnoreNonSpace makes accents not count: with French selected, "etats-unis"
                // matches "États-Unis" and returns "US".
                var hit = list.FirstOrDefault(c => compare.Compare(c.Name, text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0);
                if (hit != null) return hit.Code;
            }
            // This check is case-sensitive, so "uk", "Usa" or "de" skip this step and go on to the
            // prefix and code steps below.
            if ((text == "UK" || text == "USA" ||
                 (text.Length == 2 && text.All(ch => ch >= 'A' && ch <= 'Z'))))
            {
                // The text goes through the same mapping used to filter accepted, and the result
                // only counts if it is in the current list.
                var typed = FairHotels.CountryCode(text);
                if (current.Any(c => c.Code == typed)) return typed;
            }
            // IsPrefix asks whether each name starts with the typed text. Only names in the
            // selected language are searched here, not the English ones.
            var prefix = current.Where(c => compare.IsPrefix(c.Name, text, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace)).ToList();
            // A single match wins: with Spanish selected, "ecua" is a prefix only of "Ecuador" and
            // returns "EC".
            if (prefix.Count == 1) return prefix[0].Code;
            // An ambiguous prefix stops the search with "" instead of going on to the code step:
            // with Spanish selected, "co" starts Colombia, Corea del Norte, Costa Rica and more,
            // so it returns "" even though CO is a code.
            if (prefix.Count > 1) return "";
            // Only text that no name starts with gets here. Two characters are uppercased, so "fr"
            // becomes "FR", and longer text goes through FairHotels.CountryCode.
            var code = text.Length == 2 ? text.ToUpperInvariant() : FairHotels.CountryCode(text);
            // The code is returned only if it is in the accepted list, so unknown text gives ""
            // and never an unchecked value.
            return current.Any(c => c.Code == code) ? code : "";
        }

        /// <summary>
        /// Parses the embedded table for a language index into a code-to-name map. The index must
        /// be 0 to 6: ForLanguage passes a clamped value, but this method does not clamp, and any
        /// other index throws IndexOutOfRangeException at the array lookup.
        /// </summary>
        internal static Dictionary<string, string> LocalizedNames(int language)
        {
            // Ordinal keys make lookups exact and case-sensitive, which works because the table
            // codes and the codes kept by ForLanguage are compared as written.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            // English has no table; the empty map makes ForLanguage use the CompanyCountry names.
            if (language == 0) return map;
            // The array positions follow Cultures: 1 fr-FR, 2 es-ES, 3 de-DE, 4 zh-CN, 5 pt-BR, 6
            // ar-DZ. The empty string at 0 is never parsed because of the early return.
            string data = new[] { "", Fr, Es, De, Zh, Pt, Ar }[language];
            foreach (var pair in data.Split('|'))
            {
                // The cut is at the first colon, so a name may contain colons after it, and an
                // entry with no colon gives -1 and is skipped.
                int cut = pair.IndexOf(':');
                // Only entries with exactly two characters before the colon are kept. The name is
                // everything after the colon, so "AD:Andorra" maps AD to Andorra, and a repeated
                // code keeps its last name.
                if (cut == 2) map[pair.Substring(0, 2)] = pair.Substring(3);
            }
            return map;
        }
    }
}
